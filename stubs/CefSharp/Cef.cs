// Stand-in for CefSharp, written for this plug-in's calls: the library is not served by NuGet and
// its native browser does not run under Mono. Member names and signatures follow the real library
// for what the plug-in calls.
using System.Collections.Generic;

namespace CefSharp
{
    public enum LogSeverity
    {
        Default = 0,
        Disable = 99
    }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string LocalesDirPath { get; set; }
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public string Locale { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public interface ICompletionCallback
    {
    }

    public interface ICookieManager
    {
        bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null);
    }

    /// <summary>
    /// The browser process: settings kept for the browser control (its proxy switches).
    /// </summary>
    public static class Cef
    {
        /// <summary>
        /// The stand-in browser keeps no cookies.
        /// </summary>
        private class CookieManager : ICookieManager
        {
            public bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null)
            {
                return true;
            }
        }

        private static readonly CookieManager cookieManager = new CookieManager();

        internal static CefSettings Settings { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return cookieManager;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
