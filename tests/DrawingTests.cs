/*
 * Runs the plug-in's drawing commands end to end through Host, then reads back what they left in
 * the drawing. Each test feeds command-line answers to Host.Run and lets the generator or room-tag
 * command act on the active database. It then checks the resulting block references, their
 * definitions and their attributes. Generate passes an ExtractedFileArg to
 * MainCommands.GeneratorHandler, and Sandwich builds that argument by running the Extractor on a
 * copy of a catalogue zip. The drawing is shared by every test, so tests look at the last
 * references or compare with a count taken before the command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using acad_mivovo;
using acad_mivovo.Common;
using acad_mivovo.Common.Handlers;
using acad_mivovo.Localizations;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Details, sandwiches and room tags: blocks placed at the point typed on the command line.
    /// </summary>
    public class DrawingTests
    {
        /// <summary>
        /// The sender is passed as null. The typed input answers the handler's point prompt, and
        /// the command line's output is returned so tests can look for messages in it.
        /// </summary>
        private static string Generate(string input, ExtractedFileArg e)
        {
            return Host.Run(input, () => new MainCommands().GeneratorHandler(null, e));
        }

        /// <summary>
        /// This reads model space, which keeps entities from earlier tests, so callers use Last()
        /// or compare with an earlier count.
        /// </summary>
        private static List<BlockReference> References()
        {
            return Host.Entities().OfType<BlockReference>().ToList();
        }

        /// <summary>
        /// Attributes are keyed by tag, and ToDictionary throws if one block carries two attributes
        /// with the same tag.
        /// </summary>
        private static Dictionary<string, AttributeReference> Attributes(BlockReference reference)
        {
            return reference.AttributeCollection.Cast<ObjectId>().Select(Host.Open<AttributeReference>).ToDictionary(a => a.Tag);
        }

        [Fact]
        public void Detaily_BlockOfListedLayersPlacedAtTypedPoint()
        {
            // Unzip extracts into a new folder on every call, so this test's drawing can be
            // consumed without touching any other copy.
            Dictionary<string, string> files = Host.Unzip("detail/detail.zip");
            Generate("10,20\n", new ExtractedFileArg() { AppToolType = AppToolType.Detail, DownloadFile = files["detail.dwg"], XmlFile = files["detail.xml"] });

            BlockReference reference = References().Last();
            Assert.Equal(new Point3d(10, 20, 0), reference.Position);
            Assert.StartsWith("BT_", reference.Name);
            List<Entity> entities = Host.Entities(reference.Name);
            Assert.Equal(new[] { "CADdetail_Konstrukce", "CADdetail_Konstrukce" }, entities.Select(x => x.Layer));
            Assert.Single(entities.OfType<Line>());
            Assert.Single(entities.OfType<Polyline>());
            // The definition's origin comes from the source drawing. The typed point 10,20 sets
            // only the reference's position.
            Assert.Equal(new Point3d(5, 3, 0), Host.Open<BlockTableRecord>(reference.BlockTableRecord).Origin);
            // The downloaded drawing is expected to be deleted once the block has been made from
            // it.
            Assert.False(File.Exists(files["detail.dwg"]));
        }

        [Fact]
        public void Detaily_WithoutXmlEveryLayer_CancelledPointNoReference_MissingDrawingSaysSo()
        {
            Dictionary<string, string> files = Host.Unzip("detail/detail-vse.zip");
            int before = References().Count;
            // A bare newline leaves the point prompt without a point, and the command then adds no
            // reference.
            Generate("\n", new ExtractedFileArg() { AppToolType = AppToolType.Detail, DownloadFile = files["detail.dwg"] });
            Assert.Equal(before, References().Count);

            // The sample is unzipped again because the first run is expected to have removed its
            // drawing.
            files = Host.Unzip("detail/detail-vse.zip");
            Generate("0,0\n", new ExtractedFileArg() { AppToolType = AppToolType.Detail, DownloadFile = files["detail.dwg"] });
            // Without an XML file no layer list is given, so the dimension layer reaches the block
            // too. Distinct and OrderBy make the check independent of entity order.
            Assert.Equal(new[] { "CADdetail_Konstrukce", "CADdetail_Koty" }, Host.Entities(References().Last().Name).Select(x => x.Layer).Distinct().OrderBy(x => x));

            // A path that does not exist must produce the missing-drawing message.
            string output = Generate("0,0\n", new ExtractedFileArg() { AppToolType = AppToolType.Detail, DownloadFile = files["detail.dwg"] + ".chybi" });
            Assert.Contains(Strings.DwgNotExists, output);
        }

        private static ExtractedFileArg Sandwich(string sample)
        {
            // The sample is copied under a unique name because the extractor works on that copy.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            File.Copy(Path.Combine(Host.CatalogDir, sample), zip);
            ExtractedFileArg arg = null;
            var extractor = new Extractor();
            // The event hands back the argument for Generate. It stays null if extraction never
            // raises the event.
            extractor.FileExtracted += (s, e) => arg = e;
            Host.Run("", () => extractor.Extract(zip, AppToolType.Sandwich));
            return arg;
        }

        [Fact]
        public void Sendvice_SandwichBlockWithHatchesTagLegendAtTypedPoint()
        {
            Generate("30,40\n", Sandwich("sandwich/stena.zip"));
            BlockReference wall = References().Last();
            Assert.Equal(new Point3d(30, 40, 0), wall.Position);
            List<Entity> entities = Host.Entities(wall.Name);
            Assert.Equal(new[] { "SR_SDK", "SR_IZOLACE", "SR_SDK" }, entities.OfType<Hatch>().Select(h => h.PatternName));
            List<MText> texts = entities.OfType<MText>().ToList();
            // Decimal commas become points, so the check holds under either decimal separator.
            Assert.Equal(new[] { "Sádrokarton", "Minerální vata", "Sádrokarton", "12.5 mm", "75 mm", "12.5 mm" },
                texts.Select(m => m.Contents.Replace(',', '.')));
            // At scale 50 the thickness column ends the longest name's estimate (14 × 1.68 × 50) past the names.
            Assert.Equal(texts[1].Location.X + 14 * 1.68 * 50, texts[4].Location.X, 6);
            Dictionary<string, AttributeReference> attributes = Attributes(wall);
            Assert.Equal("S1", attributes["OZNACENI_SKLADBY"].TextString);
            Assert.Equal("U = 0.45 W.m²/K", attributes["SOUCINITEL_U"].TextString);
            Assert.Equal(Strings.Thickness + " 100 mm", attributes["CELKOVA_TLOUSTKA"].TextString);

            Generate("0,0\n", Sandwich("sandwich/podlaha.zip"));
            BlockReference floor = References().Last();
            Assert.Equal(2, Host.Entities(floor.Name).OfType<Hatch>().Count());
            Assert.Equal(Strings.Thickness + " 100 mm", Attributes(floor)["CELKOVA_TLOUSTKA"].TextString);

            Generate("0,0\n", Sandwich("sandwich/stena.zip"));
            // Placing the same sandwich again creates a new definition named with " 2" appended
            // rather than reusing the first one.
            Assert.Equal(wall.Name + " 2", References().Last().Name);
        }

        [Fact]
        public void Sendvice_HatchPatternNotInSupportFolder_GivesErrorAndNoBlock()
        {
            string xml = Path.GetTempFileName();
            // The material's hatch pattern is absent from the support folder, which is the case
            // under test.
            File.WriteAllText(xml, "<Sandwich><Name>Bez srafy</Name><Scale>25</Scale><Materials><Material><Order>1</Order><Width>10</Width><Hatch>SR_NENI</Hatch><Name>X</Name></Material></Materials></Sandwich>");
            int before = References().Count;
            string output = Generate("0,0\n", new ExtractedFileArg() { AppToolType = AppToolType.Sandwich, XmlFile = xml });
            Assert.Contains(Strings.ErrDuringGen, output);
            Assert.Equal(before, References().Count);
            // The lookup runs through Host.Run so the database is read on the UI thread. The
            // failed run must not leave a definition named after the sandwich.
            Host.Run("", () => Assert.False(((BlockTable)Host.Open<BlockTable>(Host.Db.BlockTableId)).Has("Bez srafy")));
        }

        private static ObjectId Room(bool closed)
        {
            // There are three vertices. Closed, they bound a triangle of 4000 × 3000 / 2 =
            // 6,000,000 square units, and open they bound nothing.
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(4000, 0), 0, 0, 0);
            polyline.AddVertexAt(2, new Point2d(4000, 3000), 0, 0, 0);
            polyline.Closed = closed;
            ObjectId id = ObjectId.Null;
            // The polyline is added through Host.Run so the write happens on the UI thread with
            // the plug-in loaded.
            Host.Run("", () => id = Host.Add(polyline));
            return id;
        }

        [Fact]
        public void Mistnost_NumbersTagsOfLevelWithAreaFieldOfCurve()
        {
            ObjectId room = Room(true);
            string handle = Host.Open<Polyline>(room).Handle.ToString();
            // The answers are consumed in order. The first RoomTag takes the handle, the name
            // Kuchyň, level 7 and point 100,100. The second takes the same handle, two empty
            // answers and point 200,200.
            Host.Run($"{handle}\nKuchyň\n7\n100,100\n{handle}\n\n\n200,200\n", () =>
            {
                new MainCommands().RoomTag();
                new MainCommands().RoomTag();
            });
            // The last two references are the two tags made here.
            List<BlockReference> tags = References().Skip(References().Count - 2).ToList();
            Assert.Equal(new Point3d(200, 200, 0), tags[1].Position);
            Dictionary<string, AttributeReference> first = Attributes(tags[0]), second = Attributes(tags[1]);
            // The second tag's empty answers still yield level 7, and the number within the level
            // rises from .01 to .02.
            Assert.Equal(new[] { "7.01", "7.02" }, new[] { first["CISLO_MISTNOSTI"].TextString, second["CISLO_MISTNOSTI"].TextString });
            Assert.Equal(new[] { "Kuchyň", Strings.Room }, new[] { first["NAZEV_MISTNOSTI"].TextString, second["NAZEV_MISTNOSTI"].TextString });
            // The area attribute holds a field that points at the polyline's object id, so the
            // text follows the curve's area rather than a fixed number.
            Assert.Contains($"_ObjId {room.OldIdPtr}>%).Area", Host.Open<Field>(first["PLOCHA_MISTNOSTI"].GetField()).GetFieldCode());
        }

        [Fact]
        public void Mistnost_OpenPolyline_SaysCurveNotClosedAndAddsNothing()
        {
            ObjectId room = Room(false);
            int before = Host.Entities().Count;
            // An open polyline must be rejected before any entity is added.
            string output = Host.Run(Host.Open<Polyline>(room).Handle + "\nA\n1\n0,0\n", () => new MainCommands().RoomTag());
            Assert.Contains(Strings.ErrCurveNotClosed, output);
            Assert.Equal(before, Host.Entities().Count);
        }
    }
}
