using System;

namespace Ac.Utilities
{
    public static class UriUtils
    {
        /// <summary>
        /// True for an absolute http or https URL with a host.
        /// </summary>
        public static bool IsValidDistributorUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrWhiteSpace(uri.Host);
        }
    }
}
