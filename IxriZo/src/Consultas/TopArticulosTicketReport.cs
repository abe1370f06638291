/*
 * Builds a narrow ticket-style report of top-selling articles from a DataTable, with rows ordered
 * by store and then by descending amount, a rank that restarts for each store, and grand totals of
 * units and amount. Every line is an absolutely positioned XRLabel placed in the report header
 * band. Each Add* helper draws at the current y and returns the next y, and the constructor passes
 * that value from one call to the next. Paper width, margins, column widths and separator length
 * all come from PapelTicket.Actual().
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Impresion;

namespace IxriZo.Consultas
{
    public sealed class TopArticulosTicketReport : XtraReport
    {
        private readonly PapelTicket _papel;

        public TopArticulosTicketReport(DataTable datos, string periodo, string tiendaFiltro)
        {
            DisplayName = "TopArticulosVendidos";
            // This must be set before the first Add* call, because every helper reads its widths
            // from _papel.
            _papel = PapelTicket.Actual();

            PaperKind = DXPaperKind.Custom;
            PageWidth = _papel.PageWidth;
            Margins = new DXMargins(_papel.MargenIzquierdo, _papel.MargenDerecho, 8, 8);

            var topMargin = new TopMarginBand { HeightF = 8 };
            // The detail and footer bands have zero height because all rows are drawn into the
            // header band; the report itself has no data source.
            var detail    = new DetailBand { HeightF = 0 };
            var footer    = new ReportFooterBand { HeightF = 0 };

            // This starting height does not last: it is replaced at the end of the constructor
            // with the final y plus 10.
            var header    = new ReportHeaderBand { HeightF = 2000 };

            Bands.AddRange(new Band[] { topMargin, header, detail, footer,
                                        new BottomMarginBand { HeightF = 8 } });

            // When a Tienda column is present, it adds a first sort key and a bold heading for
            // each store.
            bool conColumnaTienda = datos.Columns.Contains("Tienda");
            // La cantidad auxiliar no viene en todos los reportes, así que se verifica.
            bool conAux    = datos.Columns.Contains("CantidadAuxiliar")
                             && datos.Columns.Contains("UnidadAuxiliar");
            // Clave/Unidad también son opcionales.
            bool conClave  = datos.Columns.Contains("Clave");
            bool conUnidad = datos.Columns.Contains("Unidad");

            float y = 0f;

            // Encabezado
            y = AddCenter(header, "TOP ARTÍCULOS VENDIDOS", y, bold: true, fontSize: 10f);

            if (!string.IsNullOrWhiteSpace(periodo))
                y = AddText(header, periodo, y);
            if (!string.IsNullOrWhiteSpace(tiendaFiltro))
                y = AddText(header, $"Tienda: {tiendaFiltro}", y);

            y = AddSeparator(header, y);

            // Cuerpo: ordenado por tienda e importe descendente; el ranking
            // reinicia en cada tienda.
            var dv = new DataView(datos);
            // The sort string is "Tienda ASC, Importe DESC" with stores and just "Importe DESC"
            // without them, so the table needs an Importe column.
            dv.Sort = (conColumnaTienda ? "Tienda ASC, " : "") + "Importe DESC";

            // Because tiendaPrev starts as null, the first row never matches it, so a heading is
            // printed even when the first store is blank (shown as "Sin tienda").
            string tiendaPrev = null;
            int    rank = 0;
            decimal totalUnidades = 0, totalImporte = 0;

            foreach (DataRowView drv in dv)
            {
                var r = drv.Row;

                if (conColumnaTienda)
                {
                    string tienda = r["Tienda"]?.ToString() ?? "";
                    // The comparison is ordinal, so store names that differ only in case get
                    // separate headings and the rank restarts for each.
                    if (!string.Equals(tienda, tiendaPrev, StringComparison.Ordinal))
                    {
                        tiendaPrev = tienda;
                        rank = 0;
                        y += 2;
                        y = AddText(header, "» " + (string.IsNullOrWhiteSpace(tienda) ? "Sin tienda" : tienda),
                                    y, bold: true);
                    }
                }

                rank++;
                string clave    = conClave  ? r["Clave"]?.ToString()  ?? "" : "";
                string nombre   = r["Articulo"]?.ToString()  ?? "";
                decimal unids   = Dec(r["Unidades"]);
                decimal importe = Dec(r["Importe"]);
                // These totals add up every row across all stores; they are not reset when the
                // store changes.
                totalUnidades += unids;
                totalImporte  += importe;
                string unidad   = conUnidad ? r["Unidad"]?.ToString() ?? "" : "";

                // Rank 3 with clave "A12" and nombre "Tornillo" gives "3. A12 Tornillo", and
                // without a clave it gives "3. Tornillo".
                y = AddText(header, $"{rank}. {(clave.Length > 0 ? clave + " " : "")}{nombre}".Trim(), y, bold: true);
                y = AddPair(header, $"   Cant: {unids:N2}{(string.IsNullOrWhiteSpace(unidad) ? "" : " " + unidad)}",
                            Money(importe), y);

                if (conAux)
                {
                    decimal aux  = Dec(r["CantidadAuxiliar"]);
                    string uaux = r["UnidadAuxiliar"]?.ToString() ?? "";
                    // The auxiliary line is printed only when the quantity is positive and has a
                    // non-blank unit.
                    if (aux > 0 && !string.IsNullOrWhiteSpace(uaux))
                        y = AddText(header, $"   Aux: {aux:N2} {uaux}", y);
                }
            }

            y = AddSeparator(header, y);
            y = AddPair(header, "TOTAL UNIDADES", totalUnidades.ToString("N2"), y, bold: true);
            y = AddPair(header, "TOTAL IMPORTE",  Money(totalImporte),          y, bold: true);

            // La banda no ajusta su altura a los controles colocados a mano;
            // se deja exactamente hasta el último renglón.
            header.HeightF = y + 10;
        }

        private float AddCenter(Band band, string text, float y, bool bold = false, float fontSize = 8.5f)
        {
            // Each label is 15 tall, but y moves down by 14, so consecutive labels overlap by one
            // unit.
            band.Controls.Add(MakeLabel(text, 0, y, _papel.Util, 15, bold, fontSize, TextAlignment.MiddleCenter));
            return y + 14f;
        }

        private float AddText(Band band, string text, float y, bool bold = false)
        {
            // Blank text adds no label and leaves y unchanged, so optional lines take up no space.
            if (string.IsNullOrWhiteSpace(text)) return y;
            band.Controls.Add(MakeLabel(text, 0, y, _papel.Util, 14, bold, 8f));
            return y + 13f;
        }

        // Descripción a la izquierda, valor alineado a la derecha
        private float AddPair(Band band, string caption, string value, float y, bool bold = false)
        {
            band.Controls.Add(MakeLabel(caption, 0, y, _papel.AnchoCaption, 14, bold, 8f));
            // The value column starts where the caption column ends, at x = AnchoCaption.
            band.Controls.Add(MakeLabel(value, _papel.AnchoCaption, y, _papel.AnchoValor, 14, bold, 8f, TextAlignment.MiddleRight));
            return y + 13f;
        }

        private float AddSeparator(Band band, float y)
        {
            // The number of dashes comes from the paper settings, so the separator fits the usable
            // width.
            band.Controls.Add(MakeLabel(new string('-', _papel.Guiones), 0, y, _papel.Util, 14, false, 8f));
            return y + 13f;
        }

        private static XRLabel MakeLabel(string text, float x, float y, float w, float h,
                                          bool bold, float fontSize,
                                          TextAlignment align = TextAlignment.MiddleLeft)
        {
            return new XRLabel
            {
                Text = text,
                BoundsF = new RectangleF(x, y, w, h),
                Font = new System.Drawing.Font("Consolas", fontSize,
                                               bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
                TextAlignment = align,
                Multiline = true
            };
        }

        /// <summary>
        /// This formats with the current culture; for example, 1234.5 becomes "$1,234.50" under
        /// en-US.
        /// </summary>
        private static string Money(decimal value) => "$" + value.ToString("N2");
        private static decimal Dec(object value)
        {
            // Null, DBNull and any text that does not parse (using the current culture) all count
            // as zero, so bad cells do not stop the ticket from being built.
            if (value == null || value == DBNull.Value) return 0M;
            return decimal.TryParse(value.ToString(), out var d) ? d : 0M;
        }
    }
}
