using acad_mivovo;
using Ionic.Zip;

namespace PluginUpdater
{
    /// <summary>
    /// Instalace stažené aktualizace pluginu
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// Rozbalí archiv se složkou pluginu do složky aplikačních pluginů a přepíše starší soubory
        /// </summary>
        public void UpdatePlugin(string zipFile)
        {
            using (ZipFile zip = ZipFile.Read(zipFile))
            {
                zip.ExtractAll(Settings.Instance.PluginsAppDir, ExtractExistingFileAction.OverwriteSilently);
            }
        }
    }
}
