using System.Runtime.InteropServices;

namespace acad_mivovo.Common.Proxy
{
    /// <summary>
    /// Typy spojení přímo, přes proxy nebo heslem
    /// </summary>
    public enum InternetOpenType : int
    {
        /// <summary>
        /// Explicit values matter. Direct takes 1 implicitly and 2 is skipped, so reordering
        /// members changes stored numbers.
        /// </summary>
        PreConfig = 0,
        Direct,
        Proxy = 3,
        PreConfigWithNoAutoProxy = 4
    }
    /// <summary>
    /// Nastavení připojení proxy serveru pro URT Downloader
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct InternetProxyInfo
    {
        public InternetOpenType AccessType;
        public string ProxyAddress;
        public string ProxyBypass;
    }
}
