/*
 * Finds or creates named text and table styles and returns the style id. Each method locks the
 * document and uses its own transaction, so it can also be called from code that runs outside a
 * command. An existing style of that name is returned unchanged, and its size, font or margins are
 * not updated.
 */
using System;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.GraphicsInterface;

namespace acad_mivovo
{
    public class StyleManager
    {
        private const string DEFAULT_FONT = "Arial";

        public StyleManager()
        {

        }

        /// <summary>
        /// fontSize becomes a fixed text height, and scale becomes the style's width factor.
        /// </summary>
        public ObjectId CreateTextStyle(Document doc, string name, double fontSize, string fontName = DEFAULT_FONT, bool isBold = false, bool isItalic = false, double scale = 1.0)
        {
            ObjectId txtId = ObjectId.Null;
            using (doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    TextStyleTable txtTab = tx.GetObject(doc.Database.TextStyleTableId, OpenMode.ForWrite, false) as TextStyleTable;
                    if (txtTab.Has(name))
                    {
                        txtId = txtTab[name];
                        // The table was opened for write only in case it needs a new record; an
                        // existing style leaves nothing to change, so the transaction is aborted.
                        tx.Abort(); 
                        return txtId;
                    }

                    TextStyleTableRecord newTxtRec = new TextStyleTableRecord();
                    newTxtRec.Name = name;
                    newTxtRec.TextSize = fontSize;
                    newTxtRec.XScale = scale;

                    FontDescriptor fd;
                    // If the FontDescriptor constructor throws for the given font name, the style
                    // falls back to Arial with the same bold and italic flags.
                    try
                    {
                        fd = new FontDescriptor(fontName, isBold, isItalic, 0, 0);
                    }
                    catch
                    {
                        fd = new FontDescriptor(DEFAULT_FONT, isBold, isItalic, 0, 0);
                    }

                    newTxtRec.Font = fd;

                    txtTab.Add(newTxtRec);
                    tx.AddNewlyCreatedDBObject(newTxtRec, true);
                    txtId = newTxtRec.ObjectId;
                    // Committed only after the new record has been added and registered with the
                    // transaction.
                    tx.Commit();
                }
            }

            return txtId;
        }


        public ObjectId CreateTableStyle(Document doc, string styleName)
        {
            ObjectId tableStyleId = ObjectId.Null;
            using (doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    var tsDict = tx.GetObject(doc.Database.TableStyleDictionaryId, OpenMode.ForRead) as DBDictionary;
                    // Table styles live in a dictionary; an existing entry is returned as it is.
                    if (tsDict.Contains(styleName))
                    {
                        tableStyleId = tsDict.GetAt(styleName);
                    }
                    else
                    {

                        using (var ts = new TableStyle())
                        {
                            // Cell margins of 50 drawing units are set on both axes.
                            ts.HorizontalCellMargin = 50;
                            ts.VerticalCellMargin = 50;
                            // PostTableStyleToDatabase adds the style to the database under
                            // styleName and returns its id; the transaction is then told about the
                            // new object.
                            tableStyleId = ts.PostTableStyleToDatabase(doc.Database, styleName);
                            tx.AddNewlyCreatedDBObject(ts, true);
                        }
                    }
                    // Committed in both branches; when the style already existed there is nothing
                    // to save.
                    tx.Commit();
                }
            }

            return tableStyleId;
        }
    }
}
