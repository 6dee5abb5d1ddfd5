/*
 * Lets the user drag a block reference with its attributes to an insertion point. Sampler reads
 * the cursor and keeps it in UCS coordinates. Update moves the block there and lays out each
 * attribute again from its definition. Run starts the drag on the active document. The caller
 * supplies an open transaction and a map from attribute reference to definition, both of which
 * must stay valid during the drag, and commits afterwards.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;

namespace acad_mivovo.Common
{
    public class BlockEntityJig : EntityJig
    {
        #region Private fields

        /// <summary>
        /// UCS at jig start; pos is held in UCS coordinates and mapped to world coordinates in
        /// Update.
        /// </summary>
        private Matrix3d ucs;
        private Point3d pos;
        /// <summary>
        /// Maps every attribute reference id of the block to its attribute definition id. Update
        /// looks up each attribute, so a missing key throws.
        /// </summary>
        private System.Collections.Generic.Dictionary<ObjectId, ObjectId> atts;
        /// <summary>
        /// The caller's open transaction, used to open attributes on every Update; it must stay
        /// open until Run returns.
        /// </summary>
        private Transaction tx;

        #endregion

        #region Constructors

        public BlockEntityJig(Matrix3d ucs, Transaction tx, BlockReference br, System.Collections.Generic.Dictionary<ObjectId, ObjectId> atts) : base(br)
        {
            this.ucs = ucs;
            this.pos = br.Position;
            this.atts = atts;
            this.tx = tx;
        }

        #endregion

        #region Override methods

        protected override bool Update()
        {
            var br = Entity as BlockReference;
            br.Position = pos.TransformBy(ucs);
            if (br.AttributeCollection.Count > 0)
            {
                foreach (ObjectId aId in br.AttributeCollection)
                {
                    var dbObj = tx.GetObject(aId, OpenMode.ForRead);
                    AttributeReference aRef = dbObj as AttributeReference;
                    if (aRef != null)
                    {
                        // SetAttributeFromBlock copies the definition onto the attribute, so the
                        // current text and any field are captured before the call and put back
                        // after it.
                        var text = aRef.TextString;
                        Field field = null;
                        if (aRef.HasFields)
                        {
                            field = tx.GetObject(aRef.GetField(), OpenMode.ForRead) as Field;
                        }
                        // The attribute was opened for read and is now modified, so it is switched
                        // to write.
                        aRef.UpgradeOpen();
                        var adefId = atts[aRef.ObjectId];
                        AttributeDefinition aDef = tx.GetObject(adefId, OpenMode.ForRead) as AttributeDefinition;
                        aRef.SetAttributeFromBlock(aDef, br.BlockTransform);
                        // The attribute is placed by transforming the definition position with
                        // the block, so the tag layout keeps its spacing, rotation and scale while
                        // dragged.
                        aRef.Position = aDef.Position.TransformBy(br.BlockTransform);
                        aRef.AdjustAlignment(br.Database);
                        if (field != null)
                        {
                            // The field is rebuilt from its code and evaluated again, so a live
                            // value such as the room area survives the reset from the definition.
                            var fld = new Field(field.GetFieldCode());
                            fld.Evaluate();
                            aRef.SetField(fld);
                        }
                        else
                        {
                            aRef.TextString = text;
                        }
                    }
                }
            }
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions opts = new JigPromptPointOptions("\n" + Localizations.Strings.PromptInsertPoint);
            opts.BasePoint = Point3d.Origin;
            opts.UserInputControls = UserInputControls.NoZeroResponseAccepted;

            PromptPointResult res = prompts.AcquirePoint(opts);
            // The cursor point is converted back to UCS so it can be compared with pos. An
            // unchanged point returns NoChange and skips a redraw.
            var pt = res.Value.TransformBy(ucs.Inverse());
            if (pos == pt)
            {
                return SamplerStatus.NoChange;
            }
            else
            {
                pos = pt;
            }

            return SamplerStatus.OK;
        }

        #endregion

        #region Other methods
        public PromptStatus Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return PromptStatus.Error;
            }
            // OK means the user placed the block; any other status tells the caller to drop it.
            PromptResult dres = doc.Editor.Drag(this);
            return dres.Status;
        }

        #endregion
    }
}
