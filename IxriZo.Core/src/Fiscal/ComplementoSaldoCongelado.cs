using System.Globalization;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Evita timbrar un complemento de pago con una parcialidad que ya no le
/// toca. El SAT lo rechaza con: «No se
/// permite la emisión del CFDI de pago, existe una relación de comprobante
/// no válida: Para documentos relacionados de tipo parcialidades se
/// requiere que sean asociados comprobantes de tipo pagos que hayan sido
/// emitidos con posterioridad al de PARCIALIDAD o SALDO INICIAL
/// (4232/CFDI40150)».
///
/// El complemento guarda una FOTO de los saldos de sus facturas
/// (<c>NumParcialidad</c>/<c>ImpSaldoAnt</c>, tomada por
/// <c>ComplementoPagoPlan.PagosArmados</c> cuando el operador le dio a
/// <b>Guardar</b>). Timbrarlo después usa esa
/// foto aunque <c>ComplementoPagoPlan.PagosVigentes</c> ya suma otro
/// complemento timbrado al saldo pagado de esa factura.
/// </summary>
public static class ComplementoSaldoCongelado
{
    /// <summary>Renglón congelado del complemento: la parcialidad y el
    /// saldo anterior que tomó PagosArmados para la factura al
    /// guardarlo.</summary>
    public sealed record Renglon(
        int IdFactura,
        string? Documento,
        int? NumParcialidad,
        decimal? ImpSaldoAnt);

    /// <summary>Lo que el complemento necesita saber de una factura: su
    /// total, cuánto se le pagó y se le abonó con notas de crédito con lo
    /// que <b>hay timbrado ahora</b> (no con la foto del guardado), y
    /// cuántas parcialidades hay timbradas.</summary>
    public sealed record EstadoFactura(
        decimal Total,
        decimal PagadoTimbrado,
        decimal NotasCredito,
        int ParcialidadesTimbradas);

    /// <summary>Holgura de redondeo entre el guardado (centavos redondeados
    /// por renglón) y el cálculo de ahora: 1 centavo.</summary>
    public const decimal Tolerancia = 0.01m;

    /// <summary>
    /// Compara la foto del guardado contra el estado de cada factura y
    /// regresa el mensaje para el diálogo «Confirmar pagos y emitir»,
    /// o <c>null</c> si todo cuadra (o si ningún renglón trae parcialidad
    /// y saldo guardados).
    /// </summary>
    public static string? Revisar(
        IEnumerable<Renglon> renglones,
        Func<int, EstadoFactura?> estadoDe)
    {
        // Renglones without an invoice id above zero, a saved installment number, or a saved prior
        // balance are skipped, so an empty or null list yields null.
        var problemas = new List<string>();
        var facturas = (renglones ?? Array.Empty<Renglon>()).Where(
            r => r is not null && r.IdFactura > 0 && r.NumParcialidad is not null
                && r.ImpSaldoAnt is not null)
                .GroupBy(r => r.IdFactura)
                .OrderBy(g => g.Key);
        foreach (var g in facturas)
        {
            // When one invoice appears in several renglones, only the lowest saved installment
            // number is checked against today's state.
            var renglon = g.OrderBy(r => r.NumParcialidad!.Value).First();
            // Invoices are processed in ascending id order, so the problems in the message always
            // appear in a stable order.
            var estado = estadoDe(g.Key);
            if (estado is null)
            {
                continue; // se perdió la factura: la generación ya dice el error correcto
            }

            // Factura.NumParcialidad trae lo timbrado ANTES del complemento
            // que se va a timbrar: la parcialidad que le toca HOY es una más.
            var delCuenta = Math.Max(0, estado.ParcialidadesTimbradas) + 1;
            // The balance is recomputed from what is stamped today, not from the saved snapshot.
            // For example, a total of 1,000 with 400 already stamped and no credit notes leaves
            // 600 today, even if the complement saved 1,000.
            var saldoHoy = ComplementoPagoPlan.SaldoVigente(estado.Total, estado.PagadoTimbrado, estado.NotasCredito);
            // Both the installment number and the prior balance must match. For example, a saved
            // balance of 600.00 against 600.01 today still matches within the one-cent tolerance,
            // but 600.02 does not.
            var cuadra = renglon.NumParcialidad!.Value == delCuenta
                && Math.Abs(renglon.ImpSaldoAnt!.Value - saldoHoy) <= Tolerancia;
            if (cuadra)
            {
                continue;
            }

            // A blank document number falls back to the invoice id, such as "#42", so every
            // problem names an invoice.
            var etiqueta = string.IsNullOrWhiteSpace(renglon.Documento)
                ? $"#{g.Key}"
                : renglon.Documento!.Trim();
            problemas.Add($"factura {etiqueta}: el complemento dice parcialidad "
                + $"{renglon.NumParcialidad} con saldo anterior {M(renglon.ImpSaldoAnt!.Value)}, "
                + $"y hoy le toca la parcialidad {delCuenta} con saldo {M(saldoHoy)}");
        }

        if (problemas.Count == 0)
        {
            return null;
        }

        return "No se timbra el complemento: desde que se guardó, sus facturas "
            + "cambiaron (otro complemento timbrado o una nota de crédito). "
            + string.Join("; ", problemas)
            + ". Ábralo y vuelva a guardarlo para recalcular los saldos de hoy; "
            + "timbrarlo así le diría al SAT una parcialidad que no es.";
    }

    /// <summary>
    /// The invariant culture keeps the amounts formatted as "$1,234.50" no matter what regional
    /// settings the machine has.
    /// </summary>
    private static string M(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);
}
