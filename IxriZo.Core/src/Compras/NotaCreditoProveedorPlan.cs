using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// Cuánto de la cuenta de un proveedor lleva su nota de crédito, y a qué compras.
///
/// LA REGLA DE NEGOCIO, en una frase
///
///     La nota de crédito de un proveedor no se amarra a una compra
///     específica. El sistema puede mostrar a qué facturas podría aplicarse;
///     lo que no se aplique le baja el saldo al proveedor igual.
///
/// De ahí salen los dos números:
///     Aplicado  = cuánto se reparte a compras con saldo pendiente.
///     Remanente = cuánto queda a favor del negocio y le baja el saldo igual.
///
/// El reparto va de la compra más vieja a la más nueva: lo que queda por pagar
/// se cubre, y lo que no alcanza se queda a favor sin ligarse a ninguna compra.
/// </summary>
public static class NotaCreditoProveedorPlan
{
    /// <summary>
    /// Every rounding in this class uses this precision, including the amount comparisons.
    /// </summary>
    public const int Decimales = 2;

    /// <summary>
    /// El <c>SubTipo</c> de la NCR que documenta una DEVOLUCIÓN registrada en la
    /// cuenta de cargos del proveedor.
    /// </summary>
    public const string SubTipoDevolucion = "DEVOLUCION";

    /// <summary>Plan de aplicación de una nota sobre las compras abiertas de un proveedor.</summary>
    /// <param name="importeNota">Total de la nota de crédito.</param>
    /// <param name="compras">Compras del proveedor; solo se usan las que tienen saldo pendiente.</param>
    /// <param name="yaAplicado">
    /// Lo que <em>esta misma nota</em> ya tiene aplicado a compras. Default 0: la
    /// nota todavía no se aplica. Con él, volver a planear una nota ya aplicada
    /// no reparte otra vez lo que ya se repartió.
    /// </param>
    public static PlanNota Planear(
        decimal importeNota,
        IEnumerable<CompraAbierta> compras,
        decimal yaAplicado = 0m)
    {
        // A negative note amount is treated as zero and takes the "no amount" exit.
        var disponible = Redondear(Max0(importeNota));
        if (disponible <= 0)
            return new PlanNota(Array.Empty<AplicacionNota>(), 0m, 0m,
                "La nota no tiene importe: no hay nada que acreditar.");

        // Lo aplicado POR ESTA NOTA resta de entrada: lo que ESTA nota todavía
        // no tiene aplicado es `disponible − yaAplicado`.
        var quedaPorAplicar = Redondear(disponible - Max0(yaAplicado));
        // When yaAplicado is at or above the note's total, nothing is left to split. Example: a
        // note of 100.00 with 100.00 already applied returns no applications and a zero remainder,
        // never a negative one.
        if (quedaPorAplicar <= 0)
            return new PlanNota(Array.Empty<AplicacionNota>(), 0m, 0m,
                "Esta nota ya está aplicada por completo. Volver a aplicarla le bajaría al proveedor una deuda que él no acreditó dos veces.");

        // A null purchase list counts as empty. Purchases with IdCompra ≤ 0 are skipped. So are
        // purchases whose balance rounds to zero at two decimals, such as 0.004. Sorting by date,
        // then id, makes the same input always produce the same split.
        var abiertas = (compras ?? Array.Empty<CompraAbierta>())
            .Where(c => c.IdCompra > 0 && Redondear(c.SaldoPendiente) > 0)
            .OrderBy(c => c.Fecha)       // lo más viejo primero
            .ThenBy(c => c.IdCompra)     // desempate estable
            .ToList();

        // With no open purchases, the whole unapplied amount becomes remainder.
        if (abiertas.Count == 0)
            return new PlanNota(Array.Empty<AplicacionNota>(), 0m, quedaPorAplicar,
                $"Este proveedor no tiene compras con saldo: los {Fmt(quedaPorAplicar)} de la nota quedan a favor y bajan su saldo igual.");

        var aplicaciones = new List<AplicacionNota>();
        var restante = quedaPorAplicar;
        foreach (var c in abiertas)
        {
            // Stops once the note is spent, so later purchases get no zero-amount entries.
            if (restante <= 0) break;
            // Each purchase takes the smaller of what is left and its rounded balance, so no
            // purchase is covered beyond what it owes. Example: 150.00 against balances 100.00
            // then 80.00 gives 100.00 and 50.00, with 0 left over.
            var aplicar = Redondear(Math.Min(restante, Redondear(c.SaldoPendiente)));
            if (aplicar <= 0) continue;
            aplicaciones.Add(new AplicacionNota(c.IdCompra, aplicar));
            restante = Redondear(restante - aplicar);
        }

        // Applied is summed from the entries actually produced. Each entry is at most what
        // remained, so the remainder is never negative, and Aplicado + Remanente always equals
        // quedaPorAplicar, not the note's total.
        var aplicado = Redondear(aplicaciones.Sum(a => a.Importe));
        var remanente = Redondear(quedaPorAplicar - aplicado);

        string motivo = remanente > 0
            ? $"Se aplican {Fmt(aplicado)} a {aplicaciones.Count} compra(s); quedan {Fmt(remanente)} a " +
              $"favor del negocio, que bajan el saldo del proveedor aunque no se casen con ninguna factura."
            : $"Se aplican {Fmt(aplicado)} a {aplicaciones.Count} compra(s): la nota queda cubierta.";

        return new PlanNota(aplicaciones, aplicado, remanente, motivo);
    }

