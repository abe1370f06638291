/*
 * Lays out the cash-register closing report for roll paper. One method writes every section into a
 * single report band, from top to bottom, and keeps a running vertical offset that each helper
 * call moves down. All figures arrive already computed in a CorteDatos object: its Calculo,
 * counts, DataTables and optional section objects. The code only formats them, and it skips an
 * optional section when its data is null or flagged as not printable. Instance flags decide the
 * heading, whether counted cash and the denomination list appear, and the width used for the
 * product lines. The band height is set from the final offset, so the band covers everything
 * drawn.
 */
using System.Data;
using System.Globalization;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Core.Recargas;
using IxriZo.Impresion;

namespace IxriZo.Cajas;

// Reporte del corte de caja en papel (corte en vivo o corte Z).
// El cálculo es CorteCajaCalculo; aquí sólo se acomoda en papel, sin re-derivar nada.
public sealed partial class CierreCajaReport : XtraReport
{
    /// <summary>
    /// Builds the whole printed body inside the given band. Every Add* helper receives the current
    /// offset y, and its return value becomes the offset for the next line, so statement order is
    /// exactly the printed order. Moving a block means moving its statements along with the y
    /// updates that follow them.
    /// </summary>
    private void PintarRollo(DevExpress.XtraReports.UI.Band header, CorteDatos d)
    {
        // The offset starts at the top edge of the band. Every later position depends on this
        // single running value, and nothing is placed at a fixed coordinate.
        float y = 0f;

        // The title depends on _enVivo: an open cut prints "CORTE EN VIVO" and a closed one prints
        // "CORTE Z". The same flag later decides between the informative note and the counted-cash
        // lines of the cash count.
        y = AddCenter(header, _enVivo ? "CORTE EN VIVO" : "CORTE Z", y, true, Pt(10f));
        if (_enVivo) y = AddCenter(header, "(corte ABIERTO - informativo)", y, false, Pt(8f));
        // Only this heading line depends on _ocultaImportes. The money lines further down are
        // still printed through Money.
        if (_ocultaImportes) y = AddCenter(header, "IMPORTES OCULTOS (corte ciego)", y, true, Pt(8f));

        y = AddText(header, $"TIENDA: {d.TiendaNombre}", y, true);
        y = AddText(header, d.TiendaDireccion, y, false);
        y = AddText(header, d.TiendaContacto, y, false);
        y = AddText(header, $"RFC: {d.TiendaRfc}", y, false);

        // Adds a small fixed gap between the store block and the cut identification block without
        // drawing any control.
        y += 3f;
        y = AddPair(header, "Hora:", FormatoFechaDocumento.SoloHora(d.FechaCierre), y, false);
        y = AddText(header, FechaEnLetra(d.FechaCierre), y, false);
        y = AddPair(header, "CAJA:", d.NumeroCaja, y, false);
        y = AddPair(header, "Folio de corte:", d.FolioCorte, y, false);
        y = AddPair(header, "FECHA APERTURA:", FormatoFechaDocumento.FechaHora(d.FechaApertura), y, false);
        // The same FechaCierre value is labelled differently by mode. In a live cut it stands for
        // the moment of printing, and in a Z cut it is the closing date.
        y = AddPair(header, _enVivo ? "AL MOMENTO:" : "FECHA DE CORTE Z:", FormatoFechaDocumento.FechaHora(d.FechaCierre), y, false);
        y = AddPair(header, "CAJERO:", d.Cajero, y, false);

        // Rango de cada documento cubierto por el corte.
        y = AddText(header, $"De la nota: {d.RangoNotas}", y, false);
        // Each range is printed as given by CorteDatos. This code does not format, validate or
        // check for empty ranges.
        y = AddText(header, $"De la factura: {d.RangoFacturas}", y, false);
        y = AddText(header, $"Del pago: {d.RangoPagos}", y, false);
        y = AddText(header, $"De los Retiros/Incrementos: {d.RangoMovimientos}", y, false);
        y = AddText(header, $"Del mov. de almacen: {d.RangoAlmacen}", y, false);
        y = AddText(header, $"Del pedido: {d.RangoPedidos}", y, false);
        y = AddText(header, $"De la cotizacion: {d.RangoCotizaciones}", y, false);

        y = AddSeparator(header, y);

        // Prints one block per row of Calculo.Filas. Fondo inicial, Anticipos, Monedero, both
        // transfer lines, Devuelto and Cambio appear only when non-zero. Ventas, Cobranza,
        // Incrementos, Retiros and the total always print, even when they are zero.
        y = AddText(header, "DESGLOSE POR FORMA DE PAGO:", y, true);
        foreach (var f in d.Calculo.Filas)
        {
            y = AddText(header, $"{f.Nombre}:", y, true);
            if (f.SaldoInicial != 0m) y = AddPair(header, "  + Fondo inicial", Money(f.SaldoInicial), y, false);
            y = AddPair(header, "  + Ventas", Money(f.Cobrado), y, false);
            y = AddPair(header, "  + Cobranza", Money(f.Cobranza), y, false);
            if (f.Anticipos != 0m)      y = AddPair(header, "  + Anticipos", Money(f.Anticipos), y, false);
            if (f.Monedero != 0m)       y = AddPair(header, "  + Recargas monedero", Money(f.Monedero), y, false);
            y = AddPair(header, "  + Incrementos", Money(f.Incrementos), y, false);
            if (f.TraspasosRecibidos != 0m) y = AddPair(header, "  + Traspasos recibidos", Money(f.TraspasosRecibidos), y, false);
            y = AddPair(header, "  - Retiros", Money(f.Retiros), y, false);
            if (f.TraspasosEnviados != 0m) y = AddPair(header, "  - Traspasos enviados", Money(f.TraspasosEnviados), y, false);
            // The label changes only when the row is the cash form. Any other form with a return
            // prints the plain "Devuelto" label.
            if (f.Devuelto != 0m)  y = AddPair(header, f.EsEfectivo ? "  - Devuelto (efvo)" : "  - Devuelto", Money(f.Devuelto), y, false);
            if (f.Cambio != 0m)    y = AddPair(header, "  - Cambio dado", Money(f.Cambio), y, false);
            // f.Total is printed as given and is not recomputed from the lines above. The +/-
            // labels show how the amount is composed, but nothing here checks that they add up.
            y = AddPair(header, "  = Total en caja", Money(f.Total), y, true);
            y += 2f;
        }
        y = AddSeparator(header, y);
        // The grand total comes from Calculo.TotalEnCaja, not from summing the rows printed above.
        // The credit lines that follow only appear when CreditoOtorgado is non-zero.
        y = AddPair(header, "TOTAL EN CAJA", Money(d.Calculo.TotalEnCaja), y, true);
        if (d.CreditoOtorgado != 0m)
        {
            y = AddPair(header, "  del cual a CRÉDITO", Money(d.CreditoOtorgado), y, false);
            y = AddText(header, "  (queda por cobrar: no entró al cajón)", y, false);
        }
        y = AddSeparator(header, y);

        // The section is skipped when the table is null or has no rows. Each row must have
        // FormaPago, Retiros, Incrementos and Neto columns, because they are read by name.
        if (d.RetirosCompras != null && d.RetirosCompras.Rows.Count > 0)
        {
            y = AddText(header, "RETIROS POR COMPRAS:", y, true);
            decimal totalCompras = 0; // suma neta (retiros - incrementos) por forma
            foreach (DataRow r in d.RetirosCompras.Rows)
            {
                var forma = r["FormaPago"]?.ToString() ?? "";
                var ret = ToDec(r["Retiros"]);
                var inc = ToDec(r["Incrementos"]);
                // Each row prints its Retiros amount, but the running total adds the Neto column.
                // For example, rows with Neto 300 and 150 give a total of 450.
                var net = ToDec(r["Neto"]);
                totalCompras += net;
                y = AddPair(header, $"  {forma}", Money(ret), y, false);
                // The cancellation refund line appears only when the row's Incrementos is
                // non-zero.
                if (inc != 0m) y = AddPair(header, "    (-) devuelto por cancelación", Money(inc), y, false);
            }
            y = AddPair(header, "  = Total pagado a proveedores", Money(totalCompras), y, true);
            // This is only a reminder. These amounts are not added again to any total in this
            // method.
            y = AddText(header, "  (ya incluido en los Retiros de arriba)", y, false);
            y = AddSeparator(header, y);
        }

        // Cancelación de cobros NO es retiro: es un reverso. Va en su propia lista
        // y ya está contado dentro de los Retiros del desglose por forma de pago.
        if (d.CancelacionesPago != null && d.CancelacionesPago.Rows.Count > 0)
        {
            // Uses the same column layout as the purchases block. The total again sums Neto while
            // each line shows Retiros, and an Incrementos line appears only when it is non-zero.
            y = AddText(header, "CANCELACIONES DE PAGOS:", y, true);
            decimal totalCancel = 0;
            foreach (DataRow r in d.CancelacionesPago.Rows)
            {
                var forma = r["FormaPago"]?.ToString() ?? "";
                var ret = ToDec(r["Retiros"]);
                var inc = ToDec(r["Incrementos"]);
                totalCancel += ToDec(r["Neto"]);
                y = AddPair(header, $"  {forma}", Money(ret), y, false);
                if (inc != 0m) y = AddPair(header, "    (-) reingresado", Money(inc), y, false);
            }
            y = AddPair(header, "  = Total de cobros cancelados", Money(totalCancel), y, true);
            y = AddText(header, "  (ya incluido en los Retiros de arriba)", y, false);
            y = AddSeparator(header, y);
        }

        // Cuenta por persona: quien se va con efectivo además del cajero.
        // Va antes del arqueo porque lo que no está en el cajón ahí se explica.
        var desglose = d.DesgloseRepartidor;
        // The whole per-person section depends on both a non-null object and its HayQueImprimir
        // flag.
        if (desglose != null && desglose.HayQueImprimir)
        {
            y = AddText(header, "CUENTA POR PERSONA:", y, true);
            foreach (var r in desglose.Renglones)
            {
                // For each person, the payment forms print first, then the amount owed, then the
                // separate credit and uncollected items. Every money line under a form appears
                // only when its amount is non-zero.
                y = AddText(header, $"{r.Nombre}:", y, true);
                foreach (var f in r.Formas)
                {
                    // Siempre en dos renglones: la forma y debajo sus importes.
                    y = AddText(header, $"  {f.FormaPago}:", y, false);
                    if (f.Cobrado != 0m) y = AddPair(header, "    Cobrado", Money(f.Cobrado), y, false);
                    if (f.Retiros != 0m) y = AddPair(header, "    + Fondo", Money(f.Retiros), y, false);
                    if (f.Incrementos != 0m) y = AddPair(header, "    - Entregó", Money(f.Incrementos), y, false);
                    if (f.Devuelto != 0m) y = AddPair(header, "    - Devolvió", Money(f.Devuelto), y, false);
                    if (f.Cambio != 0m) y = AddPair(header, "    - Cambio", Money(f.Cambio), y, false);
                    if (f.Cobranza != 0m) y = AddPair(header, "    Cobranza", Money(f.Cobranza), y, false);
                    if (f.Credito != 0m) y = AddPair(header, "    Fiado", Money(f.Credito), y, false);
                }
                // Pedidos cobrados: es un conteo, no dinero.
                if (r.PedidosCobrados != 0) y = AddPair(header, "  Pedidos cobr.", r.PedidosCobrados.ToString(), y, false);
                // The row flagged EsSinRepartidor gets no "DEBE ENTREGAR" line. When the cash
                // collected differs from the total collected, a second line shows the cash part.
                if (!r.EsSinRepartidor)
                {
                    y = AddPair(header, "  = DEBE ENTREGAR", Money(r.DebeEntregar), y, true);
                    if (r.CobradoEfectivo != r.Cobrado)
                        y = AddText(header, $"    ({"efvo"} {Money(r.CobradoEfectivo)} del cobrado)", y, false);
                }
                // Fiado: es una cuenta por separado, NO suma a lo que se debe entregar.
                if (r.Credito != 0m)
                {
                    y = AddPair(header, "  Fiado", Money(r.Credito), y, false);
                    y = AddText(header, $"    ({r.VentasACredito} venta(s), NO suma)", y, false);
                }
                // The uncollected line appears if either the order count or the amount is
                // non-zero. For example, 2 orders with an amount of 0 still print, showing an
                // amount of 0.
                if (r.PedidosSinCobrar != 0 || r.ImporteSinCobrar != 0m)
                {
                    y = AddPair(header, "  Sin cobrar", Money(r.ImporteSinCobrar), y, false);
                    y = AddText(header, $"    ({r.PedidosSinCobrar} pedido(s), NO suma)", y, false);
                }
                y += 2f;
            }
            // Corte totals come ready-made from the breakdown object. Fondo and Entregado always
            // print, and the other totals only when non-zero. Each warning is printed with the
            // wrapping helper, so long text can span several lines.
            y = AddPair(header, "  Cobrado corte", Money(desglose.TotalCobrado), y, true);
            y = AddPair(header, "  Fondo corte", Money(desglose.TotalRetiros), y, false);
            y = AddPair(header, "  Entregado corte", Money(desglose.TotalIncrementos), y, false);
            if (desglose.TotalDevuelto != 0m) y = AddPair(header, "  Devuelto corte", Money(desglose.TotalDevuelto), y, false);
            if (desglose.TotalCambio != 0m) y = AddPair(header, "  Cambio corte", Money(desglose.TotalCambio), y, false);
            if (desglose.TotalCobranza != 0m) y = AddPair(header, "  Cobranza corte", Money(desglose.TotalCobranza), y, false);
            if (desglose.TotalCredito != 0m) y = AddPair(header, "  Fiado corte", Money(desglose.TotalCredito), y, false);
            y = AddPair(header, "  = A RECOGER", Money(desglose.TotalDebeEntregar), y, true);
            y = AddText(header, "  (cobrado y movimientos YA estan", y, false);
            y = AddText(header, "   contados arriba: no se suman)", y, false);
            foreach (var a in desglose.Avisos) y = AddTextEnvuelto(header, $"  ! {a}", y, false);
            y = AddSeparator(header, y);
        }

        // Comisión bancaria de la terminal: ESTIMADA, informativa, no se resta.
        var com = d.ComisionBancaria;
        // Printed only when the commission object exists and says it should be printed. The
        // figures per form are Cobrado, Comision and NetoEstimado, read as given.
        if (com != null && com.HayQueImprimir)
        {
            y = AddText(header, "COMISIÓN DE LA TERMINAL (ESTIMADA):", y, true);
            foreach (var c in com.PorForma)
            {
                y = AddText(header, $"{c.NombreForma}:", y, true);
                y = AddPair(header, "  Cobrado", Money(c.Cobrado), y, false);
                y = AddPair(header, "  - Comisión", Money(c.Comision), y, false);
                y = AddPair(header, "  = A depositar", Money(c.NetoEstimado), y, true);
                y += 2f;
            }
            // The overall totals only print with two or more forms. With a single form they would
            // repeat the per-form lines.
            if (com.PorForma.Count > 1)
            {
                y = AddPair(header, "TOTAL COMISIÓN", Money(com.TotalComision), y, true);
                y = AddPair(header, "TOTAL A DEPOSITAR", Money(com.TotalNetoEstimado), y, true);
            }
            y = AddTextEnvuelto(header, "  (ESTIMADO: el banco lo retiene al DEPOSITAR. No salió del cajón hoy y NO resta del arqueo ni del efectivo esperado.)", y, false);
            // At most four commission warnings are printed, and any beyond the fourth are dropped
            // from the paper.
            foreach (var a in com.Avisos.Take(4)) y = AddTextEnvuelto(header, $"  * {a}", y, false);
            y = AddSeparator(header, y);
        }

        // The heading depends on _enVivo. EfectivoEsperado here is the value stored in CorteDatos,
        // not the one in Calculo.
        y = AddText(header, _enVivo ? "EFECTIVO AL MOMENTO:" : "ARQUEO DE EFECTIVO:", y, true);
        y = AddPair(header, "  Efectivo esperado", Money(d.EfectivoEsperado), y, false);

        // Si un apartado no se pudo leer, el papel salió incompleto y se dice.
        if (_apartadosIlegibles.Count > 0)
            y = AddTextEnvuelto(header, $"  * NO SE PUDO LEER: {string.Join(" ni ", _apartadosIlegibles)}. Este papel salió INCOMPLETO — reimprima el corte antes de cuadrarlo.", y, false);

        // Un «Z» guardado puede mostrar cifras distintas de las que se firmaron:
        // lo recalculado va arriba en el desglose; el arqueo de ABAJO es el del
        // cierre, que es lo que da el cuadre.
        if (!_enVivo && d.Calculo != null)
        {
            // The recalculated expected cash is compared with the stored one, rounded to 2
            // decimals. For example, 1,250.00 recalculated against 1,200.00 signed gives 50.00.
            // That prints the warning with the absolute difference, and a difference that rounds
            // to 0 prints nothing.
            var derivaCorteZ = decimal.Round(d.Calculo.EfectivoEsperado - d.EfectivoEsperado, 2);
            if (derivaCorteZ != 0m)
            {
                y = AddTextEnvuelto(header, $"  * AVISO: el corte cambió DESPUÉS de cerrarse. Lo recalculado hoy da {Money(d.Calculo.EfectivoEsperado)} contra los {Money(d.EfectivoEsperado)} " + $"que se firmaron ({Money(Math.Abs(derivaCorteZ))} de diferencia). El arqueo de " + "abajo es el que se firmó; el desglose de arriba está recalculado.", y, false);
            }
        }

        // A live cut prints only the explanatory note. A closed cut prints the counted cash and
        // the over/short line.
        if (_enVivo)
        {
            y = AddTextEnvuelto(header, "  (corte ABIERTO: el arqueo se hace al cerrar. Aquí no hay efectivo contado ni diferencia porque nadie ha contado el cajón todavía.)", y, false);
        }
        else
        {
            // A positive difference prints SOBRANTE, a negative one FALTANTE, and zero SIN
            // DIFERENCIA. The amount is always the absolute value, so -35.50 prints as FALTANTE
            // 35.50.
            y = AddPair(header, "  Efectivo contado", Money(d.EfectivoContado), y, false);
            // El texto indica si hay SOBRANTE o FALTANTE.
            string difTexto = d.DiferenciaArqueo > 0 ? "  SOBRANTE (sobró)" : d.DiferenciaArqueo < 0 ? "  FALTANTE (faltó)" : "  SIN DIFERENCIA";
            y = AddPair(header, difTexto, Money(Math.Abs(d.DiferenciaArqueo)), y, true);
        }

        // Efectivo cobrado en la calle que todavía no se entrega: no está en el cajón.
        if (d.DesgloseRepartidor is { TotalEfectivoEnCalle: > 0 } enCalle)
        {
            // The property pattern enters only when DesgloseRepartidor is not null and
            // TotalEfectivoEnCalle is above zero. It binds the object as enCalle and then lists
            // each person in ConEfectivoEnCalle.
            y = AddTextEnvuelto(header, $"  * De esto, {Money(enCalle.TotalEfectivoEnCalle)} se cobro EN LA CALLE y no se ha entregado:", y, false);
            foreach (var r in enCalle.ConEfectivoEnCalle)
                y = AddPair(header, $"    {r.Nombre}", Money(r.EfectivoEnCalle), y, false);
            y = AddTextEnvuelto(header, "    (ese efectivo NO esta en el cajon: el arqueo sale corto por esa cifra hasta que se registre la entrega)", y, false);
        }

        y = AddSeparator(header, y);

        // Sales come from Calculo.TotalCobrado and returns from d.TotalDevuelto. For example,
        // 10,000 minus 400 prints 9,600 on the subtraction line.
        var totalCobrado = d.Calculo.TotalCobrado;
        var devueltoRetiros = d.TotalDevuelto;

        y = AddPair(header, "Total de ventas", Money(totalCobrado), y, false);
        y = AddPair(header, "Total de devoluciones", Money(devueltoRetiros), y, false);
        y = AddPair(header, "= Ventas - Devoluciones", Money(totalCobrado - devueltoRetiros), y, true);

        y = AddSeparator(header, y);

        y = AddText(header, "RESUMEN DE OPERACIONES:", y, true);
        // These are counts of documents, printed as plain integers rather than money.
        y = AddPair(header, "  Ventas", d.NumVentas.ToString(), y, false);
        y = AddPair(header, "  Eliminaciones", d.NumEliminaciones.ToString(), y, false);
        y = AddPair(header, "  Devoluciones", d.NumDevoluciones.ToString(), y, false);
        y = AddPair(header, "  Facturas", d.NumFacturas.ToString(), y, false);

        // The operation totals only appear when EgresosCompras has a value. Returns, purchases,
        // retirements and sent transfers are printed negated through -Math.Abs, so they show as
        // negative whatever sign they arrive with.
        if (d.EgresosCompras.HasValue)
        {
            var eg = d.EgresosCompras.Value;
            var retiros2 = d.Calculo.RetirosTotal;
            var inc2 = d.Calculo.IncrementosTotal;
            var trasEnv = d.Calculo.TraspasosEnviadosTotal;
            var trasRec = d.Calculo.TraspasosRecibidosTotal;
            y = AddSeparator(header, y);
            y = AddText(header, "TOTALES DE OPERACIONES:", y, true);
            y = AddPair(header, "  Ventas", Money(totalCobrado), y, false);
            y = AddPair(header, "  Devoluciones", Money(-Math.Abs(devueltoRetiros)), y, false);
            y = AddPair(header, "  Compras", Money(-Math.Abs(eg)), y, false);
            y = AddPair(header, "  Retiros", Money(-Math.Abs(retiros2)), y, false);
            if (trasEnv != 0m) y = AddPair(header, "  Traspasos enviados", Money(-Math.Abs(trasEnv)), y, false);
            y = AddPair(header, "  Incrementos", Money(inc2), y, false);
            if (trasRec != 0m) y = AddPair(header, "  Traspasos recibidos", Money(trasRec), y, false);
            // Las compras pagadas como retiro ya van en RetirosTotal: sólo reduce el
            // neto lo que exceda al neto de los retiros por compras.
            decimal netoRetirosCompras = 0;
            if (d.RetirosCompras != null)
                foreach (DataRow r in d.RetirosCompras.Rows)
                    netoRetirosCompras += ToDec(r["Neto"]);
            // Purchases already paid through retirements are not subtracted twice. Only the part
            // of EgresosCompras above the net purchase retirements is subtracted. For example,
            // purchases of 500 with 300 in retirements leaves 200, and purchases of 200 with 300
            // in retirements leaves 0 because of Math.Max.
            decimal comprasQueReducen = Math.Max(0m, Math.Abs(eg) - Math.Abs(netoRetirosCompras));
            // Worked example: sales 10,000, returns 400, excess purchases 200, retirements 1,000,
            // no transfers, increments 250. That gives 10,000 - 400 - 200 - 1,000 + 250 = 8,650.
            var neto2 = totalCobrado - Math.Abs(devueltoRetiros) - comprasQueReducen
                - Math.Abs(retiros2) - Math.Abs(trasEnv) + inc2 + trasRec;
            y = AddPair(header, "  = Neto", Money(neto2), y, true);
        }

        // Desglose de operaciones: lista corrida de todos los documentos del corte
        // (ventas y devoluciones).
        if (d.Operaciones != null)
        {
            var operaciones = d.Operaciones;

            y = AddSeparator(header, y);
            y = AddText(header, "DESGLOSE DE OPERACIONES:", y, true);
            // An empty list prints "Sin operaciones" and skips the totals. A null list skips the
            // whole section.
            if (operaciones.Count == 0)
            {
                y = AddText(header, "Sin operaciones", y, false);
            }
            else
            {
                // With a payment form per document, the helper that includes the payment form
                // column is used. Otherwise a bold Hora/Folio/Total header row is followed by one
                // three-column row per operation.
                if (d.FormaPagoPorDocumento)
                {
                    y = AddOperacionesConFormaPago(header, operaciones, y);
                }
                else
                {
                    y = AddTerna(header, "Hora", "Folio", "Total", y, true);

                    foreach (var op in operaciones)
                        y = AddTerna(header, op.Hora, op.Folio, Money(op.Total), y, false);
                }

                // Operations are split by EsDevolucion. The final line adds both sums as they are,
                // and the returns line appears only when there is at least one return.
                var ventas = operaciones.Where(o => !o.EsDevolucion).ToList();
                var devoluciones = operaciones.Where(o => o.EsDevolucion).ToList();
                var totalVentas = ventas.Sum(o => o.Total);
                var totalDevoluciones = devoluciones.Sum(o => o.Total);

                y = AddSeparator(header, y);
                y = AddPair(header, $"  Ventas ({ventas.Count})", Money(totalVentas), y, false);
                if (devoluciones.Count > 0)
                {
                    y = AddPair(header, $"  Devoluciones ({devoluciones.Count})", Money(totalDevoluciones), y, false);
                }
                y = AddPair(header, $"  = Total documentos ({operaciones.Count})", Money(totalVentas + totalDevoluciones), y, true);
                // Con forma de pago por documento va la leyenda: la legible explica
                // las claves; la ilegible, que la falta no significa que no se pagó.
                if (d.FormaPagoPorDocumento)
                {
                    // The legend depends on FormaPagoIlegible. One version explains the payment
                    // codes and the "+" for combined payments, and the other warns that missing
                    // forms do not mean unpaid.
                    y = AddText(header, d.FormaPagoIlegible
                            ? "No se pudo consultar la forma de pago de todos los documentos: donde falta, no significa que no se pagaran. Reimprima el corte para intentarlo de nuevo."
                            : "F.P. = clave de la forma de pago; con «+», combinadas en el orden en que se cobraron.",
                        y, false);
                }
            }
        }

        if (d.Articulos != null)
        {
            var artTab = d.Articulos;
            y = AddSeparator(header, y);
            y = AddText(header, "ARTICULOS VENDIDOS:", y, true);
            var devoluciones = d.DevolucionesVendidos;
            // Sin ventas y sin devoluciones: «Sin operaciones». El pie de las
            // devoluciones va aunque no haya ventas de los artículos.
            if (artTab.Rows.Count == 0 && devoluciones.Renglones == 0
                && string.IsNullOrEmpty(devoluciones.Aviso))
            {
                y = AddText(header, "Sin operaciones", y, false);
            }
            else if (artTab.Rows.Count == 0)
            {
                y = PieDevoluciones(header, devoluciones, 0m, y);
            }
            else
            {
                foreach (DataRow r in artTab.Rows)
                {
                    var art = r["Articulo"]?.ToString() ?? string.Empty;
                    // The quantity is formatted with two decimals using the current culture, for
                    // example 3 becomes 3.00.
                    var cant = ToDec(r["Cantidad"]).ToString("N2");
                    var importe = Money(ToDec(r["Total"]));
                    // Either the item name gets its own line with quantity and amount below it, or
                    // all three share one row.
                    if (ArticuloEnRenglonPropio)
                    {
                        y = AddText(header, art, y, false);
                        y = AddPair(header, $"  {cant}", importe, y, false);
                    }
                    else
                    {
                        y = AddTerna(header, cant, art, importe, y, false);
                    }
                }

                // General totals and the real item count are read from the first row. This only
                // runs in the branch where the table has rows, so Rows[0] always exists here.
                var premezcla = artTab.Rows[0];
                var cantGeneral = ToDec(premezcla["CantGeneral"]);
                var totalGeneral = ToDec(premezcla["TotalGeneral"]);
                // Los artículos distintos reales: la tabla puede venir recortada.
                var totalRenglones = Convert.ToInt32(premezcla["Renglones"], CultureInfo.InvariantCulture);

                y = AddSeparator(header, y);

                // The truncation note appears only when the real count is larger than the rows
                // received. For example, 50 rows against 120 prints "50 de 120".
                if (totalRenglones > artTab.Rows.Count)
                    y = AddText(header, $"  (listado recortado: {artTab.Rows.Count} de {totalRenglones} artículos)", y, false);

                y = AddPair(header, $"  Unidades ({totalRenglones} artículos)", cantGeneral.ToString("N2"), y, false);
                y = AddPair(header, "  Subtotal vendido", Money(totalGeneral), y, false);

                // The returns footer receives the sold subtotal, so it can relate returns to what
                // was sold.
                y = PieDevoluciones(header, devoluciones, totalGeneral, y);
            }
        }

        // A null Agrupados is replaced by an empty collection, so no grouped sections print and
        // there is no null error.
        foreach (var sec in d.Agrupados ?? [])
            y = AgrupadoRollo(header, sec, y);

        // RETIROS (lista completa)
        y = MovimientosRollo(header, "RETIROS:", d.Retiros, "Total retiros", y);

        // INCREMENTOS
        y = MovimientosRollo(header, "INCREMENTOS:", d.Incrementos, "Total incrementos", y);

        // TIEMPO AIRE
        if (d.TiempoAire != null)
        {
            var ta = d.TiempoAire.Value;
            y = AddSeparator(header, y);
            y = AddText(header, "TIEMPO AIRE (RECARGAS):", y, true);
            // When there are no approved top-ups, it prints "Sin operaciones" and nothing from
            // Presentar.
            if (ta.Aprobadas == 0)
            {
                y = AddText(header, "Sin operaciones", y, false);
            }
            else
            {
                // Cobradas y por cobrar van APARTE: mezclarlas hacía cuadrar la caja
                // con recargas que todavía no entraban.
                var p = CorteRecargas.Presentar(ta);

                // When only uncollected top-ups matter, the collected lines and their note are
                // skipped. The note is printed in parentheses, lower-cased and without its
                // trailing periods.
                if (!d.TiempoAireSoloSinCobrar)
                {
                    foreach (var conceptoCobrado in p.Cobradas)
                        y = AddPair(header, $"  {conceptoCobrado.Concepto}", Money(conceptoCobrado.Importe), y, false);
                    y = AddText(header, $"  ({p.NotaCobradas.TrimEnd('.').ToLowerInvariant()})", y, false);
                }

                // The uncollected line prints only when Presentar returns a non-null SinCobrar
                // value, and then it is in bold with its wrapped note.
                if (p.SinCobrar is { } sc)
                {
                    y = AddPair(header, $"  {sc.Concepto}", Money(sc.Importe), y, true);
                    y = AddTextEnvuelto(header, $"  {p.NotaSinCobrar}", y, false);
                }
            }
        }

        // DESCUENTOS: cuántos tickets tuvieron descuento y el monto rebajado.
        if (d.Descuentos != null)
        {
            // Deconstructs the tuple into ticket count, amount discounted and amount given away. A
            // ticket count of 0 prints "Sin operaciones" and ignores the amounts.
            var (numTickets, montoRebajado, totalRegalo) = d.Descuentos.Value;
            y = AddSeparator(header, y);
            y = AddText(header, "DESCUENTOS DEL CORTE:", y, true);
            if (numTickets == 0)
            {
                y = AddText(header, "Sin operaciones", y, false);
            }
            else
            {
                y = AddPair(header, "  Tickets con descuento", numTickets.ToString(), y, false);
                y = AddPair(header, "  = Total rebajado", Money(montoRebajado), y, true);
                // El total regalado sólo se pinta si no es cero.
                if (totalRegalo > 0m)
                    y = AddPair(header, "  = Total REGALADO", Money(totalRegalo), y, true);
                y = AddText(header, "  Importes con impuestos", y, false);
                y = AddText(header, "  (informativo: ya descontado del total)", y, false);
            }
        }

        // RESTAURANTE: informativo; lo cobrado ya entró a las ventas y la propina
        // no es venta.
        if (d.Restaurante != null)
        {
            var r = d.Restaurante;
            y = AddSeparator(header, y);
            y = AddText(header, "RESTAURANTE - POR MESERO:", y, true);
            foreach (var m in r.Meseros)
            {
                y = AddText(header, $"{m.Nombre}:", y, true);
                // Counts per waiter print only when Cuentas is positive, and each money line only
                // when it is non-zero.
                if (m.Cuentas > 0) y = AddText(header, $"  Cuentas {m.Cuentas}  Mesas {m.Mesas}  Pers. {m.Comensales}", y, false);
                if (m.Cobrado != 0m) y = AddPair(header, "  Cobrado", Money(m.Cobrado), y, false);
                if (m.Propina != 0m) y = AddPair(header, "  Propina", Money(m.Propina), y, false);
            }
            y = AddPair(header, "  Cuentas del corte", r.TotalCuentas.ToString(), y, false);
            y = AddPair(header, "  = Cobrado meseros", Money(r.TotalCobrado), y, true);
            // An unreadable tip total is printed as text instead of a misleading 0.
            y = r.PropinaLegible ? AddPair(header, "  = PROPINAS", Money(r.TotalPropinas), y, true)
                                 : AddText(header, "  = PROPINAS: NO SE PUDO LEER", y, true);

            // The tips-per-form list is printed when it has entries. Otherwise the "could not
            // read" line appears only if the total is readable and non-zero and the per-form
            // breakdown was not readable.
            if (r.PropinasPorForma.Count > 0)
            {
                y = AddText(header, "  Propina por forma de pago:", y, false);
                foreach (var f in r.PropinasPorForma)
                    y = AddPair(header, $"   {f.Nombre}", Money(f.Propina), y, false);
                if (r.PropinaEstimada != 0m)
                    y = AddText(header, $"   * {Money(r.PropinaEstimada)} de cobros mixtos anteriores se reparte en proporción a lo pagado", y, false);
                y = AddText(header, "  (la de efectivo está en el cajón; la de las demás formas llega con su cobro)", y, false);
            }
            else if (r.PropinaLegible && r.TotalPropinas != 0m && !r.PropinaPorFormaLegible)
            {
                y = AddText(header, "  Propina por forma: NO SE PUDO LEER", y, false);
            }

            y = AddText(header, "  (informativo: lo cobrado ya va en", y, false);
            y = AddText(header, "   ventas; la propina no es venta)", y, false);

            if (r.Plataformas.Count > 0)
            {
                y = AddSeparator(header, y);
                y = AddText(header, "RESTAURANTE - POR PLATAFORMA:", y, true);
                foreach (var p in r.Plataformas)
                    y = AddPair(header, $"  {p.Nombre} ({p.Cuentas})", Money(p.Cobrado), y, false);
                // The platform total is summed here from the rows just printed, unlike most totals
                // in this method, which come ready-made.
                y = AddPair(header, "  = Cobrado plataformas", Money(r.Plataformas.Sum(p => p.Cobrado)), y, true);
                y = AddText(header, "  (informativo: ya va en lo cobrado;", y, false);
                y = AddText(header, "   la paga su liquidación)", y, false);
            }

            // Lo que no se pudo leer: la lectura salió INCOMPLETA, no en cero.
            foreach (var a in r.Avisos)
                y = AddTextEnvuelto(header, $"  ! {a}", y, false);
        }

        // COTIZACIONES sin vender. Informativo.
        if (d.Cotizaciones != null)
        {
            var cot = d.Cotizaciones;
            y = AddSeparator(header, y);
            y = AddText(header, "COTIZACIONES SIN VENDER:", y, true);
            if (cot.Rows.Count == 0)
            {
                y = AddText(header, "Sin operaciones", y, false);
            }
            else
            {
                foreach (DataRow r in cot.Rows)
                    y = AddPair(header, $"  {r["Folio"]}", Money(ToDec(r["Total"])), y, false);
                // The quotation total is summed again over the same Total column that was printed
                // line by line.
                var totalCot = cot.AsEnumerable().Sum(r => ToDec(r["Total"]));
                y = AddSeparator(header, y);
                y = AddPair(header, $"  = Total ({cot.Rows.Count})", Money(totalCot), y, true);
                y = AddText(header, "  (informativo: no son ventas)", y, false);
            }
        }

        // DESGLOSE DE EFECTIVO por denominación
        if (!_enVivo)
        {
            y = AddSeparator(header, y);
            y = AddText(header, "Desglose de efectivo:", y, true);
            foreach (DataRow row in d.Denominaciones.Rows)
            {
                var label = $"{row["denominacion"]} x {row["cantidad"]}";
                y = AddPair(header, label, Money(ToDec(row["importe"])), y, false);
            }
        }

        // DESGLOSE DE IVA: por tasa, cuánto se vendió y cuánto IVA salió ya con
        // las devoluciones descontadas.
        if (d.DesglosaIva)
        {
            y = AddSeparator(header, y);
            y = AddText(header, "Desglose de IVA:", y, true);
            foreach (var r in d.Iva.Renglones)
            {
                y = AddText(header, "IVA " + r.Rotulo, y, true);
                y = AddPair(header, "Vtas", Money(r.BaseVendida), y, false);
                // The returned-base, net-base and returned-tax lines appear only when the tax
                // summary says there are returns. At most three tax warnings are printed.
                if (d.Iva.HayDevoluciones)
                {
                    y = AddPair(header, "Vtas devueltas", Money(r.BaseDevuelta), y, false);
                    y = AddPair(header, "Vtas - Dev", Money(r.BaseNeta), y, false);
                }
                y = AddPair(header, "IVA Cobrado", Money(r.IvaVendido), y, false);
                if (d.Iva.HayDevoluciones)
                    y = AddPair(header, "-IVA Dev", Money(r.IvaDevuelto), y, false);
                y = AddPair(header, "IVA Reportado", Money(r.IvaNeto), y, true);
                y += 2f;
            }
            foreach (var av in d.Iva.Avisos.Take(3))
                y = AddTextEnvuelto(header, $"  * {av}", y, false);
        }

        // The extra 4 points add space before the separator that opens the signature block.
        y = AddSeparator(header, y + 4f);
        y = AddFirma(header, "FIRMA DE CAJERO(A)", y);
        y += 8f;
        y = AddFirma(header, "FIRMA DE SUPERVISOR(A)", y);
        y += Pt(6f);
        // Firma del producto, con la versión exacta y no sólo el nombre.
        foreach (var lineaFirma in FirmaProducto.Lineas(VersionImpresa.Actual, (int)(_papel.Util / AnchoCaracter)))
            y = AddCenter(header, lineaFirma, y, false, Pt(7f));

        // The band height follows the final offset plus a margin of 10, so it grows with however
        // many optional sections were printed.
        header.HeightF = y + 10f;
    }
}
