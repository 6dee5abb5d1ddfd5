/*
 * Drags a preview block reference under the cursor and returns the picked point. DragMe points the
 * jig's reference at the block and starts the editor drag. The editor calls Sampler on each cursor
 * move and Update to move the preview. The last sampled position is returned through origin
 * together with the prompt result.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;

namespace acad_mivovo.Detail
{
    /// <summary>
    /// Táhne náhled reference bloku a vrací zadaný bod vložení
    /// </summary>
    public class InsertBlockJig : EntityJig
    {
        /// <summary>
        /// Last accepted point; it keeps its earlier value if the drag is cancelled.
        /// </summary>
        private Point3d position;

        public InsertBlockJig() : base(new BlockReference(Point3d.Origin, ObjectId.Null))
        {
        }

        public PromptResult DragMe(ObjectId blockId, out Point3d origin)
        {
            BlockReference br = (BlockReference)Entity;
            br.BlockTableRecord = blockId;
            PromptResult res = Application.DocumentManager.MdiActiveDocument.Editor.Drag(this);
            origin = position;
            return res;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions opts = new JigPromptPointOptions("\n" + Localizations.Strings.PromptInsertPoint);
            opts.UserInputControls = UserInputControls.NoZeroResponseAccepted;
            PromptPointResult res = prompts.AcquirePoint(opts);
            if (res.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            // An unchanged point returns NoChange so the preview isn't updated again.
            if (res.Value == position)
            {
                return SamplerStatus.NoChange;
            }
            position = res.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Position = position;
            return true;
        }
    }
}
