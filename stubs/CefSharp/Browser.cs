// Stand-in for CefSharp's WinForms browser and its download handler types, written for this
// plug-in's calls. The control fetches a page over HTTP on a worker thread, as the real browser
// does off the UI thread; an HTML page is shown as the list of its links (double-click or Enter
// on one loads it), any other answer is handed to the DownloadHandler as a download.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IBrowser
    {
    }

    public interface IWebBrowser
    {
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
        public string FullPath { get; set; }
        public bool IsComplete { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    /// <summary>
    /// This interface is empty in this stub, while CefSharp's download item callback also offers
    /// Cancel, Pause and Resume.
    /// </summary>
    public interface IDownloadItemCallback : IDisposable
    {
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; }
    }

    internal class DownloadCallback : IBeforeDownloadCallback, IDownloadItemCallback
    {
        public string Path { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The showDialog argument is ignored and no Save As dialog ever appears, whereas CefSharp
        /// opens one when it is true.
        /// </summary>
        public void Continue(string downloadPath, bool showDialog)
        {
            Path = downloadPath;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly ListBox links = new ListBox() { Dock = DockStyle.Fill };
        private Uri[] linkUris = new Uri[0];
        private bool started;

        public ChromiumWebBrowser(string address)
        {
            Controls.Add(links);
            links.DoubleClick += (s, e) => OpenSelectedLink();
            links.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) OpenSelectedLink(); };
            // As in the real browser, the first address loads once the control has its window, so
            // the page's answer always has a window to be shown in.
            Address = address;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!started)
            {
                started = true;
                Load(Address);
            }
        }

        public string Address { get; private set; }

        public IDownloadHandler DownloadHandler { get; set; }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public void Load(string url)
        {
            Address = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            new Thread(() => Fetch(url)) { IsBackground = true }.Start();
        }

        private void OpenSelectedLink()
        {
            if (links.SelectedIndex >= 0)
            {
                Load(linkUris[links.SelectedIndex].AbsoluteUri);
            }
        }

        private void Fetch(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                string proxy;
                request.Proxy = Cef.Settings != null && Cef.Settings.CefCommandLineArgs.TryGetValue("proxy-server", out proxy) ? new WebProxy(proxy) : null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    if ((response.ContentType ?? string.Empty).StartsWith("text/html"))
                    {
                        ShowLinks(response.ResponseUri, body.ToArray());
                    }
                    else
                    {
                        Download(response, body.ToArray());
                    }
                }
            }
            catch (WebException ex)
            {
                ShowText(ex.Message);
            }
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        private void ShowLinks(Uri pageUri, byte[] page)
        {
            string html = System.Text.Encoding.UTF8.GetString(page);
            var found = Regex.Matches(html, "<a\\s[^>]*href=\"([^\"]*)\"[^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>().Select(m => new { Uri = new Uri(pageUri, WebUtility.HtmlDecode(m.Groups[1].Value)), Text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<[^>]*>", string.Empty)) })
                .ToArray();
            OnUiThread(() =>
            {
                linkUris = found.Select(f => f.Uri).ToArray();
                links.DataSource = found.Select(f => f.Text).ToList();
            });
        }

        private void ShowText(string text)
        {
            OnUiThread(() =>
            {
                linkUris = new Uri[0];
                links.DataSource = new[] { text }.ToList();
            });
        }

        private void OnUiThread(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        private void Download(HttpWebResponse response, byte[] data)
        {
            if (DownloadHandler == null)
            {
                return;
            }
            string disposition = response.Headers["Content-Disposition"] ?? string.Empty;
            Match name = Regex.Match(disposition, "filename=\"?([^\";]+)");
            var item = new DownloadItem()
            {
                SuggestedFileName = name.Success ? name.Groups[1].Value : Uri.UnescapeDataString(response.ResponseUri.Segments.Last())
            };
            var callback = new DownloadCallback();
            DownloadHandler.OnBeforeDownload(this, null, item, callback);
            if (callback.Path == null)
            {
                return;
            }
            File.WriteAllBytes(callback.Path, data);
            item.IsComplete = true;
            item.FullPath = callback.Path;
            // Called once, only after the whole body has been written. CefSharp instead calls
            // OnDownloadUpdated repeatedly as a download progresses, and passes its IBrowser where
            // this stub passes null.
            DownloadHandler.OnDownloadUpdated(this, null, item, callback);
        }
    }
}
