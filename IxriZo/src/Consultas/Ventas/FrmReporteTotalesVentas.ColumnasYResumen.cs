/*
 * Sets up the columns of the sales-totals grid and writes the one-line status summary for a result
 * already loaded into a DataTable. PintarColumnas gives every field its title, display format,
 * footer sum and tooltip, then places the chosen axis columns first, hides what the current
 * options or the loaded data can't fill, removes footer sums from per-row ratios and puts each
 * comparative column beside its current-period counterpart. It also attaches the green/red
 * coloring for variation columns, but only while a comparison is part of the query. Resumir adds
 * up the table's columns, gathers warnings and the comparative, goal and committed-order texts,
 * and hands one string to Estado. Both methods read query-state fields such as
 * _comparandoEnConsulta, _compEnConsulta, _ncEnConsulta and _ejeConsultado, so those fields must
 * already describe the query that produced the table.
 */
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Compras;
using IxriZo.Core.Estadisticas;
using IxriZo.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;

namespace IxriZo.Consultas.Ventas
{
    /// <summary>
    /// TOTAL DE VENTAS del periodo, agrupado por el eje que elija el usuario.
    /// </summary>
    public sealed partial class FrmReporteTotalesVentas : XtraForm
    {
        /// <summary>Minutos del corte de turno para la consulta en curso, según el interruptor y la hora de corte.</summary>
        private int MinutosCorte()
        {
            // With the shift switch off there is no cut-off offset, so the result is zero minutes.
            if (!_chkTurno.Checked) return 0;
            // When the editor holds no DateTime, the fallback is today's date plus seven hours,
            // and only its 07:00 time part matters below.
            DateTime hora = _tedCorte.EditValue is DateTime h ? h : IxriZo.Configuracion.HorarioSistema.Ahora().Date.AddHours(7);
            // Converts the time to minutes past midnight. For example, 14:30 gives 14 × 60 + 30 =
            // 870, and the 07:00 fallback gives 420.
            return hora.Hour * 60 + hora.Minute;
        }

