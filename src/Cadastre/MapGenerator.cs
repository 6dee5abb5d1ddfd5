/*
 * Turns a parsed SVG-style map file into drawing entities in a CAD document. Generate deserializes
 * the file and makes a first pass over its groups. That pass counts items for the progress form
 * and creates the layers and text styles, caching their ids by group name. A second pass, in one
 * transaction, draws polylines, lines, texts, block definitions and block references into model
 * space. Coordinates are shifted by the SVG origin and scaled by its Units value. Entities on the
 * two parcel layers get their numeric parcel id stored in an extension-dictionary Xrecord through
 * AddExtensionDict. isGenerated records whether parsing succeeded, and ShowMessage reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using acad_mivovo.Cadastre.Objects;
using acad_mivovo.Common;
using acad_mivovo.Common.Controls;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using Line = GrxCAD.DatabaseServices.Line;
using Circle = GrxCAD.DatabaseServices.Circle;

namespace acad_mivovo.Cadastre
{
    public class MapGenerator : IGenerator
    {
        private LayerManager layerManager;
        private StyleManager styleManager;
        public string SvgFromVfkFile { get; set; }
        /// <summary>
        /// Starts true and becomes false only when the input cannot be deserialized; ShowMessage
        /// stays silent in that case.
        /// </summary>
        private bool isGenerated = true;
        public MapGenerator(LayerManager layerManager, StyleManager styleManager)
        {
            this.layerManager = layerManager;
            this.styleManager = styleManager;
        }
        public MapGenerator()
        {
            this.layerManager = new LayerManager();
            this.styleManager = new StyleManager();
        }
        public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight)
        {
            return this.layerManager.CreateLayer(doc, name, color, lineWeight, false, false);
        }
        /// <summary>
        /// Locks the document and opens its own transaction; when called from Generate, that
        /// transaction is nested inside Generate's open one. It creates the entity's extension
        /// dictionary if there is none, using a temporary write upgrade. It then stores one Int64
        /// Xrecord under name. An existing entry with the same name is left unchanged, not
        /// overwritten.
        /// </summary>
        public void AddExtensionDict(Document doc, string name, ObjectId entId, long value)
        {
            using (DocumentLock docLock = doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    DBObject dbObject = tx.GetObject(entId, OpenMode.ForRead);
                    if (dbObject.ExtensionDictionary == ObjectId.Null)
                    {
                        dbObject.UpgradeOpen();
                        dbObject.CreateExtensionDictionary();
                        dbObject.DowngradeOpen();
                    }
                    DBDictionary dbDictionary = (DBDictionary)tx.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead);
                    if (!dbDictionary.Contains(name))
                    {
                        using (Xrecord xrec = new Xrecord())
                        {
                            dbDictionary.UpgradeOpen();
                            using (ResultBuffer rb = new ResultBuffer())
                            {
                                rb.Add(new TypedValue((int)DxfCode.Int64, value));
                                xrec.Data = rb;
                                dbDictionary.SetAt(name, xrec);
                                tx.AddNewlyCreatedDBObject(xrec, true);
                            }
                        }
                    }
                    tx.Commit();
                }
            }
        }
        /// <summary>
        /// Read-only counterpart of AddExtensionDict. It returns the value of the first Xrecord
        /// item whose type code matches dxfCode. It returns null when the dictionary, the named
        /// entry or a matching item is absent. Nothing is committed.
        /// </summary>
        public object GetExtensionDict(Document doc, string name, ObjectId entId, DxfCode dxfCode)
        {
            object res = null;
            using (DocumentLock docLock = doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    DBObject entObj = tx.GetObject(entId, OpenMode.ForRead);
                    if (entObj.ExtensionDictionary != ObjectId.Null)
                    {
                        DBDictionary dbDictionary = (DBDictionary)tx.GetObject(entObj.ExtensionDictionary, OpenMode.ForRead);
                        if (dbDictionary.Contains(name))
                        {
                            ObjectId xrecId = dbDictionary.GetAt(name);
                            Xrecord xrec = (Xrecord)tx.GetObject(xrecId, OpenMode.ForRead);
                            foreach (TypedValue typedValue in xrec.Data)
                            {
                                if (typedValue.TypeCode == (int)dxfCode)
                                {
                                    res = typedValue.Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// SvgFromVfkFile, when set, replaces downloadedFile as the input path. With a null
        /// targetDoc the file is only parsed and isGenerated is set to true. A FormatException from
        /// a parcel id, or a bad colour string, propagates out before Commit, so that transaction's
        /// entities are discarded.
        /// </summary>
        public void Generate(Document targetDoc, string downloadedFile, string xmlFile = null, ProgressForm pf = null)
        {
            var settings = Properties.Settings.Default;
            if (this.SvgFromVfkFile != null) downloadedFile = this.SvgFromVfkFile;
            var svg = XmlParser.DeserializeElement<Svg>(downloadedFile);
            if (svg == null)
            {
                this.isGenerated = false;
                return;
            }
            if (targetDoc != null) // generate drawings
            {
                // Units is the single scale applied to coordinates, text heights and block
                // reference scales.
                double multiply = svg.Units;
                Point svgOrigin = svg.GetOrigin();

                Dictionary<string, ObjectId> svgLayerDict = new Dictionary<string, ObjectId>();
                Dictionary<string, ObjectId> svgTextStyleDict = new Dictionary<string, ObjectId>();

                // get count of paths
                int pathsCount = 0;
                // First pass: counts every item the second pass increments for and creates each
                // group's layer and text style before any entity needs them.
                foreach (var group in svg.Groups)
                {
                    pathsCount += group.Paths.Count;
                    pathsCount += group.Labels.Count;
                    pathsCount += group.Symbols.Count;
                    pathsCount += group.Uses.Count;
                    pathsCount += group.Lines.Count;

                    //create layer Object
                    ObjectId layerObjectId = ObjectId.Null;
                    if (!string.IsNullOrEmpty(group.Layer) && !string.IsNullOrEmpty(group.Color))
                    {
                        // Colour is "r,g,b" with values 0–255, for example "255,0,0". Fewer than
                        // three parts or an out-of-range value throws.
                        string[] colorRgb = group.Color.Split(',');
                        layerObjectId = this.CreateLayer(targetDoc, group.Layer,
                            Color.FromRgb(Convert.ToByte(colorRgb[0]), Convert.ToByte(colorRgb[1]), Convert.ToByte(colorRgb[2])),
                            (LineWeight)group.LineWeight);
                    }
                    else
                    {
                        // A group lacking either a layer name or a colour uses the current layer;
                        // a named group without a colour is therefore mapped to the current layer.
                        layerObjectId = targetDoc.Database.Clayer;
                    }
                    // The first group carrying a layer name fixes its id; later groups with the
                    // same name reuse it.
                    if (!string.IsNullOrEmpty(group.Layer) && !svgLayerDict.ContainsKey(group.Layer))
                    {
                        svgLayerDict.Add(group.Layer, layerObjectId);
                    }

                    // create textstyle objectid
                    ObjectId textStyleObjectId = ObjectId.Null;
                    if (!string.IsNullOrEmpty(group.TextStyle))
                    {
                        string textStyle = group.TextStyle;
                        // Units 1000 adds "_mm" and Units 1 adds "_m" to the style name, so both
                        // scales can coexist in one drawing. For example, FontSize 2.5 at Units
                        // 1000 gives a 2500-high style.
                        if (multiply == 1000)
                        {
                            textStyle = group.TextStyle + "_mm";
                        }
                        if (multiply == 1)
                        {
                            textStyle = group.TextStyle + "_m";
                        }
                        textStyleObjectId = styleManager.CreateTextStyle(targetDoc, textStyle, group.FontSize * multiply, settings.Font, group.IsBold, group.IsItalic, settings.WidthFactor);
                    }
                    // The cache is keyed by the unsuffixed name, which is what the second pass
                    // looks up.
                    if (!string.IsNullOrEmpty(group.TextStyle) && !svgTextStyleDict.ContainsKey(group.TextStyle))
                    {
                        svgTextStyleDict.Add(group.TextStyle, textStyleObjectId);
                    }
                }

                // Without a progress form (the parameter defaults to null) nothing is reported.
                pf?.SetMaximum(pathsCount);
                if (pf != null) pf.Format = Localizations.Strings.MapGenProgress;

                using (Transaction tx = targetDoc.Database.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = tx.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord modelSpace = blockTable[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite) as BlockTableRecord;

                    // Second pass; only the two parcel layers carry parcel ids onto their
                    // polylines and labels.
                    foreach (var group in svg.Groups)
                    {
                        // create polylines
                        bool hasParcelId = group.Layer == "BT_text_parcel" || group.Layer == "BT_hranice_parcel";

                        // get layerId
                        ObjectId layerId = targetDoc.Database.Clayer;
                        if (!string.IsNullOrEmpty(group.Layer))
                        {
                            // This lookup cannot miss, because the first pass added every
                            // non-empty layer name, and likewise every text style.
                            layerId = svgLayerDict[group.Layer];
                        }
                        // get textStyleId
                        ObjectId textStyleId = ObjectId.Null;
                        if (!string.IsNullOrEmpty(group.TextStyle))
                        {
                            textStyleId = svgTextStyleDict[group.TextStyle];
                        }
                        // create polylines
                        foreach (Path path in group.Paths)
                        {
                            DrawPolyline(path, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc, hasParcelId);
                            // Sub-paths are drawn as separate polylines with the same layer and
                            // parcel handling, but the progress advances once per path.
                            List<Path> subPaths = path.GetSubPaths().ToList();
                            if (subPaths.Count > 0)
                            {
                                foreach (Path subPath in subPaths)
                                {
                                    DrawPolyline(subPath, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc, hasParcelId);
                                }
                            }
                            pf?.Increment();
                        }

                        foreach (Objects.Line line in group.Lines)
                        {
                            // Disposing the wrapper after AddNewlyCreatedDBObject leaves the
                            // entity owned by the database once the transaction commits.
                            using (Line lineEnt = GetLine(line, svgOrigin, multiply, layerId))
                            {
                                modelSpace.AppendEntity(lineEnt);
                                tx.AddNewlyCreatedDBObject(lineEnt, true);
                            }
                            pf?.Increment();
                        }

                        // create text
                        foreach (Label label in group.Labels)
                        {
                            // Labels with empty text are skipped but still advance the progress,
                            // since the first pass counted them.
                            if (!string.IsNullOrEmpty(label.Text))
                            {
                                Database db = targetDoc.Database;
                                using (DBText lblText = new DBText())
                                {
                                    lblText.SetDatabaseDefaults(db);
                                    lblText.TextString = label.Text;
                                    if (textStyleId != ObjectId.Null)
                                    {
                                        lblText.TextStyleId = textStyleId;
                                    }
                                    lblText.Height = label.FontSize * multiply;
                                    lblText.WidthFactor = settings.WidthFactor;
                                    lblText.LayerId = layerId;
                                    lblText.Position = new Point3d((label.X - svgOrigin.X) * multiply, (label.Y - svgOrigin.Y) * multiply, 0.0);
                                    lblText.Justify = GetAttachmentPoint(label);
                                    // Non-default justification positions text by AlignmentPoint,
                                    // so it is set to the same point, and AdjustAlignment then
                                    // recomputes the geometry.
                                    if (!lblText.IsDefaultAlignment)
                                    {
                                        lblText.AlignmentPoint = new Point3d((label.X - svgOrigin.X) * multiply, (label.Y - svgOrigin.Y) * multiply, 0.0);
                                    }
                                    lblText.Rotation = label.GetRotation();
                                    lblText.AdjustAlignment(db);
                                    ObjectId lblId = modelSpace.AppendEntity(lblText);
                                    tx.AddNewlyCreatedDBObject(lblText, true);
                                    if (hasParcelId && label.Id != null)
                                    {
                                        // Parsed with the invariant culture; a non-numeric id
                                        // throws.
                                        this.AddExtensionDict(targetDoc, "parcel", lblId, long.Parse(label.Id, System.Globalization.CultureInfo.InvariantCulture));
                                    }
                                }
                            }
                            pf?.Increment();
                        }

                        // create symbols & uses
                        Point zeroPoint = new Point() { X = 0, Y = 0 };
                        double symbolMultiply = 1;
                        foreach (Symbol symbol in group.Symbols)
                        {
                            ObjectId symbolId = ObjectId.Null;
                            // A block name already in the table is reused as it stands, and its
                            // symbol content is not redrawn.
                            if (!blockTable.Has(symbol.Id))
                            {
                                using (BlockTableRecord btr = new BlockTableRecord())
                                {
                                    btr.Name = symbol.Id;
                                    btr.Comments = symbol.Description;
                                    btr.Units = UnitsValue.Undefined;
                                    // The block table is opened read-only above and must be
                                    // upgraded before a record can be added; after the first new
                                    // symbol it is already open for write.
                                    if (!blockTable.IsWriteEnabled)
                                        blockTable.UpgradeOpen();
                                    blockTable.Add(btr);
                                    tx.AddNewlyCreatedDBObject(btr, true);

                                    // create polylines
                                    if (symbol.Paths != null)
                                    {
                                        foreach (Path path in symbol.Paths)
                                        {
                                            // Symbol paths are always drawn open, whatever the
                                            // path's own Closed flag says.
                                            using (Polyline symbolPl = GetPolyline(path, zeroPoint, symbolMultiply, layerId, false))
                                            {
                                                btr.AppendEntity(symbolPl);
                                                tx.AddNewlyCreatedDBObject(symbolPl, true);
                                            }
                                        }
                                    }

                                    // create circles
                                    if (symbol.Circles != null)
                                    {
                                        foreach (Objects.Circle circle in symbol.Circles)
                                        {
                                            using (Circle circEnt = GetCircle(circle, zeroPoint, symbolMultiply, layerId))
                                            {
                                                btr.AppendEntity(circEnt);
                                                tx.AddNewlyCreatedDBObject(circEnt, true);
                                            }
                                        }
                                    }
                                    // create lines
                                    if (symbol.Lines != null)
                                    {
                                        foreach (Objects.Line line in symbol.Lines)
                                        {
                                            using (Line lineEnt = GetLine(line, zeroPoint, symbolMultiply, layerId))
                                            {
                                                btr.AppendEntity(lineEnt);
                                                tx.AddNewlyCreatedDBObject(lineEnt, true);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The id is looked up here but not read later in the loop.
                                symbolId = blockTable[symbol.Id];
                            }
                            pf?.Increment();
                        }

                        // create uses
                        foreach (Use use in group.Uses)
                        {
                            // Each group's symbols are processed before its uses. A use can
                            // therefore reference blocks from this group or earlier ones; a use
                            // naming a block that does not yet exist is skipped but counted.
                            if (blockTable.Has(use.GetSymbolId()))
                            {
                                using (BlockReference blkRef = new BlockReference(this.GetTransformedPoint3d(use.GetPosition(), svgOrigin, multiply), blockTable[use.GetSymbolId()]))
                                {
                                    blkRef.LayerId = layerId;
                                    blkRef.Rotation = use.GetRotation();
                                    // X and Y are scaled by Units and Z stays 1, matching the
                                    // unscaled symbol geometry.
                                    blkRef.ScaleFactors = new Scale3d(multiply, multiply, 1.0);
                                    modelSpace.AppendEntity(blkRef);
                                    tx.AddNewlyCreatedDBObject(blkRef, true);
                                }
                            }
                            pf?.Increment();
                        }
                    }
                    // One commit for the whole drawing.
                    tx.Commit();
                }
            }
            this.isGenerated = true;
        }


        /// <summary>
        /// Appends vertices in path order with zero bulge and width, and defaults to closed.
        /// </summary>
        private Polyline GetPolyline(Path path, Point svgOrigin, double multiply, ObjectId layerId, bool closed = true)
        {
            Polyline pLine = new Polyline();
            int i = 0;
            IEnumerable<Point> pointsList = path.GetPoints();
            foreach (Point point in pointsList)
            {
                pLine.AddVertexAt(i, this.GetTransformedPoint2d(point, svgOrigin, multiply), 0, 0, 0);
                i++;
            }
            pLine.Closed = closed;
            pLine.LayerId = layerId;
            return pLine;
        }

        private Circle GetCircle(Objects.Circle circle, Point svgOrigin, double multiply, ObjectId layerId)
        {
            Circle circEnt = new Circle();
            circEnt.Center = this.GetTransformedPoint3d(circle.GetCenter(), svgOrigin, multiply);
            // The centre is transformed but the radius is copied unscaled; every call shown passes
            // a scale of 1.
            circEnt.Radius = circle.R;
            circEnt.Normal = new Vector3d(0.0, 0.0, 1.0);
            circEnt.LayerId = layerId;
            return circEnt;
        }
        private Line GetLine(Objects.Line line, Point svgOrigin, double multiply, ObjectId layerId)
        {
            Line lineEnt = new Line();
            lineEnt.StartPoint = this.GetTransformedPoint3d(line.GetPoint1(), svgOrigin, multiply);
            lineEnt.EndPoint = this.GetTransformedPoint3d(line.GetPoint2(), svgOrigin, multiply);
            lineEnt.LayerId = layerId;
            return lineEnt;
        }

        private void DrawPolyline(Path path, Point svgOrigin, double multiply, ObjectId layerId, BlockTableRecord modelSpace, Transaction tx, Document targetDoc, bool hasParcelId)
        {
            using (Polyline pLine = this.GetPolyline(path, svgOrigin, multiply, layerId, path.Closed))
            {
                ObjectId pLineId = modelSpace.AppendEntity(pLine);
                tx.AddNewlyCreatedDBObject(pLine, true);
                if (hasParcelId && path.Id != null)
                {
                    this.AddExtensionDict(targetDoc, "parcel", pLineId, long.Parse(path.Id, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Subtracts the origin and then scales, with no axis flip. For example, point (105, 210)
        /// with origin (100, 200) and Units 1000 gives (5000, 10000).
        /// </summary>
        private Point2d GetTransformedPoint2d(Point pCoord, Point svgOrigin, double multiply)
        {
            return new Point2d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply);
        }

        private Point3d GetTransformedPoint3d(Point pCoord, Point svgOrigin, double multiply)
        {
            return new Point3d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply, 0.0);
        }

        public void ShowMessage(Document targetDoc)
        {
            if (this.isGenerated)
            {
                // The zoom-extents command is queued to run after the current command and is not
                // echoed.
                targetDoc.SendStringToExecute("_zoom e ", true, false, false);
                targetDoc.Editor.WriteMessage("\n" + Localizations.Strings.MsgCadastreDone + "\n");
            }
        }
        private AttachmentPoint GetAttachmentPoint(Label label)
        {
            // Joins the horizontal and vertical anchors, so "middle" plus "hanging" gives
            // "middlehanging", which maps to TopCenter. Matching is case-sensitive, and any
            // unlisted combination falls back to BaseLeft.
            string attachPointString = label.HorizontalAnchor + label.VerticalAnchor;
            AttachmentPoint attachmentPoint;
            switch (attachPointString)
            {
                case "startbaseline":
                    attachmentPoint = AttachmentPoint.BaseLeft;
                    break;
                case "middlebaseline":
                    attachmentPoint = AttachmentPoint.BaseCenter;
                    break;
                case "endbaseline":
                    attachmentPoint = AttachmentPoint.BaseRight;
                    break;
                case "startmiddle":
                    attachmentPoint = AttachmentPoint.MiddleLeft;
                    break;
                case "middlemiddle":
                    attachmentPoint = AttachmentPoint.MiddleCenter;
                    break;
                case "endmiddle":
                    attachmentPoint = AttachmentPoint.MiddleRight;
                    break;
                case "starthanging":
                    attachmentPoint = AttachmentPoint.TopLeft;
                    break;
                case "middlehanging":
                    attachmentPoint = AttachmentPoint.TopCenter;
                    break;
                case "endhanging":
                    attachmentPoint = AttachmentPoint.TopRight;
                    break;
                default:
                    attachmentPoint = AttachmentPoint.BaseLeft;
                    break;
            }
            return attachmentPoint;
        }
    }
}
