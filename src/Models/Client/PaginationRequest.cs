using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

/// <summary>
/// Request models for page-based listing with filtering.
/// </summary>
public class PaginationRequest<T>
{
    /// <summary>
    /// Page number. Page count starts from 1
    /// </summary>
    [JsonProperty("page")]
    public int Page { get; set; }

    /// <summary>
    /// Number of entries per page. Must be positive integer.
    /// </summary>
    [JsonProperty("per_page")]
    public int PerPage { get; set; }

    /// <summary>
    /// Filtering option
    /// </summary>
    [JsonProperty("filter")]
    public T Filter { get; set; }
}
