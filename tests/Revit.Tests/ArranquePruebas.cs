/*
 * Runs the launcher's startup the way Revit would, with a license the server denies, and checks
 * what reaches the loaded module. Arrancar prepares the denial state, runs OnStartup and returns
 * the "info" button from the single panel. Buttons are exercised by creating, through reflection
 * on the launcher assembly, the command and availability classes they name. Log counts from
 * Entorno.Veces are read before and after each action, so the tests check increments rather than
 * totals.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRIRENEX.Launcher;
using BRIRENEX.Launcher.Huecos;
using Xunit;

namespace BRIRENEX.Pruebas
{
    /// <summary>El arranque en Revit, con la licencia del instalador que el servidor deniega.</summary>
    public class ArranquePruebas
    {
        /// <summary>
        /// Module version that startup is expected to load and record as active.
        /// </summary>
        private const string Version = "1.0.0";

        public ArranquePruebas() => Entorno.Preparar();

        /// <summary>
        /// Field initializers run before the constructor body, so these objects exist before
        /// Entorno.Preparar runs.
        /// </summary>
        private readonly Aplicacion _aplicacion = new Aplicacion();
        private readonly UIControlledApplication _app = new UIControlledApplication("2027", LanguageType.Spanish);

        /// <summary>OnStartup como lo llama Revit, con la versión ya descargada detrás de la licencia.</summary>
        private PushButton Arrancar(int? diasDenegada)
        {
            // Null is the in-grace case and 30 the past-grace case, as the test names show.
            Entorno.AntesDeArrancar(diasDenegada);
            Assert.Equal(Result.Succeeded, _aplicacion.OnStartup(_app));
            // Single throws unless startup created exactly one panel.
            return _app.Paneles.Single().Botones.First(b => b.Datos.Name == "info");
        }

        /// <summary>
        /// GetType with true throws if the named class is missing, and the class needs a public
        /// parameterless constructor.
        /// </summary>
        private static object Crear(string clase) => typeof(Aplicacion).Assembly.GetType(clase, true).GetConstructor(Type.EmptyTypes).Invoke(null);

        private static Result Pulsar(PushButton boton)
        {
            string mensaje = "";
            // The command's result is returned so a blocked slot can be seen as Cancelled.
            return ((IExternalCommand)Crear(boton.Datos.ClassName)).Execute(new ExternalCommandData(), ref mensaje, new ElementSet());
        }

        /// <summary>
        /// Toggling ActiveUIDocument checks availability with and without an open document.
        /// </summary>
        private static bool Disponible(PushButton boton, bool documento)
            => ((IExternalCommandAvailability)Crear(boton.AvailabilityClassName)).IsCommandAvailable(
                new UIApplication { ActiveUIDocument = documento ? new UIDocument() : null }, new CategorySet());

        [Fact]
        public void DenegadaEnGraciaCargaElModuloYSusHuecosLlegan()
        {
            // Counts are read first so the test still holds when earlier runs in the process have
            // already logged the same lines.
            int inicializado = Entorno.Veces("[rutinas] modulo v1.0.0 inicializado"), comandos = Entorno.Veces("[rutinas] comando info");
            var boton = Arrancar(null);
            Assert.Equal(inicializado + 1, Entorno.Veces("[rutinas] modulo v1.0.0 inicializado"));
            Assert.Equal(Version, Aplicacion.ContextoActual.Version);
            Assert.Equal(Version, Actualizador.LeerEstado().Activa);
            // The denial is recorded while the version stays active, which is the grace case.
            Assert.NotNull(Actualizador.LeerEstado().DenegadaDesde);
            Pulsar(boton);
            Assert.Equal(comandos + 1, Entorno.Veces("[rutinas] comando info"));
            Assert.True(Disponible(boton, true));
            Assert.False(Disponible(boton, false));
            int cerrado = Entorno.Veces("[rutinas] modulo cerrado");
            Assert.Equal(Result.Succeeded, _aplicacion.OnShutdown(_app));
            Assert.Equal(cerrado + 1, Entorno.Veces("[rutinas] modulo cerrado"));
        }

        [Fact]
        public void PasadaLaGraciaLosHuecosNoLleganAlModulo()
        {
            var boton = Arrancar(30);
            // The shorter prefix counts every command line, not only "info".
            int comandos = Entorno.Veces("[rutinas] comando");
            // With Puente blocked, the slot cancels and logs nothing, and availability reports
            // false.
            Assert.True(Puente.Bloqueado);
            Assert.Equal(Result.Cancelled, Pulsar(boton));
            Assert.Equal(comandos, Entorno.Veces("[rutinas] comando"));
            Assert.False(Disponible(boton, true));
        }

        [Fact]
        public void PuenteRepartaLosHuecosEnOrdenYHastaDoscientos()
        {
            Arrancar(null);
            // The last three characters of a class name give its slot, so a class ending in "C005"
            // yields 5.
            int Numero(string clase) => int.Parse(clase.Substring(clase.Length - 3));
            int primero = Numero(Puente.ClaseComando("prueba-0"));
            Assert.Equal(primero + 1, Numero(Puente.ClaseComando("prueba-1")));
            // Ids that differ only in case map to the same slot.
            Assert.Equal(primero, Numero(Puente.ClaseComando("PRUEBA-0")));
            Assert.Equal(typeof(DisponibleConDocumento).FullName, Puente.ClaseDisponibilidad(" "));
            // Slots below primero were taken at startup and primero and primero+1 just above, so
            // this fills the rest and the next call must throw.
            for (int i = primero + 2; i < Puente.HuecosComando; i++) Puente.ClaseComando("prueba-" + i);
            Assert.Throws<InvalidOperationException>(() => Puente.ClaseComando("una-de-mas"));
            // Fresh GUIDs never repeat, so each call takes a new availability slot until none are
            // left.
            while (true)
            {
                try { Puente.ClaseDisponibilidad(Guid.NewGuid().ToString()); }
                catch (InvalidOperationException) { break; }
            }

            // Every generated class must report the number in its own name.
            var numero = typeof(HuecoComando).GetProperty("Numero", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < Puente.HuecosComando; i++)
                Assert.Equal(i, numero.GetValue(Crear("BRIRENEX.Launcher.Huecos.C" + i.ToString("D3"))));
            var numeroD = typeof(HuecoDisponibilidad).GetProperty("Numero", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < Puente.HuecosDisponibilidad; i++)
                Assert.Equal(i, numeroD.GetValue(Crear("BRIRENEX.Launcher.Huecos.D" + i.ToString("D2"))));
        }

        [Fact]
        public async System.Threading.Tasks.Task BuscarActualizacionesSinLicenciaYDenegada()
        {
            // Both the in-memory and the stored license are cleared.
            Aplicacion.LicenciaActual = null;
            Licencia.Borrar();
            Assert.Equal(Textos.T("licSinLicencia"), await Aplicacion.BuscarActualizaciones());
            Aplicacion.LicenciaActual = new LicenciaGuardada { Correo = "ana@estudio.es", Clave = "AB-12" };
            Assert.Equal(Textos.T("licDenegada", "la licencia de ana@estudio.es no es valida para el canal " + Rutas.Canal), await Aplicacion.BuscarActualizaciones());
        }
    }
}
