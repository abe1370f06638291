namespace IxriZo.Core.Contabilidad;

/// <summary>Qué CFDI se piden en la descarga masiva: los emitidos o los recibidos por el RFC.</summary>
public enum TipoSolicitudCfdi
{
    Emitidos,
    Recibidos
}
