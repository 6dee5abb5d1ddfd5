/*
 * Sets the plugin up when the CAD host loads it and tears it down when the host unloads it.
 * Initialize creates a hidden synchronisation control, then applies the configured language to the
 * thread cultures. It then starts the embedded Chromium runtime, derives a machine hash from the
 * processor ID and baseboard serial, and loads the partial menu for the chosen language. The
 * language must be set before the menu is loaded, because the menu file name is built from it.
 * Terminate releases the sync control and the catalog form before shutting the runtime down, then
 * applies any update archive recorded in UpdateZipFile.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.Runtime;
using GcadVbaLib;
using System;
using System.Security.Cryptography;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.IO;
using acad_mivovo.Common;
using System.Threading;
using System.Globalization;
using acad_mivovo.Common.Controls;
using CefSharp;
using Application = GrxCAD.ApplicationServices.Application;

namespace acad_mivovo
{
    public class App : IExtensionApplication
    {
        public static string PluginVersion = "1.0";
        /// <summary>
        /// Two-letter language code set by SetLanguage; it defaults to "cs" and is used to pick the
        /// menu file.
        /// </summary>
        public static string lang;
        public static string roomLevel = "1";
        /// <summary>
        /// Empty string when neither hardware value could be read.
        /// </summary>
        public static string userHash;
        public static Control syncCtrl;
        /// <summary>
        /// When non-null at unload, RunUpdater passes this path to the updater.
        /// </summary>
        public static string UpdateZipFile { get; set; }
        public static CatalogForm CatalogForm { get; set; }
        void IExtensionApplication.Initialize()
        {
            // CreateControl forces the control's window to exist now, on the thread running
            // Initialize.
            syncCtrl = new Control();
            syncCtrl.CreateControl();
            SetLanguage();
            try
            {
                // A failure to start the browser runtime is swallowed so the hash and menu steps
                // still run; TerminateCef checks Cef.IsInitialized before shutting down.
                InitCef();
            }
            catch { }
            userHash = GetUserHash();
            LoadGsIcons();
        }

        void IExtensionApplication.Terminate()
        {
            // The runtime is shut down before the updater runs.
            TerminateCef();
            RunUpdater();
        }

        private void RunUpdater()
        {
            if (UpdateZipFile != null)
            {
                PluginUpdater.PluginManager pm = new PluginUpdater.PluginManager(); 
                try
                {
                    // Update errors are only shown in a message box and are not rethrown into the
                    // host's unload.
                    pm.UpdatePlugin(UpdateZipFile);
                } catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message, Localizations.Strings.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Concatenates the baseboard serial and the processor ID and hashes them with MD5 over
        /// UTF-16 bytes. Each loop keeps the value of the last instance it sees, and an exception
        /// leaves that string as it stood. The result is 32 lowercase hex characters, or empty when
        /// both reads yield nothing.
        /// </summary>
        private string GetUserHash()
        {
            string cpuInfo = string.Empty;
            string boardInfo = string.Empty;
            using (ManagementClass managClass = new ManagementClass("win32_processor"))
            {
                ManagementObjectCollection managCollection = managClass.GetInstances();
                try
                {
                    foreach (ManagementObject managObject in managCollection)
                    {
                        cpuInfo = managObject.Properties["processorID"].Value.ToString();
                    }
                }
                catch { }

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_BaseBoard");
                try
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        boardInfo = queryObj["SerialNumber"].ToString();
                    }
                }
                catch { }

                string toHash = boardInfo + cpuInfo;
                if (!string.IsNullOrEmpty(toHash))
                {
                    using (MD5 md5Hash = MD5.Create())
                    {
                        byte[] data = md5Hash.ComputeHash(Encoding.Unicode.GetBytes(toHash));
                        StringBuilder sBuilder = new StringBuilder();
                        for (int i = 0; i < data.Length; i++)
                        {
                            // "x2" pads each byte to two lowercase digits, so a byte of 0x0A
                            // becomes "0a".
                            sBuilder.Append(data[i].ToString("x2"));
                        }
                        return sBuilder.ToString();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Cef.Initialize runs only once per process, but the cookie storage path is set on every
        /// call.
        /// </summary>
        public static void InitCef()
        {
            if (!Cef.IsInitialized)
            {
                Cef.Initialize(Settings.Instance.CefSettings);
            }
            Cef.GetGlobalCookieManager().SetStoragePath(Settings.Instance.CookiesDir, true);
        }
        /// <summary>
        /// Browser-hosting objects are disposed before Cef.Shutdown, so no browser instance
        /// outlives the runtime.
        /// </summary>
        private void TerminateCef()
        {
            if (syncCtrl != null)
            {
                syncCtrl.Dispose();
            }
            if (CatalogForm != null && !CatalogForm.IsDisposed)
            {
                CatalogForm.DisposeBrowser();
                CatalogForm.Dispose();
            }
            if (Cef.IsInitialized)
            {
                Cef.Shutdown();
            }
        }

        /// <summary>
        /// Unloads every loaded group with the same prefix but a different language. It loads the
        /// .cuix file only if the current language's group is not already present. For example,
        /// lang "en" keeps the "_en" group and unloads the "_cs" one.
        /// </summary>
        private void LoadGsIcons()
        {
            string menuName = string.Format("solveria_{0}", lang);
            string menuGroupFile = Settings.Instance.ResourcesDir + menuName + ".cuix";
            try
            {
                GcadApplication gs = (GcadApplication)Application.AcadApplication;
                GcadMenuGroups menuGroups = gs.MenuGroups;
                bool foundMenu = false;
                foreach (GcadMenuGroup item in menuGroups)
                {
                    if (item != null)
                    {
                        string name = item.Name;
                        // Loaded group names are compared against the uppercased menu name.
                        if (name == menuName.ToUpper())
                        {
                            foundMenu = true;
                        }
                        else if (name.StartsWith("SOLVERIA"))
                        {
                            Application.UnloadPartialMenu(item.MenuFileName);
                        }
                    }
                }

                if (!foundMenu)
                {
                    Application.LoadPartialMenu(menuGroupFile);
                }
            }
            catch
            {
                // Any failure while reading or changing menus becomes a single message in the
                // active document's editor, if a document is open.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + Localizations.Strings.ErrIconsNotLoaded);
            }
           
        }

        private void SetLanguage()
        {
            string iniPath = Settings.Instance.CurrentAssemblyDir + "config.ini";
            if (File.Exists(iniPath))
            {
                var iniFile = new IniFile(iniPath);
                if (iniFile.KeyExists("Language", "Settings"))
                {
                    string langVal = iniFile.Read("Language", "Settings");
                    // Only a value of exactly two characters is accepted, so "en" is kept and
                    // "eng" falls back to "cs".
                    lang = langVal.Length == 2 ? langVal : "cs";
                }
                else
                {
                    lang = "cs";
                }
            }
            else
            {
                lang = "cs";
            }

            Thread.CurrentThread.CurrentCulture = new CultureInfo(lang);
            // CreateSpecificCulture turns a neutral code into a region culture for UI resources,
            // for example "cs" into "cs-CZ".
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(lang);
        }
    }
}
