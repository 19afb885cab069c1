using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRIRENEX.Launcher;

/// <summary>Licencia guardada en el puesto: correo y clave, cifrados para el usuario actual.</summary>
internal static class Licencia
{
    /// <summary>licencia.dat (cifrado) en Roaming\BRIRENEX.</summary>
    private static string RutaCifrada => Path.Combine(Rutas.CarpetaRoaming, "licencia.dat");

    /// <summary>license.json, formato antiguo. Solo se lee para tomar la licencia de un puesto ya instalado.</summary>
    private static string RutaAntigua => Path.Combine(Rutas.CarpetaRoaming, "license.json");

    /// <summary>licencia_instalador.json: lo deja el instalador. Se lee y se borra; nunca se escribe desde el lanzador.</summary>
    private static string RutaInstalador => Path.Combine(Rutas.CarpetaRoaming, "licencia_instalador.json");

    /// <summary>device.id: el identificador de este equipo. Se guarda para que no cambie entre arranques.</summary>
    private static string RutaEquipo => Path.Combine(Rutas.CarpetaRoaming, "device.id");

    /// <summary>Entropía adicional del DPAPI. No es un secreto, solo separa lo que cifra el lanzador de lo que cifre otro programa.</summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("BRIRENEX.Launcher/licencia/v1");

    /// <summary>null si todavía no hay licencia o si no se puede leer.</summary>
    public static LicenciaGuardada? Cargar()
    {
        // 1) El licencia_instalador.json que deja el instalador, en claro.
        try
        {
            // The installer file is read before licencia.dat, so a licence left by a new install
            // replaces one that is already stored.
            if (File.Exists(RutaInstalador))
            {
                var inst = Json.Leer<LicenciaAntigua>(File.ReadAllBytes(RutaInstalador));
                // Se borra en cuanto se lee, aunque estuviera mal, para que no se vuelva a intentar. El correo y la clave pasan a vivir cifrados en licencia.dat.
                File.Delete(RutaInstalador);
                // An entry without an email or key is dropped. The file is already deleted by
                // then, so the stored or legacy licence is tried next.
                if (inst is not null && !string.IsNullOrWhiteSpace(inst.Email) && !string.IsNullOrWhiteSpace(inst.Key))
                {
                    // Same normalisation as Pedir: the key is trimmed and upper-cased invariantly,
                    // so " ab-12 " is stored as "AB-12".
                    var lic = new LicenciaGuardada { Correo = inst.Email.Trim(), Clave = inst.Key.Trim().ToUpperInvariant() };
                    Guardar(lic);
                    Registro.Escribir("Licencia tomada del instalador y guardada cifrada.");
                    return lic;
                }
            }
        }
        catch (Exception e) { Registro.Escribir("licencia_instalador.json no se puede leer: " + e.Message); }

        // 2) licencia.dat, la forma de ahora: DPAPI con la entropía "BRIRENEX.Launcher/licencia/v1".
        try
        {
            if (File.Exists(RutaCifrada))
            {
                // Decryption only works for the Windows user who encrypted the file and with the
                // same Entropia. Any other case throws, is logged, and falls through to
                // license.json.
                var cifrada = Json.Leer<LicenciaGuardada>(Dpapi.Descifrar(File.ReadAllBytes(RutaCifrada), Entropia));
                if (cifrada is not null && !string.IsNullOrWhiteSpace(cifrada.Correo) && !string.IsNullOrWhiteSpace(cifrada.Clave))
                {
                    return cifrada;
                }
                // Un fichero que se descifra pero no tiene lo que debe se ignora.
            }
        }
        catch (Exception e) { Registro.Escribir("licencia.dat no se puede leer: " + e.Message); }

        // 3) license.json, la forma antigua, en claro. Se borra solo si licencia.dat quedó escrito.
        try
        {
            if (File.Exists(RutaAntigua))
            {
                var a = Json.Leer<LicenciaAntigua>(File.ReadAllBytes(RutaAntigua));
                if (a is not null && !string.IsNullOrWhiteSpace(a.Email) && !string.IsNullOrWhiteSpace(a.Key))
                {
                    var lic = new LicenciaGuardada { Correo = a.Email.Trim(), Clave = a.Key.Trim().ToUpperInvariant() };
                    Guardar(lic);
                    // Guardar does not report write failures, so the plaintext file is deleted
                    // only if licencia.dat exists afterwards. A failed delete is ignored.
                    try { if (File.Exists(RutaCifrada)) { File.Delete(RutaAntigua); } } catch { }
                    Registro.Escribir("Licencia tomada de license.json (complemento antiguo), guardada cifrada y borrada la copia en claro.");
                    return lic;
                }
            }
        }
        catch (Exception e) { Registro.Escribir("license.json no se puede leer: " + e.Message); }

        // Returned when no source exists, when every source failed, and when sources had blank
        // fields. Callers cannot tell these cases apart.
        return null;
    }

