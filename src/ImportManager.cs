/*
 * Returns the id of a named block definition in the given document. It first looks the name up in
 * the document's own block table and returns that id at once if found. If the name is absent, it
 * reads the given DWG file into a separate database and clones the named record into the current
 * block table with WblockCloneObjects. A final transaction then reads the new id back by name. If
 * the file does not exist or does not contain the block, it throws an exception with a localized
 * message.
 */
using System;
using GrxCAD.DatabaseServices;
using GrxCAD.ApplicationServices;
using acad_mivovo.Localizations;
using System.IO;

namespace acad_mivovo
{
	public class ImportManager
	{
		public ObjectId ImportBlock(Document curDoc, string fileName, string blockName)
		{
			// ObjectId.Null marks "not found"; if the first lookup leaves it unchanged, the import
			// path runs.
			ObjectId btrId = ObjectId.Null;
			//pokus naleznout blok v aktuálním dokumentu
			using (Transaction tx = curDoc.Database.TransactionManager.StartTransaction())
			{
				BlockTable curBlockTab = tx.GetObject(curDoc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;

				if (curBlockTab.Has(blockName))
				{
					btrId = (tx.GetObject(curBlockTab[blockName], OpenMode.ForRead) as BlockTableRecord).Id;
				}
				tx.Commit();
			}

			if (btrId != ObjectId.Null)
			{
				return btrId;
			}

			//pokud v dokumentu není blok, importujeme ho z dwg na disku
			if (System.IO.File.Exists(fileName) == false)
			{
				throw new Exception("\n" + Strings.ErrBlockFileNotExists);
			}

			// The database is created without default drawing objects and is not tied to an open
			// document; it only serves as the clone source and is disposed when the using block
			// ends.
			using (Database externalDb = new Database(false, true))
			{
				externalDb.ReadDwgFile(fileName, FileShare.Read, true, "");

				ObjectIdCollection blockIDs = new ObjectIdCollection();

				using (Transaction extTx = externalDb.TransactionManager.StartTransaction())
				{
					BlockTable externalBlockTable = extTx.GetObject(externalDb.BlockTableId, OpenMode.ForRead) as BlockTable;

					if (externalBlockTable.Has(blockName))
					{
						blockIDs.Add(externalBlockTable[blockName]);
					}
					else
					{
						throw new Exception(string.Format("\n" + Strings.ErrBlockNameNotExists, blockName));
					}
					extTx.Commit();
				}

				if (blockIDs.Count != 0)
				{
					IdMapping mapping = new IdMapping();
					// DuplicateRecordCloning.Ignore keeps any record of the same name already in
					// the target; the lookup above found no such record here.
					externalDb.WblockCloneObjects(
									 blockIDs,
									 curDoc.Database.BlockTableId,
									 mapping,
									 DuplicateRecordCloning.Ignore,
									 false);

					blockIDs.Dispose();
				}
			}

			//nyní by mělo být bloktable record uložené v doc.Database a overrides; do další transakce nastavíme btrID
			using (Transaction tx = curDoc.Database.TransactionManager.StartTransaction())
			{
				BlockTable curBlockTab = tx.GetObject(curDoc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
				// The id is looked up again by name because the clone's new id is only recorded in
				// the mapping, which is not read.
				btrId = (tx.GetObject(curBlockTab[blockName], OpenMode.ForRead) as BlockTableRecord).Id;
				tx.Commit();
			}
			//tady máme btrId buď nalezené nebo uložené
			return btrId;
		}
	}
}
