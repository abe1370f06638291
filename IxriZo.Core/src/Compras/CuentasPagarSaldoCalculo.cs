/*
 * Sorts accounts-payable movements into charges, credits or neutral entries, and turns that
 * sorting into a running balance and totals, in memory and as T-SQL expressions. Classification by
 * concept is the core. The two-argument Clasificar falls back on the stored movement type only
 * when the concept is not one of the canonical names. Saldo, TotalCargos and TotalAbonos skip
 * inactive movements and use that overload. The SQL builders repeat the same concept lists as CASE
 * branches so a query can compute the sign of each row.
 */
namespace IxriZo.Core.Compras;

public static class CuentasPagarSaldoCalculo
{
    public const string Compra = "Compra";
    public const string Pago = "Pago";
    public const string Bonificacion = "Bonificacion";
    public const string SaldoInicial = "SaldoInicial";
    public const string OtrosCargos = "OtrosCargos";
    public const string OtrosAbonos = "OtrosAbonos";
    public const string ComplementoPago = "ComplementoPago";
    public const string NotaCredito = "NotaCredito";
    public const string NotaDebito = "NotaDebito";
    public const string Descuento = "Descuento";
    public const string CompraContado = "CompraContado";
    public const string PagoContado = "PagoContado";
    public const string CancelacionCompra = "CancelacionCompra";
    public const string CancelacionPago = "CancelacionPago";
    public const string DevolucionMercancia = "DevolucionMercancia";
    public const string CancelacionDevolucion = "CancelacionDevolucion";
    public const string CancelacionNotaCredito = "CancelacionNotaCredito";
    public const string SaldoFavorEnviado = "SaldoFavorEnviado";
    public const string SaldoFavorRecibido = "SaldoFavorRecibido";

    /// <summary>
    /// EsCanonico scans this array, so a new concept constant must also be listed here. Otherwise
    /// the two-argument Clasificar treats it as unknown and consults the legacy type.
    /// </summary>
    public static readonly string[] Canonicos =
    [
        Compra, Pago, Bonificacion, SaldoInicial, OtrosCargos, OtrosAbonos,
        ComplementoPago, NotaCredito, NotaDebito, Descuento, CompraContado,
        PagoContado, CancelacionCompra, CancelacionPago, DevolucionMercancia,
        CancelacionDevolucion, SaldoFavorEnviado, SaldoFavorRecibido,
        CancelacionNotaCredito,
    ];

    /// <summary>
    /// Cargo adds the amount to the balance owed, Abono subtracts it, and Neutro leaves it
    /// unchanged.
    /// </summary>
    public enum Naturaleza
    {
        Cargo = 0,
        Abono = 1,
        Neutro = 2,
    }

    public readonly struct Movimiento
    {
        public string Concepto { get; }
        public decimal Monto { get; }
        public bool Activo { get; }
        public string TipoMovimiento { get; }

        public Movimiento(string concepto, decimal monto, bool activo = true)
            : this(concepto, monto, activo, null)
        {
        }

        public Movimiento(string concepto, decimal monto, bool activo, string? tipoMovimiento)
        {
            // Null strings become empty, so the classifiers never receive null from a Movimiento.
            Concepto = concepto ?? string.Empty;
            Monto = monto;
            Activo = activo;
            TipoMovimiento = tipoMovimiento ?? string.Empty;
        }
    }

