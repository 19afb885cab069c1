// Stand-in: the AutoCAD host for a run. `mono AutoCAD.exe <launcher dll>` initialises the class of
// the launcher's [assembly: ExtensionApplication] with a drawing open, raises Idle, then runs the
// commands typed at the `Command:` prompt until the end of the input, and calls Terminate.
using System;
using System.Reflection;
using Anfitrion;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD
{
    internal static class Programa
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("uso: mono AutoCAD.exe <BRIRENEX.Launcher.dll>"); return 2; }
            var lanzador = Assembly.LoadFrom(args[0]);
            var tipo = lanzador.GetCustomAttribute<ExtensionApplicationAttribute>().Type;
            var aplicacion = (IExtensionApplication)Activator.CreateInstance(tipo);
            App.DocumentManager.MdiActiveDocument = new Document();
            Console.Write("AutoCAD 2025 (" + App.Version + "): Drawing1.dwg");
            aplicacion.Initialize();
            App.Libre();
            Consola.Bucle(App.Libre);
            aplicacion.Terminate();
            return 0;
        }
    }
}
