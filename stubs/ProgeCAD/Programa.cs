// Stand-in: the progeCAD host for a run. `mono ProgeCAD.exe <launcher dll>` initialises the
// launcher's IExtensionApplication class, raises Idle with no drawing, opens one and raises Idle
// again, runs what SendStringToExecute queued (NETLOAD loads a DLL, registers its [CommandMethod]s
// and calls its Initialize), then the `Command:` prompt until the end of the input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Anfitrion;
using IntelliCAD.ApplicationServices;
using Teigha.Runtime;
using App = IntelliCAD.ApplicationServices.Core.Application;

namespace IntelliCAD
{
    internal static class Programa
    {
        private static readonly Regex Netload = new Regex("\\(command \"NETLOAD\" \"([^\"]+)\"\\)", RegexOptions.IgnoreCase);

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("uso: mono ProgeCAD.exe <BRIRENEX.Launcher.dll>"); return 2; }
            var aplicacion = Arrancar(Assembly.LoadFrom(args[0]));
            Console.Write("progeCAD 2027");
            App.Libre();
            App.DocumentManager.MdiActiveDocument = new Document();
            Console.Write("\nDrawing1.dwg");
            Libre();
            Consola.Bucle(Libre);
            aplicacion?.Terminate();
            return 0;
        }

        /// <summary>Idle, y después lo que haya mandado ejecutar el dibujo.</summary>
        private static void Libre()
        {
            App.Libre();
            var doc = App.DocumentManager.MdiActiveDocument;
            while (doc.Pendientes.Count > 0)
            {
                var orden = doc.Pendientes.Dequeue();
                var netload = Netload.Match(orden);
                if (netload.Success) Cargar(netload.Groups[1].Value);
                else Consola.Ejecutar(orden);
            }
        }

        /// <summary>NETLOAD: carga la DLL, registra sus [CommandMethod] y llama a su Initialize.</summary>
        private static void Cargar(string dll)
        {
            try
            {
                var ensamblado = Assembly.LoadFrom(dll);
                var instancias = new Dictionary<Type, object>();
                foreach (var metodo in ensamblado.GetTypes().SelectMany(t => t.GetMethods()))
                {
                    var atributo = metodo.GetCustomAttribute<CommandMethodAttribute>();
                    if (atributo == null) continue;
                    Consola.Registrar(atributo.GlobalName, () =>
                    {
                        object destino = null;
                        if (!metodo.IsStatic && !instancias.TryGetValue(metodo.DeclaringType, out destino))
                            instancias[metodo.DeclaringType] = destino = Activator.CreateInstance(metodo.DeclaringType);
                        metodo.Invoke(destino, null);
                    });
                }
                Arrancar(ensamblado);
            }
            catch (System.Exception ex) { Console.Write("\nNETLOAD: " + dll + ": " + ex.Message); }
        }

        private static IExtensionApplication Arrancar(Assembly ensamblado)
        {
            var tipo = ensamblado.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(t));
            if (tipo == null) return null;
            var aplicacion = (IExtensionApplication)Activator.CreateInstance(tipo);
            aplicacion.Initialize();
            return aplicacion;
        }
    }
}
