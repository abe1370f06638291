namespace IxriZo.Core.Cajas;

/// <summary>
/// Reconoce la COBRANZA DE CLIENTE en el corte de caja, para distinguirla de
/// una VENTA.
///
/// <para>Se reconoce por la columna declarada, por el origen del documento o,
/// cuando el origen viene vacío, por el motivo.</para>
///
/// <para>Es puro y sin acceso a BD.</para>
/// </summary>
public static class CobranzaCaja
{
    /// <summary>Origen estampado por el cobro de cliente.</summary>
    public const string OrigenCobranzaCliente = "CobranzaCliente";

    /// <summary>Origen estampado por un complemento de pago.</summary>
    public const string OrigenComplementoPago = "ComplementoPago";

    /// <summary>Origen estampado por un complemento de pago con cabecera aparte.</summary>
    public const string OrigenComplementoPagoHdr = "ComplementoPagoHdr";

    /// <summary>Origen estampado cuando el abono llega como movimiento de cliente.</summary>
    public const string OrigenMovimientoCliente = "MovimientoCliente";

    private const string MotivoCobranza = "Cobranza cliente";
    /// <summary>
    /// The trailing space is part of the prefix: a motivo must have "Complemento de pago" followed
    /// by a space.
    /// </summary>
    private const string MotivoComplemento = "Complemento de pago ";

    /// <summary>¿Es complemento de pago? Distingue
    /// <see cref="OrigenComplementoPago"/> y <see cref="OrigenComplementoPagoHdr"/>
    /// de los demás orígenes de cobranza.</summary>
    public static bool EsComplementoDePago(string? origenDocumento)
    {
        string origen = (origenDocumento ?? string.Empty).Trim();
        if (origen.Length == 0)
        {
            return false;
        }

        return origen.Equals(OrigenComplementoPago, StringComparison.OrdinalIgnoreCase)
            || origen.Equals(OrigenComplementoPagoHdr, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ¿Es un origen que SELLA cobranza?
    /// </summary>
    public static bool EsSelloDeCobranza(string? origenDocumento)
    {
        string origen = (origenDocumento ?? string.Empty).Trim();
        if (origen.Length == 0)
        {
            return false;
        }

        return origen.Equals(OrigenCobranzaCliente, StringComparison.OrdinalIgnoreCase)
            || origen.Equals(OrigenComplementoPago, StringComparison.OrdinalIgnoreCase)
            || origen.Equals(OrigenComplementoPagoHdr, StringComparison.OrdinalIgnoreCase)
            || origen.Equals(OrigenMovimientoCliente, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// <c>true</c> si el movimiento es cobranza. La columna
    /// <b>declarada manda</b>; los demás casos caen al criterio de origen/motivo.
    /// </summary>
    public static bool EsCobranza(bool? esCobranzaDeclarado, string? origenDocumento, string? motivo)
    {
        if (esCobranzaDeclarado == true)
        {
            return true;
        }

        return EsCobranza(origenDocumento, motivo);
    }

    /// <summary>
    /// <b>Origen manda sobre el motivo</b>: si hay origen, solo él decide; el
    /// motivo se lee únicamente cuando el origen viene vacío.
    /// </summary>
    public static bool EsCobranza(string? origenDocumento, string? motivo)
    {
        string origen = (origenDocumento ?? string.Empty).Trim();
        // Once there is an origin, the motivo is ignored: an origin that is not a collection stamp
        // means "not a collection" even if the motivo says it is.
        if (origen.Length > 0)
        {
            return EsSelloDeCobranza(origen);
        }

        // Only leading spaces are trimmed: the motivo is compared as a prefix, so trailing text
        // does not matter.
        string texto = (motivo ?? string.Empty).TrimStart();
        if (texto.Length == 0)
        {
            return false;
        }

        return texto.StartsWith(MotivoCobranza, StringComparison.OrdinalIgnoreCase)
            || texto.StartsWith(MotivoComplemento, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// La misma condición en SQL, con alias parametrizables. Un alias vacío
    /// significa que esa columna no participa.
    /// </summary>
    public static string ExprEsCobranza(string? aliasEsCobranza, string? aliasOrigen, string? aliasMotivo)
    {
        bool conDeclarado = !string.IsNullOrWhiteSpace(aliasEsCobranza);
        bool conOrigen = !string.IsNullOrWhiteSpace(aliasOrigen);
        bool conMotivo = !string.IsNullOrWhiteSpace(aliasMotivo);

        if (!conDeclarado && !conOrigen && !conMotivo)
        {
            // With no columns to check, the condition is always false and no row counts as a
            // collection.
            return "(1=0)";
        }

        string porOrigen = conOrigen
            ? $"ISNULL({aliasOrigen}, '') IN (N'{OrigenCobranzaCliente}', N'{OrigenComplementoPago}', " +
              $"N'{OrigenComplementoPagoHdr}', N'{OrigenMovimientoCliente}')"
            : string.Empty;
        string porMotivo = conMotivo
            ? $"(ISNULL({aliasMotivo}, '') LIKE N'{MotivoCobranza}%' OR ISNULL({aliasMotivo}, '') LIKE N'{MotivoComplemento}%')"
            : string.Empty;

        string porDocumento;
        if (conOrigen && conMotivo)
        {
            // This repeats the rule in EsCobranza: a non-empty origin decides alone. SQL does not
            // trim, so an origin made only of spaces is not treated as empty here.
            porDocumento = $"CASE WHEN ISNULL({aliasOrigen}, '') <> '' " +
                           $"THEN CASE WHEN {porOrigen} THEN 1 ELSE 0 END " +
                           $"ELSE CASE WHEN {porMotivo} THEN 1 ELSE 0 END END";
        }
        else if (conOrigen)
        {
            porDocumento = "CASE WHEN " + porOrigen + " THEN 1 ELSE 0 END";
        }
        else if (conMotivo)
        {
            porDocumento = "CASE WHEN " + porMotivo + " THEN 1 ELSE 0 END";
        }
        else
        {
            // This can only happen when just the declared column was given; then that column alone
            // decides.
            porDocumento = "0";
        }

        if (!conDeclarado)
        {
            return "(" + porDocumento + " = 1)";
        }

        // A declared value of 1 wins; NULL or 0 falls back to the document criterion.
        return $"(CASE WHEN ISNULL({aliasEsCobranza}, 0) = 1 THEN 1 ELSE {porDocumento} END = 1)";
    }

    /// <summary>La misma condición sin columna declarada.</summary>
    public static string ExprEsCobranza(string? aliasOrigen, string? aliasMotivo)
        => ExprEsCobranza(string.Empty, aliasOrigen, aliasMotivo);
}
