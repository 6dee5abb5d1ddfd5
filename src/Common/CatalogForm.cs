/*
 * Hosts a Chromium browser on a catalog page and carries its downloads through to the drawing. The
 * URL is built from a root address, the current tool, and version, language and user-hash
 * parameters; ChangeUrl swaps the tool and reloads. DownloadManager reports a finished download,
 * which is handed to the App.syncCtrl thread for Extractor to unpack. Each extracted file is then
 * either stored as the pending update archive or raised as ProcessAcad. A marquee bar at the top
 * is hidden once the browser stops loading and is shown again by LoadSpinner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using acad_mivovo.Common.Handlers;
using acad_mivovo.Localizations;

namespace acad_mivovo.Common
{
    /// <summary>
    /// Okno webového katalogu; stažené archivy rozbalí a předá k vykreslení do výkresu
    /// </summary>
    public class CatalogForm : Form
    {
        private readonly string rootUrl;
        private readonly string acadVersion;
        private readonly string pluginVersion;
        private readonly string lang;
        /// <summary>
        /// Not readonly: ChangeUrl replaces it, and the download handler reads it to pick the tool
        /// type.
        /// </summary>
        private string appTool;
        private readonly ChromiumWebBrowser browser;
        private readonly ProgressBar spinner;
        private readonly Extractor extractor;

        /// <summary>
        /// Rozbalený soubor k vykreslení, vyvolává se ve vlákně App.syncCtrl
        /// </summary>
        public event ExtractedFileHandler ProcessAcad;

        public CatalogForm(string rootUrl, string appTool, string acadVersion, string pluginVersion, string lang)
        {
            this.rootUrl = rootUrl;
            this.appTool = appTool;
            this.acadVersion = acadVersion;
            this.pluginVersion = pluginVersion;
            this.lang = lang;

            Text = "SolveRia Tools";
            Size = new Size(1024, 768);
            StartPosition = FormStartPosition.CenterScreen;

            spinner = new ProgressBar() { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = 8 };

            DownloadManager downloadManager = new DownloadManager();
            downloadManager.FileDownloaded += DownloadManager_FileDownloaded;
            extractor = new Extractor();
            extractor.FileExtracted += Extractor_FileExtracted;

            // The browser starts loading the first tool's page at once and routes its downloads to
            // the DownloadManager.
            browser = new ChromiumWebBrowser(GetUrl(appTool)) { Dock = DockStyle.Fill, DownloadHandler = downloadManager };
            browser.LoadingStateChanged += Browser_LoadingStateChanged;

            // The browser is added before the spinner, so docking places the top bar first and the
            // browser fills the rest.
            Controls.Add(browser);
            Controls.Add(spinner);
        }

        private string GetUrl(string tool)
        {
            // Tool is appended straight after rootUrl with no separator, while the other values
            // are escaped. A null lang or user hash gives an empty parameter.
            return $"{rootUrl}{tool}?acadVersion={Uri.EscapeDataString(acadVersion)}&pluginVersion={Uri.EscapeDataString(pluginVersion)}&lang={Uri.EscapeDataString(lang ?? string.Empty)}&userHash={Uri.EscapeDataString(App.userHash ?? string.Empty)}";
        }

        /// <summary>
        /// Znak načítání, dokud se stránka nenačte
        /// </summary>
        public void LoadSpinner(string appTool)
        {
            spinner.Visible = true;
        }

        public void ChangeUrl(string appTool)
        {
            this.appTool = appTool;
            // The same browser navigates, and later downloads take the tool type of the new tool.
            browser.Load(GetUrl(appTool));
        }

        public void DisposeBrowser()
        {
            browser.Dispose();
        }

        private void Browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Marshals to the form's thread and skips the update while the form has no window
            // handle.
            if (!e.IsLoading && IsHandleCreated)
            {
                BeginInvoke(new Action(() => spinner.Visible = false));
            }
        }

        /// <summary>
        /// Stahování hlásí vlákno prohlížeče; rozbalení a vykreslení běží ve vlákně App.syncCtrl
        /// </summary>
        private void DownloadManager_FileDownloaded(object sender, FileDownloadedArgs e)
        {
            // "detail" gives Detail, "sandwich" gives Sandwich, and anything else gives Cadastre.
            // The type is read when the download finishes, before the work is queued.
            AppToolType toolType = appTool == "detail" ? AppToolType.Detail : appTool == "sandwich" ? AppToolType.Sandwich : AppToolType.Cadastre;
            App.syncCtrl.BeginInvoke(new Action(() =>
            {
                try
                {
                    extractor.Extract(e.DownloadedFile, toolType);
                }
                catch (Exception ex)
                {
                    // Extraction errors go to the active document's command line instead of
                    // propagating.
                    GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(Strings.ErrDuringGen + ":\n" + ex.Message + "\n");
                }
            }));
        }

        private void Extractor_FileExtracted(object sender, ExtractedFileArg e)
        {
            // An update archive is only stored for later and is not raised as ProcessAcad.
            if (e.AppToolType == AppToolType.Update)
            {
                App.UpdateZipFile = e.DownloadFile;
            }
            else
            {
                ProcessAcad?.Invoke(this, e);
            }
        }
    }
}
