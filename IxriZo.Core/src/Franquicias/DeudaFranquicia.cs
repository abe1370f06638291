using IxriZo.Core.Contabilidad;

namespace IxriZo.Core.Franquicias;

/// <summary>
/// Lo que una franquicia debe, leído de las pólizas que ya están hechas.
/// </summary>
/// <remarks>
/// <para>
/// La deuda de una franquicia es lo que se le vendió y no se le ha cobrado, y lo
/// que se le vendió lo registran estas mismas pólizas. Así que no se guarda: se
/// lee cada vez.
/// </para>
/// </remarks>
public sealed record DeudaFranquicia(
    decimal Credito,
    IReadOnlyList<(decimal TasaIva, string CuentaIva, decimal Importe)> IvaNoCobrado,
    string CuentaCxc)
{
    /// <summary>
    /// Lee la deuda de la franquicia de sus partidas ya asentadas.
    /// </summary>
    /// <remarks>
    /// El crédito es el cargo de lo que se le vendió menos lo que se le ha cancelado
    /// por devolución, nunca menor que cero.
    /// </remarks>
    public static DeudaFranquicia Leer(IEnumerable<PartidaFranquicia> partidas)
    {
        List<PartidaFranquicia> todas = partidas?.ToList() ?? new List<PartidaFranquicia>();

        decimal costo = todas
            .Where(p => p.Concepto == "Venta a franquicia — CxC (precio + IVA)")
            .Sum(p => p.Cargo);

        decimal canceladoPorDevolucion = todas
            .Where(p => p.Concepto == "Cancela CxC por devolución")
            .Sum(p => p.Abono);

        // POR TASA y por cuenta: sumar tasas distintas en una sola mezclaría
        // importes que no se cobran igual.
        List<(decimal TasaIva, string CuentaIva, decimal Importe)> porCobrar = todas
            .Select(p => (Partida: p, Tasa: PolizaIngresosPlan.TasaDeConceptoNoCobrado(p.Concepto)))
            .Where(x => x.Tasa.HasValue)
            .GroupBy(x => (Tasa: x.Tasa!.Value, x.Partida.Cuenta))
            .Select(g => (TasaIva: g.Key.Tasa, CuentaIva: g.Key.Cuenta,
                Importe: Math.Round(g.Sum(x => x.Partida.Abono - x.Partida.Cargo), 2)))
            .Where(x => x.Importe > decimal.Zero)
            .OrderByDescending(x => x.TasaIva)
            .ToList();

        // La cuenta por cobrar del cliente: la de la póliza de venta más reciente
        // que la tenga.
        string? cuentaCxc = todas
            .Where(p => p.Concepto == "Venta a franquicia — CxC (precio + IVA)" && p.Cargo > decimal.Zero)
            .OrderByDescending(p => p.IdPoliza)
            .Select(p => p.Cuenta)
            .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c));

        // Never negative: e.g. debits of 1160 and returns of 1300 give 0, not -140. CuentaCxc can
        // be null when no sale line has an account.
        return new DeudaFranquicia(
            Credito: Math.Round(Math.Max(0, costo - canceladoPorDevolucion), 2),
            IvaNoCobrado: porCobrar,
            CuentaCxc: cuentaCxc!);
    }

    /// <summary>
    /// Lo que de cada tasa se hace cobrable con un cobro de éste tamaño, descontando lo
    /// que ya se reclasificó en cobros anteriores.
    /// </summary>
    /// <remarks>
    /// Usa la misma fórmula que <see cref="PolizaCobroClientePlan.IvaQueSeCobra"/>, para
    /// que el aviso y la póliza digan la misma cosa.
    /// </remarks>
    public IReadOnlyList<(decimal TasaIva, string CuentaIva, decimal ImporteSinIva)> IvaQueSeCobra(
        decimal cobradoAntes,
        decimal cobro,
        IReadOnlyDictionary<decimal, decimal> yaReclasificado)
    {
        return PolizaCobroClientePlan.IvaQueSeCobra(
            IvaNoCobrado.Select(t => new IvaNoCobradoVenta(
                t.TasaIva, t.CuentaIva, t.Importe,
                yaReclasificado != null && yaReclasificado.TryGetValue(t.TasaIva, out var ya) ? ya : 0m)),
            Credito, cobradoAntes, cobro);
    }
}
