/*
 * Registers the plug-in's drawing commands. Three session commands open one shared catalog window,
 * or reuse it, at a given tool. The window's ProcessAcad event then drives GeneratorHandler, which
 * picks a generator for the downloaded file, runs it under a document lock and deletes the
 * temporary files. The modal commands open a parcel page from data stored on a picked entity,
 * insert a room tag for a picked closed polyline, or show the settings dialog. Before they prompt,
 * they switch the thread culture to App.lang.
 */
using System;
using System.IO;
using GrxCAD.Runtime;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.ApplicationServices;
using acad_mivovo.Cadastre;
using acad_mivovo.Detail;
using acad_mivovo.Sandwich;
using acad_mivovo.Common.Controls;
using GrxCAD.Geometry;
using System.Diagnostics;
using acad_mivovo.Common.Handlers;
using acad_mivovo.Common;
using acad_mivovo.Localizations;
using acad_mivovo.Utils;
using GrxCAD.Colors;

namespace acad_mivovo
{
    /// <summary>
    /// A class to manage all the commands for the application.
    /// </summary>
    public class MainCommands
    {
        /// <summary>
        /// Field initializers cannot call instance methods, so GetRootUrl is static; the address is
        /// read once for each instance of this class.
        /// </summary>
        private string rootUrl = GetRootUrl("https://www.cadcatalog.example/");
        /// <summary>
        /// Base name of the room tag block; RoomManager appends the drawing scale to it, so each
        /// scale gets its own block definition.
        /// </summary>
        private string roomBlockName = "BT_mistnost_popisek";

        /// <summary>
        /// cadastre map
        /// </summary>
        [CommandMethod("katastr", CommandFlags.Session)]
        public void Cadastre()
        {
            // The command only opens the catalog window; the drawing is changed later in
            // GeneratorHandler, when the window raises ProcessAcad.
            ShowCatalogForm("cadastre");
        }

        /// <summary>
        /// Construction details
        /// </summary>
        [CommandMethod("detaily", CommandFlags.Session)]
        public void CadDetail()
        {
            ShowCatalogForm("detail");
        }

        /// <summary>
        /// Drywall profiling (sandwich)
        /// </summary>
        [CommandMethod("sendvice", CommandFlags.Session)]
        public void Sandwich()
        {
            ShowCatalogForm("sandwich");
        }