    /// <summary>No avisa si no se puede escribir: el lanzador sigue funcionando aunque no recuerde la licencia.</summary>
    public static void Guardar(LicenciaGuardada lic)
    {
        try
        {
            Directory.CreateDirectory(Rutas.CarpetaRoaming);
            // The output is bound to the current user and to Entropia. Changing the entropy text
            // makes every existing licencia.dat unreadable.
            File.WriteAllBytes(RutaCifrada, Dpapi.Cifrar(Json.Escribir(lic), Entropia));
        }
        catch (Exception e) { Registro.Escribir("No se pudo guardar licencia.dat: " + e.Message); }
    }

    /// <summary>
    /// Only licencia.dat is removed. A later Cargar can still take a licence from an installer or
    /// legacy file that remains.
    /// </summary>
    public static void Borrar()
    {
        try { if (File.Exists(RutaCifrada)) { File.Delete(RutaCifrada); } } catch { }
    }

    /// <summary>Huella estable del equipo: el mismo valor en cada arranque. Se guarda en device.id.</summary>
    public static string Equipo()
    {
        // Computed at most once per process. Later calls reuse the cached value.
        if (!string.IsNullOrEmpty(_equipo)) { return _equipo; }

        try
        {
            if (File.Exists(RutaEquipo))
            {
                string g = File.ReadAllText(RutaEquipo).Trim();
                // A stored non-empty value always wins over recomputing it.
                if (!string.IsNullOrEmpty(g)) { return _equipo = g; }
            }
        }
        catch { }

        string? id = null;
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); id = k?.GetValue("MachineGuid") as string; }
        catch { }
        // If MachineGuid is missing or unreadable, a random GUID is used. That value changes on
        // every run, which is why the hash is persisted below.
        if (string.IsNullOrEmpty(id)) { id = Guid.NewGuid().ToString(); }

        using var sha = SHA256.Create();
        // SHA-256 gives 32 bytes, which become 64 lowercase hex characters once the dashes are
        // removed.
        _equipo = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-", "").ToLowerInvariant();

        // Se escribe ya calculado, porque el valor que calcula no es el mismo en cada arranque.
        try { Directory.CreateDirectory(Rutas.CarpetaRoaming); File.WriteAllText(RutaEquipo, _equipo); }
        catch { }
        return _equipo;
    }
    private static string? _equipo;

    /// <summary>null si se cancela.</summary>
    public static LicenciaGuardada? Pedir(LicenciaGuardada? actual = null)
    {
        using var f = new Form { Text = Textos.T("licTitulo"), ClientSize = new Size(380, 140), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, TopMost = true, ShowInTaskbar = true };
        var l1 = new Label { Text = Textos.T("licCorreo"), Left = 16, Top = 20, Width = 110 };
        var t1 = new TextBox { Left = 130, Top = 17, Width = 230, Text = actual?.Correo ?? "" };
        var l2 = new Label { Text = Textos.T("licClave"), Left = 16, Top = 55, Width = 110 };
        var t2 = new TextBox { Left = 130, Top = 52, Width = 230, Text = actual?.Clave ?? "" };
        // A button's DialogResult closes the form with that result. AcceptButton and CancelButton
        // map Enter and Esc to the two buttons.
        var ok = new Button { Text = Textos.T("licActivar"), Left = 170, Top = 95, Width = 90, DialogResult = DialogResult.OK };
        var no = new Button { Text = Textos.T("licCancelar"), Left = 270, Top = 95, Width = 90, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange(new Control[] { l1, t1, l2, t2, ok, no });
        f.AcceptButton = ok;
        f.CancelButton = no;

        if (f.ShowDialog() != DialogResult.OK) { return null; }

        string correo = t1.Text.Trim();
        string clave = t2.Text.Trim().ToUpperInvariant();
        // Blank fields are treated like a cancel: the caller gets null in both cases.
        if (correo.Length == 0 || clave.Length == 0) { return null; }
        return new LicenciaGuardada { Correo = correo, Clave = clave };
    }
}
