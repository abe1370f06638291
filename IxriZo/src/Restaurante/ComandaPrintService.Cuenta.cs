/*
 * Prints the customer bill and per-diner sub-bills. ArmarCuenta and ArmarSubCuenta read the order
 * and build two outputs in one pass: ESC/POS text for raw printing and a PapelEstructurado with
 * the same content for a designed print. ImprimirCuenta and ImprimirSubCuenta pick a printer and
 * try the designed path when the sale-ticket format is thermal and graphic and no width was
 * forced. They fall back to raw text and then to GDI text. The Armar methods can run on a caller's
 * connection and transaction and dispose only connections they opened. RenglonCuenta and Dinero
 * format bill rows and amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante
{
    public sealed partial class ComandaPrintService
    {
        /// <summary>
        /// Message shown by ImprimirSubCuenta, after the sub-bill label, when no printer is found
        /// for this caja.
        /// </summary>
        private const string SinImpresoraCuenta =
            "No hay impresora para la cuenta en esta caja. Asígnele un punto en " +
            "Mesas → Pts. Impresión → «Cuenta del cliente…», o una impresora de tickets a " +
            "esta caja en Configuración → Impresoras.";

        /// <summary>Imprime la cuenta del cliente. Sin <paramref name="anchoCols"/> usa el ancho del formato de ticket de venta.</summary>
        public System.Collections.Generic.List<string> ImprimirCuenta(int idComanda, string impresoraOverride = null,
                                                                       int? anchoCols = null, string leyenda = "")
        {
            // Collects one outcome message. Each return path adds exactly one before returning.
            var salida = new System.Collections.Generic.List<string>();

            var formato = IxriZo.Impresion.FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
            // Without anchoCols the width comes from the sale-ticket format. ArmarCuenta clamps it
            // to 28–48 either way.
            int w = anchoCols ?? formato.Columnas;
            (string txt, string folio, int lineas) cuenta =
                ArmarCuenta(idComanda, w, leyenda, null, null, out IxriZo.Core.Impresion.PapelEstructurado papel);
            var (bytes, folioCta, lineas) = (cuenta.txt, cuenta.folio, cuenta.lineas);

            string impresora = impresoraOverride;
            string origenImpresora = "impresora indicada";
            // An explicit printer wins. Otherwise ObtenerImpresoraCuenta returns the printer
            // together with a description of where it came from, which is shown in the message.
            if (string.IsNullOrWhiteSpace(impresora))
            {
                var cuentaRuta = ObtenerImpresoraCuenta();
                (impresora, origenImpresora) = cuentaRuta;
            }
            if (string.IsNullOrWhiteSpace(impresora))
            {
                salida.Add("✗ No hay impresora para la cuenta en esta caja. Asígnele un punto en " +
                    "Mesas → Pts. Impresión → «Cuenta del cliente…», o una impresora de tickets a " +
                    "esta caja en Configuración → Impresoras.");
                return salida;
            }
            if (!RawPrinterHelper.ImpresoraExiste(impresora))
            {
                salida.Add($"✗ La impresora '{impresora}' no existe en este equipo.");
                return salida;
            }

            // Con salida gráfica la cuenta sale con el diseño del formato. Si se pidió un ancho de
            // columnas, sale el camino de texto de siempre.
            if (!anchoCols.HasValue && formato.EsTermico && IxriZo.Impresion.SalidaGrafica.EsGrafico(formato, impresora))
            {
                if (ImprimirConDiseno(papel, formato, impresora, "Cuenta " + folioCta, out string errGrafico))
                {
                    salida.Add($"✓ Cuenta impresa en '{impresora}' — {origenImpresora}");
                    return salida;
                }
                IxriZo.Helpers.AppLogger.Warn($"[ComandaPrintService] cuenta {folioCta} con diseño falló en '{impresora}': {errGrafico}; sale como texto.");
            }

            // The raw ESC/POS send is tried first. If it fails, GDI text printing is tried, and on
            // success the raw error is appended to the origin text and cleared.
            bool ok = RawPrinterHelper.SendStringToPrinter(impresora, bytes, "Cuenta " + folioCta, out string err);
            if (!ok)
            {
                bool gdi = RawPrinterHelper.ImprimirTextoGdi(impresora, bytes, out string errGdi);
                if (gdi)
                    IxriZo.Helpers.AppLogger.Warn($"[ComandaPrintService] cuenta {folioCta} salió en modo texto en '{impresora}': {err}");
                ok = gdi;
                origenImpresora += gdi ? " [modo texto — el envío directo falló: " + err + "]" : "";
                err = gdi ? "" : err;
            }

            // The success message reports items.Count from ArmarCuenta, the number of charged
            // items, not printed rows.
            salida.Add(ok
                ? $"✓ Cuenta impresa en '{impresora}' ({lineas} líneas) — {origenImpresora}"
                : $"✗ Falló impresión en '{impresora}' ({origenImpresora}): {err}");
            return salida;
        }

        /// <summary>
        /// Builds a report from the structured bill with the caja's style and prints it directly.
        /// Any exception becomes the error text and a false result, and the using declarations
        /// dispose the report and print tool.
        /// </summary>
        private static bool ImprimirConDiseno(IxriZo.Core.Impresion.PapelEstructurado papel,
                                              IxriZo.Impresion.FormatoImpresion formato,
                                              string impresora, string nombre, out string error)
        {
            error = string.Empty;
            try
            {
                using var doc = IxriZo.Impresion.PapelEstructuradoReport.Crear(
                    papel, formato, IxriZo.Impresion.PapelEstructuradoReport.Estilo.DeLaCaja(formato), nombre);
                using var tool = new DevExpress.XtraReports.UI.ReportPrintTool(doc, false);
                IxriZo.Impresion.PrintCopiesHelper.ImprimirDirecto(tool, impresora);
                return true;
            }
            catch (System.Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>
        /// Text-only entry point for callers that do not need the structured version.
        /// </summary>
        internal (string txt, string folio, int lineas) ArmarTextoCuenta(int idComanda, int anchoCols, string leyenda = "",
                                                                      SqlConnection cnnExterna = null, SqlTransaction txExterna = null)
        {
            return ArmarCuenta(idComanda, anchoCols, leyenda, cnnExterna, txExterna, out _);
        }

        /// <summary>
        /// Arma la cuenta de la comanda: el texto ESC/POS para el rollo y, en <paramref name="papel"/>,
        /// la misma cuenta estructurada para la salida con diseño.
        /// </summary>
        internal (string txt, string folio, int lineas) ArmarCuenta(int idComanda, int anchoCols, string leyenda,
                                                                 SqlConnection cnnExterna, SqlTransaction txExterna,
                                                                 out IxriZo.Core.Impresion.PapelEstructurado papel)
        {
            // These lists fill in step with sb, so the designed print shows the same fields, rows
            // and totals as the text.
            var campos = new List<IxriZo.Core.Impresion.CampoPapel>();
            var renglones = new List<IxriZo.Core.Impresion.RenglonPapel>();
            var bloques = new List<IxriZo.Core.Impresion.BloquePapel>();
            string folio = "";
            string mesa = "";
            string mesero = "";
            int? personas = null;
            decimal totalComanda = 0m;
            int? segundosAbierta = null;

            // A caller's connection is used as is and never disposed here. Only a connection
            // opened by this method is closed in the finally block.
            SqlConnection cnn = cnnExterna ?? Abrir();
            try
            {
                // All queries here pass txExterna, so they run inside the caller's transaction
                // when one is given.
                using (var cmd = new SqlCommand(@"
                SELECT mc.Folio,
                       CASE WHEN mc.IdMesa IS NULL THEN
                                 CASE ISNULL(mc.TipoServicio, 2) WHEN 3 THEN N'DOMICILIO' WHEN 4 THEN N'PLATAFORMA' ELSE N'PARA LLEVAR' END
                            ELSE ISNULL(m.Numero, N'?') END AS Mesa,
                       ISNULL(RTRIM(ms.Nombre + ' ' + ISNULL(ms.Apellidos,'')), N'') AS Mesero,
                       mc.NumPersonas, mc.Total, mc.FechaApertura,
                       DATEDIFF(SECOND, mc.FechaApertura, " + IxriZo.Configuracion.HorarioSistema.SqlAhora() + @") AS SegundosAbierta
                FROM   dbo.MaestroComandas mc
                LEFT JOIN dbo.Mesas   m  ON m.IdMesa   = mc.IdMesa
                LEFT JOIN dbo.Meseros ms ON ms.IdMesero = mc.IdMesero
                WHERE  mc.IdComanda = @id", cnn, txExterna))
                {
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    using (var rd = cmd.ExecuteReader())
                    {
                        // An unknown order throws, and the finally block still disposes an owned
                        // connection.
                        if (!rd.Read()) throw new InvalidOperationException("Comanda no encontrada.");
                        folio = rd["Folio"]?.ToString() ?? "";
                        mesa = rd["Mesa"]?.ToString() ?? "";
                        mesero = rd["Mesero"]?.ToString() ?? "";
                        personas = EnteroNulo(rd["NumPersonas"]);
                        // The order total is kept apart from the item subtotal. Both are handed to
                        // TotalesCuenta.Renglones to produce the totals rows.
                        totalComanda = Convert.ToDecimal(rd["Total"]);
                        // Seconds since opening, measured against server time. It is null when the
                        // opening date is NULL.
                        segundosAbierta = EnteroNulo(rd["SegundosAbierta"]);
                    }
                }

                // Each OpcionCuenta is true only for "TRUE" or "1". A read error counts as off.
                bool conCajero = OpcionCuenta("REST_CUENTA_IMPRIME_CAJERO");
                bool conTiempo = OpcionCuenta("REST_CUENTA_IMPRIME_TIEMPO");
                bool conCancelados = OpcionCuenta("REST_CUENTA_IMPRIME_CANCELADOS");
                bool porCategoria = OpcionCuenta("REST_CUENTA_ORDEN_CATEGORIAS");
                bool kitUnRenglon = OpcionCuenta("REST_KIT_UN_RENGLON");
                bool propinaEnCuenta = OpcionCuenta("REST_PROPINA_EN_CUENTA");

                var items = new List<(int IdDetalle, decimal Cantidad, string Articulo, decimal PrecioUnitario,
                                      decimal Importe, string Modificadores, string Notas, string Categoria)>();
                var cancelados = new List<(decimal Cantidad, string Articulo)>();
                decimal subtotal = 0m;
                var comandas = new ComandaService();
                var leidos = new List<(int IdDetalle, int IdArticulo, decimal Cantidad, string Articulo, decimal PrecioUnitario,
                                       decimal Descuento, decimal Total, string Notas, string Categoria)>();

                // The category column is probed only when ordering by category. Otherwise every
                // item gets an empty category and no headers print.
                bool hayCategoria = false;
                if (porCategoria)
                {
                    using (var cmd = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Articulos','IdCategoria') IS NULL THEN 0 ELSE 1 END", cnn, txExterna))
                    {
                        hayCategoria = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                    }
                }
                string colCategoria = hayCategoria
                    ? "ISNULL((SELECT c.Nombre FROM dbo.Categorias c WHERE c.IdCategoria = a.IdCategoria), N'')"
                    : "N''";

                // Cancelled rows (status 5) are read only when @conCancel is 1. They then go to a
                // separate list and never reach the subtotal.
                using (var cmd = new SqlCommand(@"
                SELECT dc.IdDetalleComanda, dc.IdArticulo, dc.Cantidad, a.Nombre AS Articulo,
                       dc.PrecioUnitario, dc.Descuento, dc.Total, dc.Notas, dc.Status,
                       " + colCategoria + @" AS Categoria
                FROM   dbo.DetalleComandas dc
                INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                WHERE  dc.IdComanda = @id AND (dc.Status <> 5 OR @conCancel = 1)
                ORDER BY dc.Linea", cnn, txExterna))
                {
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    cmd.Parameters.AddWithValue("@conCancel", conCancelados ? 1 : 0);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            if (Convert.ToInt32(rd["Status"]) == 5)
                            {
                                cancelados.Add((Convert.ToDecimal(rd["Cantidad"]), rd["Articulo"]?.ToString() ?? ""));
                            }
                            else
                            {
                                leidos.Add((Convert.ToInt32(rd["IdDetalleComanda"]),
                                            Convert.ToInt32(rd["IdArticulo"]),
                                            Convert.ToDecimal(rd["Cantidad"]),
                                            rd["Articulo"]?.ToString() ?? "",
                                            Convert.ToDecimal(rd["PrecioUnitario"]),
                                            Convert.ToDecimal(rd["Descuento"]),
                                            Convert.ToDecimal(rd["Total"]),
                                            rd["Notas"]?.ToString() ?? "",
                                            rd["Categoria"]?.ToString() ?? ""));
                            }
                        }
                    }
                }

                // Tax data is preloaded only for discounted lines, then ImporteSinDescuento
                // computes each charged amount from quantity, price, discount, stored total and
                // the platform flag.
                bool esPlataforma = ComandaService.EsOrdenDePlataforma(cnn, txExterna, idComanda);
                comandas.PrecargarIeps(leidos.Where(c => c.Descuento != 0m).Select(c => c.IdArticulo));
                foreach (var c in leidos)
                {
                    decimal importe = comandas.ImporteSinDescuento(c.IdArticulo, c.Cantidad, c.PrecioUnitario, c.Descuento, c.Total, esPlataforma);
                    // The subtotal is the sum of these per-line amounts, not the order's stored
                    // Total.
                    subtotal += importe;
                    // One modifier query runs per line, through the same connection and
                    // transaction.
                    items.Add((c.IdDetalle, c.Cantidad, c.Articulo, c.PrecioUnitario, importe,
                               ObtenerModificadoresLineaTexto(c.IdDetalle, cnn, txExterna), c.Notas, c.Categoria));
                }
                // A stable, case-insensitive sort by category. Items within a category keep their
                // Linea order.
                if (porCategoria)
                    items = items.OrderBy(l => l.Categoria, StringComparer.CurrentCultureIgnoreCase).ToList();

                // Width example: 58 becomes 48, 20 becomes 28, and 40 stays 40.
                int w = Math.Clamp(anchoCols, 28, 48);
                var sb = new StringBuilder();
                // Reset and code table 0, then a centred double-size "CUENTA" title, then back to
                // normal size and left alignment.
                sb.Append((char)ESC).Append('@');
                sb.Append((char)ESC).Append('t').Append('\0');
                sb.Append((char)ESC).Append('a').Append('\u0001');
                sb.Append((char)GS).Append('!').Append('\u0011');
                sb.AppendLine("CUENTA");
                sb.Append((char)GS).Append('!').Append('\0');
                sb.AppendLine(new string('=', w));
                sb.Append((char)ESC).Append('a').Append('\0');
                // The "Mesa " prefix is added even to service labels, giving for example "Mesa
                // PARA LLEVAR".
                sb.AppendLine(Fila("Mesa " + mesa, "Mesero: " + mesero, w));
                campos.Add(new IxriZo.Core.Impresion.CampoPapel("Mesa", mesa));
                campos.Add(new IxriZo.Core.Impresion.CampoPapel("Mesero", mesero));

                string rotulo = RotuloFolioMesero(idComanda, mesero);
                if (rotulo.Length > 0)
                {
                    sb.AppendLine(rotulo);
                    campos.Add(new IxriZo.Core.Impresion.CampoPapel("Referencia", rotulo));
                }
                sb.AppendLine($"Folio: {folio}");
                // The printed date uses the local clock, not the server's.
                if (OpcionesRestauranteConfig.Casilla("REST_CUENTA_IMPRIME_FECHA"))
                {
                    string fecha = IxriZo.Core.Impresion.FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.Ahora());
                    sb.AppendLine(fecha);
                    campos.Add(new IxriZo.Core.Impresion.CampoPapel("Fecha", fecha));
                }
                if (personas.HasValue)
                {
                    sb.AppendLine($"Personas: {personas}");
                    campos.Add(new IxriZo.Core.Impresion.CampoPapel("Personas", personas.Value.ToString(Inv)));
                }
                if (conCajero)
                {
                    var usuario = Program.UsuarioActual;
                    // The cashier is the current user's full name, falling back to the user name
                    // and then to an empty string. The structured field is added even when empty,
                    // while the text line is skipped.
                    string cajero = !string.IsNullOrWhiteSpace(usuario?.NombreCompleto)
                        ? usuario.NombreCompleto
                        : usuario?.Usuario ?? "";
                    if (cajero.Length > 0)
                    {
                        foreach (string r in Envolver("Cajero: " + cajero, w, "  "))
                            sb.AppendLine(r);
                    }
                    campos.Add(new IxriZo.Core.Impresion.CampoPapel("Cajero", cajero));
                }
                if (conTiempo)
                {
                    // When MinutosCompletos returns null, no time line or field is added.
                    int? minutos = TiempoAbierto.MinutosCompletos(segundosAbierta);
                    if (minutos.HasValue)
                    {
                        sb.AppendLine($"Tiempo en mesa: {minutos.Value} min");
                        campos.Add(new IxriZo.Core.Impresion.CampoPapel("Tiempo en mesa", $"{minutos.Value} min"));
                    }
                }

                sb.AppendLine(new string('-', w));
                foreach (string r in RenglonCuenta("Cant", "Artículo", "", "Importe", w))
                    sb.AppendLine(r);
                sb.AppendLine(new string('-', w));

                // Starting from null makes the first item always open a category group. A blank
                // category opens the group but prints no header.
                string categoriaActual = null;
                foreach (var it in items)
                {
                    if (porCategoria && !string.Equals(it.Categoria, categoriaActual, StringComparison.CurrentCultureIgnoreCase))
                    {
                        categoriaActual = it.Categoria;
                        if (!string.IsNullOrWhiteSpace(it.Categoria))
                        {
                            foreach (string r in Envolver("-- " + it.Categoria + " --", w, "   "))
                                sb.AppendLine(r);
                            renglones.Add(new IxriZo.Core.Impresion.RenglonPapel(
                                new[] { "", it.Categoria.Trim(), "", "" },
                                new[] { new IxriZo.Core.Impresion.LineaRollo(it.Categoria.Trim(), "", true, 0) },
                                0, true, "", false));
                        }
                    }

                    // The unit price comes from TotalesCuenta.PrecioUnitario and is shown only
                    // when the quantity is not 1. RenglonCuenta then adds an "@" line, for example
                    // "     @ 45.00" for 2 × 45.00.
                    decimal pu = TotalesCuenta.PrecioUnitario(it.Importe, it.Cantidad, it.PrecioUnitario);
                    foreach (string r in RenglonCuenta(it.Cantidad.ToString("0.##", Inv), it.Articulo,
                                                       it.Cantidad != 1m ? pu.ToString("#,##0.00", Inv) : "",
                                                       it.Importe.ToString("#,##0.00", Inv), w))
                        sb.AppendLine(r);

                    var detalle = new List<string>();
                    // Kit components are listed unless the kit is shown as one row. Lookup errors
                    // leave the list empty.
                    if (!kitUnRenglon)
                    {
                        foreach (var (slot, nombre) in ObtenerComponentesKit(it.IdDetalle, cnn, txExterna))
                        {
                            string componente = string.IsNullOrEmpty(slot) ? "   · " + nombre : "   · " + slot + ": " + nombre;
                            foreach (string r in Envolver(componente, w, "     "))
                                sb.AppendLine(r);
                            detalle.Add(componente.Trim());
                        }
                    }
                    if (!string.IsNullOrEmpty(it.Modificadores))
                    {
                        foreach (string r in Envolver("   " + it.Modificadores, w, "     "))
                            sb.AppendLine(r);
                        detalle.Add(it.Modificadores.Trim());
                    }
                    if (!string.IsNullOrEmpty(it.Notas))
                    {
                        foreach (string r in Envolver("   ! " + it.Notas, w, "     "))
                            sb.AppendLine(r);
                        detalle.Add("! " + it.Notas.Trim());
                    }

                    // Structured row: a main rollo line with quantity, name and amount, plus an
                    // indented "2 x $45.00" line when the quantity is not 1. Extra detail is
                    // joined with newlines.
                    string cant = it.Cantidad.ToString("0.##", Inv);
                    string importeTxt = Dinero(it.Importe);
                    var rollo = new List<IxriZo.Core.Impresion.LineaRollo>
                    {
                        new IxriZo.Core.Impresion.LineaRollo(cant + "  " + it.Articulo, importeTxt, false, 0)
                    };
                    if (it.Cantidad != 1m)
                        rollo.Add(new IxriZo.Core.Impresion.LineaRollo(cant + " x " + Dinero(pu), "", false, 1));
                    renglones.Add(new IxriZo.Core.Impresion.RenglonPapel(
                        new[] { cant, it.Articulo, it.Cantidad != 1m ? Dinero(pu) : "", importeTxt },
                        rollo, 0, false, string.Join("\n", detalle), false));
                }

                // Column widths are relative sizes for the designed print, with the article column
                // taking the most space.
                bloques.Add(new IxriZo.Core.Impresion.TablaPapel
                {
                    Columnas = new[]
                    {
                        new IxriZo.Core.Impresion.ColumnaPapel("Cant", 70f, true, false, false),
                        new IxriZo.Core.Impresion.ColumnaPapel("Artículo", 450f, false, true, false),
                        new IxriZo.Core.Impresion.ColumnaPapel("P. unitario", 120f, true, false, false),
                        new IxriZo.Core.Impresion.ColumnaPapel("Importe", 130f, true, false, false),
                    },
                    Renglones = renglones,
                });

                // Cancelled items print only with the option on and when there are some, in their
                // own section and table, without amounts.
                if (conCancelados && cancelados.Count > 0)
                {
                    foreach (string r in Envolver("-- Cancelados (no se cobran) --", w, "   "))
                        sb.AppendLine(r);
                    foreach (var (cantidad, articulo) in cancelados)
                    {
                        foreach (string r in Envolver("  x " + cantidad.ToString("0.##", Inv) + " " + articulo, w, "      "))
                            sb.AppendLine(r);
                    }
                    bloques.Add(new IxriZo.Core.Impresion.TablaPapel
                    {
                        Titulo = "Cancelados (no se cobran)",
                        Columnas = new[]
                        {
                            new IxriZo.Core.Impresion.ColumnaPapel("Cant", 70f, true, false, false),
                            new IxriZo.Core.Impresion.ColumnaPapel("Artículo", 700f, false, true, false),
                        },
                        Renglones = cancelados.Select(c => new IxriZo.Core.Impresion.RenglonPapel(
                            new[] { c.Cantidad.ToString("0.##", Inv), c.Articulo },
                            new[] { new IxriZo.Core.Impresion.LineaRollo("x " + c.Cantidad.ToString("0.##", Inv) + " " + c.Articulo, "", false, 0) },
                            0, false, "", false)).ToList(),
                    });
                }

                sb.AppendLine(new string('-', w));
                var pares = new List<IxriZo.Core.Impresion.ParPapel>();
                // TotalesCuenta.Renglones compares the item subtotal with the order total. Rows
                // flagged Resta get a leading "-", and the EsTotal row is printed in bold.
                foreach (RenglonTotalCuenta total in TotalesCuenta.Renglones(subtotal, totalComanda, "TOTAL:"))
                {
                    string valor = (total.Resta ? "-" : "") + Dinero(total.Importe);
                    if (total.EsTotal) sb.Append((char)ESC).Append('E').Append('\u0001');
                    sb.AppendLine(Fila(total.Rotulo, valor, w));
                    if (total.EsTotal) sb.Append((char)ESC).Append('E').Append('\0');
                    // The trailing colon is dropped for the structured label, so "TOTAL:" becomes
                    // "TOTAL".
                    pares.Add(new IxriZo.Core.Impresion.ParPapel(total.Rotulo.TrimEnd(':'), valor, total.EsTotal, 0, false));
                }
                bloques.Add(new IxriZo.Core.Impresion.ParesPapel { Pares = pares });

                // The suggested tip is computed on a separate ComandaService. Only a positive
                // amount prints, along with a note that it is not in the total.
                if (OpcionesRestaurante.SugierePropinaEnCuenta(propinaEnCuenta, OpcionesRestauranteConfig.Casilla("REST_PROPINA_OCULTA")))
                {
                    try
                    {
                        decimal propina = new ComandaService().CalcularPropinaSugerida(idComanda);
                        if (propina > 0m)
                        {
                            sb.AppendLine(Fila("Propina sugerida:", Dinero(propina), w));
                            foreach (string r in Envolver("(voluntaria, no incluida en el total)", w, ""))
                                sb.AppendLine(r);
                            bloques.Add(new IxriZo.Core.Impresion.ParesPapel
                            {
                                Pares = new[] { new IxriZo.Core.Impresion.ParPapel("Propina sugerida", Dinero(propina), false, 0, false) }
                            });
                            bloques.Add(new IxriZo.Core.Impresion.NotaPapel
                            {
                                Texto = "(voluntaria, no incluida en el total)",
                                Estilo = IxriZo.Core.Impresion.EstiloNota.Tenue
                            });
                        }
                    }
                    catch
                    {
                        // La propina sugerida es opcional: si no se pudo calcular, la cuenta sale sin ella.
                    }
                }

                sb.AppendLine(new string('=', w));
                sb.AppendLine();
                // The caller's legend replaces the default footer when it is not blank.
                string pie = string.IsNullOrWhiteSpace(leyenda) ? "*** CUENTA - NO ES UN COMPROBANTE FISCAL ***" : leyenda;
                sb.Append((char)ESC).Append('a').Append('\u0001');
                foreach (string r in Envolver(pie, w, ""))
                    sb.AppendLine(r);
                // The product signature is added only when the footer does not already carry it.
                // ConFirmaProducto follows the same test for the designed print.
                if (!IxriZo.Core.Impresion.FirmaProducto.YaLaTrae(pie))
                {
                    foreach (string r in IxriZo.Core.Impresion.FirmaProducto.Lineas(IxriZo.Impresion.VersionImpresa.Actual, w, true))
                        sb.AppendLine(r);
                }
                sb.Append((char)ESC).Append('a').Append('\0');
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine();
                sb.Append((char)GS).Append('V').Append('\u0001');

                bloques.Add(new IxriZo.Core.Impresion.NotaPapel { Texto = pie, Estilo = IxriZo.Core.Impresion.EstiloNota.Normal });
                papel = new IxriZo.Core.Impresion.PapelEstructurado
                {
                    Titulo = "CUENTA",
                    Folio = folio,
                    Campos = campos,
                    Bloques = bloques,
                    ConFirmaProducto = !IxriZo.Core.Impresion.FirmaProducto.YaLaTrae(pie),
                };
                // The line count returned is the number of charged items. Cancelled items and
                // detail rows are not counted.
                return (sb.ToString(), folio, items.Count);
            }
            finally
            {
                if (cnnExterna == null) cnn.Dispose();
            }
        }

        public List<string> ImprimirSubCuenta(int idComanda, string etiqueta, decimal monto, List<int> idsDetalle = null,
                                              string impresoraOverride = null, int? anchoCols = null,
                                              decimal compartido = 0m, string titulo = "SUBCUENTA")
        {
            var salida = new List<string>();
            // Built before the printer lookup. An unknown order does not throw here, and it simply
            // prints with an empty folio and table.
            var (texto, folio) = ArmarSubCuenta(idComanda, etiqueta, monto, idsDetalle, anchoCols, compartido, titulo,
                                                null, null, out IxriZo.Core.Impresion.PapelEstructurado papel);

            string impresora = impresoraOverride;
            if (string.IsNullOrWhiteSpace(impresora))
                impresora = ObtenerImpresoraCuenta().Item1;
            if (string.IsNullOrWhiteSpace(impresora))
            {
                salida.Add("✗ " + etiqueta + ": " + SinImpresoraCuenta);
                return salida;
            }

            var formato = IxriZo.Impresion.FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA");
            // Same designed-print rule as the bill. On failure it logs and continues as text.
            if (!anchoCols.HasValue && formato.EsTermico && IxriZo.Impresion.SalidaGrafica.EsGrafico(formato, impresora))
            {
                if (ImprimirConDiseno(papel, formato, impresora, "Subcuenta " + folio, out string errGrafico))
                {
                    salida.Add("✓ " + etiqueta + " impresa");
                    return salida;
                }
                IxriZo.Helpers.AppLogger.Warn($"[ComandaPrintService] subcuenta {folio} con diseño falló en '{impresora}': {errGrafico}; sale como texto.");
            }

            bool ok = RawPrinterHelper.SendStringToPrinter(impresora, texto, "Subcuenta " + folio, out string err);
            // A failed GDI attempt overwrites err, so the message shows the GDI error instead of
            // the raw one.
            if (!ok)
                ok = RawPrinterHelper.ImprimirTextoGdi(impresora, texto, out err);
            salida.Add(ok ? "✓ " + etiqueta + " impresa" : "✗ " + etiqueta + ": " + err);
            return salida;
        }

        internal (string texto, string folio) ArmarTextoSubCuenta(int idComanda, string etiqueta, decimal monto,
                                                                  List<int> idsDetalle = null, int? anchoCols = null,
                                                                  decimal compartido = 0m, string titulo = "SUBCUENTA",
                                                                  SqlConnection cnnExterna = null, SqlTransaction txExterna = null)
        {
            return ArmarSubCuenta(idComanda, etiqueta, monto, idsDetalle, anchoCols, compartido, titulo, cnnExterna, txExterna, out _);
        }

        /// <summary>
        /// Arma la subcuenta de un comensal: sus líneas (si se indican), su parte de lo compartido
        /// y el monto a pagar.
        /// </summary>
        internal (string texto, string folio) ArmarSubCuenta(int idComanda, string etiqueta, decimal monto,
                                                            List<int> idsDetalle, int? anchoCols, decimal compartido,
                                                            string titulo, SqlConnection cnnExterna, SqlTransaction txExterna,
                                                            out IxriZo.Core.Impresion.PapelEstructurado papel)
        {
            // Only blocks are collected here, because the structured fields are fixed to table and
            // diner.
            var bloques = new List<IxriZo.Core.Impresion.BloquePapel>();
            string folio = "";
            string mesa = "";

            SqlConnection cnn = cnnExterna ?? Abrir();
            try
            {
                using (var cmd = new SqlCommand(@"
                SELECT mc.Folio,
                       CASE WHEN mc.IdMesa IS NULL THEN
                                 CASE ISNULL(mc.TipoServicio, 2) WHEN 3 THEN N'DOMICILIO' WHEN 4 THEN N'PLATAFORMA' ELSE N'PARA LLEVAR' END
                            ELSE ISNULL(m.Numero, N'?') END AS Mesa
                FROM   dbo.MaestroComandas mc
                LEFT JOIN dbo.Mesas m ON m.IdMesa = mc.IdMesa
                WHERE  mc.IdComanda = @id", cnn, txExterna))
                {
                    cmd.Parameters.AddWithValue("@id", idComanda);
                    using (var rd = cmd.ExecuteReader())
                    {
                        // No matching order leaves folio and table empty rather than throwing.
                        if (rd.Read())
                        {
                            folio = rd["Folio"]?.ToString() ?? "";
                            mesa = rd["Mesa"]?.ToString() ?? "";
                        }
                    }
                }

                // Width comes from anchoCols or the sale-ticket format, clamped to 28–48.
                int w = Math.Clamp(anchoCols ?? IxriZo.Impresion.FormatoImpresion.Para("FORMATO_IMPRESION_TICKET_VENTA").Columnas, 28, 48);
                var sb = new StringBuilder();
                sb.Append((char)ESC).Append('@');
                sb.Append((char)ESC).Append('a').Append('\u0001');
                sb.Append((char)GS).Append('!').Append('\u0011');
                // The title is double size, so it is wrapped at half the width.
                foreach (string r in Envolver(titulo, w / 2, ""))
                    sb.AppendLine(r);
                sb.Append((char)GS).Append('!').Append('\0');
                sb.AppendLine(new string('=', w));
                sb.Append((char)ESC).Append('a').Append('\0');
                // Table on the left, folio on the right, then the diner label wrapped on its own
                // lines.
                sb.AppendLine(Fila("Mesa " + mesa, folio, w));
                foreach (string r in Envolver(etiqueta, w, "  "))
                    sb.AppendLine(r);
                sb.AppendLine(new string('-', w));

                // Without ids the sub-bill lists no items and shows only the shared part and the
                // amount due.
                bool conDetalle = idsDetalle != null && idsDetalle.Count > 0;
                decimal suma = 0m;
                if (conDetalle)
                {
                    var comandas = new ComandaService();
                    var leidos = new List<(int IdArticulo, decimal Cantidad, string Articulo, decimal PrecioUnitario, decimal Descuento, decimal Total)>();
                    // The listed detail rows are read by id alone, ordered by Linea, with their
                    // quantity, price, discount and total.
                    using (var cmd = new SqlCommand(@"
                    SELECT dc.IdArticulo, dc.Cantidad, a.Nombre AS Articulo, dc.PrecioUnitario, dc.Descuento, dc.Total
                    FROM   dbo.DetalleComandas dc
                    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                    WHERE  dc.IdDetalleComanda IN (" + NombresIn("det", idsDetalle.Count) + @")
                    ORDER  BY dc.Linea", cnn, txExterna))
                    {
                        ValoresIn(cmd, "det", idsDetalle);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                leidos.Add((Convert.ToInt32(rd["IdArticulo"]),
                                            Convert.ToDecimal(rd["Cantidad"]),
                                            rd["Articulo"]?.ToString() ?? "",
                                            Convert.ToDecimal(rd["PrecioUnitario"]),
                                            Convert.ToDecimal(rd["Descuento"]),
                                            Convert.ToDecimal(rd["Total"])));
                            }
                        }
                    }

                    bool esPlataforma = ComandaService.EsOrdenDePlataforma(cnn, txExterna, idComanda);
                    comandas.PrecargarIeps(leidos.Where(c => c.Descuento != 0m).Select(c => c.IdArticulo));
                    var renglones = new List<IxriZo.Core.Impresion.RenglonPapel>();
                    foreach (var c in leidos)
                    {
                        // Each amount is computed the same way as in ArmarCuenta and summed into
                        // suma for the totals comparison.
                        decimal importe = comandas.ImporteSinDescuento(c.IdArticulo, c.Cantidad, c.PrecioUnitario, c.Descuento, c.Total, esPlataforma);
                        suma += importe;
                        // An empty unit-price argument means sub-bill rows never get the "@" line.
                        foreach (string r in RenglonCuenta(c.Cantidad.ToString("0.##", Inv), c.Articulo, "", importe.ToString("#,##0.00", Inv), w))
                            sb.AppendLine(r);

                        string cant = c.Cantidad.ToString("0.##", Inv);
                        renglones.Add(new IxriZo.Core.Impresion.RenglonPapel(
                            new[] { cant, c.Articulo, Dinero(importe) },
                            new[] { new IxriZo.Core.Impresion.LineaRollo(cant + "  " + c.Articulo, Dinero(importe), false, 0) },
                            0, false, "", false));
                    }
                    sb.AppendLine(new string('-', w));
                    bloques.Add(new IxriZo.Core.Impresion.TablaPapel
                    {
                        Columnas = new[]
                        {
                            new IxriZo.Core.Impresion.ColumnaPapel("Cant", 70f, true, false, false),
                            new IxriZo.Core.Impresion.ColumnaPapel("Artículo", 570f, false, true, false),
                            new IxriZo.Core.Impresion.ColumnaPapel("Importe", 130f, true, false, false),
                        },
                        Renglones = renglones,
                    });
                }

                // Any non-zero shared amount, including a negative one, adds a "Parte de lo del
                // centro" row.
                if (compartido != 0m)
                {
                    sb.AppendLine(Fila("Parte de lo del centro", Dinero(compartido), w));
                    sb.AppendLine(new string('-', w));
                    bloques.Add(new IxriZo.Core.Impresion.ParesPapel
                    {
                        Pares = new[] { new IxriZo.Core.Impresion.ParPapel("Parte de lo del centro", Dinero(compartido), false, 0, false) }
                    });
                }

                // With items, the computed base is suma plus compartido, compared against monto.
                // For example, 300 + 50 against 350. Without items, monto is compared with itself.
                IReadOnlyList<RenglonTotalCuenta> totales = conDetalle
                    ? TotalesCuenta.Renglones(suma + compartido, monto, "A PAGAR:")
                    : TotalesCuenta.Renglones(monto, monto, "A PAGAR:");
                var pares = new List<IxriZo.Core.Impresion.ParPapel>();
                foreach (RenglonTotalCuenta total in totales)
                {
                    string valor = (total.Resta ? "-" : "") + Dinero(total.Importe);
                    if (total.EsTotal) sb.Append((char)ESC).Append('E').Append('\u0001');
                    sb.AppendLine(Fila(total.Rotulo, valor, w));
                    if (total.EsTotal) sb.Append((char)ESC).Append('E').Append('\0');
                    pares.Add(new IxriZo.Core.Impresion.ParPapel(total.Rotulo.TrimEnd(':'), valor, total.EsTotal, 0, false));
                }

                sb.AppendLine(new string('=', w));
                sb.Append((char)ESC).Append('a').Append('\u0001');
                // The fixed thank-you footer and product signature are always printed on
                // sub-bills.
                sb.AppendLine("Gracias por su visita");
                foreach (string r in IxriZo.Core.Impresion.FirmaProducto.Lineas(IxriZo.Impresion.VersionImpresa.Actual, w, true))
                    sb.AppendLine(r);
                sb.Append((char)ESC).Append('a').Append('\0');
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine();
                sb.Append((char)GS).Append('V').Append('\u0001');

                // The totals block follows the item table and shared-part blocks, matching the
                // order on paper.
                bloques.Add(new IxriZo.Core.Impresion.ParesPapel { Pares = pares });
                bloques.Add(new IxriZo.Core.Impresion.NotaPapel { Texto = "Gracias por su visita", Estilo = IxriZo.Core.Impresion.EstiloNota.Normal });
                papel = new IxriZo.Core.Impresion.PapelEstructurado
                {
                    Titulo = titulo,
                    Folio = folio,
                    Campos = new[]
                    {
                        new IxriZo.Core.Impresion.CampoPapel("Mesa", mesa),
                        new IxriZo.Core.Impresion.CampoPapel("Comensal", etiqueta),
                    },
                    Bloques = bloques,
                };
                return (sb.ToString(), folio);
            }
            finally
            {
                // Only a connection this method opened is disposed.
                if (cnnExterna == null) cnn.Dispose();
            }
        }

        private string ObtenerModificadoresLineaTexto(int idDetalle, SqlConnection cnn, SqlTransaction tx)
        {
            // This reads through the bill's connection and transaction. Unlike the
            // kit reader, an error here is not caught, so it stops the bill.
            using (var cmd = new SqlCommand(@"
                SELECT CASE Tipo WHEN 1 THEN 'SIN '
                                WHEN 3 THEN '+ '
                                ELSE 'con ' END + NombreSnapshot AS Txt
                FROM   dbo.DetalleComandaModificadores
                WHERE  IdDetalleComanda = @id
                ORDER  BY IdDetalleComandaModif", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idDetalle);
                // The texts are joined with ", ", for example "SIN cebolla, + queso". An order
                // with no modifiers gives an empty string, and ArmarCuenta then prints no modifier
                // row.
                var textos = new List<string>();
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                        textos.Add(rd["Txt"]?.ToString() ?? "");
                    return string.Join(", ", textos);
                }
            }
        }

        /// <summary>
        /// Uses the caller's connection and transaction. An error is logged at Debug level and the
        /// components read so far, possibly none, are returned, so the bill still prints.
        /// </summary>
        private List<(string Slot, string Nombre)> ObtenerComponentesKit(int idDetalle, SqlConnection cnn, SqlTransaction tx)
        {
            var componentes = new List<(string Slot, string Nombre)>();
            try
            {
                using (var cmd = new SqlCommand(@"
                    SELECT EtiquetaSlot, NombreSnapshot
                    FROM   dbo.DetalleComandaKitItems
                    WHERE  IdDetalleComanda = @id
                    ORDER  BY IdDetalleComandaKitItem", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idDetalle);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                            componentes.Add((rd["EtiquetaSlot"]?.ToString() ?? "", rd["NombreSnapshot"]?.ToString() ?? ""));
                    }
                }
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComandaPrintService] " + ex.Message);
            }
            return componentes;
        }

        /// <summary>Impresora de la cuenta para esta caja y de dónde salió.</summary>
        private (string, string) ObtenerImpresoraCuenta()
        {
            // If routing cannot be loaded, the empty configuration is used. ImpresoraCuenta then
            // decides with that and the sale-ticket printer delegate.
            ConfigRuteo ruteo = ConfigRuteo.Vacia;
            try
            {
                using (var cnn = Abrir())
                    ruteo = RuteoImpresionRepo.Cargar(cnn, null);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[ComandaPrintService] no se pudo leer el punto de la cuenta: " + ex.Message);
            }
            return RuteoImpresionRepo.ImpresoraCuenta(ruteo, Program.IdCaja,
                () => IxriZo.Impresion.ImpresoraPorDocumento.De("TICKET_VENTA"));
        }

        // Renglón de la cuenta: la cantidad a la izquierda, el artículo envuelto en la columna flexible
        // y el importe pegado a la derecha. El precio unitario, si viene, va en una segunda línea
        // precedida por «@».
        internal static System.Collections.Generic.List<string> RenglonCuenta(
            string cant,
            string art,
            string pu,
            string total,
            int w)
        {
            // Width example: a total of "1,234.50" (8 characters) reserves 10 columns, so with w
            // 40 the article column gets 40 − 5 − 10 = 25, and never less than 8.
            int ancTotal = System.Math.Max(10, (total ?? string.Empty).Length + 2);
            int ancArt = System.Math.Max(8, w - 5 - ancTotal);
            var columna = Envolver(art ?? string.Empty, ancArt, "  ");
            // An empty article name still yields one row, so the quantity and total are printed.
            if (columna.Count == 0) columna.Add(string.Empty);

            var lineas = new System.Collections.Generic.List<string>();
            for (int i = 0; i < columna.Count; i++)
            {
                // Quantity is padded to 5 columns, and wrapped article rows are indented by those
                // same 5 spaces.
                string izquierda = ((i == 0 ? cant ?? string.Empty : string.Empty)).PadRight(5) + columna[i];
                string derecha = i == 0 ? total ?? string.Empty : string.Empty;
                // The total is right-aligned at w. When the left part is too long, at least one
                // space still separates it from the total.
                lineas.Add(derecha.Length == 0
                    ? izquierda
                    : izquierda.PadRight(System.Math.Max(izquierda.Length + 1, w - derecha.Length)) + derecha);
            }

            // Callers pass a non-empty unit price only when they want the "@" line.
            if (!string.IsNullOrEmpty(pu))
                lineas.Add(new string(' ', 5) + "@ " + pu);

            return lineas;
        }

        /// <summary>
        /// Examples: -12.5 gives "-$12.50" and 1234.5 gives "$1,234.50", always with invariant
        /// separators.
        /// </summary>
        internal static string Dinero(decimal v) =>
            (v < 0 ? "-$" : "$") + System.Math.Abs(v).ToString("#,##0.00", Inv);
    }
}