    /// Concepto canónico reconocido exacto.
    public static bool EsCanonico(string? concepto)
    {
        // The match is trimmed but case-sensitive: " Pago " is canonical, "pago" is not.
        var c = (concepto ?? string.Empty).Trim();
        if (c.Length == 0)
        {
            return false;
        }

        foreach (var canonico in Canonicos)
        {
            if (string.Equals(c, canonico, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any unlisted or empty concept falls to Cargo and therefore increases the balance.
    /// </summary>
    public static Naturaleza Clasificar(string? concepto) => (concepto ?? string.Empty).Trim() switch
    {
        Pago or ComplementoPago or NotaCredito or OtrosAbonos or Bonificacion
            or Descuento or CancelacionCompra or DevolucionMercancia or SaldoFavorRecibido => Naturaleza.Abono,

        PagoContado or CompraContado => Naturaleza.Neutro,

        // Compra, SaldoInicial, OtrosCargos, NotaDebito, CancelacionPago,
        // CancelacionDevolucion, SaldoFavorEnviado, CancelacionNotaCredito
        _ => Naturaleza.Cargo,
    };

    public static Naturaleza Clasificar(string? concepto, string? tipoMovimiento)
    {
        // A canonical concept wins even if the type disagrees: concept "Pago" with type "Cargo" is
        // still Abono.
        if (EsCanonico(concepto))
        {
            return Clasificar(concepto);
        }

        // The type is compared case-insensitively. For example, concept "Ajuste" with type "abono"
        // gives Abono, while a blank type ends at Clasificar(concepto) and gives Cargo.
        var legacy = (tipoMovimiento ?? string.Empty).Trim();
        if (string.Equals(legacy, nameof(Naturaleza.Abono), StringComparison.OrdinalIgnoreCase))
        {
            return Naturaleza.Abono;
        }

        if (string.Equals(legacy, nameof(Naturaleza.Cargo), StringComparison.OrdinalIgnoreCase))
        {
            return Naturaleza.Cargo;
        }

        return Clasificar(concepto);
    }

    /// <summary>
    /// Only the concept is consulted here, not a legacy type. Example: 1000 with Compra 250 gives
    /// 1250, with Pago 250 gives 750, and with PagoContado 250 stays 1000.
    /// </summary>
    public static decimal NuevoSaldo(decimal saldoAnterior, string? concepto, decimal monto) =>
        Clasificar(concepto) switch
        {
            Naturaleza.Cargo => saldoAnterior + monto,
            Naturaleza.Abono => saldoAnterior - monto,
            _ => saldoAnterior,
        };

    /// <summary>
    /// Example: Compra 500, Pago 200, an inactive Compra 100 and PagoContado 50 give 300. A null
    /// sequence gives 0.
    /// </summary>
    public static decimal Saldo(IEnumerable<Movimiento>? movimientos)
    {
        decimal saldo = 0m;
        if (movimientos is null)
        {
            return saldo;
        }

        foreach (var m in movimientos)
        {
            if (!m.Activo)
            {
                continue;
            }

            saldo = Clasificar(m.Concepto, m.TipoMovimiento) switch
            {
                Naturaleza.Cargo => saldo + m.Monto,
                Naturaleza.Abono => saldo - m.Monto,
                _ => saldo,
            };
        }

        return saldo;
    }

    /// <summary>
    /// Neutral and inactive movements are excluded. For the same list, Saldo equals TotalCargos
    /// minus TotalAbonos.
    /// </summary>
    public static decimal TotalCargos(IEnumerable<Movimiento>? movimientos)
    {
        decimal total = 0m;
        if (movimientos is null)
        {
            return total;
        }

        foreach (var m in movimientos)
        {
            if (m.Activo && Clasificar(m.Concepto, m.TipoMovimiento) == Naturaleza.Cargo)
            {
                total += m.Monto;
            }
        }

        return total;
    }

    public static decimal TotalAbonos(IEnumerable<Movimiento>? movimientos)
    {
        decimal total = 0m;
        if (movimientos is null)
        {
            return total;
        }

        foreach (var m in movimientos)
        {
            if (m.Activo && Clasificar(m.Concepto, m.TipoMovimiento) == Naturaleza.Abono)
            {
                total += m.Monto;
            }
        }

        return total;
    }

    /// Expresión SQL que da el signo (1, -1 o 0) de un movimiento.
    public static string ExpresionSignoSql(string colConcepto, string colTipo)
    {
        // ISNULL with LTRIM(RTRIM) mirrors the null-to-empty and Trim handling done in C#.
        var conceptoTrim = $"LTRIM(RTRIM(ISNULL({colConcepto}, '')))";
        var tipoTrim = $"LTRIM(RTRIM(ISNULL({colTipo}, '')))";

        // The concept lists are tested first and the type only afterwards. This matches the C#
        // fallback: an unknown concept gives -1 only when the type is 'Abono', and 1 otherwise.
        return $"CASE WHEN {conceptoTrim} IN (N'{Pago}', N'{ComplementoPago}', N'{NotaCredito}', N'{Bonificacion}', " +
               $"N'{OtrosAbonos}', N'{Descuento}', N'{CancelacionCompra}', " +
               $"N'{DevolucionMercancia}', N'{SaldoFavorRecibido}') THEN -1 " +
               $"WHEN {conceptoTrim} IN (N'{CompraContado}', N'{PagoContado}') THEN 0 " +
               $"WHEN {conceptoTrim} IN (N'{Compra}', N'{SaldoInicial}', N'{OtrosCargos}', N'{NotaDebito}', " +
               $"N'{CancelacionPago}', N'{CancelacionDevolucion}', N'{SaldoFavorEnviado}', N'{CancelacionNotaCredito}') THEN 1 " +
               $"WHEN {tipoTrim} = N'Abono' THEN -1 " +
               "ELSE 1 END";
    }

    /// <summary>
    /// A null amount contributes 0. The expression itself does not consider whether a movement is
    /// active.
    /// </summary>
    public static string ExpresionSaldoSql(string colConcepto, string colTipo, string colMonto) =>
        $"({ExpresionSignoSql(colConcepto, colTipo)}) * ISNULL({colMonto}, 0)";

    /// <summary>
    /// A row is flagged with 1 when the stored type contradicts the computed sign, e.g. concept
    /// Pago (-1) stored as 'Cargo'. Non-canonical concepts take their sign from the type, so only
    /// canonical concepts can be flagged. Neutral ones, with sign 0, never are.
    /// </summary>
    public static string ExpresionTipoContradiceSql(string colConcepto, string colTipo)
    {
        var signo = ExpresionSignoSql(colConcepto, colTipo);
        var tipoTrim = $"LTRIM(RTRIM(ISNULL({colTipo}, '')))";
        return $"CASE WHEN ({signo}) = -1 AND {tipoTrim} = N'Cargo' THEN 1 WHEN ({signo}) = 1 AND {tipoTrim} = N'Abono' THEN 1 ELSE 0 END";
    }
}
