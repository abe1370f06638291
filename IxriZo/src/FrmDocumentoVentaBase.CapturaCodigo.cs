/*
 * Turns the text typed or scanned into txtArticuloCodigo into a document line, for sales and for
 * purchases. BuscarArticulo is the main path. It first reads any quantity written before the code,
 * a roll label or a barcode with weight or amount built in. It then resolves the article through
 * BuscarArticuloPorSkuConFallback, which tries several catalog sources through EjecutarCascadaSku.
 * If that finds nothing, it tries a size barcode, an equivalent code and a customer credential.
 * After that it checks the retired flag, the store catalog and the size, works out quantity and
 * price, and adds the line either directly or through the franja capture. Several fields are
 * shared across calls: lazily built id sets, the index of the source that last answered, a cached
 * size-column check, and one-shot values (manual price, description, recharge flag, pending
 * quantity or amount) that are cleared once read. ResolverTallasPendientes is a separate pass that
 * fills in missing sizes on lines already in dtDetalle.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Ventas;
using IxriZo.Actualizacion;
using IxriZo.Recargas;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Si el artículo está marcado en la tabla NO recibe descuentos por regla
        /// general, promoción, volumen ni precio-cantidad (se cobra el precio de
        /// lista). Se carga una vez y se cachea. Sólo aplica en venta.
        /// </summary>
        private bool EsArticuloSinDescuento(int idArticulo)
        {
            // Non-positive ids are never flagged, so they never lose discounts through this check.
            if (idArticulo <= 0) return false;
            if (EsCompra) return false; // en compra NO aplica la bandera
            // When the article cache has already read this article, its flag is the answer and the
            // database set below is not consulted.
            var snap = Articulos.ArticuloCache.Obtener(idArticulo);
            if (snap.Leido) return snap.NoPermiteDescuento;
            try
            {
                // A null set means it has not been built yet; once built it is reused for every
                // later call on this form instance.
                if (_idsSinDescuento == null)
                {
                    _idsSinDescuento = new HashSet<int>();
                    using var cn = Helpers.SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(
                        @"SELECT CASE WHEN COL_LENGTH('dbo.Articulos','NoPermiteDescuento') IS NULL THEN 0 ELSE 1 END", cn);
                    // When the column does not exist, the set stays empty and every article gets
                    // false, so discounts keep applying on databases without this column.
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                    {
                        using var cmd2 = new SqlCommand(
                            "SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(NoPermiteDescuento,0) = 1", cn);
                        using var rd = cmd2.ExecuteReader();
                        while (rd.Read()) _idsSinDescuento.Add(Convert.ToInt32(rd["IdArticulo"]));
                    }
                }
                return _idsSinDescuento.Contains(idArticulo);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Si el artículo está dado de baja (Articulos.EnBaja = 1). El POS lo
        /// consulta y NO deja venderlo.
        /// </summary>
        private bool EsArticuloEnBaja(int idArticulo)
        {
            // Works like EsArticuloSinDescuento but has no purchase exemption: a retired article
            // is reported in purchases too.
            if (idArticulo <= 0) return false;
            var snap = Articulos.ArticuloCache.Obtener(idArticulo);
            if (snap.Leido) return snap.EnBaja;
            try
            {
                if (_idsEnBaja == null)
                {
                    _idsEnBaja = new HashSet<int>();
                    using var cn = Helpers.SqlConnectionFactory.OpenNew();
                    using var cmd = new SqlCommand(
                        @"SELECT CASE WHEN COL_LENGTH('dbo.Articulos','EnBaja') IS NULL THEN 0 ELSE 1 END", cn);
                    // Without the EnBaja column the set stays empty and no article is ever
                    // reported as retired from this path.
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1)
                    {
                        using var cmd2 = new SqlCommand(
                            "SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(EnBaja,0) = 1", cn);
                        using var rd = cmd2.ExecuteReader();
                        while (rd.Read()) _idsEnBaja.Add(Convert.ToInt32(rd["IdArticulo"]));
                    }
                }
                return _idsEnBaja.Contains(idArticulo);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Resolución por SKU: primero la coincidencia exacta de SkuArticuloSql en cada fuente
        /// y, si ninguna devuelve renglones, el filtro de respaldo sobre las mismas fuentes.
        /// </summary>
        private DataTable BuscarArticuloPorSkuConFallback(string sku)
        {
            // A null code becomes an empty string, so the @sku parameter is never null.
            var skuNormalizado = sku?.Trim() ?? string.Empty;
            // The first three sources share this description expression; the fourth reads Nombre
            // directly, so it still answers if queries built on the expression fail.
            var traduccionCatalogo = Articulos.TextoArticuloConfig.ExpresionSql("");
            // Sources are tried in this order. Those without a unit column return an empty
            // UnidadNombre, which makes BuscarArticulo fall back to ObtenerUnidadSalidaNombre.
            var fuentes = new (string Columnas, string Vista)[]
            {
                ("IdArticulo, Clave, " + traduccionCatalogo + " AS Descripcion, UnidadNombre, PrecioVenta", "vwArticulos"),
                ("IdArticulo, Clave, " + traduccionCatalogo + " AS Descripcion, UnidadNombre, PrecioVenta", "vw_articulos"),
                ("IdArticulo, Clave, " + traduccionCatalogo + " AS Descripcion, '' AS UnidadNombre, PrecioVenta", "Articulos"),
                ("IdArticulo, Clave, Nombre AS Descripcion, '' AS UnidadNombre, PrecioVenta", "Articulos")
            };

            // The same binder is invoked on each new command, so every query gets exactly one @sku
            // parameter.
            Action<SqlCommand> param = c => c.Parameters.AddWithValue("@sku", skuNormalizado);

            // The exact pass and the fallback pass remember their working sources in separate
            // fields, so a view that fails for one does not affect where the other starts.
            DataTable dt = EjecutarCascadaSku(
                ref _fuenteSkuExacta,
                fuentes.Select(f => (Articulos.SkuArticuloSql.Exacta(f.Columnas, f.Vista, "", "@sku"), param)).ToArray());

            Articulos.SkuArticuloSql.QuitarOrden(dt);

            // Any exact match wins, and the fallback filter runs only when the exact pass returned
            // zero rows.
            if (dt.Rows.Count > 0)
            {
                return dt;
            }

            var filtro = Articulos.SkuArticuloSql.FiltroRespaldo("", "@sku");
            // TOP 1 limits the fallback to at most one row per source.
            return EjecutarCascadaSku(
                ref _fuenteSkuRespaldo,
                fuentes.Select(f => ($"SELECT TOP 1 {f.Columnas} FROM {f.Vista} WHERE {filtro}", param)).ToArray());
        }

        /// <summary>
        /// Ejecuta las consultas en orden empezando por la última fuente que funcionó; la primera
        /// que responde con columnas queda recordada en <paramref name="fuente"/>.
        /// </summary>
        private DataTable EjecutarCascadaSku(
            ref int fuente,
            (string Sql, Action<SqlCommand> Params)[] consultas)
        {
            // One connection serves every attempt in both passes.
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            // An index that is out of range, such as the -1 left by a total failure, starts at 0.
            // For example, with four queries and fuente = 2, the first pass tries 2 and 3; if both
            // throw, the second pass tries 0 to 3.
            int primera = fuente >= 0 && fuente < consultas.Length ? fuente : 0;
            // Si la fuente recordada falla, una segunda pasada arranca en la 0.
            for (int pasada = 0; pasada < 2; pasada++)
            {
                for (int i = primera; i < consultas.Length; i++)
                {
                    try
                    {
                        using var cmd = new SqlCommand(consultas[i].Sql, cn);
                        consultas[i].Params?.Invoke(cmd);
                        var table = new DataTable();
                        using var da = new SqlDataAdapter(cmd);
                        da.Fill(table);
                        // Success is judged by the presence of columns, not rows. A source that
                        // exists but matches nothing ends the cascade with an empty table and
                        // becomes the remembered source.
                        if (table.Columns.Count > 0)
                        {
                            fuente = i;
                            return table;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing source is logged at debug level and the loop moves on to the
                        // next one.
                        Helpers.AppLogger.Debug("[FrmDocumentoVentaBase.Sku] " + ex.Message);
                    }
                }
                // A run that already started at 0 has tried every source, so it makes no second
                // pass.
                if (primera == 0) break;
                primera = 0;
            }
            // When every source fails, the start resets to 0 for the next call, and the caller
            // gets a table with no columns and zero rows.
            fuente = -1;
            return new DataTable();
        }

        // ===== Filtro por talla (POS) =====================================
        // Solo opera si la columna existe: sin el script SQL de tallas el POS
        // sigue vendiendo exactamente igual.
        private bool TallasDisponibles
        {
            get
            {
                // The column check runs once per form instance. A false caused by a connection
                // error is cached as well.
                if (!_tallasResueltas)
                {
                    _tallasDisponibles = ColumnaExisteSimpleVenta("Articulos", "ManejaTallas");
                    _tallasResueltas = true;
                }
                return _tallasDisponibles;
            }
        }

        // Compara IdArticuloTalla de una fila contra el objetivo manejando DBNull/null.
        private static bool MismaTallaFila(DataRow r, int? idArticuloTalla)
        {
            // When the table has no size column, a row matches only a null target.
            if (!r.Table.Columns.Contains("IdArticuloTalla")) return !idArticuloTalla.HasValue;
            // DBNull is read as null, so a row without a size equals a null target. A row holding
            // 5 equals only 5.
            int? fila = r["IdArticuloTalla"] == DBNull.Value
                ? null
                : Convert.ToInt32(r["IdArticuloTalla"]);
            return fila == idArticuloTalla;
        }

        /// <summary>
        /// El valor de la talla para rotularla.
        /// </summary>
        private static string ObtenerValorTalla(int idArticuloTalla)
            => IxriZo.Inventario.SelectorTalla.ValorDeTalla(idArticuloTalla);

        /// <summary>
        /// Si la columna existe en la tabla indicada (esquema dbo).
        /// </summary>
        private static bool ColumnaExisteSimpleVenta(string tabla, string columna)
        {
            try
            {
                using var cn = Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    @"SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cn);
                // COL_LENGTH needs the schema-qualified name, so "dbo." is put in front of the
                // table name.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Pide la talla del artículo. Devuelve el id o null si no se eligió ninguna
        /// (el llamador omite el artículo).
        /// </summary>
        private int? SeleccionarTallaPos(int idArticulo, string descripcion)
        {
            var idAlmacen = ObtenerIdAlmacenSeleccionado();
            // Returns null when the selector returns nothing, which the callers treat as a cancel.
            return IxriZo.Inventario.SelectorTalla.Elegir(this, idArticulo, descripcion, idAlmacen)?.IdArticuloTalla;
        }

        // Prepass de tallas: elige talla para todas las partidas del detalle
        // que se venden por talla y aún no la traen.
        private bool ResolverTallasPendientes()
        {
            // Returning true means the sale may go on. With the feature off or no size column on
            // the detail, nothing is asked.
            if (!TallasDisponibles || !dtDetalle.Columns.Contains("IdArticuloTalla")) return true;
            // Only lines with a real article id and no size yet are pending.
            var pend = dtDetalle.Rows.Cast<DataRow>()
                .Where(r => r["IdArticuloTalla"] == DBNull.Value
                            && r["ArticuloId"] != DBNull.Value
                            && Convert.ToInt32(r["ArticuloId"]) > 0)
                .ToList();
            if (pend.Count == 0) return true;
            // Solo le preguntamos talla a los artículos que se venden por talla.
            var conTallas = new HashSet<int>();
            try
            {
                // Distinct ids go into a single IN query. They come from Convert.ToInt32, so the
                // list holds only integers.
                var idsArt = pend.Select(r => Convert.ToInt32(r["ArticuloId"])).Distinct().ToList();
                using var cn = Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    ("SELECT IdArticulo FROM dbo.Articulos WHERE ISNULL(ManejaTallas,0) = 1 AND IdArticulo IN ("
                     + string.Join(",", idsArt) + ")"), cn);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) conTallas.Add(Convert.ToInt32(rd[0]));
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[VentasFrm] ResolverTallasPendientes: " + ex.Message);
                // If the query fails, no sizes are asked and the sale goes on.
                return true; 
            }
            if (conTallas.Count == 0) return true; // ninguno maneja tallas: no preguntar
            foreach (var r in pend)
            {
                int idArt = Convert.ToInt32(r["ArticuloId"]);
                // Lines whose article does not use sizes keep a null size.
                if (!conTallas.Contains(idArt)) continue;
                string desc = r["Descripcion"]?.ToString() ?? "";
                int? talla = SeleccionarTallaPos(idArt, desc);
                if (!talla.HasValue)
                {
                    XtraMessageBox.Show(
                        "«" + desc + "» se vende por talla y esta partida no tiene ninguna.\n\n"
                        + "Elija la talla o quite la partida: sin ella no se puede saber de qué talla descontar la mercancía.",
                        "Falta la talla", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The first missing choice stops the whole sale. Lines already assigned
                    // earlier in this loop keep their new size.
                    return false; // aborta el intento de venta actual
                }
                r["IdArticuloTalla"] = talla.Value;
                string valor = ObtenerValorTalla(talla.Value);
                // The suffix is added only when it is not already in the description. For example,
                // "Playera" with size value M becomes "Playera - Talla M", and a second pass
                // leaves it unchanged.
                if (!string.IsNullOrWhiteSpace(valor) && !desc.Contains("Talla " + valor))
                    r["Descripcion"] = desc + " - Talla " + valor;
            }
            return true;
        }

        /// <summary>
        /// Al iniciar un documento vacío, corta la captura si la política de retiro
        /// bloquea la venta por tope de efectivo.
        /// </summary>
        private bool TopeEfectivoImpideVender()
        {
            // The check only applies while the document is empty. Once a line exists, the cash cap
            // no longer stops captures.
            if (dtDetalle.Rows.Count > 0) return false;
            var bloqueo = IxriZo.Cajas.RetiroPolitica.VentaBloqueadaPorTope(
                IxriZo.Cajas.CajaService.TiendaActual, Program.IdCaja);
            // A null result means no block; any text is the message shown to the cashier.
            if (bloqueo == null) return false;
            XtraMessageBox.Show(bloqueo, "Retiro requerido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }

        /// <summary>
        /// Captura por código de barras enfocada en txtArticuloCodigo: resuelve el artículo
        /// (cantidad delante del código, rollo, peso embebido, talla, equivalentes, credencial),
        /// valida baja y catálogo de la tienda, calcula cantidad y precio y entrega la partida.
        /// </summary>
        private void BuscarArticulo()
        {
            // Editing the ticket leaves checkout before anything else happens.
            this.SalirDelCobroPorCambioDelTicket();
            // The one-shot values are copied and cleared right away, so they apply only to this
            // search, even when it returns early below.
            decimal precioManualForzado = _precioManualBusqueda;
            var descripcionManualForzada = _descripcionManualBusqueda;
            // A recharge line needs both the flag and a positive forced price.
            bool esPartidaDeRecarga = _partidaDeRecargaBusqueda && precioManualForzado > 0m;
            _precioManualBusqueda = 0m;
            _descripcionManualBusqueda = string.Empty;
            _partidaDeRecargaBusqueda = false;

            // Recharge lines skip the franja check, the cash cap and the license block.
            if (!esPartidaDeRecarga && DetenerPorCapturaEnFranja()) return;

            var skuProvider = txtArticuloCodigo.Text.Trim();
            if (string.IsNullOrWhiteSpace(skuProvider)) return;
            if (!esPartidaDeRecarga && TopeEfectivoImpideVender()) return;
            // The license check runs only when a new document would be started, and it clears the
            // code box when it blocks.
            if (!esPartidaDeRecarga && dtDetalle.Rows.Count == 0
                && IxriZo.Actualizacion.LicenciaAviso.BloqueaDocumentoNuevo(this))
            {
                txtArticuloCodigo.Text = string.Empty;
                return;
            }

            // The free-article key takes its own path before any quantity, roll or weight parsing.
            if (EsClaveArticuloLibre(skuProvider))
            {
                AgregarArticuloLibreDesdePOS(skuProvider);
                return;
            }

            decimal cantidadSku = 0m;
            Core.Ventas.CodigoConCantidad cantidadCodigo =
                Core.Ventas.CantidadEnCodigo.Leer(skuProvider);
            // Counts as a quantity scan when the reader found a quantity or returned a reason for
            // rejecting one.
            bool escaneadoConCantidad = cantidadCodigo.Aplica || cantidadCodigo.Motivo.Length > 0;
            if (escaneadoConCantidad)
            {
                // Una clave con asterisco es artículo sólo si existe; si no, se lee como
                // cantidad delante del código.
                bool clave = false;
                try
                {
                    // The whole text, asterisk included, is searched first. If it matches an
                    // article, the quantity reading is ignored.
                    clave = BuscarArticuloPorSkuConFallback(skuProvider).Rows.Count > 0;
                }
                catch (Exception ex)
                {
                    IxriZo.Helpers.AppLogger.Debug("[POS] clave con asterisco: " + ex.Message);
                }
                if (!clave)
                {
                    var aviso = cantidadCodigo.Motivo;
                    // The free article refuses a quantity in front, so it gets its own message
                    // when the reader gave none.
                    if (aviso.Length == 0 && EsClaveArticuloLibre(cantidadCodigo.Clave))
                        aviso = "El artículo libre se captura sin cantidad delante: teclee su clave "
                              + "y Enter, y la cantidad en su ventana.";
                    if (aviso.Length > 0)
                    {
                        XtraMessageBox.Show(aviso, "Cantidad delante del código",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtArticuloCodigo.Focus();
                        txtArticuloCodigo.SelectAll();
                        return;
                    }
                    // From here on the code part stands in for the scanned text, and the quantity
                    // waits for the quantity branch below.
                    skuProvider = cantidadCodigo.Clave;
                    cantidadSku = cantidadCodigo.Cantidad;
                }
            }

            // The roll marker is reset for each scan. Later checks treat any value above zero as a
            // roll capture.
            _rolloEscaneado = 0;
            var codigoRollo = IxriZo.Ventas.CodigoRolloConfig.Leer(skuProvider);
            if (codigoRollo.EsRollo)
            {
                // ResolverRolloEscaneado may rewrite the code; a false result ends the search.
                if (!ResolverRolloEscaneado(codigoRollo, ref skuProvider)) return;
            }
            else if (codigoRollo.Motivo.Length > 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    codigoRollo.Motivo, "Etiqueta de rollo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtArticuloCodigo.Text = string.Empty;
                txtArticuloCodigo.Focus();
                return;
            }

            // Decodificacion de codigos de barras con peso embebido.
            var codigoPeso = IxriZo.Ventas.CodigoBarrasPeso.Decodificar(skuProvider);
            if (codigoPeso.EsCodigoPeso)
            {
                // With a weight or amount barcode, the article is looked up by its article part
                // only.
                skuProvider = codigoPeso.CodigoArticulo;
            }

            try
            {
                var row = BuscarArticuloPorSkuConFallback(skuProvider);
                // Prueba con el código bruto si el con-peso no encontró nada.
                if (row.Rows.Count == 0 && codigoPeso.EsCodigoPeso &&
                    !string.Equals(codigoPeso.CodigoRaw, codigoPeso.CodigoArticulo, StringComparison.Ordinal))
                {
                    row = BuscarArticuloPorSkuConFallback(codigoPeso.CodigoRaw);
                }

                // Código de barra con talla: no es clave de artículo, es id de presentación;
                // se usa su artículo base.
                int? idArticuloTalla = null;
                // The size barcode is tried only when nothing was found and sizes are enabled:
                // first the code, then the raw weight code.
                if (row.Rows.Count == 0 && TallasDisponibles)
                {
                    var porBarras = IxriZo.Inventario.ArticulosTallaService.ResolverPorCodigoBarras(skuProvider)
                                     ?? (codigoPeso.EsCodigoPeso
                                         ? IxriZo.Inventario.ArticulosTallaService.ResolverPorCodigoBarras(codigoPeso.CodigoRaw)
                                         : null);
                    if (porBarras != null)
                    {
                        idArticuloTalla = porBarras.IdArticuloTalla;
                        // The size comes from the barcode, so the size prompt further down is
                        // skipped.
                        row = BuscarArticuloPorSkuConFallback(porBarras.Clave);
                    }
                }

                // Código equivalente: se cobra el artículo ligado multiplicando por su factor.
                decimal factorEquivalente = 1m;
                string avisoEquivalente = string.Empty;
                // Equivalents are tried only after the other lookups failed. An active one gives
                // the linked key and a factor; an inactive one only leaves a message to show.
                if (row.Rows.Count == 0)
                {
                    var resolucionEq = IxriZo.Articulos.EquivalentesService.BuscarPorCodigo(
                        skuProvider, codigoPeso.EsCodigoPeso ? codigoPeso.CodigoRaw : null);
                    if (resolucionEq != null && resolucionEq.Activo && !string.IsNullOrWhiteSpace(resolucionEq.Clave))
                    {
                        factorEquivalente = resolucionEq.Factor;
                        row = BuscarArticuloPorSkuConFallback(resolucionEq.Clave);
                    }
                    else if (resolucionEq != null && !resolucionEq.Activo)
                    {
                        avisoEquivalente = resolucionEq.AvisoDesactivado(true);
                    }
                }

                // A code that is a customer credential is handled there, and no article is added.
                if (row.Rows.Count == 0 && IntentarCredencialCliente(skuProvider))
                {
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return;
                }

                // The deactivated-equivalent message takes the place of the generic "not found"
                // one.
                if (row.Rows.Count == 0)
                {
                    if (avisoEquivalente.Length > 0)
                    {
                        XtraMessageBox.Show(avisoEquivalente, "Código desactivado",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        XtraMessageBox.Show("Artículo no encontrado", "Aviso",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return;
                }

                // Only the first row is used, even when a source returned several.
                DataRow r = row.Rows[0];
                int idArticulo = Convert.ToInt32(r["IdArticulo"]);

                // Artículo dado de baja (Articulos.EnBaja=1): NO se vende.
                if (EsArticuloEnBaja(idArticulo))
                {
                    XtraMessageBox.Show("Este artículo está DADO DE BAJA y no se puede vender.",
                        "Artículo en baja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return;
                }

                // Catálogo por tienda: si la sucursal activa usa un catálogo propio, manda el suyo.
                var veredicto = Articulos.CatalogoTiendaConfig.Resolver(idArticulo);
                if (!veredicto.Disponible)
                {
                    XtraMessageBox.Show(veredicto.Explicacion, "Artículo fuera del catálogo de la tienda",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return;
                }

                string descripcion = r["Descripcion"]?.ToString() ?? string.Empty;
                string unidad = r.Table.Columns.Contains("UnidadNombre")
                    ? (r["UnidadNombre"]?.ToString() ?? string.Empty)
                    : string.Empty;
                // An empty unit from the source falls back to the article's output unit.
                if (string.IsNullOrWhiteSpace(unidad))
                    unidad = ObtenerUnidadSalidaNombre(idArticulo);

                decimal precioBase = 0;
                // In a purchase the base price starts as the proposed cost. In a sale it stays 0
                // until the tiered price is taken further down.
                if (EsCompra) precioBase = CostoUnitarioPropuesto(idArticulo);
                decimal tasaIvaArticulo = ObtenerTasaIvaArticulo(idArticulo);
                string objetoImpArticulo = ObtenerObjetoImpuestoArticulo(idArticulo);
                var snapArticulo = Articulos.ArticuloCache.Obtener(idArticulo);
                bool esPesable = snapArticulo.EsPesable;
                bool requiereReceta = PideRecetaEnEstaCaja(snapArticulo.RequiereReceta);
                // The size is asked only when it did not come from a barcode. A size from
                // recapture is preferred over the prompt.
                if (TallasDisponibles && !idArticuloTalla.HasValue && snapArticulo.ManejaTallas)
                {
                    idArticuloTalla = TallaDeRecaptura(idArticulo)
                                      ?? SeleccionarTallaPos(idArticulo, descripcion);
                    if (!idArticuloTalla.HasValue)
                    {
                        // Canceling the size prompt clears the code and adds nothing.
                        txtArticuloCodigo.Text = string.Empty; // cancelar: abortamos la búsqueda y dejamos el SKU listo para reescanear/editar
                        txtArticuloCodigo.Focus();
                        return; // cancelado: no se agrega el artículo
                    }
                }
                if (idArticuloTalla.HasValue)
                {
                    string valor = ObtenerValorTalla(idArticuloTalla.Value);
                    if (!string.IsNullOrWhiteSpace(valor))
                        descripcion = descripcion + " - Talla " + valor;
                }

                bool usarCantidadManual = false;
                bool montoPreviUsado = false;
                decimal montoObjetivo = 0m;
                // An amount barcode puts its amount into montoPrevia, so it is handled by the
                // amount branch below unless a quantity written before the code comes first.
                if (codigoPeso.EsMonto && codigoPeso.Cantidad > 0m)
                    montoPrevia = codigoPeso.Cantidad;
                // Quantity precedence: recharge (always 1), then scanned weight, then the quantity
                // before the code, then the pending amount, then the pending quantity, and last
                // the quantity box.
                decimal cantidadAUsar;
                if (esPartidaDeRecarga)
                {
                    cantidadAUsar = 1m;
                    usarCantidadManual = true;
                }
                else if (codigoPeso.EsCodigoPeso && !codigoPeso.EsMonto &&
                         codigoPeso.Cantidad > 0m)
                {
                    cantidadAUsar = codigoPeso.Cantidad;
                    usarCantidadManual = true;
                    // A scanned quantity replaces any pending quantity or amount, so both are
                    // cleared.
                    cantidadPrevia = 0m; montoPrevia = 0m; // se reemplaza por la del escaneo del codigo de barras
                }
                else if (cantidadSku > 0m)
                {
                    cantidadAUsar = cantidadSku;
                    usarCantidadManual = true;
                    cantidadPrevia = 0m; montoPrevia = 0m; // se reemplaza por la del SKU
                }
                else if (montoPrevia > 0m)
                {
                    montoObjetivo = montoPrevia;
                    decimal precioRef = EsCompra
                        ? precioBase
                        : _precioService.ObtenerPrecio(
                            idArticulo,
                            _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : (int?)null,
                            Program.IdCaja,
                            Program.IdTienda,
                            1m,
                            _nivelPrecioManual);
                    // When the price service gives 0 or less, precioBase is used. In a sale that
                    // is still 0, which leads to a quantity of 1.
                    if (precioRef <= 0) precioRef = precioBase;
                    // Example: an amount of 50 at 120 per unit gives 50 / 120 = 0.41666…, which
                    // rounds to 0.4167.
                    cantidadAUsar = precioRef > 0 ? Math.Round(montoPrevia / precioRef, 4, MidpointRounding.AwayFromZero) : 1m;
                    // The quantity is never left at zero, even when the division rounds to 0.
                    if (cantidadAUsar <= 0) cantidadAUsar = 0.0001m;
                    usarCantidadManual = true;
                    montoPreviUsado = true;
                    // Both pending values are cleared once used, so they do not carry over to the
                    // next scan.
                    montoPrevia = 0m; cantidadPrevia = 0m;
                }
                else if (cantidadPrevia > 0)
                {
                    cantidadAUsar = cantidadPrevia;
                    usarCantidadManual = true;
                    cantidadPrevia = 0;
                }
                else
                {
                    // An unreadable or non-positive box value becomes 1. A typed 1 is not counted
                    // as a manual quantity.
                    if (!decimal.TryParse(txtCantidad.Text, out cantidadAUsar) || cantidadAUsar <= 0)
                        cantidadAUsar = 1m;
                    else
                        usarCantidadManual = cantidadAUsar != 1m;
                }

                if (factorEquivalente != 1m)
                {
                    // Example: a factor of 12 with quantity 2 charges 24 units of the linked
                    // article.
                    cantidadAUsar *= factorEquivalente;
                    usarCantidadManual = true;
                }

                if (!EsCompra)
                    precioBase = PrecioPorCantidadBase(idArticulo, CantidadParaEscalon(idArticulo, cantidadAUsar));

                if (esPartidaDeRecarga)
                    precioBase = precioManualForzado;

                // Recapture runs after pricing, so it can replace the quantity, the manual flag
                // and the price.
                AplicarRecapturaACaptura(idArticulo, ref cantidadAUsar, ref usarCantidadManual, ref precioBase);

                // Free pricing never applies in purchases. A quantity taken from an amount also
                // forces free pricing.
                bool precioSiempreLibre = !EsCompra && (
                    VenderPrecioLibreHabilitado()
                    || ArticuloPrecioSiempreLibre(idArticulo)
                    || SolicitarPrecioManualHabilitado()
                    || montoPreviUsado);
                var propuesta = Core.Ventas.PrecioCapturaPartida.Proponer(
                    precioBase, precioSiempreLibre, EsCompra, precioBase);
                // When the proposal asks for a typed price, the capture stops at a warning and no
                // line is added.
                if (propuesta.DaPermisoDeTeclear)
                {
                    XtraMessageBox.Show(propuesta.AvisoEnBarra, "Artículo sin precio",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtArticuloCodigo.Text = string.Empty;
                    txtArticuloCodigo.Focus();
                    return;
                }

                var artFinal = CrearArticuloParaCantidad(
                    idArticulo,
                    esPesable,
                    cantidadAUsar,
                    usarCantidadManual,
                    precioBase,
                    EsCompra,
                    descripcion
                );

                if (esPartidaDeRecarga)
                {
                    // A recharge line skips the quantity window and keeps its fixed price.
                    artFinal.OmitirSolicitudCantidad = true;
                    artFinal.PrecioSiempreLibre = false;
                }
                if (!EsCompra)
                    artFinal.PrecioPorCantidad = c => PrecioPorCantidadBase(idArticulo, CantidadParaEscalon(idArticulo, c));
                // The last argument is true when the quantity already came from the code, an
                // equivalent factor, an amount or a roll.
                PrepararUnidadEntradaCaptura(
                    artFinal,
                    idArticulo,
                    factorEquivalente != 1m || codigoPeso.EsCodigoPeso || montoPreviUsado || _rolloEscaneado > 0);

                // Monto "despachar $50 de carne": la cantidad ya es exacta en gramos
                // (precio por kg x 50), no se redondea al paso del peso.
                if (montoPreviUsado && esPesable)
                    artFinal.PesoPreestablecido = cantidadAUsar;
                if (codigoPeso.EsCodigoPeso && codigoPeso.Cantidad > 0m)
                {
                    artFinal.OmitirSolicitudCantidad = true;
                    // Any quantity embedded in the barcode skips the prompt, but only a weight
                    // barcode presets the scale weight.
                    if (codigoPeso.EsPeso)
                        artFinal.PesoPreestablecido = codigoPeso.Cantidad;
                }
                // Roll captures skip the window only when quantity is the only thing it would ask
                // for.
                if (_rolloEscaneado > 0 && !EsCompra && IxriZo.Ventas.VentaCantidadHelper.SoloPediriaCantidad(artFinal))
                    artFinal.OmitirSolicitudCantidad = true;

                MarcarRecapturaEnArticulo(artFinal, idArticulo);

                // The quantity helper's owner and callbacks are set before each capture, so they
                // reflect this search; price changes ask for permission except on recharge lines.
                VentaCantidadHelper.Owner = this;
                VentaCantidadHelper.LeerPesoBascula = LeerPesoDesdeBascula;
                VentaCantidadHelper.CambioDePrecioPidePermiso = () => !esPartidaDeRecarga;
                MostrarExistenciaAlCapturar(idArticulo, idArticuloTalla);
                // When the franja capture takes over, it calls EntrarVentanaCantidad later, so
                // this method ends here.
                if (IniciarCapturaEnFranja(artFinal, EntrarVentanaCantidad))
                {
                    return;
                }
                decimal cantidadFinal = VentaCantidadHelper.ObtenerCantidadFinal(artFinal);
                // A quantity of zero or less means the window was canceled, and no line is added.
                if (cantidadFinal <= 0) return;
                EntrarVentanaCantidad(cantidadFinal);

                // Agrega la partida con la cantidad ya capturada; la franja la llama al terminar.
                void EntrarVentanaCantidad(decimal cantidad) => AgregarPartidaDeArticulo(
                    idArticulo, cantidad, r["Clave"]?.ToString() ?? skuProvider, descripcion, unidad,
                    objetoImpArticulo, esPesable, precioBase, tasaIvaArticulo, requiereReceta, snapArticulo,
                    idArticuloTalla, montoPreviUsado, montoObjetivo, precioManualForzado,
                    descripcionManualForzada, esPartidaDeRecarga);
            }
            catch (Exception ex)
            {
                // Any error is logged and shown, and no line is added.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase", ex);
                XtraMessageBox.Show("Error al buscar artículo: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Deja vacíos nombre, existencia, precio e importe de la captura de artículo.
        /// </summary>
        private void LimpiarCamposCapturaArticulo()
        {
            txtNombreArticulo.Text = string.Empty;
            txtExistencia.Text = string.Empty;
            txtPrecioUnitario.Text = string.Empty;
            txtImporteInput.Text = string.Empty;
        }

        /// <summary>
        /// Clave del artículo libre desde el POS (captura sin catálogo). Configuración
        /// POS_ARTICULO_LIBRE_CLAVE, por defecto "0".
        /// </summary>
        private string ObtenerClaveArticuloLibre()
        {
            try
            {
                var v = _configService.Get("POS_ARTICULO_LIBRE_CLAVE");
                // A missing or blank setting gives "0"; other values are trimmed.
                return string.IsNullOrWhiteSpace(v) ? "0" : v.Trim();
            }
            catch { return "0"; }
        }
    }
}
