/*
 * Checks the plug-in's start-up and shutdown inside the host. It covers the language and menu
 * chosen from config.ini, how the embedded browser is set up, and whether an update fetched by the
 * catalogue browser is installed by Terminate. Each test ends by loading Host.Config again, so
 * later tests get the default language and catalogue URL.
 */
using System.IO;
using System.Linq;
using acad_mivovo;
using acad_mivovo.Localizations;
using CefSharp.WinForms;
using GcadVbaLib;
using GrxCAD.Runtime;
using Xunit;
using Cad = GrxCAD.ApplicationServices.Application;

namespace Tests
{
    public class LoadTests
    {
        private static string[] MenuGroups()
        {
            // The menu group names are read from the host's COM application object.
            return ((GcadApplication)Cad.AcadApplication).MenuGroups.Cast<GcadMenuGroup>().Select(g => g.Name).ToArray();
        }

        [Fact]
        public void Load_TakesTwoLetterLanguageFromConfigAndLoadsItsMenu()
        {
            string output = Host.Run("", () =>
            {
                // An unknown language is expected to fall back to cs.
                Host.Load("[Settings]\nLanguage=xyz\n");
                Assert.Equal("cs", App.lang);
                Assert.Contains("SOLVERIA_CS", MenuGroups());
                Assert.True(CefSharp.Cef.IsInitialized);
                Assert.Equal("1", Settings.Instance.CefSettings.CefCommandLineArgs["no-proxy-server"]);

                // With config.ini deleted, Initialize still chooses cs and produces a 32-character
                // user hash.
                File.Delete(Path.Combine(Host.PluginDir, "config.ini"));
                ((IExtensionApplication)new App()).Initialize();
                Assert.Equal("cs", App.lang);
                Assert.Equal(32, App.userHash.Length);
                Host.Load(Host.Config);
            });
            Assert.DoesNotContain(Strings.ErrIconsNotLoaded, output);
        }

        [Fact]
        public void Load_WithoutMenuFileOfLanguage_SaysIconsNotLoaded()
        {
            string output = Host.Run("", () =>
            {
                // With en configured, the cs menu group must not be loaded, and the
                // icons-not-loaded message reaches the output.
                Host.Load("[Settings]\nLanguage=en\n");
                Assert.Equal("en", App.lang);
                Assert.DoesNotContain("SOLVERIA_CS", MenuGroups());
                Host.Load(Host.Config);
            });
            Assert.Contains(Strings.ErrIconsNotLoaded, output);
        }

        [Fact]
        public void Unload_InstallsUpdateDownloadedFromCatalogue()
        {
            // This is the bundle folder where the update is expected to be installed.
            string bundle = Settings.Instance.PluginsAppDir + Settings.Instance.PluginDir;
            Host.Run("", () =>
            {
                new MainCommands().Cadastre();
                ChromiumWebBrowser browser = App.CatalogForm.Controls.OfType<ChromiumWebBrowser>().First();
                int before = Host.Entities().Count;
                // Opening the update zip in the catalogue browser must set App.UpdateZipFile
                // without adding anything to the drawing.
                browser.Load(Host.CatalogUrl + "cadastre/aktualizace.zip");
                Host.WaitFor(() => App.UpdateZipFile != null);
                Assert.Equal(before, Host.Entities().Count);

                ((IExtensionApplication)new App()).Terminate();
                // The update path is reset so later tests start with no pending update.
                App.UpdateZipFile = null;
                Assert.True(App.CatalogForm.IsDisposed);
                Host.Load(Host.Config);
            });
            // Terminate is expected to have unpacked the update into the bundle, which is then
            // removed so the next run starts without it.
            Assert.True(File.Exists(bundle + "/Contents/readme.txt"));
            Directory.Delete(bundle, true);
        }
    }
}
