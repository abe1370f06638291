using System;
using System.Collections.Generic;
using System.Globalization;
namespace IxriZo.Core.Recargas;

/// <summary>
/// Representación del resumen de recargas para el Corte X / Reportes.
///
/// Es código puro y determinista (se puede probar sin UI ni base de datos).
///
/// Por qué existe: el resumen del día mostraba un único bloque «Recargas (n):
/// monto - comisión». Cuando el proveedor confirmaba la recarga pero el ticket se cancelaba o no se
/// terminaba, las recargas existen y NO están ni en ventas ni en el corte: el
/// número no cabía en ningún renglón y el cajero no entendía la diferencia
/// contra la base. Ahora el resumen separa lo cobrado de lo entregado y sin cobrar.
///
/// La misma <see cref="ResumenRecargasCorte"/> la usan Corte X y Reportes, así
/// que el desglose queda en un solo lugar y no se puede desfasar entre pantallas.
/// </summary>
public sealed record PresentacionCorteRecargas(
    IReadOnlyList<RenglonCorteRecargas> Cobradas,
    string NotaCobradas,
    RenglonCorteRecargas? SinCobrar,
    string NotaSinCobrar);

/// <summary>Arma el resumen de recargas del Corte X y de Reportes.</summary>
public static class CorteRecargas
{
    /// <summary>Leyenda cuando el resumen SÍ sabe si se cobraron: lo cobrado ya está en ventas.</summary>
    public const string NotaYaEnVentas = "Informativo: ya incluido en ventas.";

    /// <summary>
    /// Leyenda del renglón que <b>no</b> está en ventas. Se muestra junto al
    /// monto y dejando claro que hay que cobrarla.
    /// </summary>
    public const string NotaEntregadasSinCobrar =
        "No están en ventas: el proveedor las entregó y ningún ticket las cobró. " +
        "Se cobran desde Reportes → «Recargas pendientes de cobrar o aclarar».";

    /// <summary>
    /// Arma los renglones del resumen a partir de la consulta de totales.
    ///
    /// <b>Compatibilidad:</b> si la terminal no tiene la columna que registra
    /// la cobranza, <c>SeSabeSiSeCobraron</c> es falso y se conserva el
    /// formato anterior (un solo bloque con todas las recargas aprobadas).
    ///
    /// <b>Cuando SÍ se sabe:</b> el renglón de monto cobrado cuadra con Ventas
    /// del día y el de sin cobrar es lo que faltaba identificar. El renglón
    /// de comisión se conserva igual que siempre: el formato del corte no cambia.
    /// </summary>
    public static PresentacionCorteRecargas Presentar(ResumenRecargasCorte r)
    {
        // Without the column that records collection, the old format is kept: one block with every
        // approved recharge and no uncollected line, so the screen still agrees with terminals
        // that have not been migrated.
        if (!r.SeSabeSiSeCobraron)
        {
            return new PresentacionCorteRecargas(
                Cobradas:
                [
                    new RenglonCorteRecargas(
                        "Recargas (" + r.Aprobadas.ToString(CultureInfo.InvariantCulture) + ")",
                        r.Monto),
                    new RenglonCorteRecargas("Comisión", r.Comision),
                ],
                NotaCobradas: NotaYaEnVentas,
                SinCobrar: null,
                NotaSinCobrar: string.Empty);
        }

        // Capacity 2 matches the two rows always added here: the collected amount and the
        // commission.
        var cobradas = new List<RenglonCorteRecargas>(2)
        {
            new RenglonCorteRecargas(
                "Recargas cobradas (" + r.Cobradas.ToString(CultureInfo.InvariantCulture) + ")",
                r.MontoCobrado),

            // La comisión no se divide por cobrada / sin cobrar: la define el
            // proveedor y no se puede repartir de forma correcta renglón a renglón.
            new RenglonCorteRecargas("Comisión", r.Comision),
        };

        // Past the guard above, SinCobrar is read with .Value, so in this branch the summary must
        // carry a value, or InvalidOperationException is thrown. MontoSinCobrar is read the same
        // way below.
        int n = r.SinCobrar.Value;
        // Zero or a negative count produces no uncollected row and an empty note, so the screen
        // never shows a line "(0)".
        if (n <= 0)
        {
            return new PresentacionCorteRecargas(
                Cobradas: cobradas,
                NotaCobradas: NotaYaEnVentas,
                SinCobrar: null,
                NotaSinCobrar: string.Empty);
        }

        var sinCobrar = new RenglonCorteRecargas(
            "Entregadas SIN COBRAR (" + n.ToString(CultureInfo.InvariantCulture) + ")",
            r.MontoSinCobrar.Value);

        return new PresentacionCorteRecargas(
            Cobradas: cobradas,
            NotaCobradas: NotaYaEnVentas,
            SinCobrar: sinCobrar,
            NotaSinCobrar: NotaEntregadasSinCobrar);
    }

    /// <summary>
    /// La misma presentación, como UNA línea de texto: la usa la versión de
    /// impresora térmica del Corte X. El cajero del corte impreso también
    /// necesita cuadrar con Ventas y ver las que el proveedor entregó sin cobrar.
    /// </summary>
    public static string TextoCorteX(ResumenRecargasCorte r, Func<decimal, string> pesos)
    {
        // With no approved recharges the printed cut omits the recharge line entirely, rather than
        // printing zeros.
        if (r.Aprobadas <= 0) return string.Empty;

        if (!r.SeSabeSiSeCobraron)
        {
            return $"Recargas Emida: {r.Aprobadas} transacciones — Monto: {pesos(r.Monto)}"
                 + $"  /  Comisión: {pesos(r.Comision)}";
        }

        // Cuando SÍ se sabe: el monto cobrado es el que cuadra con Ventas.
        string s = $"Recargas Emida cobradas: {r.Cobradas} — Monto: {pesos(r.MontoCobrado)}"
                 + $"  /  Comisión: {pesos(r.Comision)}";
        // Unlike Presentar, this method tolerates a null SinCobrar or MontoSinCobrar by treating
        // it as zero, so a partial summary still prints.
        if (r.SinCobrar.GetValueOrDefault() > 0)
        {
            s += $"  |  ENTREGADAS SIN COBRAR: {r.SinCobrar} por {pesos(r.MontoSinCobrar.GetValueOrDefault())}";
        }
        return s;
    }
}
