/*
 * Creates a layer with the given name, color, line weight and hidden/off flags, or returns the id
 * of the layer that already has that name.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;

namespace acad_mivovo
{
	public class LayerManager
	{
		public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight, bool isHidden = false, bool isOff = false)
		{
			ObjectId layerId = ObjectId.Null;
			// The document is locked for the duration of the write to the layer table.
			using (doc.LockDocument())
			{
				using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
				{
					LayerTable layerTable = tx.GetObject(doc.Database.LayerTableId, OpenMode.ForWrite, false) as LayerTable;
					if (layerTable.Has(name))
					{
						// If the name already exists, nothing is changed and the color, weight and
						// flags arguments are ignored.
						tx.Abort();
						return layerTable[name];
					}

					LayerTableRecord layerRec = new LayerTableRecord();
					layerRec.Name = name;
					layerRec.Color = color;
					layerRec.LineWeight = lineWeight;
					layerRec.IsHidden = isHidden;
					layerRec.IsOff = isOff;
					layerTable.Add(layerRec);
					// Registers the new record with the transaction so that it is saved on commit.
					tx.AddNewlyCreatedDBObject(layerRec, true);
					layerId = layerRec.ObjectId;
					tx.Commit();
				}
			}
			return layerId;
		}
	}
}
