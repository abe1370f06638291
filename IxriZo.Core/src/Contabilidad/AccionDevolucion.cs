namespace IxriZo.Core.Contabilidad;

/// <summary>Qué hacer con la póliza de una devolución de venta según el estado contable de su venta.</summary>
public enum AccionDevolucion
{
    /// <summary>Se asienta.</summary>
    Asentar,
    /// <summary>La venta se canceló: nada que asentar.</summary>
    VentaCancelada,
    /// <summary>El ingreso de su venta aún no se contabiliza: espera.</summary>
    EsperaSuVenta
}
