using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace SoldaNex
{
    /// <summary>
    /// Manual mode: the command opens no transaction itself; model changes are left to later code.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LaunchCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                Services.SessionManager.OpenDashboard();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Failures are shown to the user and returned as Failed so Revit does not report
                // success.
                TaskDialog.Show("SoldaNex Error", "Could not open the SoldaNex dashboard:\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
