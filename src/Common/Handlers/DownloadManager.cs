using CefSharp;

namespace acad_mivovo.Common.Handlers
{
    /// <summary>
    /// Typ nástroje aplikace BIM Tools
    /// </summary>
    public enum AppToolType
    {
        /// <summary>
        /// Katastrální mapa
        /// </summary>
        Cadastre,
        /// <summary>
        /// Nástroje datové sady RÚIAN VFK
        /// </summary>
        Vfk,
        /// <summary>
        /// Krovový plán
        /// </summary>
        Detail,
        /// <summary>
        /// Korupe DIBAVOD dibavod.cz
        /// </summary>
        Sandwich,
        /// <summary>
        /// Nově přidané nástroje
        /// </summary>
        Update
    }

    /// <summary>
    /// Follows the standard sender and arguments event signature, so any handler method with this
    /// shape can subscribe.
    /// </summary>
    public delegate void FileDownloadedEventHandler(object sender, FileDownloadedArgs e);

    /// <summary>
    /// Stažený soubor
    /// </summary>
    public class FileDownloadedArgs
    {
        public string DownloadedFile { get; set; }
    }

    /// <summary>
    /// Obsluha stahování prohlížeče: ukládá do složky souborů a hlásí dokončené stažení
    /// </summary>
    public class DownloadManager : IDownloadHandler
    {
        public event FileDownloadedEventHandler FileDownloaded;

        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    callback.Continue(Settings.Instance.FilesDir + downloadItem.SuggestedFileName, false);
                }
            }
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            if (downloadItem.IsComplete)
            {
                FileDownloaded?.Invoke(this, new FileDownloadedArgs() { DownloadedFile = downloadItem.FullPath });
            }
        }
    }
}
