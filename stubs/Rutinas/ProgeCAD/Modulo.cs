// Stand-in: the routines module for progeCAD (the package the launcher NETLOADs): an
// IExtensionApplication that says it started, a command, and one that shows what the launcher
// knows.
using BRIRENEX.Launcher;
using Teigha.Runtime;
using App = IntelliCAD.ApplicationServices.Core.Application;

namespace BRIRENEX.Rutinas
{
    public class Modulo : IExtensionApplication
    {
        public void Initialize() => Escribir("\nBRIRENEX Rutinas: Initialize.");

        public void Terminate() { }

        [CommandMethod("BRXHOLA")]
        public static void Hola() => Escribir("\nBRIRENEX Rutinas: hola.");

        [CommandMethod("BRXACERCA")]
        public static void Acerca() => Escribir("\nVersion: " + Aplicacion.VersionCargada() + "\nNovedades: " + Aplicacion.Novedades()
            + "\nBuscar actualizaciones: " + Aplicacion.BuscarActualizaciones());

        private static void Escribir(string texto) => App.DocumentManager.MdiActiveDocument.Editor.WriteMessage(texto);
    }
}
