using System;
using System.IO;
using System.Text;

namespace BRIRENEX.Launcher;

/// <summary>Registro del lanzador. %LocalAppData%\BRIRENEX\Rutinas\logs\lanzador.log, en UTF-8, con rotación por tamaño.</summary>
internal static class Registro
{
    private static readonly object Cerrojo = new();

    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes. The size is checked before each append, so the file can
    /// exceed it by one line.
    /// </summary>
    private const long TamanoMaximo = 1024 * 1024;
    private const int ArchivosGuardados = 5;

    public static string Carpeta => Path.Combine(Rutas.Base, "logs");
    private static string Archivo => Path.Combine(Carpeta, "lanzador.log");

    public static void Escribir(string texto)
    {
        // Every failure is swallowed, so logging never breaks the caller.
        try
        {
            lock (Cerrojo)
            {
                Directory.CreateDirectory(Carpeta);
                Rotar();
                // El año de Revit de cada línea separa las de dos instalaciones que escriben al mismo archivo.
                string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Rutas.AnioRevit + "] " + texto + Environment.NewLine;
                File.AppendAllText(Archivo, linea, new UTF8Encoding(false));
            }
        }
        catch { }
    }

    /// <summary>lanzador.log pasa a lanzador.1.log, y así hasta lanzador.5.log; el más viejo se borra. Así no crece sin límite.</summary>
    private static void Rotar()
    {
        string Numerado(int n) => Path.Combine(Carpeta, "lanzador." + n + ".log");

        // A partir de aquí no se escribe: se pasa por este escritor y crearía bucle.
        var actual = new FileInfo(Archivo);
        if (!actual.Exists || actual.Length < TamanoMaximo) { return; }

        // The oldest file is deleted first and the loop runs from 4 down to 1. This way every
        // File.Move targets a name that no longer exists.
        if (File.Exists(Numerado(ArchivosGuardados))) { File.Delete(Numerado(ArchivosGuardados)); }
        for (int n = ArchivosGuardados - 1; n >= 1; n--)
        {
            if (File.Exists(Numerado(n))) { File.Move(Numerado(n), Numerado(n + 1)); }
        }
        File.Move(Archivo, Numerado(1));
    }
}
