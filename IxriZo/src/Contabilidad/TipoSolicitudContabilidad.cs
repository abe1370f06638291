namespace IxriZo.Contabilidad;

/// <summary>Para qué pide el SAT las pólizas y los auxiliares (atributo TipoSolicitud del Anexo 24).</summary>
public enum TipoSolicitudContabilidad
{
    /// <summary>Acto de fiscalización («AF»); lleva número de orden.</summary>
    Fiscalizacion,

    /// <summary>Fiscalización compulsa («FC»); lleva número de orden.</summary>
    Compulsa,

    /// <summary>Devolución («DE»); lleva número de trámite.</summary>
    Devolucion,

    /// <summary>Compensación («CO»); lleva número de trámite.</summary>
    Compensacion,
}
