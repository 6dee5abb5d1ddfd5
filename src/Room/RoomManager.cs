/*
 * Inserts a room tag for a closed polyline. It asks for a room name and a level, makes sure the
 * text style, the layer and a block definition for the current scale exist, and picks the next
 * free room number on that level. It then builds a block reference whose attributes carry the
 * name, the number, the polyline handle and a live area field. The user drags the tag into place
 * with BlockEntityJig in the same transaction. A cancelled prompt or drag returns before Commit,
 * so nothing is added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Colors;
using acad_mivovo.Common;
using acad_mivovo.Properties;
using acad_mivovo.Utils;

namespace acad_mivovo.Room
{
    public class RoomManager
    {
        /// <summary>
        /// Name of the context collection that holds annotation scales; it supplies the current
        /// scale for an annotative tag.
        /// </summary>
        private const string annoScalesDict = "ACDB_ANNOTATIONSCALES";

        private string roomBlock;
        private ImportManager importManager;
        private BlockManager blockManager;

        public RoomManager(string roomBlock)
        {
            this.roomBlock = roomBlock;
            importManager = new ImportManager();
            blockManager = new BlockManager();
        }

        public void InsertNewRoomTag(Document doc, ObjectId curveId, string blockName)
        {
        }

        public void InsertRoomTag(Document doc, ObjectId curveId, string blockName)
        {
            // Scale, font, width factor and the RName/RArea visibility flags all come from these
            // application settings.
            var settings = Properties.Settings.Default;
            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                var pl = tx.GetObject(curveId, OpenMode.ForRead) as Polyline;
                // Only a closed polyline has a meaningful area; the cast gives null for other
                // entity types, which get the same message.
                if (pl == null || pl.Closed == false)
                {
                    // Thrown inside the transaction, so nothing has been changed yet; the command
                    // catches it and prints the message.
                    throw new Exception("\n" + Localizations.Strings.ErrCurveNotClosed);
                }

                // Spaces are allowed so room names can have several words; Enter accepts the
                // localized default room name.
                PromptStringOptions pso = new PromptStringOptions("\n" + Localizations.Strings.PromptRoomNumber);
                pso.AllowSpaces = true;
                pso.UseDefaultValue = true;
                pso.DefaultValue = Localizations.Strings.Room;
                PromptResult pr = doc.Editor.GetString(pso);

                if (pr.Status != PromptStatus.OK) return;

                // Spaces are not allowed here, so a space ends the input. The default is the level
                // entered last time.
                PromptStringOptions levelOption = new PromptStringOptions("\n" + Localizations.Strings.PromptLevelNumber);
                levelOption.UseDefaultValue = true;
                levelOption.DefaultValue = App.roomLevel;
                PromptResult levelResult = doc.Editor.GetString(levelOption);

                if (levelResult.Status != PromptStatus.OK) return;
                // Remembered so the next tag offers the same level.
                App.roomLevel = levelResult.StringResult;

                StyleManager styleManager = new StyleManager();
                // Style name and height follow the scale, e.g. Scale 50 gives style "BT_50" with
                // text height 150. An existing style of that name is reused unchanged.
                ObjectId txtStyleId = styleManager.CreateTextStyle(doc, $"BT_{settings.Scale}", settings.Scale * 3, settings.Font, false, false, settings.WidthFactor);

                LayerManager layerManager = new LayerManager();
                // Tag layer colour is ACI 131 with a 0.15 mm lineweight.
                ObjectId tagLayerId = layerManager.CreateLayer(
                    doc,
                    "BT_" + Localizations.Strings.RoomTagBlock,
                    Color.FromColorIndex(ColorMethod.ByAci, 131),
                    LineWeight.LineWeight015);

                // Create the tag block, only once per scale
                BlockTable bt = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                // The definition name gets the scale suffix, e.g. "BT_mistnost_popisek_50", so
                // tags drawn at different scales use separate definitions.
                ObjectId blockId = GetRoomTagBlockId(blockName, bt, tx, tagLayerId, txtStyleId);

                // Create the block reference
                BlockTableRecord blockDef = tx.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                // Counted before the new reference exists, so the tag being placed does not take
                // up a number.
                int roomNumber = GetRoomNumber(levelResult.StringResult, blockDef, tx);

                Field areaField = GetAreaField(pl);

                // The new reference goes into the current space, model or paper, whichever is
                // active.
                using (var curSpaceBlock = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                {
                    // Created at the origin and transformed by the UCS so it lies in the UCS
                    // plane; the jig sets the final position.
                    BlockReference blockRef = new BlockReference(new Point3d(), blockDef.ObjectId);
                    blockRef.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    curSpaceBlock.AppendEntity(blockRef);
                    
                    // The reference must be in the database before a context can be added and
                    // before attributes are appended to it.
                    tx.AddNewlyCreatedDBObject(blockRef, true);

                    // An annotative tag gets the current annotation scale, otherwise the unit factor is applied
                    if (blockDef.Annotative == AnnotativeStates.True)
                    {
                        // The annotative tag gets the drawing's current annotation scale, so it
                        // shows at that scale.
                        var contManager = doc.Database.ObjectContextManager;
                        var ctxCollection = contManager.GetContextCollection(annoScalesDict);
                        blockRef.AddContext(ctxCollection.CurrentContext);
                    }
                    else
                    {
                        // A non-annotative tag is scaled uniformly by the reference's unit factor.
                        blockRef.ScaleFactors = new Scale3d(blockRef.UnitFactor);
                    }

                    //ATTRIBUTY
                    Dictionary<ObjectId, ObjectId> connectAtt = new Dictionary<ObjectId, ObjectId>();
                    // connectAtt links each new attribute reference to its definition so the jig
                    // can lay it out again on every move.
                    if (blockDef.HasAttributeDefinitions)
                    {
                        foreach (ObjectId tagId in blockDef)
                        {
                            DBObject tagObj = tx.GetObject(tagId, OpenMode.ForRead);
                            AttributeDefinition fromTag = tagObj as AttributeDefinition;
                            // Constant attributes get no reference, because their value lives only
                            // in the definition.
                            if (fromTag != null && !fromTag.Constant)
                            {
                                AttributeReference toAtt = new AttributeReference();
                                toAtt.SetAttributeFromBlock(fromTag, blockRef.BlockTransform);
                                // Starts from the definition text; the switch below overrides it
                                // for the known tags.
                                toAtt.TextString = fromTag.TextString;

                                switch (fromTag.Tag)
                                {
                                    case "PLOCHA_MISTNOSTI":
                                        // The area is a field, so the tag keeps showing the
                                        // polyline's area after the polyline changes.
                                        toAtt.SetField(areaField);
                                        break;
                                    case "NAZEV_MISTNOSTI":
                                        toAtt.TextString = pr.StringResult;
                                        break;
                                    case "CISLO_MISTNOSTI":
                                        // Level and a two-digit number, e.g. level "2" and number
                                        // 7 give "2.07"; when all 99 numbers are taken
                                        // GetRoomNumber returns 0 and the tag reads "2.00".
                                        toAtt.TextString = levelResult.StringResult + "." + string.Format("{0:00}", roomNumber);
                                        break;
                                    case "ID_KRIVKY":
                                        // The polyline handle, written as a decimal number, ties
                                        // the hidden ID_KRIVKY attribute to the curve it labels.
                                        toAtt.TextString = pl.Handle.Value.ToString();
                                        break;
                                    default:
                                        toAtt.TextString = fromTag.TextString;
                                        break;

                                }

                                var bAtt = blockRef.AttributeCollection.AppendAttribute(toAtt);
                                tx.AddNewlyCreatedDBObject(toAtt, true);
                                connectAtt.Add(bAtt, fromTag.ObjectId);
                            }
                        }
                    }

                    // The tag is placed by hand with a jig
                    BlockEntityJig jigEnt = new BlockEntityJig (doc.Editor.CurrentUserCoordinateSystem, tx, blockRef, connectAtt);
                    // Returning before Commit lets the using block dispose the transaction, which
                    // aborts it and drops the reference and its attributes.
                    if (jigEnt.Run() != PromptStatus.OK) return;
                }
                // Only reached after the tag was placed.
                tx.Commit();
            }
        }


        private ObjectId GetRoomTagBlockId(
            string blockName,
            BlockTable bt,
            Transaction tx,
            ObjectId layerId,
            ObjectId textStyleId) 
        {
            var settings = Properties.Settings.Default;
            // e.g. base "BT_mistnost_popisek" and Scale 50 give "BT_mistnost_popisek_50".
            blockName = $"{blockName}_{settings.Scale}";
            ObjectId blockId = ObjectId.Null;
            // An existing definition is returned as it is, so later changes to RName, RArea, font
            // or width factor do not affect scales that already have a definition.
            if (bt.Has(blockName))
            {
                blockId = bt[blockName];
            }
            else
            {
                using (var bTableRec = new BlockTableRecord())
                {
                    bTableRec.Name = blockName;

                    // The table was opened for read by the caller; adding a record needs write
                    // access.
                    bt.UpgradeOpen();
                    blockId = bt.Add(bTableRec);
                    tx.AddNewlyCreatedDBObject(bTableRec, true);

                    BlockAttribute numberAttr = new BlockAttribute();
                    numberAttr.Text = "000";
                    numberAttr.Tag = "CISLO_MISTNOSTI";
                    numberAttr.Prompt = Localizations.Strings.RoomNumber;
                    numberAttr.TextHeight = settings.Scale * 4;
                    numberAttr.WidthFactor = settings.WidthFactor;
                    // Layout in Scale units: number at 0 with height 4, name at -6 with height 3,
                    // area at -10.5 with height 2; name and area are hidden when their settings
                    // flags are off.
                    blockManager.CreateAttribute(bTableRec, new Point3d(0, 0, 0), numberAttr, layerId, textStyleId);

                    BlockAttribute nameAttr = new BlockAttribute();
                    nameAttr.Text = Localizations.Strings.Room;
                    nameAttr.Tag = "NAZEV_MISTNOSTI";
                    nameAttr.Prompt = Localizations.Strings.RoomName;
                    nameAttr.TextHeight = settings.Scale * 3;
                    nameAttr.WidthFactor = settings.WidthFactor;
                    nameAttr.IsHidden = !settings.RName;
                    blockManager.CreateAttribute(bTableRec, new Point3d(0, settings.Scale * -6, 0), nameAttr, layerId, textStyleId);

                    BlockAttribute areaAttr = new BlockAttribute();
                    areaAttr.Text = "";
                    areaAttr.Tag = "PLOCHA_MISTNOSTI";
                    areaAttr.Prompt = Localizations.Strings.RoomArea;
                    areaAttr.TextHeight = settings.Scale * 2;
                    areaAttr.WidthFactor = settings.WidthFactor;
                    areaAttr.IsHidden = !settings.RArea;
                    blockManager.CreateAttribute(bTableRec, new Point3d(0, settings.Scale * -10.5, 0), areaAttr, layerId, textStyleId);

                    var extraAttrs = new List<BlockAttribute>();
                    // Hidden data attributes for curve id, floor, walls, ceiling and note; only
                    // ID_KRIVKY is also marked absolutely hidden.
                    extraAttrs.Add(new BlockAttribute() { Text = "", Tag = "ID_KRIVKY", Prompt = Localizations.Strings.CurveId, TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true, AbsolutelyHidden = true });
                    extraAttrs.Add(new BlockAttribute() { Text = "", Tag = "PODLAHA", Prompt = Localizations.Strings.Floor, TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    extraAttrs.Add(new BlockAttribute() { Text = "", Tag = "STENY", Prompt = Localizations.Strings.Walls, TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    extraAttrs.Add(new BlockAttribute() { Text = "", Tag = "STROP", Prompt = Localizations.Strings.Ceiling, TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    extraAttrs.Add(new BlockAttribute() { Text = "", Tag = "POZNAMKA", Prompt = Localizations.Strings.Note, TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    
                    // Stacked below the area: at Scale 1 the five attributes sit at Y -13, -14.5,
                    // -16, -17.5 and -19.
                    double dY = -settings.Scale * 13;
                    foreach (var attDef in extraAttrs)
                    {
                        blockManager.CreateAttribute(bTableRec, new Point3d(0, dY, 0), attDef, layerId, textStyleId);
                        dY -= settings.Scale * 1.5;
                    }
                }
            }
            return blockId;
        }

        private Field GetAreaField(Polyline polyline)
        {
            // %<\AcObjProp.16.2 Object(%<\_ObjId 4359791120280576>%).Area \f "%lu2%pr2%ps[, m²]%ds44%ct8[1e-006]">%
            string objId = polyline.Id.OldIdPtr.ToString();
            // The field points to the polyline's Area property through the polyline's object id,
            // so the shown value follows later edits of the polyline. It is evaluated once here so
            // it has a value as soon as it is attached.
            Field fld = new Field($"%<\\AcObjProp.16.2 Object(%<\\_ObjId {objId}>%).Area \\f \"%lu2%pr2%ps[, m²]%ds44%ct8[1e-006]\">%");
            fld.Evaluate();
            return fld;
        }

        private int GetRoomNumber(string level, BlockTableRecord block, Transaction tx)
        {
            HashSet<int> existNums = new HashSet<int>();
            // Counts only tags whose number starts with the given level and a dot, and reads their
            // last two digits.
            ObjectIdCollection blockRefs = block.GetBlockReferenceIds(true, true);
            // GetBlockReferenceIds(true, true) returns the direct references of this definition.
            // Each one is checked for the first CISLO_MISTNOSTI attribute, and the break stops the
            // search there.
            foreach (ObjectId id in blockRefs)
            {
                using (BlockReference bRef = tx.GetObject(id, OpenMode.ForRead) as BlockReference)
                {
                    foreach (ObjectId arId in bRef.AttributeCollection)
                    {
                        using (AttributeReference attRef = tx.GetObject(arId, OpenMode.ForRead) as AttributeReference)
                        {
                            if (string.Equals(attRef.Tag, "CISLO_MISTNOSTI"))
                            {
                                if (attRef.TextString.StartsWith(level + "."))
                                {
                                    // Only the last two digits count, e.g. "2.03" gives 3. A text
                                    // ending in one digit or a letter adds nothing.
                                    var match = System.Text.RegularExpressions.Regex.Match(attRef.TextString, "\\d{2}$");
                                    if (match.Success)
                                    {
                                        existNums.Add(Convert.ToInt16(match.Groups[0].Value));
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            
            // Returns the lowest number from 1 to 99 not in use, e.g. with 1 and 3 taken it
            // returns 2. When every number is used, FirstOrDefault yields 0.
            return Enumerable.Range(1, 99).Except(existNums).OrderBy(x => x).FirstOrDefault();        

        }
    }
}
