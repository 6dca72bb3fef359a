// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Geometry): only what this project calls.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
    }
}
