using System.Collections.Generic;
using Newtonsoft.Json;

namespace Plugin.App.Models.Client;

public class PaginationResponse<T>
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
    /// List of items.
    /// </summary>
    [JsonProperty("result")]
    public ICollection<T> Items { get; set; }
}