        /// <summary>
        /// Initial catalog form
        /// </summary>        
        /// <param name="appTool">application tool</param>
        private void ShowCatalogForm(string appTool)
        {
            // One catalog window is shared through App.CatalogForm. A new one is built only when
            // none exists or the last one was disposed, and GeneratorHandler is subscribed only
            // then, so a window never holds the handler twice.
            if (App.CatalogForm == null || App.CatalogForm.IsDisposed == true)
            {
                // Major and minor parts joined by a dot, e.g. Major 3 and Minor 1 give "3.1".
                string acadVersion = $"{GrxCAD.ApplicationServices.Application.Version.Major}.{GrxCAD.ApplicationServices.Application.Version.Minor}";
                App.CatalogForm = new acad_mivovo.Common.CatalogForm(rootUrl, appTool, acadVersion, App.PluginVersion, App.lang);
                App.CatalogForm.ProcessAcad += GeneratorHandler;

                App.CatalogForm.Show();
            }
            else
            {
                // A live window is reused: the spinner shows the new tool, a minimized window is
                // restored and activated, a hidden one is shown, and then the page switches to the
                // tool.
                App.CatalogForm.LoadSpinner(appTool);
                if (App.CatalogForm.Visible == true)
                {
                    if (App.CatalogForm.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    {
                        App.CatalogForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    }
                    App.CatalogForm.Activate();
                }
                else
                {
                    App.CatalogForm.Show();
                }
                App.CatalogForm.ChangeUrl(appTool);
            }
        }

        /// <summary>
        /// Map generating handler
        /// </summary>
        public void GeneratorHandler(object sender, ExtractedFileArg e)
        {
            // pForm stays null for Detail and Sandwich, so those generators get no progress
            // window. generator stays null until a case is chosen, which the cleanup below checks.
            ProgressForm pForm = null;
            Document doc = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

            IGenerator generator = null;
            try
            {
                switch (e.AppToolType)
                {
                    case AppToolType.Cadastre:
                        generator = new MapGenerator();
                        pForm = new ProgressForm(Strings.GenProgress);
                        break;
                    case AppToolType.Vfk:
                        // The VFK download is first converted to SVG. A false result means no
                        // cadastre data, and the exception ends the run through the catch below.
                        bool cadastreDataExists = new VfkParser().CreateSvg(e);
                        if (cadastreDataExists == false)
                        {
                            throw new FileNotFoundException("\n" + Strings.ErrCadastreDataNotFound);
                        }
                        pForm = new ProgressForm(Strings.GenProgress);
                        // The SVG is expected beside the download with the extension swapped, e.g.
                        // C:\temp\a.vfk gives C:\temp\a.svg; the cleanup deletes it through this
                        // property.
                        generator = new MapGenerator() { SvgFromVfkFile = e.DownloadFile.Replace(".vfk", ".svg") };
                        break;
                    case AppToolType.Detail:
                        generator = new DetailGenerator();
                        break;
                    case AppToolType.Sandwich:
                        generator = new SandwichGenerator();
                        break;
                    default:
                        throw new NotSupportedException();
                }

                // The catalog window is modeless, so this event runs outside a command and must
                // lock the document before the generator edits it. With no drawing open, doc is
                // null, this line throws, and the catch writes nothing.
                using (doc.LockDocument())
                {
                    generator.Generate(doc, e.DownloadFile, e.XmlFile, pForm);
                    generator.ShowMessage(doc);
                }
            }
            catch (System.Exception er)
            {
                // Any failure, including missing cadastre data, is reported on the command line
                // (when a drawing is open) instead of being thrown back into the form.
                doc?.Editor.WriteMessage(Strings.ErrDuringGen + ":\n" + er.Message + "\n");
            }
            finally
            {
                // The progress window is closed on success and on failure alike.
                if (pForm != null) { pForm.CloseForm(); }
                // Temporary files are removed whatever the outcome, and any error while deleting
                // is ignored, so cleanup cannot replace the generation result or message.
                try
                {
                    #region Clean
                    if (e.DownloadFile != null)
                    {
                        if (File.Exists(e.DownloadFile))
                        {
                            File.Delete(e.DownloadFile);
                        }
                    }
                    if (e.XmlFile != null)
                    {
                        if (File.Exists(e.XmlFile))
                        {
                            File.Delete(e.XmlFile);
                        }
                    }
                    // Delete converted VFK to SVG
                    if (generator != null && generator is MapGenerator mGen)
                    {
                        // This branch covers both Cadastre and Vfk runs. For Cadastre the SVG path
                        // is not set here, and File.Exists returns false for null, so nothing is
                        // deleted.
                        string svgFromVfkFile = mGen.SvgFromVfkFile;
                        if (File.Exists(svgFromVfkFile))
                        {
                            File.Delete(svgFromVfkFile);
                        }
                    }
                    #endregion
                }
                catch { }
            }
        }

        /// <summary>
        /// shows information about the selected parcel entity
        /// </summary>
        [CommandMethod("parcela", CommandFlags.Modal)]
        public void CadastralInfo()
        {
            // Set first so prompts and measured values use App.lang.
            SetLocaleCulture();
            Document doc = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            PromptEntityOptions opt = new PromptEntityOptions("\n" + Strings.PromptSelectCadastreEntity);
            opt.AllowNone = false;
            PromptEntityResult per = ed.GetEntity(opt);
            if (per.Status != PromptStatus.OK) return;

            MapGenerator mGen = new MapGenerator();
            // The parcel id is stored in the entity's extension dictionary under "parcel" as a
            // 64-bit integer. A zero id means the entity carries no parcel, and no page opens.
            long parcelId = Convert.ToInt64(mGen.GetExtensionDict(doc, "parcel", per.ObjectId, DxfCode.Int64));
            if (parcelId != 0)
            {
                // Passes the parcel page address with the id to Process.Start.
                Process.Start($"http://nahlizenidokn.cuzk.cz/ZobrazObjekt.aspx?&typ=parcela&id={parcelId}");
            }
        }

        /// <summary>
        /// room tag for a closed polyline
        /// </summary>
        [CommandMethod("mistnost", CommandFlags.Modal)]
        public void RoomTag()
        {
            SetLocaleCulture();
            Document doc = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

            PromptEntityOptions opt = new PromptEntityOptions("\n" + Strings.PromptSelectRoomCurve);
            opt.AllowNone = false;
            PromptEntityResult per = doc.Editor.GetEntity(opt);
            if (per.Status != PromptStatus.OK) return;
            try
            {
                // The same base name goes to the constructor and to InsertRoomTag. Failures, such
                // as a curve that is not a closed polyline, end up as a command-line message.
                new acad_mivovo.Room.RoomManager(roomBlockName).InsertRoomTag(doc, per.ObjectId, roomBlockName);
            }
            catch (System.Exception er)
            {
                doc.Editor.WriteMessage(Strings.ErrDuringGen + ":\n" + er.Message + "\n");
            }
        }

        /// <summary>
        /// form for setting
        /// </summary>
        [CommandMethod("btnastav", CommandFlags.Modal)]
        public void Setting()
        {
            SetLocaleCulture();
            // The settings dialog is modal and owned by the main window, so the drawing cannot be
            // used until it closes.
            GrxCAD.ApplicationServices.Application.ShowModalDialog(
                GrxCAD.ApplicationServices.Application.MainWindow.Handle,
                new acad_mivovo.Setting.SettingForm());
        }

        /// <summary>
        /// Catalogue address: [Settings] CatalogUrl in config.ini beside the plug-in, else the default
        /// </summary>
        private static string GetRootUrl(string defaultUrl)
        {
            // The directory and file name are concatenated directly, so CurrentAssemblyDir must
            // end with a path separator.
            string iniPath = Settings.Instance.CurrentAssemblyDir + "config.ini";
            if (File.Exists(iniPath))
            {
                var iniFile = new IniFile(iniPath);
                // A missing file or a missing [Settings] CatalogUrl key both fall back to
                // defaultUrl.
                if (iniFile.KeyExists("CatalogUrl", "Settings"))
                {
                    return iniFile.Read("CatalogUrl", "Settings");
                }
            }
            return defaultUrl;
        }

        /// <summary>
        /// Setting format for measured values
        /// </summary>
        private void SetLocaleCulture()
        {
            // CurrentCulture drives number formatting of measured values. The UI culture goes
            // through CreateSpecificCulture, so a neutral code such as "cs" becomes "cs-CZ" for
            // localized strings.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(App.lang);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(App.lang);
        }
    }
    /// <summary>
    /// Plain data holder for one table column: its position, its heading and the attribute that
    /// supplies its values.
    /// </summary>
    public class TableColumn
    {
        public int Index { get; set; }
        public string Header { get; set; }
        public string AttrName { get; set; } // Název atributu, který se bude vkládat do sloupce
    }
}
