/*
 * Applies the ticket print options, read as configuration toggles, to an XtraReport layout by
 * editing its controls in place. Aplicar removes every picture box and every control bound to a
 * parameter whose name starts with ?Cliente, or adds a delivery-address line under the lowest
 * client control. It then optionally compacts each band. AgregarCodigoFolio appends a Code128
 * folio barcode to the report footer. Removals and insertions go through QuitarYSubir and
 * InsertarDebajo, which shift sibling controls and resize the parent so no gap or overlap is left.
 * Buscar and Referencia find controls by the parameters their expression bindings name, searching
 * every band recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    public static class OpcionesTicket
    {
        public const string ClaveLogo = "POS_TICKET_IMPRIMIR_LOGO";
        public const string ClaveCliente = "POS_TICKET_IMPRIMIR_CLIENTE";
        public const string ClaveEntrega = "POS_TICKET_IMPRIMIR_ENTREGA";
        public const string ClaveCompacto = "POS_TICKET_COMPACTO";
        public const string ClaveFolioBarras = "POS_TICKET_FOLIO_BARRAS";
        public const string ClavePuntos = "POS_TICKET_IMPRIMIR_PUNTOS";
        public const string ClavePuntosSaldos = "POS_TICKET_PUNTOS_SALDOS";

        /// <summary>
        /// Compaction scales each control's height to 80%, but never below the height one line of
        /// its font needs (see AltoMinimo).
        /// </summary>
        private const float FactorCompacto = 0.8f;
        /// <summary>
        /// Line height as a multiple of the font size, used for that minimum line height.
        /// </summary>
        private const float InterlineadoEm = 1.15f;
        /// <summary>
        /// 300/216 reduces to 100/72, the number of hundredths of an inch in a 1/72-inch point; it
        /// turns a font size in points into hundredths of an inch.
        /// </summary>
        private const float CentesimasPorPunto = 300f / 216f;
        /// <summary>
        /// Slack for treating two Y values as the same row, or for deciding whether controls touch
        /// or overlap.
        /// </summary>
        private const float Tolerancia = 1.0f;

        private const string EtiquetaEntrega = "Entrega: ";
        private const string NombreCodigoFolio = "codigoFolioTicket";
        private const float AltoCodigoFolio = 52f;
        private const float AnchoMaximoCodigoFolio = 240f;

        /// <summary>
        /// Each toggle builds a fresh ConfigService through Leer. Logo, client and points print
        /// unless configured otherwise; delivery, compact mode, balances and the folio barcode stay
        /// off unless set.
        /// </summary>
        public static bool ImprimeLogo() => Leer(ClaveLogo, true);
        public static bool ImprimeCliente() => Leer(ClaveCliente, true);
        public static bool ImprimeEntrega() => Leer(ClaveEntrega, false);
        public static bool Compacto() => Leer(ClaveCompacto, false);
        public static bool ImprimePuntos() => Leer(ClavePuntos, true);
        public static bool PuntosConSaldos() => Leer(ClavePuntosSaldos, false);

        public static bool ImprimeFolioEnBarras() => Leer(ClaveFolioBarras, false);

        /// Lee el toggle desde un ConfigService ya creado por el llamador.
        public static bool ImprimeFolioEnBarras(ConfigService cfg)
        {
            // Unlike Leer, an empty value or an exception yields false. Only "1", "true" or "si"
            // in any case count as on, so "sí" with an accent reads as off here.
            try
            {
                string actual = (cfg.Get(ClaveFolioBarras) ?? string.Empty).Trim();
                if (actual.Length == 0)
                    return false;

                return actual == "1"
                    || actual.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || actual.Equals("SI", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads all four toggles, each with its own ConfigService, and applies them.
        /// </summary>
        public static void Aplicar(XtraReport report)
            => Aplicar(report, ImprimeLogo(), ImprimeCliente(), ImprimeEntrega(), Compacto());

        public static void Aplicar(XtraReport report, bool logo, bool cliente, bool entrega, bool compacto)
        {
            if (report is null) return;

            try
            {
                if (!logo)
                {
                    // Every picture box in any band, nested ones included, is removed, and the
                    // controls below it move up.
                    foreach (var foto in Buscar(report, c => c is XRPictureBox).ToList())
                        QuitarYSubir(foto);
                }

                // The delivery line is only considered when client data is kept; with cliente
                // false, the entrega flag has no effect.
                if (!cliente)
                {
                    // EsDelCliente matches any binding naming a parameter that starts with
                    // ?Cliente, so a delivery line already in the layout is removed as well.
                    foreach (var dato in Buscar(report, EsDelCliente).ToList())
                        QuitarYSubir(dato);
                }
                else if (entrega)
                {
                    AgregarDomicilioEntrega(report);
                }

                // Compaction runs last so it packs the layout as the removals and the insertion
                // left it.
                if (compacto)
                    Compactar(report);
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level; edits made before the exception stay in
                // the report.
                AppLogger.Debug("[OpcionesTicket] " + ex.Message);
            }
        }

        public static void AgregarCodigoFolio(XtraReport report, string folio, int columnas)
        {
            if (report is null) return;

            try
            {
                // FolioCodigoBarras decides from the folio and the column count whether a code is
                // printed and what data it carries. An empty Motivo skips the log line.
                FolioCodigoBarras.Plan plan = FolioCodigoBarras.Planear(folio, columnas);
                if (!plan.Imprime)
                {
                    if (plan.Motivo.Length > 0)
                        AppLogger.Debug("[OpcionesTicket] sin código de folio: " + plan.Motivo);
                    return;
                }

                // Evita duplicar si el layout ya trae el control de barras.
                var yaTiene = Buscar(report, c => c is XRBarCode && c.Name == NombreCodigoFolio).Count > 0;
                if (yaTiene) return;

                // The code goes under the footer's content. When the layout has no footer, one of
                // zero height is created, so the code starts at Y 4.
                var footer = report.Bands.GetBandByType(typeof(ReportFooterBand)) as ReportFooterBand;
                if (footer is null)
                {
                    footer = new ReportFooterBand { HeightF = 0f };
                    report.Bands.Add(footer);
                }

                // Printable width between the margins; nothing is added when the margins fill the
                // page.
                float anchoContenido = report.PageWidth - report.Margins.Left - report.Margins.Right;
                if (anchoContenido <= 0f) return;

                // Width is 90% of the content, raised to at least 100 but never beyond the content
                // width, then capped at 240. Example: content 280 gives 252, capped to 240;
                // content 200 gives 180; content 90 gives 90.
                float ancho = Math.Min(
                    Math.Min(anchoContenido, Math.Max(anchoContenido * 0.9f, 100f)),
                    AnchoMaximoCodigoFolio);
                // True only when the 240 cap cut the width, that is, for content wider than about
                // 266.7. Then the text gets 8 pt and bottom-centred alignment; otherwise it gets 6
                // pt. For 280, 240 < 252 holds; for 200, 180 < 180 does not.
                bool caben = ancho < anchoContenido * 0.9f;

                // Centred horizontally and placed 4 below the footer's current height; AutoModule
                // with Module 0 lets the control size the bars to fit its width.
                var codigo = new XRBarCode
                {
                    Name = NombreCodigoFolio,
                    BoundsF = new System.Drawing.RectangleF(
                        (anchoContenido - ancho) / 2f, footer.HeightF + 4f, ancho, AltoCodigoFolio),
                    AutoModule = true,
                    Module = 0f,
                    ShowText = true,
                    Text = plan.Datos,
                    Symbology = new Code128Generator(),
                    Borders = BorderSide.None,
                    Font = new System.Drawing.Font(
                        "Tahoma", caben ? 8f : 6f)
                };
                if (caben)
                    codigo.TextAlignment = TextAlignment.BottomCenter;

                footer.Controls.Add(codigo);
                // The footer grows by the code height plus 8: the 4 gap above it and 4 below it.
                footer.HeightF += AltoCodigoFolio + 8f;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OpcionesTicket] código de folio: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the line "Entrega: " plus the ClienteEntregaDireccion parameter under the lowest
        /// client control and copies that control's look. This happens only while the parameter has
        /// a non-blank value.
        /// </summary>
        private static void AgregarDomicilioEntrega(XtraReport report)
        {
            // Layouts viejos: si ya traen un control de entrega, no se duplica.
            if (Buscar(report, c => Referencia(c, "ClienteEntregaDireccion")).Count > 0)
                return;

            // Sin dirección de entrega no se agrega la línea.
            if (string.IsNullOrWhiteSpace(ValorParametro(report, "ClienteEntregaDireccion")))
                return;

            // The anchor is the client control whose bottom (Y plus height, measured within its
            // own container) is largest. Without one, or when it has no parent, nothing is added.
            var ancla = Buscar(report, EsDelCliente)
                .OrderByDescending(c => c.LocationF.Y + c.HeightF)
                .FirstOrDefault();

            if (ancla?.Parent is null) return;

            var etiqueta = new XRLabel
            {
                Name = "lblClienteEntregaDireccion",
                Font = ancla.Font,
                ForeColor = ancla.ForeColor,
                Padding = ancla.Padding,
                TextAlignment = ancla is XRLabel ancestro ? ancestro.TextAlignment : TextAlignment.TopLeft,
                Borders = BorderSide.None,
                Multiline = true,
                CanGrow = true,
                CanShrink = true
            };
            // The text is bound at BeforePrint, so it shows the parameter's value at print time,
            // not the value checked above.
            etiqueta.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint", "Text", $"'{EtiquetaEntrega}' + ?ClienteEntregaDireccion"));
            // Línea visible solo si hay dirección de entrega.
            etiqueta.ExpressionBindings.Add(new ExpressionBinding(
                "BeforePrint", "Visible", "?ClienteEntregaDireccion <> ''"));

            // Placed at the anchor's X with its width and height; later siblings move down by that
            // height.
            InsertarDebajo(ancla, etiqueta);
        }

        /// <summary>
        /// Compacts every band except the top and bottom margins; see CompactarContenedor.
        /// </summary>
        internal static void Compactar(XtraReport report)
        {
            foreach (Band banda in report.Bands)
            {
                // Los márgenes no se tocan.
                if (banda is TopMarginBand || banda is BottomMarginBand)
                    continue;

                CompactarContenedor(banda);
            }
        }

        /// <summary>
        /// Works bottom-up: nested containers are compacted first, so their new heights count when
        /// this level's rows are measured.
        /// </summary>
        private static void CompactarContenedor(XRControl contenedor)
        {
            var hijos = contenedor.Controls.Cast<XRControl>().ToList();
            if (hijos.Count == 0) return;

            foreach (var hijo in hijos)
            {
                if (hijo.Controls.Count > 0)
                    CompactarContenedor(hijo);
            }

            // Sorts the children by Y and groups them into rows. A control joins the current row
            // when its Y is within 1 of that row's first control. Example: Ys 0, 0.5, 1.4 and 20
            // give rows {0, 0.5, 1.4} and {20}, because each Y is compared to 0, not to the
            // previous control.
            var filas = hijos
                .OrderBy(c => c.LocationF.Y)
                .Aggregate(
                    new List<List<XRControl>>(),
                    (acc, c) =>
                    {
                        List<XRControl> fila = acc.LastOrDefault();
                        if (fila is not null && Math.Abs(fila[0].LocationF.Y - c.LocationF.Y) <= Tolerancia)
                        {
                            fila.Add(c);
                        }
                        else
                        {
                            acc.Add(new List<XRControl> { c });
                        }
                        return acc;
                    });

            // Si el layout trae renglones solapados, compactar los descuadraría:
            // la banda queda como está.
            for (int i = 0; i < filas.Count - 1; i++)
            {
                // If a row's lowest bottom reaches more than 1 past the next row's top, the rows
                // overlap and this container is left as is. Nested containers compacted above keep
                // their changes.
                float abajoDeLaFila = filas[i].Max(c => c.LocationF.Y + c.HeightF);
                if (abajoDeLaFila > filas[i + 1][0].LocationF.Y + Tolerancia)
                    return;
            }

            // Rows are restacked from Y 0 with no gaps, so top padding and the spacing between
            // rows disappear too.
            var nuevoY = 0f;
            foreach (var fila in filas)
            {
                var altoDeFila = 0f;
                foreach (var ctrl in fila)
                {
                    // Example: a 20-high label at 8 pt gets max(12.78, 16) = 16; a 14-high one
                    // gets max(12.78, 11.2) = 12.78.
                    var alto = Math.Max(AltoMinimo(ctrl), ctrl.HeightF * FactorCompacto);
                    ctrl.HeightF = alto;
                    ctrl.LocationF = new System.Drawing.PointF(ctrl.LocationF.X, nuevoY);
                    altoDeFila = Math.Max(altoDeFila, alto);
                }
                nuevoY += altoDeFila;
            }

            // The container's height becomes exactly the height of the stacked rows, dropping any
            // space below the last row.
            contenedor.HeightF = nuevoY;
        }

        /// <summary>
        /// Pictures and controls with children keep their current height, so the 0.8 factor never
        /// shrinks them. Text controls need one line: font size (7 if there is no font) × 100/72 ×
        /// 1.15. For example, 8 pt gives about 12.78.
        /// </summary>
        private static float AltoMinimo(XRControl ctrl)
        {
            if (ctrl is XRPictureBox || ctrl.Controls.Count > 0)
                return ctrl.HeightF;

            float size = ctrl.Font?.Size ?? 7f;
            return size * CentesimasPorPunto * InterlineadoEm;
        }

        /// <summary>
        /// Removes a control and, when nothing sits beside it, closes the gap. Later siblings move
        /// up by its height, and the parent shrinks by the same amount, but not below 0.
        /// </summary>
        internal static void QuitarYSubir(XRControl ctrl)
        {
            var banda = ctrl.Parent;
            if (banda is null) return;

            float tope = ctrl.LocationF.Y;
            float alto = ctrl.HeightF;

            banda.Controls.Remove(ctrl);
            // A zero-height control leaves no gap to close.
            if (alto <= 0f) return;

            // Tiene que ser por INTERSECCIÓN, no "a la misma Y que la mía".
            var controles = banda.Controls.Cast<XRControl>().ToList();
            // A sibling overlapping the removed span vertically, such as text beside a logo, means
            // the space is still used, so nothing moves. Example: a picture at Y 0, height 60, and
            // a label at Y 10, height 20, overlap.
            bool seSolapa = controles.Any(
                hermano => Solapa(hermano, tope, alto));

            if (seSolapa) return;

            foreach (var hermano in controles)
            {
                // Example: removing a control at Y 0 with height 60 moves a sibling at Y 60 (60 ≥
                // 59) to Y 0, and a band of 200 becomes 140.
                if (hermano.LocationF.Y >= tope + alto - Tolerancia)
                    hermano.LocationF = new System.Drawing.PointF(hermano.LocationF.X, hermano.LocationF.Y - alto);
            }
            banda.HeightF = Math.Max(0f, banda.HeightF - alto);
        }

        /// <summary>
        /// A sibling starting at or below the removed bottom, minus tolerance, does not overlap.
        /// Any other sibling overlaps when it ends more than 1 below the removed top, so one ending
        /// right at that top is clear.
        /// </summary>
        private static bool Solapa(XRControl ctrl, float tope, float alto)
        {
            // Debajo de él sí corre: es lo que hay que subir.
            if (ctrl.LocationF.Y >= tope + alto - Tolerancia)
                return false;

            return ctrl.LocationF.Y + ctrl.HeightF > tope + Tolerancia;
        }

        /// <summary>
        /// Adds nuevo at the anchor's X, just below its bottom, with the anchor's width and height.
        /// Siblings starting at or below that bottom, minus tolerance, move down by the new height.
        /// Siblings beside the anchor stay put, and the parent grows by the new height.
        /// </summary>
        internal static void InsertarDebajo(XRControl ancla, XRControl nuevo)
        {
            var banda = ancla.Parent;
            if (banda is null) return;

            var finAncla = ancla.LocationF.Y + ancla.HeightF;
            var altoOriginal = banda.HeightF;

            banda.Controls.Add(nuevo);
            nuevo.WidthF = ancla.WidthF;
            nuevo.HeightF = ancla.HeightF;
            nuevo.LocationF = new System.Drawing.PointF(ancla.LocationF.X, finAncla);

            // The height is read back after the control is added, so the shift and the growth use
            // the height the control actually has.
            var altoNuevo = nuevo.HeightF;
            foreach (var hermano in banda.Controls.Cast<XRControl>().ToList())
            {
                if (ReferenceEquals(hermano, nuevo)) continue;
                if (hermano.LocationF.Y >= finAncla - Tolerancia)
                    hermano.LocationF = new System.Drawing.PointF(hermano.LocationF.X, hermano.LocationF.Y + altoNuevo);
            }

            banda.HeightF = altoOriginal + altoNuevo;
        }

        /// <summary>
        /// Returns the band width when it is above the tolerance; otherwise the page width minus
        /// the margins, at least 1.
        /// </summary>
        internal static float AnchoDeBanda(Band banda, XtraReport report)
        {
            if (banda.WidthF > Tolerancia)
                return banda.WidthF;

            return Math.Max(1f, report.PageWidth - report.Margins.Left - report.Margins.Right);
        }

        /// <summary>
        /// Inserts into the first content band, in the order report header, page header, group
        /// header, detail, then others. OrderBy keeps the collection order among ties. The control
        /// goes at 0,0 at full band width, every other control moves down by its height, and the
        /// band grows by that height.
        /// </summary>
        internal static void InsertarArriba(XtraReport report, XRControl nuevo, float alto)
        {
            var banda = report.Bands.Cast<Band>()
                .Where(b => !(b is TopMarginBand) && !(b is BottomMarginBand))
                .OrderBy(b => IndiceBanda(b))
                .FirstOrDefault();

            if (banda is null) return;

            var altoOriginal = banda.HeightF;
            banda.Controls.Add(nuevo);
            nuevo.WidthF = AnchoDeBanda(banda, report);
            nuevo.HeightF = alto;
            nuevo.LocationF = new System.Drawing.PointF(0, 0);

            var altoNuevo = nuevo.HeightF;
            foreach (var hermano in banda.Controls.Cast<XRControl>().ToList())
            {
                if (ReferenceEquals(hermano, nuevo)) continue;
                hermano.LocationF = new System.Drawing.PointF(hermano.LocationF.X, hermano.LocationF.Y + altoNuevo);
            }

            banda.HeightF = altoOriginal + altoNuevo;
        }

        private static int IndiceBanda(Band banda) => banda switch
        {
            ReportHeaderBand => 0,
            PageHeaderBand => 1,
            GroupHeaderBand => 2,
            DetailBand => 3,
            _ => 4
        };

        /// <summary>
        /// Depth-first over all bands, margins included. A parent is listed before its children,
        /// and matches inside matched containers are found too.
        /// </summary>
        internal static List<XRControl> Buscar(XtraReport report, Func<XRControl, bool> criterio)
        {
            var encontrados = new List<XRControl>();
            foreach (Band banda in report.Bands)
                Recolectar(banda, criterio, encontrados);
            return encontrados;
        }

        private static void Recolectar(XRControl contenedor, Func<XRControl, bool> criterio, List<XRControl> destino)
        {
            foreach (var hijo in contenedor.Controls.Cast<XRControl>().ToList())
            {
                if (criterio(hijo))
                    destino.Add(hijo);
                Recolectar(hijo, criterio, destino);
            }
        }

        private static bool EsDelCliente(XRControl ctrl) => Referencia(ctrl, "Cliente");

        /// <summary>
        /// Case-insensitive name lookup; a missing parameter or a null value gives an empty string.
        /// </summary>
        private static string ValorParametro(XtraReport report, string nombre)
        {
            var parametro = report.Parameters.Cast<DevExpress.XtraReports.Parameters.Parameter>()
                .FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase));

            return parametro?.Value?.ToString() ?? string.Empty;
        }

        // Detección por referencia real a un parámetro (?Cliente), no por texto suelto.
        private static bool Referencia(XRControl ctrl, string parametro)
        {
            foreach (ExpressionBinding bind in ctrl.ExpressionBindings)
            {
                string expresion = bind.Expression ?? string.Empty;
                if (expresion.IndexOf("?" + parametro, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Blank values, or an exception from ConfigService, return the default. Otherwise only
        /// "1", "true", "si" or "sí" in any case mean on; anything else, such as "0" or "no", means
        /// off.
        /// </summary>
        private static bool Leer(string clave, bool defecto)
        {
            try
            {
                string actual = (new ConfigService().Get(clave) ?? string.Empty).Trim();
                if (actual.Length == 0) return defecto;
                return actual == "1"
                    || actual.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || actual.Equals("si", StringComparison.OrdinalIgnoreCase)
                    || actual.Equals("sí", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return defecto;
            }
        }
    }
}
