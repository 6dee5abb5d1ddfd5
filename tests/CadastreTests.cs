/*
 * Checks the cadastre commands against a Host harness that runs code inside the CAD session: the
 * catalogue window that downloads and draws a map, SVG map generation, opening a parcel's web
 * page, and VFK import. Each drawing test wraps its action in Added, which counts the drawing's
 * entities before the action and returns only those appended after it. Parcel ids are read back
 * through ParcelId from the "parcel" entry of an entity's extension dictionary. Input files are
 * written to the temp folder before each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using acad_mivovo;
using acad_mivovo.Cadastre;
using acad_mivovo.Common;
using acad_mivovo.Common.Handlers;
using acad_mivovo.Localizations;
using CefSharp.WinForms;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using Xunit;
using Cad = GrxCAD.ApplicationServices.Application;

namespace Tests
{
    public class CadastreTests
    {
        /// <summary>
        /// Reads the Int64 stored under "parcel" in the entity's extension dictionary; the
        /// assertions below expect null for an entity that was given none.
        /// </summary>
        private static object ParcelId(Entity entity)
        {
            return new MapGenerator().GetExtensionDict(Cad.DocumentManager.MdiActiveDocument, "parcel", entity.ObjectId, DxfCode.Int64);
        }

        /// <summary>
        /// Relies on new entities being appended after the existing ones, so skipping the earlier
        /// count leaves just the action's output; the list stays null if Run never calls the
        /// callback.
        /// </summary>
        private static List<Entity> Added(Action action)
        {
            List<Entity> added = null;
            Host.Run("", () =>
            {
                int before = Host.Entities().Count;
                action();
                added = Host.Entities().Skip(before).ToList();
            });
            return added;
        }

        [Fact]
        public void Katastr_DrawsMapChosenInCatalogueAndReusesWindow()
        {
            List<Entity> added = Added(() =>
            {
                new MainCommands().Cadastre();
                CatalogForm form = App.CatalogForm;
                ChromiumWebBrowser browser = form.Controls.OfType<ChromiumWebBrowser>().First();
                ListBox links = browser.Controls.OfType<ListBox>().First();
                // The link list fills in later, so the test polls for it before reading it.
                Host.WaitFor(() => links.Items.Count > 0);
                Assert.Contains("mapa.zip", links.Items.Cast<string>());
                Assert.Contains("userHash=" + App.userHash, browser.Address);

                // Loading the zip's link starts the download; its completion shows only as the
                // done message in Host.Output.
                browser.Load(Host.CatalogUrl + "cadastre/mapa.zip");
                Host.WaitFor(() => Host.Output.ToString().Contains(Strings.MsgCadastreDone));

                // A second Cadastre call must show the existing form again rather than build a new
                // one.
                new MainCommands().Cadastre();
                Assert.Same(form, App.CatalogForm);
                Assert.True(form.Visible);
            });
            var parcels = added.OfType<Polyline>().Where(p => p.Layer == "BT_hranice_parcel").ToList();
            Assert.Equal(new object[] { 2731203101L, 2731204101L }, parcels.Select(ParcelId));
            Assert.Equal(new[] { "125/1", "126" }, added.OfType<DBText>().Where(t => t.Layer == "BT_text_parcel").Select(t => t.TextString));
            Assert.Equal(2, added.OfType<Polyline>().Count(p => p.Layer == "BT_budovy"));
            Assert.Equal(2, added.OfType<BlockReference>().Count(b => b.Name == "BT_strom"));
            Assert.Equal(2, Host.Entities("BT_strom").Count);
            Assert.Single(added.OfType<Line>());
        }

        [Fact]
        public void MapGenerator_SubPathsParcelIdsAnchorsAndUnits()
        {
            string svg = Path.GetTempFileName();
            // With units 1000 and origin 100,200, a point maps to (x - 100, y - 200) times 1000:
            // (101,201) becomes (1000,1000), and x 100.6 becomes 600. The parcel path has two
            // subpaths, so it yields two polylines, and only the first is ended by Z.
            File.WriteAllText(svg, @"<svg xmlns=""http://www.w3.org/2000/svg"" units=""1000"" origin=""100,200"">
  <g layer=""BT_hranice_parcel"" color=""1,2,3""><path id=""7"" d=""M 100 200 L 101 200 L 101 201 Z M 100.5 200.5 L 100.6 200.5"" /></g>
  <g layer=""T_jine"" color=""1,2,3"" text-style=""T_styl"" font-size=""2"">
    <path id=""8"" d=""M 100 200 L 102 200"" />
    <text id=""9"" x=""101"" y=""201"" font-size=""2"" text-anchor=""end"" dominant-baseline=""hanging"">A</text>
    <text x=""101"" y=""201"" font-size=""2"" text-anchor=""sideways"">B</text>
  </g>
</svg>");
            // Drawn with no progress form: the parameter is optional.
            List<Entity> added = Added(() => new MapGenerator().Generate(Cad.DocumentManager.MdiActiveDocument, svg));
            var lines = added.OfType<Polyline>().ToList();
            Assert.True(lines[0].Closed);
            Assert.Equal(new Point2d(1000, 1000), lines[0].GetPoint2dAt(2));
            Assert.False(lines[1].Closed);
            Assert.Equal(600, lines[1].GetPoint2dAt(1).X, 6);
            // Both subpaths of parcel path 7 carry id 7, while path 8 on the T_jine layer gets
            // none.
            Assert.Equal(new object[] { 7L, 7L, null }, lines.Select(ParcelId));

            var texts = added.OfType<DBText>().ToList();
            // Anchor end with a hanging baseline gives TopRight; font-size 2 scaled by 1000 gives
            // height 2000, and the style name gains a _mm suffix.
            Assert.Equal(AttachmentPoint.TopRight, texts[0].Justify);
            Assert.Equal(new Point3d(1000, 1000, 0), texts[0].AlignmentPoint);
            Assert.Equal(2000, texts[0].Height);
            Assert.Null(ParcelId(texts[0]));
            Assert.Equal("T_styl_mm", Host.Open<TextStyleTableRecord>(texts[0].TextStyleId).Name);
            // An unknown anchor with no baseline falls back to BaseLeft.
            Assert.Equal(AttachmentPoint.BaseLeft, texts[1].Justify);
        }

        /// <summary>
        /// Mono 6.8 starts a URL as a program found on PATH (its xdg-open fallback returns early), so
        /// the test's browser is a program at the parcel page's address; any other address throws.
        /// </summary>
        [Fact]
        public void Parcela_OpensParcelPageOnlyForEntityWithParcelId()
        {
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string page = Path.Combine(bin, "http:", "nahlizenidokn.cuzk.cz", "ZobrazObjekt.aspx?&typ=parcela&id=2731203101");
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            // The script appends to a .log file beside itself each time it runs, which is how the
            // test sees that the page was opened.
            File.WriteAllText(page, "#!/bin/sh\necho opened >> \"$0.log\"\n");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod", "+x \"" + page + "\"") { UseShellExecute = false }).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            Entity withId = null, withoutId = null;
            Host.Run("", () =>
            {
                withId = Host.Open<Entity>(Host.Add(new Line(Point3d.Origin, new Point3d(1, 1, 0))));
                withoutId = Host.Open<Entity>(Host.Add(new Line(Point3d.Origin, new Point3d(2, 1, 0))));
                new MapGenerator().AddExtensionDict(Cad.DocumentManager.MdiActiveDocument, "parcel", withId.ObjectId, 2731203101);
            });
            // Each run feeds the entity's handle and a newline as input text; the entity without
            // an id must open nothing.
            Host.Run(withoutId.Handle + "\n", () => new MainCommands().CadastralInfo());
            Assert.False(File.Exists(page + ".log"));
            Host.Run(withId.Handle + "\n", () => new MainCommands().CadastralInfo());
            // The script runs in its own process, so the test polls until its log appears.
            Host.Run("", () => Host.WaitFor(() => File.Exists(page + ".log")));
        }

        /// <summary>
        /// Converts line ends to CRLF and writes code page 1250, so the Czech characters in the
        /// test data are stored in that encoding.
        /// </summary>
        private static string Vfk(string text)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".vfk");
            File.WriteAllText(file, text.Replace("\n", "\r\n"), Encoding.GetEncoding(1250));
            return file;
        }

        [Fact]
        public void Vfk_DrawsParcelBoundariesAndNumbersWithIds()
        {
            // Parcel 55 is 12/3, and parcel 56 is 14 with no subdivision. The boundary's point
            // rows come out of order, so the vertices must follow PORADOVE_CISLO_BODU, and one
            // quoted value holds a semicolon that must not split the row.
            string vfk = Vfk(@"&HVERZE;""3.0""
&BPAR;ID N30;STAV_DAT N2;KMENOVE_CISLO_PAR N5;PODDELENI_CISLA_PAR N3
&DPAR;55;0;12;3
&DPAR;56;0;14;
&BSOBR;ID N30;SOURADNICE_Y N10.2;SOURADNICE_X N10.2
&DSOBR;1;700000.50;1000000.00
&DSOBR;2;700010.00;1000000.00
&DSOBR;3;700010.00;1000020.00
&BHP;ID N30;PAR_ID_1 N30;PAR_ID_2 N30
&DHP;9;55;56
&BSBP;BP_ID N30;PORADOVE_CISLO_BODU N38;HP_ID N30;PARAMETRY_SPOJENI C100
&DSBP;3;3;9;""""
&DSBP;1;1;9;""""
&DSBP;2;2;9;""Žluťoučký; kůň""
&BOP;ID N30;OPAR_TYPE C10;PAR_ID N30;SOURADNICE_Y N10.2;SOURADNICE_X N10.2
&DOP;1;""PC"";55;700005.00;1000010.00
&K
");
            List<Entity> added = Added(() => new MainCommands().GeneratorHandler(null, new ExtractedFileArg() { AppToolType = AppToolType.Vfk, DownloadFile = vfk }));
            Polyline boundary = added.OfType<Polyline>().Single();
            Assert.Equal(VfkParser.BoundaryLayer, boundary.Layer);
            // Drawing coordinates are the negated SOURADNICE_Y and SOURADNICE_X: point 1 at
            // 700000.50, 1000000.00 becomes (-700000.5, -1000000).
            Assert.Equal(new[] { new Point2d(-700000.5, -1000000), new Point2d(-700010, -1000000), new Point2d(-700010, -1000020) },
                Enumerable.Range(0, boundary.NumberOfVertices).Select(boundary.GetPoint2dAt));
            // Only parcel 55 has a label position row, so only its number is drawn, at the negated
            // position and carrying id 55.
            DBText number = added.OfType<DBText>().Single();
            Assert.Equal("12/3", number.TextString);
            Assert.Equal(VfkParser.ParcelNumberLayer, number.Layer);
            Assert.Equal(new Point3d(-700005, -1000010, 0), number.AlignmentPoint);
            Assert.Equal(55L, ParcelId(number));
            // No .svg file may be left next to the input.
            Assert.False(File.Exists(vfk.Replace(".vfk", ".svg")));
        }

        [Fact]
        public void Vfk_WithoutParcelData_SaysCadastreDataNotFound()
        {
            // These parcels have no point or boundary rows, so the command must report missing
            // data and draw nothing.
            string vfk = Vfk("&HVERZE;\"3.0\"\n&BPAR;ID N30;KMENOVE_CISLO_PAR N5\n&DPAR;55;12\n&K\n");
            string output = null;
            List<Entity> added = Added(() =>
            {
                new MainCommands().GeneratorHandler(null, new ExtractedFileArg() { AppToolType = AppToolType.Vfk, DownloadFile = vfk });
                output = Host.Output.ToString();
            });
            Assert.Contains(Strings.ErrCadastreDataNotFound, output);
            Assert.Empty(added);
            Assert.False(File.Exists(vfk.Replace(".vfk", ".svg")));
        }
    }
}
