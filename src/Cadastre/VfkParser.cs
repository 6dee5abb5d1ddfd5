/*
 * Converts a cadastral VFK exchange file into an SVG map written next to it. ReadTables first
 * loads every &B/&D table into rows keyed by column name. CreateSvg then builds a point table from
 * SOBR and orders the SBP rows of each HP boundary into an open polyline. Each PAR parcel number
 * is placed at the coordinates of its first OP row. Both groups go into one Svg that XmlParser
 * serializes. Coordinates are swapped and negated on the way in, so the map already uses drawing
 * axes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using acad_mivovo.Cadastre.Objects;
using acad_mivovo.Common;
using Path = acad_mivovo.Cadastre.Objects.Path;

namespace acad_mivovo.Cadastre
{
    /// <summary>
    /// Převod výměnného formátu katastru (VFK) na mapu SVG: hranice parcel a parcelní čísla
    /// </summary>
    public class VfkParser
    {
        public const string BoundaryLayer = "BT_hranice_parcel";
        public const string ParcelNumberLayer = "BT_text_parcel";

        /// <summary>
        /// Zapíše SVG vedle souboru VFK; bez hranic parcel vrací false a nic nezapíše
        /// </summary>
        public bool CreateSvg(ExtractedFileArg e)
        {
            // Every table is read into memory first, so table order in the file doesn't matter.
            // The ToDictionary below throws if two SOBR rows share an ID.
            Dictionary<string, List<Dictionary<string, string>>> tables = ReadTables(e.DownloadFile);

            // S-JTSK do výkresu: x = -Y, y = -X v metrech
            Dictionary<string, Point> points = Rows(tables, "SOBR").ToDictionary(r => r["ID"],
                r => new Point() { X = -Number(r["SOURADNICE_Y"]), Y = -Number(r["SOURADNICE_X"]) });
            // Groups boundary-point rows by boundary id and drops rows with a missing or empty
            // HP_ID. The lookup gives an empty group for a boundary without rows.
            ILookup<string, Dictionary<string, string>> linePoints = Rows(tables, "SBP")
                .Where(r => r.ContainsKey("HP_ID") && r["HP_ID"].Length > 0)
                .ToLookup(r => r["HP_ID"]);

            // Boundary layer in red, line weight 25.
            Group boundaries = new Group() { Layer = BoundaryLayer, Color = "255,0,0", LineWeight = 25 };
            foreach (Dictionary<string, string> hp in Rows(tables, "HP"))
            {
                // Sorts points numerically by PORADOVE_CISLO_BODU, so 10 follows 9. Points whose
                // BP_ID has no SOBR row are skipped, and the line joins their neighbours directly.
                List<Point> line = linePoints[hp["ID"]].OrderBy(r => Number(r["PORADOVE_CISLO_BODU"]))
                    .Where(r => points.ContainsKey(r["BP_ID"])).Select(r => points[r["BP_ID"]]).ToList();
                // A boundary with fewer than two known points is left out.
                if (line.Count > 1)
                {
                    // Builds "M x1 y1 L x2 y2 …" with no Z, so every boundary is an open polyline,
                    // e.g. points (-1,-2) and (-3,-4) give "M -1 -2 L -3 -4".
                    boundaries.Paths.Add(new Path() { D = "M " + string.Join(" L ", line.Select(p => Coordinates(p.X, p.Y))) });
                }
            }
            // Without any boundary nothing is written, even if parcels exist.
            if (boundaries.Paths.Count == 0)
            {
                return false;
            }

            // Number layer in blue; each label copies this group's font size of 1.5.
            Group numbers = new Group() { Layer = ParcelNumberLayer, Color = "0,0,255", LineWeight = 18, TextStyle = "BT_parcela", FontSize = 1.5 };
            ILookup<string, Dictionary<string, string>> parcelImages = Rows(tables, "OP")
                .Where(r => r.ContainsKey("PAR_ID")).ToLookup(r => r["PAR_ID"]);
            foreach (Dictionary<string, string> par in Rows(tables, "PAR"))
            {
                // A parcel with no OP row gets no label; only its first OP row is used.
                Dictionary<string, string> op = parcelImages[par["ID"]].FirstOrDefault();
                if (op != null)
                {
                    // KMENOVE_CISLO_PAR 123 with PODDELENI_CISLA_PAR 4 gives "123/4"; an empty
                    // subdivision leaves "123".
                    string number = par["KMENOVE_CISLO_PAR"];
                    if (par.ContainsKey("PODDELENI_CISLA_PAR") && par["PODDELENI_CISLA_PAR"].Length > 0)
                    {
                        number += "/" + par["PODDELENI_CISLA_PAR"];
                    }
                    numbers.Labels.Add(new Label()
                    {
                        Id = par["ID"],
                        Text = number,
                        X = -Number(op["SOURADNICE_Y"]),
                        Y = -Number(op["SOURADNICE_X"]),
                        FontSize = numbers.FontSize,
                        HorizontalAnchor = "middle",
                        VerticalAnchor = "middle"
                    });
                }
            }

            // Units of 1 means the coordinates are in metres; no origin is set.
            Svg svg = new Svg() { Units = 1 };
            svg.Groups.Add(boundaries);
            svg.Groups.Add(numbers);
            // The output path replaces every ".vfk" in the input path with ".svg", matching case
            // exactly.
            XmlParser.SerializeElement(svg, e.DownloadFile.Replace(".vfk", ".svg"));
            return true;
        }

        private static IEnumerable<Dictionary<string, string>> Rows(Dictionary<string, List<Dictionary<string, string>>> tables, string name)
        {
            // A table missing from the file reads as having no rows.
            return tables.ContainsKey(name) ? tables[name] : Enumerable.Empty<Dictionary<string, string>>();
        }

        private static double Number(string value)
        {
            // Invariant culture, so "12.5" uses a dot; an empty or non-numeric value throws.
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static string Coordinates(double x, double y)
        {
            // At most three decimals with trailing zeros dropped: -745123.4567 gives
            // "-745123.457", and 10.5 gives "10.5".
            return x.ToString("0.###", CultureInfo.InvariantCulture) + " " + y.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Řádek &amp;B tabulky jmenuje sloupce ("JMENO TYP"), řádky &amp;D nesou hodnoty; řádek
        /// končící znakem ¤ pokračuje na dalším
        /// </summary>
        private static Dictionary<string, List<Dictionary<string, string>>> ReadTables(string file)
        {
            var tables = new Dictionary<string, List<Dictionary<string, string>>>();
            var columns = new Dictionary<string, string[]>();
            string pending = string.Empty;
            // The file is decoded as code page 1250.
            foreach (string rawLine in File.ReadLines(file, Encoding.GetEncoding(1250)))
            {
                // Appends the text of a continued line without a separator, so "&DPAR;1;¤"
                // followed by "2" becomes "&DPAR;1;2".
                string line = pending + rawLine;
                if (line.EndsWith("¤"))
                {
                    pending = line.Substring(0, line.Length - 1);
                    continue;
                }
                pending = string.Empty;
                // Lines that are too short or don't start with '&' are skipped.
                if (line.Length < 2 || line[0] != '&')
                {
                    continue;
                }
                // Cuts off "&B" or "&D", so the first field is the table name: "&DPAR;5;…" gives
                // "PAR".
                List<string> fields = SplitFields(line.Substring(2));
                string table = fields[0];
                if (line[1] == 'B')
                {
                    // A column spec "ID N30" keeps only "ID". A repeated &B header resets that
                    // table's rows.
                    columns[table] = fields.Skip(1).Select(c => c.Split(' ')[0]).ToArray();
                    tables[table] = new List<Dictionary<string, string>>();
                }
                else if (line[1] == 'D' && columns.ContainsKey(table))
                {
                    // Data rows of a table whose header hasn't appeared yet are ignored.
                    var row = new Dictionary<string, string>();
                    for (int i = 0; i < columns[table].Length; i++)
                    {
                        // Missing trailing values become empty strings, and values beyond the last
                        // column are dropped.
                        row[columns[table][i]] = i + 1 < fields.Count ? fields[i + 1] : string.Empty;
                    }
                    tables[table].Add(row);
                }
            }
            return tables;
        }

        /// <summary>
        /// Hodnoty oddělené středníkem, texty v uvozovkách ("" je uvozovka)
        /// </summary>
        private static List<string> SplitFields(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A quote toggles quoted mode and is not kept. Inside quotes a doubled quote
                // yields one, so "a""b" gives a"b.
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (c == ';' && !quoted)
                {
                    // A semicolon ends the field only outside quotes; inside quotes it is plain
                    // text.
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            // The last field is always added, so "a;" gives "a" and "", and an empty line gives
            // one empty field.
            fields.Add(field.ToString());
            return fields;
        }
    }
}
