/*
 * Builds an A4 portrait DevExpress report that shows articles as a grid of cards, five per row,
 * grouped by a column the caller chooses. The constructor sets up the page, derives the column
 * width from the constants and loads ReporteConfig once for the page header and footer builders.
 * It then adds the group header and detail bands. Every card shares one picture box, and the
 * BeforePrint handler swaps its image for each row by looking up IdArticulo in the image
 * dictionary passed in. The report takes ownership of those images and disposes them with itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Reportes;
using IxriZo.Helpers;
using IxriZo.Impresion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas.Articulos
{
    /// <summary>
    /// Reporte cuadrícula: N columnas por fila, agrupado por el campo indicado.
    /// 5 columnas en 747px útiles (A4 vertical: 827px de ancho con márgenes 40px c/u).
    /// </summary>
    internal sealed class ArticulosCuadriculaReport : XtraReport
    {
        /// <summary>
        /// With these values the constructor gets a usable width of 827 - 2*40 = 747 and a column
        /// width of (747 - 6*4) / 5 = 144.6, and BAND_H is the row height that each 204-high card
        /// fits into.
        /// </summary>
        private const float PAGE_W   = 827f;
        private const float MARGIN   = 40f;
        private const int   COLS     = 5;
        private const float SPACING  = 6f;
        private const float BAND_H   = 208f;

        /// <summary>
        /// Images keyed by article id, owned by the report from construction on and disposed in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, Image> _imagenes;
        private XRPictureBox _pic;

        public ArticulosCuadriculaReport(
            DataTable datos,
            string campoAgrupador,
            Dictionary<int, Image> imagenes,
            string titulo)
        {
            // A null argument becomes an empty dictionary, so the lookup in Detalle_BeforePrint
            // and the loop in Dispose need no null checks.
            _imagenes = imagenes ?? new Dictionary<int, Image>();

            PaperKind = DXPaperKind.A4;
            Landscape = false;
            Margins   = new DevExpress.Drawing.DXMargins(
                (int)MARGIN, (int)MARGIN, (int)MARGIN, (int)MARGIN);
            // Rows are bound as they come; the group header's GroupField sorts them ascending by
            // the grouping column.
            DataSource = datos;

            float usableW = PAGE_W - MARGIN * 2;
            float colW    = (usableW - SPACING * (COLS - 1)) / COLS;

            var cfg = ReporteConfig.Cargar();
            ConstruirEncabezadoPagina(cfg, titulo, usableW);
            ConstruirEncabezadoGrupo(campoAgrupador, usableW);
            ConstruirDetalle(colW);
            ConstruirPiePagina(cfg, usableW);
        }

        // ── Encabezado con datos de empresa ──────────────────────────

        private void ConstruirEncabezadoPagina(ReporteConfig cfg, string titulo, float usableW)
        {
            // The 74-unit height leaves room for the 68-high logo at y=2 and for up to three
            // stacked text lines, which end at y=62 at most.
            var band = new PageHeaderBand { HeightF = 74f };
            Bands.Add(band);

            var logo = CargarLogo(cfg);
            float txtX = 0f;
            float txtW = usableW;
            // Without a logo the text starts at x=0 and spans the full 747; with one it shifts to
            // x=128 (120 logo width plus an 8 gap) and narrows to 619.
            if (logo != null)
            {
                var pic = new XRPictureBox
                {
                    LocationF = new PointF(0, 2),
                    SizeF     = new SizeF(120, 68),
                    Sizing    = ImageSizeMode.ZoomImage,
                    ImageSource = new ImageSource(logo)
                };
                band.Controls.Add(pic);
                txtX = 128f;
                txtW = usableW - 128f;
            }

            // y advances only for lines that are shown, so the title sits at y=44 when both
            // company name and subtitle exist and at y=4 when neither does.
            float y = 4f;
            if (!string.IsNullOrWhiteSpace(cfg.NombreEmpresa))
            {
                band.Controls.Add(Lbl(cfg.NombreEmpresa, txtX, y, txtW, 22,
                    new Font("Segoe UI", 13f, FontStyle.Bold)));
                y += 24;
            }

            if (!string.IsNullOrWhiteSpace(cfg.Subtitulo))
            {
                band.Controls.Add(Lbl(cfg.Subtitulo, txtX, y, txtW, 14,
                    new Font("Segoe UI", 9f), Color.DimGray));
                y += 16;
            }

            var lblTitulo = Lbl(titulo, txtX, y, txtW, 18,
                new Font("Segoe UI", 10.5f, FontStyle.Bold));
            lblTitulo.Borders     = BorderSide.Bottom;
            lblTitulo.BorderColor = System.Drawing.Color.Gray;
            band.Controls.Add(lblTitulo);
        }

        // ── Encabezado de grupo ───────────────────────────────────────

        private void ConstruirEncabezadoGrupo(string campoAgrupador, float usableW)
        {
            // Width reserved on the right for the group total; the group value label gets the
            // remaining 747 - 236 - 4 = 507.
            const float rightColW = 236f;
            // RepeatEveryPage reprints this header on each page where a group continues, so cards
            // never appear without their group name.
            var gb = new GroupHeaderBand { HeightF = 30f, Level = 0, RepeatEveryPage = true };
            gb.GroupFields.Add(new GroupField(campoAgrupador, DevExpress.XtraReports.UI.XRColumnSortOrder.Ascending));
            Bands.Add(gb);

            gb.Controls.Add(new XRLine
            {
                LocationF = new PointF(0, 27),
                SizeF     = new SizeF(usableW, 2),
                ForeColor = System.Drawing.Color.FromArgb(46, 95, 163)
            });

            // Label izquierdo: valor del campo agrupador.
            var lbl = new XRLabel
            {
                LocationF      = new PointF(2, 4),
                SizeF          = new SizeF(usableW - rightColW - 4, 22),
                Font           = new DevExpress.Drawing.DXFont("Segoe UI", 12f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor      = System.Drawing.Color.FromArgb(46, 95, 163),
                TextAlignment  = TextAlignment.MiddleLeft
            };
            // A null data source binds the label to the report's own DataSource, so it shows the
            // grouping value of the current group.
            lbl.DataBindings.Add("Text", null, campoAgrupador);
            gb.Controls.Add(lbl);

            // Label derecho: existencia total del grupo, alineada al final.
            float rightLabelX = usableW - rightColW;
            var lblRight = new XRLabel
            {
                LocationF      = new PointF(rightLabelX, 4),
                SizeF          = new SizeF(rightColW, 22),
                Font           = new DevExpress.Drawing.DXFont("Segoe UI", 12f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor      = System.Drawing.Color.Black,
                TextAlignment  = TextAlignment.MiddleRight
            };
            // The binding feeds the summary below: with Running set to Group the label shows the
            // sum of Existencia over the group's rows, not one row's value, and null values are
            // skipped.
            lblRight.DataBindings.Add("Text", null, "Existencia", "{0:N2}");
            lblRight.Summary.Running        = SummaryRunning.Group;
            lblRight.Summary.Func           = SummaryFunc.Sum;
            lblRight.Summary.FormatString   = "Existencia total: {0:N2}";
            lblRight.Summary.IgnoreNullValues = true;

            gb.Controls.Add(lblRight);
        }

        // ── Detalle multi-columna ─────────────────────────────────────

        private void ConstruirDetalle(float colW)
        {
            var band = new DetailBand { HeightF = BAND_H };
            Bands.Add(band);
            // UseColumnCount with AcrossThenDown fills five cards left to right before starting
            // the next row; colW repeats the same width arithmetic so the card fits one column
            // with 3 units to spare.
            band.MultiColumn.Mode = MultiColumnMode.UseColumnCount;
            band.MultiColumn.ColumnCount      = COLS;
            band.MultiColumn.ColumnSpacing    = SPACING;
            band.MultiColumn.Layout           = ColumnLayout.AcrossThenDown;

            float cellW = colW - 3f;

            // Vertical layout inside the 204-high card: picture 3-135, code 138-154, name 154-184
            // with wrapping, stock 185-200.
            var panel = new XRPanel
            {
                LocationF   = new PointF(0, 2),
                SizeF       = new SizeF(cellW, 204),
                Borders     = BorderSide.All,
                BorderColor = System.Drawing.Color.LightGray,
                BorderWidth = 1f
            };
            band.Controls.Add(panel);

            // Kept in a field because Detalle_BeforePrint must reach it to change the image for
            // each row.
            _pic = new XRPictureBox
            {
                LocationF = new PointF(3, 3),
                SizeF     = new SizeF(cellW - 6, 132),
                Sizing    = ImageSizeMode.ZoomImage
            };

            panel.Controls.Add(_pic);

            var lblCod = new XRLabel
            {
                LocationF      = new PointF(2, 138),
                SizeF          = new SizeF(cellW - 4, 16),
                Font           = new DevExpress.Drawing.DXFont("Segoe UI", 8.5f, DevExpress.Drawing.DXFontStyle.Bold),
                TextAlignment  = TextAlignment.MiddleCenter
            };
            lblCod.DataBindings.Add("Text", null, "Codigo");
            panel.Controls.Add(lblCod);

            var lblNom = new XRLabel
            {
                LocationF      = new PointF(2, 154),
                SizeF          = new SizeF(cellW - 4, 30),
                Font           = new DevExpress.Drawing.DXFont("Segoe UI", 7.5f),
                TextAlignment  = TextAlignment.TopCenter,
                Multiline      = true,
                WordWrap       = true
            };
            lblNom.DataBindings.Add("Text", null, "Nombre");
            panel.Controls.Add(lblNom);

            var lblExist = new XRLabel
            {
                LocationF      = new PointF(2, 185),
                SizeF          = new SizeF(cellW - 4, 15),
                Font           = new DevExpress.Drawing.DXFont("Segoe UI", 8f, DevExpress.Drawing.DXFontStyle.Bold),
                ForeColor      = System.Drawing.Color.FromArgb(46, 95, 163),
                TextAlignment  = TextAlignment.MiddleCenter
            };
            lblExist.DataBindings.Add("Text", null, "Existencia", "Exist: {0:N2}");
            panel.Controls.Add(lblExist);

            // Raised for each detail row before it renders, which is when GetCurrentColumnValue
            // returns that row's values.
            band.BeforePrint += Detalle_BeforePrint;
        }

        private void Detalle_BeforePrint(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cleared first so a row with no image, or with a null id, does not repeat the
            // previous article's picture on the shared control.
            _pic.ImageSource = null;
            // The DataTable must contain an IdArticulo column, and its value is converted to int
            // to match the dictionary keys; a missing key or a null image leaves the picture
            // empty.
            var val = GetCurrentColumnValue("IdArticulo");
            if (val == null || val == DBNull.Value) return;
            int id = Convert.ToInt32(val);
            if (_imagenes.TryGetValue(id, out Image img) && img != null)
                _pic.ImageSource = new ImageSource(img);
        }

        // ── Pie de página ─────────────────────────────────────────────

        private void ConstruirPiePagina(ReporteConfig cfg, float usableW)
        {
            var band = new PageFooterBand { HeightF = 20f };
            Bands.Add(band);

            // Page number shown as current of total, right-aligned in the last 80 units of the
            // usable width.
            band.Controls.Add(new XRPageInfo
            {
                PageInfo      = PageInfo.NumberOfTotal,
                LocationF     = new PointF(usableW - 80, 2),
                SizeF         = new SizeF(80, 14),
                Font          = new DevExpress.Drawing.DXFont("Segoe UI", 7.5f),
                TextAlignment = TextAlignment.MiddleRight,
                ForeColor     = System.Drawing.Color.DimGray
            });

            // Each part is added only when enabled in the configuration, and the user only when a
            // non-blank name is available.
            var partes = new List<string>();
            if (cfg.IncluirUsuario)
            {
                var u = Program.UsuarioActual?.NombreCompleto;
                if (!string.IsNullOrWhiteSpace(u)) partes.Add("Usuario: " + u);
            }
            if (cfg.IncluirFecha)
                partes.Add($"Generado: {IxriZo.Configuracion.HorarioSistema.Ahora():dd/MM/yyyy HH:mm}");

            // The label is created only if at least one part exists; its width of 747 - 90 = 657
            // stops 10 units before the page number.
            if (partes.Count > 0)
                band.Controls.Add(Lbl(
                    string.Join("   |   ", partes), 0, 2, usableW - 90, 14,
                    new Font("Segoe UI", 7.5f), System.Drawing.Color.DimGray));
        }

        // ── Helpers ───────────────────────────────────────────────────

        private static XRLabel Lbl(string text, float x, float y, float w, float h,
            System.Drawing.Font font, System.Drawing.Color? foreColor = null, TextAlignment align = TextAlignment.MiddleLeft)
        {
            // Shared factory for header and footer labels: black text unless foreColor is given,
            // no borders, and 2 units of left and right padding.
            return new XRLabel
            {
                Text           = text,
                LocationF      = new PointF(x, y),
                SizeF          = new SizeF(w, h),
                Font           = font,
                ForeColor      = foreColor ?? System.Drawing.Color.Black,
                TextAlignment  = align,
                Borders        = BorderSide.None,
                Padding        = new DevExpress.XtraPrinting.PaddingInfo(2, 2, 0, 0)
            };
        }

        private static Image CargarLogo(ReporteConfig cfg) => LogoEmpresa.ObtenerImagen();

        private static Image ClonarBitmap(string? path, byte[]? bytes)
        {
            using var orig = path != null ? Image.FromFile(path) : Image.FromStream(new MemoryStream(bytes!));
            var bmp = new Bitmap(orig.Width, orig.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            g.DrawImage(orig, 0, 0, orig.Width, orig.Height);
            return bmp;
        }

        /// <summary>
        /// Disposing the report disposes every image in the dictionary given to the constructor and
        /// empties it, so the caller must not use those images afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var img in _imagenes.Values) img?.Dispose();
                _imagenes.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
