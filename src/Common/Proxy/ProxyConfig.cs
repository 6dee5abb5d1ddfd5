/*
 * Reads the WinINet proxy settings through InternetQueryOption and returns them as an
 * InternetProxyInfo structure.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.ComponentModel;

namespace acad_mivovo.Common.Proxy
{
    public class ProxyConfig
    {

        private const uint InternetOptionProxy = 38;

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetQueryOption(
            IntPtr hInternet,
            uint dwOption,
            IntPtr lpBuffer,
            ref int lpdwBufferLength);


        public static InternetProxyInfo GetProxyInformation()
        {
            IntPtr optionBuffer = IntPtr.Zero;
            int bufferLength = 0;
            // This first call passes no buffer; it is made only to learn the needed size in
            // bufferLength, and its result is ignored.
            InternetQueryOption(
                IntPtr.Zero, InternetOptionProxy, optionBuffer, ref bufferLength);

            optionBuffer = Marshal.AllocHGlobal(bufferLength);
            try
            {
                // This second call fills the buffer. On failure, Win32Exception takes its message
                // from the last Win32 error, which SetLastError = true keeps.
                if (InternetQueryOption(
                    IntPtr.Zero, InternetOptionProxy, optionBuffer, ref bufferLength))
                {
                    return
                        (InternetProxyInfo)Marshal.PtrToStructure(optionBuffer, typeof(InternetProxyInfo));
                }
                else
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                // Runs on both the return path and the throw path.
                if (optionBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(optionBuffer);
            }
        }

    }
}
