using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Reportes;

/// <summary>
/// El catálogo compartido del estado fiscal de una factura: la misma regla para la consulta, el
/// diagnóstico y el papel.
/// </summary>
public static class FacturasClienteArbol
{
    /// <summary>
    /// El estado fiscal por sus campos: cancelada (por la marca o por el estatus) antes que todo, aunque
    /// no se haya timbrado; sin UUID timbrado, pendiente; con la cancelación en proceso, en cancelación;
    /// si no, timbrada.
    /// </summary>
    public static EstadoFiscalFactura Clasificar(string? uuid, bool? cancelada, string? estatusCancelacion, string? estatus)
    {
        if (cancelada == true || (estatus ?? "").Trim().StartsWith("Cancelad", StringComparison.OrdinalIgnoreCase))
            return EstadoFiscalFactura.Cancelada;
        if (!ComplementoVigente.Timbrado(uuid))
            return EstadoFiscalFactura.PendienteTimbrar;
        if (string.Equals((estatusCancelacion ?? "").Trim(), "EnProceso", StringComparison.OrdinalIgnoreCase))
            return EstadoFiscalFactura.EnCancelacion;
        return EstadoFiscalFactura.Timbrada;
    }

    /// <summary>El estado como se muestra.</summary>
    public static string TextoEstado(EstadoFiscalFactura estado) => estado switch
    {
        EstadoFiscalFactura.Timbrada => "Timbrada",
        EstadoFiscalFactura.EnCancelacion => "En proceso de cancelación",
        EstadoFiscalFactura.Cancelada => "Cancelada",
        _ => "Pendiente de timbrar"
    };

    /// <summary>Lo que un pago o una nota abona a su factura: nada si se canceló.</summary>
    public static decimal ImporteAbono(AbonoFactura abono) => abono.Cancelado ? 0m : abono.Importe;
}
