using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Reportes;

/// <summary>
/// El catálogo compartido del estado fiscal de una factura: la misma regla para la consulta, el
/// diagnóstico y el papel.
/// </summary>
public static partial class FacturasClienteArbol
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

    /// <summary>
    /// La misma regla de <see cref="Clasificar"/> en SQL sobre la factura con el alias dado: da el
    /// número de <see cref="EstadoFiscalFactura"/>. Cada columna entra sólo si la base la tiene.
    /// </summary>
    public static string EstadoFiscalSql(string alias, bool hayCancelada, bool hayEstatusCancelacion, bool hayEstatus, bool hayUuid)
    {
        var cancelada = new List<string>();
        if (hayCancelada) cancelada.Add($"ISNULL({alias}.Cancelada, 0) = 1");
        if (hayEstatus) cancelada.Add($"UPPER(LTRIM(ISNULL({alias}.Estatus, N''))) LIKE N'CANCELAD%'");
        var sb = new System.Text.StringBuilder("(CASE");
        if (cancelada.Count > 0) sb.Append($" WHEN {string.Join(" OR ", cancelada)} THEN {(int)EstadoFiscalFactura.Cancelada}");
        sb.Append(hayUuid
            ? $" WHEN NOT {ComplementoVigente.CondicionTimbradoSql(alias)} THEN {(int)EstadoFiscalFactura.PendienteTimbrar}"
            : $" WHEN 1 = 1 THEN {(int)EstadoFiscalFactura.PendienteTimbrar}");
        if (hayEstatusCancelacion)
            sb.Append($" WHEN UPPER(LTRIM(RTRIM(ISNULL({alias}.EstatusCancelacion, N'')))) = N'ENPROCESO' THEN {(int)EstadoFiscalFactura.EnCancelacion}");
        sb.Append($" ELSE {(int)EstadoFiscalFactura.Timbrada} END)");
        return sb.ToString();
    }

    /// <summary>El estado de <see cref="EstadoFiscalSql"/> como se muestra (<see cref="TextoEstado"/>).</summary>
    public static string EstadoFiscalTextoSql(string alias, bool hayCancelada, bool hayEstatusCancelacion, bool hayEstatus, bool hayUuid)
    {
        var codigo = EstadoFiscalSql(alias, hayCancelada, hayEstatusCancelacion, hayEstatus, hayUuid);
        var casos = ((EstadoFiscalFactura[])Enum.GetValues(typeof(EstadoFiscalFactura)))
            .Select(e => $" WHEN {(int)e} THEN N'{TextoEstado(e)}'");
        return $"(CASE {codigo}{string.Concat(casos)} END)";
    }
}
