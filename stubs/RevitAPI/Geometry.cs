// STAND-IN for Revit's RevitAPI assembly (Autodesk.Revit.DB): points, boxes and rigid transforms.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>A rigid transform: an origin and three orthonormal basis vectors.</summary>
    public class Transform
    {
        public static Transform Identity => new Transform(XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1));
        public Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;

        /// <summary>
        /// Transposing the basis inverts only orthonormal bases; Revit's Inverse also handles
        /// scaled transforms.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var origin = new XYZ(-Origin.DotProduct(BasisX), -Origin.DotProduct(BasisY), -Origin.DotProduct(BasisZ));
                return new Transform(origin, bx, by, bz);
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }
}
