/*
 * Starts the AutoCAD host through Entorno with the installer's licence, which the server always
 * refuses, and types commands into it. Within the grace period the module is loaded and its
 * commands run. Past it, nothing is registered. The last test compares BuscarActualizaciones
 * messages for a missing licence and a refused one.
 */
using BRIRENEX.Launcher;
using Xunit;

namespace BRIRENEX.Pruebas
{
    /// <summary>El arranque en el AutoCAD stand-in, con la licencia del instalador que el servidor deniega.</summary>
    public class ArranquePruebas
    {
        public ArranquePruebas() => Entorno.Preparar();

        private static string Arrancar(int? diasDenegada, string ordenes)
        {
            Entorno.AntesDeArrancar(diasDenegada);
            return Entorno.Ejecutar("AutoCAD.exe", ordenes);
        }

        [Fact]
        public void DenegadaEnGraciaRegistraLosComandosDelModuloYLosEjecuta()
        {
            var salida = Arrancar(null, "BRXHOLA\nBRXCUENTA\nBRXCUENTA\n");
            Assert.Contains("BRIRENEX Rutinas: Initialize.", salida);
            Assert.Contains("BRIRENEX Rutinas: hola.", salida);
            // Two BRXCUENTA calls print vez 2, so the module instance keeps its count between
            // commands.
            Assert.Contains("BRIRENEX Rutinas: BRXCUENTA, vez 2.", salida);
            Assert.Equal("1.0.0", Actualizador.LeerEstado().Activa);
        }

        [Fact]
        public void PasadaLaGraciaNoRegistraNiCargaNada()
        {
            // Denied 30 days earlier, beyond the 7-day grace the server sends, so the host only
            // answers with its unknown-command message.
            var salida = Arrancar(30, "BRXHOLA\n");
            Assert.DoesNotContain("BRIRENEX Rutinas", salida);
            Assert.Contains("Unknown command \"BRXHOLA\"", salida);
        }

        [Fact]
        public void BuscarActualizacionesSinLicenciaYDenegada()
        {
            Licencia.Borrar();
            Assert.Equal(Textos.T("acercaSinLicencia"), Aplicacion.BuscarActualizaciones());
            Licencia.Guardar(new LicenciaGuardada { Correo = "ana@estudio.es", Clave = "AB-12" });
            Assert.Equal(Textos.T("acercaDenegada", "la licencia de ana@estudio.es no es valida para el canal " + Rutas.Canal), Aplicacion.BuscarActualizaciones());
        }
    }
}
