/*
 * Picks which view to capture as an image after a set of elements changed. Resolve tries
 * strategies in a fixed priority order and returns the first that applies. First, it skips when
 * every categorised changed element is in a non-visual category. Next it uses the view owning the
 * most changed view-specific elements, then a changed view itself. After that comes a temporary
 * isometric 3D view boxed around the changes, when 3D categories or several levels are involved,
 * then an existing plan of the most-used level, then a 3D box around whatever has geometry, and
 * finally the active view. The result carries a SectionBox for the 3D cases, which
 * CreateTemporaryIsometricView turns into a new view. Creating that view modifies the document, so
 * it needs an open Revit transaction, and RequiresTempViewCleanup tells the caller to remove the
 * view afterwards. The bounding-box helpers merge the per-element boxes, pad them by 10% and
 * enforce a minimum size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SoldaNex
{
    internal static class ViewCaptureResolver
    {
        /// <summary>
        /// Changes limited to these categories (schedules, sheets, viewports and the others listed)
        /// make Resolve return Skip. Elements with no category are not counted either way.
        /// </summary>
        private static readonly BuiltInCategory[] NonVisualCategories =
        {
            BuiltInCategory.OST_Schedules,
            BuiltInCategory.OST_ViewSheet,
            BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_SiteRoad,
            BuiltInCategory.OST_MEPDefaultConnection,
            BuiltInCategory.OST_MepModelProfileGraphics,
            BuiltInCategory.OST_ElectricalCircuitProfiles
        };

        /// <summary>
        /// A changed element in any of these categories makes Resolve prefer a temporary 3D view
        /// over a level plan.
        /// </summary>
        private static readonly BuiltInCategory[] ThreeDModelCategories =
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Topography,
            BuiltInCategory.OST_Site,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_Components,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_Levels
        };

        public static ViewCaptureResolution Resolve(Document doc, IReadOnlyCollection<ElementId> changedElementIds, ElementId activeViewId)
        {
            // This Skip result is shared by every early exit and by the final fall-through.
            var fallback = new ViewCaptureResolution { Strategy = ViewCaptureStrategy.Skip };
            if (doc == null || changedElementIds == null || changedElementIds.Count == 0)
                return fallback;

            if (IsExclusivelyNonVisual(doc, changedElementIds))
                return fallback;

            // Only view-specific elements such as annotations have a valid OwnerViewId. Model
            // elements do not vote, so for a purely model change this returns null and the next
            // strategy runs.
            var ownerVote = TryOwnerViewIdVote(doc, changedElementIds);
            if (ownerVote != null)
                return ownerVote;

            // Reached when no changed element is owned by a view. Here a view that was itself
            // among the changed elements is used.
            var changedView = TryChangedView(doc, changedElementIds);
            if (changedView != null)
                return changedView;

            // 3D is preferred when any changed element is in ThreeDModelCategories, or when the
            // changed elements span two or more levels.
            if (PrefersThreeDView(doc, changedElementIds))
            {
                // The box is null when no changed element still exists with a bounding box. In
                // that case the code falls through to the level plan instead of returning a 3D
                // view.
                var sectionBox = ComputeUnionBoundingBox(doc, changedElementIds, false);
                if (sectionBox != null)
                {
                    return new ViewCaptureResolution
                    {
                        Strategy = ViewCaptureStrategy.TempIsometric3D,
                        RequiresTempViewCleanup = true,
                        SectionBox = sectionBox,
                        ViewName = "SoldaNex Capture (3D)"
                    };
                }
            }

            // Reached when 3D is not preferred, or when 3D was preferred but no box could be
            // built.
            var levelPlan = TryLevelPlan(doc, changedElementIds);
            if (levelPlan != null)
                return levelPlan;

            // If the level plan search found nothing, a 3D capture is still returned here whenever
            // a box exists, even though 3D was not preferred.
            var sectionBoxFallback = ComputeUnionBoundingBox(doc, changedElementIds, false);
            if (sectionBoxFallback != null)
            {
                return new ViewCaptureResolution
                {
                    Strategy = ViewCaptureStrategy.TempIsometric3D,
                    RequiresTempViewCleanup = true,
                    SectionBox = sectionBoxFallback,
                    ViewName = "SoldaNex Capture (3D)"
                };
            }

            // The last resort before Skip is the caller's active view, as long as it resolves to a
            // non-template View.
            if (activeViewId != null && activeViewId != ElementId.InvalidElementId)
            {
                var activeView = doc.GetElement(activeViewId) as View;
                if (activeView != null && !activeView.IsTemplate)
                {
                    return new ViewCaptureResolution
                    {
                        Strategy = ViewCaptureStrategy.ActiveView,
                        ViewId = activeViewId,
                        ViewName = activeView.Name ?? "Active View"
                    };
                }
            }

            return fallback;
        }

        public static View3D CreateTemporaryIsometricView(Document doc, BoundingBoxXYZ sectionBox, out string viewName)
        {
            viewName = null;

            // Uses the first 3D ViewFamilyType in collector order. If the document has none, no
            // view is created and viewName stays null.
            var vft = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.ThreeDimensional);

            if (vft == null)
                return null;

            // Revit requires view names to be unique in a document, so 8 hex characters from a new
            // GUID are appended. This real name differs from the fixed ViewName in the resolution
            // and is returned through the out parameter.
            viewName = "SoldaNex Capture " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var view = View3D.CreateIsometric(doc, vft.Id);
            if (view == null)
                return null;

            view.Name = viewName;

            if (sectionBox != null)
            {
                // The section box clips the model to the changed region, and the crop box below
                // frames the camera around that same region.
                view.IsSectionBoxActive = true;
                view.SetSectionBox(sectionBox);
                SetCropBoxToModelBounds(view, sectionBox);
            }

            // Level datums are hidden in the capture, and failures are ignored. This runs whether
            // or not a section box was given.
            HideCategoryInView(view, doc, BuiltInCategory.OST_Levels);

            return view;
        }

        private static void SetCropBoxToModelBounds(View3D view, BoundingBoxXYZ modelBox)
        {
            if (view == null || modelBox?.Min == null || modelBox.Max == null)
                return;

            try
            {
                // The crop is applied but its frame is not drawn, so the border does not appear in
                // the exported image.
                view.CropBoxActive = true;
                view.CropBoxVisible = false;

                var existing = view.CropBox;
                if (existing?.Transform == null)
                    return;

                // CropBox coordinates are expressed in the view's own frame given by its
                // Transform. The inverse transform maps model-space points into that frame.
                var inv = existing.Transform.Inverse;
                var modelMin = modelBox.Min;
                var modelMax = modelBox.Max;
                // All eight corners are transformed because an isometric view is rotated relative
                // to the model axes. Transforming just Min and Max would miss extremes. For a cube
                // from (0,0,0) to (10,10,10), a corner such as (10,0,0) can land further out on
                // the view's X axis than either diagonal corner.
                var corners = new[]
                {
                    new XYZ(modelMin.X, modelMin.Y, modelMin.Z),
                    new XYZ(modelMax.X, modelMin.Y, modelMin.Z),
                    new XYZ(modelMin.X, modelMax.Y, modelMin.Z),
                    new XYZ(modelMax.X, modelMax.Y, modelMin.Z),
                    new XYZ(modelMin.X, modelMin.Y, modelMax.Z),
                    new XYZ(modelMax.X, modelMin.Y, modelMax.Z),
                    new XYZ(modelMin.X, modelMax.Y, modelMax.Z),
                    new XYZ(modelMax.X, modelMax.Y, modelMax.Z)
                };

                // The bounds start at opposite extremes so that the first transformed corner sets
                // all six values.
                double xmin = double.MaxValue, ymin = double.MaxValue, zmin = double.MaxValue;
                double xmax = double.MinValue, ymax = double.MinValue, zmax = double.MinValue;

                foreach (var corner in corners)
                {
                    var local = inv.OfPoint(corner);
                    if (local.X < xmin) xmin = local.X;
                    if (local.Y < ymin) ymin = local.Y;
                    if (local.Z < zmin) zmin = local.Z;
                    if (local.X > xmax) xmax = local.X;
                    if (local.Y > ymax) ymax = local.Y;
                    if (local.Z > zmax) zmax = local.Z;
                }

                // The box keeps the view's original Transform, and only its extents are replaced
                // before it is written back to the view.
                existing.Min = new XYZ(xmin, ymin, zmin);
                existing.Max = new XYZ(xmax, ymax, zmax);
                view.CropBox = existing;
            }
            catch (Exception)
            {
            }
        }

        private static void HideCategoryInView(View view, Document doc, BuiltInCategory builtInCategory)
        {
            if (view == null || doc == null)
                return;

            Category category = null;
            try
            {
                // Category.GetCategory can throw or return null for a category the document lacks.
                // Either way, the method leaves the view unchanged.
                category = Category.GetCategory(doc, builtInCategory);
            }
            catch
            {
                return;
            }

            if (category == null)
                return;

            try
            {
                // Some categories cannot be hidden in a given view, so the check comes before the
                // call to hide.
                if (view.CanCategoryBeHidden(category.Id))
                    view.SetCategoryHidden(category.Id, true);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Merges the model-space bounding boxes of all the given elements that still exist, then
        /// pads the result by 10% and enforces a minimum half-size per axis. Returns null when no
        /// element yields a box. Resolve calls this with includeDeleted false.
        /// </summary>
        public static BoundingBoxXYZ ComputeUnionBoundingBox(Document doc, IReadOnlyCollection<ElementId> elementIds, bool includeDeleted)
        {
            if (doc == null || elementIds == null)
                return null;

            BoundingBoxXYZ union = null;

            foreach (var elementId in elementIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                }

                if (element == null && !includeDeleted)
                    continue;

                BoundingBoxXYZ box = null;
                if (element != null)
                {
                    try
                    {
                        // Passing null asks for the model-space box rather than a box for a
                        // particular view. Elements without geometry return null and are skipped.
                        box = element.get_BoundingBox(null);
                    }
                    catch
                    {
                    }
                }

                if (box == null)
                    continue;

                // The first box is cloned, so the padding and resizing below work on a box built
                // here. Every later box widens it per axis.
                union = union == null ? CloneBox(box) : UnionBoxes(union, box);
            }

            if (union == null)
                return null;

            // Worked example: X from 0 to 10 gives center 5 and half-width 5 × 1.1 = 5.5, so X
            // becomes -0.5 to 10.5 before the minimum size is applied.
            ExpandBoundingBox(union, 0.1);
            EnforceMinimumBoxSize(union, doc);
            return union;
        }

        private static ViewCaptureResolution TryOwnerViewIdVote(Document doc, IReadOnlyCollection<ElementId> changedIds)
        {
            var votes = new Dictionary<ElementId, int>(new ElementIdComparer());

            foreach (var elementId in changedIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                    continue;
                }

                if (element == null)
                    continue;

                // Model elements report InvalidElementId here and are skipped. Only elements drawn
                // in one specific view vote.
                var ownerViewId = element.OwnerViewId;
                if (ownerViewId == null || ownerViewId == ElementId.InvalidElementId)
                    continue;

                if (!votes.ContainsKey(ownerViewId))
                    votes[ownerViewId] = 0;
                votes[ownerViewId]++;
            }

            if (votes.Count == 0)
                return null;

            // OrderByDescending is stable, so a tie goes to whichever view id comes first in the
            // dictionary's enumeration.
            var best = votes.OrderByDescending(kv => kv.Value).First();
            var view = doc.GetElement(best.Key) as View;
            // If the winning id is not a usable view, there is no retry with the runner-up. Null
            // is returned and Resolve moves on.
            if (view == null || view.IsTemplate)
                return null;

            return new ViewCaptureResolution
            {
                Strategy = ViewCaptureStrategy.OwnerViewId,
                ViewId = best.Key,
                ViewName = view.Name ?? "Owner View"
            };
        }

        private static ViewCaptureResolution TryChangedView(Document doc, IReadOnlyCollection<ElementId> changedIds)
        {
            View changedView = null;
            foreach (var elementId in changedIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                    continue;
                }

                // A null or missing element also fails this cast and is skipped.
                var view = element as View;
                if (view == null || view.IsTemplate)
                    continue;

                // The variable is overwritten on each match, so the last non-template view in the
                // collection wins.
                changedView = view;
            }

            if (changedView == null)
                return null;

            return new ViewCaptureResolution
            {
                Strategy = ViewCaptureStrategy.ChangedView,
                ViewId = changedView.Id,
                ViewName = changedView.Name ?? "Changed View"
            };
        }

        private static ViewCaptureResolution TryLevelPlan(Document doc, IReadOnlyCollection<ElementId> changedIds)
        {
            var levelVotes = new Dictionary<ElementId, int>(new ElementIdComparer());

            foreach (var elementId in changedIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                    continue;
                }

                if (element == null)
                    continue;

                // Elements without a level, either directly or through a wall base constraint, do
                // not vote.
                var levelId = GetElementLevelId(element);
                if (levelId == null || levelId == ElementId.InvalidElementId)
                    continue;

                if (!levelVotes.ContainsKey(levelId))
                    levelVotes[levelId] = 0;
                levelVotes[levelId]++;
            }

            if (levelVotes.Count == 0)
                return null;

            // Ties are resolved the same way as the owner-view vote, with the first key in
            // dictionary enumeration order winning.
            var dominantLevel = levelVotes.OrderByDescending(kv => kv.Value).First().Key;

            // Takes the first non-template ViewPlan in collector order whose generating level
            // matches. This can be any kind of plan view tied to that level.
            var viewPlan = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .FirstOrDefault(vp => !vp.IsTemplate && vp.GenLevel != null && vp.GenLevel.Id == dominantLevel);

            // When the dominant level has no plan view, Resolve falls back to the 3D bounding-box
            // capture.
            if (viewPlan == null)
                return null;

            return new ViewCaptureResolution
            {
                Strategy = ViewCaptureStrategy.LevelPlan,
                ViewId = viewPlan.Id,
                ViewName = viewPlan.Name ?? "Floor Plan"
            };
        }

        private static bool PrefersThreeDView(Document doc, IReadOnlyCollection<ElementId> changedIds)
        {
            var levelIds = new HashSet<ElementId>(new ElementIdComparer());
            bool hasThreeDModelCategory = false;

            foreach (var elementId in changedIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                    continue;
                }

                if (element == null)
                    continue;

                var catId = element.Category?.Id;
                // Once one matching category is found, the category check is skipped for the
                // remaining elements, but levels are still collected from all of them.
                if (catId != null && !hasThreeDModelCategory)
                {
                    foreach (var bic in ThreeDModelCategories)
                    {
                        try
                        {
                            // Building an ElementId from a BuiltInCategory gives that category's
                            // id, so it can be compared directly with the element's category id.
                            if (catId == new ElementId(bic))
                            {
                                hasThreeDModelCategory = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                var levelId = GetElementLevelId(element);
                if (levelId != null && levelId != ElementId.InvalidElementId)
                    levelIds.Add(levelId);
            }

            // Worked example: two changed elements outside ThreeDModelCategories, one on each of
            // two different levels, give two level ids and so still return true.
            return hasThreeDModelCategory || levelIds.Count >= 2;
        }

        private static ElementId GetElementLevelId(Element element)
        {
            try
            {
                // Element.LevelId is tried first. The wall base constraint parameter is the
                // fallback for elements whose LevelId is invalid. The method never returns null,
                // only a real id or InvalidElementId.
                if (element.LevelId != null && element.LevelId != ElementId.InvalidElementId)
                    return element.LevelId;
            }
            catch
            {
            }

            try
            {
                var p = element.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                if (p != null && p.HasValue)
                {
                    var id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId)
                        return id;
                }
            }
            catch
            {
            }

            return ElementId.InvalidElementId;
        }

        private static bool IsExclusivelyNonVisual(Document doc, IReadOnlyCollection<ElementId> changedIds)
        {
            bool anyChecked = false;

            foreach (var elementId in changedIds)
            {
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element element = null;
                try
                {
                    element = doc.GetElement(elementId);
                }
                catch
                {
                    continue;
                }

                // Missing elements and elements without a category are skipped. They count neither
                // as visual nor as non-visual.
                if (element?.Category == null)
                    continue;

                anyChecked = true;
                var catId = element.Category.Id;
                var isNonVisual = NonVisualCategories.Any(bic =>
                {
                    try
                    {
                        return catId == new ElementId(bic);
                    }
                    catch
                    {
                        return false;
                    }
                });

                // The first categorised element outside NonVisualCategories ends the scan with
                // false.
                if (!isNonVisual)
                    return false;
            }

            // If no element had a category, for example because all were deleted, this returns
            // false so that Resolve keeps looking for a view.
            return anyChecked;
        }

        /// <summary>
        /// Only Min and Max are carried over into the new box.
        /// </summary>
        private static BoundingBoxXYZ CloneBox(BoundingBoxXYZ box)
        {
            return new BoundingBoxXYZ
            {
                Min = box.Min,
                Max = box.Max
            };
        }

        /// <summary>
        /// Takes the per-axis minimum of the mins and maximum of the maxes. Both boxes are treated
        /// as model-space coordinates, and any Transform is ignored.
        /// </summary>
        private static BoundingBoxXYZ UnionBoxes(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            return new BoundingBoxXYZ
            {
                Min = new XYZ(
                    Math.Min(a.Min.X, b.Min.X),
                    Math.Min(a.Min.Y, b.Min.Y),
                    Math.Min(a.Min.Z, b.Min.Z)),
                Max = new XYZ(
                    Math.Max(a.Max.X, b.Max.X),
                    Math.Max(a.Max.Y, b.Max.Y),
                    Math.Max(a.Max.Z, b.Max.Z))
            };
        }

        /// <summary>
        /// Grows the box about its center. A paddingFraction of 0.1 makes each dimension 10%
        /// larger, adding 5% on each side.
        /// </summary>
        private static void ExpandBoundingBox(BoundingBoxXYZ box, double paddingFraction)
        {
            if (box?.Min == null || box.Max == null)
                return;

            var center = (box.Min + box.Max) * 0.5;
            var half = (box.Max - box.Min) * 0.5 * (1.0 + paddingFraction);
            box.Min = center - half;
            box.Max = center + half;
        }

        /// <summary>
        /// Raises each axis's half-extent to at least 2.5, or 3.28 when the document's display unit
        /// system is imperial, and keeps the center fixed. Worked example: a flat element with Z
        /// from 10 to 10.5 has center 10.25 and half 0.25. The half is raised to 2.5, so Z becomes
        /// 7.75 to 12.75.
        /// </summary>
        private static void EnforceMinimumBoxSize(BoundingBoxXYZ box, Document doc)
        {
            if (box?.Min == null || box.Max == null)
                return;

            double minHalfExtent = 2.5;
            try
            {
                if (doc.DisplayUnitSystem == DisplayUnit.IMPERIAL)
                    minHalfExtent = 3.28;
            }
            catch
            {
            }

            var center = (box.Min + box.Max) * 0.5;
            var half = (box.Max - box.Min) * 0.5;
            half = new XYZ(
                Math.Max(half.X, minHalfExtent),
                Math.Max(half.Y, minHalfExtent),
                Math.Max(half.Z, minHalfExtent));

            box.Min = center - half;
            box.Max = center + half;
        }
    }
}
