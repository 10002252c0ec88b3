using System;

namespace Genetic.Family.CLM3D
{
    /// <summary>
    /// The setting ALNOTRO_SITES (for instance http://127.0.0.1:5080) points every fixed web address at one
    /// local server: https://HOST/PATH is then called as ALNOTRO_SITES/HOST/PATH. Unset, an address stays as it is.
    /// </summary>
    public static class Sites
    {
        private static string Base
        {
            get { return Environment.GetEnvironmentVariable("ALNOTRO_SITES")?.TrimEnd('/'); }
        }

        // The address to call for a site's own address.
        public static string Url(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(Base) || !Uri.TryCreate(url, UriKind.Absolute, out u) || url.StartsWith(Base))
                return url;
            return Base + "/" + u.Host + u.PathAndQuery;
        }

        // The site's own address for an address that Url gave.
        public static string Own(string url)
        {
            if (string.IsNullOrEmpty(Base) || !url.StartsWith(Base + "/"))
                return url;
            return "https://" + url.Substring(Base.Length + 1);
        }
    }
}
