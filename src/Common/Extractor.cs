using Ionic.Zip;

namespace acad_mivovo.Common
{
    /// <summary>
    /// Obsluha události rozbaleného souboru
    /// </summary>
    public delegate void ExtractedFileHandler(object sender, ExtractedFileArg e);
}
