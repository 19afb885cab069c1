using System.Drawing;
using System.Windows.Forms;

namespace BRIRENEX.Launcher;

/// <summary>Mensajes al usuario, encima de Revit, con un propietario invisible.</summary>
internal static class Avisos
{
    /// <summary>
    /// Static, so it lasts for the whole process: one notice per Revit session.
    /// </summary>
    private static bool _mostrado;

    public static void Mensaje(string titulo, string texto)
    {
        try
        {
            // Modal: el propietario se deshabilita y MessageBox lo rehabilita al cerrarse
            using var owner = new Form { TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1), Opacity = 0 };
            // The invisible owner is shown first so the message box gets a topmost parent and
            // appears above Revit.
            owner.Show();
            MessageBox.Show(owner, texto, titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.Exception e) { Registro.Escribir("No se pudo mostrar el mensaje: " + e.Message); }
    }

    /// <summary>Varios módulos llaman al cargar y no se quiere el cuadro repetido.</summary>
    public static void UnaVezPorSesion(string texto)
    {
        if (_mostrado) { return; }
        // Set before the dialog opens, so a call made while it is showing returns without opening
        // a second one.
        _mostrado = true;
        Mensaje(Textos.T("titulo"), texto);
    }
}
