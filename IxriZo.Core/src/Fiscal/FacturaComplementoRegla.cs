namespace IxriZo.Core.Fiscal;

/// <summary>
/// La regla de QUÉ facturas se le ofrecen al contador para un complemento de pago, como función pura.
///
/// Existe para que la lista la decida UN predicado que una prueba sin SQL puede barrer ENTERO, y para
/// que el SQL de <c>ObtenerFacturasParaComplemento</c> derive de la misma regla
/// (<see cref="CondicionListaSql"/>).
/// </summary>
public static class FacturaComplementoRegla
{
    /// <summary>Clave del método de pago en parcialidades o diferido, el que lleva complemento de pago.</summary>
    public const string MetodoPpd = "PPD";

    /// <summary>¿El método de pago es PPD? Ignora espacios al final y mayúsculas, con la misma forma que ya usaba el SQL.</summary>
    public static bool EsPpd(string? metodoPago)
        => string.Equals((metodoPago ?? string.Empty).TrimEnd(), MetodoPpd,
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Esta factura CABE en la lista de "¿a cuál factura le debo un complemento?"?
    /// </summary>
    /// <remarks>
    /// Una factura cancelada no entra: sobre ella no cabe ningún complemento.
    /// </remarks>
    public static bool EntraALaLista(string? uuid, string? metodoPago, bool cancelada)
        => ComplementoVigente.Timbrado(uuid) && EsPpd(metodoPago) && !cancelada;

    /// <summary>
    /// Lo que le falta por cobrar a la factura. No repite la aritmética: la delega a
    /// <see cref="ComplementoPagoPlan.SaldoVigente"/>.
    /// </summary>
    public static decimal Pendiente(decimal total, decimal pagado, decimal notasCredito)
        => ComplementoPagoPlan.SaldoVigente(total, pagado, notasCredito);

    /// <summary>
    /// El predicado completo que usa la página: entra a la lista, el cliente existe y queda saldo pendiente.
    /// </summary>
    public static bool SeOfrece(string? uuid, string? metodoPago, bool cancelada, bool clienteExiste,
                                decimal total, decimal pagado, decimal notasCredito)
        => EntraALaLista(uuid, metodoPago, cancelada)
            && clienteExiste
            && Pendiente(total, pagado, notasCredito) > 0m;

    /// <summary>
    /// El MISMO predicado de <see cref="EntraALaLista"/>, escrito como condición de T-SQL sobre un
    /// alias, para el <c>WHERE</c> de <c>ObtenerFacturasParaComplemento</c>.
    /// </summary>
    /// <remarks>
    /// Una cancelación desconocida (<c>NULL</c>) se toma como no cancelada: <c>ISNULL(Cancelada, 0) = 0</c>.
    /// </remarks>
    /// <param name="alias">Alias de la tabla de facturas en el <c>FROM</c>.</param>
    /// <param name="tieneCancelada">
    /// Cuando es <c>false</c> no se incluye la condición de cancelación.
    /// </param>
    public static string CondicionListaSql(string alias, bool tieneCancelada = true)
    {
        // The stamped-invoice condition comes from the same source as the in-memory rule, so the
        // list and the query cannot drift apart.
        var c      = ComplementoVigente.CondicionTimbradoSql(alias);
        var a      = alias.Trim();
        // Omitted when the table has no Cancelada column. A NULL value counts as not cancelled.
        var canc   = tieneCancelada ? $" AND ISNULL({a}.Cancelada, 0) = 0" : string.Empty;
        // Upper-casing here matches the case-insensitive comparison in EsPpd. Trailing spaces rely
        // on the T-SQL rule that ignores them in equality, which mirrors the TrimEnd in the C#
        // code.
        return $"({c} AND UPPER(ISNULL({a}.MetodoPago, N'')) = N'{MetodoPpd}'{canc})";
    }
}
