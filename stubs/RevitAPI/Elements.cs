// STAND-IN for Revit's RevitAPI assembly (Autodesk.Revit.DB): Revit, a CAD host, cannot be had here.
// Only the members SoldaNex calls, plus what the stand-in host needs to open a model file, over an
// in-memory document. Element changes go through the document's open transaction (see Document.cs).
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public long Value { get; }
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000100, OST_Floors, OST_Roofs, OST_Ceilings, OST_Doors, OST_Windows, OST_GenericModel,
        OST_StairsRuns, OST_Stairs, OST_Topography, OST_Site, OST_StructuralFraming, OST_StructuralColumns,
        OST_Components, OST_Furniture, OST_PlumbingFixtures, OST_Grids, OST_Levels, OST_Schedules, OST_ViewSheet,
        OST_Viewports, OST_SiteRoad, OST_MEPDefaultConnection, OST_MepModelProfileGraphics,
        OST_ElectricalCircuitProfiles, OST_Views, OST_Sheets, OST_RvtLinks
    }

    public enum BuiltInParameter { INVALID = -1, WALL_BASE_CONSTRAINT = -1001107 }

    public class Category
    {
        public Category(ElementId id, string name) { Id = id; Name = name; }
        public ElementId Id { get; }
        public string Name { get; }
        public static Category GetCategory(Document doc, BuiltInCategory category) => doc.FindCategory(new ElementId(category));
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
    }

    public class Parameter
    {
        private readonly object value;
        internal Element Owner;
        public Parameter(string name, StorageType storageType, object value, bool isReadOnly = false,
            BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Definition = new Definition(name);
            StorageType = storageType;
            this.value = value;
            IsReadOnly = isReadOnly;
            BuiltIn = builtIn;
        }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public BuiltInParameter BuiltIn { get; }
        public bool HasValue => value != null;
        public double AsDouble() => value is double d ? d : 0.0;
        public int AsInteger() => value is int i ? i : 0;
        public string AsString() => value as string;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>Display text as Revit shows it: numbers in invariant form, element ids as the element's name.</summary>
        public string AsValueString()
        {
            switch (StorageType)
            {
                // A plain invariant number to three places; Revit formats doubles in the project's
                // display units.
                case StorageType.Double: return AsDouble().ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.String: return AsString();
                case StorageType.ElementId: return Owner?.Document?.GetElement(AsElementId())?.Name;
                default: return null;
            }
        }
    }

    public class ParameterSet : IEnumerable
    {
        internal readonly List<Parameter> Items = new List<Parameter>();
        public int Size => Items.Count;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Element
    {
        private string name = "";
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ BoundingBox { get; set; }
        public ParameterSet Parameters { get; } = new ParameterSet();
        public bool IsValidObject { get; internal set; } = true;

        public virtual string Name
        {
            get => name;
            set { string old = name; Change(() => name = old); name = value; }
        }

        public ElementId GetTypeId() => TypeId;
        /// <summary>
        /// The view argument is ignored here; Revit gives the box as seen in that view, or null
        /// when the element is not visible there.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public Parameter get_Parameter(BuiltInParameter parameter) => Parameters.Items.FirstOrDefault(p => p.BuiltIn == parameter);

        public void AddParameter(Parameter parameter)
        {
            parameter.Owner = this;
            Parameters.Items.Add(parameter);
        }

        /// <summary>Records a change with the document's open transaction (throws when none is open, as in Revit).</summary>
        protected void Change(Action undo) => Document?.RecordModified(this, undo);
    }

    public class ElementType : Element { }
    public class Wall : Element { }
    public class Level : Element { }
    public class Phase : Element { }
    public class ProjectInfo : Element { }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, Section, ThreeD, DrawingSheet, Schedule, Legend }
    public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, Elevation, Section, ThreeDimensional, Sheet, Schedule }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class View : Element
    {
        private readonly HashSet<long> hiddenCategories = new HashSet<long>();
        private bool cropBoxActive, cropBoxVisible = true;
        private BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
        public ViewType ViewType { get; set; }
        public bool IsTemplate { get; set; }
        public bool CanBePrinted { get; set; } = true;

        public bool CropBoxActive { get => cropBoxActive; set { bool old = cropBoxActive; Change(() => cropBoxActive = old); cropBoxActive = value; } }
        public bool CropBoxVisible { get => cropBoxVisible; set { bool old = cropBoxVisible; Change(() => cropBoxVisible = old); cropBoxVisible = value; } }
        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ { Min = cropBox.Min, Max = cropBox.Max, Transform = cropBox.Transform };
            set { var old = cropBox; Change(() => cropBox = old); cropBox = value; }
        }

        /// <summary>
        /// Always true here; Revit returns false for categories that the view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            bool was = hiddenCategories.Contains(categoryId.Value);
            Change(() => { if (was) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value); });
            if (hide) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value);
        }
    }

    public class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }
        public Level GenLevel => Document?.GetElement(LevelId) as Level;
    }

    public class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = "";
    }

    public class View3D : View
    {
        private bool sectionBoxActive;
        private BoundingBoxXYZ sectionBox;
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; set; }
        public bool IsSectionBoxActive { get => sectionBoxActive; set { bool old = sectionBoxActive; Change(() => sectionBoxActive = old); sectionBoxActive = value; } }
        public void SetSectionBox(BoundingBoxXYZ box) { var old = sectionBox; Change(() => sectionBox = old); sectionBox = box; }

        /// <summary>Adds a new isometric 3D view of the given 3D view family type (inside a transaction).</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = new View3D { TypeId = viewFamilyTypeId, Category = document.FindCategory(new ElementId(BuiltInCategory.OST_Views)) };
            document.AddNew(view, "3D View " + viewFamilyTypeId);
            return view;
        }
    }

    public enum LinkedFileStatus { Invalid, Loaded, Unloaded, NotFound }

    public class RevitLinkType : ElementType
    {
        public bool IsLoaded { get; set; }
        /// <summary>
        /// Only Loaded or Unloaded here; Revit can also report NotFound and other states.
        /// </summary>
        public LinkedFileStatus GetLinkedFileStatus() => IsLoaded ? LinkedFileStatus.Loaded : LinkedFileStatus.Unloaded;
    }

    /// <summary>The element collector: a snapshot of the document's elements, narrowed by each filter.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;
        /// <summary>
        /// This lists every element even when no filter is applied; Revit throws when an unfiltered
        /// collector is iterated.
        /// </summary>
        public FilteredElementCollector(Document document) { elements = document.AllElements(); }
        public FilteredElementCollector OfClass(Type type) { elements = elements.Where(type.IsInstanceOfType).ToList(); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { elements = elements.Where(e => !(e is ElementType)).ToList(); return this; }
        public int GetElementCount() => elements.Count();
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