        private void PintarColumnas()
        {
            // This local shorthand keeps each column on one call, and every argument is passed
            // unchanged to ConfigurarColumna. fmt is the display pattern, suma turns on the footer
            // total and tip is the tooltip; the format type defaults to numeric.
            void Columna(string campo, string titulo, string? fmt = null, bool suma = false, string? tip = null, DevExpress.Utils.FormatType tipo = DevExpress.Utils.FormatType.Numeric)
                => ConfigurarColumna(campo, titulo, fmt, suma, tip, tipo);
            // The descriptive fields get no footer sum. Their visible positions are assigned
            // afterwards, and only for the fields that form the grouping axis.
            Columna("Fecha", "Día", "dd/MM/yyyy", false,
                "Día de la venta. Con «Usar día de operación», el día de OPERACIÓN: lo cobrado de madrugada pertenece al día anterior.",
                DevExpress.Utils.FormatType.DateTime);
            Columna("Mes", "Mes", "MMM yyyy", false,
                "Mes de la venta. Se ordena cronológicamente, no alfabéticamente.",
                DevExpress.Utils.FormatType.DateTime);
            // The quoted ':00' is literal text after a two-digit number, so hour 14 shows as 14:00
            // and hour 9 as 09:00.
            Columna("Hora", "Hora", "00':00'", false,
                "Hora en que se cobró: 14:00 son las ventas de las 14:00 a las 14:59.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("DiaSemana", "Día de la semana", null, false,
                "Junta todos los lunes, todos los martes… Ordena de lunes a domingo.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("Cajero", "Cajero", null, false, "Quién cobró la nota.", DevExpress.Utils.FormatType.Numeric);
            Columna("Vendedor", "Vendedor", null, false,
                "A quién se le atribuye la venta, que puede no ser quien cobró.", DevExpress.Utils.FormatType.Numeric);
            Columna("Tienda", "Tienda", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Almacen", "Almacén", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Caja", "Caja", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Clave", "Clave del artículo", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Articulo", "Artículo", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Categoria", "Categoría", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Familia", "Familia", null, false, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Subfamilia", "Subfamilia", null, false, null, DevExpress.Utils.FormatType.Numeric);

            // Las columnas del eje se muestran en SU orden de agrupación.
            for (int i = 0; i < _ejeConsultado.Count; i++)
            {
                // Fields are looked up by name. An axis field the grid doesn't carry returns null
                // and is skipped, but it still uses up its index i.
                GridColumn c = _view.Columns[_ejeConsultado[i]];
                if (c != null) { c.Visible = true; c.VisibleIndex = i; }
            }

            // The tooltip depends on whether the loaded data has a PiezasEnCombos column. When it
            // does, Cant. counts only loose pieces, and combo pieces are reported separately.
            Columna("Cantidad", "Cant.", "n3", true,
                _view.Columns["PiezasEnCombos"] != null ? "Piezas vendidas sueltas." : "Piezas vendidas.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("PiezasEnCombos", IxriZo.Core.Reportes.PresentacionColumna.Titulo("PiezasEnCombos"), "n3", true,
                "Piezas del artículo que salieron dentro de un combo. No se suman a «Cant.», ni a la venta, ni al costo: el dinero del combo corresponde al combo.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("TotalPiezas", IxriZo.Core.Reportes.PresentacionColumna.Titulo("TotalPiezas"), "n3", false,
                "«Cant.» más las piezas que salieron dentro de combos: total de piezas del artículo que salieron del almacén por ventas. No se suma en el pie de la tabla.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("ValorVenta", "Valor venta", FormatoDinero, true,
                "Subtotal + descuento: lo que habría costado sin rebajar nada.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("Descuento", "Desc.", FormatoDinero, true, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Ventas0", "Vtas 0%", FormatoDinero, true,
                "Parte del subtotal que no causó IVA.", DevExpress.Utils.FormatType.Numeric);
            Columna("VentasIVA", "Vtas c/IVA", FormatoDinero, true,
                "Parte del subtotal que sí causó IVA.", DevExpress.Utils.FormatType.Numeric);
            Columna("Subtotal", "Subtotal", FormatoDinero, true,
                "Venta SIN impuestos. Es la base sobre la que se mide la utilidad.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("IVA", "IVA", FormatoDinero, true,
                "IVA trasladado (ya sin el IEPS, que va en su propia columna).",
                DevExpress.Utils.FormatType.Numeric);
            Columna("IEPS", "IEPS", FormatoDinero, true, null, DevExpress.Utils.FormatType.Numeric);
            Columna("Total", "Total", FormatoDinero, true,
                "Lo que se le cobró al cliente. Cuadra con el reporte de ventas.",
                DevExpress.Utils.FormatType.Numeric);
            // The title carries _metaTipo, so the header names the kind of goal used in this
            // query.
            Columna("Meta", "Meta " + _metaTipo, FormatoDinero, true,
                "La meta que valía en el periodo de este renglón (con varias tiendas, la suma de las suyas). Vacía si no había o no se puede reconstruir. La misma regla del Tablero Ejecutivo.",
                DevExpress.Utils.FormatType.Numeric);
            // The two-decimal pattern is followed by a literal " %" suffix, so 85.5 shows as 85.50
            // %. The same pattern is reused for every percentage column below.
            Columna("AvanceMetaPct", "% avance meta", "0.00' %'", false,
                "Cuánto de la meta se lleva cubierto en ese renglón.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("ParticipacionPct", "% del total", "0.00' %'", false,
                "Qué parte del total del periodo aporta este renglón. No se suma en el pie: siempre daría 100 %.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("Costo", "Costo", FormatoDinero, true,
                "Costo congelado en la venta. Lo que no lo traía se costeó con el de hoy.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("Utilidad", "Utilidad", FormatoDinero, true,
                "Subtotal − Costo. Es utilidad BRUTA: no descuenta gastos.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("UtCostoPct", "Ut. % costo", "n2", false, "Utilidad ÷ Costo.", DevExpress.Utils.FormatType.Numeric);
            Columna("UtVentaPct", "Ut. % venta", "n2", false, "Utilidad ÷ Subtotal.", DevExpress.Utils.FormatType.Numeric);
            Columna("Tickets", "Tickets", "n0", true,
                "Cuántas notas de venta (canceladas excluidas).", DevExpress.Utils.FormatType.Numeric);
            Columna("Clientes", "Clientes distintos", "n0", false,
                "Cuántos clientes DIFERENTES compraron. Con público en general, todos cuentan como uno.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("TicketPromedio", "Venta prom. x ticket", FormatoDinero, false,
                "Total ÷ tickets.", DevExpress.Utils.FormatType.Numeric);
            Columna("ArticulosPorTicket", "Artículos x ticket", "n2", false,
                "Cantidad ÷ tickets.", DevExpress.Utils.FormatType.Numeric);
            Columna("CantidadDevuelta", "Cant. devuelta", "n3", true, null, DevExpress.Utils.FormatType.Numeric);
            // The tooltip text is fixed when the columns are painted, from the state of
            // _chkRestarDev at that moment. It is therefore only accurate if the columns are
            // repainted after that option changes.
            Columna("Devuelto", "Devol. mercancía", FormatoDinero, true,
                "Importe devuelto (movimientos de devolución). "
                    + (_chkRestarDev.Checked
                        ? "YA está restado de las columnas de arriba."
                        : "NO está restado: marque «Restar las devoluciones»."),
                DevExpress.Utils.FormatType.Numeric);
            Columna("NotasCredito", "Amparado en NC", FormatoDinero, true,
                "Notas de crédito del periodo. Informativa: NO se resta, porque es el mismo hecho que la devolución de mercancía visto del lado fiscal.",
                DevExpress.Utils.FormatType.Numeric);

            // ---- COMPARATIVO ----
            string rangoAnt = _comparandoEnConsulta
                ? $"{_antDesde:dd/MM/yyyy} al {_antHasta:dd/MM/yyyy}"
                : "marque «Comparar contra»";
            // rangoAnt holds the real previous range only while the query includes a comparison;
            // otherwise the tooltips tell the user to turn it on. The header suffix is "per. ant."
            // for the previous-period alignment and "año ant." for every other alignment.
            string mAnt = AlineacionElegida() == TotalesVentasSql.AlineacionAnterior.PeriodoAnterior
                ? "per. ant." : "año ant.";

            Columna("TotalAnterior", "Total " + mAnt, FormatoDinero, true,
                "Lo que se cobró un año antes: " + rangoAnt + ".", DevExpress.Utils.FormatType.Numeric);
            Columna("DifTotal", "Dif. total", FormatoDinero, true,
                "Total de hoy − total del año pasado.", DevExpress.Utils.FormatType.Numeric);
            Columna("VarTotalPct", "% var. total", "0.00' %'", false,
                "Cuánto cambió lo cobrado. En blanco = ese renglón no existía el año pasado.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("CantidadAnterior", "Cant. " + mAnt, "n3", true,
                "Piezas vendidas un año antes: " + rangoAnt + ".", DevExpress.Utils.FormatType.Numeric);
            Columna("DifCantidad", "Dif. cant.", "n3", true,
                "Piezas de hoy − piezas del año pasado.", DevExpress.Utils.FormatType.Numeric);
            Columna("VarCantidadPct", "% var. cant.", "0.00' %'", false,
                "Si la venta subió y las piezas no, se vendió más CARO, no más.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("UtilidadAnterior", "Utilidad " + mAnt, FormatoDinero, true,
                "Utilidad de un año antes (" + rangoAnt + "), con el costo congelado de aquellas ventas.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("DifUtilidad", "Dif. utilidad", FormatoDinero, true,
                "Utilidad de hoy − utilidad del año pasado.", DevExpress.Utils.FormatType.Numeric);
            Columna("VarUtilidadPct", "% var. utilidad", "0.00' %'", false,
                "Si la venta sube y la utilidad no, se está vendiendo con menos margen.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("TicketsAnterior", "Tickets " + mAnt, "n0", true,
                "Notas de venta de un año antes: " + rangoAnt + ".", DevExpress.Utils.FormatType.Numeric);
            Columna("DifTickets", "Dif. tickets", "n0", true,
                "Tickets de hoy − tickets del año pasado.", DevExpress.Utils.FormatType.Numeric);
            Columna("VarTicketsPct", "% var. tickets", "0.00' %'", false,
                "Si la venta sube y los tickets no, cada visita está gastando más; si bajan los dos, viene menos gente.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("UtVentaPctAnterior", "Margen s/venta % " + mAnt, "0.00' %'", false,
                "Margen sobre la venta un año antes (" + rangoAnt + ").",
                DevExpress.Utils.FormatType.Numeric);
            // The "pts" suffix marks a difference in percentage points rather than a percentage: a
            // margin of 22.50 % against 20.00 % shows as 2.50 pts.
            Columna("DifUtVentaPctPP", "Dif. margen s/venta (pts)", "0.00' pts'", false,
                "Cuántos PUNTOS de margen sobre la venta se ganaron o se perdieron contra el año pasado.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("UtCostoPctAnterior", "Utilidad s/costo % " + mAnt, "0.00' %'", false,
                "Utilidad sobre el costo un año antes (" + rangoAnt + ").",
                DevExpress.Utils.FormatType.Numeric);
            Columna("DifUtCostoPctPP", "Dif. utilidad s/costo (pts)", "0.00' pts'", false,
                "Cuántos PUNTOS cambió la utilidad medida sobre el costo.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("TicketPromedioAnterior", "Venta prom. x ticket " + mAnt, FormatoDinero, false,
                "Cuánto gastaba un ticket un año antes (" + rangoAnt + "): la venta de ese periodo entre sus tickets.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("DifTicketPromedio", "Dif. venta x ticket", FormatoDinero, false,
                "Cuánto más (o menos) gasta hoy cada ticket.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("VarTicketPromedioPct", "% var. venta x ticket", "0.00' %'", false,
                "Sube cuando el cliente se lleva más o más caro; baja aunque la venta total crezca, si creció solo por más visitas.",
                DevExpress.Utils.FormatType.Numeric);

            Columna("ClientesAnterior", "Clientes " + mAnt, "n0", false,
                "Clientes distintos de un año antes: " + rangoAnt + ".", DevExpress.Utils.FormatType.Numeric);
            Columna("DifClientes", "Dif. clientes", "n0", false,
                "Clientes distintos de hoy − los del año pasado, renglón por renglón.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("VarClientesPct", "% var. clientes", "0.00' %'", false,
                "Cuántos clientes diferentes más (o menos) compraron. Con público en general, todos cuentan como uno.",
                DevExpress.Utils.FormatType.Numeric);
            // This column is summed in the footer so the grid shows the total count of rows costed
            // at today's price. Resumir sums the same field for its cost warning.
            Columna("RenglonesCostoHoy", "Rengl. con costo de hoy", "n0", true,
                "Partidas que la venta no congeló: se costearon con el costo de HOY, que no es el que hubo ese día. Mientras esta columna no sea cero, el costo y la utilidad son aproximados.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("PedidosComprometidos", "Pedidos comprom.", "n0", true,
                "Pedidos levantados y todavía SIN cobrar. NO son venta: ese dinero aún no entra a la caja.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("PiezasComprometidas", "Piezas comprom.", "n3", true,
                "Piezas apartadas en esos pedidos. No se han descontado del almacén.",
                DevExpress.Utils.FormatType.Numeric);
            Columna("Comprometido", "Comprometido", FormatoDinero, true,
                "Importe de los pedidos sin cobrar. NO está sumado en Total ni en Subtotal: el reporte sigue cuadrando contra el corte de caja. El pedido ya cobrado cuenta como venta y no sale aquí.",
                DevExpress.Utils.FormatType.Numeric);

            // DevSinTicket and SubtotalAnterior are always hidden. Resumir still sums both from
            // the DataTable: the first for the returns-without-ticket warning, the second to
            // rebuild the previous margin.
            Ocultar("DevSinTicket");
            Ocultar("SubtotalAnterior");

            // The three committed-order columns show only when the query loaded committed orders.
            if (!_compEnConsulta)
                foreach (string c in new[] { "PedidosComprometidos", "PiezasComprometidas", "Comprometido" })
                    Ocultar(c);

            // The average-ticket column and its three comparative siblings are hidden together
            // when the average-ticket option is off.
            if (!_chkTicketProm.Checked)
                foreach (string c in new[] { "TicketPromedio", "TicketPromedioAnterior", "DifTicketPromedio", "VarTicketPromedioPct" })
                    Ocultar(c);

            if (!_chkArtProm.Checked) Ocultar("ArticulosPorTicket");

            // Credit notes are shown only when the query loaded them. The IEPS and return columns
            // below depend in the same way on the _tieneIeps and _tieneMovInv flags.
            if (!_ncEnConsulta) Ocultar("NotasCredito");

            if (!_tieneIeps) Ocultar("IEPS");

            if (!_tieneMovInv)
            {
                Ocultar("CantidadDevuelta");
                Ocultar("Devuelto");
            }

            // These shared grid adjustments run after every visibility change above, so they act
            // on the final set of shown columns.
            IxriZo.Reportes.GridViewHelper.AnchoFijoScrollLateral(_view);

            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(_view);

            // Called on every repaint of the columns, so the coloring follows whether the current
            // query includes a comparison.
            PintarSemaforoVariaciones();

            // Columnas que se calculan FILA por fila y que en el PIE no significan nada: se les
            // quita el resumen.
            foreach (string c in new[] { "UtCostoPct", "UtVentaPct", "TicketPromedio",
                                         "ArticulosPorTicket", "Clientes",
                                         "VarTotalPct", "VarCantidadPct", "VarUtilidadPct",
                                         "VarTicketsPct", "VarClientesPct", "VarTicketPromedioPct",
                                         "ParticipacionPct", "AvanceMetaPct",
                                         "ClientesAnterior", "DifClientes",
                                         "TicketPromedioAnterior", "DifTicketPromedio",
                                         "UtVentaPctAnterior", "DifUtVentaPctPP",
                                         "UtCostoPctAnterior", "DifUtCostoPctPP" })
                _view.Columns[c]?.Summary.Clear();

            // Both margin columns, their tooltips and BaseMargen.SobreCosto go to the shared
            // helper. Because it runs before the sibling loop, the UtCostoPct and UtVentaPct
            // anchors are read at whatever positions it leaves them.
            IxriZo.Articulos.MetodoUtilidadColumnas.Acomodar(_view, "UtCostoPct", "UtVentaPct",
                BaseMargen.SobreCosto, "Utilidad ÷ Costo.", "Utilidad ÷ Subtotal.", "");

            // Cada columna del comparativo se pone junto a su hermana.
            foreach ((string ancla, string[] hermanas) in new (string, string[])[]
            {
                ("UtCostoPct",       new[] { "UtCostoPctAnterior", "DifUtCostoPctPP" }),
                ("UtVentaPct",       new[] { "UtVentaPctAnterior", "DifUtVentaPctPP" }),
                ("TicketPromedio",   new[] { "TicketPromedioAnterior", "DifTicketPromedio", "VarTicketPromedioPct" }),
                ("Clientes",         new[] { "ClientesAnterior", "DifClientes", "VarClientesPct" }),
                ("Tickets",          new[] { "TicketsAnterior", "DifTickets", "VarTicketsPct" }),
                ("Utilidad",         new[] { "UtilidadAnterior", "DifUtilidad", "VarUtilidadPct" }),
                ("Total",            new[] { "TotalAnterior", "DifTotal", "VarTotalPct" }),
                ("Cantidad",         new[] { "CantidadAnterior", "DifCantidad", "VarCantidadPct" }),
            })
            {
                // Anchors are processed in list order, and each one reads its VisibleIndex at its
                // own turn, so moves made for earlier anchors are already reflected.
                GridColumn colAncla = _view.Columns[ancla];
                // A hidden or absent anchor leaves its siblings where they were.
                if (colAncla != null && colAncla.Visible)
                {
                    // For example, if Total sits at index 12, TotalAnterior moves to 13, DifTotal
                    // to 14 and VarTotalPct to 15. A hidden sibling is skipped, so it leaves no
                    // gap.
                    int indice = colAncla.VisibleIndex;
                    foreach (string campo in hermanas)
                    {
                        GridColumn c = _view.Columns[campo];
                        if (c != null && c.Visible) c.VisibleIndex = ++indice;
                    }
                }
            }
        }

        /// <summary>
        /// Pinta el SEMÁFORO de las variaciones: VERDE cuando la cifra sube y ROJA cuando baja.
        ///
        /// Se engancha con += y se quita con -= antes de volver a engancharse: prender y
        /// apagar el comparativo varias veces no acumula manipuladores.
        /// </summary>
        private void PintarSemaforoVariaciones()
        {
            _view.RowCellStyle -= SemaforoRowCellStyle;
            // With no comparison in the query the handler stays detached, so no cell is recolored.
            if (!_comparandoEnConsulta) return;

            _view.RowCellStyle += SemaforoRowCellStyle;
        }

        private void SemaforoRowCellStyle(object sender, DevExpress.XtraGrid.Views.Grid.RowCellStyleEventArgs e)
        {
            // Only the fields listed in _columnasSemaforo are colored. Every other cell keeps the
            // appearance the grid already gave it.
            if (e.Column == null || !_columnasSemaforo.Contains(e.Column.FieldName)) return;

            object v = _view.GetRowCellValue(e.RowHandle, e.Column);
            if (v == null || v == DBNull.Value)
            {
                // Sin valor que comparar: color neutro.
                e.Appearance.ForeColor = ColorSemantico.Neutro;
                return;
            }

            decimal n;
            // A value that can't be converted to decimal leaves the cell's color untouched.
            try { n = Convert.ToDecimal(v); }
            catch { return; }

            // Only the sign decides: +0.01 turns green and −0.01 turns red, however small the
            // change.
            if (n > 0) e.Appearance.ForeColor = ColorSemantico.Bueno;       // subió
            else if (n < 0) e.Appearance.ForeColor = ColorSemantico.Malo;   // bajó
            // = 0: se queda con el color del renglón.
        }

        private void Ocultar(string campo)
        {
            // Missing fields are ignored, so callers can pass names the loaded data may not
            // contain without checking first.
            GridColumn c = _view.Columns[campo];
            if (c != null) c.Visible = false;
        }

        /// <summary>
        /// Escribe en el estado los totales de lo consultado y los avisos que lo acompañan.
        /// </summary>
        private void Resumir(DataTable dt, CostoVentaSql.Plan plan)
        {
            // With no rows, only a notice is written, with no totals. It names any «Artículo y
            // cliente» filters and the credit-note warning, since either could explain the empty
            // result.
            if (dt.Rows.Count == 0)
            {
                string descCatVacio = _barCatalogo.Descripcion();
                string msgVacio = "No hay ventas en el periodo elegido con esos filtros."
                    + (descCatVacio.Length > 0 ? "   ⚠ Filtros de «Artículo y cliente» puestos → " + descCatVacio : "")
                    + (_avisoNc.Length > 0 ? "   ⚠ " + _avisoNc : "");
                // The credit-note warning switches the status color to neutral; otherwise no color
                // is passed.
                Estado(msgVacio, _avisoNc.Length > 0 ? ColorSemantico.Neutro : (Color?)null);
                return;
            }

            // capt wraps the table and reaches the summing helpers by ref through these local
            // functions, so every sum below goes through the same instance.
            CapturaTabla capt = new() { dt = dt };
            decimal Sumar(string c) => SumarDecimal(c, ref capt);
            long Contar(string c) => SumarEntero(c, ref capt);
            string Comparar(decimal hoy, decimal ant) => TextoVariacion(hoy, ant);
            // Utility is measured on the subtotal, which is the sale without taxes, minus cost. It
            // is not computed from Total, which includes taxes.
            decimal totVentas = Sumar("Subtotal");
            decimal totalCosto = Sumar("Costo");
            decimal totalVta   = Sumar("Total");

            decimal totalUtad = totVentas - totalCosto;
            long totalTks = Contar("Tickets");
            long sinPlan = Contar("RenglonesCostoHoy");
            long devSinTicket    = Contar("DevSinTicket");
            // medida is the margin base configured for reports, obtained with SobreVenta passed
            // in. otra is its counterpart, so the summary prints the configured percentage first
            // and the other one beside it.
            IxriZo.Core.Compras.BaseMargen medida = IxriZo.Articulos.MetodoUtilidadConfig.ParaReporte(IxriZo.Core.Compras.BaseMargen.SobreVenta);
            IxriZo.Core.Compras.BaseMargen otra   = IxriZo.Core.Compras.MargenBase.Otra(medida);
            // When DeVenta gives null, the percentage prints as 0.00 rather than failing.
            decimal pctVenta = Math.Round(IxriZo.Core.Compras.MargenBase.DeVenta(totVentas, totalCosto, medida) ?? 0m, 2);
            decimal pctCosto = Math.Round(IxriZo.Core.Compras.MargenBase.DeVenta(totVentas, totalCosto, otra) ?? 0m, 2);
            string  nomMedida = IxriZo.Core.Compras.MargenBase.Nombre(medida);
            // The average ticket divides Total, not Subtotal, by tickets: 1,500.00 over 60 tickets
            // gives 25.00. With zero tickets the average is 0 instead of a division by zero.
            decimal promTicket   = totalTks > 0 ? Math.Round(totalVta / totalTks, 2) : 0m;

            // Todo lo que hay que avisar AL OPERADOR en la propia línea de totales.
            var motivo = new System.Collections.Generic.List<string>();
            // The three cost warnings are mutually exclusive and checked in this order. Missing
            // permission hides cost entirely. A database without frozen cost means everything used
            // today's cost. Only when neither applies does the count of rows costed today matter.
            if (!_puedeVerCosto)
                motivo.Add("costo y utilidad no se muestran: requieren el permiso de reportes de utilidad");
            else if (!plan.HayCongelado)
                motivo.Add("esta base no congela costo en la venta: TODO se costeó con el costo de hoy");
            else if (sinPlan > 0)
                motivo.Add($"{sinPlan:N0} renglón(es) costeado(s) con el costo de HOY");
            // The remaining warnings are independent of each other, and each one is appended in
            // the order written.
            if (devSinTicket > 0)
                motivo.Add($"{devSinTicket:N0} devolución(es) sin ticket: valuadas al precio del movimiento, sin desglose de impuestos");
            // This warning appears only when credit notes were left out of the query while the
            // database has invoices with series.
            if (!_ncEnConsulta && _tieneFacturas && _tieneFactSerie)
                motivo.Add("las notas de crédito no se pintan con este corte: amparan el documento entero, no el renglón");
            if (_avisoNc.Length > 0) motivo.Add(_avisoNc);
            if (!_chkRestarDev.Checked && _tieneMovInv)
                motivo.Add("las devoluciones NO están restadas");
            if (_motivoComp.Length > 0) motivo.Add(_motivoComp);
            if (_chkFechaPedido.Checked && !_ctxPedidos.PuedeFecharPorPedido)
                motivo.Add("no se pudo fechar por pedido: esta base no guarda de qué documento nació la venta");
            if (_avisoMeta.Length > 0) motivo.Add(_avisoMeta);
            if (_ejeConsultado.Contains("TasaIeps"))
                motivo.Add(IxriZo.Fiscal.IepsRegimenConfig.Nota);
            string desc = _barCatalogo.Descripcion();
            if (desc.Length > 0)
                motivo.Add("filtrado por → " + desc);

            // Each warning is preceded by three spaces and a warning sign. With no warnings the
            // text is empty and adds nothing to the line.
            string avisoSLA = motivo.Count > 0 ? "   ⚠ " + string.Join("   ⚠ ", motivo) : "";
            string leyendaFecha = PedidoComprometidoSql.LeyendaFecha(
                _chkFechaPedido.Checked && _ctxPedidos.PuedeFecharPorPedido);
            // The date legend, when there is one, goes ahead of every other warning.
            if (leyendaFecha.Length > 0) avisoSLA = "   ⚠ " + leyendaFecha + avisoSLA;

            // Committed orders are reported only when the query loaded them. They are shown as a
            // separate figure and are not added to Total or Subtotal.
            string compResumen = _compEnConsulta
                ? $"   Comprometido: {Dinero(Sumar("Comprometido"))} en {Contar("PedidosComprometidos"):N0} pedido(s) sin cobrar"
                : "";

string resumenMeta = "";
// The goal summary requires that the query has a goal and that the table carries a Meta column.
if (_hayMeta && dt.Columns.Contains("Meta") && dt.Rows.Count > 0)
{
    var sinMeta = new MetaResuelta(EstadoMeta.SinMeta, 0m, "");
    // Each row enters as a pair: its Total, taken as 0 when null, and a resolved goal. A null Meta
    // cell becomes the shared SinMeta value; otherwise the cell's amount is used with
    // EstadoMeta.Hay.
    var porRenglon = MetaVentasVigencia.Acumular(
        dt.AsEnumerable().Select(r => (r.IsNull("Total") ? 0m : Convert.ToDecimal(r["Total"]),
                                       r.IsNull("Meta")  ? sinMeta : new MetaResuelta(EstadoMeta.Hay, Convert.ToDecimal(r["Meta"]), ""))));

    // The returned tuple holds, in order, the goal sum, the sales of rows that had a goal, and the
    // number of rows without one.
    decimal metaTotal = porRenglon.Item1;
    decimal ventaConMeta = porRenglon.Item2;
    int renglonesSinMeta = porRenglon.Item3;
    // Progress compares the sales of rows that had a goal against the goal sum, so rows without a
    // goal don't count toward it.
    decimal avanceMeta = MetaVentasCalculo.PorcentajeCumplimiento(ventaConMeta, metaTotal);

    // Only rows with a goal are counted in the label. With 5 rows of which 2 lack a goal, the text
    // reads 3 renglón(es) and adds (2 sin meta).
    resumenMeta = $"   ·   Meta {_metaTipo} de {dt.Rows.Count - renglonesSinMeta} renglón(es): {Dinero(metaTotal)}"
                + $"   avance {avanceMeta:N2} %" + (renglonesSinMeta > 0 ? $" ({renglonesSinMeta} sin meta)" : "");
}

            // The cost and utility part appears only with permission to see cost. It prints both
            // margin percentages, each with its base name.
            string coletilla = _puedeVerCosto
                ? $"Costo: {Dinero(totalCosto)}   Utilidad: {Dinero(totalUtad)} ({pctVenta:N2} % {nomMedida} · {pctCosto:N2} % {IxriZo.Core.Compras.MargenBase.Nombre(otra)})   "
                : "";

            string resultadoComparativo = "";
            if (_comparandoEnConsulta)
            {
                // The previous-period figures come from the comparative columns of the same table,
                // summed over every row.
                decimal totalAntTotal = Sumar("TotalAnterior");
                decimal totalAntCant  = Sumar("CantidadAnterior");
                decimal totalAntUtad  = Sumar("UtilidadAnterior");
                decimal totalCant     = Sumar("Cantidad");

                string leyAlin;
                // Any alignment other than same month or previous period is labelled as 52 weeks
                // back.
                switch (AlineacionElegida())
                {
                    case TotalesVentasSql.AlineacionAnterior.MismoMes:       leyAlin = "mismo mes del año pasado"; break;
                    case TotalesVentasSql.AlineacionAnterior.PeriodoAnterior: leyAlin = "periodo anterior"; break;
                    default:                                                  leyAlin = "52 semanas atrás"; break;
                }

                // Venta por ticket del AÑO PASADO, con sus propios tickets: si se
                // dividiera con los de hoy se leería una venta promedio que nunca existió.
                decimal ticketsAnt = Contar("TicketsAnterior");
                decimal promTicketAnt = ticketsAnt > 0 ? Math.Round(totalAntTotal / ticketsAnt, 2) : 0m;

                // The line is built as total, pieces, utility (only with cost permission), tickets
                // and sale per ticket. Each pair is compared through TextoVariacion.
                resultadoComparativo =
                    $"   ·   vs {leyAlin} ({_antDesde:dd/MM/yyyy}–{_antHasta:dd/MM/yyyy}):" +
                    $"  Total {Comparar(totalVta, totalAntTotal)}  ·  Piezas {Comparar(totalCant, totalAntCant)}" +
                    (_puedeVerCosto ? "  ·  Utilidad " + Comparar(totalUtad, totalAntUtad) : "") +
                    "  ·  Tickets " + Comparar(totalTks, ticketsAnt) +
                    "  ·  Venta x ticket " + Comparar(promTicket, promTicketAnt);

                if (_puedeVerCosto)
                {
                    // No previous-cost column is summed, so previous cost is rebuilt as previous
                    // subtotal minus previous utility. For example, a subtotal of 1,000 with
                    // utility of 200 gives a cost of 800. The margin uses the same base, medida,
                    // as pctVenta.
                    decimal subAnt = Sumar("SubtotalAnterior");
                    decimal? anteriorMargen = IxriZo.Core.Compras.MargenBase.DeVenta(subAnt, subAnt - totalAntUtad, medida);
                    decimal anteriorPct = Math.Round(anteriorMargen ?? 0m, 2);

                    string nomMargen = medida == IxriZo.Core.Compras.BaseMargen.SobreVenta ? "Margen s/venta" : "Utilidad s/costo";
                    // A null previous margin prints as "sin comparativo". Otherwise the difference
                    // uses a signed pattern: 22.50 against 20.00 prints +2.50 pts, 18.00 against
                    // 20.00 prints -2.00 pts, and equal values print 0.00.
                    resultadoComparativo += anteriorMargen.HasValue
                        ? $"  ·  {nomMargen} {pctVenta:N2} % vs {anteriorPct:N2} % ({pctVenta - anteriorPct:+0.00;-0.00;0.00} pts)"
                        : $"  ·  {nomMargen}: sin comparativo";
                }
            }

            // Combo pieces are mentioned only when the table has that column, and they are printed
            // with two decimals.
            string piezasEnCombosResumen = dt.Columns.Contains("PiezasEnCombos")
                ? $"   En combos: {Sumar("PiezasEnCombos"):N2} pieza(s)" : "";

            // The line's order is fixed: axis, row and ticket counts, money totals, cost, average
            // ticket, combos, committed orders, comparative, goal, then warnings. The color
            // follows the same credit-note rule as the empty case.
            Estado(
                $"Agrupado por {EjeTexto()}.   {dt.Rows.Count} renglón(es), {totalTks:N0} ticket(s).   "
                + $"Total: {Dinero(totalVta)}   Subtotal: {Dinero(totVentas)}   "
                + coletilla
                + "Ticket prom.: " + Dinero(promTicket) + piezasEnCombosResumen + compResumen + resultadoComparativo + resumenMeta + avisoSLA,
                _avisoNc.Length > 0 ? ColorSemantico.Neutro : (Color?)null);

        }

        /// <summary>
        /// Money uses the same FormatoDinero pattern as the grid columns, so amounts read alike in
        /// the summary and in the grid.
        /// </summary>
        private static string Dinero(decimal importe) => importe.ToString(FormatoDinero);

        /// <summary>
        /// Fila que solo existe por las piezas vendidas dentro de combos: sin tickets, sin
        /// devoluciones y sin nada en el comparativo.
        /// </summary>
        internal static bool SoloExistePorCombos(DataRow r)
            => r.Table.Columns.Contains("PiezasEnCombos")
               && Valor(r, "Tickets") == 0m && Valor(r, "PiezasEnCombos") > 0m
               && Valor(r, "CantidadDevuelta") == 0m && Valor(r, "Devuelto") == 0m
               && Valor(r, "TotalAnterior") == 0m && Valor(r, "UtilidadAnterior") == 0m;

        /// <summary>
        /// Filas que dibuja la gráfica: con una métrica de dinero se quitan las que solo
        /// existen por combos.
        /// </summary>
        internal static List<DataRow> FilasDeLaGrafica(DataTable dt, bool metricaDeDinero)
            => dt.AsEnumerable().Where(r => !metricaDeDinero || !SoloExistePorCombos(r)).ToList();
    }
}
