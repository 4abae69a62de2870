using QuadeVan.Common;
using System;
using System.Net;

namespace QuadeVan.Helpers
{
    /// <summary>
    /// Keeps the web service's session cookies between runs, through ConfigReader under
    /// Constants.CookieKey, as the one string Login stores: "domain;name;value;expires" groups
    /// joined by ';'. An empty string means signed out.
    /// </summary>
    public static class CookieHelper
    {
        private static String GetCookie()
        {
            return ConfigReader.GetSetting(Constants.CookieKey) as String;
        }

        public static void SetCookie(String cookie)
        {
            ConfigReader.SaveSetting(Constants.CookieKey, cookie);
        }

        public static Boolean HasCookie()
        {
            return !String.IsNullOrEmpty(GetCookie());
        }

        /// <summary>
        /// A container holding each stored cookie under its own domain, so that a request to the
        /// server at url sends the cookies of that host. A cookie whose expiry has passed is left
        /// out by the container itself.
        /// </summary>
        public static CookieContainer BuildCookieContainer(String url)
        {
            CookieContainer container = new CookieContainer();
            String stored = GetCookie();
            if (String.IsNullOrEmpty(stored))
            {
                return container;
            }
            String scheme = new Uri(url).Scheme;
            String[] parts = stored.Split(';');
            for (int i = 0; i + 3 < parts.Length; i += 4)
            {
                Cookie cookie = new Cookie(parts[i + 1], parts[i + 2], "/");
                DateTime expires;
                if (DateTime.TryParse(parts[i + 3], out expires))
                {
                    cookie.Expires = expires;
                }
                container.Add(new Uri(scheme + "://" + parts[i].TrimStart('.') + "/"), cookie);
            }
            return container;
        }
    }
}
