namespace IxriZo.Core.Inventario;

/// <summary>Cómo quedó un escaneo o captura del conteo físico.</summary>
public enum EscaneoEstado
{
    Aceptado,
    SinCambio,
    SinCantidad,
    CantidadNegativa,
    CantidadFueraDeRango,
    FactorNoDisponible,
    ConteoNoEditable,
}
