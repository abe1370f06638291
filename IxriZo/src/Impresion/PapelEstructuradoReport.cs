/*
 * Builds a DevExpress XtraReport in code from a PapelEstructurado, laid out for a sheet or for a
 * thermal roll depending on FormatoImpresion.EsTermico. Crear checks its inputs and hands them to
 * the private Armador. Armador fixes the scale, font family and base point size in its
 * constructor, then adds the bands in order: the header (logo, letterhead, title, fields), one
 * detail subband per block, the report footer with signatures, and a page footer on sheets only.
 * Column widths and row heights come from text measured on a throwaway 1x1 bitmap, whose Graphics
 * is disposed when Armar returns, so each Armador builds exactly one report. Estilo carries the
 * appearance. FirmaAlFinal is a separate pass over a finished report.
 */
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Arma el <see cref="XtraReport"/> de DevExpress para los papeles
    /// estructurados, en hoja o en rollo térmico.
    /// <para>
    /// El reporte se arma en código y toma la apariencia configurable del
    /// módulo Reportes (membrete, logo, colores y pie).
    /// </para>
    /// </summary>
    internal static class PapelEstructuradoReport
    {
        /// <summary>
        /// Name given to the header logo picture box.
        /// </summary>
        internal const string NombreLogo = "picLogo";
        /// <summary>
        /// Font family used on the roll, whatever family the report configuration names.
        /// </summary>
        internal const string FamiliaRollo = "Arial";
        /// <summary>
        /// Name given to the rule drawn at the top of the report footer.
        /// </summary>
        internal const string NombreRayaFinal = "lnFinDelCuerpo";
        /// <summary>
        /// Moves the label named "lblFirmaSistema" inside a ReportFooterBand below every other
        /// control of that band. It returns without changes when the report is null, when no such
        /// label exists, or when nothing in the band reaches lower than the label.
        /// </summary>
        internal static void FirmaAlFinal(XtraReport report)
        {
            if (report == null) return;
            var firma = OpcionesTicket.Buscar(report, c => c.Name == "lblFirmaSistema" && c.Parent is ReportFooterBand)
                .FirstOrDefault();
            var banda = firma?.Parent as Band;
            if (banda == null) return;

            // Bottom edge of the label, used to decide whether any sibling ends below it.
            float fondoFirma = firma.TopF + firma.HeightF;
            // The 0.5 tolerance ignores siblings that end at the same place give or take rounding:
            // with the label bottom at 114, a control ending at 114.3 does not count, one ending
            // at 115 does.
            bool debajo = banda.Controls.Cast<XRControl>()
                .Any(c => !ReferenceEquals(c, firma) && c.TopF + c.HeightF > fondoFirma + 0.5f);
            if (!debajo) return;

            // Runs before the maximum is taken, so the new bottom reflects the band as this call
            // leaves it. DefaultIfEmpty gives 0 when the band holds no other control.
            OpcionesTicket.QuitarYSubir(firma);
            float fondo = banda.Controls.Cast<XRControl>().Select(c => c.TopF + c.HeightF).DefaultIfEmpty(0f).Max();
            banda.Controls.Add(firma);
            // Placed at the left edge, 4 hundredths under the lowest remaining control.
            firma.LocationF = new DevExpress.Utils.PointFloat(0f, fondo + 4f);
            // The band only grows to fit the moved label plus 2; it is never made shorter.
            banda.HeightF = Math.Max(banda.HeightF, firma.TopF + firma.HeightF + 2f);
        }

        /// <summary>Reporte que pinta el papel en la hoja o el rollo (según <paramref name="formato"/>).</summary>
        public static XtraReport Crear(PapelEstructurado papel, FormatoImpresion formato, Estilo estilo, string nombre)
        {
            // Only papel and formato are required. A null estilo falls back to the factory style,
            // and a null or blank nombre is handled later by using the paper title.
            if (papel == null)       throw new ArgumentNullException(nameof(papel));
            if (formato == null)     throw new ArgumentNullException(nameof(formato));
            return new Armador(papel, formato, estilo ?? Estilo.DeFabrica()).Armar(nombre);
        }

        /// <summary>Apariencia que el reporte aplica sobre el <see cref="PapelEstructurado"/>.</summary>
        internal sealed record Estilo(ReporteConfig Cfg, Image Logo, string MembreteNombre, string MembreteDatos, string Pie, float AltoLogo = 56f)
        {
            /// <summary>Estilo de fábrica, sin logo ni membrete.</summary>
            public static Estilo DeFabrica() => new(new ReporteConfig(), null, string.Empty, string.Empty, string.Empty, 56f);

            /// <summary>Estilo desde la caja: cargar y elegir la rama de logo.</summary>
            public static Estilo DeLaCaja(FormatoImpresion formato)
            {
                // A configuration that fails to load is logged at debug level and replaced by a
                // default ReporteConfig, so printing goes on with factory appearance.
                ReporteConfig cfg;
                try { cfg = ReporteConfig.Cargar(); }
                catch (Exception ex) { AppLogger.Debug($"[PapelEstructuradoReport] personalización: {ex.Message}"); cfg = new ReporteConfig(); }

                var m = EstiloImpreso.LeerMembrete(cfg);
                // Joins the non-empty parts with a middle-dot separator. With an empty RFC and a
                // contact "tel 123" the result is just "tel 123"; with both empty it is an empty
                // string and no data row is printed.
                var datos = string.Join("  ·  ",
                    new[] { m.Rfc.Length > 0 ? "RFC: " + m.Rfc : string.Empty, m.Contacto }.Where(x => x.Length > 0));

                // Sheet branch: logo and footer text from EstiloImpreso, with the default logo
                // height of 56.
                if (!formato.EsTermico)
                    return new Estilo(cfg, EstiloImpreso.Logo(), m.Nombre, datos,
                        EstiloImpreso.TextoPie(cfg, "Impreso"));

                // Roll branch: no page footer text, and the logo height comes from the logo
                // adjustment rather than the default.
                var ajuste = LogoEmpresa.AjusteLogo();
                return new Estilo(cfg, LogoRollo(formato, ajuste), m.Nombre, datos, string.Empty, ajuste.AltoCentesimas);
            }

            /// <summary>
            /// Logo para el rollo: los mismos bytes que la cabecera de los tickets
            /// (<see cref="LogoEmpresa.ObtenerBytes"/>), preparados al ancho útil
            /// del formato con el ajuste del logo.
            /// </summary>
            private static Image LogoRollo(FormatoImpresion formato, AjusteImagen ajuste)
            {
                // Any exception while reading or preparing the logo is logged and yields null, so
                // the header is printed without a logo instead of failing.
                try
                {
                    var raw = LogoEmpresa.ObtenerBytes();
                    // No stored logo bytes means no logo.
                    if (raw.Length == 0) return null;
                    // The image is prepared for the format's usable width, so it fills the roll
                    // width.
                    return LogoEmpresa.PrepararImagen(raw, ajuste, formato.Util, ajuste.AltoCentesimas);
                }
                catch (Exception ex) { AppLogger.Debug($"[PapelEstructuradoReport] logo: {ex.Message}"); return null; }
            }
        }

        /// <summary>
        /// Traduce un <see cref="PapelEstructurado"/> a controles XRTable.
        /// Solo mide y pinta; no suma, no compara y no decide nada de
        /// negocio.
        /// </summary>
        private sealed class Armador
        {
            /// <summary>
            /// Paper contents being rendered; Armador only reads them.
            /// </summary>
            private readonly PapelEstructurado _p;
            private readonly FormatoImpresion  _f;
            private readonly Estilo            _e;
            /// <summary>
            /// True for thermal formats; almost every layout decision below branches on it.
            /// </summary>
            private readonly bool              _rollo;
            /// <summary>
            /// Usable width in hundredths of an inch; every table, rule and label is laid out
            /// within it.
            /// </summary>
            private readonly float             _util;
            /// <summary>Escala respecto de un ancho útil de 770 centésimas de
            /// pulgada: las dimensiones de fábrica se piensan sobre ese ancho.</summary>
            private readonly float             _k;
            /// <summary>
            /// Base point size; every other font size in the report is an offset from it.
            /// </summary>
            private readonly float             _pt;
            private readonly string            _familia;
            /// <summary>
            /// Used only by Medir. The 1x1 bitmap exists only to provide a Graphics to measure text
            /// on.
            /// </summary>
            private readonly Graphics          _g;
            private readonly Bitmap            _lienzo = new(1, 1);

            public Armador(PapelEstructurado p, FormatoImpresion f, Estilo e)
            {
                _p = p; _f = f; _e = e;
                _rollo = f.EsTermico;
                _util  = f.Util;
                // For example, a usable width of 770 gives 1, and 500 gives about 0.65.
                _k     = _util / 770f;
                _familia = _rollo ? FamiliaRollo : EstiloImpreso.Familia(e.Cfg, "Tahoma");
                // Roll: 7 pt on 58 mm paper, 7.5 pt on other rolls. Sheet: 7.5 pt when the usable
                // width is under 80% of 770 (616 hundredths), otherwise 8.5 pt.
                _pt = _rollo
                    ? (f.Tipo == TipoFormatoImpresion.Termico58 ? 7f : 7.5f)
                    : (_k < 0.8f ? 7.5f : 8.5f);
                _g = Graphics.FromImage(_lienzo);
                // Inch units make MeasureString return inches, which Medir turns into hundredths.
                _g.PageUnit = GraphicsUnit.Inch;
            }

            // El térmico no tiene tonos: en el rollo todo va en negro.
            private Color Marca  => _rollo ? Color.Black : _e.Cfg.ColorCabeceraFondo;
            private Color Tenue  => _rollo ? Color.Black : EstiloImpreso.Tenue;
            private Color Raya   => _rollo ? Color.Black : EstiloImpreso.Raya;
            public XtraReport Armar(string nombre)
            {
                // The measuring surface is disposed even when building throws. After Armar, Medir
                // cannot be used, so an Armador cannot build a second report.
                try { return ArmarReporte(nombre); }
                finally { _g.Dispose(); _lienzo.Dispose(); }
            }
            private XtraReport ArmarReporte(string nombre)
            {
                // Top and bottom margin in hundredths. The same value sets the height of the
                // margin bands.
                int mTop = _rollo ? 8 : 30;

                // A null or blank name falls back to the paper title.
                var report = new XtraReport { DisplayName = string.IsNullOrWhiteSpace(nombre) ? _p.Titulo : nombre };
                report.Name = "PapelEstructuradoReport";
                report.PaperKind    = _f.PaperKind;
                report.Landscape    = _f.Landscape;
                // Keeps the preview from asking for parameter values.
                report.RequestParameters = false;
                report.Font = Dx(_pt);

                // Only the roll sets an explicit page width; sheets take their size from
                // PaperKind.
                if (_rollo) report.PageWidth = _f.PageWidth;
                report.Margins = new Margins(_f.MargenIzquierdo, _f.MargenDerecho, mTop, mTop);
                // Rollo: el alto de la hoja sigue al contenido.
                if (_rollo) report.RollPaper = true;

                // Starting heights only: Encabezado and Pie set the real heights of the header and
                // footer.
                var header = new ReportHeaderBand { HeightF = 10f };
                // The detail band stays at height 0 because all body content lives in its
                // subbands.
                var detail = new DetailBand { HeightF = 0f };
                var footer = new ReportFooterBand { HeightF = 10f, KeepTogether = true };

                // Band order: top margin, header, detail, page footer (sheet only), report footer,
                // bottom margin.
                var bandas = new List<Band> { new TopMarginBand { HeightF = mTop }, header, detail };
                PageFooterBand page = null;
                if (!_rollo)
                {
                    page = new PageFooterBand { HeightF = 20f };
                    bandas.Add(page);
                }
                bandas.Add(footer);
                bandas.Add(new BottomMarginBand { HeightF = mTop });
                report.Bands.AddRange(bandas.ToArray());

                Encabezado(report, header);

                // Blocks for which Bloque returns null (empty ones or unknown types) add no
                // subband.
                foreach (var bloque in _p.Bloques)
                {
                    var sub = Bloque(bloque);
                    if (sub != null) detail.SubBands.Add(sub);
                }

                Pie(footer);
                // A page footer exists only on sheets.
                if (page != null) PieDePagina(page);

                // Marca de agua con el aviso, si lo hay.
                EstiloImpreso.AplicarMarcaAgua(report, _e.Cfg, _p.Aviso.Length > 0 ? _p.Aviso : null);

                // Runs for both formats whenever the paper asks for the product signature; on the
                // roll, Pie has already added the lblFirmaSistema label.
                if (_p.ConFirmaProducto)
                    FirmaReporte.Asegurar(report);

                return report;
            }
            /// <summary>
            /// Fills the header from the top down, with y holding the top of the next element: the
            /// optional logo first, then a single table holding everything else. It finishes by
            /// sizing the band.
            /// </summary>
            private void Encabezado(XtraReport report, ReportHeaderBand banda)
            {
                float y = 0f;

                if (_e.Logo != null)
                {
                    // Copy of the style's logo; the report owns the copy and disposes it with
                    // itself, while the Estilo keeps its own image.
                    var logo = new Bitmap(_e.Logo);
                    // The logo box is at least 20 hundredths tall, however small AltoLogo is.
                    float altoLogo = Math.Max(20f, _e.AltoLogo);
                    banda.Controls.Add(new XRPictureBox
                    {
                        Name = NombreLogo,
                        ImageSource = new ImageSource(logo),
                        Sizing = ImageSizeMode.ZoomImage,
                        ImageAlignment = _rollo ? ImageAlignment.MiddleCenter : ImageAlignment.MiddleLeft,
                        // Rollo: todo el ancho y centrado; hoja: a la izquierda.
                        BoundsF = new RectangleF(0, 0, _rollo ? _util : E(160f), altoLogo),
                    });
                    // El bitmap se libera junto con el reporte.
                    report.Disposed += (_, _) => logo.Dispose();
                    // The table starts 4 hundredths below the logo.
                    y = altoLogo + 4f;
                }

                // Encabezado como tabla y no como etiquetas sueltas.
                var t = NuevaTabla(y);
                // Both layouts below add rows to the same table t.
                var centro = TextAlignment.MiddleCenter;

                // Letterhead texts are trimmed, and blank ones are skipped.
                string membrete = _e.MembreteNombre.Trim();
                string datos    = _e.MembreteDatos.Trim();

                if (_rollo)
                {
                    // Encabezado del ticket: razón social centrada, datos,
                    // título centrado en negritas entre rayas y después los
                    // campos del documento.
                    if (membrete.Length > 0) Fila(t, Celda(membrete, _util, _pt + 2f, true, alineacion: centro));
                    if (datos.Length    > 0) Fila(t, Celda(datos, _util, _pt - 0.5f, color: Tenue, alineacion: centro));
                    // The spacer appears only when at least one letterhead row was printed.
                    if (membrete.Length + datos.Length > 0) Fila(t, Espacio(_util, 4f));

                    var titulo = Celda(_p.Titulo, _util, _pt + 3f, true, alineacion: centro);
                    // The title sits between a top and a bottom rule, with 3 units of extra
                    // padding above and below.
                    titulo.Borders = BorderSide.Top | BorderSide.Bottom;
                    titulo.BorderColor = Raya;
                    titulo.Padding = new PaddingInfo(2, 2, 3, 3, 96f);
                    Fila(t, titulo);

                    Aviso(t);

                    Fila(t, Espacio(_util, 3f));
                    // On the roll, the folio becomes the first field row, with its label; the
                    // sheet shows it next to the title instead.
                    var campos = CamposConDato(conFolio: true);
                    if (campos.Count > 0)
                    {
                        // The label column fits the widest "label:" in bold, capped at 45% of the
                        // width (see AnchoRotulo).
                        float anchoRotulo = AnchoRotulo(campos.Select(c => c.rotulo + ":"));

                        // Cada campo en su renglón: rótulo y valor en columnas.
                        foreach (var (rotulo, valor, fuerte) in campos)
                            Fila(t,
                                Celda(rotulo + ":", anchoRotulo, _pt, true, color: Tenue, alineacion: TextAlignment.TopLeft),
                                Celda(valor, _util - anchoRotulo, fuerte ? _pt + .5f : _pt, fuerte, alineacion: TextAlignment.TopLeft));
                    }

                    // Raya de cierre del encabezado antes del primer bloque.
                    var guarnicion = Espacio(_util, 4f);
                    // An empty spacer row whose bottom border draws the closing rule.
                    guarnicion.Borders = BorderSide.Bottom;
                    guarnicion.BorderColor = Raya;
                    Fila(t, guarnicion);
                }
                else
                {
                    if (membrete.Length > 0) Fila(t, Celda(membrete, _util, _pt + 2.5f, true));
                    if (datos.Length    > 0) Fila(t, Celda(datos, _util, _pt - 1f, color: Tenue));

                    // Sheet title size: 12 pt on narrow sheets (scale under 0.8), 14 pt otherwise;
                    // the folio is 2 pt smaller.
                    float sT = _k < 0.8f ? 12f : 14f;   // en escala con la hoja
                    // When the label is exactly "Folio", only the value is shown; otherwise the
                    // label goes in front, so "Orden" with folio "15" prints "Orden 15".
                    string folio = _p.RotuloFolio == "Folio"
                        ? _p.Folio
                        : $"{_p.RotuloFolio} {_p.Folio}";

                    // With a folio, the title takes 60% of the width and the right-aligned folio
                    // 40%; without one, the title takes the full width.
                    if (_p.Folio.Length > 0)
                        Fila(t,
                            Celda(_p.Titulo, _util * .6f, sT, true, color: Marca),
                            Celda(folio,     _util * .4f, sT - 2f, true, color: Marca, alineacion: TextAlignment.MiddleRight));
                    else
                        Fila(t, Celda(_p.Titulo, _util, sT, true, color: Marca));

                    Aviso(t);

                    // The folio is left out here because it is already printed beside the title.
                    var campos = CamposConDato(conFolio: false);
                    if (campos.Count > 0)
                    {
                        // Gap between the title block and the fields.
                        Fila(t, Espacio(_util, 6f));

                        // Dos campos por renglón: rótulo y valor cada uno.
                        float tit = _util * .17f;
                        float val = _util * .33f;

                        // Each row holds two label/value pairs, 17% + 33% + 17% + 33% = 100% of
                        // the width. With an odd count the last row gets an empty filler as wide
                        // as one pair, so 5 fields give 3 rows and the last has one pair plus the
                        // filler.
                        for (int i = 0; i < campos.Count; i += 2)
                        {
                            var (rot1, val1, _) = campos[i];
                            var celdas = new List<XRTableCell>
                            {
                                Celda(rot1 + ":", tit, _pt, true, color: Tenue),
                                Celda(val1, val, _pt)
                            };

                            if (i + 1 < campos.Count)
                            {
                                var (rot2, val2, _) = campos[i + 1];
                                celdas.Add(Celda(rot2 + ":", tit, _pt, true, color: Tenue));
                                celdas.Add(Celda(val2, val, _pt));
                            }
                            else celdas.Add(Celda(string.Empty, tit + val, _pt));

                            Fila(t, celdas.ToArray());
                        }
                    }
                }

                // Ends initialization and sets the table height to the sum of its row heights.
                CerrarTabla(t);
                banda.Controls.Add(t);
                // Band height is the logo offset plus the table plus a trailing gap of 2 (roll) or
                // 6 (sheet).
                banda.HeightF = y + t.HeightF + (_rollo ? 2f : 6f);
            }
            /// <summary>Marco del aviso de advertencia, opcional.</summary>
            private void Aviso(XRTable t)
            {
                // A blank warning adds nothing, and its detail is then skipped as well.
                if (_p.Aviso.Trim().Length == 0) return;

                // Hoja: tono suave con fondo; rollo: negro entre rayas.
                var (tinta, fondo) = ColorSemantico.Suave(ColorSemantico.Malo);
                // On the sheet, the text takes the second element of Suave's pair and the
                // background takes the first; on the roll, the text is black between rules, with
                // no background.
                var d = Celda(_p.Aviso.Trim(), _util, _pt + 1.5f, true, color: _rollo ? Color.Black : fondo, alineacion: TextAlignment.MiddleCenter);
                if (_rollo) { d.Borders = BorderSide.Top | BorderSide.Bottom; d.BorderColor = Color.Black; }
                else d.BackColor = tinta;
                Fila(t, d);

                // The detail line follows the warning in the same colors, at base size and without
                // bold.
                if (_p.AvisoDetalle.Trim().Length > 0)
                {
                    var n = Celda(_p.AvisoDetalle.Trim(), _util, _pt, color: _rollo ? Color.Black : fondo, alineacion: TextAlignment.MiddleCenter);
                    if (!_rollo) n.BackColor = tinta;
                    Fila(t, n);
                }
            }
            /// <summary>
            /// Campos del encabezado que traen dato, ya en orden. El folio va
            /// primero cuando se pide y lo hay.
            /// </summary>
            private List<(string rotulo, string valor, bool fuerte)> CamposConDato(bool conFolio)
            {
                // Keeps the order of _p.Campos. A null or blank value drops the field, and values
                // are trimmed. The folio, when requested and present, is added first under
                // RotuloFolio.
                var campos = new List<(string, string, bool)>();
                if (conFolio && _p.Folio.Trim().Length > 0)
                    campos.Add((_p.RotuloFolio, _p.Folio.Trim(), true));
                foreach (var c in _p.Campos)
                    if ((c.Valor ?? string.Empty).Trim().Length > 0)
                        campos.Add((c.Rotulo, c.Valor.Trim(), false));
                return campos;
            }
            /// <summary>
            /// Un bloque del cuerpo como subbanda con su propia tabla.
            /// </summary>
            private SubBand Bloque(BloquePapel b)
            {
                // The table starts 4 (roll) or 8 (sheet) below the subband top, which leaves a gap
                // between blocks. The subband height below includes this offset.
                var t = NuevaTabla(_rollo ? 4f : 8f);

                switch (b)
                {
                    case TablaPapel tabla:
                        // An empty table with neither a title nor a SiVacia message produces no
                        // subband. Otherwise it shows its title and, if set, the SiVacia text in
                        // the muted color.
                        if (tabla.Renglones.Count == 0)
                        {
                            if (tabla.Titulo.Length == 0 && tabla.SiVacia.Length == 0) return null;
                            TituloBloque(t, tabla.Titulo, tabla.Subtitulo);
                            if (tabla.SiVacia.Length > 0)
                                Fila(t, Celda(tabla.SiVacia, _util, _pt, color: Tenue));
                        }
                        else if (_rollo) TablaRollo(t, tabla);
                        else             TablaHoja(t, tabla);
                        break;

                    case ParesPapel pares:
                        // A pairs block is dropped only when it has no pairs and no title.
                        if (pares.Pares.Count == 0 && pares.Titulo.Length == 0) return null;
                        Pares(t, pares);
                        break;

                    case NotaPapel nota:
                        // A note is dropped only when both its text and its title are blank.
                        if (nota.Texto.Trim().Length == 0 && nota.Titulo.Length == 0) return null;
                        Nota(t, nota);
                        break;

                    // Block types not handled here are skipped silently.
                    default:
                        return null;
                }

                CerrarTabla(t);
                // Height covers the top offset plus the table. Non-table blocks are kept on one
                // page; tables may split across pages.
                return new SubBand
                {
                    HeightF        = t.TopF + t.HeightF,
                    KeepTogether   = b is not TablaPapel,
                    Controls       =
                    {
                        t,
                    }
                };
            }
            private void TituloBloque(XRTable t, string titulo, string subtitulo = "")
            {
                // A blank title prints nothing, and the subtitle is dropped with it.
                if (titulo.Trim().Length == 0) return;
                // Roll: the title is full width with a bottom rule, and the subtitle goes on its
                // own row below it.
                if (_rollo)
                {
                    var c = Celda(titulo.Trim(), _util, _pt + .5f, true);
                    c.Borders = BorderSide.Bottom; c.BorderColor = Raya;
                    Fila(t, c);
                    if (subtitulo.Trim().Length > 0)
                        Fila(t, Celda(subtitulo.Trim(), _util, _pt - .5f, false, color: Tenue));
                }
                else
                {
                    // Sheet: a title with a subtitle splits the row 40/60; a title alone takes the
                    // full width.
                    if (subtitulo.Trim().Length > 0)
                        Fila(t,
                            Celda(titulo.Trim(), _util * .4f, _pt + 1.5f, true, color: Marca),
                            Celda(subtitulo.Trim(), _util * .6f, _pt - .5f, false, color: Tenue));
                    else
                        Fila(t, Celda(titulo.Trim(), _util, _pt + 1.5f, true, color: Marca));
                }
            }
            // ------------------------------------------------------------
            // Tablas
            // ------------------------------------------------------------

            // Rollo: cada renglón se arma como líneas de lectura. Lo que trae
            // valor a la derecha va en dos columnas de anchos disjuntos; lo
            // demás ocupa todo el ancho, con su sangría.
            private void TablaRollo(XRTable t, TablaPapel tabla)
            {
                // Each source row becomes one or more table rows from r.Rollo, plus an optional
                // note row.
                TituloBloque(t, tabla.Titulo, tabla.Subtitulo);

                // Columna de valores: según el valor más ancho, con tope en la mitad.
                float anchoDer = 0f;
                // The right column fits the widest trimmed right-hand text plus 10 of padding. It
                // stays 0 when no line has right-hand text.
                foreach (var r in tabla.Renglones)
                    foreach (var l in r.Rollo)
                        if (l.Derecha.Trim().Length > 0)
                            anchoDer = Math.Max(anchoDer, Medir(l.Derecha.Trim(), _pt, l.Negrita) + 10f);
                // Capped at half the width and rounded up: a widest value of 83.2 becomes 93.2,
                // and on a usable width of 180 the cap makes it 90.
                anchoDer = (float)Math.Ceiling(Math.Min(anchoDer, _util * .5f));

                bool primero = true;
                foreach (var r in tabla.Renglones)
                {
                    bool cabeza = true;     // la primera línea del renglón lleva aire arriba
                    foreach (var l in r.Rollo)
                    {
                        // The first line of every row except the first gets 4 units of space above
                        // it; all other lines get 1.
                        int arriba = cabeza && !primero ? 4 : 1;

                        // Lines without right-hand text, or tables where no line had any, use one
                        // full-width cell.
                        if (l.Derecha.Trim().Length == 0 || anchoDer <= 0)
                        {
                            // Una sola línea, con todo el ancho.
                            Fila(t, Sangrar(Celda(l.Izquierda, _util, _pt, l.Negrita), l.Sangria, arriba));
                        }
                        else
                        {
                            // Dos columnas, con anchos disjuntos: el texto de la
                            // izquierda no invade el valor de la derecha.
                            Fila(t,
                                Sangrar(Celda(l.Izquierda, _util - anchoDer, _pt, l.Negrita), l.Sangria, arriba),
                                Sangrar(Celda(l.Derecha.Trim(), anchoDer, _pt, l.Negrita, alineacion: TextAlignment.TopRight), 0, arriba));
                        }
                        cabeza = false;
                    }

                    // The row note is indented one level deeper than the row's first line, half a
                    // point smaller in the muted color, and bold only when the row is an alert.
                    if (r.Nota.Trim().Length > 0)
                        Fila(t, Sangrar(
                            Celda(r.Nota.Trim(), _util, _pt - .5f, r.Alerta, Tenue),
                            1 + (r.Rollo.Count > 0 ? r.Rollo[0].Sangria : 0), 1));

                    primero = false;
                }
            }
            private void TablaHoja(XRTable t, TablaPapel tabla)
            {
                TituloBloque(t, tabla.Titulo, tabla.Subtitulo);

                var cols = tabla.Columnas;
                // Without columns, only the block title is printed.
                if (cols.Count == 0) return;

                // Widths per column, summing to the usable width.
                var anchos = Repartir(cols, tabla.Renglones);

                // Header row in the configured header colors. Right-aligned columns stay
                // right-aligned, checkbox columns are centered and all others are left-aligned.
                Fila(t, cols.Select((c, i) =>
                {
                    var cabecera = Celda(
                        c.Titulo, anchos[i], _pt - .5f, true,
                        color:     _e.Cfg.ColorCabeceraTexto,
                        alineacion: c.Derecha ? TextAlignment.MiddleRight
                                    : c.Casilla ? TextAlignment.MiddleCenter : TextAlignment.MiddleLeft);
                    cabecera.BackColor = _e.Cfg.ColorCabeceraFondo;
                    return cabecera;
                }).ToArray());

                // The growing column also carries the indentation of nested rows.
                int iCrece = IndiceCrece(cols);

                // Colors used for notes on alert rows.
                var (tintaAleta, fondoAleta) = ColorSemantico.Suave(ColorSemantico.Alerta);

                foreach (var r in tabla.Renglones)
                {
                    var celdas = new XRTableCell[cols.Count];
                    for (int i = 0; i < cols.Count; i++)
                    {
                        // Cells missing from a short row, or null, print empty. In the growing
                        // column, each nesting level adds 4 spaces, so level 2 prepends 8.
                        string v = i < r.Celdas.Count ? (r.Celdas[i] ?? string.Empty).Trim() : string.Empty;
                        // Sangría de subárbol: el nivel corre en la columna
                        // que crece.
                        if (i == iCrece && r.Nivel > 0) v = new string(' ', 4 * r.Nivel) + v;

                        // La columna Casilla se pinta como un recuadro vacío
                        // para marcar a mano.
                        var celda = cols[i].Casilla
                            ? Casilla(anchos[i])
                            : Celda(v, anchos[i], _pt, r.Negrita,
                                    alineacion: cols[i].Derecha ? TextAlignment.TopRight : TextAlignment.TopLeft);
                        // Text cells get a bottom rule; checkbox cells keep the full black border
                        // set by Casilla.
                        if (!cols[i].Casilla) { celda.Borders = BorderSide.Bottom; celda.BorderColor = Raya; }
                        celdas[i] = celda;
                    }
                    Fila(t, celdas);

                    // A row note spans all columns, one point smaller, bold and highlighted when
                    // the row is an alert.
                    if (r.Nota.Trim().Length > 0)
                    {
                        // Every line of the note is indented 4 spaces: "a\nb" becomes "    a\n
                        // b".
                        var nota = Celda("    " + r.Nota.Trim().Replace("\n", "\n    "),
                            _util, _pt - 1f, r.Alerta, r.Alerta ? fondoAleta : Tenue);
                        if (r.Alerta) nota.BackColor = tintaAleta;
                        Fila(t, nota);
                    }
                }
            }
            private XRTableCell Casilla(float ancho)
            {
                // Empty cell with a black border on all sides.
                var c = Celda(string.Empty, ancho, _pt);
                c.Borders = BorderSide.All;
                c.BorderColor = Color.Black;
                return c;
            }
            // ------------------------------------------------------------
            // Pares, nota y pie
            // ------------------------------------------------------------
            private void Pares(XRTable t, ParesPapel pares)
            {
                // Rollo: a todo el ancho; hoja: 60% del ancho útil.
                float ancho = _rollo ? _util : _util * .6f;

                // Hoja sin título: el bloque se alinea a la derecha.
                if (!_rollo && pares.Titulo.Trim().Length == 0)
                    t.LocationF = new DevExpress.Utils.PointFloat(_util - ancho, t.TopF);
                // On a sheet with no title, the table is moved so it ends at the right margin, at
                // 40% of the usable width.
                t.WidthF = ancho;

                // The title, if any, sits on a bottom rule and is 0.5 (roll) or 1.5 (sheet) points
                // over the base size.
                if (pares.Titulo.Trim().Length > 0)
                {
                    var c = Celda(pares.Titulo.Trim(), ancho, _pt + (_rollo ? .5f : 1.5f), true, color: Marca);
                    c.Borders = BorderSide.Bottom; c.BorderColor = Raya;
                    Fila(t, c);
                }

                // Columna de valores: según el valor más ancho, entre 25% y 50%.
                float anchoDer = 0f;
                // Measures each non-empty value with the size and weight it will be printed in,
                // plus 10 of padding.
                foreach (var p in pares.Pares)
                    if (p.Valor.Trim().Length > 0)
                        anchoDer = Math.Max(anchoDer, Medir(p.Valor.Trim(), p.Fuerte ? _pt + 1.5f : _pt, p.Fuerte || p.Negrita) + 10f);
                // Held between 25% and 50% of the block width: with a width of 462 and a widest
                // value of 60, the floor of 115.5 wins and rounds up to 116.
                anchoDer = (float)Math.Ceiling(Math.Min(Math.Max(anchoDer, ancho * .25f), ancho * .5f));

                foreach (var p in pares.Pares)
                {
                    // Strong pairs (totals) are 1.5 pt bigger, bold, and get 3 units of space
                    // above instead of 1.
                    float pt = p.Fuerte ? _pt + 1.5f : _pt;
                    bool negrita = p.Fuerte || p.Negrita;

                    // A pair without a value prints its label alone across the full width.
                    if (p.Valor.Trim().Length == 0)
                    {
                        // Subtítulo de sección: el rótulo solo.
                        Fila(t, Sangrar(
                            Celda(p.Etiqueta, ancho, pt, negrita),
                            p.Sangria, p.Fuerte ? 3 : 1));
                        continue;
                    }

                    var izq = Sangrar(Celda(p.Etiqueta, ancho - anchoDer, pt, negrita), p.Sangria, p.Fuerte ? 3 : 1);
                    var der = Sangrar(Celda(p.Valor.Trim(), anchoDer, pt, negrita, alineacion: TextAlignment.TopRight), 0, p.Fuerte ? 3 : 1);

                    if (p.Fuerte)
                    {
                        // Línea de total: raya arriba.
                        izq.Borders = der.Borders = BorderSide.Top;
                        // On the sheet, the total rule uses the accent color; on the roll it is
                        // black.
                        izq.BorderColor = der.BorderColor = _rollo ? Color.Black : Marca;
                    }

                    Fila(t, izq, der);
                }
            }
            private void Nota(XRTable t, NotaPapel nota)
            {
                // The title is printed even when the text is blank, which ends the note right
                // after it.
                TituloBloque(t, nota.Titulo);

                string texto = nota.Texto.Trim();
                if (texto.Length == 0) return;

                // Tenue is 1 pt smaller and muted, Grande 1 pt bigger, bold and centered, Alerta
                // bold, and any other style uses the base size.
                float pt = nota.Estilo == EstiloNota.Tenue  ? _pt - 1f
                         : nota.Estilo == EstiloNota.Grande ? _pt + 1f : _pt;
                bool bold = nota.Estilo is EstiloNota.Alerta or EstiloNota.Grande;
                var color = nota.Estilo == EstiloNota.Tenue ? Tenue : Color.Black;
                var alin = nota.Estilo == EstiloNota.Grande ? TextAlignment.MiddleCenter : TextAlignment.TopLeft;

                var (tintaAleta, fondoAleta) = ColorSemantico.Suave(ColorSemantico.Alerta);
                // Alerta takes the alert colors only on sheets; on the roll it stays black.
                if (nota.Estilo == EstiloNota.Alerta && !_rollo) color = fondoAleta;

                XRTableCell[] reng;
                if (nota.Rotulo.Trim().Length > 0)
                {
                    string rot = nota.Rotulo.Trim() + ":";
                    // The label column fits the bold label plus 10, up to 40% of the width; the
                    // text takes the rest.
                    float anchoRot = Math.Min(Medir(rot, pt, true) + 10f, _util * .4f);
                    reng = new[]
                    {
                        Celda(rot,  anchoRot,           pt, true, color: color),
                        Celda(texto, _util - anchoRot,  pt, bold, color: color, alineacion: alin),
                    };
                }
                else
                    reng = new[] { Celda(texto, _util, pt, bold, color: color, alineacion: alin) };

                if (nota.Estilo == EstiloNota.Alerta && !_rollo)
                    foreach (var c in reng) c.BackColor = tintaAleta;

                // On the roll, a large note is framed by rules above and below, since it has no
                // colors.
                if (nota.Estilo == EstiloNota.Grande && _rollo)
                {
                    foreach (var r in reng) { r.Borders = BorderSide.Top | BorderSide.Bottom; r.BorderColor = Color.Black; }
                }

                Fila(t, reng);
            }
            private void Pie(ReportFooterBand banda)
            {
                // Rule across the full width at the top of the report footer.
                var trazo = new XRLine
                {
                    Name      = NombreRayaFinal,
                    BoundsF   = new RectangleF(0, 4f, _util, 2f),
                    LineWidth = 1f,
                    ForeColor = Raya        // rayas de membrete en su tono neutro
                };
                banda.Controls.Add(trazo);

                // Content starts 8 below the rule.
                float y = 8f;

                if (_p.Firmas.Count > 0)
                {
                    if (_rollo)
                    {
                        float ancho = _util * .8f;   // rollo angosto: línea casi de orilla a orilla
                        float x0    = (_util - ancho) / 2f;
                        // Each signature adds 26 units of space, a black line and its name
                        // centered under the line; y advances by the label's height.
                        foreach (var f in _p.Firmas)
                        {
                            y += 26f;
                            banda.Controls.Add(new XRLine { BoundsF = new RectangleF(x0, y, ancho, 2f), LineWidth = 1f, ForeColor = Color.Black });
                            // Cada firma en su renglón.
                            var nombre = Etiqueta(f, x0, y + 3f, ancho, _pt - .5f, false, TextAlignment.TopCenter);
                            banda.Controls.Add(nombre); y += 3f + nombre.HeightF;
                        }
                    }
                    else
                    {
                        // The arrangement comes from FirmasDocumento: each entry carries a Renglon
                        // and Columna for its place, and the counts per row decide the column
                        // widths.
                        var rens = FirmasDocumento.Bloques(string.Join('|', _p.Firmas), (int)_util, 150);
                        int cuantos = FirmasDocumento.Renglones(rens);
                        for (int r = 0; r < cuantos; r++)
                        {
                            int en = FirmasDocumento.EnRenglon(rens, r);
                            // Rows with no signatures are skipped, which also avoids dividing by
                            // zero.
                            if (en <= 0) continue;
                            // The columns of a row share the width evenly, and each line is inset
                            // 14 on both sides. With 770 and 3 signatures, each column is about
                            // 256.7 and each line about 228.7.
                            float ancho = _util / en;
                            // Rows sit 50 apart, the first 40 below the current y, leaving room to
                            // sign above each line.
                            float yr    = y + 40f + r * 50f;

                            foreach (var f in rens.Where(x => x.Renglon == r))
                            {
                                float x0 = f.Columna * ancho;
                                banda.Controls.Add(new XRLine
                                {
                                    BoundsF   = new RectangleF(x0 + 14f, yr, ancho - 28f, 2f),
                                    LineWidth = 1f,
                                    ForeColor = Color.Black   // tinta pura para impresión
                                });
                                banda.Controls.Add(Etiqueta(f.Etiqueta, x0 + 14f, yr + 3f, ancho - 28f, _pt, true, TextAlignment.TopCenter));
                            }
                        }
                        // Moves y past all signature rows.
                        y += 40f + cuantos * 50f;
                    }
                }

                // Firma de producto (rollo): línea chica del sistema bajo las firmas.
                if (_rollo && _p.ConFirmaProducto)
                {
                    // Same name that FirmaAlFinal searches for in a report footer band.
                    y += 6f;
                    var lblFirma = new XRLabel
                    {
                        Name = "lblFirmaSistema",
                        Text = FirmaProducto.Texto(VersionImpresa.Actual),
                        BoundsF = new RectangleF(0, y, _util, 14f),
                        Font = Dx(_pt - 1.5f),
                        ForeColor = Color.Black,
                        TextAlignment = TextAlignment.MiddleCenter,
                        WordWrap = true, CanGrow = true, Multiline = true,
                    };
                    banda.Controls.Add(lblFirma);
                    // Grows the band by the label's initial height.
                    y += lblFirma.HeightF;
                }

                // The band height follows the last element, plus 2.
                banda.HeightF = y + 2f;
            }
            /// <summary>
            /// Footer text on the left and the page number in a right slot E(120) wide, both with a
            /// top rule and a fixed 6.5 pt size. The text is omitted when blank, while the page
            /// number is always shown.
            /// </summary>
            private void PieDePagina(PageFooterBand banda)
            {
                // Texto del pie a la izquierda y número de página a la derecha.
                if (_e.Pie.Trim().Length > 0)
                    banda.Controls.Add(new XRLabel
                    {
                        Text          = _e.Pie.Trim(),
                        BoundsF       = new RectangleF(0, 2f, _util - E(120f), 14f),
                        Font          = Dx(6.5f),
                        ForeColor     = EstiloImpreso.Tenue,
                        TextAlignment = TextAlignment.MiddleLeft,
                        WordWrap      = false,
                        Borders       = BorderSide.Top,
                        BorderColor   = EstiloImpreso.Raya
                    });

                banda.Controls.Add(new XRPageInfo
                {
                    PageInfo            = PageInfo.NumberOfTotal,
                    TextFormatString    = "Página {0} de {1}",
                    BoundsF             = new RectangleF(_util - E(120f), 2f, E(120f), 14f),
                    Font                = Dx(6.5f, true),
                    ForeColor           = EstiloImpreso.Tenue,
                    TextAlignment       = TextAlignment.MiddleRight,
                    Borders             = BorderSide.Top,
                    BorderColor         = EstiloImpreso.Raya
                });

                // Fixed height: both controls end at 16.
                banda.HeightF = 18f;
            }

            // ------------------------------------------------------------
            // Medición y reparto
            // ------------------------------------------------------------

            /// <summary>
            /// La columna que crece: la primera marcada <c>Crece</c>; si no, la
            /// de más peso.
            /// </summary>
            private static int IndiceCrece(IReadOnlyList<ColumnaPapel> cols)
            {
                // The first column flagged Crece wins. Otherwise it is the heaviest column, with
                // ties going to the earliest, and 0 when the list is empty.
                for (int i = 0; i < cols.Count; i++) if (cols[i].Crece) return i;
                int p = 0;
                for (int i = 1; i < cols.Count; i++) if (cols[i].Peso > cols[p].Peso) p = i;
                return p;
            }
            /// <summary>
            /// Reparte el ancho útil: cada columna mide al menos su palabra más
            /// ancha, del título o de los renglones; la que crece toma el resto.
            /// </summary>
            private float[] Repartir(IReadOnlyList<ColumnaPapel> cols, IReadOnlyList<RenglonPapel> renglones)
            {
                int iCrece = IndiceCrece(cols);
                // Clamped to at least 1, so all-zero weights do not divide by zero.
                float sum = Math.Max(1f, cols.Sum(c => c.Peso));
                var anchos = new float[cols.Count];
                for (int i = 0; i < cols.Count; i++)
                {
                    // The growing column is skipped here; it gets the remainder at the end.
                    if (i == iCrece)
                        continue;   // la que crece no se acota

                    float requerido = PalabraMasAncha(cols[i].Titulo, _pt - .5f, true);
                    foreach (var r in renglones)
                        if (i < r.Celdas.Count)
                            requerido = Math.Max(requerido, PalabraMasAncha(r.Celdas[i], _pt, r.Negrita));

                    // The larger of the column's weighted share and its widest word plus 10,
                    // rounded up. With a width of 770 and weights 1, 2 and 1, the first column's
                    // share is 192.5; a widest word of 40 needs 50, so its width is 193.
                    anchos[i] = (float)Math.Ceiling(Math.Max(cols[i].Peso / sum * _util, requerido + 10f));
                }

                // Si las demás dejan menos del 20% a la que crece, se acotan
                // en proporción.
                float otros = anchos.Sum();
                // When the fixed columns leave the growing one less than 20% of the width, they
                // are scaled and floored down. For 770, fixed columns summing to 700 leave 70,
                // which is under 154, so each is multiplied by 616/700 = 0.88.
                float margen = _util * .2f;
                if (_util - otros < margen && otros > 0)
                {
                    float f = (_util - margen) / otros;
                    for (int i = 0; i < anchos.Length; i++)
                        if (i != iCrece) anchos[i] = (float)Math.Floor(anchos[i] * f);
                }

                // The growing column takes the remainder, which after the step above is never
                // below 20% of the usable width.
                anchos[iCrece] = _util - anchos.Where((_, i) => i != iCrece).Sum();
                return anchos;
            }
            /// <summary>
            /// Ancho mínimo de una columna: lo que mide su palabra más ancha,
            /// para que ninguna palabra se parta.
            /// </summary>
            private float PalabraMasAncha(string texto, float pt, bool negrita)
            {
                // Blank text needs no width. Words are split on spaces and newlines, so the widest
                // single word sets the minimum.
                if (string.IsNullOrWhiteSpace(texto)) return 0f;
                return texto.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Max(p => Medir(p, pt, negrita));
            }
            private float Medir(string texto, float pt, bool negrita)
            {
                // The measured width in inches times 100 gives hundredths of an inch.
                // GenericTypographic leaves out the extra padding MeasureString adds by default.
                var f = EstiloImpreso.Fuente(_familia, pt, negrita ? FontStyle.Bold : FontStyle.Regular);
                return _g.MeasureString(texto, f, PointF.Empty, StringFormat.GenericTypographic).Width
                     * 100f;
            }
            /// <summary>
            /// Widest bold label plus 10, capped at 45% of the usable width and rounded up; no
            /// labels gives 10.
            /// </summary>
            private float AnchoRotulo(IEnumerable<string> rotulos)
                => (float)Math.Ceiling(Math.Min(
                    (rotulos.Select(r => Medir(r, _pt, true)).DefaultIfEmpty(0).Max()) + 10f,
                    _util * .45f));
            /// <summary>
            /// Scales sheet sizes thought out for a width of 770: at a scale of 0.8, E(120) is 96.
            /// </summary>
            private float E(float centesimas) => centesimas * _k;
            private DevExpress.Drawing.DXFont Dx(float pt, bool negrita = false)
                => EstiloImpreso.FuenteDx(_familia, pt, negrita);
            /// <summary>
            /// Begins initialization; every table built here must end with CerrarTabla, which
            /// closes it and sets its height.
            /// </summary>
            private XRTable NuevaTabla(float y)
            {
                var t = new XRTable { LocationF = new DevExpress.Utils.PointFloat(0, y), WidthF = _util };
                t.BeginInit();
                return t;
            }
            /// <summary>
            /// The height is the sum of the rows' initial heights; cells that can grow may still
            /// make rows taller at print time.
            /// </summary>
            private static void CerrarTabla(XRTable t) { t.EndInit(); t.HeightF = t.Rows.Cast<XRTableRow>().Sum(r => r.HeightF); }
            private XRTableRow Fila(XRTable t, params XRTableCell[] celdas)
            {
                // Needs at least one cell. The row height follows the largest font among the
                // cells.
                float pt = celdas.Max(c => c.Font?.Size ?? _pt);
                // Points to hundredths, times 1.35 for line spacing, rounded up, plus 2: 8.5 pt
                // gives 11.81 × 1.35 = 15.94, so the row is 18.
                var r = new XRTableRow { HeightF = (float)Math.Ceiling(pt * 100f / 72f * 1.35f) + 2f };
                r.Cells.AddRange(celdas);
                t.Rows.Add(r);
                return r;
            }
            /// <summary>
            /// The font size is chosen so that Fila's height formula comes back close to alto: alto
            /// 4 gives about 2.06 pt and a row of 6. The size never goes below 1 pt.
            /// </summary>
            private XRTableCell Espacio(float ancho, float alto)
                => new() { Text = string.Empty, WidthF = ancho,
                           Font = Dx(Math.Max(1f, alto * 72f / 100f / 1.4f)),
                           Padding = new PaddingInfo(0, 0, 0, 0, 96f),
                           Borders = BorderSide.None };
            /// <summary>
            /// Celda de texto: crece con su contenido y parte renglones.
            /// </summary>
            private XRTableCell Celda(string texto, float ancho, float pt, bool negrita = false,
                Color? color = null, TextAlignment alineacion = TextAlignment.TopLeft)
            {
                // Null text prints empty. The text wraps and the cell can grow, so long text makes
                // the row taller.
                var c = new XRTableCell
                {
                    Text          = texto ?? string.Empty,
                    WidthF        = ancho,
                    Font          = Dx(pt, negrita),
                    ForeColor     = color ?? Color.Black,
                    TextAlignment = alineacion,
                    Padding       = new PaddingInfo(2, 2, 1, 1, 96f),
                    Borders       = BorderSide.None,
                    WordWrap      = true,
                    CanGrow       = true,
                    Multiline     = true,
                };
                return c;
            }
            /// <summary>
            /// Sangría por niveles a la izquierda y aire arriba, en centésimas.
            /// </summary>
            private XRTableCell Sangrar(XRTableCell c, int niveles, int arriba)
            {
                // Each level indents by _pt points turned into hundredths, on top of the base 2 of
                // padding: at 7.5 pt, 2 levels give 15 pt, which is 20.83, rounds to 21, for 23 in
                // all. Negative levels count as 0.
                int izq = 2 + (int)Math.Round(Math.Max(0, niveles) * 2f * _pt * 0.5f / 72f * 100f);
                c.Padding = new PaddingInfo(izq, 2, arriba, 1, 96f);
                return c;
            }
            /// <summary>
            /// Etiqueta suelta (no de tabla) para las firmas: el mismo estilo
            /// del cuerpo del papel (alto por contenido y word-wrap).
            /// </summary>
            private XRLabel Etiqueta(string texto, float x, float y, float ancho, float pt, bool negrita, TextAlignment alineacion)
                => new() { Text = texto,
                           BoundsF = new RectangleF(x, y, ancho, (float)Math.Ceiling(pt * 100f / 72f * 1.35f) + 2f),
                           Font = Dx(pt, negrita), ForeColor = Color.Black,
                           TextAlignment = alineacion, WordWrap = true, CanGrow = true, Multiline = true };
        }
    }
}
