// Stands in for Revit's API (RevitAPI.dll): the namespaces the add-in imports.
namespace Autodesk.Revit.DB
{
   public enum ViewDetailLevel { Fine }
}

namespace Autodesk.Revit.DB.Structure
{
   public enum StructuralType { NonStructural, Beam, Column }
}
