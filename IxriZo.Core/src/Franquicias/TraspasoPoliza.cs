using IxriZo.Core.Contabilidad;

namespace IxriZo.Core.Franquicias;

/// <summary>
/// Pólizas de contabilidad de los movimientos de mercancía ENTRE la fábrica (matriz) y una
/// sucursal/franquicia. <b>PURO:</b> no sabe de SQL ni de UI — entrega al llamador:
///  <list type="number">
///   <item><b>QUÉ cuentas usar está parametrizado</b> (<see cref="Cuentas"/>): el IVA NO se
///   calcula aquí — la póliza trabaja con el IVA ya calculado que entrega el llamador.</item>
///   <item><b>CUÁNTO se carga y se abona en cada cuenta</b> (<see cref="Poliza"/>).</item>
///  </list>
/// </summary>
public static class TraspasoPoliza
{
    /// <summary>Concepto estable de la <b>CxC por cobrar</b> al embarcar una venta a crédito.</summary>
    public const string ConceptoCxc = "Venta a franquicia — CxC (precio + IVA)";

    /// <summary>Concepto estable de la <b>cancelación de la CxC</b> por devolución de una venta a crédito.</summary>
    public const string ConceptoCxcCancelada = "Cancela CxC por devolución";

    /// <summary>Concepto estable de la <b>mercancía entregada en consignación</b> (cuenta 115.06).</summary>
    public const string ConceptoMercanciaEnTerceros = "Mercancía en consignación (en poder de la franquicia)";

    /// <summary>Concepto estable de las <b>ventas-reserva</b> (consignación).</summary>
    public const string ConceptoVentasReservaAnterior = "Ventas-reserva (consignación, derecho a devolución)";

    /// <summary>Concepto estable de la <b>utilidad diferida</b> (consignación) — se libera al liquidarse la venta.</summary>
    public const string ConceptoUtilidadDiferidaAnterior = "Utilidad diferida (consignación)";

    /// <summary>Tipo de traspaso que cambia la póliza (con qué cuenta se carga la salida de fábrica).</summary>
    public enum TipoTraspaso
    {
        /// <summary>De almacén a almacén de la misma empresa (la mercancía no cambia de dueño): sin acreedor.</summary>
        TraspasoInterno,
        /// <summary>Venta firme a la franquicia a PRECIO DE TRANSFERENCIA.</summary>
        VentaFirme,
        /// <summary>En consignación: la mercancía a 115.06 a COSTO (no se reconoce venta ni utilidad).</summary>
        VentaConsignacion,
    }

    /// <summary>
    /// IVA de una tasa, <b>ya calculado</b>.
    /// </summary>
    public readonly record struct IvaTasa(decimal Tasa, decimal Importe);

