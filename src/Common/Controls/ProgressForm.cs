/*
 * Shows an always-on-top window with a progress bar and a label that counts items through a format
 * string. The constructor shows the window at once, so callers then use SetMaximum, then
 * Increment, then Finish or CloseForm. Every update calls Application.DoEvents so the window
 * repaints while the caller works on the same thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Timers;
using acad_mivovo.Localizations;

namespace acad_mivovo.Common.Controls
{
    public partial class ProgressForm : Form
    {
        private string format;

        /// <summary>
        /// Set-only: replaces the label template that later Increment calls fill in.
        /// </summary>
        public string Format
        {
            set { format = value; }
        }

        public ProgressForm(string caption = "SolveRia Tools")
        {
            // The culture is set before Strings.DownloadingData is read, so that text comes in the
            // App.lang language.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(App.lang);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(App.lang);
            format = Strings.DownloadingData;

            this.InitializeComponent();

            this.ForeColor = Color.FromArgb(51, 51, 51);

            this.Text = caption;
            this.label1.Text = format == null ? caption : String.Format(format, 0);

            progressBar1.Minimum = 0;
            progressBar1.Value = 0;

            Show();
            Application.DoEvents();
        }

        public void SetMaximum(int max)
        {
            progressBar1.Maximum = max;
        }

        public void Increment()
        {
            // The value must stay within Minimum and Maximum. For example, with template "Got {0}"
            // and value 2, the label becomes "Got 3".
            progressBar1.Value = progressBar1.Value + 1;

            if( format != null )
                this.label1.Text = String.Format(format, progressBar1.Value);
            Application.DoEvents();
        }

        public void Increment(int value)
        {
            // Unlike Increment(), this leaves the label text as it is.
            progressBar1.Value = value;
            Application.DoEvents();
        }

        public void Finish()
        {
            progressBar1.Value = progressBar1.Maximum;
            Application.DoEvents();
            System.Threading.Thread.Sleep(300);
        }

        public void CloseForm()
        {
            progressBar1.Value = progressBar1.Maximum;
            Application.DoEvents();
            System.Threading.Thread.Sleep(300);
            Close();
        }
    }
}
