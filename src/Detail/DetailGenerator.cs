/*
 * Brings a detail drawing from a DWG file into the open document as a new block and lets the user
 * place it. Generate reads the file into a side database and copies model-space entities into a
 * block with a BT_ name. With an XML layer list, only entities on those layers are copied. It then
 * prefixes the file's layers, clones the block into the target database and drags it in with
 * InsertBlockJig. ImportBlock copies one named block from a file unchanged. Both methods look the
 * block up by name in the target block table after cloning.
 */
using acad_mivovo.Common.Controls;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using acad_mivovo.Detail.Objects;
using GrxCAD.Geometry;
using acad_mivovo.Localizations;

namespace acad_mivovo.Detail
{
    public class DetailGenerator : Common.IGenerator
    {
        const string CAD_DETAIL = "CADdetail";
        const string LAYER_0 = "0";
        private GrxCAD.DatabaseServices.ObjectId ImportBlock(Document targetDoc, string fileName, string blockName)
        {
            ObjectId blockId = ObjectId.Null;

            if (!File.Exists(fileName))
            {
                throw new Exception("\n" + Strings.DwgNotExists);
            }
            // The side database is built without a default drawing or document; it is disposed,
            // not saved, so the file on disk is not changed.
            using (var tempDb = new Database(false, true))
            {
                tempDb.ReadDwgFile(fileName, FileShare.ReadWrite, true, "");
                using (var blockIds = new ObjectIdCollection())
                {
                    using (var tempTrans = tempDb.TransactionManager.StartTransaction())
                    {
                        using (var bt = tempTrans.GetObject(tempDb.BlockTableId, OpenMode.ForRead) as BlockTable)
                        {
                            if (bt.Has(blockName))
                            {
                                blockIds.Add(bt[blockName]);
                            }
                            tempTrans.Commit();
                        }
                    }
                    // If the file lacks the block, nothing is cloned, and the lookup below finds
                    // only a block the target already had.
                    if (blockIds.Count != 0)
                    {
                        using (var mapping = new IdMapping())
                        {
                            // With DuplicateRecordCloning.Ignore, a block of the same name already
                            // in the target keeps its own definition.
                            targetDoc.Database.WblockCloneObjects(
                              blockIds, targetDoc.Database.BlockTableId,
                              mapping, DuplicateRecordCloning.Ignore, false);
                        }
                    }
                }
            }
            using (Transaction tr = targetDoc.Database.TransactionManager.StartTransaction())
            {
                using (BlockTable blockTable = (BlockTable)tr.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead))
                {
                    blockId = blockTable[blockName];
                    // Opens the definition read-only and releases it at once; nothing is read from
                    // it.
                    using (BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead))
                    {
                        
                    }
                    tr.Commit();
                }
            }
            return blockId;
        }

        public void Generate(Document targetDoc, string downloadedFile, string xmlFile = null, ProgressForm pf = null)
        {
            ObjectId newBlockId = ObjectId.Null;
            ObjectIdCollection idColl = new ObjectIdCollection();
            // A fresh GUID gives each call its own block name, so the Ignore clone below never
            // meets an existing definition of that name.
            string blkName = "BT_"+ Guid.NewGuid().ToString();
            if (!File.Exists(downloadedFile))
            {
                throw new Exception("\n" + Strings.DwgNotExists);
            }

            Objects.Detail detail = null;
            // With no XML file, or a path that does not exist, detail stays null and every
            // model-space entity is copied.
            if (xmlFile != null && File.Exists(xmlFile))
            {
                detail = XmlParser.DeserializeElement<Objects.Detail>(xmlFile);
                if (detail == null)
                {
                    throw new Exception("\n" + Strings.DetailIdNotFound);
                }
            }


            using (var tempDb = new Database(false, true))
            {
                tempDb.ReadDwgFile(downloadedFile, FileShare.ReadWrite, true, "");
                using (Transaction transaction = tempDb.TransactionManager.StartTransaction())
                {
                    List<ObjectId> addedLayers = null;

                    // addedLayers stays null when there is no layer filter. If names are listed
                    // but none exist in the file, it is an empty list and no entity is copied.
                    if (detail != null && detail.Layers != null && detail.Layers.Count> 0)
                    {
                        addedLayers = new List<ObjectId>();
                        using (LayerTable tbl = transaction.GetObject(tempDb.LayerTableId, OpenMode.ForRead) as LayerTable)
                        {
                            foreach (string layerName in detail.Layers)
                            {
                                if (tbl.Has(layerName))
                                {
                                    ObjectId id = tbl[layerName];
                                    addedLayers.Add(id);
                                }
                            }
                        }
                    }

                    using (var acBlkTbl = transaction.GetObject(tempDb.BlockTableId, OpenMode.ForRead) as BlockTable)
                    {
                        using (var acBlkTblRec = transaction.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord)
                        {
                            using (var acBlkTblRecNew = new BlockTableRecord())
                            {
                                acBlkTblRecNew.Name = blkName;

                                // The block table was opened for read; it must be upgraded to
                                // write before Add.
                                acBlkTbl.UpgradeOpen();

                                newBlockId = acBlkTbl.Add(acBlkTblRecNew);

                                // Registering the new record with the transaction makes it commit
                                // or roll back with the transaction.
                                transaction.AddNewlyCreatedDBObject(acBlkTblRecNew, true);
                                // 1e16 marks "no Line or Polyline seen yet". For example, minimum
                                // corners (5,2) and (3,7) give a base point of (3,2).
                                var firstX = 1e16;
                                var firstY = 1e16;
                                foreach (var blkId in acBlkTblRec)
                                {
                                    using (var entity = blkId.GetObject(OpenMode.ForRead) as Entity)
                                    {
                                        if (addedLayers == null || addedLayers.Contains(entity.LayerId))
                                        {
                                            if (entity == null)
                                            {
                                                throw new Exception("\n" + Strings.ErrEntityLoad);
                                            }
                                            // Only Lines and Polylines set the base point. With
                                            // none of them the origin is the drawing's origin.
                                            if (entity is Line || entity is Polyline)
                                            {
                                                var extPt = entity.GeometricExtents.MinPoint;
                                                if (extPt.X < firstX)
                                                {
                                                    firstX = extPt.X;
                                                }
                                                if (extPt.Y < firstY)
                                                {
                                                    firstY = extPt.Y;
                                                }
                                            }
                                            // The copy goes into the new block; the original stays
                                            // in the side database's model space.
                                            var newEntity = entity.Clone() as Entity;



                                            acBlkTblRecNew.AppendEntity(newEntity);
                                            transaction.AddNewlyCreatedDBObject(newEntity, true);
                                        }
                                    }
                                }
                                // The block origin becomes the insertion base point, so the jig
                                // places the lower-left of the line work at the picked point.
                                acBlkTblRecNew.Origin = firstX < 1e16 ? new Point3d(firstX, firstY, 0) : Point3d.Origin;
                                idColl.Add(newBlockId);
                            }
                        }

                    }
                    transaction.Commit();
                }
                // Runs after the first commit, so the block already exists when the layers are
                // renamed. The clone below then carries the new names.
                using (Transaction transaction = tempDb.TransactionManager.StartTransaction())
                {
                    // Open the Layer table for Write
                    using (LayerTable acLyrTbl = transaction.GetObject(tempDb.LayerTableId, OpenMode.ForWrite) as LayerTable)
                    {
                        foreach (ObjectId acObjId in acLyrTbl)
                        {

                            using (LayerTableRecord acLyrTblRec = transaction.GetObject(acObjId, OpenMode.ForWrite) as LayerTableRecord)
                            {

                                // Layer 0 keeps its name, so it maps onto the target's own layer
                                // 0.
                                if (acLyrTblRec.Name != LAYER_0)
                                {
                                    // For example, "Walls" becomes "CADdetail_Walls", so it does
                                    // not merge with a target layer named Walls under the Ignore
                                    // clone. Each renamed layer is also switched on.
                                    acLyrTblRec.Name = string.Format("{0}_{1}", CAD_DETAIL, acLyrTblRec.Name);
                                    acLyrTblRec.IsOff = false;
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
                if (idColl.Count != 0)
                {
                    using (var mapping = new IdMapping())
                    {
                        // Copies the block and the records it refers to, such as the renamed
                        // layers, into the target's block table.
                        targetDoc.Database.WblockCloneObjects(
                          idColl, targetDoc.Database.BlockTableId,
                          mapping, DuplicateRecordCloning.Ignore, false);
                    }
                }
                else
                {
                    throw new Exception("\n" + Strings.ErrDetailImportFailed);
                }
            }
            using (Transaction tr = targetDoc.Database.TransactionManager.StartTransaction())
            {
                using (BlockTable acBlkTbl = (BlockTable)tr.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead))
                {
                    // Looks up the clone by its generated name, because the id from the side
                    // database is not valid in the target.
                    newBlockId = acBlkTbl[blkName];
                    using (BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(newBlockId, OpenMode.ForRead))
                    {
                        if (blockDef != null)
                        {
                            var jig = new InsertBlockJig();

                            Point3d origin;
                            var res = jig.DragMe(blockDef.ObjectId, out origin);
                            // If the user cancels the drag, no reference is inserted, but the
                            // block definition stays in the target database.
                            if (res.Status == PromptStatus.OK)
                            {
                                using (BlockTableRecord space = (BlockTableRecord)tr.GetObject(targetDoc.Database.CurrentSpaceId, OpenMode.ForWrite))
                                {
                                    // The reference goes into the current space, model or paper,
                                    // at the point the jig returned.
                                    using (BlockReference br = new BlockReference(origin, blockDef.ObjectId))
                                    {
                                        space.AppendEntity(br);
                                        tr.AddNewlyCreatedDBObject(br, true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("\n" + Strings.ErrImportedDetailNotFound);
                        }
                    }
                }
                tr.Commit();
            }
        }

        public void ShowMessage(Document targetDoc)
        {
        }
    }
}
