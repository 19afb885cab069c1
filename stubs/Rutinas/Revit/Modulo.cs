// Stand-in: the routines module for Revit (the package the launcher downloads and loads). A panel
// with an "info" and an "acerca" button, through the launcher's slot classes, available with a
// document open.
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRIRENEX.Contrato;

[assembly: ModuloBrirenex(typeof(BRIRENEX.Rutinas.Modulo))]

namespace BRIRENEX.Rutinas
{
    public class Modulo : IBrirenexModule
    {
        private IBrirenexContexto _ctx;

        public void Inicializar(UIControlledApplication aplicacion, IBrirenexContexto contexto)
        {
            _ctx = contexto;
            var panel = aplicacion.CreateRibbonPanel("BRIRENEX v" + contexto.Version);
            Boton(panel, "info", "Info");
            Boton(panel, "acerca", "Acerca de");
            contexto.Registrar("modulo v" + contexto.Version + " inicializado (contrato " + contexto.VersionContrato + ")");
        }

        private void Boton(RibbonPanel panel, string id, string texto)
        {
            var boton = (PushButton)panel.AddItem(new PushButtonData(id, texto, _ctx.RutaEnsambladoComandos, _ctx.ClaseComando(id)));
            boton.AvailabilityClassName = _ctx.ClaseDisponibilidad("conDocumento");
        }

        public void Cerrar(UIControlledApplication aplicacion) => _ctx.Registrar("modulo cerrado");

        public Result Ejecutar(string idComando, ExternalCommandData datos, ref string mensaje, ElementSet elementos)
        {
            _ctx.Registrar("comando " + idComando);
            switch (idComando)
            {
                case "info":
                    MessageBox.Show("Version: " + _ctx.Version + "\nVersionServidor: " + _ctx.Obtener("VersionServidor")
                        + "\nEstadoLicencia: " + _ctx.Obtener("EstadoLicencia"), "BRIRENEX");
                    return Result.Succeeded;
                case "acerca":
                    _ctx.MostrarAcercaDe();
                    return Result.Succeeded;
            }
            mensaje = "comando desconocido: " + idComando;
            return Result.Failed;
        }

        public bool EstaDisponible(string idDisponibilidad, UIApplication aplicacion, CategorySet categorias)
            => aplicacion.ActiveUIDocument != null;
    }
}
