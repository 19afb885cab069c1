using BRIRENEX.Launcher;
using Xunit;

namespace BRIRENEX.Pruebas
{
    /// <summary>El arranque en el progeCAD stand-in, con la licencia del instalador que el servidor deniega.</summary>
    public class ArranquePruebas
    {
        public ArranquePruebas() => Entorno.Preparar();

        private static string Arrancar(int? diasDenegada, string ordenes)
        {
            Entorno.AntesDeArrancar(diasDenegada);
            return Entorno.Ejecutar("ProgeCAD.exe", ordenes);
        }

        /// <summary>El primer Idle llega sin dibujo: si arrancara ahí, el NETLOAD fallaría sin dibujo abierto.</summary>
        [Fact]
        public void ConDibujoHaceElNetloadDeLaVersionYSusComandosQuedanRegistrados()
        {
            var salida = Arrancar(null, "BRXHOLA\n");
            Assert.Contains("BRIRENEX Rutinas: Initialize.", salida);
            Assert.Contains("BRIRENEX Rutinas: hola.", salida);
            Assert.Equal("1.0.0", Actualizador.LeerEstado().Activa);
            Assert.Equal(1, Entorno.Veces("NETLOAD de " + Actualizador.CarpetaVersion("1.0.0")));
        }

        [Fact]
        public void PasadaLaGraciaNoSeMandaNadaAEjecutar()
        {
            var salida = Arrancar(30, "BRXHOLA\n");
            Assert.DoesNotContain("BRIRENEX Rutinas", salida);
            Assert.Contains("Unknown command \"BRXHOLA\"", salida);
        }
    }
}
