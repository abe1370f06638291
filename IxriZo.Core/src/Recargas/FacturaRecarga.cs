namespace IxriZo.Core.Recargas;

/// <summary>
/// Lo que una venta de recargas o pagos de servicio factura. El monto de la recarga es del proveedor y no de la tienda: no entra a la factura.
///
/// Un ticket puede mezclar ambas cosas, así que la factura se arma solo con los renglones de la tienda, y el aviso le explica al cliente por qué no se factura el total de lo que le cobraron.
/// </summary>
public static class FacturaRecarga
{
    /// <summary>El renglón del proveedor se reconoce por su clave de artículo, "REC", sin importar espacios ni mayúsculas.</summary>
    public static bool EsMontoDelProveedor(string? claveArticulo)
    {
        // A null key counts as empty, so it is never the provider line; "  rec " matches, "RECX"
        // does not.
        return (claveArticulo ?? string.Empty).Trim().Equals("REC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Lo contrario, en la forma que se lee.</summary>
    public static bool SeFactura(string? claveArticulo)
    {
        return !EsMontoDelProveedor(claveArticulo);
    }

    /// <summary>
    /// La misma regla, en la forma de una condición SQL: "el renglón SÍ se factura".
    ///
    /// Se compara con LTRIM/RTRIM + UPPER, el mismo criterio que <see cref="EsMontoDelProveedor"/>.
    /// </summary>
    public static string CondicionSeFacturaSql(string aliasArticulos)
    {
        // Must stay in step with EsMontoDelProveedor; ISNULL makes a NULL key compare as empty, so
        // it is invoiced rather than dropped by the <> test.
        return $"UPPER(LTRIM(RTRIM(ISNULL({aliasArticulos}.Clave, N'')))) <> N'REC'";
    }

    /// <summary>El renglón que sí es del proveedor: el que se excluye.</summary>
    public static string CondicionMontoProveedorSql(string aliasArticulos)
    {
        // Exact complement of CondicionSeFacturaSql, so every line lands in exactly one of the two
        // filters.
        return $"UPPER(LTRIM(RTRIM(ISNULL({aliasArticulos}.Clave, N'')))) = N'REC'";
    }

    /// <summary>
    /// ¿El total de origen ya llevaba el monto del proveedor?
    ///
    /// Solo se puede decidir si los dos totales candidatos difieren al menos un centavo; entonces se queda el que está más cerca del total de origen.
    /// </summary>
    public static bool OrigenLlevabaElMonto(decimal totalSinMonto, decimal totalConMonto, decimal totalOrigen)
    {
        // Ties go to "without": if both candidates are equally close, or differ by under a cent,
        // the answer is false. Example: 100 vs 130 against an origin of 128 gives true.
        return Math.Abs(totalConMonto - totalSinMonto) >= 0.01m
            && Math.Abs(totalConMonto - totalOrigen) < Math.Abs(totalSinMonto - totalOrigen);
    }

    /// <summary>
    /// Qué se factura de un ticket, y qué se le dice a la gente.
    ///
    /// Sin monto del proveedor, el ticket se factura normal. Si solo trae el monto del proveedor, no se factura. Si todavía tiene saldo pendiente, se factura cuando se liquide. En cualquier otro caso se factura sin la recarga, con el aviso correspondiente.
    /// </summary>
    public static Decision Decidir(TicketConRecarga t)
    {
        // Negative amounts clamp to zero and are rounded half away from zero, so 0.004 becomes 0
        // and takes the plain invoicing path.
        var montoProveedor = decimal.Round(Math.Max(0m, t.MontoProveedor), 2, MidpointRounding.AwayFromZero);
        if (montoProveedor <= 0m)
        {
            return new Decision(Veredicto.SinRecarga, 0m, string.Empty, string.Empty);
        }
        // Checked before the balance, so a ticket that only carries the provider amount is
        // reported as not invoiceable even if it is still owed.
        if (t.RenglonesFacturables <= 0)
        {
            return new Decision(Veredicto.SoloRecarga, montoProveedor, MotivoSoloRecarga(t.Folio), string.Empty);
        }

        // A null balance counts as paid; anything up to half a cent is treated as rounding noise.
        if (t.SaldoPendiente is decimal saldo && saldo > 0.005m)
        {
            return new Decision(Veredicto.ConSaldo, montoProveedor, MotivoConSaldo(t.Folio, montoProveedor), string.Empty);
        }

        return new Decision(Veredicto.SeFacturaSinRecarga, montoProveedor, string.Empty, AvisoSinRecarga(montoProveedor));
    }

    public static string MotivoSoloRecarga(string? folio)
    {
        return "El ticket" + FolioTexto(folio) + " solo trae el monto de recargas o pagos de servicio, que es dinero del proveedor: no se factura. "
            + "El comprobante lo emite la compañía que presta el servicio (la telefónica, CFE, Telmex…).";
    }

    public static string MotivoConSaldo(string? folio, decimal montoProveedor)
    {
        return $"El ticket{FolioTexto(folio)} lleva {CapturaRecarga.Pesos(montoProveedor)} de recargas o pagos de servicio y todavía se debe: "
            + "se factura cuando se liquide. La factura lleva solo lo de la tienda, así que su complemento de pago no podría cubrir el pago de la recarga.";
    }

    public static string AvisoSinRecarga(decimal montoProveedor)
    {
        return "El monto de las recargas o pagos de servicio (" + CapturaRecarga.Pesos(montoProveedor) + ") es del proveedor y no entra a la factura; la comisión de la tienda sí.";
    }

    /// <summary>
    /// Lo de un conjunto de tickets: cuáles se quitan, cuánto es del proveedor y el aviso para el cliente final.
    ///
    /// Los tickets que no se facturan se quitan completos; de los demás solo se suma el monto del proveedor que queda fuera de la factura.
    /// </summary>
    public static DecisionLote DecidirLote(IEnumerable<TicketConRecarga> tickets)
    {
        var quitados = new List<(TicketConRecarga Ticket, Veredicto Veredicto)>();
        var montoExcluido = 0m;
        foreach (var t in tickets ?? Enumerable.Empty<TicketConRecarga>())
        {
            var d = Decidir(t);
            // SinRecarga is neither removed nor summed, so plain tickets leave no trace in the
            // batch result.
            switch (d.Veredicto)
            {
                case Veredicto.SeFacturaSinRecarga:
                    // Each amount is already rounded to cents by Decidir; the final rounding only
                    // guards the total.
                    montoExcluido += d.MontoProveedor;
                    break;
                case Veredicto.SoloRecarga:
                case Veredicto.ConSaldo:
                    quitados.Add((t, d.Veredicto));
                    break;
            }
        }

        var detalles = new List<string>();
        var apartados = quitados.Where(q => q.Veredicto == Veredicto.SoloRecarga).Select(q => q.Ticket.Folio).ToList();
        var pendientes = quitados.Where(q => q.Veredicto == Veredicto.ConSaldo).Select(q => q.Ticket.Folio).ToList();
        // Notice lines follow a fixed order (provider-only, pending, excluded amount) and are
        // joined with newlines; an empty batch yields an empty notice.
        if (apartados.Count > 0)
        {
            detalles.Add($"{Cuenta(apartados.Count)} no {(apartados.Count == 1 ? "entra" : "entran")}: solo {(apartados.Count == 1 ? "trae" : "traen")} " +
                         $"recargas o pagos de servicio, que son del proveedor ({Folios(apartados)}).");
        }

        if (pendientes.Count > 0)
        {
            detalles.Add($"{Cuenta(pendientes.Count)} con recargas todavía se {(pendientes.Count == 1 ? "debe" : "deben")}: " +
                         $"se {(pendientes.Count == 1 ? "factura" : "facturan")} cuando se liquiden ({Folios(pendientes)}).");
        }

        if (montoExcluido > 0m)
        {
            detalles.Add("El monto de las recargas y pagos de servicio de los demás (" + CapturaRecarga.Pesos(montoExcluido) +
                         ") es del proveedor y no entra a la factura; la comisión de la tienda sí.");
        }

        return new DecisionLote(quitados, decimal.Round(montoExcluido, 2, MidpointRounding.AwayFromZero), string.Join("\n", detalles));
    }

    private static string FolioTexto(string? folio)
    {
        return string.IsNullOrWhiteSpace(folio) ? string.Empty : " " + folio.Trim();
    }

    private static string Cuenta(int n)
    {
        return n == 1 ? "1 ticket" : $"{n} tickets";
    }

    private static string Folios(List<string?> folios)
    {
        var limpios = folios.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!.Trim()).ToList();
        if (limpios.Count == 0)
        {
            return "sin folio";
        }
        // At most ten folios are listed; 13 folios show the first ten and " y 3 más".
        return limpios.Count <= 10
            ? string.Join(", ", limpios)
            : string.Join(", ", limpios.Take(10)) + $" y {limpios.Count - 10} más";
    }

    public readonly record struct TicketConRecarga(
        int IdVenta,
        string? Folio,
        decimal MontoProveedor,
        int RenglonesFacturables,
        decimal? SaldoPendiente);

    public enum Veredicto
    {
        SinRecarga = 0,
        SeFacturaSinRecarga = 1,
        SoloRecarga = 2,
        ConSaldo = 3,
    }

    public readonly record struct Decision(Veredicto Veredicto, decimal MontoProveedor, string Motivo, string Aviso)
    {
        public bool SeFactura => Veredicto is Veredicto.SinRecarga or Veredicto.SeFacturaSinRecarga;
    }

    public readonly record struct DecisionLote(
        IReadOnlyList<(TicketConRecarga Ticket, Veredicto Veredicto)> Quitados,
        decimal MontoExcluido,
        string Aviso);
}
