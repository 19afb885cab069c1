/*
 * Declares four named outcomes of a query, with Ok first and therefore equal to zero.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BRIRENEX.Launcher
{
    internal enum TipoConsulta
    {
        Ok,
        Denegada,
        SinConexion,
        SinPaquete
    }
}
