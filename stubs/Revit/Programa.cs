// Stand-in: the Revit host for a run. `mono Revit.exe <launcher dll>` starts the launcher as Revit
// does (OnStartup, ApplicationInitialized, the ribbon buttons with their availability classes,
// OnShutdown), in a Windows Forms window with a document open.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Autodesk.Revit
{
    internal static class Programa
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("uso: mono Revit.exe <BRIRENEX.Launcher.dll>"); return 2; }
            var lanzador = Assembly.LoadFrom(args[0]);
            // Takes the first concrete IExternalApplication in the assembly, while Revit
            // instantiates the class named in the .addin manifest.
            var tipo = lanzador.GetTypes().First(t => t.IsClass && !t.IsAbstract && typeof(IExternalApplication).IsAssignableFrom(t));
            var aplicacion = (IExternalApplication)Activator.CreateInstance(tipo);
            var idioma = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? LanguageType.Spanish : LanguageType.English_USA;
            var app = new UIControlledApplication("2027", idioma);
            Console.WriteLine("Revit 2027: OnStartup de " + tipo.FullName + " -> " + aplicacion.OnStartup(app));

            var ui = new UIApplication { ActiveUIDocument = new UIDocument() };
            var ventana = new Form { Text = "Revit 2027", Width = 640, Height = 360 };
            var documento = new CheckBox { Text = "Proyecto1.rvt abierto", Checked = true, Dock = DockStyle.Top };
            documento.CheckedChanged += (_, _) => ui.ActiveUIDocument = documento.Checked ? new UIDocument() : null;
            var cinta = new FlowLayoutPanel { Dock = DockStyle.Fill };
            var disponibles = new List<(Button, IExternalCommandAvailability)>();
            foreach (var panel in app.Paneles)
            {
                cinta.Controls.Add(new Label { Text = panel.Name + ":", AutoSize = true });
                foreach (var b in panel.Botones)
                {
                    var boton = new Button { Text = b.Datos.Text, Name = b.Datos.Name, AutoSize = true };
                    boton.Click += (_, _) => Ejecutar(b.Datos);
                    cinta.Controls.Add(boton);
                    if (!string.IsNullOrEmpty(b.AvailabilityClassName))
                        disponibles.Add((boton, (IExternalCommandAvailability)Crear(b.Datos.AssemblyName, b.AvailabilityClassName)));
                }
            }
            ventana.Controls.Add(cinta);
            ventana.Controls.Add(documento);
            Application.Idle += (_, _) =>
            {
                foreach (var (boton, disponibilidad) in disponibles)
                    boton.Enabled = disponibilidad.IsCommandAvailable(ui, new CategorySet());
            };
            ventana.Shown += (_, _) => app.ControlledApplication.Inicializado();
            ventana.FormClosed += (_, _) => Console.WriteLine("Revit 2027: OnShutdown -> " + aplicacion.OnShutdown(app));
            Application.Run(ventana);
            return 0;
        }

        private static object Crear(string ensamblado, string clase) => Assembly.LoadFrom(ensamblado).GetType(clase, true).GetConstructor(Type.EmptyTypes).Invoke(null);

        private static void Ejecutar(PushButtonData datos)
        {
            string mensaje = "";
            var comando = (IExternalCommand)Crear(datos.AssemblyName, datos.ClassName);
            // An empty ExternalCommandData, whereas Revit fills it with the running application
            // and the active view.
            var resultado = comando.Execute(new ExternalCommandData(), ref mensaje, new ElementSet());
            Console.WriteLine("Revit 2027: " + datos.ClassName + " -> " + resultado);
            if (resultado == Result.Failed) MessageBox.Show(mensaje, "Revit");
        }
    }
}
