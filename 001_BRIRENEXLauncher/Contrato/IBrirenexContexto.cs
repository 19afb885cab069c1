namespace BRIRENEX.Contrato
{
    /// <summary>Lo que el módulo ve del lanzador.</summary>
    public interface IBrirenexContexto
    {
        int VersionContrato { get; }
        string Canal { get; }
        string Paquete { get; }
        string Version { get; }
        string CarpetaVersion { get; }
        /// <summary>El ensamblado que tiene los huecos: el de los botones de la cinta.</summary>
        string RutaEnsambladoComandos { get; }
        bool Bloqueado { get; }
        string MotivoBloqueo { get; }

        /// <summary>La clase hueco de comando para este id.</summary>
        string ClaseComando(string idComando);

        /// <summary>La clase hueco de disponibilidad para este id; en blanco, con documento.</summary>
        string ClaseDisponibilidad(string idDisponibilidad);

        void Registrar(string texto);
        void MostrarAcercaDe();
        object Obtener(string clave);
    }
}
