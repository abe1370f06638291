namespace IxriZo.Core.Contabilidad;

/// <summary>Qué movimientos de los libros de terceros entran a su póliza.</summary>
public enum AlcanceTerceros
{
    /// <summary>Solo lo que ningún otro motor contabiliza.</summary>
    SoloLoNoContabilizado,
    /// <summary>Incluye también los cobros de clientes.</summary>
    IncluyeCobroDeClientes
}
