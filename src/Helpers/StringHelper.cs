/*
 * Joins a host and a relative path into one absolute URI string, and checks host input. Either
 * method adds a scheme when the input has none.
 */
using System;

namespace Plugin.App.Helpers;

public static class StringHelper
{
    public static string FormatPath(string host, string path, string defaultScheme = "https")
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new ArgumentException("HostName cannot be null or empty", nameof(host));
        if (!host.Contains("://"))
            host = $"{defaultScheme}://{host}";

        // The trailing slash makes the relative path resolve under the host's last path segment.
        // Without it, the path would replace that segment.
        if (!host.EndsWith("/"))
            host += "/";

        var baseUri = new Uri(host, UriKind.Absolute);
        var finalUri = new Uri(baseUri, path ?? string.Empty);

        return finalUri.ToString();
    }
    public static bool TryNormalize(string input, out Uri uri, out string host)
    {
        uri = null;
        host = null;

        if (string.IsNullOrWhiteSpace(input))
            return false;

        input = input.Trim();

        // Input that does not parse and has no "://" is retried with https. Input that has a
        // scheme but fails to parse is rejected.
        if (!Uri.TryCreate(input, UriKind.Absolute, out uri))
        {
            if (!input.Contains("://"))
            {
                if (!Uri.TryCreate("https://" + input, UriKind.Absolute, out uri))
                    return false;
            }
            else
            {
                return false;
            }
        }

        // A parsed URI with no host is rejected. In that case uri stays set and host stays null.
        if (string.IsNullOrEmpty(uri.Host))
            return false;

        host = uri.Host;

        return true;
    }
}
