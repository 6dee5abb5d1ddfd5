using acad_mivovo.Common.Controls;
using GrxCAD.ApplicationServices;

namespace acad_mivovo.Common
{
    /// <summary>
    /// Rozhraní generátoru pro vykreslení stažených dat do výkresu
    /// </summary>
    internal interface IGenerator
    {
        /// <summary>
        /// Vykreslení staženého souboru do cílového výkresu
        /// </summary>
        /// <param name="targetDoc">cílový výkres</param>
        /// <param name="downloadedFile">cesta ke staženému souboru</param>
        /// <param name="xmlFile">cesta k xml souboru</param>
        /// <param name="pf">formulář průběhu</param>
        void Generate(Document targetDoc, string downloadedFile, string xmlFile, ProgressForm pf);

        /// <summary>
        /// Zobrazení zprávy v cílovém výkresu
        /// </summary>
        /// <param name="targetDoc">cílový výkres</param>
        void ShowMessage(Document targetDoc);
    }
}
