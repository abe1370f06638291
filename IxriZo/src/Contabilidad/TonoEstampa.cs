namespace IxriZo.Contabilidad;

/// <summary>El color de la estampa de una póliza impresa.</summary>
public enum TonoEstampa
{
    /// <summary>Sin estampa.</summary>
    Ninguno,

    /// <summary>Anulada: ya no cuenta.</summary>
    Advertencia,

    /// <summary>Preliminar o contra-póliza: hay que leerla con cuidado.</summary>
    Atencion,

    /// <summary>Un dato que conviene ver (periodo de ajuste).</summary>
    Informativo,
}
