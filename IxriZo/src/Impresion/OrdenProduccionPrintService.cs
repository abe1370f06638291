/*
 * Builds a production order as a DevExpress report and sends it to the printer or to preview.
 * Imprimir loads the order detail and asks for an output. It then checks the print log to decide
 * whether this is a reprint, builds the report, applies the common document options, and prints or
 * previews it. ConstruirReporte places header labels at a running vertical offset. It adds the
 * insumos and subproductos tables as detail report bands bound to string-only DataTables with
 * columns C0..Cn, and builds a footer with costs. Cost columns and figures appear only when
 * verCostos is true.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Drawing.Printing;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Produccion;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Orden de producción: producto terminado, insumos, subproductos y, para quien puede verlo,
    /// el costo. Se firma igual que los demás documentos del catálogo.
    /// </summary>
    public static class OrdenProduccionPrintService
    {
        /// <summary>
        /// Used both to format and to parse numbers, so output always has comma thousands and dot
        /// decimals whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Tolerancia entre la hora con que arranca el diálogo y la en que se guarda la operación.</summary>
        public static readonly TimeSpan HolguraRelojes = TimeSpan.FromMinutes(10);

        // ─────────────────────────────────────────────────────────────────────
        // PUNTO DE ENTRADA
        // ─────────────────────────────────────────────────────────────────────

        public static void Imprimir(IWin32Window owner, int idOrden)
        {
            // One key that identifies this document type to every helper: preview setting, paper,
            // output, print log and document options.
            const string llave = "ORDEN_PRODUCCION";

            ProduccionOrdenService.OrdenDetalle det;
            // If the detail can't be read, the method warns and returns before any output dialog
            // opens, so nothing is logged or printed.
            try { det = ProduccionOrdenService.ObtenerDetalle(idOrden); }
            catch (Exception ex)
            {
                XtraMessageBox.Show(owner, "No se pudo leer la orden para imprimirla:\n\n" + ex.Message,
                    "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                bool previa = PrintCopiesHelper.SeraPrevia(llave);
                // A null result means no output was chosen; the method returns without building
                // the report.
                SalidaImpresion salida = SalidaImpresionUi.Resolver(owner, llave, ImpresoraPorDocumento.PapelDe(llave), null, previa);
                if (salida == null) return;

                // Counts prints of this folio from the cut-off onward. Example: an order closed at
                // 15:00 gets a cut-off of 14:50. A print at 14:55 counts as a previous print, but
                // one at 14:40 does not, so the first print after closing is not marked as a
                // reprint.
                DateTime? desde = DesdeCuandoCuentaLaReimpresion(det);
                bool reimpresion = BitacoraImpresionService.VecesImpreso(llave, det.Folio, desde, true) > 0;

                // ObtenerEmpresa returns null on failure, and the report then leaves out the
                // company block.
                var rep = ConstruirReporte(det, CostosVisibles.Permitido(), ObtenerEmpresa(), LogoEmpresa.ObtenerImagen());

                // Only cancelled orders get the extra notice text.
                OpcionesDocumento.Aplicar(rep, llave, new ContextoImpresion
                {
                    EsReimpresion = reimpresion,
                    AvisoObligatorio = true,
                    AvisoExtra = det.Cancelada ? "ORDEN CANCELADA" : null,
                });

                var tool = new ReportPrintTool(rep);
                var registro = new RegistroImpresion(llave, det.Folio);
                // The short-circuit means that when preview is configured, no direct print is
                // attempted. When direct printing reports false, the same tool and log record go
                // to preview instead.
                if (previa || !PrintCopiesHelper.ImprimirSiHayImpresora(tool, salida, llave, registro))
                    PrintCopiesHelper.Previa(tool, llave, registro);
            }
            catch (Exception ex)
            {
                // det is always assigned here, because a failed read returned earlier.
                AppLogger.Error("[OrdenProduccionPrintService] orden " + det.Folio, ex);
                XtraMessageBox.Show(owner, "No se pudo imprimir la orden " + det.Folio + ":\n\n" + ex.Message,
                    "Producción", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Desde cuándo cuenta la reimpresión: para una orden aplicada o cancelada, desde su fecha
        /// de cierre (con holgura de reloj); para una orden abierta, desde siempre.
        /// </summary>
        public static DateTime? DesdeCuandoCuentaLaReimpresion(ProduccionOrdenService.OrdenDetalle det)
        {
            // Open orders, or orders with no FechaFin, return null, so every logged print of the
            // folio counts.
            if ((det.Aplicada || det.Cancelada) && det.FechaFin.HasValue)
                return det.FechaFin.Value - HolguraRelojes;
            return null;
        }

        /// <summary>
        /// Overload without company data or logo: the header starts directly with the title.
        /// </summary>
        public static XtraReport ConstruirReporte(ProduccionOrdenService.OrdenDetalle det, bool verCostos)
            => ConstruirReporte(det, verCostos, null, null);

        internal static XtraReport ConstruirReporte(ProduccionOrdenService.OrdenDetalle det, bool verCostos,
            Configuracion.EmpresaIdentidad empresa, Image logo)
        {
            // Letter paper with 40-unit side margins leaves the 770-unit width used for full-width
            // labels throughout.
            var rep = new XtraReport
            {
                Name = "OrdenProduccionReport",
                DisplayName = "OrdenProduccion_" + det.Folio,
                PaperKind = DXPaperKind.Letter,
                Margins = new Margins(40, 40, 30, 30),
            };

            // The detail band is empty with zero height because the report itself has no data
            // source; the tables live in the DetailReportBands added later.
            var detail = new DetailBand { HeightF = 0 };
            var header = new ReportHeaderBand { HeightF = 10 };
            var footer = new ReportFooterBand { HeightF = 10 };
            rep.Bands.AddRange(new Band[] { new TopMarginBand { HeightF = 30 }, header, detail, footer, new BottomMarginBand { HeightF = 30 } });

            // Running vertical offset within the header band; each row adds its height plus a
            // small gap.
            float y = 0;

            // Encabezado. Sin logo ni datos de empresa el documento sale igual: no bloquea la operación.
            if (logo != null)
            {
                header.Controls.Add(new XRPictureBox
                {
                    ImageSource = new ImageSource(logo),
                    Sizing = ImageSizeMode.ZoomImage,
                    BoundsF = new RectangleF(0, y, 160, 60),
                });
                // 60 for the logo plus a 4-unit gap.
                y += 64;
            }
            // Adds nothing and keeps y unchanged when there is no company or all its fields are
            // blank.
            y = EncabezadoEmpresa(header, empresa, y, 770);

            header.Controls.Add(Etiqueta("ORDEN DE PRODUCCIÓN", 0, y, 770, 26, true, 14));
            y += 28;
            header.Controls.Add(Etiqueta(QueMueve(det), 0, y, 770, 18, false, 9));
            y += 24;
            header.Controls.Add(Etiqueta("Folio: " + det.Folio, 0, y, 380, 18, true, 10));
            header.Controls.Add(Etiqueta("Estado: " + det.Estado, 390, y, 380, 18, true, 10));
            y += 20;
            // Fechas con hora, en el formato común de los documentos.
            header.Controls.Add(Etiqueta("Planeada: " + FormatoFechaDocumento.FechaHora(det.FechaPlan), 0, y, 380, 18, false, 9));
            // The closing date goes in the right half of the same row as the planned date, and
            // only for applied or cancelled orders that have FechaFin.
            if (det.FechaFin.HasValue && (det.Aplicada || det.Cancelada))
                header.Controls.Add(Etiqueta((det.Aplicada ? "Aplicada" : "Cancelada") + ": "
                    + FormatoFechaDocumento.FechaHora(det.FechaFin.Value), 390, y, 380, 18, false, 9));
            // Advances even when the right-hand label was not added, so the row height stays the
            // same.
            y += 20;
            if (!string.IsNullOrWhiteSpace(det.Elaboro))
            {
                header.Controls.Add(Etiqueta("Elaboró: " + det.Elaboro, 0, y, 770, 18, false, 9));
                y += 20;
            }
            header.Controls.Add(Etiqueta("Almacén de insumos: " + det.AlmacenInsumos, 0, y, 770, 18, false, 9));
            y += 20;
            header.Controls.Add(Etiqueta("Almacén de producto terminado: " + det.AlmacenPT, 0, y, 770, 18, false, 9));
            y += 26;

            // Producto terminado: una fila, con lo planeado y, ya guardada, lo que se produjo.
            bool producido = det.Aplicada || det.CantidadProducida > 0;
            // A zero unit cost hides the cost column even for users allowed to see costs. With the
            // column hidden, its width is 0 and Producto widens from 300 to 390.
            bool costoVisible = verCostos && det.CostoUnitarioPT > 0;
            header.Controls.Add(Etiqueta("PRODUCTO TERMINADO", 0, y, 770, 18, true, 10));
            y += 20;
            var colsPt = new[] { ("Clave", 110f, false), ("Producto", costoVisible ? 300f : 390f, false),
                                 ("Planeado", 90f, true), ("Producido", 90f, true), ("Costo unitario", costoVisible ? 180f : 0f, true) };
            // The Producido heading is left blank until something has been produced, matching the
            // blank value in the data row.
            y = RenglonTabla(header, colsPt, y, true, "Clave", "Producto", "Planeado", producido ? "Producido" : "", "Costo unitario");
            y = RenglonTabla(header, colsPt, y, false, det.ClavePT, det.NombrePT,
                Cantidad(det.CantidadPlaneada), producido ? Cantidad(det.CantidadProducida) : "",
                costoVisible ? CostoUnitario(det.CostoUnitarioPT) : "");
            // The header band is sized to the last row plus 10, because its controls were placed
            // with absolute offsets.
            header.HeightF = y + 10;

            // Consumption counts as recorded if the order is applied or any input row has a
            // positive Consumido; rows without that column count as 0.
            bool consumido = det.Aplicada || det.Insumos.AsEnumerable().Any(r => Decimal(r, "Consumido") > 0);
            // Both layouts add up to the 770 width: 90+300+90+90+95+105 with costs,
            // 110+430+115+115 without.
            var colsIns = verCostos
                ? new[] { ("Clave", 90f, false), ("Insumo", 300f, false), ("A ocupar", 90f, true),
                          ("Consumido", 90f, true), ("Costo unitario", 95f, true), ("Costo total", 105f, true) }
                : new[] { ("Clave", 110f, false), ("Insumo", 430f, false), ("A ocupar", 115f, true), ("Consumido", 115f, true) };

            // Columns are matched to colsIns by position, because Seccion binds the label for
            // column i to the field C+i. Values are formatted here so the report only shows text.
            var dtIns = new DataTable("Insumos");
            for (int i = 0; i < colsIns.Length; i++) dtIns.Columns.Add("C" + i, typeof(string));
            foreach (DataRow r in det.Insumos.Rows)
            {
                var fila = dtIns.NewRow();
                fila["C0"] = r["Clave"]?.ToString() ?? "";
                fila["C1"] = r["Insumo"]?.ToString() ?? "";
                fila["C2"] = Cantidad(Decimal(r, "Cantidad a ocupar"));
                // Before consumption, only the planned quantity is filled in; consumption and cost
                // cells stay blank.
                fila["C3"] = consumido ? Cantidad(Decimal(r, "Consumido")) : "";
                if (verCostos)
                {
                    fila["C4"] = consumido ? CostoUnitario(Decimal(r, "Costo unitario")) : "";
                    fila["C5"] = consumido ? Dinero(Decimal(r, "Costo total")) : "";
                }
                dtIns.Rows.Add(fila);
            }
            // Level 0 places the insumos table before the subproductos table, which uses level 1.
            rep.Bands.Add(Seccion("INSUMOS", "Salen del almacén de insumos.", colsIns, dtIns, 0));

            // Orders without subproducts get no section at all, not even a title.
            if (det.Subproductos.Rows.Count > 0)
            {
                // Both layouts add up to 770: 110+390+90+180 and 110+480+180.
                var colsSub = verCostos
                    ? new[] { ("Clave", 110f, false), ("Artículo", 390f, false), ("Cantidad", 90f, true), ("Costo unitario", 180f, true) }
                    : new[] { ("Clave", 110f, false), ("Artículo", 480f, false), ("Cantidad", 180f, true) };
                var dtSub = new DataTable("Subproductos");
                for (int i = 0; i < colsSub.Length; i++) dtSub.Columns.Add("C" + i, typeof(string));
                foreach (DataRow r in det.Subproductos.Rows)
                {
                    var fila = dtSub.NewRow();
                    fila["C0"] = r["Clave"]?.ToString() ?? "";
                    fila["C1"] = r["Artículo"]?.ToString() ?? "";
                    fila["C2"] = Cantidad(Decimal(r, "Cantidad"));
                    // Unlike the insumos table, the subproduct unit cost is shown whether or not
                    // anything was consumed.
                    if (verCostos) fila["C3"] = CostoUnitario(Decimal(r, "Costo unitario"));
                    dtSub.Rows.Add(fila);
                }
                rep.Bands.Add(Seccion("SUBPRODUCTOS", "Entran al almacén de producto terminado.", colsSub, dtSub, 1));
            }

            // Pie: el costo sólo se imprime para quien lo puede ver.
            float yp = 10;
            // The cost block is printed for applied orders, or for others already holding a
            // positive total; yp starts at 10 below the footer's top edge.
            if (verCostos && (det.Aplicada || det.CostoTotal > 0))
            {
                footer.Controls.Add(Etiqueta("COSTO DEL PRODUCTO TERMINADO", 0, yp, 770, 18, true, 10));
                yp += 20;
                FilaCosto("Material", Dinero(det.CostoMaterial));
                FilaCosto("Mano de obra", Dinero(det.CostoManoObra));
                FilaCosto("Indirectos", Dinero(det.CostoIndirecto));
                // Subproduct value appears only when positive, labelled as a deduction.
                if (det.ValorSubproductos > 0) FilaCosto("Subproductos (−)", Dinero(det.ValorSubproductos));
                FilaCosto("Total", Dinero(det.CostoTotal), negrita: true);
                if (det.CostoUnitarioPT > 0) FilaCosto("Costo unitario", CostoUnitario(det.CostoUnitarioPT), negrita: true);
                yp += 8;
            }
            if (!string.IsNullOrWhiteSpace(det.Observaciones))
            {
                var obs = Etiqueta("Observaciones: " + det.Observaciones.Trim(), 0, yp, 770, 18, false, 9);
                obs.Multiline = true;
                obs.CanGrow = true; obs.WordWrap = true;
                footer.Controls.Add(obs);
                yp += 22;
            }
            // With no costs and no notes, the footer keeps a height of 10.
            footer.HeightF = yp;

            // Company parameters and the signature are added after the layout is finished.
            ParametrosEmpresa.Aplicar(rep, empresa);
            FirmaReporte.Asegurar(rep);
            return rep;

            // A local function that captures footer and yp. The name goes at x 400 (width 220) and
            // the right-aligned value at x 620 (width 150), ending at 770; each row advances 17.
            void FilaCosto(string etiqueta, string valor, bool negrita = false)
            {
                footer.Controls.Add(Etiqueta(etiqueta, 400, yp, 220, 16, negrita, 9));
                var l = Etiqueta(valor, 620, yp, 150, 16, negrita, 9);
                l.TextAlignment = TextAlignment.MiddleRight;
                footer.Controls.Add(l);
                yp += 17;
            }
        }

        /// <summary>Renglón que dice qué movió la orden en los inventarios según su estado.</summary>
        public static string QueMueve(ProduccionOrdenService.OrdenDetalle det)
        {
            // A cancelled order with a produced quantity is described as having been applied first
            // and then reversed.
            if (det.Aplicada)  return "Movimiento: salieron los insumos y entró el producto terminado.";
            if (det.Cancelada) return det.CantidadProducida > 0
                ? "Cancelada después de aplicarse: los insumos regresaron y el producto terminado salió."
                : "Cancelada antes de aplicarse: no movió existencias.";
            return "Por producir: todavía no mueve existencias.";
        }

        // ─────────────────────────────────────────────────────────────────────
        // SECCIONES / TABLAS
        // ─────────────────────────────────────────────────────────────────────

        private static DetailReportBand Seccion(string titulo, string subtitulo,
            (string titulo, float ancho, bool derecha)[] cols, DataTable datos, int nivel)
        {
            // Level orders this band among the report's detail report bands.
            var band = new DetailReportBand { DataSource = datos, Level = nivel };

            // RepeatEveryPage brings the title and column headings back when a table runs onto a
            // new page.
            var gh = new GroupHeaderBand { RepeatEveryPage = true, HeightF = 10 };
            float y = 6;
            gh.Controls.Add(Etiqueta(titulo, 0, y, 180, 18, true, 10));
            gh.Controls.Add(Etiqueta(subtitulo, 180, y, 590, 18, false, 8.5f));
            y += 20;
            y = RenglonTabla(gh, cols, y, true, cols.Select(c => c.titulo).ToArray());
            gh.HeightF = y;
            band.Bands.Add(gh);

            var detail = new DetailBand { HeightF = 18 };
            float x = 0;
            for (int i = 0; i < cols.Length; i++)
            {
                // Zero-width columns are skipped without advancing x, but the index still picks
                // field C+i, so the label-to-field mapping stays positional.
                if (cols[i].ancho <= 0) continue;
                var lbl = Etiqueta("", x, 0, cols[i].ancho, 17, false, 9);
                // At BeforePrint, the label's Text is taken from field C+i of the current row.
                lbl.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[C" + i + "]"));
                lbl.TextAlignment = cols[i].derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft;
                lbl.Padding = new PaddingInfo(2, 2, 0, 0, 96f);
                detail.Controls.Add(lbl);
                x += cols[i].ancho;
            }
            band.Bands.Add(detail);
            return band;
        }

        /// <summary>
        /// Texts are matched to columns by position; missing ones print blank and zero-width
        /// columns are skipped. Returns y plus 20 (an 18-high row and a 2-unit gap).
        /// </summary>
        private static float RenglonTabla(Band banda, (string titulo, float ancho, bool derecha)[] cols, float y, bool encabezado, params string[] textos)
        {
            float x = 0;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i].ancho <= 0) continue;
                var lbl = Etiqueta(i < textos.Length ? textos[i] : "", x, y, cols[i].ancho, 18, encabezado, 9);
                lbl.TextAlignment = cols[i].derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft;
                lbl.Padding = new PaddingInfo(2, 2, 0, 0, 96f);
                // Only heading rows get a bottom border, which underlines the column titles.
                if (encabezado) lbl.Borders = DevExpress.XtraPrinting.BorderSide.Bottom;
                banda.Controls.Add(lbl);
                x += cols[i].ancho;
            }
            return y + 20;
        }

        /// <summary>
        /// Every label gets a new Tahoma font of the given size and weight.
        /// </summary>
        private static XRLabel Etiqueta(string texto, float x, float y, float w, float h, bool negrita = false, float tam = 9)
            => new XRLabel { Text = texto, BoundsF = new RectangleF(x, y, w, h), Font = Letra(tam, negrita) };

        private static Font Letra(float tam, bool negrita)
            => new Font("Tahoma", tam, negrita ? FontStyle.Bold : FontStyle.Regular);

        /// <summary>Renglones sólo si hay texto, para no dejar huecos en la página.</summary>
        private static float EncabezadoEmpresa(Band banda, Configuracion.EmpresaIdentidad empresa, float y, float ancho)
        {
            // A null company leaves y unchanged, so the title moves up into its place.
            if (empresa == null) return y;
            // Linea reads the captured y and returns it unchanged for blank text. Otherwise it
            // uses a row height of 20 for sizes of 10 and up and 16 below that.
            float Linea(string texto, bool negrita, float tam)
            {
                if (string.IsNullOrWhiteSpace(texto)) return y;
                float h = tam >= 10f ? 20f : 16f;
                banda.Controls.Add(Etiqueta(texto.Trim(), 0, y, ancho, h, negrita, tam));
                return y + h;
            }
            float inicio = y;
            y = Linea(empresa.RazonSocial, true, 11);
            // The prefix is added only when the value exists, so a blank RFC or phone is skipped
            // rather than printed as a bare label.
            y = Linea(string.IsNullOrWhiteSpace(empresa.RFC) ? "" : "RFC: " + empresa.RFC, false, 8.5f);
            y = Linea(empresa.Direccion, false, 8.5f);
            y = Linea(string.IsNullOrWhiteSpace(empresa.Telefono) ? "" : "Tel: " + empresa.Telefono, false, 8.5f);
            // The 8-unit gap is added only if at least one line was printed. Example: only
            // RazonSocial gives y + 20 + 8.
            return y > inicio ? y + 8 : y;
        }

        private static Configuracion.EmpresaIdentidad ObtenerEmpresa()
        {
            // If building the company identity throws, the error is logged and null is returned,
            // so the document prints without that block.
            try { return new Configuracion.EmpresaIdentidad(); }
            catch (Exception ex)
            {
                AppLogger.Error("[OrdenProduccionPrintService] No se pudo leer la identidad de la empresa; la orden sale sin esos datos.", ex);
                return null;
            }
        }

        /// <summary>
        /// A missing column or DBNull gives 0; conversion uses the invariant culture.
        /// </summary>
        private static decimal Decimal(DataRow r, string columna)
            => r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value
                ? Convert.ToDecimal(r[columna], Inv) : 0;

        /// <summary>
        /// Up to four decimals with no trailing zeros: 1234.5 gives "1,234.5", and 2 gives "2".
        /// </summary>
        public static string Cantidad(decimal valor) => valor.ToString("#,##0.####", Inv);
        /// <summary>
        /// Always two decimals: 1234.5 gives "$1,234.50".
        /// </summary>
        public static string Dinero(decimal valor)   => "$" + valor.ToString("#,##0.00", Inv);
        /// <summary>
        /// Two to four decimals: 12.5 gives "$12.50", and 3.14159 is rounded to "$3.1416".
        /// </summary>
        public static string CostoUnitario(decimal valor) => "$" + valor.ToString("#,##0.00##", Inv);
    }
}
