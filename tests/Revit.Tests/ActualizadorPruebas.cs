/*
 * Exercises the updater against Entorno's server. Entorno.Publicar packages a fake module folder
 * whose two .dll files are plain text and returns its manifest, which Actualizador then downloads,
 * checks and lists. Tampered manifests and ZIPs must be refused and leave no version behind.
 * Verificar deletes an altered installed version. Consultar maps server answers to TipoConsulta.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BRIRENEX.Launcher;
using Xunit;

namespace BRIRENEX.Pruebas
{
    /// <summary>El actualizador, detrás de la licencia: descarga, verificación, consulta y limpieza.</summary>
    public class ActualizadorPruebas
    {
        private readonly string _carpeta;

        public ActualizadorPruebas()
        {
            Entorno.Preparar();
            _carpeta = Path.Combine(Entorno.Casa, "modulo-falso");
            Directory.CreateDirectory(Path.Combine(_carpeta, "lib"));
            // Plain text, not assemblies, so only hashes, sizes and layout are tested, never
            // loading.
            File.WriteAllText(Path.Combine(_carpeta, "Falso.dll"), "no es un ensamblado");
            File.WriteAllText(Path.Combine(_carpeta, "lib", "Datos.dll"), "tampoco");
        }

        [Fact]
        public async System.Threading.Tasks.Task DescargaInstalaYVerificaLaVersion()
        {
            var m = Entorno.Publicar(_carpeta, "0.1.0");
            Assert.True(await Actualizador.EmpezarDescarga(m));
            Assert.Contains("0.1.0", Actualizador.VersionesLocales());
            Assert.Equal("Falso.dll", Actualizador.Verificar("0.1.0").Dll);
        }

        [Fact]
        public async System.Threading.Tasks.Task DescargaRechazaUnPaqueteQueNoCuadra()
        {
            var shaMalo = Entorno.Publicar(_carpeta, "0.2.1");
            // Sixty-four zeros cannot match the first file's real hash.
            shaMalo.Archivos[0].Sha256 = new string('0', 64);

            var dllDeMas = Entorno.Publicar(_carpeta, "0.2.2");
            // The ZIP still holds lib/Datos.dll, so extraction finds a .dll the manifest does not
            // list.
            dllDeMas.Archivos.RemoveAll(a => a.Ruta == "lib/Datos.dll");
            dllDeMas.ZipTamano = 0;

            var fuera = Entorno.Publicar(_carpeta, "0.2.3");
            using (var zip = ZipFile.Open(Path.Combine(Entorno.Zips, Rutas.Paquete + "-0.2.3.zip"), ZipArchiveMode.Update))
                zip.CreateEntry("../fuera.dll");
            // The added entry changed the ZIP's size; 0 turns the size cap off, so the cap cannot
            // be what refuses it.
            fuera.ZipTamano = 0;

            foreach (var m in new[] { shaMalo, dllDeMas, fuera })
            {
                Assert.False(await Actualizador.EmpezarDescarga(m));
                Assert.DoesNotContain(m.Version, Actualizador.VersionesLocales());
            }
            // The ../ entry must not have written anything above the package folder.
            Assert.False(File.Exists(Path.Combine(Rutas.CarpetaPaquete, "..", "fuera.dll")));
        }

        [Fact]
        public void VerificarDescartaUnaVersionAlterada()
        {
            Entorno.Instalar(_carpeta, "0.3.0");
            // One extra byte changes both the size and the hash of an installed file.
            File.AppendAllText(Path.Combine(Actualizador.CarpetaVersion("0.3.0"), "lib", "Datos.dll"), "!");
            Assert.Null(Actualizador.Verificar("0.3.0"));
            // Besides returning null, Verificar removes the whole version folder.
            Assert.False(Directory.Exists(Actualizador.CarpetaVersion("0.3.0")));
        }

        [Fact]
        public void ConsultarDistingueDenegadaSinPaqueteYSinConexion()
        {
            var lic = new LicenciaGuardada { Correo = "ana@estudio.es", Clave = "AB-12" };
            var denegada = Actualizador.Consultar(lic, null, 5000);
            Assert.Equal(TipoConsulta.Denegada, denegada.Tipo);
            Assert.Contains("ana@estudio.es", denegada.Motivo);
            // The 7 is the gracia_dias the server sends with its 403.
            Assert.Equal(7, denegada.GraciaDias);
            // Rutas.Config is shared by every test, so the finally restores the address even when
            // an assertion fails.
            try
            {
                using (Entorno.Responder(Entorno.Puerto + 10, 404))
                using (Entorno.Responder(Entorno.Puerto + 20, 500))
                {
                    // A 404 from the manifest route gives SinPaquete; a 500 gives SinConexion, as
                    // does a port where nothing listens.
                    Rutas.Config.Servidor = "http://127.0.0.1:" + (Entorno.Puerto + 10);
                    Assert.Equal(TipoConsulta.SinPaquete, Actualizador.Consultar(lic, null, 5000).Tipo);
                    Rutas.Config.Servidor = "http://127.0.0.1:" + (Entorno.Puerto + 20);
                    Assert.Equal(TipoConsulta.SinConexion, Actualizador.Consultar(lic, null, 5000).Tipo);
                }
                Rutas.Config.Servidor = "http://127.0.0.1:" + (Entorno.Puerto + 30);
                Assert.Equal(TipoConsulta.SinConexion, Actualizador.Consultar(lic, null, 5000).Tipo);
            }
            finally { Rutas.Config.Servidor = Entorno.Servidor; }
        }

        [Fact]
        public void LimpiarConservaSoloLasVersionesDadas()
        {
            Entorno.Instalar(_carpeta, "0.4.0");
            Entorno.Instalar(_carpeta, "0.4.1");
            Entorno.Instalar(_carpeta, "0.4.2");
            // null may appear among the versions to keep; 0.4.1, not named, is deleted.
            Actualizador.Limpiar("0.4.0", null, "0.4.2");
            var quedan = Actualizador.VersionesLocales();
            Assert.Contains("0.4.0", quedan);
            Assert.Contains("0.4.2", quedan);
            Assert.DoesNotContain("0.4.1", quedan);
        }

        [Fact]
        public void RegistroRotaPasadoElMegabyte()
        {
            Registro.Escribir("primera");
            var log = Path.Combine(Registro.Carpeta, "lanzador.log");
            // Pushes the log past 1 MiB (1,048,576 bytes), so the next write rotates it.
            File.AppendAllText(log, new string('x', 1024 * 1024));
            Registro.Escribir("tras rotar");
            // The old content moves to lanzador.1.log, and the new lanzador.log holds only the
            // latest line, well under 1 KB.
            Assert.True(new FileInfo(Path.Combine(Registro.Carpeta, "lanzador.1.log")).Length > 1024 * 1024);
            Assert.EndsWith("tras rotar" + System.Environment.NewLine, File.ReadAllText(log));
            Assert.True(new FileInfo(log).Length < 1024);
        }
    }
}
