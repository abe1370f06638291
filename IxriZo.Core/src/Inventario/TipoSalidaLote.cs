namespace IxriZo.Core.Inventario;

/// <summary>Qué clase de salida toma los lotes (la venta y la producción exigen lote vigente).</summary>
public enum TipoSalidaLote
{
    Venta,
    Produccion,
    Merma,
    Desperdicio,
    AjusteSalida,
    Traspaso,
    ConteoFisico,
}