    /// <summary>
    /// El plan no inventa ni pierde plata: lo repartido más lo que queda a favor
    /// es exactamente lo disponible.
    /// </summary>
    /// <param name="aplicado">Lo que el plan acaba de repartir.</param>
    public static bool Cuadra(decimal disponible, decimal aplicado, decimal remanente)
        => Math.Abs(Redondear(disponible) - Redondear(aplicado + remanente)) <= 0.005m;

    /// <summary>
    /// Valida la LIGA entre una nota de crédito y la devolución que documenta.
    /// Devuelve "" si la liga se puede guardar, o el mensaje por el que no.
    /// </summary>
    /// <remarks>
    /// Una nota de devolución no se reparte entre compras: la devolución ya abonó
    /// a su compra, y repartirla otra vez sería acreditar dos veces.
    /// </remarks>
    public static string ValidarLiga(
        int idProveedorNota,
        decimal importeNota,
        string subTipo,
        int aplicacionesCapturadas,
        DevolucionADocumentar dev)
    {
        // The subtype is trimmed and compared case-insensitively, and null counts as empty. The
        // checks run in order, so only the first failing rule is reported.
        if (!string.Equals((subTipo ?? "").Trim(), SubTipoDevolucion, StringComparison.OrdinalIgnoreCase))
            return "Solo una nota de DEVOLUCIÓN documenta una devolución registrada.";
        if (!dev.Existe)
            return "No se encontró esa devolución en la cuenta del proveedor.";
        if (dev.IdProveedor != idProveedorNota)
            return "Esa devolución es de otro proveedor.";
        if (!dev.Activa)
            return "Esa devolución está desactivada en la cuenta del proveedor: no hay qué documentar.";
        // This allows at most one note per return, because a second note would lower the
        // supplier's balance again for the same return.
        if (dev.YaDocumentada)
            return "Esa devolución ya la documenta otra nota de crédito. Una devolución lleva a lo más una nota: otra le volvería a bajar al proveedor una deuda que ya bajó.";
        if (aplicacionesCapturadas > 0)
            return "La nota que documenta una devolución no se aplica a compras: la devolución ya abonó a su compra.";
        // Both amounts are rounded to two decimals before comparing. Example: 100.004 and 100.00
        // count as equal.
        if (Redondear(Redondear(importeNota) - Redondear(dev.Importe)) != 0m)
            return $"La nota es por {Fmt(importeNota)} y la devolución abonó {Fmt(dev.Importe)}. La nota que documenta una " +
                   "devolución tiene que ser por lo mismo. Si el proveedor acreditó de MÁS, capture la diferencia como una nota de AJUSTE; si acreditó de MENOS, como «Otros cargos» en su cuenta.";
        return "";
    }

    private static decimal Max0(decimal v) => v > 0 ? v : 0m;
    /// <summary>
    /// Midpoints round away from zero. Example: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Redondear(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture gives comma thousands and a dot decimal. Example: 1234.5 prints as
    /// "1,234.50" on any machine.
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Una compra del proveedor con su saldo pendiente ya calculado.</summary>
    public readonly record struct CompraAbierta(int IdCompra, DateTime Fecha, decimal SaldoPendiente);

    /// <summary>Aplicación calculada por el plan: cuánto de la nota va a una compra.</summary>
    public readonly record struct AplicacionNota(int IdCompra, decimal Importe);

    /// <param name="Aplicaciones">Reparto sugerido compra por compra.</param>
    /// <param name="Aplicado">Total repartido a compras (≤ importe de la nota).</param>
    /// <param name="Remanente">Lo que queda sin compra — a favor del negocio, baja el saldo igual.</param>
    /// <param name="Motivo">Texto legible para mostrar al usuario.</param>
    public readonly record struct PlanNota(
        IReadOnlyList<AplicacionNota> Aplicaciones,
        decimal Aplicado,
        decimal Remanente,
        string Motivo)
    {
        /// <summary>True si queda algo que no se amarró a ninguna compra.</summary>
        public bool HayRemanente => Remanente > 0;
    }

    /// <summary>
    /// Estado de una devolución registrada en la cuenta de cargos del proveedor,
    /// para decidir si una nota de crédito puede documentarla — a lo más una nota
    /// por devolución.
    /// </summary>
    public readonly record struct DevolucionADocumentar(
        bool Existe,
        int IdProveedor,
        bool Activa,
        bool YaDocumentada,
        decimal Importe);
}
