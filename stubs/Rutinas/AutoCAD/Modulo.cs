// Stand-in: the routines module for AutoCAD (the package the launcher downloads and loads): an
// IExtensionApplication that says it started, a static and an instance command, and one that
// shows what the launcher that loaded it knows.
using Autodesk.AutoCAD.Runtime;
using BRIRENEX.Launcher;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(BRIRENEX.Rutinas.Modulo))]

namespace BRIRENEX.Rutinas
{
    public class Modulo : IExtensionApplication
    {
        private int _veces;

        public void Initialize() => Escribir("\nBRIRENEX Rutinas: Initialize.");

        public void Terminate() { }

        [CommandMethod("BRXHOLA")]
        public static void Hola() => Escribir("\nBRIRENEX Rutinas: hola.");

        [CommandMethod("BRXCUENTA")]
        public void Cuenta() => Escribir("\nBRIRENEX Rutinas: BRXCUENTA, vez " + ++_veces + ".");

        [CommandMethod("BRXACERCA")]
        public static void Acerca() => Escribir("\nVersion: " + Aplicacion.VersionCargada() + "\nNovedades: " + Aplicacion.Novedades()
            + "\nBuscar actualizaciones: " + Aplicacion.BuscarActualizaciones());

        private static void Escribir(string texto) => App.DocumentManager.MdiActiveDocument.Editor.WriteMessage(texto);
    }
}
