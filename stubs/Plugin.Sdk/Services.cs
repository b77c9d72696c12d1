// Stand-in for the maker's Plugin.Sdk, which is not served: the configuration, read from a JSON file.
using System.IO;
using Newtonsoft.Json;

namespace Plugin.Sdk.Services;

/// <summary>
/// The plugin's configuration of type <typeparamref name="T"/>, kept in a JSON file.
/// </summary>
public class RemoteConfigurationService<T>(string path)
{
    /// <summary>
    /// Reads the file into a <typeparamref name="T"/>.
    /// </summary>
    public T Get() => JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
}
