/*
 * Builds a Cookie header value for a URL from the shared Foundation cookie store, keeping only
 * cookies whose domain matches the URL's host.
 */
using System;
using System.Linq;
using System.Net;
using Foundation;
using RalvoVo.Views;

namespace RalvoVo.Utilities
{
    public static class GatherUtility
    {
        public static string GetCookie(this WebViewPage wvp, string urlStr)
        {
            var url = new Uri(urlStr);
            var cookies = NSHttpCookieStorage.SharedStorage.Cookies
                                .Where(c => CookieDomainMatches(c.Domain, url.Host))
                                .Select(c => new Cookie(c.Name, c.Value, null, c.Domain));
            var cookieContainer = new CookieContainer();
            foreach (var cookie in cookies)
                cookieContainer.Add(url, cookie);
            var result = cookieContainer.GetCookieHeader(url);

            return result;
        }
		private static bool CookieDomainMatches(string cookieDomain, string matchDomain)
		{
            // Example: domain ".site.test" matches host "site.test" after dropping the dot, and
            // "a.site.test" by suffix, but not "othersite.test". A domain without the dot must
            // equal the host exactly, ignoring case.
            if (cookieDomain.StartsWith("."))
                return cookieDomain.Substring(1).Equals(matchDomain, StringComparison.InvariantCultureIgnoreCase) || matchDomain.EndsWith(cookieDomain, StringComparison.InvariantCultureIgnoreCase);

            return cookieDomain.Equals(matchDomain, StringComparison.InvariantCultureIgnoreCase);
		}        
    }
}
