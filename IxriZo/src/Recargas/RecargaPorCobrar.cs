using System.Data;
using System.Globalization;
using IxriZo.Core.Recargas;
using IxriZo.Recargas.Models;

namespace IxriZo.Recargas;

/// <summary>
/// Una recarga pendiente lista para cobrarse en el ticket, con la comisión que le toca por su categoría.
/// </summary>
public sealed record RecargaPorCobrar(
    string TerminalId,
    string InvoiceNo,
    decimal Monto,
    decimal Comision,
    string Categoria,
    string Referencia,
    string Producto,
    string Autorizacion,
    string TransactionId)
{
    /// <summary>
    /// Arma la recarga desde una fila del listado de pendientes; sin fila o sin monto positivo no hay recarga.
    /// </summary>
    public static RecargaPorCobrar? DesdeFila(DataRow r, EmidaOptions opciones)
    {
        if (r is null)
            return null;

        var monto = !r.Table.Columns.Contains("Monto") || r["Monto"] == DBNull.Value
            ? 0m
            : Convert.ToDecimal(r["Monto"], CultureInfo.InvariantCulture);
        // A missing, null, zero or negative amount yields null, so there is nothing to add to the
        // ticket.
        if (monto <= 0m)
            return null;

        // An unrecognized or empty category becomes Otro and is charged ComisionOtro.
        var categoria = CobroRecarga.Interpretar(Txt("Categoria")).GetValueOrDefault(CategoriaRecarga.Otro);
        var terminal = Txt("TerminalId");

        // The terminal stored on the row wins. The configured terminal is used only when the row's
        // is missing or empty.
        return new RecargaPorCobrar(
            terminal.Length > 0 ? terminal : opciones.TerminalId,
            Txt("Folio"),
            monto,
            CobroRecarga.Comision(categoria, opciones.ComisionRecarga, opciones.ComisionServicio, opciones.ComisionOtro),
            categoria.ToString(),
            Txt("Referencia"),
            Txt("Producto"),
            Txt("Autorizacion"),
            Txt("TransactionId"));

        string Txt(string col)
            => r.Table.Columns.Contains(col) && r[col] != DBNull.Value
                ? Convert.ToString(r[col], CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
    }
}
