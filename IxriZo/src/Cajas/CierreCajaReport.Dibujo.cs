/*
 * Draws the cash-close report for roll paper as DevExpress labels stacked down a band, and reads
 * the store, folio-range and payment data that feeds it. Every drawing helper takes the current
 * vertical position y, adds labels at it and returns the next free y, so the caller chains the
 * calls in the order the lines should print. Widths are measured as character count times the
 * fixed width of one character from _papel. This matches the monospaced Consolas font that
 * MakeLabel uses. Query helpers catch their own errors and return a placeholder or an empty result
 * instead of throwing.
 */
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Cajas
{
    public sealed partial class CierreCajaReport : XtraReport
    {
        /// <summary>
        /// Draws one grouped section: a title with accents removed, then one line per group, then a
        /// footer with units, subtotal and returns. A non-empty section notice replaces the whole
        /// body. The section counts as empty only when there are no rows, no return lines and no
        /// return notice.
        /// </summary>
        private float AgrupadoRollo(Band header, SeccionAgrupadaCorte sec, float y)
        {
            y = AddSeparator(header, y);
            y = AddText(header, SinAcentos(sec.Titulo) + ":", y, true);
            if (!string.IsNullOrEmpty(sec.Aviso))
                return AddText(header, sec.Aviso, y);

            var dev = sec.Devoluciones;
            if (sec.Filas.Rows.Count == 0 && dev.Renglones == 0 && string.IsNullOrEmpty(dev.Aviso))
                return AddText(header, "Sin operaciones", y);

            foreach (DataRow fila in sec.Filas.Rows)
            {
                // When the center column of a terna is too narrow, the group name gets its own
                // line and quantity and total go on an indented pair below it; otherwise all three
                // share one line.
                string grupo = fila["Grupo"]?.ToString() ?? string.Empty;
                string cant = ToDec(fila["Cantidad"]).ToString("N2", CultureInfo.CurrentCulture);
                string total = Money(ToDec(fila["Total"]));
                if (ArticuloEnRenglonPropio)
                {
                    y = AddText(header, grupo, y);
                    y = AddPair(header, "  " + cant, total, y);
                }
                else
                {
                    y = AddTerna(header, cant, grupo, total, y);
                }
            }

            // The footer totals come from columns repeated on the rows, not from summing the rows
            // shown, so they still cover groups left out of the listing.
            var (renglones, cantidad, subtotal) = PieAgrupado(sec);
            y = AddSeparator(header, y);
            // Example: 20 rows shown out of 35 total prints "(listado recortado: 20 de 35 ...)"
            // before the units line.
            if (renglones > sec.Filas.Rows.Count)
                y = AddText(header, $"  (listado recortado: {sec.Filas.Rows.Count} de {renglones} {sec.Plural})", y);
            y = AddPair(header, $"  Unidades ({renglones} {sec.Plural})", cantidad.ToString("N2", CultureInfo.CurrentCulture), y);
            y = AddPair(header, "  Subtotal vendido", Money(subtotal), y);
            return PieDevoluciones(header, dev, subtotal, y);
        }

        /// <summary>
        /// When the returns carry a notice, their amount is not subtracted and the subtotal is
        /// printed as the total. Otherwise the returns total is shown negated and subtracted.
        /// Example: subtotal 1,000 with returns of 150 prints -150 and a net of 850.
        /// </summary>
        private float PieDevoluciones(Band header, DevolucionesCorte dev, decimal subtotal, float y)
        {
            if (!string.IsNullOrEmpty(dev.Aviso))
            {
                y = AddText(header, "  " + dev.Aviso, y);
                return AddPair(header, "  = Total (sin restar devoluciones)", Money(subtotal), y, true);
            }
            y = AddPair(header, "  (-) Devoluciones (" + dev.Cantidad.ToString("N2", CultureInfo.CurrentCulture) + " u.)", Money(-dev.Total), y);
            return AddPair(header, "  = Total neto", Money(subtotal - dev.Total), y, true);
        }

        /// <summary>
        /// Reads Renglones, CantGeneral and TotalGeneral from the first row only, so the query must
        /// put the grand totals on that row; with no rows it returns zeros.
        /// </summary>
        internal static (int Renglones, decimal Cantidad, decimal Total) PieAgrupado(SeccionAgrupadaCorte sec)
        {
            if (sec.Filas.Rows.Count == 0)
                return (0, 0m, 0m);
            DataRow fila = sec.Filas.Rows[0];
            return (Convert.ToInt32(fila["Renglones"], CultureInfo.InvariantCulture),
                    ToDec(fila["CantGeneral"]),
                    ToDec(fila["TotalGeneral"]));
        }

        /// <summary>
        /// Sin acentos (NFD quitando marcas).
        /// </summary>
        private static string SinAcentos(string s)
        {
            // Decomposes to FormD so each accented letter splits into base letter plus combining
            // mark, drops the NonSpacingMark characters, then recomposes. Example: "Categoría"
            // becomes "Categoria".
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s.Normalize(System.Text.NormalizationForm.FormD))
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Sección de MOVIMIENTOS en forma de rollo: "Hora Forma ▸ Monto" y el folio/motivo
        /// debajo sangrado.
        /// </summary>
        private float MovimientosRollo(Band header, string titulo, DataTable movs, string etiquetaTotal, float y)
        {
            // A null table draws nothing and leaves y as it was, while an empty table still prints
            // the title and "Sin operaciones".
            if (movs == null)
                return y;
            y = AddSeparator(header, y);
            y = AddText(header, titulo, y, true);
            if (movs.Rows.Count == 0)
                return AddText(header, "Sin operaciones", y);

            foreach (DataRow mov in movs.Rows)
            {
                y = AddPair(header, $"{mov["Hora"]}  {mov["FormaPago"]}", Money(ToDec(mov["Monto"])), y);
                string folio = mov["Folio"]?.ToString() ?? string.Empty;
                string motivo = mov["Motivo"]?.ToString() ?? string.Empty;
                // Builds the indented detail line. Folio "12" with motivo "ajuste" gives "#12
                // ajuste", folio alone gives "#12", motivo alone is printed as is, and when both
                // are blank no detail line is drawn.
                string detalle = string.IsNullOrWhiteSpace(folio)
                    ? motivo
                    : string.IsNullOrWhiteSpace(motivo) ? "#" + folio : "#" + folio + "  " + motivo;
                if (!string.IsNullOrWhiteSpace(detalle))
                    y = AddText(header, "  " + detalle, y);
            }

            // Sums Monto through ToDec, so values that cannot be parsed add zero; the count
            // printed beside the label is the number of rows.
            decimal total = movs.AsEnumerable().Sum(r => ToDec(r["Monto"]));
            y = AddSeparator(header, y);
            return AddPair(header, $"  = {etiquetaTotal} ({movs.Rows.Count})", Money(total), y, true);
        }

        private float AnchoCaracter => _papel.AnchoCaracter;

        /// <summary>
        /// Scales a size given for 8-point paper to the paper's own point size: with Puntos at 10,
        /// Pt(13f) gives 16.25.
        /// </summary>
        private float Pt(float aOchoPuntos) => aOchoPuntos * _papel.Puntos / 8f;

        // Renglón "terna" cantidad ▸ artículo ▸ total: 32% del ancho a la DERECHA (total)
        // y 20% a la IZQUIERDA (cantidad); el centro se queda con el resto.
        private int AnchoCentroTerna =>
            _papel.Util - (int)(_papel.Util * PropTernaDer) - (int)(_papel.Util * PropTernaIzq);

        /// <summary>
        /// True when the center column holds fewer than 18 characters, which switches grouped rows
        /// to the two-line layout.
        /// </summary>
        private bool ArticuloEnRenglonPropio => AnchoCentroTerna < 18f * AnchoCaracter;

        private float AddCenter(Band band, string text, float y, bool bold = false, float fontSize = 0f)
        {
            // A zero or negative size means the default of Pt(8.5f). The label is Pt(15f) tall but
            // y only advances Pt(14f), like the other helpers whose labels are one point taller
            // than their step.
            if (fontSize <= 0f)
                fontSize = Pt(8.5f);
            band.Controls.Add(MakeLabel(text, 0f, y, _papel.Util, Pt(15f), bold, fontSize, TextAlignment.MiddleCenter));
            return y + Pt(14f);
        }

        private float AddText(Band band, string text, float y, bool bold = false)
        {
            // Blank text draws nothing and returns y unchanged. Text wider than the usable width
            // is handed to AddTextEnvuelto, which calls back here for each piece.
            if (string.IsNullOrWhiteSpace(text))
                return y;
            if (!CabeEn(text, _papel.Util))
                return AddTextEnvuelto(band, text, y, bold);
            band.Controls.Add(MakeLabel(text, 0f, y, _papel.Util, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            return y + Pt(13f);
        }

        private float AddTextEnvuelto(Band band, string text, float y, bool bold = false)
        {
            if (string.IsNullOrWhiteSpace(text))
                return y;
            // The line length in characters never drops below 8, even on very narrow paper.
            int maxCar = Math.Max(8, (int)(_papel.Util / AnchoCaracter));
            if (text.Length <= maxCar)
                return AddText(band, text, y, bold);

            string resto = text.Trim();
            while (resto.Length > 0)
            {
                if (resto.Length <= maxCar)
                {
                    y = AddText(band, resto, y, bold);
                    break;
                }
                // Breaks at the last space at or before index maxCar-1, or cuts hard at maxCar
                // when there is none. Example with maxCar 10: "VENTA DE CONTADO" finds the space
                // at 8 and prints "VENTA DE", then "CONTADO".
                int corte = resto.LastIndexOf(' ', maxCar - 1);
                if (corte <= 0)
                    corte = maxCar;
                y = AddText(band, resto.Substring(0, corte).TrimEnd(), y, bold);
                resto = resto.Substring(corte).TrimStart();
            }
            return y;
        }

        private float AddPair(Band band, string caption, string value, float y, bool bold = false)
        {
            // Value fits its column but the caption does not: the value gets a column exactly as
            // wide as its text plus one character, and the caption takes the rest of the line if
            // both fit together. Example: character width 6, Util 200, "$1,234.00" gives a 60-wide
            // value and a 140-wide caption.
            if (CabeEn(value, _papel.AnchoValor) && !CabeEn(caption, _papel.AnchoCaption))
            {
                float anchoValor = (value?.Length ?? 0) * AnchoCaracter + AnchoCaracter;
                if (CabeEn(caption + " " + value, _papel.Util))
                {
                    band.Controls.Add(MakeLabel(caption, 0f, y, _papel.Util - anchoValor, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
                    band.Controls.Add(MakeLabel(value ?? string.Empty, _papel.Util - anchoValor, y, anchoValor, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
                    return y + Pt(13f);
                }
                // When even the combined text is too wide, the caption wraps on its own lines and
                // the value goes right-aligned on the line after it.
                y = AddTextEnvuelto(band, caption, y, bold);
                band.Controls.Add(MakeLabel(value ?? string.Empty, 0f, y, _papel.Util, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
                return y + Pt(13f);
            }
            // A value too wide for its column goes right-aligned across the full width on the line
            // under the caption.
            if (!CabeEn(value, _papel.AnchoValor))
            {
                y = AddText(band, caption, y, bold);
                band.Controls.Add(MakeLabel(value, 0f, y, _papel.Util, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
                return y + Pt(13f);
            }
            // Normal case: caption and value sit side by side in the fixed caption and value
            // columns from _papel.
            band.Controls.Add(MakeLabel(caption, 0f, y, _papel.AnchoCaption, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel(value, _papel.AnchoCaption, y, _papel.AnchoValor, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
            return y + Pt(13f);
        }

        /// <summary>
        /// Null text counts as zero characters, so it always fits.
        /// </summary>
        private bool CabeEn(string texto, float ancho) => (texto?.Length ?? 0) * AnchoCaracter <= ancho;

        private string FechaEnLetra(DateTime fecha)
        {
            // Uses the document date culture; falls back to the abbreviated month name when the
            // full one does not fit the line.
            string larga = fecha.ToString("dddd, dd MMMM yyyy", FormatoFechaDocumento.Cultura);
            if (!CabeEn(larga, _papel.Util))
                return fecha.ToString("dddd, dd MMM yyyy", FormatoFechaDocumento.Cultura);
            return larga;
        }

        /// <summary>
        /// Only the left and center parts are checked against their columns. If either overflows,
        /// both are joined into one wrapped line, and the right part goes right-aligned across the
        /// full width on the next line.
        /// </summary>
        private float AddTerna(Band band, string izq, string centro, string der, float y, bool bold = false)
        {
            int anchoDer = (int)(_papel.Util * PropTernaDer);
            int anchoIzq = (int)(_papel.Util * PropTernaIzq);
            int anchoCentro = _papel.Util - anchoDer - anchoIzq;
            if (!CabeEn(izq, anchoIzq) || !CabeEn(centro, anchoCentro))
            {
                y = AddTextEnvuelto(band, ((izq ?? string.Empty) + " " + (centro ?? string.Empty)).Trim(), y, bold);
                band.Controls.Add(MakeLabel(der ?? string.Empty, 0f, y, _papel.Util, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
                return y + Pt(13f);
            }
            band.Controls.Add(MakeLabel(izq, 0f, y, anchoIzq, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel(centro, anchoIzq, y, anchoCentro, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            band.Controls.Add(MakeLabel(der, anchoIzq + anchoCentro, y, anchoDer, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
            return y + Pt(13f);
        }

        /// <summary>
        /// Desglose de OPERACIONES en rollo, con la forma de pago en columna o debajo
        /// del renglón cuando no cabe a lo ancho.
        /// </summary>
        private float AddOperacionesConFormaPago(Band band, List<OperacionCorte> operaciones, float y)
        {
            // DesgloseOperacionesRollo.Repartir decides from the usable width and the formatted
            // rows whether the payment form fits as a fourth column.
            var renglones = operaciones
                .Select(o => new DesgloseOperacionesRollo.Renglon(o.Hora, o.Folio, Money(o.Total), o.FormaPago))
                .ToList();
            var columnas = DesgloseOperacionesRollo.Repartir(_papel.Util, AnchoCaracter, PropTernaIzq, PropTernaDer, renglones);
            if (columnas.FormaEnColumna)
            {
                y = AddCuarteta(band, columnas, "Hora", "Folio", "Total", "F.P.", y, true);
                foreach (var r in renglones)
                    y = AddCuarteta(band, columnas, r.Hora, r.Folio, r.Total, r.Forma, y);
                return y;
            }

            // Without a form column, each operation prints as a Hora/Folio/Total terna. The text
            // from RenglonPropio then follows on its own line, right-aligned when it fits and
            // wrapped otherwise. An empty result adds no line.
            y = AddTerna(band, "Hora", "Folio", "Total", y, true);
            foreach (var r in renglones)
            {
                y = AddTerna(band, r.Hora, r.Folio, r.Total, y);
                string forma = DesgloseOperacionesRollo.RenglonPropio(r.Forma);
                if (forma.Length == 0)
                    continue;
                if (!CabeEn(forma, _papel.Util))
                {
                    y = AddTextEnvuelto(band, forma, y);
                }
                else
                {
                    band.Controls.Add(MakeLabel(forma, 0f, y, _papel.Util, Pt(14f), false, Pt(8f), TextAlignment.MiddleRight));
                    y += Pt(13f);
                }
            }
            return y;
        }

        /// <summary>
        /// Cuarteta Hora + Folio + Total + FormaPago, en el mismo orden que el desglose.
        /// </summary>
        private float AddCuarteta(Band band, DesgloseOperacionesRollo.Columnas c, string hora, string folio, string total, string forma, float y, bool bold = false)
        {
            // x accumulates each column width, so the four columns start where the previous one
            // ends and use the widths Repartir computed.
            float x = 0f;
            band.Controls.Add(MakeLabel(hora, x, y, c.Hora, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            x += c.Hora;
            band.Controls.Add(MakeLabel(folio, x, y, c.Folio, Pt(14f), bold, Pt(8f), TextAlignment.MiddleLeft));
            x += c.Folio;
            band.Controls.Add(MakeLabel(total, x, y, c.Total, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
            x += c.Total;
            band.Controls.Add(MakeLabel(forma ?? string.Empty, x, y, c.Forma, Pt(14f), bold, Pt(8f), TextAlignment.MiddleRight));
            return y + Pt(13f);
        }

        private float AddSeparator(Band band, float y)
        {
            // The rule is _papel.Guiones dashes long and is drawn as a normal text line.
            band.Controls.Add(MakeLabel(new string('-', _papel.Guiones), 0f, y, _papel.Util, Pt(14f), false, Pt(8f), TextAlignment.MiddleLeft));
            return y + Pt(13f);
        }

        private float AddFirma(Band band, string leyenda, float y)
        {
            // The signature line is four sevenths of the dash count, using integer division, with
            // a floor of 24: 48 dashes give 27 underscores.
            y = AddText(band, new string('_', Math.Max(24, _papel.Guiones * 4 / 7)), y);
            return AddText(band, leyenda, y);
        }

        private static XRLabel MakeLabel(string text, float x, float y, float w, float h, bool bold, float fontSize, TextAlignment align)
        {
            // Consolas is monospaced, which is what the per-character width checks rely on.
            // WordWrap off and CanGrow off mean the label neither wraps nor grows, so callers
            // measure and split text before drawing it.
            return new XRLabel
            {
                Text = text,
                BoundsF = new RectangleF(x, y, w, h),
                Font = new Font("Consolas", fontSize, bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlignment = align,
                Multiline = true,
                WordWrap = false,
                CanGrow = false
            };
        }

        private string Money(decimal value)
        {
            // Formats with "N2" in the current culture behind a "$" sign; when amounts are hidden
            // every amount becomes the same placeholder.
            if (!_ocultaImportes)
                return "$" + value.ToString("N2");
            return "——";
        }

        private static string RangoFolios(string ini, string fin, string fallback)
        {
            // Returns the fallback only when both ends are blank; a single blank end shows as a
            // dash, as in "— al 120".
            if (string.IsNullOrWhiteSpace(ini) && string.IsNullOrWhiteSpace(fin))
                return fallback;
            string desde = string.IsNullOrWhiteSpace(ini) ? "—" : ini;
            string hasta = string.IsNullOrWhiteSpace(fin) ? "—" : fin;
            return desde + " al " + hasta;
        }

        private static DateTime ToDate(object value)
        {
            // Null, DBNull and text that does not parse all fall back to
            // HorarioSistema.AhoraDelServidorOLocal() instead of failing.
            if (value == null || value is DBNull)
                return HorarioSistema.AhoraDelServidorOLocal();
            if (value is DateTime fecha)
                return fecha;
            if (!DateTime.TryParse(value.ToString(), out var parsed))
                return HorarioSistema.AhoraDelServidorOLocal();
            return parsed;
        }

        private static decimal ToDec(object value)
        {
            // Parses the value's text in the current culture, so null, DBNull and unparseable text
            // all become 0.
            if (value == null || value is DBNull)
                return 0m;
            if (!decimal.TryParse(value.ToString(), out var d))
                return 0m;
            return d;
        }

        /// <summary>
        /// Gives other classes in the assembly access to ToStr.
        /// </summary>
        internal static string ToStrRep(DataRow row, params string[] names) => ToStr(row, names);

        private static string ToStr(DataRow row, params string[] names)
        {
            // The first listed column that exists wins even when its value is blank; later names
            // are alternates for tables that lack the earlier columns.
            foreach (string name in names)
            {
                if (row.Table.Columns.Contains(name))
                    return row[name]?.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        private static (string Nombre, string Direccion, string Contacto, string Rfc) ObtenerInfoTienda(EmpresaIdentidad empresa)
        {
            string nombre = string.Empty;
            string direccion = string.Empty;
            string contacto = string.Empty;
            string rfc = string.Empty;
            try
            {
                // Uses the current user's store when there is a user, otherwise Program.IdTienda.
                int idTienda = Program.UsuarioActual?.IdTienda ?? Program.IdTienda;
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT TOP 1 * FROM Tiendas WHERE IdTienda = @IdTienda", cn))
                {
                    cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                    var dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    if (dt.Rows.Count > 0)
                    {
                        DataRow row = dt.Rows[0];
                        nombre = ToStr(row, "Nombre", "Descripcion", "Tienda");
                        direccion = ToStr(row, "Direccion", "Domicilio");
                        string colonia = ToStr(row, "Colonia", "Barrio");
                        string ciudad = ToStr(row, "Ciudad", "Municipio");
                        string cp = ToStr(row, "CP", "CodigoPostal");
                        string tel = ToStr(row, "Telefono", "Tel");
                        rfc = ToStr(row, "RFC");
                        // Joins locality, city, postal code and phone with single spaces,
                        // prefixing "CP " and "Tel." to the ones present.
                        contacto = string.Join(" ", new[]
                        {
                            string.IsNullOrWhiteSpace(colonia) ? string.Empty : colonia,
                            string.IsNullOrWhiteSpace(ciudad) ? string.Empty : ciudad,
                            string.IsNullOrWhiteSpace(cp) ? string.Empty : "CP " + cp,
                            string.IsNullOrWhiteSpace(tel) ? string.Empty : "Tel." + tel
                        }).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed read is only logged at debug level; the empty fields then fall back to
                // the company identity below.
                AppLogger.Debug("[CierreCajaReport.InfoTienda] " + ex.Message);
            }

            if (string.IsNullOrWhiteSpace(nombre))
                nombre = Primero(Program.UsuarioActual?.NombreTienda, empresa?.RazonSocial, "TIENDA");
            if (string.IsNullOrWhiteSpace(direccion))
                direccion = Primero(empresa?.Direccion);
            if (string.IsNullOrWhiteSpace(rfc))
                rfc = Primero(empresa?.RFC);
            if (string.IsNullOrWhiteSpace(contacto))
            {
                // The fallback contact joins the company phone and email with two spaces.
                contacto = string.Join("  ", new[]
                {
                    string.IsNullOrWhiteSpace(empresa?.Telefono) ? string.Empty : "Tel." + empresa.Telefono,
                    Primero(empresa?.Correo)
                }).Trim();
            }
            return (nombre, direccion, contacto, rfc);
        }

        private static string Primero(params string[] valores)
        {
            // Returns the first non-blank value, trimmed, or an empty string when none qualifies
            // or none is passed.
            foreach (string v in valores)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    return v.Trim();
            }
            return string.Empty;
        }

        private static string ObtenerRango(string tabla, string campoFolio, string campoFecha, DateTime desde, DateTime hasta, string whereExtra, int? idCaja = null, int? idTienda = null)
        {
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    string filtroCaja = FiltroCaja(cn, tabla, string.Empty, idCaja, idTienda);
                    // The table and column names are placed in brackets and spliced into the SQL,
                    // and whereExtra is inserted as raw SQL text, so all three must be fixed
                    // strings from code. MIN and MAX act on the folio cast to text, so they
                    // compare as text: "9" sorts after "10".
                    string sql = $@"
SELECT
    MIN(CAST([{campoFolio}] AS nvarchar(80))) AS MinF,
    MAX(CAST([{campoFolio}] AS nvarchar(80))) AS MaxF,
    COUNT(1) AS Total
FROM [{tabla}]
WHERE {FiltroFechaTabla(cn, tabla, campoFecha, string.Empty)}
  AND ({whereExtra}){filtroCaja}";
                    using (var cmd = new SqlCommand(sql, cn))
                    {
                        // @Desde and @Hasta are added in every case, and the store and register
                        // parameters are added by AddParamsCaja to match the filter built above.
                        cmd.Parameters.AddWithValue("@Desde", desde);
                        cmd.Parameters.AddWithValue("@Hasta", hasta);
                        AddParamsCaja(cmd, idCaja, idTienda);
                        using (SqlDataReader rd = cmd.ExecuteReader())
                        {
                            if (!rd.Read())
                                return "Sin operaciones";
                            int total = rd["Total"] is DBNull ? 0 : Convert.ToInt32(rd["Total"]);
                            if (total <= 0)
                                return "Sin operaciones";
                            string min = rd["MinF"]?.ToString() ?? "";
                            string max = rd["MaxF"]?.ToString() ?? "";
                            return min + " al " + max;
                        }
                    }
                }
            }
            catch
            {
                // Any error, like an empty period, yields "Sin operaciones".
                return "Sin operaciones";
            }
        }

        internal static (string Nombre, bool EsEfectivo) ResolverFormaFondo(DataRow cierre)
        {
            // When the close row has no fund payment form, the preferred cash form from
            // FormasPagoFlags is used if it resolves; otherwise the result is ("Efectivo", true).
            if (!cierre.Table.Columns.Contains("id_forma_pago_fondo") || cierre["id_forma_pago_fondo"] is DBNull)
            {
                int? idPreferido = FormasPagoFlags.IdEfectivoPreferido();
                if (idPreferido.HasValue)
                {
                    var flags = FormasPagoFlags.De(idPreferido.Value);
                    if (flags != null)
                        return (flags.Nombre, flags.EsEfectivo);
                }
                return ("Efectivo", true);
            }

            try
            {
                int idForma = Convert.ToInt32(cierre["id_forma_pago_fondo"]);
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand("SELECT Nombre, CASE WHEN " + FormasPagoFlags.ExprEsEfectivo("") + " THEN 1 ELSE 0 END AS EsEfectivo FROM FormasPago WHERE IdFormaPago=@Id", cn))
                {
                    cmd.Parameters.AddWithValue("@Id", idForma);
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            string nombre = rd["Nombre"]?.ToString() ?? "Efectivo";
                            bool esEfectivo = !(rd["EsEfectivo"] is DBNull) && Convert.ToBoolean(rd["EsEfectivo"]);
                            return (nombre, esEfectivo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CierreCajaReport.ResolverFormaFondo] " + ex.Message);
            }
            return ("Efectivo", true);
        }

        private static DataTable ObtenerDesglosePorFormaPago(DateTime desde, DateTime hasta, int? idCaja, int? idTienda, string folioVtaIni, string folioVtaFin, out bool noSePudoLeer)
        {
            noSePudoLeer = false;
            try
            {
                using (SqlConnection cn = SqlConnectionFactory.OpenNew())
                {
                    // Optional columns are checked on the live schema so the query only uses
                    // Pagos.Fecha, TasaComisionBancaria and EsCobranza when they exist.
                    bool pagosTieneFecha = ColExisteRep(cn, "Pagos", "Fecha");
                    // Folio mode needs both ends. It filters sales by folio, adds the
                    // TopeDelCierre condition and drops the register filter. Otherwise payments
                    // are filtered by date, using the payment date when the column exists and the
                    // sale date when it is null.
                    bool porFolio = !string.IsNullOrWhiteSpace(folioVtaIni) && !string.IsNullOrWhiteSpace(folioVtaFin);
                    string colsComision = ComisionBancariaService.ColumnasSnapshot("p", ColExisteRep(cn, "Pagos", "TasaComisionBancaria"));
                    string filtroCaja = porFolio ? string.Empty : FiltroCaja(cn, "Ventas", "v", idCaja, idTienda);
                    // MAX over the per-payment flag expressions gives 1 for a group if any of its
                    // payments is cash or card.
                    string colsFlags = $", MAX(CASE WHEN {FormasPagoFlags.ExprEsEfectivo("fp")} THEN 1 ELSE 0 END) AS EsEfectivo"
                                     + $", MAX(CASE WHEN {FormasPagoFlags.ExprEsTarjeta("fp")} THEN 1 ELSE 0 END) AS EsTarjeta";
                    string filtroPeriodo = porFolio
                        ? " AND v.Folio BETWEEN @FolioIni AND @FolioFin" + TopeDelCierre(pagosTieneFecha, desde, hasta)
                        : pagosTieneFecha
                            ? " AND ISNULL(p.Fecha, v.Fecha) BETWEEN @Desde AND @Hasta"
                            : " AND v.Fecha BETWEEN @Desde AND @Hasta";
                    string filtroCobranza = ColExisteRep(cn, "Pagos", "EsCobranza") ? " AND ISNULL(p.EsCobranza, 0) = 0" : string.Empty;
                    // Payments with no matching form are grouped together under "SIN FORMA".
                    string groupBy = "GROUP BY ISNULL(fp.Nombre, N'SIN FORMA')";
                    string orderBy = "ORDER BY ISNULL(fp.Nombre, N'SIN FORMA')";
                    // Only non-cancelled sales and rows of type 'Pago' are counted, and collection
                    // payments are excluded when Pagos has EsCobranza.
                    string sql = $@"
SELECT
    ISNULL(fp.Nombre, N'SIN FORMA') AS FormaPago,
    COUNT(*)                AS NumPagos,
    ISNULL(SUM(p.Monto),0)  AS Total
    {colsFlags}{colsComision}
FROM Pagos p
INNER JOIN Ventas     v  ON p.IdVenta      = v.IdVenta
LEFT  JOIN FormasPago fp ON p.IdFormaPago  = fp.IdFormaPago
WHERE ISNULL(v.Cancelada,0) = 0
  AND ISNULL(p.Tipo,'Pago') = 'Pago'
  {filtroCobranza}{filtroPeriodo}{filtroCaja}
{groupBy}
{orderBy}";
                    using (var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 })
                    {
                        // The date parameters are added in both modes, and the folio ones only in
                        // folio mode.
                        cmd.Parameters.AddWithValue("@Desde", desde);
                        cmd.Parameters.AddWithValue("@Hasta", hasta);
                        AddParamsCaja(cmd, idCaja, idTienda);
                        if (porFolio)
                        {
                            cmd.Parameters.AddWithValue("@FolioIni", folioVtaIni);
                            cmd.Parameters.AddWithValue("@FolioFin", folioVtaFin);
                        }
                        var dt = new DataTable();
                        new SqlDataAdapter(cmd).Fill(dt);
                        return dt;
                    }
                }
            }
            catch (Exception ex)
            {
                // The out flag lets callers tell a failed read apart from a period with no
                // payments, since both return an empty table.
                AppLogger.Error("[CierreCajaReport.DesgloseFP] el desglose de cobros no se pudo leer", ex);
                noSePudoLeer = true;
                return new DataTable();
            }
        }
    }
}
