namespace IxriZo.Core.Fiscal;

/// <summary>
/// Marchamo de «un ticket, una factura viva» al timbrar fiscalmente.
///
/// ============================ CONTRATO ============================
/// Se juega UN solo INGRESO por ticket (facturado) en el momento de TIMBRAR.
///
/// Un registro pendiente sin timbrar cuyo ticket ya es amparado por una
/// factura viva es un ticket que se va a facturar dos veces: se rechaza.
/// ==================================================================
/// </summary>
public static class TimbradoUnicoTicket
{
    /// <summary>
    /// Qué factura hermana ampara el ticket, y su UUID para el mensaje.
    /// </summary>
    public sealed record Hermana(
        int IdFactura,
        string Documento,
        string Uuid,
        bool Cancelada,
        bool Timbrada,
        bool CancelacionEnProceso,
        bool EsParcial,
        bool EsEgreso);

    /// <summary>
    /// Un egreso (nota de crédito) no es un segundo ingreso del ticket: es el
    /// ajuste de esa factura, y por definición su ticket tiene una viva.
    /// `TipoComprobante` manda; la serie es respaldo.
    /// </summary>
    public static bool EsEgreso(string tipoComprobante, string serie)
    {
        // A non-blank TipoComprobante decides alone, so "I" with series "NC01" is not a credit
        // note; the series prefix counts only when the type is blank.
        var tc = (tipoComprobante ?? string.Empty).Trim();
        if (tc.Length > 0)
            return string.Equals(tc, "E", StringComparison.OrdinalIgnoreCase);
        return (serie ?? string.Empty).TrimStart()
            .StartsWith("NC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ¿Se puede timbrar esta factura? Tolerancia a CERO con una hermana viva.
    /// Función pura: el caller resuelve las hermanas.
    /// </summary>
    public static Veredicto Decidir(
        bool estaEsEgreso,
        bool estaEsParcial,
        IEnumerable<Hermana> hermanas)
    {
        // Credit notes skip the sibling check entirely, since their ticket always has a live
        // invoice.
        if (estaEsEgreso)
            return new Veredicto(true,
                "Es una nota de crédito: su ticket tiene, por definición, una factura viva.",
                null);

        // Only a sibling that is stamped, not cancelled and not a credit note blocks stamping;
        // when this invoice is partial, partial siblings are skipped. A null list counts as empty.
        var choca = (hermanas ?? Enumerable.Empty<Hermana>())
            .Where(h => !h.Cancelada && h.Timbrada && !h.EsEgreso
                        // Parcial contra parcial no choca aquí.
                        && !(estaEsParcial && h.EsParcial))
            .OrderBy(h => h.IdFactura)
            .FirstOrDefault();

        if (choca is null)
            return new Veredicto(true, "Ningún ticket de esta factura tiene otra factura viva.", null);

        // Falls back to "#" plus the id, e.g. "#42", when the sibling has no document number.
        var cual = string.IsNullOrWhiteSpace(choca.Documento) ? $"#{choca.IdFactura}" : choca.Documento.Trim();
        // A sibling whose cancellation is still in process with the SAT still blocks, because it
        // stays valid until confirmed; the message tells the user to wait rather than cancel.
        var motivo = choca.CancelacionEnProceso
            ? $"No se timbra: el ticket ya está amparado por la factura {cual} (UUID {choca.Uuid}), cuya cancelación "
              + "está EN PROCESO ante el SAT. Timbrar ahora dejaría dos CFDI vigentes por la misma venta. Espere a que el "
              + "SAT confirme la cancelación y vuelva a intentar."
            : $"No se timbra: el ticket ya está amparado por la factura {cual} (UUID {choca.Uuid}), vigente ante el "
              + $"SAT. Timbrar esta dejaría dos CFDI por la misma venta. Si esta factura pendiente sobra, cancélela; si la que sobra es "
              + $"{cual}, cancélela primero.";
        return new Veredicto(false, motivo, choca);
    }

    public sealed record Veredicto(bool Procede, string Motivo, Hermana? Choca);
}
