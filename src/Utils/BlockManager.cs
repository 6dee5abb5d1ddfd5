using System;
using System.Collections.Generic;
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using acad_mivovo.Common;

namespace acad_mivovo.Utils
{
	public class BlockManager
	{
		const string annoScalesDict = "ACDB_ANNOTATIONSCALES";

		/// <summary>
		/// Create block attribute
		/// </summary>
		public void CreateAttribute(BlockTableRecord blockDef, Point3d alignmentPoint, BlockAttribute blockAttr, ObjectId layerId, ObjectId textStyleId)
		{
			using (AttributeDefinition attDef = new AttributeDefinition())
			{
				attDef.Justify = AttachmentPoint.MiddleCenter;
				attDef.LockPositionInBlock = true;
				attDef.Verifiable = false;
				attDef.Preset = true;
				// Invisible hides the attribute under normal display, while Visible false hides it
				// in every display mode.
				attDef.Invisible = blockAttr.IsHidden;
				attDef.Visible = !blockAttr.AbsolutelyHidden;

				if (layerId != ObjectId.Null)
				{
					attDef.LayerId = layerId;
				}
				if (textStyleId != ObjectId.Null)
				{
					attDef.TextStyleId = textStyleId;
				}

				attDef.AlignmentPoint = alignmentPoint;
				// With MiddleCenter justification the alignment point is what positions the text;
				// Position is set to the same point as well.
				attDef.Position = alignmentPoint;
				attDef.Prompt = blockAttr.Prompt;
				attDef.Tag = blockAttr.Tag;
				attDef.TextString = blockAttr.Text;
				attDef.Height = blockAttr.TextHeight;
				// A width factor of zero is treated as unset and replaced by 1.
				attDef.WidthFactor = blockAttr.WidthFactor == 0 ? 1 : blockAttr.WidthFactor;

				blockDef.AppendEntity(attDef);
			}
		}

		/// <summary>
		/// Inserts a reference to the block at the UCS origin, adds its non-constant attributes,
		/// then lets the user drag it into place. Returns false when no block is given or the jig
		/// is not finished with OK, though the reference is already added to the current space at
		/// that point.
		/// </summary>
		public bool JigBlockWithAttributes(BlockTableRecord btr, Transaction tx, Document doc, ObjectId textStyleId)
		{
			if (btr != null)
			{
				using (BlockTableRecord spaceBlockTableRecord = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
				{
					BlockReference br = new BlockReference(Point3d.Origin, btr.ObjectId);
					br.TransformBy(doc.Editor.CurrentUserCoordinateSystem);

					spaceBlockTableRecord.AppendEntity(br);

					tx.AddNewlyCreatedDBObject(br, true);
					// An annotative block gets the current annotation scale context; any other
					// gets the unit factor as a uniform scale.
					if (btr.Annotative == AnnotativeStates.True)
					{
						ObjectContextManager ocm = doc.Database.ObjectContextManager;
						ObjectContextCollection occ = ocm.GetContextCollection(annoScalesDict);
						br.AddContext(occ.CurrentContext);
					}
					else
					{
						br.ScaleFactors = new Scale3d(br.UnitFactor);
					}

					var attMap = new Dictionary<ObjectId, ObjectId>();

					// Next, we add any attributes present in the current block definition
					if (btr.HasAttributeDefinitions)
					{
						foreach (ObjectId id in btr)
						{
							DBObject dbObj = tx.GetObject(id, OpenMode.ForRead);
							AttributeDefinition att = dbObj as AttributeDefinition;

							// Constant attributes are drawn from the definition and need no
							// reference.
							if (att != null && !att.Constant)
							{
								// This is a non-constant AttributeDefinition
								// Create a new AttributeReference from the current...
								AttributeReference ar = new AttributeReference();
								ar.SetAttributeFromBlock(att, br.BlockTransform);
								ar.TextString = att.TextString;
								if (textStyleId != ObjectId.Null)
								{
									ar.TextStyleId = textStyleId;
								}

								// ... and add the attribute reference to the block reference

								ObjectId newId = br.AttributeCollection.AppendAttribute(ar);
								tx.AddNewlyCreatedDBObject(ar, true);

								// Add the pairs of (<Attribute Reference>, <Corresponding Attribute Definition Id>)
								// to the dictionary
								attMap.Add(newId, att.ObjectId);
							}
						}
					}

					BlockEntityJig jig = new BlockEntityJig(doc.Editor.CurrentUserCoordinateSystem, tx, br, attMap);

					if (jig.Run() != PromptStatus.OK)
						return false;
				}
			}
			else
			{
				return false;
			}


			return true;
		}
	}
}
