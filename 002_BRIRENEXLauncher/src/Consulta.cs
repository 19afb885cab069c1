/*
 * Holds one query's kind, manifest, reason and optional grace days; no behavior.
 */
namespace BRIRENEX.Launcher
{
    internal sealed class Consulta
    {
        public TipoConsulta Tipo;
        public Manifiesto Manifiesto;
        public string Motivo;
        public int? GraciaDias;
    }
}
