using System;

namespace Mode.Metrics.Windows
{
    /// <summary>Makes the client for a desktop framework.</summary>
    internal static class Desktop
    {
        /// <summary>Checks the arguments, makes the client and sets it as ModeClient.Current.</summary>
        internal static ModeClient Create(string appId, string key, ModeOptions options, DesktopPlatform platform)
        {
            if (options == null) { throw new ArgumentNullException(nameof(options)); }
            if (platform == null) { throw new ArgumentNullException(nameof(platform)); }
            if (string.IsNullOrWhiteSpace(appId)) { throw new ArgumentException("An app id is required.", nameof(appId)); }
            if (string.IsNullOrWhiteSpace(key)) { throw new ArgumentException("A key is required.", nameof(key)); }
            var endpoint = options.Endpoint;
            if (endpoint == null || !endpoint.IsAbsoluteUri || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            {
                throw new ArgumentException("The endpoint must be an absolute http or https URI.", nameof(options));
            }

            var client = new ModeClient(appId, key, endpoint, platform);
            ModeClient.Current = client;
            return client;
        }

        /// <summary>A window's name, or its type name when it has none.</summary>
        internal static string WindowId(object window, string? name) =>
            string.IsNullOrWhiteSpace(name) ? window.GetType().Name : name;
    }
}