    /// <summary>
    /// Cuentas que rellena el llamador. Sin valor por defecto <b>a propósito</b>: cuál es
    /// "la cuenta de Ventas" o "la de IVA" lo decide la parametrización.
    /// </summary>
    /// <param name="InvFabrica">Inventarios de la fábrica — de dónde sale la mercancía o a dónde vuelve la devolución.</param>
    /// <param name="InvTienda">Inventarios del <b>almacén</b> que recibe, en el traspaso interno.</param>
    /// <param name="CxcFranquicia">La franquicia como cliente — solo en VENTA FIRME a crédito.</param>
    /// <param name="IvaTrasladado">El IVA trasladado genérico — respaldo cuando no hay cuenta por tasa.</param>
    /// <param name="Ventas">Ventas — en VENTA FIRME y en la liberación de utilidad.</param>
    /// <param name="CostoVentas">Costo de la venta, al costo real de fábrica.</param>
    /// <param name="VentasReserva">Ventas-reserva de consignación.</param>
    /// <param name="UtilidadDiferida">Utilidad por realizar en consignación.</param>
    public sealed record Cuentas(
        string InvFabrica, string InvTienda, string CxcFranquicia,
        string IvaTrasladado, string Ventas, string CostoVentas,
        string VentasReserva, string UtilidadDiferida)
    {
        /// <summary>
        /// Cuenta 115.06 (Mercancía en consignación): solo en consignación.
        /// </summary>
        public string MercanciasEnTerceros { get; init; } = "";

        /// <summary>
        /// IVA <b>no cobrado</b> por tasa; tiene prioridad sobre el trasladado.
        /// </summary>
        public IReadOnlyDictionary<decimal, string> IvaNoCobrado { get; init; } = new Dictionary<decimal, string>();

        /// <summary>
        /// IVA <b>trasladado</b> por tasa. Si falta una tasa, retrocede a <see cref="IvaTrasladado"/> genérica.
        /// </summary>
        public IReadOnlyDictionary<decimal, string> IvaTrasladadoPorTasa { get; init; } = new Dictionary<decimal, string>();

        /// <summary>
        /// Cuenta <b>de Ingreso</b> del 0%. Vacía: la base al 0% se queda en <see cref="Ventas"/>.
        /// </summary>
        public string VentasTasa0 { get; init; } = "";

        /// <summary>
        /// Cuenta <b>de Ingreso</b> de Exentos. Vacía: la base exenta se queda en <see cref="Ventas"/>.
        /// </summary>
        public string VentasExentas { get; init; } = "";
    }

    /// <summary>Renglón de la póliza: cargo o abono a una cuenta.</summary>
    public sealed record Partida(string Cuenta, string Concepto, decimal Cargo, decimal Abono);

    /// <summary>Póliza armada: sus partidas y los totales para comprobar que cuadra.</summary>
    public sealed record Poliza(IReadOnlyList<Partida> Partidas)
    {
        /// <summary>
        /// Each total is rounded to cents after summing, so the balance check compares the same
        /// cent amounts that are shown.
        /// </summary>
        public decimal TotalCargos => Math.Round(Partidas.Sum(p => p.Cargo), 2);

        public decimal TotalAbonos => Math.Round(Partidas.Sum(p => p.Abono), 2);

        public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 2);

        /// <summary>Cuadra con tolerancia de un centavo.</summary>
        public bool Cuadra => Math.Abs(Descuadre) <= 0.01m;

        /// <summary>Suma de cargos a una cuenta.</summary>
        public decimal Cargo(string cuenta) => Math.Round(Partidas.Where(p => p.Cuenta == cuenta).Sum(p => p.Cargo), 2);

