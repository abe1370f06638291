using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Cajas
{
    /// <summary>
    /// Calculo por repartidor del desglose de caja. Para cada repartidor, lo que COBRO, menos lo que
    /// RETIRO, lo que RECIBIO como incremento, la COBRANZA, las DEVOLUCIONES y el CAMBIO, separado por
    /// forma de pago, mas la venta a credito. Y, APARTE, los pedidos a repartidor que todavia no se han
    /// cobrado, y lo que el repartidor trae en la calle (efectivo).
    ///
    /// DE DONDE SALE CADA PARTIDA:
    ///   - Cobrado          -> cobros de tickets (pedido y mostrador); el cambio se lleva aparte.
    ///   - Retiros          -> movimiento con tipo Retiro.
    ///   - Incrementos      -> movimiento con tipo Incremento que no es cobranza.
    ///   - Cobranza         -> movimiento con tipo Incremento que CobranzaCaja.EsCobranza reconoce como
    ///                          cobranza (por lo declarado, el Origen o el Motivo).
    ///   - Devuelto         -> movimiento con tipo Devuelto.
    ///   - Venta a credito  -> va APARTE del cobrado: no entra a lo que debe entregar.
    ///
    /// El calculo es TOLERANTE: un movimiento con un tipo que no se conoce no aborta el calculo; no entra
    /// a ninguna suma y se anuncia en los avisos.
    /// </summary>
    public static class DesgloseRepartidorCalculo
    {
        // Tipos de movimiento que entran a la cuenta del repartidor. Un movimiento con otro tipo no entra
        // a ninguna suma y se anuncia en el aviso.
        public const string TipoRetiro = "Retiro";
        public const string TipoIncremento = "Incremento";
        public const string TipoDevuelto = "Devuelto";

        /// <summary>Renglon cuando el cobro es de mostrador, sin repartidor (o el catalogo no lo conocio).</summary>
        public const string SinRepartidor = "(mostrador / sin repartidor)";

        /// <summary>Forma de pago que el resumen pone a un cobro o movimiento sin forma.</summary>
        public const string SinForma = "SIN FORMA";

        /// <summary>
        /// Corre el calculo del repartidor: los cobros de tickets, los movimientos de caja, las ventas a
        /// credito y los comprometidos a repartidor, cada uno ya marcado efectivo o no.
        /// </summary>
        public static Resultado Calcular(
            bool habilitado,
            IEnumerable<CobroRepartidor>? cobros,
            IEnumerable<MovimientoRepartidor>? movimientos,
            IEnumerable<ComprometidoRepartidor>? comprometidos,
            IEnumerable<CreditoRepartidor>? creditos)
        {
            // Always returns a non-null Resultado; when disabled it is empty, so HayQueImprimir is
            // false and every total is zero.
            var salida = new Resultado();
            if (!habilitado)
            {
                return salida;
            }

            // Acumulacion por repartidor
            var acumulado = new Dictionary<string, RenglonRepartidor>(StringComparer.Ordinal);
            // Finds or creates the row for a driver. Rows are keyed by id alone, so entries with
            // the same id but different names share one row, and all entries without an id share
            // the single counter row.
            RenglonRepartidor Renglon(int? id, string? nombre)
            {
                // The "U" prefix keeps a real id from ever matching the "?" key of the row without
                // a driver.
                string llave = id.HasValue ? "U" + id.Value : "?";
                if (!acumulado.TryGetValue(llave, out var r))
                {
                    r = new RenglonRepartidor
                    {
                        IdRepartidor = id,
                        EsSinRepartidor = !id.HasValue,
                        Nombre = !id.HasValue ? SinRepartidor : (string.IsNullOrWhiteSpace(nombre) ? SinNombre(id.Value) : nombre!.Trim()),
                    };
                    acumulado[llave] = r;
                }
                else if (r.IdRepartidor.HasValue && !string.IsNullOrWhiteSpace(nombre)
                         && string.Equals(r.Nombre, SinNombre(r.IdRepartidor.Value), StringComparison.Ordinal))
                {
                    // A placeholder name from an earlier entry is replaced by the first real name
                    // seen later, so the order of the inputs never leaves a known driver shown as
                    // "(repartidor N)".
                    r.Nombre = nombre!.Trim();
                }
                return r;
            }

            // Payment forms are matched by trimmed name, ignoring case: "Efectivo" and " efectivo
            // " add into the same entry, and blank or null names fall into SinForma.
            FormaDelRepartidor Forma(RenglonRepartidor fila, string? nombreForma, bool esEfectivo)
            {
                string nom = string.IsNullOrWhiteSpace(nombreForma) ? SinForma : nombreForma!.Trim();
                var f = fila.Formas.FirstOrDefault(x => string.Equals(x.FormaPago, nom, StringComparison.OrdinalIgnoreCase));
                if (f is null)
                {
                    f = new FormaDelRepartidor { FormaPago = nom, EsEfectivo = esEfectivo };
                    fila.Formas.Add(f);
                }
                else if (esEfectivo)
                {
                    // Basta con que una entrada la marque como efectivo.
                    f.EsEfectivo = true;
                }
                return f;
            }

            // 1) Cobros de tickets
            foreach (var cobro in cobros ?? Enumerable.Empty<CobroRepartidor>())
            {
                if (cobro is null)
                {
                    continue;
                }
                var fila = Renglon(cobro.IdRepartidor, cobro.Nombre);
                var forma = Forma(fila, cobro.FormaPago, cobro.EsEfectivo);
                if (cobro.EsCambio)
                {
                    // Change is kept out of Cobrado and out of the order count, so a ticket split
                    // into a payment line and a change line counts as one order.
                    forma.Cambio += cobro.Importe;
                }
                else
                {
                    forma.Cobrado += cobro.Importe;
                    // La parte cobrada en pedido se lleva aparte: de ella sale el efectivo en calle.
                    if (cobro.DePedido)
                    {
                        forma.CobradoDePedido += cobro.Importe;
                    }
                    // Pedidos is added once per collection line, not per form, so a caller that
                    // sends one ticket paid in two forms must set Pedidos on only one of them to
                    // avoid counting it twice.
                    fila.PedidosCobrados += cobro.Pedidos;
                }
            }

            // 2) Movimientos. Se clasifican por Tipo aqui, uno por uno; el que no es de un tipo conocido se
            //    anuncia aparte y no se cuela en ninguna suma.
            foreach (var mov in movimientos ?? Enumerable.Empty<MovimientoRepartidor>())
            {
                if (mov is null)
                {
                    continue;
                }
                // A null or blank type becomes an empty string and, like any unknown type,
                // produces a warning instead of an exception.
                string tipoMov = (mov.TipoMovimiento ?? string.Empty).Trim();
                bool esRetiro = string.Equals(tipoMov, TipoRetiro, StringComparison.OrdinalIgnoreCase);
                bool esIncremento = string.Equals(tipoMov, TipoIncremento, StringComparison.OrdinalIgnoreCase);
                bool esDevuelto = string.Equals(tipoMov, TipoDevuelto, StringComparison.OrdinalIgnoreCase);
                if (!esRetiro && !esIncremento && !esDevuelto)
                {
                    salida.Avisos.Add($"Movimiento de {mov.Monto:0.00} con tipo '{tipoMov}' no entra a la cuenta del repartidor: "
                        + "solo se cuentan Retiros, Incrementos y Devoluciones.");
                    continue;
                }
                // The row is created only after the type check, so a rejected movement never
                // creates a driver row or a payment form.
                var fila = Renglon(mov.IdRepartidor, mov.Nombre);
                var forma = Forma(fila, mov.FormaPago, mov.EsEfectivo);
                if (esRetiro)
                {
                    forma.Retiros += mov.Monto;
                }
                else if (esDevuelto)
                {
                    forma.Devuelto += mov.Monto;
                }
                else if (CobranzaCaja.EsCobranza(mov.EsCobranzaDeclarado, mov.Origen, mov.Motivo))
                {
                    // Incremento is the only type that reaches this branch, so a movement marked
                    // as collection but typed Retiro or Devuelto still counts as a withdrawal or
                    // refund.
                    forma.Cobranza += mov.Monto;
                }
                else
                {
                    forma.Incrementos += mov.Monto;
                }
            }

            // 3) Venta a credito, aparte del cobrado.
            foreach (var cred in creditos ?? Enumerable.Empty<CreditoRepartidor>())
            {
                if (cred is null)
                {
                    continue;
                }
                var fila = Renglon(cred.IdRepartidor, cred.Nombre);
                // Credit always passes esEfectivo false, so it can never turn a form into cash; a
                // form named like the cash one keeps the cash mark given to it by other entries.
                Forma(fila, cred.FormaPago, false).Credito += cred.Importe;
                fila.VentasACredito += cred.Ventas;
            }

            // 4) Comprometidos: pedidos a repartidor que todavia no se cobran
            foreach (var c in comprometidos ?? Enumerable.Empty<ComprometidoRepartidor>())
            {
                if (c is null)
                {
                    continue;
                }
                var fila = Renglon(c.IdRepartidor, c.Nombre);
                // Uncollected orders only change the counters; they add no payment form, so a
                // driver with only these appears with an empty Formas list.
                fila.PedidosSinCobrar += c.Pedidos;
                fila.ImporteSinCobrar += c.Importe;
            }

            // Rows whose inputs all summed to zero, such as a charge offset by a negative entry,
            // are dropped here.
            salida.Renglones = acumulado.Values
                .Where(f => f.TuvoMovimiento)
                .ToList();

            // Formas visibles, efectivo siempre al principio
            foreach (var f in salida.Renglones)
            {
                // Forms that cancel out to zero are removed after the totals are summed; removing
                // them changes no total, since each one adds zero.
                f.Formas = f.Formas
                    .Where(x => x.Cobrado != 0m || x.Retiros != 0m || x.Incrementos != 0m || x.Cobranza != 0m
                                || x.Credito != 0m || x.Devuelto != 0m || x.Cambio != 0m)
                    .OrderByDescending(x => x.EsEfectivo)
                    .ThenBy(x => x.FormaPago, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }

            // El renglon sin repartidor siempre al final
            salida.Renglones = salida.Renglones
                .OrderBy(f => f.EsSinRepartidor ? 1 : 0)
                .ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(f => f.IdRepartidor ?? int.MaxValue)
                .ToList();

            return salida;
        }

        private static string SinNombre(int id) => "(repartidor " + id + ")";

        // ------------------------------------------------------------------ entradas -----------

        /// <summary>Un cobro de ticket ya asentado y atribuido a un repartidor.</summary>
        public sealed class CobroRepartidor
        {
            public int? IdRepartidor;          // null = mostrador o sin repartidor en catalogo
            public string Nombre = string.Empty; // Nombre del repartidor; vacio = sin nombre
            public bool EsCambio;              // true = cambio (no cobrado; se resta de DebeEntregar)
            public bool EsEfectivo;            // forma de pago
            public decimal Importe;
            public int Pedidos;                // 1 por ticket (se cuenta una sola vez, no por forma)
            public bool DePedido;              // true = el cobro es de un pedido (no de mostrador): el
                                               // efectivo de este cobro cuenta para el efectivo en calle.
            public string FormaPago = string.Empty;
        }

        /// <summary>Un movimiento de caja resuelto, ya marcado efectivo o no.</summary>
        public sealed class MovimientoRepartidor
        {
            public int? IdRepartidor;          // null = sin repartidor
            public string Nombre = string.Empty; // Nombre del repartidor; vacio = sin nombre
            public string TipoMovimiento = string.Empty; // Retiro | Incremento | Devuelto
            public decimal Monto;
            public bool EsEfectivo;
            public bool? EsCobranzaDeclarado;
            public string? Origen;             // null si no vino
            public string? Motivo;
            public string FormaPago = string.Empty;
        }

        /// <summary>Un pedido a repartidor que todavia no se cobra.</summary>
        public sealed class ComprometidoRepartidor
        {
            public int? IdRepartidor;          // null = sin repartidor
            public string Nombre = string.Empty; // Nombre del repartidor; vacio = sin nombre
            public int Pedidos;
            public decimal Importe;
        }

        /// <summary>
        /// Una venta a credito, ya atribuida a un repartidor. Ventas = numero de ventas a credito;
        /// Importe = su suma.
        /// </summary>
        public sealed class CreditoRepartidor
        {
            public int? IdRepartidor;          // null = mostrador o sin repartidor en catalogo
            public string Nombre = string.Empty; // Nombre del repartidor; vacio = sin nombre
            public string FormaPago = string.Empty;
            public decimal Importe;
            public int Ventas;
        }

        // ------------------------------------------------------------------ salidas ------------

        /// <summary>Una forma de pago del repartidor con su desglose del cierre.</summary>
        public sealed class FormaDelRepartidor
        {
            public string FormaPago = string.Empty;
            public bool EsEfectivo;
            public decimal Cobrado;
            // De los cobros: la parte que se cobro EN pedido. El resto (Cobrado - CobradoDePedido) es de
            // mostrador.
            public decimal CobradoDePedido;
            public decimal Retiros;
            public decimal Incrementos;
            public decimal Cobranza;       // separada: no entra a DebeEntregar
            public decimal Credito;        // venta a credito: APARTE del cobrado (no entra a DebeEntregar)
            public decimal Devuelto;
            public decimal Cambio;
            /// <summary>
            /// Collection and credit stay outside this sum on purpose. Example: collected 500,
            /// withdrawals 100, additions 50, refunds 20, change 30 gives 500 + 100 - 50 - 20 - 30
            /// = 500.
            /// </summary>
            public decimal DebeEntregar => Cobrado + Retiros - Incrementos - Devuelto - Cambio;
        }

        /// <summary>Un renglon del desglose: un repartidor y todo lo que le corresponde entregar.</summary>
        public sealed class RenglonRepartidor
        {
            public int? IdRepartidor;
            public bool EsSinRepartidor;
            public string Nombre = string.Empty;

            public List<FormaDelRepartidor> Formas = new List<FormaDelRepartidor>();

            // Comprometidos (el importe no entra a DebeEntregar)
            public int PedidosSinCobrar;
            public decimal ImporteSinCobrar;

            /// <summary>
            /// These totals are recalculated on every read from Formas, so they reflect whatever
            /// forms are left after filtering.
            /// </summary>
            public decimal Cobrado => Formas.Sum(f => f.Cobrado);
            public decimal Retiros => Formas.Sum(f => f.Retiros);
            public decimal Incrementos => Formas.Sum(f => f.Incrementos);
            public decimal Devuelto => Formas.Sum(f => f.Devuelto);
            public decimal Cambio => Formas.Sum(f => f.Cambio);
            public decimal Cobranza => Formas.Sum(f => f.Cobranza);
            public decimal Credito => Formas.Sum(f => f.Credito);
            public decimal CobradoEfectivo => Formas.Where(f => f.EsEfectivo).Sum(f => f.Cobrado);
            public decimal DebeEntregar => Cobrado + Retiros - Incrementos - Devuelto - Cambio;

            // Lo que el repartidor TRAE en la calle: efectivo cobrado en pedido menos los incrementos,
            // devoluciones y cambio en efectivo; nunca negativo, y cero para el renglon sin repartidor.
            public decimal CobradoEfectivoDePedido => Formas.Where(f => f.EsEfectivo).Sum(f => f.CobradoDePedido);
            public decimal IncrementosEfectivo => Formas.Where(f => f.EsEfectivo).Sum(f => f.Incrementos);
            public decimal SalidasEfectivo => Formas.Where(f => f.EsEfectivo).Sum(f => f.Devuelto + f.Cambio);
            /// <summary>
            /// Example: 800 in cash collected on orders, 200 in cash additions, 50 in refunds and
            /// change gives 550; if additions were 900 the result is 0, not -350. Withdrawals and
            /// counter cash do not count here.
            /// </summary>
            public decimal EfectivoEnCalle => EsSinRepartidor ? 0m
                                              : Math.Max(0m, CobradoEfectivoDePedido - IncrementosEfectivo - SalidasEfectivo);

            /// <summary>
            /// Counts as activity even with no forms, whether through order or credit counters or
            /// an uncollected amount.
            /// </summary>
            public bool TuvoMovimiento =>
                Formas.Any(f => f.Cobrado != 0m || f.Retiros != 0m || f.Incrementos != 0m
                                || f.Cobranza != 0m || f.Credito != 0m || f.Devuelto != 0m || f.Cambio != 0m)
                || PedidosCobrados != 0 || PedidosSinCobrar != 0 || ImporteSinCobrar != 0m || VentasACredito != 0;

            public int PedidosCobrados;
            public int VentasACredito;
        }

        /// <summary>El resultado del desglose por repartidor.</summary>
        public sealed class Resultado
        {
            public List<RenglonRepartidor> Renglones = new List<RenglonRepartidor>();

            public decimal TotalCobrado => Renglones.Sum(x => x.Cobrado);
            public decimal TotalRetiros => Renglones.Sum(x => x.Retiros);
            public decimal TotalIncrementos => Renglones.Sum(x => x.Incrementos);
            public decimal TotalDevuelto => Renglones.Sum(x => x.Devuelto);
            public decimal TotalCambio => Renglones.Sum(x => x.Cambio);
            public decimal TotalCobranza => Renglones.Sum(x => x.Cobranza);
            public decimal TotalCredito => Renglones.Sum(x => x.Credito);
            /// <summary>
            /// Counter sales owe nothing here: only real drivers enter this total, so it can differ
            /// from the sum of every row's DebeEntregar.
            /// </summary>
            public decimal TotalDebeEntregar => Repartidores.Sum(x => x.DebeEntregar);
            // Solo los repartidores reales: el renglon de mostrador no trae efectivo en la calle.
            public decimal TotalEfectivoEnCalle => Repartidores.Sum(x => x.EfectivoEnCalle);

            /// <summary>Los repartidores que traen efectivo en la calle.</summary>
            public IEnumerable<RenglonRepartidor> ConEfectivoEnCalle =>
                Repartidores.Where(x => x.EfectivoEnCalle > 0m);
            /// <summary>
            /// Counts only collected orders; uncollected ones are in TotalSinCobrar and their count
            /// is not totaled.
            /// </summary>
            public int TotalPedidos => Renglones.Sum(x => x.PedidosCobrados);
            public decimal TotalSinCobrar => Renglones.Sum(x => x.ImporteSinCobrar);

            /// <summary>Los renglones de repartidor real, sin el de mostrador.</summary>
            public IEnumerable<RenglonRepartidor> Repartidores => Renglones.Where(r => !r.EsSinRepartidor);

            public bool HayQueImprimir => Renglones.Count > 0;

            /// <summary>
            /// Avisos sobre movimientos que no se pudieron clasificar (tipo desconocido) y que por eso NO
            /// entraron al desglose por repartidor.
            /// </summary>
            public List<string> Avisos = new List<string>();
        }
    }
}
