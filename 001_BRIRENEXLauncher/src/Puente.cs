using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BRIRENEX.Contrato;

using D = BRIRENEX.Launcher.Huecos.DisponibleConDocumento;

namespace BRIRENEX.Launcher;

/// <summary>Reparte los huecos de comando y de disponibilidad del lanzador y los pasa al módulo cargado.</summary>
internal static class Puente
{
    /// <summary>Número de clases hueco que trae el lanzador.</summary>
    public const int HuecosComando = 200;
    public const int HuecosDisponibilidad = 40;

    /// <summary>
    /// One lock guards both maps and both lists. Each list index is the slot number stored in the
    /// matching map.
    /// </summary>
    private static readonly object Cerrojo = new();
    /// <summary>
    /// Case-insensitive: ids that differ only in case share one slot.
    /// </summary>
    private static readonly Dictionary<string, int> NumeroComando = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> IdComando = [];
    private static readonly Dictionary<string, int> NumeroDisponibilidad = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> IdDisponibilidad = [];

    /// <summary>Módulo de rutinas cargado; null mientras no lo haya.</summary>
    public static IBrirenexModule? Modulo { get; set; }

    public static string MotivoBloqueo { get; set; } = "";

    /// <summary>Con la licencia bloqueada, los comandos avisan con MotivoBloqueo y no se ejecutan.</summary>
    public static bool Bloqueado { get; set; }

    /// <summary>Da la clase hueco del comando; el número se asigna la primera vez que se pide.</summary>
    public static string ClaseComando(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) { throw new System.ArgumentException("id de comando vacio"); }
        lock (Cerrojo)
        {
            if (!NumeroComando.TryGetValue(id, out var numero))
            {
                // Slots are handed out in order of first request, so the number depends on call
                // order and not on the id. For example, the third distinct id gets C002.
                numero = IdComando.Count;
                // The slot classes are fixed in the launcher. With 200 of them, the 201st distinct
                // id throws.
                if (numero >= HuecosComando)
                {
                    throw new System.InvalidOperationException("No quedan huecos de comando en el lanzador (" + HuecosComando + "). Hay que ampliar Huecos.cs y reinstalar el lanzador.");
                }
                IdComando.Add(id);
                NumeroComando[id] = numero;
            }
            // "D3" pads to three digits: slot 7 gives "BRIRENEX.Launcher.Huecos.C007".
            return "BRIRENEX.Launcher.Huecos.C" + numero.ToString("D3");
        }
    }

    public static string ClaseDisponibilidad(string id)
    {
        // A blank id takes no slot and gets the shared class aliased as D.
        if (string.IsNullOrWhiteSpace(id)) { return typeof(D).FullName!; }
        lock (Cerrojo)
        {
            if (!NumeroDisponibilidad.TryGetValue(id, out var numero))
            {
                numero = IdDisponibilidad.Count;
                if (numero >= HuecosDisponibilidad)
                {
                    throw new System.InvalidOperationException("No quedan huecos de disponibilidad en el lanzador (" + HuecosDisponibilidad + ").");
                }
                IdDisponibilidad.Add(id);
                NumeroDisponibilidad[id] = numero;
            }
            // "D2" pads to two digits: slot 5 gives "BRIRENEX.Launcher.Huecos.D05".
            return "BRIRENEX.Launcher.Huecos.D" + numero.ToString("D2");
        }
    }

    /// <summary>Lo llaman las clases hueco de comando con su número.</summary>
    public static Result Ejecutar(int numero, ExternalCommandData datos,
        ref string mensaje, ElementSet elementos)
    {
        // Checked before the lookup, so a blocked licence shows MotivoBloqueo even when no module
        // is loaded.
        if (Bloqueado)
        {
            Avisos.Mensaje(Textos.T("titulo"), MotivoBloqueo);
            return Result.Cancelled;
        }

        string? id;
        // A number beyond the list means that slot class exists but no id was assigned to it in
        // this session.
        lock (Cerrojo) { id = numero < IdComando.Count ? IdComando[numero] : null; }
        if (id is null || Modulo is null)
        {
            Registro.Escribir("Hueco C" + numero.ToString("D3") + " sin comando o sin modulo.");
            mensaje = Textos.T("sinRutinas");
            return Result.Failed;
        }
        try
        {
            return Modulo.Ejecutar(id, datos, ref mensaje, elementos);
        }
        catch (System.Exception e)
        {
            Registro.Escribir("Error en el comando '" + id + "': " + e);
            mensaje = e.Message;
            return Result.Failed;
        }
    }

    /// <summary>La cinta pregunta por cada botón al activar</summary>
    public static bool Disponible(int numero, UIApplication app, CategorySet categorias)
    {
        // Any missing piece or module exception disables the button instead of throwing into the
        // ribbon.
        if (Bloqueado || Modulo is null) { return false; }
        string? id;
        lock (Cerrojo) { id = numero < IdDisponibilidad.Count ? IdDisponibilidad[numero] : null; }
        if (id is null) { return false; }

        try { return Modulo.EstaDisponible(id, app, categorias); }
        catch { return false; }
    }
}
