/*
 * Builds the launcher's WinForms windows: a corner notice after an update, the release notes, an
 * About dialog, and a progress dialog that waits on a background task. All visible text comes from
 * Textos.T by key. The notice and the About dialog both open the release notes through
 * MostrarNovedades. The About dialog reads the saved state from Actualizador.LeerEstado and
 * rereads it after an update check or a license change. Progreso is fed through Avanzar and polled
 * by a UI timer inside EsperarA.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BRIRENEX.Launcher;

/// <summary>
/// Las ventanas del lanzador, en castellano o inglés según el idioma.
/// </summary>
internal static class Ventanas
{
    /// <summary>
    /// «BRIRENEX se ha actualizado a la versión tal. Novedades», discreto. Se cierra
    /// sola; un clic en «Novedades» lleva a las notas.
    /// </summary>
    public static void AvisoActualizado(Manifiesto m)
    {
        var f = new AvisoForm();
        var area = Screen.PrimaryScreen.WorkingArea;
        f.ClientSize = new Size(330, 64);
        // Places the notice at the bottom right of the primary screen's working area with a 16 px
        // margin. Width is read after ClientSize is set, so the border is included.
        f.Location = new Point(area.Right - f.Width - 16, area.Bottom - f.Height - 16);

        var texto = new Label
        {
            Text = Textos.T("actualizado", m.Version),
            Left = 12,
            Top = 10,
            Width = 306,
            Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold)
        };
        var novedades = new LinkLabel { Text = Textos.T("novedades"), Left = 12, Top = 36, Width = 150 };
        // Closes the notice before opening the notes, so both are not on screen at once.
        novedades.LinkClicked += (_, _) =>
        {
            f.Close();
            MostrarNovedades(m);
        };
        var cerrar = new LinkLabel
        {
            Text = Textos.T("cerrar"),
            Left = 250,
            Top = 36,
            Width = 70,
            TextAlign = ContentAlignment.TopRight
        };
        cerrar.LinkClicked += (_, _) => f.Close();

        f.Controls.Add(texto);
        f.Controls.Add(novedades);
        f.Controls.Add(cerrar);

        // One-shot 12 s timer that stops and disposes itself on its first tick. IsDisposed is
        // checked because either link may already have closed the form.
        var reloj = new System.Windows.Forms.Timer { Interval = 12000 };
        reloj.Tick += (_, _) =>
        {
            reloj.Stop();
            reloj.Dispose();
            if (!f.IsDisposed) f.Close();
        };
        // Show, not ShowDialog, so the method returns at once and the notice stays up without
        // taking focus.
        f.Show();
        reloj.Start();
    }

    /// <summary>Lleva a las notas de la versión: la página de cambios si la hay.</summary>
    public static void MostrarNovedades(Manifiesto m)
    {
        // With a notes URL, the shell opens it, usually in the browser. Any failure falls through
        // to the built-in text. A null manifest skips this step.
        if (!string.IsNullOrWhiteSpace(m?.UrlNotas))
        {
            try
            {
                Process.Start(new ProcessStartInfo(m.UrlNotas) { UseShellExecute = true });
                return;
            }
            catch
            {
            }
        }
        // Fallback shows the notes in the current language, or the "unknown" text when they are
        // empty. With a null manifest the title ends in a bare "v".
        var notas = m?.Notas(Textos.Espanol);
        Avisos.Mensaje(Textos.T("novedades") + " — v" + m?.Version,
            string.IsNullOrWhiteSpace(notas) ? Textos.T("desconocida") : notas);
    }

    /// <summary>El estado legible de la licencia: en vigor y hasta cuándo, o el motivo.</summary>
    public static string EstadoLicencia()
    {
        // Order matters: no license, then blocked, then grace period, then the last check. The
        // first match wins.
        var estado = Actualizador.LeerEstado();
        if (Aplicacion.LicenciaActual == null)
            return Textos.T("licSinLicencia");
        if (Puente.Bloqueado)
            return Textos.T("licDenegada", estado.MotivoDenegada ?? "");
        // RoundtripKind keeps a UTC or offset timestamp's kind, so ToUniversalTime converts it
        // correctly. An unparseable date skips the grace branch.
        if (!string.IsNullOrEmpty(estado.DenegadaDesde)
            && DateTime.TryParse(estado.DenegadaDesde, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var desde))
        {
            // Days left, rounded up: GraciaDias (7 if unset) minus days since the denial. Denied
            // 2.3 days ago gives ceil(4.7) = 5. Denied 8 days ago gives -1, which is clamped to 0.
            var restan = (int)Math.Ceiling((estado.GraciaDias ?? 7) - (DateTime.UtcNow - desde.ToUniversalTime()).TotalDays);
            return Textos.T("licGracia", estado.MotivoDenegada ?? "", Math.Max(0, restan));
        }
        // Valid only when the last check returned Ok. Otherwise it shows "not checked".
        var u = Aplicacion.UltimaConsulta;
        return u != null && u.Tipo == TipoConsulta.Ok
            ? Textos.T("licValida")
            : Textos.T("licSinComprobar");
    }

    /// <summary>Acerca de BRIRENEX: versión instalada, la del servidor, canal y licencia.</summary>
    public static void AcercaDe()
    {
        Contexto ctx = Aplicacion.ContextoActual;
        using var f = new Form
        {
            Text = Textos.T("acercaTitulo"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(460, 250)
        };
        var y = 16;
        // Adds a key/value label pair at y, moves y down 26 px, and returns the value label for
        // later updates. Five rows starting at 16 leave y at 146.
        Label Linea(string clave, string valor)
        {
            f.Controls.Add(new Label { Text = Textos.T(clave), Left = 16, Top = y, Width = 160 });
            var v = new Label { Text = valor, Left = 180, Top = y, Width = 265 };
            f.Controls.Add(v);
            y += 26;
            return v;
        }

        var estado = Actualizador.LeerEstado();
        Linea("acercaInstalada", ctx?.Version ?? Textos.T("desconocida"));
        Label lServidor = Linea("acercaServidor", estado.VersionServidor ?? Textos.T("desconocida"));
        Linea("acercaCanal", Rutas.Canal + " (" + Rutas.Paquete + ")");
        Label lLicencia = Linea("acercaLicencia", EstadoLicencia());
        Linea("acercaLanzador", Rutas.VersionLanzador);

        var resultado = new Label { Left = 16, Top = y + 4, Width = 430, Height = 36 };
        f.Controls.Add(resultado);

        var bBuscar = new Button { Text = Textos.T("acercaBuscar"), Left = 16, Top = 205, Width = 160 };
        // Runs on the UI thread. The button stays disabled during the await to prevent overlapping
        // checks. An exception's message is shown as the result.
        bBuscar.Click += async (_, _) =>
        {
            bBuscar.Enabled = false;
            resultado.Text = Textos.T("acercaBuscando");
            string respuesta;
            try
            {
                respuesta = await Aplicacion.BuscarActualizaciones();
            }
            catch (Exception ex)
            {
                respuesta = ex.Message;
            }
            // The dialog may have been closed during the await. The using disposes it, so its
            // labels must not be touched.
            if (f.IsDisposed) return;
            resultado.Text = respuesta;
            // Rereads the state because the check may have changed the server version or the
            // denial data.
            lServidor.Text = Actualizador.LeerEstado().VersionServidor ?? Textos.T("desconocida");
            lLicencia.Text = EstadoLicencia();
            bBuscar.Enabled = true;
        };
        var novedades = new LinkLabel { Text = Textos.T("novedades"), Left = 190, Top = 210, Width = 80 };
        // ctx may be null; MostrarNovedades accepts a null manifest.
        novedades.LinkClicked += (_, _) => MostrarNovedades(ctx?.Manifiesto);
        var carpeta = new LinkLabel { Text = Textos.T("acercaLog"), Left = 275, Top = 210, Width = 80 };
        carpeta.LinkClicked += (_, _) =>
        {
            try
            {
                // Creates the log folder first so opening it cannot fail for a missing folder.
                // Other errors are ignored.
                System.IO.Directory.CreateDirectory(Registro.Carpeta);
                Process.Start(new ProcessStartInfo(Registro.Carpeta) { UseShellExecute = true });
            }
            catch
            {
            }
        };
        var cambiar = new LinkLabel { Text = Textos.T("acercaCambiarLicencia"), Left = 360, Top = 210, Width = 95 };
        cambiar.LinkClicked += (_, _) =>
        {
            // Pedir returns null on cancel. After saving, DenegadaDesde is cleared so the grace
            // countdown no longer applies.
            LicenciaGuardada nueva = Licencia.Pedir(Aplicacion.LicenciaActual);
            if (nueva == null) return;
            Licencia.Guardar(nueva);
            var limpio = Actualizador.LeerEstado();
            limpio.DenegadaDesde = null;
            Actualizador.GuardarEstado(limpio);
            resultado.Text = Textos.T("acercaLicenciaCambiada");
        };
        f.Controls.AddRange(new Control[] { bBuscar, novedades, carpeta, cambiar });

        // Modal. The using disposes the form once it closes.
        f.ShowDialog();
    }

    /// <summary>
    /// Small topmost tool window, positioned by hand and kept out of the taskbar.
    /// ShowWithoutActivation keeps it from taking focus.
    /// </summary>
    private sealed class AvisoForm : Form
    {
        public AvisoForm()
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Text = Textos.T("titulo");
            BackColor = Color.FromArgb(245, 251, 249);
        }
        protected override bool ShowWithoutActivation => true;
    }

    /// <summary>
    /// Un avisito, centrado y aparte de la cinta. Espera hasta <paramref name="tope"/>
    /// a que la tarea acabe; si no, la deja sola.
    /// </summary>
    internal sealed class Progreso
    {
        private readonly string _texto;
        private Form _f;
        private ProgressBar _barra;
        private Label _etiqueta;
        /// <summary>
        /// Written by Avanzar and read by the dialog's timer. The dialog only shows progress once
        /// _total is greater than zero.
        /// </summary>
        private long _leido, _total;

        public Progreso(string texto) => _texto = texto;

        public void Avanzar(long leido, long total)
        {
            _leido = leido;
            _total = total;
        }

        /// <summary>
        /// Waits 1.5 s silently and returns true if the task finishes in that time. Otherwise the
        /// dialog counts against the same budget: with a 10 s tope it stays up for at most 8.5 s.
        /// </summary>
        public bool EsperarA(System.Threading.Tasks.Task tarea, TimeSpan tope)
        {
            if (tarea.Wait(1500)) return true;
            var limite = DateTime.Now + tope - TimeSpan.FromMilliseconds(1500);
            try
            {
                _f = new Form
                {
                    Text = Textos.T("titulo"),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    ControlBox = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    ClientSize = new Size(420, 90),
                    TopMost = true,
                    ShowInTaskbar = true
                };
                _etiqueta = new Label { Text = _texto, Left = 16, Top = 14, Width = 390 };
                _barra = new ProgressBar { Left = 16, Top = 44, Width = 388, Height = 20, Maximum = 1000 };
                _f.Controls.Add(_etiqueta);
                _f.Controls.Add(_barra);
                var reloj = new System.Windows.Forms.Timer { Interval = 150 };
                reloj.Tick += (_, _) =>
                {
                    // Scales progress onto 0–1000. For example, 512 of 2048 gives 250. Min keeps
                    // the value in range if leido overshoots total.
                    if (_total > 0) _barra.Value = (int)Math.Min(1000, _leido * 1000 / _total);
                    if (tarea.IsCompleted || DateTime.Now > limite)
                    {
                        reloj.Stop();
                        _f.Close();
                    }
                };
                // The timer starts on Shown, so Close is never called before the modal loop is
                // running.
                _f.Shown += (_, _) => reloj.Start();
                _f.ShowDialog();
                reloj.Dispose();
                _f.Dispose();
            }
            catch (Exception ex)
            {
                Registro.Escribir("Ventana de progreso: " + ex.Message);
                var resto = limite - DateTime.Now;
                if (resto > TimeSpan.Zero) tarea.Wait(resto);
            }
            // The task is not cancelled. The user is told it continues in the background, and
            // false is returned.
            if (!tarea.IsCompleted)
                Avisos.Mensaje(Textos.T("titulo"), Textos.T("descargandoSegundoPlano"));
            return tarea.IsCompleted;
        }
    }
}
