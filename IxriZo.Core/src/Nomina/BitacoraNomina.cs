/*
 * Builds the Spanish audit-trail text for payroll: string keys for actions and entities, plus
 * formatters that turn already-resolved values (receipt or loan id, worker name, dates, amounts)
 * into one readable sentence. Every number and date is formatted with the invariant culture, so
 * the text does not change with the server's locale. Private helpers put placeholders in place of
 * blank names, blank types and missing dates. The methods share no state and can be called in any
 * order.
 */
using System.Globalization;

namespace IxriZo.Core.Nomina;

/// <summary>
/// Rastros de auditoría de Nómina. Recibe sólo datos ya resueltos (nombre del
/// trabajador, número de recibo) y arma la glosa legible.
/// </summary>
public static class BitacoraNomina
{
    public const string AccionHoraExtraEliminada = "NominaHoraExtraEliminada";
    public const string AccionIncapacidadEliminada = "NominaIncapacidadEliminada";
    public const string AccionFaltaEliminada = "NominaFaltaPermisoEliminada";
    public const string AccionPrestamoCancelado = "NominaPrestamoCancelado";
    public const string AccionUmaSalarioMinimo = "NominaUmaSalarioMinimoGlobal";

    public const string EntidadRecibo = "NominaRecibo";
    public const string EntidadPrestamo = "NominaPrestamo";
    public const string EntidadTablasFiscales = "NominaTablasFiscales";

    /// <summary>
    /// Passed to every ToString here, so decimals always use '.' and thousands use ',', whatever
    /// the current culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Only the receipt id changes; the rest of the message is fixed text.
    /// </summary>
    public static string MensajeReciboTimbrado(int idRecibo)
        => "El recibo " + idRecibo.ToString(Inv)
           + " ya está TIMBRADO: no se captura, recalcula ni borra nada en él (horas extra, incidencias, préstamos, detalle). "
           + "Si el cálculo estaba mal, se cancela ante el SAT y se sustituye.";

    /// <summary>
    /// "0.##" drops trailing zeros: 2.50 hours prints as "2.5", and 3 prints as "3".
    /// </summary>
    public static string DetalleHoraExtra(int idRecibo, string empleado, DateTime semana, decimal horas)
        => $"Recibo {idRecibo.ToString(Inv)} ({Nombre(empleado)}): se eliminó la semana del {Fecha(semana)} con {horas.ToString("0.##", Inv)} horas extra.";

    /// <summary>
    /// The type is wrapped in «» by Texto, and a null start or end date prints as "sin fecha".
    /// </summary>
    public static string DetalleIncapacidad(int idRecibo, string empleado, string? tipo, DateTime? inicio, DateTime? fin, int dias)
        => $"Recibo {idRecibo.ToString(Inv)} ({Nombre(empleado)}): se eliminó la incapacidad {Texto(tipo)} "
           + $"del {Fecha(inicio)} al {Fecha(fin)}, {dias.ToString(Inv)} día(s).";

    public static string DetalleFalta(int idRecibo, string empleado, string? tipo, DateTime? inicio, DateTime? fin, int dias)
        => $"Recibo {idRecibo.ToString(Inv)} ({Nombre(empleado)}): se eliminó {Texto(tipo)} del {Fecha(inicio)} al {Fecha(fin)}, {dias.ToString(Inv)} día(s).";

    /// <summary>
    /// The '$' before each interpolation hole is a literal dollar sign; for example, a montoTotal
    /// of 12345.6 prints as "$12,345.60".
    /// </summary>
    public static string DetallePrestamo(int idPrestamo, string empleado, decimal montoTotal, int aplicadas, int parcialidades, decimal saldo)
        => $"Préstamo {idPrestamo.ToString(Inv)} ({Nombre(empleado)}) cancelado: monto ${Dinero(montoTotal)}, "
           + $"{aplicadas.ToString(Inv)} de {parcialidades.ToString(Inv)} parcialidades aplicadas; deja de descontarse un saldo de "
           + $"${Dinero(saldo)}.";

    public static string DetalleUmaSalarioMinimo(decimal uma, decimal salarioMinimo, IEnumerable<ValorAnterior> anteriores)
    {
        // A null list is treated as empty and produces the "no values" sentence.
        var antes = (anteriores ?? Enumerable.Empty<ValorAnterior>()).ToList();
        // The values are sorted by key (ordinal), then by store, then by box, with null ids
        // counted as 0. The same set therefore gives the same text whatever order it arrives in. A
        // blank value prints as "(vacío)".
        var borrados = antes.Count == 0
            ? "No había valores propios por caja o tienda."
            : "Valores que se retiran: " + string.Join("; ", antes
                .OrderBy(x => x.Clave, StringComparer.Ordinal)
                .ThenBy(x => x.IdTienda ?? 0)
                .ThenBy(x => x.IdCaja ?? 0)
                .Select(x => $"{x.Clave} {Lugar(x.IdTienda, x.IdCaja)} = {(string.IsNullOrWhiteSpace(x.Valor) ? "(vacío)" : x.Valor.Trim())}")) + ".";
        // UMA and minimum wage always show exactly two decimals, with no thousands separator.
        return $"UMA {uma.ToString("0.00", Inv)} y salario mínimo {salarioMinimo.ToString("0.00", Inv)}, uno para todo el negocio. {borrados}";
    }

    /// <summary>Dónde aplicaba el valor por caja o tienda. Sin caja ni tienda = todas las cajas.</summary>
    public static string Lugar(int? idTienda, int? idCaja)
        => idCaja is > 0 ? "(caja " + idCaja.Value.ToString(Inv) + ")"
           : idTienda is > 0 ? "(tienda " + idTienda.Value.ToString(Inv) + ")"
           : "(todas las cajas)";

    private static string Nombre(string? s) => string.IsNullOrWhiteSpace(s) ? "sin nombre" : s.Trim();
    private static string Texto(string? s) => string.IsNullOrWhiteSpace(s) ? "sin tipo" : "«" + s.Trim() + "»";
    /// <summary>
    /// Day/month/four-digit year, with a null date shown as "sin fecha".
    /// </summary>
    private static string Fecha(DateTime? d) => d is { } x ? x.ToString("dd/MM/yyyy", Inv) : "sin fecha";
    private static string Dinero(decimal v) => v.ToString("#,##0.00", Inv);

    /// <summary>Valor que tenía un registro antes de borrarlo o cancelarlo.</summary>
    public sealed record ValorAnterior(string Clave, int? IdTienda, int? IdCaja, string Valor);
}
