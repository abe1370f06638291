using System;
using System.Collections.Generic;
using System.Text;

namespace IxriZo.Core.Recargas;

/// <summary>
/// La recarga que el punto de venta asociará a una venta: la terminal y el folio de donde vino, su comisión
/// y el origen del cobro.
/// </summary>
public readonly record struct RecargaPorLigar(
    string TerminalId,
    int    InvoiceNo,
    decimal Comision,
    OrigenCobroRecarga Origen);

/// <summary>Qué hacer con el vínculo de una recarga y una venta, una vez que se sabe qué traía el registro.</summary>
public readonly record struct PlanVinculoRecarga(AccionVinculoRecarga Accion, string Motivo);

/// <summary>
/// Decide qué hacer con el vínculo entre una fila de recarga y una venta. Sin Avalon, y sin tocar la
/// base: el INSERT y el UPDATE los hace el ejecutor con sus propios parámetros. Se separa por probarla.
/// </summary>
public static class VinculoRecargaVenta
{
    /// <summary>
    /// <paramref name="idVentaActual"/> viene nulo cuando la fila no existe y también cuando no tiene venta
    /// cobrada; <paramref name="existeFila"/> es la que distingue los dos. <paramref name="idVentaNueva"/> es
    /// la venta que está cobrándose ahora.
    /// </summary>
    public static PlanVinculoRecarga Decidir(
        OrigenCobroRecarga origen,
        bool existeFila,
        int? idVentaActual,
        int   idVentaNueva,
        int   folioRecarga,
        string folioVentaActual)
    {
        // Invariant culture keeps the folio free of group separators in the messages.
        string folio = folioRecarga.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Without a row there is nothing to update; the sale still charges the top-up, and the
        // reason is reported to the cashier.
        if (!existeFila)
            return new PlanVinculoRecarga(AccionVinculoRecarga.SinFila,
                "La recarga " + folio + " no está en el registro de recargas de su terminal: el ticket la " +
                "cobra y no queda ligada.");

        // Zero or negative is treated as no sale, the same as null, so such rows are linked like
        // unlinked ones.
        if (idVentaActual is null || idVentaActual.Value <= 0)
            return new PlanVinculoRecarga(AccionVinculoRecarga.Ligar, string.Empty);

        // Same sale again, e.g. a retried save, must not count as charging it a second time.
        if (idVentaActual.Value == idVentaNueva)
            // Ya ligada a esta misma venta: ningún UPDATE.
            return new PlanVinculoRecarga(AccionVinculoRecarga.YaLigada, string.Empty);

        // The ticket folio is preferred because the cashier recognizes it; the internal sale id is
        // shown only when the folio is blank.
        string quien = string.IsNullOrWhiteSpace(folioVentaActual)
                     ? "la venta " + idVentaActual.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                     : "el ticket " + folioVentaActual.Trim();

        // Only a top-up delivered by this terminal may take over an existing link; the old link is
        // replaced by the delivering ticket.
        if (origen == OrigenCobroRecarga.Terminal)
            return new PlanVinculoRecarga(AccionVinculoRecarga.Religar,
                $"La recarga {folio} aparecía ligada a {quien}, que no la entregó (enlace sin terminal de una versión anterior): " +
                "se liga al ticket que la entregó.");

        // Any other origin already charged by a different sale would be a double charge, so the
        // sale must drop the line.
        return new PlanVinculoRecarga(AccionVinculoRecarga.Revertir,
            $"La recarga {folio} ya la cobró {quien}. Este ticket la cobraría dos veces: quite su renglón y vuelva a cobrar.");
    }
}

/// <summary>
/// Lo del renglón de recarga en el ticket, como texto de prueba. El formulario usa lo mismo para los
/// MessageBox: Avalon no se carga en pruebas.
/// </summary>
public static class RenglonRecargaTicket
{
    /// <summary>Una recarga se vende de una en una.</summary>
    public const decimal Cantidad = 1m;

    /// <summary>
    /// Pregunta al quitarlo. Lo que la distingue de quitar cualquier artículo: la recarga ya está entregada
    /// por el proveedor y, si se quita, queda sin cobrar.
    /// </summary>
    public static string TextoQuitar(int folio, string referencia, decimal monto, Func<decimal, string> pesos)
    {
        string nl = Environment.NewLine;
        string esta = string.IsNullOrWhiteSpace(referencia)
                    ? string.Empty
                    : " (" + referencia.Trim() + ")";
        return "Este renglón cobra la recarga " + folio.ToString(System.Globalization.CultureInfo.InvariantCulture) + esta +
               " por " + pesos(monto) + ", " +
               "que el proveedor YA ENTREGÓ y no se puede reversar." + nl + nl +
               "Si se quita, la recarga queda SIN COBRAR: no se liga a esta venta y sale en el corte como " +
               "«entregada sin cobrar». Se puede cobrar después en: " +
               "punto de venta → Reportes → «Recargas pendientes de cobrar o aclarar» " +
               "(o Ctrl+R → «Pendientes de cobrar o aclarar»)." + nl + nl +
               "¿Desea quitarlo?";
    }

    /// <summary>Por qué no se puede editar su cantidad o su precio.</summary>
    public static string TextoNoEditable(int folio, bool esComision)
    {
        string f = folio.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return esComision
            ? "El renglón de la comisión de la recarga " + f + " no se edita: su importe es la comisión configurada. " +
              "Si no se cobra, se puede quitar."
            : "El renglón de la recarga " + f + " no se edita: su cantidad es una y su importe es el que el " +
              "proveedor entregó. Si el cliente no la paga, quite el renglón: la recarga queda sin cobrar y " +
              "se puede cobrar después.";
    }

    /// <summary>
    /// Aviso al descartar un ticket con recargas ya entregadas: folio, referencia e importe de cada una.
    /// Vacío cuando no hay ninguna.
    /// </summary>
    public static string TextoDescartadas(IReadOnlyList<(int, string, decimal)> recargas, Func<decimal, string> pesos)
    {
        // Null and empty both give an empty text, which callers can use as "no warning needed".
        if (recargas is null || recargas.Count == 0) return string.Empty;

        string nl = Environment.NewLine;
        var texto = new StringBuilder();
        // Singular and plural are written apart so one top-up does not read as "LAS 1 RECARGAS".
        texto.Append(recargas.Count == 1
            ? "LA RECARGA YA SE ENTREGÓ y este ticket se está descartando sin cobrarla."
            : $"LAS {recargas.Count} RECARGAS YA SE ENTREGARON y este ticket se está descartando sin cobrarlas.");
        texto.Append(nl).Append(nl);
        foreach (var (folio, referencia, monto) in recargas)
        {
            texto.Append("• Folio del proveedor ").Append(folio.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The reference is optional; without it the line shows only folio and amount.
            if (!string.IsNullOrWhiteSpace(referencia))
                texto.Append(" · ").Append(referencia.Trim());
            texto.Append(" · ").Append(pesos(monto)).Append(nl);
        }
        texto.Append(nl)
             .Append("El saldo ya está entregado y no se puede reversar. Se cobra en: ")
             .Append("punto de venta → Reportes → «Recargas pendientes de cobrar o aclarar» (o Ctrl+R → «Pendientes de cobrar o aclarar»)")
             .Append(". Si no se cobra, queda como pérdida del negocio y sale en el corte.");
        return texto.ToString();
    }
}