        /// <summary>Suma de abonos a una cuenta.</summary>
        public decimal Abono(string cuenta) => Math.Round(Partidas.Where(p => p.Cuenta == cuenta).Sum(p => p.Abono), 2);
    }

    /// <summary>
    /// Guardrail: nombres de rol que faltan para este tipo de traspaso — lista VACÍA si el
    /// movimiento es armable.
    /// <para>Qué exige cada tipo (usado por <see cref="ConstruirEmbarque"/>):</para>
    /// <list type="bullet">
    /// <item><description><b>Venta firme:</b> <c>CxcFranquicia</c>, <c>Ventas</c>,
    /// <c>CostoVentas</c>, <c>InvFabrica</c>, más una cuenta de IVA (por tasa o la genérica
    /// <c>IvaTrasladado</c>) por cada tasa con importe.</description></item>
    /// <item><description><b>Venta a consignación:</b> <c>MercanciasEnTerceros</c> e <c>InvFabrica</c>.</description></item>
    /// <item><description><b>Traspaso interno:</b> las dos cuentas de inventario.</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<string> Faltantes(TipoTraspaso tipo, Cuentas c, IEnumerable<IvaTasa> iva)
    {
        // An empty list means the movement can be built; the order of the names follows the order
        // of the checks.
        var f = new List<string>();

        switch (tipo)
        {
            case TipoTraspaso.TraspasoInterno:
                Cuy(c.InvTienda, "INVENTARIOS (del almacén destino)");
                Cuy(c.InvFabrica, "INVENTARIOS (del almacén origen)");
                break;

            case TipoTraspaso.VentaConsignacion:
                Cuy(c.MercanciasEnTerceros, "MERCANCIAS_EN_TERCEROS (115.06)");
                Cuy(c.InvFabrica, "INVENTARIOS (del almacén origen)");
                break;

            // Any value other than the two cases above is treated as a firm sale.
            default: // VentaFirme
                Cuy(c.CxcFranquicia, "CLIENTES");
                Cuy(c.Ventas, "VENTAS");
                Cuy(c.CostoVentas, "COSTO_VENTAS");
                Cuy(c.InvFabrica, "INVENTARIOS (del almacén origen)");
                // A null IVA list is read as no IVA, and then only the four fixed roles are
                // checked.
                foreach (var t in iva ?? Enumerable.Empty<IvaTasa>())
                {
                    // Only rates with a positive amount need an account; a rate with zero or
                    // negative IVA never makes the list even if no account resolves for it.
                    if (t.Importe > 0 && string.IsNullOrWhiteSpace(CuentaIva(c, t.Tasa).Cuenta))
                        f.Add($"IVA_NO_COBRADO_{Math.Round(t.Tasa * 100m):0}");
                }

                break;
        }

        return f;

        // Acumula el nombre del rol si la cuenta falta.
        void Cuy(string? cta, string rol)
        {
            if (string.IsNullOrWhiteSpace(cta)) f.Add(rol);
        }
    }

    /// <summary>
    /// Guardrail de la <b>liquidación</b> de una venta en consignación: lo mismo que la venta
    /// firme salvo la cuenta de inventario de fábrica, más la 115.06.
    /// </summary>
    public static IReadOnlyList<string> FaltantesLiquidacion(Cuentas c, IEnumerable<IvaTasa> iva)
    {
        // The "x" placeholder only satisfies the InvFabrica check, since liquidation takes cost
        // from 115.06 rather than factory inventory; the VentaFirme rules still apply to every
        // other role, including one IVA account per rate with a positive amount.
        var f = Faltantes(TipoTraspaso.VentaFirme, c with { InvFabrica = "x" }, iva).ToList();
        if (string.IsNullOrWhiteSpace(c.MercanciasEnTerceros))
            f.Add("MERCANCIAS_EN_TERCEROS (115.06)");
        return f;
    }

    /// <summary>
    /// Póliza del <b>EMBARQUE</b>.
    /// <list type="bullet">
    /// <item><description><see cref="TipoTraspaso.TraspasoInterno"/>: 2 partidas — entrada al
    /// destino, salida de la fábrica, al costo y sin acreedor.</description></item>
    /// <item><description><see cref="TipoTraspaso.VentaFirme"/>: CxC = precio + IVA; ventas
    /// (desglosadas por clase si vienen <paramref name="clases"/>); IVA por tasa; costo al real;
    /// salida de fábrica.</description></item>
    /// <item><description><see cref="TipoTraspaso.VentaConsignacion"/>: 2 partidas — 115.06 y
    /// salida, al costo (ni venta, ni utilidad, ni IVA).</description></item>
    /// </list>
    /// </summary>
    /// <param name="costoReal">Costo real de fábrica de TODO el embarque, redondeado a dos decimales.</param>
    /// <param name="precioTransferencia">Precio de transferencia de TODO el embarque. Solo lo usa
    /// <see cref="TipoTraspaso.VentaFirme"/>.</param>
    /// <param name="iva">IVA por tasa; se agrupa por tasa y las tasas sin importe se omiten.</param>
    /// <param name="clases">Base por clase de IVA; omitida = todo el precio va a Ventas.</param>
    public static Poliza ConstruirEmbarque(
        TipoTraspaso tipo, decimal costoReal, decimal precioTransferencia,
        IReadOnlyList<IvaTasa> iva, Cuentas c, IReadOnlyList<BaseClaseIva>? clases = null)
    {
        // Cost is rounded to cents before use, so the charge and the credit are the same amount
        // and the entry balances.
        costoReal = Math.Round(costoReal, 2);
        var p = new List<Partida>();

        // Internal transfers and consignment carry cost only, with no sale, IVA or profit; the
        // transfer price and the IVA are ignored in both.
        switch (tipo)
        {
            case TipoTraspaso.TraspasoInterno:
                p.Add(new Partida(c.InvTienda, "Traspaso interno — entrada a tienda", costoReal, 0m));
                p.Add(new Partida(c.InvFabrica, "Traspaso interno — salida de fábrica", 0m, costoReal));
                return new Poliza(p);

            case TipoTraspaso.VentaConsignacion:
                p.Add(new Partida(c.MercanciasEnTerceros, ConceptoMercanciaEnTerceros, costoReal, 0m));
                p.Add(new Partida(c.InvFabrica, "Salida de inventario de fábrica a consignación", 0m, costoReal));
                return new Poliza(p);

            default: // VentaFirme
                return VentaACredito(
                    costoReal, precioTransferencia, iva, c,
                    c.InvFabrica, "Ventas a precio de transferencia",
                    "Salida de inventario de fábrica", clases);
        }
    }

    /// <summary>
    /// <b>Venta de lo consignado</b>: mismo asiento que la venta a crédito, salvo que el costo
    /// sale de la 115.06 y no del inventario de fábrica.
    /// </summary>
    /// <param name="costoVendido">Costo de lo vendido.</param>
    /// <param name="precioVendido">Precio de lo vendido (la CxC va por este monto + IVA).</param>
    /// <param name="iva">IVA por tasa.</param>
    /// <param name="clases">Base por clase de IVA; omitida = todo el precio va a Ventas.</param>
    public static Poliza ConstruirVentaConsignacion(
        decimal costoVendido, decimal precioVendido, IReadOnlyList<IvaTasa> iva, Cuentas c,
        IReadOnlyList<BaseClaseIva>? clases = null)
    {
        costoVendido = Math.Round(costoVendido, 2);
        return VentaACredito(
            costoVendido, precioVendido, iva, c,
            c.MercanciasEnTerceros, "Ventas en consignación liquidadas",
            "Costo de lo vendido en consignación", clases);
    }

    /// <summary>
    /// <b>Consignación devuelta por la franquicia</b>: la mercancía se baja de 115.06 al costo
    /// y entra de nuevo a inventarios — <b>sin venta, sin IVA</b>.
    /// </summary>
    public static Poliza ConstruirDevolucionConsignacion(decimal costoDevuelto, Cuentas c)
    {
        // Rounding once here gives both lines the same amount, so the return entry always
        // balances.
        costoDevuelto = Math.Round(costoDevuelto, 2);
        return new Poliza(new List<Partida>
        {
            new(c.InvFabrica, "Reingreso de consignación devuelta", costoDevuelto, 0m),
            new(c.MercanciasEnTerceros, "Consignación devuelta por la franquicia", 0m, costoDevuelto),
        });
    }

    /// <summary>
    /// Póliza de la <b>LIQUIDACIÓN</b> de una consignación: libera la utilidad diferida
    /// (cargo a <c>UtilidadDiferida</c>) y la reconoce en <c>Ventas</c> (abono).
    /// </summary>
    /// <param name="utilidadLiberada">Utilidad que se libera, redondeada a dos decimales.</param>
    public static Poliza ConstruirLiquidacion(decimal utilidadLiberada, Cuentas c)
    {
        // The released profit is rounded once, so the charge to deferred profit matches the credit
        // to Ventas.
        utilidadLiberada = Math.Round(utilidadLiberada, 2);
        return new Poliza(new List<Partida>
        {
            new(c.UtilidadDiferida, "Liberación de utilidad diferida (venta real liquidada)", utilidadLiberada, 0m),
            new(c.Ventas, "Reconocimiento de utilidad (consignación liquidada)", 0m, utilidadLiberada),
        });
    }

    /// <returns>
    /// <c>(cuenta, concepto)</c> del IVA de una tasa: la de IVA no cobrado de esa tasa, o la de
    /// trasladado por tasa, con respaldo el <c>IvaTrasladado</c> genérico.
    /// </returns>
    public static (string Cuenta, string Concepto) CuentaIva(Cuentas c, decimal tasa)
    {
        // The uncollected-IVA account for a rate wins over the transferred-IVA account for the
        // same rate, and a blank mapping counts as missing, so the next option is tried.
        if (c.IvaNoCobrado.TryGetValue(tasa, out var nc) && !string.IsNullOrWhiteSpace(nc))
            return (nc, PolizaIngresosPlan.ConceptoNoCobrado(tasa));
        if (c.IvaTrasladadoPorTasa.TryGetValue(tasa, out var t) && !string.IsNullOrWhiteSpace(t))
            return (t, PolizaIngresosPlan.ConceptoTrasladado(tasa));
        // respaldo: la cuenta genérica; la tasa la lleva el concepto
        return (c.IvaTrasladado ?? "", PolizaIngresosPlan.ConceptoTrasladado(tasa));
    }

    /// <summary>
    /// Identifica un embarque <b>legacy</b> a partir de sus partidas persistidas: trae la CxC o
    /// la utilidad diferida y NO la mercancía en consignación.
    /// </summary>
    public static bool EsEmbarqueAnterior(IEnumerable<Partida> embarque)
    {
        var l = embarque.ToList();
        // An old-style shipment is recognised by its stable concepts, so renaming ConceptoCxc,
        // ConceptoUtilidadDiferidaAnterior or ConceptoMercanciaEnTerceros would stop recognising
        // entries already stored.
        return l.Any(x => x.Concepto == ConceptoCxc || x.Concepto == ConceptoUtilidadDiferidaAnterior)
            && !l.Any(x => x.Concepto == ConceptoMercanciaEnTerceros);
    }

    /// <summary>
    /// Resuelve, del embarque legacy PERSISTIDO, las cuentas con las que se contabilizó, buscando
    /// cada una por su concepto y lado (cargo/abono). Si una cuenta no se encuentra se usa la de
    /// <paramref name="respaldo"/>.
    /// </summary>
    public static Cuentas CuentasDelEmbarqueAnterior(IEnumerable<Partida> embarque, Cuentas respaldo)
    {
        var l = embarque.ToList();
        string De(string concepto, bool cargo, string resp)
            => l.FirstOrDefault(x => x.Concepto == concepto && (cargo ? x.Cargo > 0 : x.Abono > 0))?.Cuenta
               is { Length: > 0 } c ? c : resp;
        // The IVA account is taken from the first credit whose concept starts with "IVA", so with
        // several rates only that first account is kept, as the generic IVA account.
        var ivaCta = l.FirstOrDefault(x => x.Abono > 0 && x.Concepto.StartsWith("IVA", StringComparison.Ordinal))?.Cuenta;
        // la cuenta del IVA se toma del primer abono cuyo concepto empieza con "IVA"
        return respaldo with
        {
            CxcFranquicia = De(ConceptoCxc, cargo: true, respaldo.CxcFranquicia),
            Ventas = De("Ventas a precio de transferencia", cargo: false, respaldo.Ventas),
            IvaTrasladado = string.IsNullOrWhiteSpace(ivaCta) ? respaldo.IvaTrasladado : ivaCta!,
            CostoVentas = De("Costo de ventas (costo real fábrica)", cargo: true, respaldo.CostoVentas),
            InvFabrica = De("Salida de inventario de fábrica", cargo: false, respaldo.InvFabrica),
            VentasReserva = De(ConceptoVentasReservaAnterior, cargo: true, respaldo.VentasReserva),
            UtilidadDiferida = De(ConceptoUtilidadDiferidaAnterior, cargo: false, respaldo.UtilidadDiferida),
        };
    }

    /// <summary>
    /// Concepto del ingreso según la clase de IVA de la base.
    /// </summary>
    public static string ConceptoClase(string conceptoVentas, IxriZo.Core.Contabilidad.ClaseIvaVenta clase) => clase switch
    {
        IxriZo.Core.Contabilidad.ClaseIvaVenta.Tasa0 => conceptoVentas + " a tasa 0%",
        IxriZo.Core.Contabilidad.ClaseIvaVenta.Exento => conceptoVentas + " exentas",
        _ => conceptoVentas,
    };

    /// <summary>
    /// Venta a crédito: CxC (precio + IVA); ventas, con la base al 0% y la exenta en sus propias
    /// cuentas de ingreso cuando están parametrizadas; IVA por tasa; costo al real contra la
    /// cuenta de salida. Se omiten las partidas en cero.
    /// </summary>
    private static Poliza VentaACredito(
        decimal costo, decimal precio, IReadOnlyList<TraspasoPoliza.IvaTasa> iva,
        Cuentas c, string ctaSalida, string conceptoVentas, string conceptoSalida,
        IReadOnlyList<BaseClaseIva>? clases)
    {
        // Price is rounded before it is used in both the receivable and the Ventas credit, so both
        // lines use the same cent amount.
        precio = Math.Round(precio, 2);
        // Rates are grouped so that repeated entries for one rate become a single credit, and each
        // sum is rounded to cents before adding up the receivable, so the CxC charge equals the
        // sum of the IVA credits as posted. Rates that net to zero are dropped, and ordering by
        // descending rate fixes the order of the IVA lines.
        var tasas = (iva ?? Array.Empty<TraspasoPoliza.IvaTasa>())
            .GroupBy(t => t.Tasa)
            .Select(g => new TraspasoPoliza.IvaTasa(g.Key, Math.Round(g.Sum(x => x.Importe), 2)))
            .Where(t => t.Importe != 0)
            .OrderByDescending(t => t.Tasa)
            .ToList();
        var ivaDeb = tasas.Sum(t => t.Importe);
        var clas = ClasificacionIvaVenta.Sumar(clases);
        // A class base is moved out of Ventas only when its income account is set; with the
        // account empty the amount is 0 and that base stays inside the Ventas credit.
        var ventasTasa0 = string.IsNullOrWhiteSpace(c.VentasTasa0)
            ? 0m
            : Math.Round(clas.Where(b => b.Clase == ClaseIvaVenta.Tasa0).Sum(b => b.Base), 2);
        var exentos = string.IsNullOrWhiteSpace(c.VentasExentas)
            ? 0m
            : Math.Round(clas.Where(b => b.Clase == ClaseIvaVenta.Exento).Sum(b => b.Base), 2);

        var p = new List<Partida>
        {
            new(c.CxcFranquicia, ConceptoCxc, Math.Round(precio + ivaDeb, 2), 0m),
            new(c.Ventas, conceptoVentas, 0m, precio - ventasTasa0 - exentos),
            new(c.VentasTasa0, ConceptoClase(conceptoVentas, ClaseIvaVenta.Tasa0), 0m, ventasTasa0),
            new(c.VentasExentas, ConceptoClase(conceptoVentas, ClaseIvaVenta.Exento), 0m, exentos),
        };
        foreach (var t in tasas)
        {
            var (cta, concepto) = CuentaIva(c, t.Tasa);
            p.Add(new Partida(cta, concepto, 0m, t.Importe));
        }

        p.Add(new Partida(c.CostoVentas, "Costo de ventas (costo real fábrica)", costo, 0m));
        p.Add(new Partida(ctaSalida, conceptoSalida, 0m, costo));

        // Zero lines are dropped, so a sale with no 0% or exempt account, or with no IVA, does not
        // carry empty rows; a negative amount is kept because only exact zero is filtered.
        return new Poliza(p.Where(x => x.Cargo != 0m || x.Abono != 0m).ToList());
    }
}
