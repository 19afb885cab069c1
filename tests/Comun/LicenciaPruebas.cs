/*
 * Checks where Licencia.Cargar takes the licence from in the roaming folder. The installer's
 * licencia_instalador.json wins over license.json, and each source that is used is deleted. The
 * email is trimmed, and the key is trimmed and upper-cased. The result is kept in licencia.dat,
 * which does not hold the email in plain text.
 */
using System.IO;
using BRIRENEX.Launcher;
using Xunit;

namespace BRIRENEX.Pruebas
{
    /// <summary>De dónde sale la licencia guardada.</summary>
    public class LicenciaPruebas
    {
        private static string Ruta(string archivo) => Path.Combine(Rutas.CarpetaRoaming, archivo);

        public LicenciaPruebas()
        {
            Entorno.Preparar();
            Licencia.Borrar();
            Directory.CreateDirectory(Rutas.CarpetaRoaming);
        }

        [Fact]
        public void ElArchivoDelInstaladorGanaSeBorraYQuedaCifrado()
        {
            File.WriteAllText(Ruta("license.json"), "{\"Email\":\"viejo@estudio.es\",\"Key\":\"OLD\"}");
            Entorno.LicenciaInstalador(" ana@estudio.es ", " ab-12 ");
            var lic = Licencia.Cargar();
            Assert.Equal("ana@estudio.es", lic.Correo);
            Assert.Equal("AB-12", lic.Clave);
            Assert.False(File.Exists(Ruta("licencia_instalador.json")));
            Assert.DoesNotContain("ana@estudio.es", File.ReadAllText(Ruta("licencia.dat")));
            // The installer file is gone by now, so this second load reads the key back from
            // licencia.dat.
            Assert.Equal("AB-12", Licencia.Cargar().Clave);
            File.Delete(Ruta("license.json"));
        }

        [Fact]
        public void LaLicenciaAntiguaSeMigraYSeBorra()
        {
            File.WriteAllText(Ruta("license.json"), "{\"Email\":\"viejo@estudio.es\",\"Key\":\"old-1\"}");
            Assert.Equal("OLD-1", Licencia.Cargar().Clave);
            Assert.False(File.Exists(Ruta("license.json")));
            Assert.Equal("viejo@estudio.es", Licencia.Cargar().Correo);
        }

        [Fact]
        public void UnaEntradaEnBlancoSeIgnora()
        {
            Entorno.LicenciaInstalador("ana@estudio.es", " ");
            File.WriteAllText(Ruta("license.json"), "{\"Email\":\"\",\"Key\":\"OLD\"}");
            // A blank key or an empty email leaves nothing usable, so the load gives null; the
            // installer file is still deleted.
            Assert.Null(Licencia.Cargar());
            Assert.False(File.Exists(Ruta("licencia_instalador.json")));
            File.Delete(Ruta("license.json"));
        }
    }
}
