/*
 * Unpacks a downloaded zip archive and reports the result through the FileExtracted event. If any
 * entry lies under the plugin directory, the archive counts as an update and stays in place.
 * Otherwise each file entry is written into the files directory, or the hatch directory for .pat
 * files, and the archive is deleted. The event argument carries the tool type, the drawing file
 * and the xml file found.
 */
using Ionic.Zip;
using System.IO;
using System.Linq;
using acad_mivovo.Common.Handlers;

namespace acad_mivovo.Common
{
    /// <summary>
    /// Obsluha události rozbaleného souboru
    /// </summary>
    public delegate void ExtractedFileHandler(object sender, ExtractedFileArg e);

    /// <summary>
    /// Rozbalený soubor: typ nástroje, soubor výkresu a xml soubor
    /// </summary>
    public class ExtractedFileArg
    {
        public AppToolType AppToolType { get; set; }
        public string DownloadFile { get; set; }
        public string XmlFile { get; set; }
    }

    /// <summary>
    /// Rozbalení staženého archivu
    /// </summary>
    public class Extractor
    {
        public event ExtractedFileHandler FileExtracted;

        /// <summary>
        /// Archiv se složkou pluginu je aktualizace a zůstává celý; jinak se rozbalí do složky
        /// souborů, šrafy .pat do složky šraf CADu a archiv se smaže.
        /// </summary>
        public void Extract(string zipFile, AppToolType appToolType)
        {
            ExtractedFileArg arg = new ExtractedFileArg() { AppToolType = appToolType };
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                // Zip entry names use forward slashes, so the test is the plugin directory name
                // followed by "/".
                if (zip.Entries.Any(x => x.FileName.StartsWith(Settings.Instance.PluginDir + "/")))
                {
                    arg.AppToolType = AppToolType.Update;
                    arg.DownloadFile = zipFile;
                }
                else
                {
                    foreach (ZipEntry entry in zip.Entries.Where(x => !x.IsDirectory))
                    {
                        string ext = Path.GetExtension(entry.FileName).ToLowerInvariant();
                        // Folders inside the archive are dropped and the directory setting is
                        // joined by plain concatenation, so entries with equal names in different
                        // folders land on the same path.
                        string file = (ext == ".pat" ? Settings.Instance.HatchDir : Settings.Instance.FilesDir) + Path.GetFileName(entry.FileName);
                        using (FileStream fs = File.Create(file))
                        {
                            entry.Extract(fs);
                        }
                        // With several matching entries, the last one in archive order is the one
                        // kept in the argument.
                        if (ext == ".xml")
                        {
                            arg.XmlFile = file;
                        }
                        else if (ext == ".vfk")
                        {
                            // A .vfk file replaces whatever tool type was passed in.
                            arg.AppToolType = AppToolType.Vfk;
                            arg.DownloadFile = file;
                        }
                        else if (ext != ".pat")
                        {
                            arg.DownloadFile = file;
                        }
                    }
                }
            }
            // An update archive is kept because its own path is handed on as DownloadFile.
            if (arg.AppToolType != AppToolType.Update)
            {
                File.Delete(zipFile);
            }
            // Raised only after the zip is closed, so handlers can open the extracted files.
            FileExtracted?.Invoke(this, arg);
        }
    }
}
