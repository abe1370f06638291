/*
 * Builds the printed cash-register closing sheet (corte Z) by placing absolutely positioned labels
 * into a single report header band. Pintar creates a Hoja, which holds the shared vertical cursor
 * Y. Hoja also scales horizontal positions and font sizes from a 770-unit design width to the
 * paper's usable width. Each section method draws at Y and moves it down, so the call order in
 * Pintar is the order on the page. Most sections build a Tabla, declare its columns, call
 * Encabezado to scale widths and draw the header, then add rows, footers and closing lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using IxriZo.Core.Cajas;
using IxriZo.Core.Impresion;
using IxriZo.Core.Recargas;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Impresion;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Holds no state of its own; all page state lives in the Hoja passed from section to section.
    /// </summary>
    internal static class CierreCajaHojaReport
    {
        /// <summary>
        /// Shown by Tabla.Vacia when a section's source has no rows, so an empty section still
        /// prints its header plus a one-line placeholder.
        /// </summary>
        private const string SinOperaciones = "Sin operaciones";

        /// <summary>
        /// Tinta colors titles, table headers and footer borders; Regla colors dividing lines;
        /// Secundario is muted text; Alterno shades every second table row and the summary boxes.
        /// </summary>
        private static readonly Color Tinta = Color.FromArgb(30, 56, 91);
        private static readonly Color Regla = Color.FromArgb(190, 196, 204);
        private static readonly Color Secundario = Color.FromArgb(105, 112, 122);
        private static readonly Color Alterno = Color.FromArgb(245, 247, 250);

        /// <summary>
        /// Draws every section in page order into banda; d supplies all figures and papel the
        /// usable width. Several sections return before their title when their data is null or
        /// flagged off, and those leave no gap.
        /// </summary>
        public static void Pintar(XtraReport report, ReportHeaderBand banda,
            CorteDatos d, FormatoImpresion papel)
        {
            report.VerticalContentSplitting = VerticalContentSplitting.Smart;

            // Y starts at zero, so the first section draws at the top of the band.
            Hoja h = new Hoja(banda, papel);

            Encabezado(h, d);
            FormasDePago(h, d);
            RetirosPorCompras(h, d);
            CancelacionesDePagos(h, d);
            PorRepartidor(h, d);
            ComisionBancaria(h, d);
            ArqueoYResumen(h, d);

            ResumenOperaciones(h, d);
            TotalesOperaciones(h, d);
            DesgloseOperaciones(h, d);
            ArticulosVendidos(h, d);

            // Agrupados may be null; each section in it gets its own titled table.
            if (d.Agrupados != null)
                foreach (var sec in d.Agrupados) Agrupado(h, sec);

            // One layout serves both withdrawals and additions; only the title, the rows and the
            // total caption differ.
            Movimientos(h, "RETIROS", d.Retiros, "Total retiros");
            Movimientos(h, "INCREMENTOS", d.Incrementos, "Total incrementos");
            TiempoAire(h, d);
            Descuentos(h, d);
            Restaurante(h, d);
            Cotizaciones(h, d);
            Denominado(h, d);
            DesgloseIva(h, d);
            Firmas(h);

            // Labels are placed at absolute positions rather than flowing, so the band is sized
            // here to the last Y plus a 20-unit margin to hold everything drawn.
            banda.HeightF = h.Y + 20f;
        }

        // ---------------------- ENCABEZADO -------------------

        private static void Encabezado(Hoja h, CorteDatos d)
        {
            // Works on a local y for the two-column header (store data on the left, cut identity
            // on the right) and writes it back to h.Y only after the last header line.
            float y = h.Y;

            // The store name starts as a single 19-unit line; Renglones then measures how many
            // lines the name needs at that width, capped at 3.
            XRLabel tienda = h.Txt(0, y, 430, 19, d.TiendaNombre, 12f, true);
            int renTienda = Renglones(tienda, 3);
            // A name needing 2 lines wraps, aligns to the top and grows to 38 units.
            if (renTienda > 1)
            {
                tienda.WordWrap = true;
                tienda.TextAlignment = TextAlignment.TopLeft;
                tienda.HeightF = 19f * renTienda;
            }
            // At the 3-line cap the text may still exceed the box, so the font may shrink instead
            // of the text being cut.
            if (renTienda >= 3) NoRecortar(tienda);

            h.Txt(430, y, 340, 22, "CORTE Z", 14f, true, TextAlignment.MiddleRight, Tinta);
            // Moves down past the name: 21 for one line plus 19 per extra line. For example, 2
            // lines move y by 40, so the address starts under the wrapped name.
            y += 21 + 19 * (renTienda - 1);

            NoRecortar(h.Txt(0, y, 430, 14, d.TiendaDireccion, 8f));
            h.Txt(430, y, 340, 15, "Folio de corte: " + d.FolioCorte, 9f, true, TextAlignment.MiddleRight);
            y += 15;
            NoRecortar(h.Txt(0, y, 430, 14, d.TiendaContacto, 8f));
            // Long date with weekday and month names, in the culture supplied by
            // FormatoFechaDocumento.
            h.Txt(430, y, 340, 14, d.FechaCierre.ToString("dddd, dd 'de' MMMM 'de' yyyy",
                        FormatoFechaDocumento.Cultura), 8f, false, TextAlignment.MiddleRight, Secundario);
            y += 15;
            h.Txt(0, y, 430, 14, "RFC: " + d.TiendaRfc, 8f);
            y += 18;
            h.Y = y;
            h.Raya(0, 770, 1.5f, Tinta);
            h.Espacio(6);

            // Datos en lista
            Celda(h, 0, 130, "CAJA", d.NumeroCaja);
            // Cells on one row share h.Y. Each cell is 26 units tall (11 for the caption plus 15
            // for the value), so the following Espacio(30) leaves a 4-unit gap. The widths on each
            // row add up to 770.
            Celda(h, 130, 280, "CAJERO", d.Cajero);
            Celda(h, 410, 180, "APERTURA", FormatoFechaDocumento.FechaHora(d.FechaApertura));
            Celda(h, 590, 180, "CORTE Z", FormatoFechaDocumento.FechaHora(d.FechaCierre));
            h.Espacio(30);

            Celda(h, 0, 385, "NOTAS", d.RangoNotas);
            Celda(h, 385, 385, "FACTURAS", d.RangoFacturas);
            h.Espacio(30);
            Celda(h, 0, 385, "PAGOS", d.RangoPagos);
            Celda(h, 385, 385, "RETIROS E INCREMENTOS", d.RangoMovimientos);
            h.Espacio(30);
            Celda(h, 0, 385, "MOV. DE ALMACEN", d.RangoAlmacen);
            Celda(h, 385, 385, "PEDIDOS", d.RangoPedidos);
            h.Espacio(30);
            Celda(h, 0, 385, "COTIZACIONES", d.RangoCotizaciones);
            h.Espacio(30);
            h.Raya(0, 770, 1f);
        }

        /// <summary>
        /// Draws a small muted caption at x with its value beneath it. It does not move Y, so
        /// callers place several cells side by side and then call Espacio.
        /// </summary>
        private static void Celda(Hoja h, float x, float ancho,
                                          string etiqueta, string valor)
        {
            h.Txt(x, h.Y, ancho, 11, etiqueta, 6.5f, false, TextAlignment.MiddleLeft, Secundario);
            Partir(h.Txt(x, h.Y + 11, ancho, 15, valor, 8.5f, true, TextAlignment.MiddleLeft));
        }

        /// <summary>
        /// Lets a label wrap and grow taller than its declared height when the text does not fit.
        /// Tabla uses this for headers and left-aligned cells.
        /// </summary>
        private static void Partir(XRLabel c)
        {
            c.WordWrap = true;
            c.CanGrow = true;
        }

        /// <summary>
        /// Shrinks the font to fit the label box instead of clipping. Used for amounts and
        /// right-aligned cells, which must stay on one line.
        /// </summary>
        private static void NoRecortar(XRLabel c) => c.TextFitMode = TextFitMode.ShrinkOnly;

        /// <summary>
        /// Estimates how many wrapped lines the label's text needs, clamped to 1..maximo, by
        /// measuring with GDI+ on a throwaway 1x1 bitmap. Any exception while measuring returns 1,
        /// which leaves the label single-line.
        /// </summary>
        private static int Renglones(XRLabel l, int maximo)
        {
            try
            {
                string texto = l.Text ?? string.Empty;
                // Blank text or a missing font counts as one line.
                if (texto.Trim().Length == 0 || l.Font == null) return 1;

                using (var lienzo = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(lienzo))
                {
                    g.PageUnit = GraphicsUnit.Inch;
                    using (var fuente = new Font(l.Font.Name, l.Font.Size, (FontStyle)l.Font.Style))
                    {
                        // Removes the horizontal padding, narrows the width by 3% so text that
                        // barely fits counts as wrapping, and divides by 100 to match the Inch
                        // page unit. The 0.1 floor keeps a tiny or negative width away from
                        // MeasureString.
                        float ancho = Math.Max(0.1f,
                            (l.WidthF - (l.Padding.Left + l.Padding.Right)) * 0.97f / 100f);
                        SizeF medida = g.MeasureString(texto, fuente, new SizeF(ancho, 100f));
                        // Lines are the measured height divided by the line height, minus 0.05
                        // before rounding up, so layout rounding does not add a line. A ratio of
                        // 2.03 gives ceil(1.98) = 2, while 2.10 gives ceil(2.05) = 3.
                        int lineas = (int)Math.Ceiling(medida.Height / fuente.GetHeight(g) - 0.05);
                        return Math.Max(1, Math.Min(maximo, lineas));
                    }
                }
            }
            catch
            {
                return 1;
            }
        }

        // ------- DESGLOSE POR FORMA DE PAGO ----------

        private static void FormasDePago(Hoja h, CorteDatos d)
        {
            h.Titulo("DESGLOSE POR FORMA DE PAGO");

            // Las columnas que NO se usan en la tienda no se imprimen.
            bool hayCambio = d.Cambio != 0m;
            // An optional column is added only when some row has a nonzero value in it; Cambio
            // depends instead on the cut-level d.Cambio. The same flags gate the header, each row
            // and the footer; if they disagreed, cells would shift under the wrong column.
            bool hayAnticipos = d.Calculo.Filas.Any(f => f.Anticipos != 0m);
            bool hayMonedero = d.Calculo.Filas.Any(f => f.Monedero != 0m);
            bool hayTraspasosEntra = d.Calculo.Filas.Any(f => f.TraspasosRecibidos != 0m);
            bool hayTraspasosSale = d.Calculo.Filas.Any(f => f.TraspasosEnviados != 0m);

            // Without the optional columns the declared widths add up to 865. Encabezado rescales
            // them proportionally to 770, so for example Forma de pago goes from 150 to about
            // 133.5.
            var t = new Tabla(h)
                .Col("Forma de pago", 150, false)
                .Col("Fondo inicial", 95, true)
                .Col("Ventas", 105, true)
                .Col("Cobranza", 95, true);
            if (hayAnticipos) t.Col("Anticipos", 95, true);
            if (hayMonedero) t.Col("Recargas monedero", 95, true);
            t.Col("Incrementos", 100, true);
            if (hayTraspasosEntra) t.Col("Traspasos recibidos", 95, true);
            t.Col("Retiros", 95, true);
            if (hayTraspasosSale) t.Col("Traspasos enviados", 95, true);
            t.Col("Devuelto", 95, true);
            if (hayCambio) t.Col("Cambio", 90, true);
            t.Col("Total en caja", 130, true);
            t.Encabezado();

            foreach (var f in d.Calculo.Filas)
            {
                var celdas = new List<string> {
                    f.Nombre, Money(f.SaldoInicial), Money(f.Cobrado), Money(f.Cobranza) };
                if (hayAnticipos) celdas.Add(Money(f.Anticipos));
                if (hayMonedero) celdas.Add(Money(f.Monedero));
                celdas.Add(Money(f.Incrementos));
                if (hayTraspasosEntra) celdas.Add(Money(f.TraspasosRecibidos));
                celdas.Add(Money(f.Retiros));
                if (hayTraspasosSale) celdas.Add(Money(f.TraspasosEnviados));
                celdas.Add(Money(f.Devuelto));
                if (hayCambio)
                {
                    // Change for a payment form is whatever is left over between all its movements
                    // and its total in the box. For example, fondo 100 plus ventas 500 with a
                    // total of 550 and no other movement gives 50. A zero leftover prints blank
                    // rather than $0.00.
                    decimal cambioForma = f.SaldoInicial + f.Cobrado + f.Cobranza + f.Anticipos
                                          + f.Monedero + f.Incrementos + f.TraspasosRecibidos
                                          - f.Retiros - f.TraspasosEnviados - f.Devuelto - f.Total;
                    celdas.Add(cambioForma == 0m ? "" : Money(cambioForma));
                }
                celdas.Add(Money(f.Total));
                t.Fila(celdas.ToArray());
            }
            // With no payment forms the table shows the placeholder, but the TOTAL footer below is
            // still built from the calculation totals.
            if (d.Calculo.Filas.Count == 0) t.Vacia(SinOperaciones);

            var pie = new List<string> {
                "TOTAL", Money(d.Calculo.SaldoInicialTotal), Money(d.Calculo.TotalCobrado),
                Money(d.Calculo.CobranzaTotal) };
            if (hayAnticipos) pie.Add(Money(d.Calculo.AnticiposTotal));
            if (hayMonedero) pie.Add(Money(d.Calculo.MonederoTotal));
            pie.Add(Money(d.Calculo.IncrementosTotal));
            if (hayTraspasosEntra) pie.Add(Money(d.Calculo.TraspasosRecibidosTotal));
            pie.Add(Money(d.Calculo.RetirosTotal));
            if (hayTraspasosSale) pie.Add(Money(d.Calculo.TraspasosEnviadosTotal));
            // The Devuelto footer adds cash and non-cash returns, because that column covers every
            // form.
            pie.Add(Money(d.Calculo.DevolucionesEfectivo + d.Calculo.DevolucionesNoEfectivo));
            if (hayCambio) pie.Add(Money(d.Cambio));
            pie.Add(Money(d.Calculo.TotalEnCaja));
            t.Pie(pie.ToArray());
            // Explains credit sales below the table, since they are included in the totals but
            // never entered the drawer.
            if (d.CreditoOtorgado != 0m)
                h.Nota("Del total anterior, " + Money(d.CreditoOtorgado) +
                       " se otorgaron a CRÉDITO: quedan por cobrar, no entraron al cajón.");
        }

        // ---------------------- RESUMEN Y ARQUEO ----------------------

        private static void ArqueoYResumen(Hoja h, CorteDatos d)
        {
            h.Espacio(14);

            // Both blocks start at the same y, one on the left (x 0) and one on the right (x 400),
            // each 370 wide, and each reports where it ends. Y then takes the lower of the two
            // ends so the next section clears both.
            float y = h.Y;
            float y1 = Bloque(h, 0, 370, y, "RESUMEN DEL CORTE", new[] {
                ("Total de ventas",        Money(d.Calculo.TotalCobrado),     false),
                ("Total de devoluciones",  Money(d.TotalDevuelto),            false),
                ("= Ventas - devoluciones",Money(d.Calculo.TotalCobrado - d.TotalDevuelto), true),
            });

            // A positive difference means more cash was counted than expected. The amount prints
            // as an absolute value, so only the caption carries the sign.
            string etiquetaArqueo = d.DiferenciaArqueo > 0m ? "SOBRANTE (sobró)"
                : d.DiferenciaArqueo < 0m ? "FALTANTE (faltó)" : "SIN DIFERENCIA";
            float y2 = Bloque(h, 400, 370, y, "ARQUEO DE EFECTIVO", new[] {
                ("Efectivo esperado",          Money(d.EfectivoEsperado), false),
                ("Efectivo contado",           Money(d.EfectivoContado),  false),
                (etiquetaArqueo, Money(Math.Abs(d.DiferenciaArqueo)), true),
            });

            // A third block is stacked under the arqueo block, 8 units below it, only when some
            // delivery person still holds cash; it updates y2.
            if (d.DesgloseRepartidor != null && d.DesgloseRepartidor.TotalEfectivoEnCalle > 0m)
            {
                var renglones = new List<(string, string, bool)>();
                foreach (var r in d.DesgloseRepartidor.ConEfectivoEnCalle)
                    renglones.Add((r.Nombre, Money(r.EfectivoEnCalle), false));
                renglones.Add(("= cobrado en la calle, sin entregar",
                    Money(d.DesgloseRepartidor.TotalEfectivoEnCalle), true));

                y2 = Bloque(h, 400, 370, y2 + 8, "EFECTIVO QUE NO ESTA EN EL CAJON",
                    renglones.ToArray());
            }

            h.Y = Math.Max(y1, y2);
        }

        /// <summary>
        /// Draws a titled two-column list at (x, y) without touching h.Y and returns the y below
        /// its last row. The value column takes 42% of the width (155.4 of 370). A row flagged
        /// fuerte gets a rule above it and bold 9-point text.
        /// </summary>
        private static float Bloque(Hoja h, float x, float ancho, float y,
                                    string titulo, (string, string, bool)[] renglones)
        {
            const float rh = 15;
            h.Txt(x, y, ancho, rh, titulo, 9, true, TextAlignment.MiddleLeft, Tinta);
            y += rh + 1;
            h.Raya(x, ancho, 1, Regla, false, y);
            y += 4;
            float col1 = ancho * 0.42f;
            foreach (var (etiqueta, valor, fuerte) in renglones)
            {
                if (fuerte)
                {
                    h.Raya(x, ancho, 1, Regla, false, y);
                    y += 3;
                }
                h.Txt(x, y, ancho - col1, rh, etiqueta, fuerte ? 9 : 8f, fuerte);
                h.Txt(x + ancho - col1, y, col1, rh, valor, fuerte ? 9 : 8f, fuerte,
                      TextAlignment.MiddleRight);
                y += rh + 1;
            }
            return y;
        }

        // ---------------------- RESUMEN DE OPERACIONES ----------------------

        private static void ResumenOperaciones(Hoja h, CorteDatos d)
        {
            h.Titulo("RESUMEN DE OPERACIONES");
            var cajas = new[] {
                ("Ventas",         d.NumVentas),
                ("Eliminaciones",  d.NumEliminaciones),
                ("Devoluciones",   d.NumDevoluciones),
                ("Facturas",       d.NumFacturas),
            };
            // Four equal boxes of 192.5 units each. Each shaded background is 8 units narrower to
            // leave a gap, and the caption and number are inset 8 units inside it.
            float w = 770f / cajas.Length, x = 0;
            foreach (var (etiqueta, numero) in cajas)
            {
                // An empty label acts as the shaded box. SendToBack moves it behind the caption
                // and number added after it, which it could otherwise cover.
                var caja = h.Txt(x, h.Y, w - 8, 38, "", 8);
                caja.BackColor = Alterno;
                h.Txt(x + 8, h.Y + 3, w - 24, 12, etiqueta, 6.5f, false,
                      TextAlignment.MiddleLeft, Secundario);
                h.Txt(x + 8, h.Y + 15, w - 24, 20, numero.ToString(
                      System.Globalization.CultureInfo.CurrentCulture), 13, true);
                caja.SendToBack();
                x += w;
            }
            // Moves down past the 38-unit boxes plus 4 units.
            h.Espacio(42);
        }

        // ---------------------- RETIROS POR COMPRAS ----------------------

        private static void RetirosPorCompras(Hoja h, CorteDatos d)
        {
            // The whole section, title included, is omitted when there are no rows.
            if (d.RetirosCompras == null || d.RetirosCompras.Rows.Count == 0) return;
            h.Titulo("RETIROS POR COMPRAS");
            var t = new Tabla(h).Col("Forma de pago", 350, false)
                                .Col("Pagado", 140, true)
                                .Col("Devuelto por cancelación", 140, true)
                                .Col("Neto", 140, true);
            t.Encabezado();
            decimal suma = 0;
            foreach (DataRow r in d.RetirosCompras.Rows)
            {
                // These reads use the DataRow indexer directly, so the columns must exist;
                // Dec(object) only handles null and DBNull.
                var ret = Dec(r["Retiros"]); var inc = Dec(r["Incrementos"]); var neto = Dec(r["Neto"]);
                suma += neto;
                // Neto is taken as stored, not recomputed from the other two columns, and the
                // total sums those stored values. An Incrementos value of zero prints blank.
                t.Fila(r["FormaPago"]?.ToString() ?? "", Money(ret), inc == 0 ? "" : Money(inc), Money(neto));
            }
            // Cierre spreads the caption across the first three columns and puts the sum under
            // Neto, the last column.
            t.Cierre("= Total pagado a proveedores (ya incluido en los retiros)", Money(suma), true);
        }

        // ---------------------- CANCELACIONES DE PAGOS ----------------------

        private static void CancelacionesDePagos(Hoja h, CorteDatos d)
        {
            // Same columns and flow as RetirosPorCompras, applied to a different table; only the
            // captions differ.
            if (d.CancelacionesPago == null || d.CancelacionesPago.Rows.Count == 0) return;
            h.Titulo("CANCELACIONES DE PAGOS");
            var t = new Tabla(h).Col("Forma de pago", 350, false)
                                .Col("Retirado", 140, true)
                                .Col("Reingresado", 140, true)
                                .Col("Neto", 140, true);
            t.Encabezado();
            decimal suma = 0;
            foreach (DataRow r in d.CancelacionesPago.Rows)
            {
                var ret = Dec(r["Retiros"]); var inc = Dec(r["Incrementos"]); var neto = Dec(r["Neto"]);
                suma += neto;
                t.Fila(r["FormaPago"]?.ToString() ?? "", Money(ret), inc == 0 ? "" : Money(inc), Money(neto));
            }
            t.Cierre("= Total de cobros cancelados (ya incluido en los retiros)", Money(suma), true);
        }

        // ---------------------- POR REPARTIDOR (DOMICILIO) ----------------------

        private static void PorRepartidor(Hoja h, CorteDatos d)
        {
            var res = d.DesgloseRepartidor;
            if (res == null || !res.HayQueImprimir) return; // NO estorbar el corte mostrador
            h.Titulo("CUENTA POR PERSONA");
            var t = new Tabla(h).Col("Repartidor / forma", 260, false)
                                .Col("Cobrado", 130, true)
                                .Col("+ Fondo", 110, true)
                                .Col("- Entregó", 110, true)
                                .Col("Cobranza", 110, true)
                                .Col("Fiado", 110, true)
                                .Col("= Debe entregar", 140, true)
                                .Col("Sin cobrar", 120, true);
            t.Encabezado();

            // Each person gets a header row that carries only the amount to hand in and the amount
            // not collected. Below it comes one indented row per payment form with the remaining
            // amounts, where zeros print blank. Rows with EsSinRepartidor leave the hand-in cell
            // empty.
            foreach (var r in res.Renglones)
            {
                t.Fila(r.Nombre, "", "", "", "", "",
                       r.EsSinRepartidor ? "" : Money(r.DebeEntregar),
                       r.ImporteSinCobrar == 0 ? "" : Money(r.ImporteSinCobrar));
                foreach (var f in r.Formas)
                    t.Fila("    " + f.FormaPago,
                           f.Cobrado == 0 ? "" : Money(f.Cobrado),
                           f.Retiros == 0 ? "" : Money(f.Retiros),
                           f.Incrementos == 0 ? "" : Money(f.Incrementos),
                           f.Cobranza == 0 ? "" : Money(f.Cobranza),
                           f.Credito == 0 ? "" : Money(f.Credito),
                           "", "");
            }
            // The closing amount is TotalDebeEntregar from the breakdown, not a sum of the printed
            // rows.
            t.Cierre("= A RECOGER entre todos. Lo cobrado y los movimientos YA están contados en el desglose por forma de arriba: esto solo dice de quién es cada peso. «Fiado» es lo que se entregó a crédito —lo debe el CLIENTE— y «Sin cobrar» lo levantado y no pagado: los dos se enseñan y NINGUNO suma.", Money(res.TotalDebeEntregar), true);

            // Prints at most six warnings.
            foreach (string a in res.Avisos.Take(6)) h.Nota("AVISO: " + a);
        }

        // ---------------------- COMISIÓN DE LA TERMINAL BANCARIA ----------------------

        private static void ComisionBancaria(Hoja h, CorteDatos d)
        {
            var res = d.ComisionBancaria;
            // Skipped when there is no breakdown or the breakdown says nothing needs printing.
            if (res == null || !res.HayQueImprimir) return;

            h.Titulo("COMISIÓN DE LA TERMINAL BANCARIA (ESTIMADA)");
            var t = new Tabla(h).Col("Forma de pago", 300, false)
                                .Col("Cobrado", 150, true)
                                .Col("% del banco", 110, true)
                                .Col("Comisión estimada", 150, true)
                                .Col("Neto a depositar", 160, true);
            t.Encabezado();
            // A zero effective rate prints blank instead of 0.00 %.
            foreach (var c in res.PorForma)
                t.Fila(c.NombreForma, Money(c.Cobrado),
                       c.TasaEfectivaPct == 0 ? "" : c.TasaEfectivaPct.ToString("n2") + " %",
                       Money(c.Comision), Money(c.NetoEstimado));
            // The rate column gets no total, since percentages do not add.
            t.Pie("TOTAL", Money(res.TotalCobrado), "", Money(res.TotalComision),
                  Money(res.TotalNetoEstimado));

            h.Nota("ESTIMADO: el banco lo retiene al DEPOSITAR, no el día del corte. No salió del cajón y NO resta del arqueo, del efectivo esperado ni del total en caja.");
            foreach (string a in res.Avisos.Take(6)) h.Nota("· " + a);
        }

        /// <summary>
        /// Null and DBNull read as zero. Any other value goes through Convert.ToDecimal, so a
        /// non-numeric value throws instead of defaulting to zero.
        /// </summary>
        private static decimal Dec(object v) =>
            v != null && v != DBNull.Value ? Convert.ToDecimal(v) : 0m;

        // ---------------------- TOTALES DE OPERACIONES ----------------------

        private static void TotalesOperaciones(Hoja h, CorteDatos d)
        {
            // Printed only when purchase outflows were supplied.
            if (!d.EgresosCompras.HasValue) return;
            h.Titulo("TOTALES DE OPERACIONES");

            decimal ventas = d.Calculo.TotalCobrado;
            // Outflows are taken as absolute values and shown negated, so they subtract whatever
            // sign the source uses; additions are used as given. For example, ventas 1000,
            // devoluciones 100, compras 200, retiros 300 and incrementos 50 give a net of 450.
            decimal dev = Math.Abs(d.TotalDevuelto);
            decimal compras = Math.Abs(d.EgresosCompras.Value);
            decimal retiros = Math.Abs(d.Calculo.RetirosTotal);
            decimal incrementos = d.Calculo.IncrementosTotal;
            decimal enviados = Math.Abs(d.Calculo.TraspasosEnviadosTotal);
            decimal recibidos = d.Calculo.TraspasosRecibidosTotal;

            var t = new Tabla(h).Col("Concepto", 620, false).Col("Importe", 150, true);
            t.Encabezado();
            t.Fila("Ventas", Money(ventas));
            t.Fila("Devoluciones", Money(-dev));
            t.Fila("Compras", Money(-compras));
            t.Fila("Retiros", Money(-retiros));
            // Transfer rows appear only when nonzero, but the net always includes both transfer
            // amounts.
            if (enviados != 0) t.Fila("Traspasos enviados", Money(-enviados));
            t.Fila("Incrementos", Money(incrementos));
            if (recibidos != 0) t.Fila("Traspasos recibidos", Money(recibidos));
            t.Cierre("= Neto", Money(ventas - dev - compras - retiros - enviados + incrementos + recibidos), true);
        }

        // ---------------------- DESGLOSE DE OPERACIONES ----------------------

        private static void DesgloseOperaciones(Hoja h, CorteDatos d)
        {
            if (d.Operaciones == null) return;
            h.Titulo("DESGLOSE DE OPERACIONES");
            // When documents carry a payment form, a fourth column is added and Folio narrows from
            // 480 to 330, so the widths still total 770.
            bool conFormaPago = d.FormaPagoPorDocumento;
            var t = conFormaPago
                ? new Tabla(h).Col("Hora", 90, false).Col("Folio", 330, false).Col("Total", 200, true).Col("Forma de pago", 150, false)
                : new Tabla(h).Col("Hora", 90, false).Col("Folio", 480, false).Col("Total", 200, true);
            t.Encabezado();
            // An empty list gets the placeholder and no subtotals.
            if (d.Operaciones.Count == 0) { t.Vacia(SinOperaciones); return; }
            foreach (var o in d.Operaciones)
                if (conFormaPago) t.Fila(o.Hora, o.Folio, Money(o.Total), o.FormaPago);
                else t.Fila(o.Hora, o.Folio, Money(o.Total));

            // Returns are identified by EsDevolucion and summed as stored. The grand total adds
            // both sums, so returns lower it only when their Total values are negative.
            var notas = d.Operaciones.Where(o => !o.EsDevolucion).ToList();
            var devs = d.Operaciones.Where(o => o.EsDevolucion).ToList();
            decimal notasTotal = notas.Sum(o => o.Total), devTotal = devs.Sum(o => o.Total);
            // Column index 2 places the amounts under Total in both layouts, rather than under the
            // last column, which is the payment form when that column is present.
            t.Cierre($"Ventas ({notas.Count})", Money(notasTotal), false, 2);
            if (devs.Count > 0)
                t.Cierre($"Devoluciones ({devs.Count})", Money(devTotal), false, 2);
            t.Cierre($"= Total documentos ({d.Operaciones.Count})", Money(notasTotal + devTotal), true, 2);
            if (conFormaPago)
                h.Nota(d.FormaPagoIlegible
                    ? "No se pudo consultar la forma de pago de todos los documentos: donde falta, no significa que no se pagaran. Reimprima el corte para intentarlo de nuevo."
                    : "Forma de pago: la clave de cada forma; con «+», combinadas en el orden en que se cobraron.");
        }

        // ---------------------- ARTÍCULOS VENDIDOS Y SECCIONES SOLICITADAS ----------------------

        private static void ArticulosVendidos(Hoja h, CorteDatos d)
        {
            if (d.Articulos == null) return;
            h.Titulo("ARTÍCULOS VENDIDOS");
            var t = new Tabla(h).Col("Artículo", 470, false).Col("Cantidad", 130, true).Col("Total", 170, true);
            t.Encabezado();

            // The cut's returns feed the footer lines printed after the item list.
            var dev = d.DevolucionesVendidos;

            // With no items, the placeholder appears only when there are also no returns and no
            // warning. Otherwise the returns footer still prints against a zero subtotal, so the
            // net comes out negative.
            if (d.Articulos.Rows.Count == 0)
            {
                if (dev.Renglones == 0 && string.IsNullOrEmpty(dev.Aviso)) { t.Vacia(SinOperaciones); return; }
                PieDevoluciones(h, t, dev, 0m, 0m);
                return;
            }

            foreach (DataRow r in d.Articulos.Rows)
                t.Fila(
                    Str(r, "Articulo"),
                    Dec(r, "Cantidad").ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                    Money(Dec(r, "Total")));

            // Overall figures are read from the first row. Renglones is the total item count,
            // which may exceed the rows received. CantGeneral and TotalGeneral are taken from that
            // row instead of summing the listed rows.
            var totales = d.Articulos.Rows[0];
            int renglones = Convert.ToInt32(totales["Renglones"],
                System.Globalization.CultureInfo.InvariantCulture);
            // For example, 50 rows received out of 120 items prints "Listado recortado: 50 de 120
            // artículos."
            if (renglones > d.Articulos.Rows.Count)
                h.Nota($"Listado recortado: {d.Articulos.Rows.Count} de {renglones} artículos.");
            t.Pie($"Subtotal vendido ({renglones} artículos)",
                  Dec(totales, "CantGeneral").ToString("N2",
                      System.Globalization.CultureInfo.CurrentCulture),
                  Money(Dec(totales, "TotalGeneral")));
            PieDevoluciones(h, t, dev, Dec(totales, "CantGeneral"), Dec(totales, "TotalGeneral"));
        }

        /// <summary>
        /// Finishes an item table. When the returns carry a warning, it prints the warning and a
        /// total that does not subtract them. Otherwise it prints a negative returns row and a net
        /// total: a subtotal of 1000 with returns of 150 gives 850, and quantities subtract the
        /// same way.
        /// </summary>
        private static void PieDevoluciones(Hoja h, Tabla t, DevolucionesCorte dev,
                                            decimal cantidad, decimal subtotal)
        {
            if (!string.IsNullOrEmpty(dev.Aviso))
            {
                h.Nota(dev.Aviso);
                t.Pie("= Total (sin restar devoluciones)",
                      cantidad.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                      Money(subtotal));
                return;
            }
            t.Fila("(-) Devoluciones", (-dev.Cantidad).ToString("N2",
                    System.Globalization.CultureInfo.CurrentCulture), Money(-dev.Total));
            t.Pie("= Total neto", (cantidad - dev.Cantidad).ToString("N2",
                    System.Globalization.CultureInfo.CurrentCulture), Money(subtotal - dev.Total));
        }

        /// <summary>
        /// Prints one grouped sales section. The first column is headed by the group's name with
        /// its first letter upper-cased using invariant rules.
        /// </summary>
        private static void Agrupado(Hoja h, SeccionAgrupadaCorte sec)
        {
            h.Titulo(sec.Titulo);
            string col = char.ToUpper(IxriZo.Articulos.AgrupacionNombreRepo.NombreDe(sec.Agrupador)[0],
                System.Globalization.CultureInfo.InvariantCulture)
                + IxriZo.Articulos.AgrupacionNombreRepo.NombreDe(sec.Agrupador).Substring(1);
            var t = new Tabla(h).Col(col, 470, false).Col("Cantidad", 130, true).Col("Total", 170, true);
            t.Encabezado();

            // A section-level warning replaces the whole body, so no rows, totals or returns are
            // printed.
            if (!string.IsNullOrEmpty(sec.Aviso)) { t.Vacia(sec.Aviso); return; }

            DevolucionesCorte dev = sec.Devoluciones;
            if (sec.Filas.Rows.Count == 0 && dev.Renglones == 0 && string.IsNullOrEmpty(dev.Aviso)) { t.Vacia(SinOperaciones); return; }
            foreach (DataRow r in sec.Filas.Rows)
                t.Fila(Str(r, "Grupo"),
                       Dec(r, "Cantidad").ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                       Money(Dec(r, "Total")));

            // The row count and subtotals come from CierreCajaReport.PieAgrupado. They are printed
            // in the footer and also passed on as the base for the returns net.
            var (renglones, subCant, subTot) = CierreCajaReport.PieAgrupado(sec);
            if (renglones > sec.Filas.Rows.Count)
                h.Nota($"Listado recortado: {sec.Filas.Rows.Count} de {renglones} {sec.Plural}.");
            t.Pie($"Subtotal vendido ({renglones} {sec.Plural})",
                  subCant.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                  Money(subTot));
            PieDevoluciones(h, t, dev, subCant, subTot);
        }

        // ---------------------- MOVIMIENTOS AGRUPADOS ----------------------

        private static void Movimientos(Hoja h, string titulo, DataTable movs, string etiquetaTotal)
        {
            // A null table skips the section entirely, while an empty table prints the
            // placeholder.
            if (movs == null) return;
            h.Titulo(titulo);
            var t = new Tabla(h).Col("Hora", 70, false).Col("Forma de pago", 150, false)
                                .Col("Folio", 110, false).Col("Motivo", 320, false)
                                .Col("Monto", 120, true);
            t.Encabezado();
            if (movs.Rows.Count == 0) { t.Vacia(SinOperaciones); return; }
            foreach (DataRow r in movs.Rows)
                t.Fila(Str(r, "Hora"), Str(r, "FormaPago"), Str(r, "Folio"),
                       Str(r, "Motivo"), Money(Dec(r, "Monto")));
            // The total is recomputed from the Monto column, with missing or unparseable values
            // counted as zero.
            decimal suma = movs.AsEnumerable().Sum(r => Dec(r, "Monto"));
            t.Cierre($"= {etiquetaTotal} ({movs.Rows.Count})", Money(suma), true);
        }

        // ---------------------- TIEMPO AIRE (RECARGAS) ----------------------

        private static void TiempoAire(Hoja h, CorteDatos d)
        {
            if (d.TiempoAire == null) return;
            h.Titulo("TIEMPO AIRE (RECARGAS)");

            // TiempoAire is nullable, so Value is read only after the null check above.
            var r = d.TiempoAire.Value;
            var t = new Tabla(h).Col("Concepto", 620, false).Col("Importe", 150, true);
            t.Encabezado();
            // With no approved top-ups there is nothing to present beyond the placeholder.
            if (r.Aprobadas == 0) { t.Vacia(SinOperaciones); return; }

            // CorteRecargas.Presentar turns the summary into printable lines and notes.
            var pres = CorteRecargas.Presentar(r);
            // When only the uncollected part is wanted, the collected lines and their note are
            // both suppressed.
            if (!d.TiempoAireSoloSinCobrar)
                foreach (var l in pres.Cobradas)
                    t.Fila(l.Concepto, Money(l.Importe));
            if (pres.SinCobrar is { } s) t.Fila(s.Concepto, Money(s.Importe));

            if (!d.TiempoAireSoloSinCobrar) h.Nota(pres.NotaCobradas);
            // An empty note is skipped so no blank line is printed.
            if (pres.NotaSinCobrar.Length > 0) h.Nota(pres.NotaSinCobrar);
        }

        // ---------------------- DESCUENTOS ----------------------

        private static void Descuentos(Hoja h, CorteDatos d)
        {
            if (d.Descuentos == null) return;
            // Unpacks the ticket count, the amount discounted and the amount given away.
            var (tickets, desc, regalo) = d.Descuentos.Value;

            h.Titulo("DESCUENTOS DEL CORTE");
            var t = new Tabla(h).Col("Concepto", 620, false).Col("Importe", 150, true);
            t.Encabezado();

            if (tickets == 0) { t.Vacia(SinOperaciones); return; }

            // The count row leaves its amount cell empty.
            t.Fila($"Tickets con descuento ({tickets})", string.Empty);
            t.Fila("Total rebajado", Money(desc));
            if (regalo > 0m) t.Fila("Total REGALADO", Money(regalo));

            h.Nota("Importes con impuestos. Informativo: ya descontado del total de ventas.");
        }

        // ---------------------- RESTAURANTE ----------------------

        private static void Restaurante(Hoja h, CorteDatos d)
        {
            var rr = d.Restaurante;
            if (rr == null) return;

            h.Titulo("RESTAURANTE - POR MESERO");
            var t = new Tabla(h).Col("Mesero", 290, false).Col("Cuentas", 90, true)
                                .Col("Mesas", 80, true).Col("Comensales", 100, true)
                                .Col("Cobrado", 110, true)
                                .Col("Propina", 100, true);
            t.Encabezado();
            if (rr.Meseros.Count == 0)
            {
                t.Vacia(SinOperaciones);
            }
            else
            {
                foreach (var m in rr.Meseros)
                    t.Fila(m.Nombre, m.Cuentas.ToString(), m.Mesas.ToString(),
                           m.Comensales.ToString(), Money(m.Cobrado), Money(m.Propina));
                // The total row leaves the Mesas column blank. If tips could not be read, the tip
                // amount is replaced by a notice.
                t.Fila("Total", rr.TotalCuentas.ToString(), "", rr.TotalComensales.ToString(),
                       Money(rr.TotalCobrado),
                       rr.PropinaLegible ? Money(rr.TotalPropinas) : "NO SE PUDO LEER");
            }
            h.Nota("Informativo: lo cobrado ya va dentro de las ventas del corte; la propina no es venta y se entrega al personal.");

            // When tips by payment form are available they get their own table, whose total is
            // summed from the listed forms. Otherwise, if tips exist and were readable but the
            // per-form breakdown was not, a note says so.
            if (rr.PropinasPorForma.Count > 0)
            {
                h.Titulo("RESTAURANTE - PROPINA POR FORMA DE PAGO");
                var p = new Tabla(h).Col("Forma de pago", 580, false).Col("Propina", 190, true);
                p.Encabezado();
                foreach (var x in rr.PropinasPorForma) p.Fila(x.Nombre, Money(x.Propina));
                p.Fila("Total", Money(rr.PropinasPorForma.Sum(f => f.Propina)));
                // The estimated amount is appended to the note only when it is nonzero.
                h.Nota("La propina en efectivo está en el cajón; la de las demás formas llega con su cobro (la de tarjeta, con el depósito del banco)."
                    + (rr.PropinaEstimada != 0m
                        ? " " + Money(rr.PropinaEstimada) + " son de cobros mixtos anteriores a la captura por forma y se reparten en proporción a lo pagado."
                        : ""));
            }
            else if (rr.PropinaLegible && rr.TotalPropinas != 0m && !rr.PropinaPorFormaLegible)
            {
                h.Nota("La propina por forma de pago NO SE PUDO LEER.");
            }

            // Platform table whose totals are summed locally from its rows.
            if (rr.Plataformas.Count > 0)
            {
                h.Titulo("RESTAURANTE - POR PLATAFORMA");
                var p = new Tabla(h).Col("Plataforma", 490, false)
                                    .Col("Cuentas", 90, true).Col("Cobrado", 190, true);
                p.Encabezado();
                foreach (var x in rr.Plataformas) p.Fila(x.Nombre, x.Cuentas.ToString(), Money(x.Cobrado));
                p.Fila("Total", rr.Plataformas.Sum(x => x.Cuentas).ToString(),
                             Money(rr.Plataformas.Sum(x => x.Cobrado)));
                h.Nota("Informativo: ya va dentro de lo cobrado por mesero; la plataforma lo paga con su liquidación.");
            }

            // Every restaurant warning prints, with no cap.
            foreach (string a in rr.Avisos) h.Nota("! " + a);
        }

        // ---------------------- COTIZACIONES ----------------------

        private static void Cotizaciones(Hoja h, CorteDatos d)
        {
            if (d.Cotizaciones == null) return;

            h.Titulo("COTIZACIONES SIN VENDER");
            var t = new Tabla(h).Col("Folio", 600, false).Col("Total", 170, true);
            t.Encabezado();

            if (d.Cotizaciones.Rows.Count == 0) { t.Vacia(SinOperaciones); return; }

            foreach (DataRow r in d.Cotizaciones.Rows)
                t.Fila(Str(r, "Folio"), Money(Dec(r, "Total")));

            // The total sums the Total column over all rows, with unparseable values counted as
            // zero.
            t.Cierre($"= Total ({d.Cotizaciones.Rows.Count})",
                Money(d.Cotizaciones.AsEnumerable().Sum(r => Dec(r, "Total"))), true);
            h.Nota("Informativo: no son ventas.");
        }

        // ---------------------- DESGLOSE DE EFECTIVO (DENOMINADO) ----------------------

        private static void Denominado(Hoja h, CorteDatos d)
        {
            // Always printed with no null check, so this section expects Denominaciones to be
            // non-null. The quantity is shown as its stored text.
            h.Titulo("DESGLOSE DEL EFECTIVO CONTADO");
            var t = new Tabla(h).Col("Denominación", 400, false).Col("Cantidad", 170, true).Col("Importe", 200, true);
            t.Encabezado();
            if (d.Denominaciones.Rows.Count == 0) { t.Vacia(SinOperaciones); return; }
            foreach (DataRow r in d.Denominaciones.Rows)
                t.Fila(Str(r, "denominacion"), Str(r, "cantidad"), Money(Dec(r, "importe")));
        }

        // ---------------------- DESGLOSE DE IVA ----------------------

        private static void DesgloseIva(Hoja h, CorteDatos d)
        {
            if (!d.DesglosaIva) return;
            h.Titulo("DESGLOSE DE IVA");
            var t = new Tabla(h).Col("Tasa", 200, false).Col("Ventas", 190, true)
                                .Col("Devueltas", 190, true).Col("IVA cobrado", 190, true)
                                .Col("IVA reportado", 190, true);
            t.Encabezado();
            // In a row, a returned base of zero prints blank, but the footer always shows the sum
            // of that column.
            foreach (var r in d.Iva.Renglones)
                t.Fila(r.Rotulo, Money(r.BaseVendida),
                       r.BaseDevuelta == 0 ? "" : Money(r.BaseDevuelta),
                       Money(r.IvaVendido), Money(r.IvaNeto));

            t.Pie("TOTAL", Money(d.Iva.Renglones.Sum(x => x.BaseVendida)),
                  Money(d.Iva.Renglones.Sum(x => x.BaseDevuelta)),
                  Money(d.Iva.Renglones.Sum(x => x.IvaVendido)),
                  Money(d.Iva.Renglones.Sum(x => x.IvaNeto)));

            // Prints at most three warnings.
            foreach (string a in d.Iva.Avisos.Take(3)) h.Nota("AVISO: " + a);
        }

        // ---------------------- FIRMAS ----------------------

        private static void Firmas(Hoja h)
        {
            // Both signature lines are drawn at the same Y with avanzar false, so the captions
            // start 4 units below them. The final line is the product signature text.
            h.Espacio(60);
            h.Raya(0, 330, 1, Secundario, false);
            h.Raya(440, 330, 1, Secundario, false);
            h.Espacio(4);
            h.Txt(0, h.Y, 330, 14, "FIRMA DE CAJERO(A)", 8, false, TextAlignment.MiddleCenter, Secundario);
            h.Txt(440, h.Y, 330, 14, "FIRMA DE SUPERVISOR(A)", 8, false, TextAlignment.MiddleCenter, Secundario);
            h.Espacio(20);
            h.Txt(0, h.Y, 770, 12,
                  IxriZo.Core.Impresion.FirmaProducto.Texto(IxriZo.Impresion.VersionImpresa.Actual),
                  7f, false, TextAlignment.MiddleCenter, Secundario);
            h.Espacio(16);
        }

        // ---------------------- SOPORTE ----------------------

        private static string Money(decimal value) => "$" + value.ToString("N2");

        /// <summary>
        /// A missing column or a DBNull value gives an empty string, so tables tolerate sources
        /// without optional columns.
        /// </summary>
        private static string Str(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return string.Empty;
            return r[col].ToString() ?? string.Empty;
        }

        /// <summary>
        /// A missing column or a DBNull value gives 0. Otherwise the value's text is parsed with
        /// the current culture, and unparseable text also gives 0, unlike the object overload.
        /// </summary>
        private static decimal Dec(DataRow r, string col)
        {
            if (!r.Table.Columns.Contains(col) || r[col] == DBNull.Value) return 0m;
            return decimal.TryParse(r[col]?.ToString(), out decimal valor) ? valor : 0m;
        }

        /// <summary>
        /// Drawing surface that adds labels to the band and keeps the running vertical cursor Y.
        /// Only horizontal positions and font sizes are scaled by the paper factor; y values and
        /// heights pass through unscaled.
        /// </summary>
        private sealed class Hoja
        {
            private readonly Band _banda;
            private readonly double _k;
            public float Y;

            public Hoja(Band banda, FormatoImpresion papel)
            {
                _banda = banda;
                // Scale factor from the 770-unit layout to the paper's usable width; for example,
                // Util 385 gives 0.5.
                _k = papel.Util / 770.0;
            }

            /// <summary>
            /// Rounded to whole units so that adjacent cells line up.
            /// </summary>
            public float X(float enCarta) => (float)Math.Round(enCarta * _k);

            /// <summary>
            /// Fonts scale with the paper but never go below 6 points: 8 pt at a factor of 0.5
            /// would be 4 pt, so it prints at 6.
            /// </summary>
            private float Pt(float enCarta) => (float)Math.Max(6, enCarta * _k);

            public XRLabel Txt(float x, float y, float ancho, float alto, string texto, float pt,
                bool negrita = false, TextAlignment al = TextAlignment.MiddleLeft, Color? color = null)
            {
                // The width is the scaled right edge minus the scaled left edge. This way, cells
                // placed end to end share their edges exactly despite rounding.
                float izquierda = X(x);
                var c = new XRLabel
                {
                    Text = texto ?? string.Empty,
                    BoundsF = new RectangleF(izquierda, y, X(x + ancho) - izquierda, alto),
                    Font = (DevExpress.Drawing.DXFont)new Font("Tahoma", Pt(pt), negrita ? FontStyle.Bold : FontStyle.Regular),
                    TextAlignment = al,
                    Borders = BorderSide.None,
                    WordWrap = false,
                    CanGrow = false,
                    CanShrink = false,
                };
                if (color != null) c.ForeColor = color.Value;
                _banda.Controls.Add(c);
                return c;
            }

            /// <summary>
            /// Adds 14 units of space, draws a 15-unit bold title, and moves 17 units past the
            /// title's top.
            /// </summary>
            public void Titulo(string texto)
            {
                Espacio(14);
                Txt(0, Y, 770, 15, texto, 9, true, TextAlignment.MiddleLeft, Tinta);
                Y += 17;
            }

            /// <summary>
            /// A rule is an empty label whose background color forms the line and whose height is
            /// the thickness. With avanzar it moves Y by the thickness plus 3. yFijo draws at a
            /// given y, which lets Bloque draw rules without disturbing Y.
            /// </summary>
            public void Raya(float x = 0, float ancho = 770, float grosor = 1, Color? color = null,
                bool avanzar = true, float? yFijo = null)
            {
                var linea = Txt(x, yFijo ?? Y, ancho, grosor, "", 6);
                linea.BackColor = color ?? Regla;
                if (avanzar) Y += grosor + 3;
            }

            /// <summary>
            /// Single-line muted note, 13 units tall, that moves Y down by 14. Long notes do not
            /// wrap.
            /// </summary>
            public void Nota(string texto)
            {
                Txt(0, Y, 770, 13, texto, 7, false, TextAlignment.MiddleLeft, Secundario);
                Y += 14;
            }

            public void Espacio(float v) => Y += v;
        }

        /// <summary>
        /// Column layout for one table. Widths are declared in design units and scaled to 770 by
        /// Encabezado, and each Fila, Pie and Cierre draws at h.Y and moves it down. Encabezado has
        /// to come before the rows, because the rows use whatever widths exist at that moment.
        /// </summary>
        private sealed class Tabla
        {
            private const float AltoEncabezado = 18;
            private const float AltoFila = 15;
            private const float Fuente = 7.5f;

            private readonly Hoja _h;
            /// <summary>
            /// Toggles after each row so that every second row is shaded. Encabezado resets it, so
            /// the first data row is unshaded.
            /// </summary>
            private bool _alterna;
            private readonly List<(string Titulo, float Ancho, TextAlignment Al)> _cols = new();

            public Tabla(Hoja h)
            {
                _h = h;
            }

            /// <summary>
            /// Returns the same table so columns can be chained. Right alignment is used for
            /// amounts.
            /// </summary>
            public Tabla Col(string titulo, float ancho, bool derecha = false)
            {
                _cols.Add((titulo, ancho, derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft));
                return this;
            }

            public void Encabezado()
            {
                Normalizar();
                float x = 0;
                foreach (var (titulo, ancho, al) in _cols)
                {
                    var c = _h.Txt(x, _h.Y, ancho, AltoEncabezado, titulo, Fuente, true, al, Color.White);
                    c.BackColor = Tinta;
                    c.Padding = new PaddingInfo(3, 3, 0, 0, 96);
                    Partir(c);
                    x += ancho;
                }
                _h.Y += AltoEncabezado;
                _alterna = false;
            }

            /// <summary>
            /// Missing trailing cells print empty and extra cells are ignored. Left-aligned text
            /// may wrap and grow, while right-aligned amounts shrink to fit. The row still moves Y
            /// by a fixed 15 units.
            /// </summary>
            public void Fila(params string[] celdas)
            {
                float x = 0;
                for (int i = 0; i < _cols.Count; i++)
                {
                    string v = i < celdas.Length ? celdas[i] : string.Empty;
                    var c = _h.Txt(x, _h.Y, _cols[i].Ancho, AltoFila, v, Fuente, false, _cols[i].Al);
                    Rayar(c);
                    if (_cols[i].Al == TextAlignment.MiddleLeft) Partir(c);
                    else NoRecortar(c);
                    if (_alterna) c.BackColor = Alterno;
                    x += _cols[i].Ancho;
                }
                _h.Y += AltoFila;
                _alterna = !_alterna;
            }

            /// <summary>
            /// Bold 17-unit footer row with a top border in Tinta. It has no shading, and it does
            /// not normalize the widths itself.
            /// </summary>
            public void Pie(params string[] celdas)
            {
                float x = 0;
                for (int i = 0; i < _cols.Count; i++)
                {
                    string v = i < celdas.Length ? celdas[i] : string.Empty;
                    var c = _h.Txt(x, _h.Y, _cols[i].Ancho, 17, v, Fuente, true, _cols[i].Al);
                    NoRecortar(c);
                    c.Padding = new PaddingInfo(3, 3, 0, 0, 96);
                    c.Borders = BorderSide.Top;
                    c.BorderColor = Tinta;
                    c.BorderWidth = 1;
                    x += _cols[i].Ancho;
                }
                _h.Y += 17;
            }

            /// <summary>
            /// Closing line with a right-aligned caption across every column left of the value
            /// column, and the value in that column. A negative or out-of-range columnaValor
            /// selects the last column.
            /// </summary>
            public void Cierre(string etiqueta, string valor, bool fuerte = false, int columnaValor = -1)
            {
                Normalizar();
                int vc = columnaValor < 0 || columnaValor >= _cols.Count ? _cols.Count - 1 : columnaValor;
                // For example, with widths 90, 480 and 200 and columnaValor 2, the caption spans
                // 570 and the value starts at x 570 with width 200.
                float xValor = _cols.Take(vc).Sum(c => c.Ancho);
                float anchoValor = _cols[vc].Ancho;
                float alto = fuerte ? 17 : AltoFila;
                var cEtiqueta = _h.Txt(0, _h.Y, xValor, alto, etiqueta, Fuente, fuerte, TextAlignment.MiddleRight);
                var cValor = _h.Txt(xValor, _h.Y, anchoValor, alto, valor, Fuente, fuerte, TextAlignment.MiddleRight);
                NoRecortar(cValor);
                cEtiqueta.Padding = new PaddingInfo(3, 8, 0, 0, 96);
                cValor.Padding = new PaddingInfo(3, 3, 0, 0, 96);
                if (fuerte)
                    foreach (var c in new[] { cEtiqueta, cValor })
                    {
                        c.Borders = BorderSide.Top;
                        c.BorderColor = Tinta;
                        c.BorderWidth = 1;
                    }
                _h.Y += alto;
            }

            /// <summary>
            /// Muted placeholder spanning the full width of the table.
            /// </summary>
            public void Vacia(string texto)
            {
                Rayar(_h.Txt(0, _h.Y, _cols.Sum(x => x.Ancho), AltoFila, texto, Fuente, false,
                      TextAlignment.MiddleLeft, Secundario));
                _h.Y += AltoFila;
            }

            private static void Rayar(XRLabel c)
            {
                c.Padding = new PaddingInfo(3, 3, 0, 0, 96);
                c.Borders = BorderSide.Bottom;
                c.BorderColor = Regla;
                c.BorderWidth = 0.5f;
            }

            /// <summary>
            /// Scales all widths proportionally so they sum to 770. It does nothing when the sum is
            /// already 770 or is not positive, so calling it a second time leaves the widths
            /// unchanged.
            /// </summary>
            private void Normalizar()
            {
                float total = _cols.Sum(c => c.Ancho);
                if (total <= 0 || Math.Abs(total - 770f) < 0.01f) return;
                for (int i = 0; i < _cols.Count; i++)
                    _cols[i] = (_cols[i].Titulo, _cols[i].Ancho * 770f / total, _cols[i].Al);
            }
        }
    }
}
