/*
 * Defines an internal enum with four named outcomes for a query.
 */
namespace BRIRENEX.Launcher;

internal enum TipoConsulta { Ok, Denegada, SinConexion, SinPaquete }
