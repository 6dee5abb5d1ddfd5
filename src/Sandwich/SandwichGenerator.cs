/*
 * Reads a sandwich description from an XML file and draws it as a new block definition in the
 * active drawing. The block holds the section lines, hatched strips for the layers, a leader
 * ending in a tag circle, three attribute definitions and a legend of names and thicknesses. Every
 * size comes from the sandwich's Scale. All work runs in one transaction. A reference to the block
 * is placed in the current space with attribute references, then passed to a jig, and the
 * transaction commits only if the jig returns OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.Colors;
using GrxCAD.EditorInput;
using System.IO;
using acad_mivovo.Sandwich.Objects;
using acad_mivovo.Common;
using acad_mivovo.Common.Controls;
using acad_mivovo.Localizations;
using Material = acad_mivovo.Sandwich.Objects.Material;

namespace acad_mivovo.Sandwich
{
    /// <summary>
    /// Keeps no instance state, so each Generate call works only from its XML file and the active
    /// document.
    /// </summary>
    public class SandwichGenerator : IGenerator
    {
        /// <summary>
        /// Estimated width of one character of a material name per unit of Scale. With Scale 50, a
        /// 5-character name is estimated at 5 * 1.68 * 50 = 420 drawing units.
        /// </summary>
        private const double TEXT_WIDTH = 1.68;

        /// <summary>
        /// targetDoc and downloadedFile are not read; all drawing goes to the active document. If
        /// xmlFile is null, missing or holds no sandwich, the sandwich-data-not-found error is
        /// thrown.
        /// </summary>
        public void Generate(Document targetDoc, string downloadedFile, string xmlFile, ProgressForm pf = null)
        {
            Properties.Settings settings = Properties.Settings.Default;
            // Stays null when no usable file is given, which leads to the error thrown below.
            Sandwich.Objects.Sandwich sandwich = null;

            if (xmlFile != null && File.Exists(xmlFile))
            {
                sandwich = XmlParser.DeserializeElement<Sandwich.Objects.Sandwich>(xmlFile);
            }

            if (sandwich == null)
                throw new Exception("\n" + Strings.ErrSandwichDataNotFound);

            // Worked example with Scale 50: text heights are 100, 150, 200 and 300, and the
            // section lines are 2000 long.
            double textHeight1 = sandwich.Scale * 2.0;
            double textHeight2 = sandwich.Scale * 3.0;
            double textHeight3 = sandwich.Scale * 4.0;
            double textHeight4 = sandwich.Scale * 6.0;
            double totalLength = sandwich.Scale * 40.0;
            // Layer widths in the XML are multiplied by Scale / 25. Scale 25 draws them 1:1, and
            // Scale 50 turns a 150 wide layer into a 300 wide strip.
            double widthMultiplier = sandwich.Scale / 25.0;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Three "BT_" layers are created, each with its own ACI colour and lineweight: one for
            // section lines and strip outlines, one for the leader, circle, attributes and legend,
            // and one for hatches.
            LayerManager layerManager = new LayerManager();
            ObjectId sandwichLayerId = layerManager.CreateLayer(doc, "BT_" + Strings.SandwichLayerLayer, Color.FromColorIndex(ColorMethod.ByAci, 1), LineWeight.LineWeight025, false, false);
            ObjectId sandwichTagLayerId = layerManager.CreateLayer(doc, "BT_" + Strings.SandwichTagLayer, Color.FromColorIndex(ColorMethod.ByAci, 84), LineWeight.LineWeight018, false, false);
            ObjectId hatchLayerId = layerManager.CreateLayer(doc, "BT_" + Strings.HatchLayer, Color.FromColorIndex(ColorMethod.ByAci, 251), LineWeight.LineWeight018, false, false);

            StyleManager styleManager = new StyleManager();
            // The style name includes the scale, for example "BT_50", so each scale gets its own
            // style with height textHeight1.
            ObjectId txtStyleId = styleManager.CreateTextStyle(doc, string.Format("BT_{0}", sandwich.Scale), textHeight1, settings.Font, false, false, settings.WidthFactor);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (BlockTable blkTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable)
                {
                    string sandwichBlkName = sandwich.Name;
                    // Numbering starts at 2. If "Wall" and "Wall 2" already exist, the loop ends
                    // with the name "Wall 3".
                    int blockIndex = 2;

                    while (blkTable.Has(sandwichBlkName))
                    {
                        sandwichBlkName = string.Format("{0} {1}", sandwich.Name, blockIndex);
                        blockIndex++;
                    }

                    using (BlockTableRecord sandwichBlock = new BlockTableRecord())
                    {
                        sandwichBlock.Name = sandwichBlkName;
                        // The block table was opened for read and must be upgraded before the new
                        // record can be added.
                        blkTable.UpgradeOpen();
                        blkTable.Add(sandwichBlock);
                        tr.AddNewlyCreatedDBObject(sandwichBlock, true);

                        Line line = null;

                        // Standard sandwiches lay the strips side by side along X between vertical
                        // lines. The other type stacks them along Y between horizontal lines. This
                        // first line is the edge at position 0.
                        if (sandwich.SandwichType == SandwichType.Standard)
                        {
                            line = new Line(new Point3d(0, 0, 0), new Point3d(0, totalLength, 0));
                        }
                        else
                        {
                            line = new Line(new Point3d(0, 0, 0), new Point3d(totalLength, 0, 0));
                        }

                        line.LayerId = sandwichLayerId;
                        sandwichBlock.AppendEntity(line);
                        tr.AddNewlyCreatedDBObject(line, true);

                        double position = 0;
                        Vector3d normal = new Vector3d(0, 0, 1);
                        // Materials are sorted by Order. For the stacked type the list is reversed
                        // so that the lowest Order is drawn last, at the top.
                        List<Material> materials = sandwich.Materials.OrderBy(x => x.Order).ToList();

                        if (sandwich.SandwichType != SandwichType.Standard)
                            materials.Reverse();

                        foreach (Material material in materials)
                        {
                            // Each strip spans from position to position + width across the full
                            // totalLength.
                            double width = material.Width * widthMultiplier;

                            // Only materials with a hatch pattern name get a hatch. The others are
                            // bounded by the lines alone.
                            if (!string.IsNullOrEmpty(material.Hatch))
                            {
                                // A closed rectangle around the strip serves only as the hatch
                                // boundary.
                                Polyline materialPolyline = new Polyline(4);
                                materialPolyline.LayerId = sandwichLayerId;

                                if (sandwich.SandwichType == SandwichType.Standard)
                                {
                                    materialPolyline.AddVertexAt(0, new Point2d(position, 0), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(1, new Point2d(position + width, 0), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(2, new Point2d(position + width, totalLength), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(3, new Point2d(position, totalLength), 0.0, 0.0, 0.0);
                                }
                                else
                                {
                                    materialPolyline.AddVertexAt(0, new Point2d(0, position), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(1, new Point2d(0, position + width), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(2, new Point2d(totalLength, position + width), 0.0, 0.0, 0.0);
                                    materialPolyline.AddVertexAt(3, new Point2d(totalLength, position), 0.0, 0.0, 0.0);
                                }

                                materialPolyline.Closed = true;
                                ObjectId materialPolylineId = sandwichBlock.AppendEntity(materialPolyline);
                                tr.AddNewlyCreatedDBObject(materialPolyline, true);

                                ObjectIdCollection borderIds = new ObjectIdCollection();
                                borderIds.Add(materialPolylineId);

                                using (Hatch hatch = new Hatch())
                                {
                                    hatch.LayerId = hatchLayerId;
                                    hatch.Normal = normal;
                                    hatch.Elevation = 0;
                                    hatch.PatternScale = sandwich.Scale;
                                    hatch.SetHatchPattern(HatchPatternType.CustomDefined, material.Hatch);
                                    // The hatch is added to the block and the transaction before
                                    // it is made associative and given the loop. The loop refers
                                    // to the boundary by its ObjectId.
                                    sandwichBlock.AppendEntity(hatch);
                                    tr.AddNewlyCreatedDBObject(hatch, true);
                                    hatch.Associative = true;
                                    hatch.AppendLoop(HatchLoopTypes.Default, borderIds);
                                    hatch.EvaluateHatch(true);
                                }

                                // The boundary is erased after EvaluateHatch has built the hatch
                                // from it, so only the hatch stays in the block.
                                materialPolyline.Erase(true);
                            }

                            // This line is the far edge of the current strip. Together with the
                            // first line at 0, every strip is bounded on both sides.
                            Line widthLine = null;

                            if (sandwich.SandwichType == SandwichType.Standard)
                            {
                                widthLine = new Line(new Point3d(position + width, 0, 0), new Point3d(position + width, totalLength, 0));
                            }
                            else
                            {
                                widthLine = new Line(new Point3d(0, position + width, 0), new Point3d(totalLength, position + width, 0));
                            }

                            widthLine.LayerId = sandwichLayerId;

                            // After the loop, position equals the sum of all scaled widths, which
                            // is the drawn thickness of the whole sandwich.
                            position += width;

                            sandwichBlock.AppendEntity(widthLine);
                            tr.AddNewlyCreatedDBObject(widthLine, true);
                        }

                        double tagX;
                        double tagY = totalLength;

                        // Needs at least one material. The leader starts at the middle of the
                        // strip at position 0.
                        double firstMaterialWidth = materials[0].Width * widthMultiplier;

                        if (sandwich.SandwichType == SandwichType.Standard)
                        {
                            // Standard example with Scale 50, 3 materials and a drawn thickness of
                            // 600: tagX = 600 + 300 = 900 and tagY = 400 + 3 * 200 = 1000. The
                            // leader runs from (first width / 2, 200) to (900, 200), then up to
                            // (900, 1000).
                            tagX = position + textHeight4;
                            tagY = 2.0 * textHeight3 + textHeight3 * materials.Count;

                            Polyline leader = new Polyline(3);
                            leader.AddVertexAt(0, new Point2d(firstMaterialWidth / 2, textHeight3), 0.0, 0.0, 0.0);
                            leader.AddVertexAt(1, new Point2d(tagX, textHeight3), 0.0, 0.0, 0.0);
                            leader.AddVertexAt(2, new Point2d(tagX, tagY), 0.0, 0.0, 0.0);

                            leader.LayerId = sandwichTagLayerId;
                            sandwichBlock.AppendEntity(leader);
                            tr.AddNewlyCreatedDBObject(leader, true);
                        }
                        else
                        {
                            tagX = textHeight3;
                            // Stacked example with the same numbers: tagY = 600 + 200 + 600 =
                            // 1400. The leader goes straight up at x = 200 from the middle of the
                            // bottom strip.
                            tagY = position + textHeight3 + textHeight3 * materials.Count;

                            Polyline leader = new Polyline(2);
                            leader.AddVertexAt(0, new Point2d(textHeight3, firstMaterialWidth / 2), 0.0, 0.0, 0.0);
                            leader.AddVertexAt(1, new Point2d(textHeight3, tagY), 0.0, 0.0, 0.0);

                            leader.LayerId = sandwichTagLayerId;
                            sandwichBlock.AppendEntity(leader);
                            tr.AddNewlyCreatedDBObject(leader, true);
                        }

                        // The centre lies one radius above tagY, so the bottom of the circle
                        // touches the end of the leader.
                        Circle circle = new Circle(new Point3d(tagX, tagY + textHeight3, 0), normal, textHeight3);
                        circle.LayerId = sandwichTagLayerId;
                        sandwichBlock.AppendEntity(circle);
                        tr.AddNewlyCreatedDBObject(circle, true);

                        // The tag attribute sits at the circle centre with default text "S1".
                        // Verifiable is set on it, unlike on the other two attributes.
                        using (AttributeDefinition tag = new AttributeDefinition())
                        {
                            tag.Justify = AttachmentPoint.MiddleCenter;
                            tag.LockPositionInBlock = true;
                            tag.Verifiable = true;
                            tag.Preset = true;

                            tag.TextStyleId = txtStyleId;
                            tag.LayerId = sandwichTagLayerId;
                            tag.AlignmentPoint = new Point3d(tagX, tagY + textHeight3, 0);
                            tag.Position = new Point3d(tagX, tagY + textHeight3, 0);
                            tag.Prompt = Strings.PromptSandwichTag + ": ";
                            tag.Tag = "OZNACENI_SKLADBY";
                            tag.TextString = "S1";
                            tag.Height = textHeight2;
                            tag.WidthFactor = settings.WidthFactor;
                            sandwichBlock.AppendEntity(tag);
                        }

                        // A U-value attribute is added only when the XML gives a non-empty value.
                        // It sits two text heights below the thickness attribute.
                        if (!string.IsNullOrEmpty(sandwich.UValue))
                        {
                            using (AttributeDefinition uValue = new AttributeDefinition())
                            {
                                uValue.Justify = AttachmentPoint.MiddleCenter;
                                uValue.LockPositionInBlock = true;
                                uValue.Verifiable = false;
                                uValue.Preset = true;

                                uValue.TextStyleId = txtStyleId;
                                uValue.LayerId = sandwichTagLayerId;

                                Point3d uValuePoint = new Point3d();

                                if (sandwich.SandwichType == SandwichType.Standard)
                                {
                                    // Standard places both footnote attributes under the right
                                    // edge of the strips, since x is position. The stacked type
                                    // centres them under the section.
                                    uValuePoint = new Point3d(position, -textHeight1 * 4, 0);
                                }
                                else
                                {
                                    uValuePoint = new Point3d(totalLength / 2, -textHeight1 * 4, 0);
                                }

                                uValue.AlignmentPoint = uValuePoint;
                                uValue.Position = uValuePoint;
                                uValue.Prompt = Strings.UValue + ": ";
                                uValue.Tag = "SOUCINITEL_U";
                                uValue.TextString = string.Format("U = {0} W.m²/K", sandwich.UValue);
                                uValue.Height = textHeight1;
                                uValue.WidthFactor = settings.WidthFactor;
                                sandwichBlock.AppendEntity(uValue);
                            }
                        }

                        using (AttributeDefinition totalWidth = new AttributeDefinition())
                        {
                            totalWidth.Justify = AttachmentPoint.MiddleCenter;
                            totalWidth.LockPositionInBlock = true;
                            totalWidth.Verifiable = false;
                            totalWidth.Preset = true;

                            totalWidth.TextStyleId = txtStyleId;
                            totalWidth.LayerId = sandwichTagLayerId;

                            Point3d totalWidthPoint = new Point3d();

                            if (sandwich.SandwichType == SandwichType.Standard)
                            {
                                totalWidthPoint = new Point3d(position, -textHeight1 * 2, 0);
                            }
                            else
                            {
                                totalWidthPoint = new Point3d(totalLength / 2, -textHeight1 * 2, 0);
                            }

                            totalWidth.AlignmentPoint = totalWidthPoint;
                            totalWidth.Position = totalWidthPoint;
                            totalWidth.Prompt = Strings.TotalThickness + ": ";
                            totalWidth.Tag = "CELKOVA_TLOUSTKA";
                            // TotalWidth is printed as read from the XML and is not summed from
                            // the materials.
                            totalWidth.TextString = string.Format(Strings.Thickness + " {0} mm", sandwich.TotalWidth);
                            totalWidth.Height = textHeight1;
                            totalWidth.WidthFactor = settings.WidthFactor;
                            sandwichBlock.AppendEntity(totalWidth);
                        }

                        // The legend rows climb in steps of textHeight3. Standard starts at 2 *
                        // textHeight3 and reverses the list again, and the stacked type starts one
                        // step above the strips. Either way, the lowest Order ends up in the top
                        // row, just under the tag's leader end.
                        if (sandwich.SandwichType == SandwichType.Standard)
                        {
                            position = 2 * textHeight3;
                            materials.Reverse();
                        }
                        else
                        {
                            position = position + textHeight3;
                        }

                        // The start is saved so that the thickness column can walk the same rows.
                        double positionNames = position;
                        double maxWidthNameLength = 0;

                        for (int i = 0; i < materials.Count; i++)
                        {
                            // Each row has a short tick textHeight1 long at tagX. The name is
                            // left-aligned half a text height past the tick.
                            using (Line legendLine = new Line(new Point3d(tagX, position, 0), new Point3d(tagX + textHeight1, position, 0)))
                            {
                                legendLine.LayerId = sandwichTagLayerId;
                                sandwichBlock.AppendEntity(legendLine);
                                tr.AddNewlyCreatedDBObject(legendLine, true);
                            }

                            using (MText materialName = new MText())
                            {
                                materialName.Contents = materials[i].Name;
                                materialName.Attachment = AttachmentPoint.MiddleLeft;
                                materialName.Location = new Point3d(tagX + textHeight1 + textHeight1 / 2, position, 0);
                                materialName.TextStyleId = txtStyleId;
                                materialName.TextHeight = textHeight1;
                                materialName.LayerId = sandwichTagLayerId;

                                sandwichBlock.AppendEntity(materialName);
                                tr.AddNewlyCreatedDBObject(materialName, true);
                            }

                            position += textHeight3;

                            // The widest estimate is kept to place the right-aligned thickness
                            // column.
                            double materialNameWidth = materials[i].Name.Length * TEXT_WIDTH * sandwich.Scale;

                            if (maxWidthNameLength < materialNameWidth)
                                maxWidthNameLength = materialNameWidth;
                        }

                        // Back to the first row, so each thickness lands on the same y as its
                        // name.
                        position = positionNames;

                        for (int i = 0; i < materials.Count; i++)
                        {
                            // A material with width 0 gets no thickness text but still takes its
                            // row, which keeps the thicknesses aligned with the names.
                            if(materials[i].Width != 0)
                            {
                                using (MText materialWidth = new MText())
                                {
                                    // The unscaled Width from the XML is shown, not the drawn
                                    // strip width.
                                    materialWidth.Contents = string.Format("{0} mm", materials[i].Width);
                                    materialWidth.Attachment = AttachmentPoint.MiddleRight;
                                    // The right-aligned thickness column lines up with the widest
                                    // name estimate, which is already scaled by Scale.
                                    materialWidth.Location = new Point3d(maxWidthNameLength + tagX + textHeight1 + textHeight1 / 2, position, 0);
                                    materialWidth.TextStyleId = txtStyleId;
                                    materialWidth.TextHeight = textHeight1;
                                    materialWidth.LayerId = sandwichTagLayerId;

                                    sandwichBlock.AppendEntity(materialWidth);
                                    tr.AddNewlyCreatedDBObject(materialWidth, true);
                                }
                            }
                            
                            position += textHeight3;
                        }

                        // The new block gets a reference at the origin of the current space.
                        if (sandwichBlock != null)
                        {
                            using (BlockTableRecord ms = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                            {
                                BlockReference br = new BlockReference(new Point3d(), sandwichBlock.ObjectId);
                                // The reference is moved from the world coordinate system into the
                                // current UCS, so the section follows the user's coordinate
                                // system.
                                br.TransformBy(ed.CurrentUserCoordinateSystem);
                                ms.AppendEntity(br);
                                tr.AddNewlyCreatedDBObject(br, true);

                                // An annotative block gets the current annotation scale; any
                                // other gets the unit factor as a uniform scale.
                                if (sandwichBlock.Annotative == AnnotativeStates.True)
                                {
                                    ObjectContextManager ocm = db.ObjectContextManager;
                                    ObjectContextCollection occ = ocm.GetContextCollection("ACDB_ANNOTATIONSCALES");
                                    br.AddContext(occ.CurrentContext);
                                }
                                else
                                {
                                    br.ScaleFactors = new Scale3d(br.UnitFactor);
                                }

                                // Maps each new attribute reference id to its definition id, for
                                // the jig.
                                Dictionary<ObjectId, ObjectId> attMap = new Dictionary<ObjectId, ObjectId>();

                                if (sandwichBlock.HasAttributeDefinitions)
                                {
                                    foreach (ObjectId id in sandwichBlock)
                                    {
                                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                                        AttributeDefinition ad = obj as AttributeDefinition;

                                        // Only non-constant definitions get a reference. The three
                                        // definitions created above are all non-constant.
                                        if (ad != null && !ad.Constant)
                                        {
                                            AttributeReference ar = new AttributeReference();
                                            // The definition is placed through the reference's
                                            // BlockTransform, so each attribute follows the UCS
                                            // move and the scale applied above.
                                            ar.SetAttributeFromBlock(ad, br.BlockTransform);
                                            ar.TextString = ad.TextString;
                                            ar.TextStyleId = txtStyleId;
                                            ObjectId arId = br.AttributeCollection.AppendAttribute(ar);

                                            tr.AddNewlyCreatedDBObject(ar, true);

                                            attMap.Add(arId, ad.ObjectId);
                                        }
                                    }
                                }
                                
                                // The jig gets the UCS, the open transaction, the reference and
                                // the attribute map. Returning here skips Commit, so disposing the
                                // transaction aborts it and discards the block and reference
                                // created in it.
                                BlockEntityJig jig = new BlockEntityJig(ed.CurrentUserCoordinateSystem, tr, br, attMap);
                                if (jig.Run() != PromptStatus.OK)
                                    return;
                            }
                        }
                    }
                }

                // Committing keeps the block definition, its entities and the placed reference.
                tr.Commit();
            }
        }

        /// <summary>
        /// Has an empty body, so calling it shows nothing.
        /// </summary>
        public void ShowMessage(Document targetDoc)
        {
        }
    }
}
