/*
 * Keeps the license pair and a machine identifier on disk, protects stored data with Windows
 * DPAPI, and writes a rotating log. Cargar looks at three sources in order: the installer's file,
 * the encrypted licencia.dat, then the plain license.json. A pair found in the first or last
 * source is saved again through Guardar, which encrypts it with Dpapi. Equipo computes and caches
 * a hashed machine identifier, and Pedir asks the user for the pair in a modal dialog. Registro
 * appends timestamped lines for these steps and swallows its own errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRIRENEX.Launcher;

/// <summary>
/// La identidad del usuario es el correo + la clave de la licencia. Se guardan cifradas con DPAPI
/// en la carpeta Roaming. Los ficheros antiguos en texto plano se borran al migrar.
/// </summary>
internal static class Licencia
{
    /// <summary>
    /// Decryption needs these same bytes, so changing the string makes existing licencia.dat files
    /// unreadable, and Cargar then logs the failure and moves on to license.json.
    /// </summary>
    private static readonly byte[] Entropia = System.Text.Encoding.UTF8.GetBytes("BRIRENEX.Launcher/licencia/v1");

    private static string RutaCifrada => Path.Combine(Rutas.CarpetaRoaming, "licencia.dat");
    private static string RutaAntigua => Path.Combine(Rutas.CarpetaRoaming, "license.json");
    private static string RutaInstalador => Path.Combine(Rutas.CarpetaRoaming, "licencia_instalador.json");
    private static string RutaEquipo => Path.Combine(Rutas.CarpetaRoaming, "device.id");

    /// <summary>
    /// El fichero que deja el instalador tiene prioridad: se guarda cifrado y se borra. Después se
    /// lee licencia.dat y, si no hay, se migra license.json.
    /// </summary>
    public static LicenciaGuardada Cargar()
    {
        try
        {
            if (File.Exists(RutaInstalador))
            {
                var instalador = Json.Leer<LicenciaAntigua>(File.ReadAllBytes(RutaInstalador));
                // The file is deleted once it has parsed without an exception, even when a field
                // is blank. This means it is used at most once, and an incomplete file does not
                // hide licencia.dat.
                File.Delete(RutaInstalador);
                if (instalador is not null && !string.IsNullOrWhiteSpace(instalador.Email) && !string.IsNullOrWhiteSpace(instalador.Key))
                {
                    // The email is only trimmed, but the key is trimmed and upper-cased, the same
                    // as in Pedir, so " abc-1 " becomes "ABC-1".
                    var desdeInstalador = new LicenciaGuardada { Correo = instalador.Email.Trim(), Clave = instalador.Key.Trim().ToUpperInvariant() };
                    // Guardar logs failures instead of throwing, so the pair is returned for this
                    // session even if it could not be written.
                    Guardar(desdeInstalador);
                    Registro.Escribir("Licencia tomada del instalador y guardada cifrada.");
                    return desdeInstalador;
                }
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir($"licencia_instalador.json no se puede leer: {ex.Message}");
        }

        try
        {
            if (File.Exists(RutaCifrada))
            {
                // Data encrypted by another Windows user or machine fails here. The exception is
                // caught below, and the search continues with license.json.
                var bytes = Dpapi.Descifrar(File.ReadAllBytes(RutaCifrada), Entropia);
                var lic = Json.Leer<LicenciaGuardada>(bytes);
                if (lic is not null && !string.IsNullOrWhiteSpace(lic.Correo) && !string.IsNullOrWhiteSpace(lic.Clave))
                {
                    return lic;
                }
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir($"licencia.dat no se puede leer: {ex.Message}");
        }

        // Migración desde license.json, en texto plano: se convierte a cifrado y se borra la copia en claro.
        try
        {
            if (File.Exists(RutaAntigua))
            {
                var antigua = Json.Leer<LicenciaAntigua>(File.ReadAllBytes(RutaAntigua));
                if (antigua is not null && !string.IsNullOrWhiteSpace(antigua.Email) && !string.IsNullOrWhiteSpace(antigua.Key))
                {
                    var migrada = new LicenciaGuardada { Correo = antigua.Email.Trim(), Clave = antigua.Key.Trim().ToUpperInvariant() };
                    Guardar(migrada);
                    // When no licencia.dat exists after Guardar, for example because a first save
                    // failed and was only logged, the plain copy is kept so a later start can
                    // retry.
                    try { if (File.Exists(RutaCifrada)) File.Delete(RutaAntigua); } catch { }
                    Registro.Escribir("Licencia tomada de license.json (complemento antiguo), guardada cifrada y borrada la copia en claro.");
                    return migrada;
                }
            }
        }
        catch (Exception ex)
        {
            Registro.Escribir($"license.json no se puede leer: {ex.Message}");
        }

        // Reached when no source gave both a non-blank email and a non-blank key. Callers get null
        // and no exception.
        return null;
    }

    /// <summary>
    /// Overwrites licencia.dat with the JSON encrypted by DPAPI. Errors are logged and never
    /// thrown, so callers cannot tell from here whether the write happened.
    /// </summary>
    public static void Guardar(LicenciaGuardada lic)
    {
        try
        {
            Directory.CreateDirectory(Rutas.CarpetaRoaming);
            byte[] bytes = Json.Escribir<LicenciaGuardada>(lic);
            File.WriteAllBytes(RutaCifrada, Dpapi.Cifrar(bytes, Entropia));
        }
        catch (Exception ex)
        {
            Registro.Escribir($"No se pudo guardar licencia.dat: {ex.Message}");
        }
    }

    /// <summary>
    /// Only licencia.dat is removed. A surviving license.json or installer file would still be
    /// picked up by the next Cargar.
    /// </summary>
    public static void Borrar()
    {
        try { if (File.Exists(RutaCifrada)) File.Delete(RutaCifrada); } catch { }
    }

    /// <summary>
    /// Per-process cache for Equipo. It stays null until the first call.
    /// </summary>
    private static string _equipo;

    /// <summary>
    /// Identificador estable de la máquina: el hash del MachineGuid, guardado en device.id.
    /// </summary>
    public static string Equipo()
    {
        if (!string.IsNullOrEmpty(_equipo))
        {
            return _equipo;
        }

        try
        {
            // A stored device.id takes priority over recomputing, which keeps the identifier
            // stable even when it came from the random fallback below.
            if (File.Exists(RutaEquipo))
            {
                var guardado = File.ReadAllText(RutaEquipo).Trim();
                if (!string.IsNullOrEmpty(guardado))
                {
                    return _equipo = guardado;
                }
            }
        }
        catch { }

        string maquina = null;
        try
        {
            using var clave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            maquina = clave?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (string.IsNullOrEmpty(maquina))
        {
            // This fallback identifier is random, so it stays the same across runs only as long as
            // device.id can be saved and read back.
            maquina = Guid.NewGuid().ToString();
        }

        // Se guarda solo el hash: el identificador bruto no tiene por qué salir de la máquina.
        using var sha = SHA256.Create();
        // SHA-256 of the UTF-8 text, written as 64 lowercase hex characters with the dashes that
        // BitConverter puts between bytes removed.
        _equipo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(maquina)))
            .Replace("-", "").ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(Rutas.CarpetaRoaming);
            // A write failure is ignored. The value is still cached for this process, but a random
            // fallback would differ on the next run.
            File.WriteAllText(RutaEquipo, _equipo);
        }
        catch { }
        return _equipo;
    }

    /// <summary>
    /// Diálogo para correo + clave.
    /// </summary>
    public static LicenciaGuardada Pedir(LicenciaGuardada actual = null)
    {
        using var dialogo = new Form
        {
            Text = Textos.T("licTitulo"),
            ClientSize = new System.Drawing.Size(380, 140),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            TopMost = true,
            ShowInTaskbar = true
        };

        var etiquetaCorreo = new Label { Text = Textos.T("licCorreo"), Left = 16, Top = 20, Width = 110 };
        var cajaCorreo = new TextBox { Left = 130, Top = 17, Width = 230, Text = actual?.Correo ?? "" };
        var etiquetaClave = new Label { Text = Textos.T("licClave"), Left = 16, Top = 55, Width = 110 };
        var cajaClave = new TextBox { Left = 130, Top = 52, Width = 230, Text = actual?.Clave ?? "" };

        // Buttons that carry a DialogResult close the modal form by themselves, and ShowDialog
        // returns that result.
        var aceptar = new Button { Text = Textos.T("licActivar"), Left = 170, Top = 95, Width = 90, DialogResult = DialogResult.OK };
        var cancelar = new Button { Text = Textos.T("licCancelar"), Left = 270, Top = 95, Width = 90, DialogResult = DialogResult.Cancel };

        dialogo.Controls.AddRange(new Control[] { etiquetaCorreo, cajaCorreo, etiquetaClave, cajaClave, aceptar, cancelar });
        dialogo.AcceptButton = aceptar;
        dialogo.CancelButton = cancelar;

        // Cancel, Escape or closing the window all give null.
        if (dialogo.ShowDialog() != DialogResult.OK)
        {
            return null;
        }

        string correo = cajaCorreo.Text.Trim();
        // The same normalization as in Cargar, so typed and stored keys compare alike.
        string clave = cajaClave.Text.Trim().ToUpperInvariant();
        // Blank input returns null just like cancelling, so callers cannot tell the two cases
        // apart.
        if (correo.Length == 0 || clave.Length == 0)
        {
            return null;
        }
        return new LicenciaGuardada { Correo = correo, Clave = clave };
    }
}

/// <summary>Envoltura DPAPI: lo cifrado solo se descifra en esta máquina y con este usuario de Windows.</summary>
internal static class Dpapi
{
    /// <summary>
    /// Value 0x1 is CRYPTPROTECT_UI_FORBIDDEN: DPAPI must fail rather than show any prompt.
    /// </summary>
    private const int SinInterfaz = 0x1;

    public static byte[] Cifrar(byte[] datos, byte[] entropia) => Hacer(datos, entropia, cifrar: true);
    public static byte[] Descifrar(byte[] datos, byte[] entropia) => Hacer(datos, entropia, cifrar: false);

    private static byte[] Hacer(byte[] datos, byte[] entropia, bool cifrar)
    {
        // Pinning stops the garbage collector from moving the arrays while native code reads them
        // through raw addresses. The handles are freed in finally.
        var entradaGcH = System.Runtime.InteropServices.GCHandle.Alloc(datos, System.Runtime.InteropServices.GCHandleType.Pinned);
        var entropiaGcH = System.Runtime.InteropServices.GCHandle.Alloc(entropia, System.Runtime.InteropServices.GCHandleType.Pinned);
        // Starts zeroed so that finally can tell whether DPAPI allocated an output buffer that
        // needs releasing.
        Blob salida = default;
        try
        {
            var entrada = new Blob { Tamano = datos.Length, Datos = entradaGcH.AddrOfPinnedObject() };
            var ent = new Blob { Tamano = entropia.Length, Datos = entropiaGcH.AddrOfPinnedObject() };

            bool ok = cifrar
                ? CryptProtectData(ref entrada, "BRIRENEX", ref ent, System.IntPtr.Zero, System.IntPtr.Zero, SinInterfaz, out salida)
                : CryptUnprotectData(ref entrada, System.IntPtr.Zero, ref ent, System.IntPtr.Zero, System.IntPtr.Zero, SinInterfaz, out salida);

            if (!ok)
            {
                // This works only because the imports declare SetLastError = true, so the native
                // error code is kept for GetLastWin32Error.
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            // The result is copied into a managed array before finally releases the native buffer
            // it points into.
            byte[] resultado = new byte[salida.Tamano];
            System.Runtime.InteropServices.Marshal.Copy(salida.Datos, resultado, 0, salida.Tamano);
            return resultado;
        }
        finally
        {
            entradaGcH.Free();
            entropiaGcH.Free();
            if (salida.Datos != System.IntPtr.Zero)
            {
                // DPAPI allocates the output buffer itself, and it must be released with
                // LocalFree.
                LocalFree(salida.Datos);
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob entrada, string descripcion, ref Blob entropia, System.IntPtr reservado, System.IntPtr aviso, int opciones, out Blob salida);

    [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob entrada, System.IntPtr descripcion, ref Blob entropia, System.IntPtr reservado, System.IntPtr aviso, int opciones, out Blob salida);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern System.IntPtr LocalFree(System.IntPtr p);

    /// <summary>
    /// The layout must match the native DATA_BLOB, a byte count followed by a pointer, so the field
    /// order matters for marshaling.
    /// </summary>
    private struct Blob
    {
        public int Tamano;
        public System.IntPtr Datos;
    }
}

/// <summary>
/// Bitácora persistente en logs/lanzador.log, que rota al llegar a 1 MB y guarda cinco copias.
/// </summary>
internal static class Registro
{
    private const long TamanoMaximo = 1024 * 1024;
    private const int ArchivosGuardados = 5;
    private static readonly object Cerrojo = new object();

    public static string Carpeta => Path.Combine(Rutas.Base, "logs");
    private static string Archivo => Path.Combine(Carpeta, "lanzador.log");

    public static void Escribir(string texto)
    {
        try
        {
            // The lock makes rotation and append one step for the threads of this process.
            lock (Cerrojo)
            {
                Directory.CreateDirectory(Carpeta);
                // The size is checked before every append, so the file goes past 1 MB by at most
                // one line before it is rotated.
                Rotar();
                string linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Rutas.AnioAutoCad}] {texto}{Environment.NewLine}";
                // UTF8Encoding(false) writes no byte order mark, so appended lines do not put
                // marks in the middle of the file.
                File.AppendAllText(Archivo, linea, new UTF8Encoding(false));
            }
        }
        catch
        {
            // Un registro que no se puede escribir no tiene que tumbar nada.
        }
    }

    private static void Rotar()
    {
        string Numerado(int n) => Path.Combine(Carpeta, $"lanzador.{n}.log");

        var actual = new FileInfo(Archivo);
        if (!actual.Exists || actual.Length < TamanoMaximo)
        {
            return;
        }

        // The oldest copy is deleted first to free its name for the shift below.
        if (File.Exists(Numerado(ArchivosGuardados)))
        {
            File.Delete(Numerado(ArchivosGuardados));
        }
        // The shift runs from the highest number down so no move lands on an existing file. With
        // five copies: delete .5, move 4→5, 3→4, 2→3, 1→2, then the current log becomes .1.
        for (int i = ArchivosGuardados - 1; i >= 1; i--)
        {
            if (File.Exists(Numerado(i)))
            {
                File.Move(Numerado(i), Numerado(i + 1));
            }
        }
        File.Move(Archivo, Numerado(1));
    }
}
