namespace IxriZo.Core.Fiscal;

/// <summary>
/// Qué vías de liga hacia `facturas` y qué tablas relacionadas tiene el esquema.
/// </summary>
public readonly record struct EsquemaFacturacion(
    bool FacturaIdVenta,
    bool FacturaOrigen,
    bool TablaPuente,
    bool FacturaCancelada,
    bool BanderaVenta,
    bool TablaPartidas,
    bool TablaFueraDeGlobal = false)
{
    /// <summary>Basta UNA liga (las tres son vías alternativas).</summary>
    public bool AlgunaLiga => FacturaIdVenta || FacturaOrigen || TablaPuente;
}
