namespace IxriZo.Core.Ventas;

/// <summary>Plan de restitución de valor al cancelar un pedido ya pagado.
///
/// Este cálculo es PURO: nada de BD ni de red. Recibe lo que el pedido recorrió en su
/// vida y devuelve qué hay que deshacer y en qué orden. La capa de datos aporta las
/// sumas; aquí sólo reparto y orden.
///
/// Reparto del valor del pedido:
///   1º vale de devoluciones: cubre primero y no se restituye;
///   2º monedero de cliente consumido;
///   3º anticipo aplicado a la venta.
/// El anticipo SOBRANTE — el cobrado y no aplicado — NO se calcula aquí.</summary>
public static class RestitucionCancelacion
{
    /// <summary>Un consumo de monedero del pedido: lo que sirvió y cuánto se le ha
    /// devuelto ya (cancelaciones previas). Lo gastable es lo primero menos lo segundo.</summary>
    public readonly record struct ConsumoMonedero(int IdMonedero, decimal Consumido, decimal YaRestituido);

    /// <summary>Una restitución concreta a un documento del pedido: su id y el monto.</summary>
    public readonly record struct Restitucion(int Id, decimal Monto);

    /// <summary>Plan resultante. `AnticipoSinLugar` es el anticipo aplicado que no se
    /// pudo asignar a ningún recibo del pedido.</summary>
    public sealed record Plan(
        IReadOnlyList<Restitucion> Monederos,
        IReadOnlyList<Restitucion> Anticipos,
        decimal ValeDescontado,
        decimal AnticipoSinLugar)
    {
        /// <summary>Redondeado a céntimos.</summary>
        public decimal TotalMonedero => Redondear(Monederos.Sum(m => m.Monto));
        /// <summary>
        /// Sums are rounded again because the individual amounts can carry more than two decimals.
        /// </summary>
        public decimal TotalAnticipo => Redondear(Anticipos.Sum(a => a.Monto));

        /// <summary>True si no hay nada que deshacer.</summary>
        public bool Vacio => Monederos.Count == 0 && Anticipos.Count == 0 && AnticipoSinLugar <= 0;
    }

    /// <summary>Redondeo a céntimos para importes de dinero.</summary>
    public static decimal Redondear(decimal m)
        => Math.Round(m, 2, MidpointRounding.AwayFromZero);

    /// <summary>Calcula el plan. `consumos` se recorren por id de monedero ascendente.
    /// `anticiposDelPedido`: los recibos con aplicación a este pedido, con su `Aplicado`
    /// (lo cubierto de ese recibo en el pedido).</summary>
    public static Plan Calcular(
        IEnumerable<ConsumoMonedero> consumos,
        decimal valeDeDevoluciones,
        decimal anticipoAplicadoEnLaVenta,
        IEnumerable<AnticipoRecibido> anticiposDelPedido)
    {
        // A negative voucher is clamped to zero, so it never adds value to give back.
        var restante = Math.Max(0, Redondear(valeDeDevoluciones));
        var valeDescontado = restante;

        // ── 1º Monedero consumido: id ascendente.
        var monederos = new List<Restitucion>();
        foreach (var c in (consumos ?? Enumerable.Empty<ConsumoMonedero>()).OrderBy(c => c.IdMonedero))
        {
            // Se resta lo ya devuelto en cancelaciones previas; lo que cubre el vale
            // restante no se restituye al monedero.
            decimal gastable = Math.Max(0, Redondear(c.Consumido - c.YaRestituido));
            // The voucher is spent against wallets in id order, so a lower id wallet absorbs it
            // first. Example: voucher 20 with wallet 1 at 15 and wallet 2 at 10 gives nothing back
            // to wallet 1 and 5 to wallet 2.
            decimal tomado = Math.Min(gastable, restante);
            restante -= tomado;
            decimal pendiente = gastable - tomado;
            if (pendiente > 0) monederos.Add(new Restitucion(c.IdMonedero, pendiente));
        }

        // ── 2º Anticipo aplicado a la venta. El sobrante cobrado y no aplicado no se
        // toca.
        decimal anticipoAplicado = Math.Max(0, Redondear(anticipoAplicadoEnLaVenta));
        // Only voucher left over after every wallet has been served reaches the applied advance.
        // Reordering these steps changes who gets refunded.
        decimal contraVale = Math.Min(anticipoAplicado, restante);
        restante -= contraVale;
        decimal anticipoPendiente = anticipoAplicado - contraVale;

        // ── 3º Repartir lo cubierto de cada recibo entre el pendiente, por orden
        // inverso: lo último aplicado (id descendente) se deshace primero.
        var anticipos = new List<Restitucion>();
        // Inactive receipts and receipts with nothing applied are skipped. Newest ids are undone
        // first, and each one gives back at most its own applied amount.
        foreach (var a in (anticiposDelPedido ?? Enumerable.Empty<AnticipoRecibido>()).Where(a => a.Activo && a.Aplicado > 0).OrderByDescending(a => a.Id))
        {
            // Once the pending amount reaches zero, older receipts are left untouched.
            if (anticipoPendiente <= 0) break;
            // Example: 30 pending against receipts 9 (applied 20) and 7 (applied 25) gives 20 to
            // receipt 9 and 10 to receipt 7.
            decimal outroParte = Math.Min(Redondear(a.Aplicado), anticipoPendiente);
            if (outroParte <= 0) continue;
            anticipos.Add(new Restitucion(a.Id, outroParte));
            anticipoPendiente -= outroParte;
        }

        // ValeDescontado is the part of the voucher actually used up. Example: voucher 50, wallet
        // spend 30, advance 10 leaves restante 10, so 40 is reported as discounted.
        return new Plan(monederos, anticipos, Redondear(valeDescontado - restante), Redondear(Math.Max(0, anticipoPendiente)));
    }
}
