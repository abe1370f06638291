/*
 * Saves an article's prices for the selected list and its supplier links, and loads those links
 * into the supplier grid. All work runs inside the caller's SqlTransaction, except loading and the
 * learned-code lookup, which open their own connection. Column names are resolved at run time from
 * alternative spellings and cached in _colsPrecios and _colsArticulosProveedor on first use.
 * CargarArticulosProveedorDesdeTabla fills _proveedoresCargados, the baseline that
 * ConfirmarQuitarCodigosProveedor and GuardarArticulosProveedor compare with the grid, so it must
 * run before either of them. Saving removes links that left the grid and upserts the rest, writing
 * only the columns that changed.
 */
using System.Data;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Articulos;
using IxriZo.Core.Compras;
using IxriZo.Configuracion;
using IxriZo.Edicion;
using IxriZo.Helpers;
using Dapper;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Formulario para dar de alta un artículo rápido: precios por lista y proveedores del artículo.
    /// </summary>
    public partial class AltaRapidaArticuloFrm : DevExpress.XtraEditors.XtraForm
    {
        // ---------- Conversión de precios ----------

        /// <summary>Si cambió la casilla «ya incluye impuestos», convierte los precios de las
        /// demás listas del artículo para que la caja les cobre lo mismo.</summary>
        private void ConvertirOtrasListasSiCambioLaCasilla(SqlTransaction trx, int idArticulo)
        {
            // The convention is chosen from the form's settings and the previously saved «includes
            // taxes» flag; Ninguna means the flag did not change, so other lists need no
            // conversion.
            var convencion = ConvencionDeLaFicha().OtrasListas(_precioGuardadoConImpuesto);
            if (convencion == IxriZo.Core.Articulos.ConversionPrecioVenta.Ninguna) return;
            // The selected list must be known because it is excluded from the conversion; its own
            // rows are rewritten by GuardarPreciosUnificados.
            if (!TablaExiste("Precios", trx) || lkpListaPrecios.EditValue == null || lkpListaPrecios.EditValue == DBNull.Value) return;
            if (_colsPrecios.Count == 0) CargarColumnas("Precios", _colsPrecios, trx);

            string colPrecio = Col(_colsPrecios, "Precio", "precio", "precio_venta", "PrecioVenta");
            // Both spellings can exist in the same table, and each one found becomes an OR term;
            // Distinct stops the same name from producing a duplicate term when both lookups
            // return the same column.
            var colIdArticulo = new[] { Col(_colsPrecios, "ArticuloId", "articulo_id"), Col(_colsPrecios, "IdArticulo", "id_articulo") }.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var colIdLista = new[] { Col(_colsPrecios, "ListaPrecioId", "lista_precio_id"), Col(_colsPrecios, "IdListaPrecio", "id_lista_precio", "lista_id") }.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (string.IsNullOrWhiteSpace(colPrecio) || colIdArticulo.Count == 0 || colIdLista.Count == 0) return;

            var (_, iepsMarcado, ivaMarcado) = ParamsMargen();
            // A factor of 1 leaves every price unchanged when multiplied or divided, so no UPDATE
            // is issued.
            decimal factor = CalculosPrecio.FactorExtraccion(iepsMarcado, ivaMarcado);
            if (factor == 1m) return;

            string sqlWhere = "(" + string.Join(" OR ", colIdArticulo.Select((c, i) => $"[{c}] = @idArticulo{i}")) + ")";
            // ISNULL maps a NULL list id to -1 so those rows still count as other lists. A plain
            // NOT over a NULL comparison gives UNKNOWN, and the row would be skipped.
            string whereEnOtrasListas = "(" + string.Join(" OR ", colIdLista.Select((c, i) => $"ISNULL([{c}], -1) = @idLista{i}")) + ")";
            // PonerImpuestos divides by the factor and rounds to 2 decimals; the other direction
            // multiplies and keeps 4. With an illustrative factor of 0.8, a stored 92.8 becomes
            // 116.00, and 116 becomes 92.8000.
            string cuerpo = convencion == IxriZo.Core.Articulos.ConversionPrecioVenta.PonerImpuestos
                ? $"ROUND([{colPrecio}] / @factor, 2)"
                : $"ROUND([{colPrecio}] * @factor, 4)";

            // The command uses the transaction's connection, so the conversion commits or rolls
            // back together with the rest of the save.
            var sql = new SqlCommand($"UPDATE [Precios] SET [{colPrecio}] = {cuerpo} WHERE {sqlWhere} AND NOT {whereEnOtrasListas}", trx.Connection, trx);
            int filasConvertidas;
            try
            {
                for (int i = 0; i < colIdArticulo.Count; i++) sql.Parameters.AddWithValue($"@idArticulo{i}", idArticulo);
                for (int i = 0; i < colIdLista.Count; i++) sql.Parameters.AddWithValue($"@idLista{i}", Convert.ToInt32(lkpListaPrecios.EditValue));
                // Precision and scale are set explicitly so the factor is sent with all of its
                // decimal digits instead of a type inferred from the value.
                sql.Parameters.Add("@factor", SqlDbType.Decimal).Precision = 38;
                sql.Parameters["@factor"].Scale = 28;
                sql.Parameters["@factor"].Value = factor;

                filasConvertidas = sql.ExecuteNonQuery();
            }
            finally { sql.Dispose(); }

            // Only a conversion that actually touched rows is logged.
            if (filasConvertidas > 0)
                AppLogger.Info($"[AltaRapida] artículo {idArticulo}: la casilla «ya incluye impuestos» cambió; {filasConvertidas} precio(s) de " +
                    $"otras listas se convirtieron ({convencion}) para que la caja les cobre lo mismo.");
        }

        // ---------- Precios ----------

        private void GuardarPreciosUnificados(SqlTransaction trx, int idArticulo)
        {
            // The counter is reset on every save; it counts grid margins that could not be turned
            // into a storable value.
            _margenesSinGuardar = 0;
            if (!TablaExiste("Precios", trx) || lkpListaPrecios.EditValue == null || lkpListaPrecios.EditValue == DBNull.Value) return;
            if (_colsPrecios.Count == 0) CargarColumnas("Precios", _colsPrecios, trx);

            string colIdArticulo = Col(_colsPrecios, "ArticuloId", "articulo_id");
            string colIdArticuloAlt = Col(_colsPrecios, "IdArticulo", "id_articulo");
            string colIdLista = Col(_colsPrecios, "ListaPrecioId", "lista_precio_id");
            string colIdListaAlt = Col(_colsPrecios, "IdListaPrecio", "id_lista_precio", "lista_id");
            string colCantidadMinima = Col(_colsPrecios, "CantidadMinima", "cantidad_minima", "cantidad", "desde");
            string colPrecio = Col(_colsPrecios, "Precio", "precio", "precio_venta", "PrecioVenta");
            // Without a quantity or price column there is nothing meaningful to insert, so the
            // existing rows are left as they are.
            if (string.IsNullOrWhiteSpace(colCantidadMinima) || string.IsNullOrWhiteSpace(colPrecio)) return;

            var colIdArticuloNames = new[] { colIdArticulo, colIdArticuloAlt }.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var colIdListaNames = new[] { colIdLista, colIdListaAlt }.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (colIdArticuloNames.Count == 0 || colIdListaNames.Count == 0) return;
            int idLista = Convert.ToInt32(lkpListaPrecios.EditValue);
            string sqlWhereArt = "(" + string.Join(" OR ", colIdArticuloNames.Select((c, i) => $"[{c}] = @idArticulo{i}")) + ")";
            string sqlWhereLista = "(" + string.Join(" OR ", colIdListaNames.Select((c, i) => $"[{c}] = @idLista{i}")) + ")";
            // Every row for this article and list is deleted and then re-inserted from the grid,
            // so the table ends up mirroring the grid exactly.
            using (var sqlDel = new SqlCommand("DELETE FROM [Precios] WHERE " + sqlWhereArt + " AND " + sqlWhereLista, trx.Connection, trx))
            {
                for (int i = 0; i < colIdArticuloNames.Count; i++) sqlDel.Parameters.AddWithValue($"@idArticulo{i}", idArticulo);
                for (int i = 0; i < colIdListaNames.Count; i++) sqlDel.Parameters.AddWithValue($"@idLista{i}", idLista);
                sqlDel.ExecuteNonQuery();
            }

            string colFechaMod = Col(_colsPrecios, "FechaUltimaModificacion", "FechaActualizacion", "fecha_actualizacion", "updated_at", "Fecha", "fecha");
            string colActivo = Col(_colsPrecios, "Activo", "activo");
            string colNivel = Col(_colsPrecios, "NivelPrecio", "nivel_precio", "nivel");
            string colMargen = Col(_colsPrecios, "Margen", "margen");

            // Rows are inserted in ascending price level, with a missing level treated as level 1.
            foreach (DataRow r in _dtPrecios!.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted).OrderBy(r => r["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(r["NivelPrecio"])))
            {
                decimal cantMin = r["CantidadMinima"] == DBNull.Value ? 0m : Convert.ToDecimal(r["CantidadMinima"]);
                decimal precio = r["Precio"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Precio"]);
                // Grid prices are converted to the stored basis when the extraction factor is not
                // 1. For example, 116 with a factor of 0.8 is stored as 92.8000.
                if (_factorExtraccionPrecio != 1m) precio = Math.Round(precio * _factorExtraccionPrecio, 4);
                int nivelPrecio = r["NivelPrecio"] == DBNull.Value ? 1 : Convert.ToInt32(r["NivelPrecio"]);
                // Rows with a quantity or price of zero or less are skipped; because the delete
                // already ran, they disappear from the table.
                if (cantMin <= 0 || precio <= 0) continue;

                // The dictionary is case-insensitive, so a later column that resolves to a name
                // already present overwrites that entry instead of repeating the column in the
                // INSERT.
                var campos = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { colCantidadMinima, cantMin }, { colPrecio, precio } };
                if (!string.IsNullOrWhiteSpace(colNivel)) campos[colNivel] = nivelPrecio;
                if (!string.IsNullOrWhiteSpace(colMargen))
                {
                    // A margin is only converted when the grid has one; MargenParaGuardar applies
                    // the profit method, and a null result is stored as NULL and counted in
                    // _margenesSinGuardar.
                    bool moneda = r.Table.Columns.Contains("Margen") && r["Margen"] != DBNull.Value;
                    decimal? margen = moneda
                        ? CalculosPrecio.MargenParaGuardar(Convert.ToDecimal(r["Margen"]), _metodoUtilidad)
                        : null;
                    if (moneda && margen is null) _margenesSinGuardar++;
                    campos[colMargen] = margen.HasValue ? margen.Value : DBNull.Value;
                }
                // The same ids are written under every spelling found, so both columns stay
                // consistent.
                foreach (string cn in colIdArticuloNames) campos[cn] = idArticulo;
                foreach (string cn in colIdListaNames) campos[cn] = idLista;
                if (!string.IsNullOrWhiteSpace(colFechaMod)) campos[colFechaMod] = HorarioSistema.Ahora();
                if (!string.IsNullOrWhiteSpace(colActivo)) campos[colActivo] = true;

                // Columns and parameter names come from two passes over the same unchanged
                // dictionary, so @p{i} lines up with the i-th column.
                string cols = string.Join(", ", campos.Keys.Select(c => $"[{c}]"));
                string vals = string.Join(", ", campos.Keys.Select((_, i) => $"@p{i}"));
                // The command is disposed at the end of each loop iteration.
                using var sqlIns = new SqlCommand($"INSERT INTO [Precios] ({cols}) VALUES ({vals})", trx.Connection, trx);
                int pi = 0;
                foreach (var kv in campos) { sqlIns.Parameters.AddWithValue($"@p{pi}", kv.Value ?? DBNull.Value); pi++; }
                sqlIns.ExecuteNonQuery();
            }
        }

        // ---------- Artículos del proveedor ----------
        private void CargarArticulosProveedorDesdeTabla(int idArticulo)
        {
            // The grid and the baseline snapshot are cleared together so the next save compares
            // against this load only.
            _dtArticulosProveedor!.Clear();
            _proveedoresCargados.Clear();
            // A single empty row (no supplier, cost 0, time 0) is added so the grid always has a
            // row to type into; the values follow the table's IdProveedor, UltCosto, TiemEntrega
            // order.
            if (!TablaExiste("ArticulosProveedor", null)) { _dtArticulosProveedor.Rows.Add(DBNull.Value, 0m, 0); return; }
            if (_colsArticulosProveedor.Count == 0) CargarColumnas("ArticulosProveedor", _colsArticulosProveedor, null);

            string colIdArticulo = Col(_colsArticulosProveedor, "IdArticulo", "id_articulo", "ArticuloId", "articulo_id");
            string colIdProveedor = Col(_colsArticulosProveedor, "IdProveedor", "id_proveedor", "ProveedorId", "proveedor_id");
            string colUltCosto = Col(_colsArticulosProveedor, "UltCosto", "UltimoCosto", "ultimo_costo", "costo");
            string colTiemEntrega = Col(_colsArticulosProveedor, "TiemEntrega", "TiempoEntrega", "tiempo_entrega", "dias_entrega");

            if (string.IsNullOrWhiteSpace(colIdArticulo) || string.IsNullOrWhiteSpace(colIdProveedor))
            {
                _dtArticulosProveedor.Rows.Add(DBNull.Value, 0m, 0);
                return;
            }
            // Missing cost or delivery columns are replaced with typed zeros so the query always
            // returns the same three columns.
            string sqlUltCosto = string.IsNullOrWhiteSpace(colUltCosto) ? "CAST(0 AS DECIMAL(18,2))" : $"[{colUltCosto}]";
            string sqlTiemEntrega = string.IsNullOrWhiteSpace(colTiemEntrega) ? "CAST(0 AS INT)" : $"[{colTiemEntrega}]";

            // A separate connection is opened here because loading happens outside any save
            // transaction.
            using var cn = SqlConnectionFactory.OpenNew();
            using var sql = new SqlCommand($@"
SELECT [{colIdProveedor}] AS IdProveedor,
       {sqlUltCosto} AS UltCosto,
       {sqlTiemEntrega} AS TiemEntrega
FROM ArticulosProveedor
WHERE [{colIdArticulo}] = @idArticulo
ORDER BY [{colIdProveedor}]", cn);
            sql.Parameters.AddWithValue("@idArticulo", idArticulo);
            var tmp = new DataTable();
            new SqlDataAdapter(sql).Fill(tmp);
            foreach (DataRow r in tmp.Rows)
            {
                // Rows without a supplier id are ignored.
                if (r["IdProveedor"] == DBNull.Value) continue;
                int idProv = Convert.ToInt32(r["IdProveedor"]);
                decimal ultCosto = r["UltCosto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["UltCosto"]);
                int tiemEntrega = r["TiemEntrega"] == DBNull.Value ? 0 : Convert.ToInt32(r["TiemEntrega"]);
                _dtArticulosProveedor.Rows.Add(idProv, ultCosto, tiemEntrega);
                // TryAdd keeps the first values when a supplier appears twice, while the grid
                // still receives both rows.
                _proveedoresCargados.TryAdd(idProv, (ultCosto, tiemEntrega));
            }
            // The empty placeholder row is added when the article has no suppliers yet.
            if (_dtArticulosProveedor.Rows.Count == 0) _dtArticulosProveedor.Rows.Add(DBNull.Value, 0m, 0);
        }

        /// <summary>
        /// Guarda los proveedores del artículo: borra los que se quitaron de la rejilla,
        /// da de alta los nuevos y solo actualiza el costo o el tiempo de entrega que cambió.
        /// Devuelve los proveedores capturados (null si la tabla no existe).
        /// </summary>
        private Dictionary<int, (decimal costo, int tiemEntrega)>? GuardarArticulosProveedor(SqlTransaction trx, int idArticulo)
        {
            // A null return tells the caller that supplier links were not saved.
            if (!TablaExiste("ArticulosProveedor", trx)) return null;
            if (_colsArticulosProveedor.Count == 0) CargarColumnas("ArticulosProveedor", _colsArticulosProveedor, trx);
            string colIdArticulo = Col(_colsArticulosProveedor, "IdArticulo", "id_articulo", "ArticuloId", "articulo_id");
            string colIdProveedor = Col(_colsArticulosProveedor, "IdProveedor", "id_proveedor", "ProveedorId", "proveedor_id");
            string colUltCosto = Col(_colsArticulosProveedor, "UltCosto", "UltimoCosto", "ultimo_costo", "costo");
            string colTiemEntrega = Col(_colsArticulosProveedor, "TiemEntrega", "TiempoEntrega", "tiempo_entrega", "dias_entrega");
            if (string.IsNullOrWhiteSpace(colIdArticulo) || string.IsNullOrWhiteSpace(colIdProveedor)) return null;

            // The grid's current edit is committed first, so a value still being typed is
            // included.
            var capturados = ProveedoresEnRejilla();
            string sqlWhere = $"[{colIdArticulo}] = @idArticulo AND [{colIdProveedor}] = @idProveedor";

            // Suppliers present at load time but missing from the grid are deleted; this is the
            // same set ConfirmarQuitarCodigosProveedor warned about.
            foreach (int idProv in _proveedoresCargados.Keys.Where(p => !capturados.ContainsKey(p)))
            {
                using var sqlDel = new SqlCommand("DELETE FROM dbo.ArticulosProveedor WHERE " + sqlWhere, trx.Connection, trx);
                sqlDel.Parameters.AddWithValue("@idArticulo", idArticulo);
                sqlDel.Parameters.AddWithValue("@idProveedor", idProv);
                sqlDel.ExecuteNonQuery();
            }

            var columnas = new List<string> { $"[{colIdArticulo}]", $"[{colIdProveedor}]" };
            var valores = new List<string> { "@idArticulo", "@idProveedor" };
            if (!string.IsNullOrWhiteSpace(colUltCosto)) { columnas.Add($"[{colUltCosto}]"); valores.Add("@ultCosto"); }
            if (!string.IsNullOrWhiteSpace(colTiemEntrega)) { columnas.Add($"[{colTiemEntrega}]"); valores.Add("@tiemEntrega"); }
            string sqlInsert = $"INSERT INTO dbo.ArticulosProveedor ({string.Join(", ", columnas)}) VALUES ({string.Join(", ", valores)});";
            // UPDLOCK and HOLDLOCK keep the checked key locked until the transaction ends, so a
            // concurrent save cannot insert the same pair between the EXISTS test and the INSERT.
            string sqlExiste = "EXISTS (SELECT 1 FROM dbo.ArticulosProveedor WITH (UPDLOCK, HOLDLOCK) WHERE " + sqlWhere + ")";

            foreach (var (idProv, (costo, tiemEntrega)) in capturados)
            {
                bool existia = _proveedoresCargados.TryGetValue(idProv, out var previo);
                var cambios = new List<string>();
                // Only changed values are written; a new supplier gets every column. Loaded cost
                // 10 and time 3 against grid cost 12 and time 3 produces only the cost assignment.
                if (!string.IsNullOrWhiteSpace(colUltCosto) && (!existia || previo.Item1 != costo))
                    cambios.Add($"[{colUltCosto}] = @ultCosto");
                if (!string.IsNullOrWhiteSpace(colTiemEntrega) && (!existia || previo.Item2 != tiemEntrega))
                    cambios.Add($"[{colTiemEntrega}] = @tiemEntrega");

                // When nothing changed, the statement still inserts the pair if the row no longer
                // exists in the table.
                string upsert = cambios.Count > 0
                    ? $"IF {sqlExiste} BEGIN UPDATE dbo.ArticulosProveedor SET {string.Join(", ", cambios)} WHERE {sqlWhere}; END ELSE BEGIN {sqlInsert} END"
                    : $"IF NOT {sqlExiste} BEGIN {sqlInsert} END";
                using var sql = new SqlCommand(upsert, trx.Connection, trx);
                sql.Parameters.AddWithValue("@idArticulo", idArticulo);
                sql.Parameters.AddWithValue("@idProveedor", idProv);
                // Both values are always sent; SQL Server accepts parameters that the statement
                // text does not reference.
                sql.Parameters.AddWithValue("@ultCosto", costo);
                sql.Parameters.AddWithValue("@tiemEntrega", tiemEntrega);
                sql.ExecuteNonQuery();
            }
            return capturados;
        }

        /// <summary>Proveedores (id → último costo y tiempo de entrega) tal como están en la rejilla. Sin este cierre de edición un costo recién tecleado no se guardaría.</summary>
        private Dictionary<int, (decimal costo, int tiemEntrega)> ProveedoresEnRejilla()
        {
            // PostEditor pushes the active editor's value into the row and UpdateCurrentRow then
            // commits that row to the DataTable; without these two steps the value just typed
            // would be missing.
            viewArticulosProveedor.PostEditor();
            viewArticulosProveedor.UpdateCurrentRow();
            var enRejilla = new Dictionary<int, (decimal costo, int tiemEntrega)>();
            foreach (DataRow r in _dtArticulosProveedor!.AsEnumerable().Where(r => r.RowState != DataRowState.Deleted))
            {
                if (r["IdProveedor"] == DBNull.Value) continue;
                int idProv = Convert.ToInt32(r["IdProveedor"]);
                // Ids of zero or less and repeated suppliers are skipped, so the first grid row
                // for a supplier wins. Rows for supplier 5 with costs 10 and 12 yield 5 → 10.
                if (idProv <= 0 || enRejilla.ContainsKey(idProv)) continue;
                decimal costo = r["UltCosto"] == DBNull.Value ? 0m : Convert.ToDecimal(r["UltCosto"]);
                int tiemEntrega = r["TiemEntrega"] == DBNull.Value ? 0 : Convert.ToInt32(r["TiemEntrega"]);
                enRejilla[idProv] = (costo, tiemEntrega);
            }
            return enRejilla;
        }

        /// <summary>
        /// Si al guardar se quitan proveedores que tenían aprendido el código con el que
        /// identifican este artículo en sus facturas XML, pregunta antes de perderlo.
        /// </summary>
        private bool ConfirmarQuitarCodigosProveedor()
        {
            // A new article, or one loaded with no suppliers, has nothing that could be lost, so
            // saving proceeds.
            if (!_idArticuloEdicionActivo.HasValue || _proveedoresCargados.Count == 0) return true;

            var enRejilla = ProveedoresEnRejilla();
            // The removed set is computed the same way as the deletes in
            // GuardarArticulosProveedor.
            var quitados = _proveedoresCargados.Keys.Where(p => !enRejilla.ContainsKey(p)).ToList();
            if (quitados.Count == 0) return true;

            var codigos = CodigosProveedorAprendidos(_idArticuloEdicionActivo.Value, quitados);
            if (codigos.Count == 0) return true;

            // Each supplier name and its code go on their own line inside the message.
            string lista = string.Join(Environment.NewLine, codigos.Select(c => "   • " + c.proveedor + ": " + c.codigo));
            // The save continues only when the user answers Yes; any other answer cancels it.
            return CatalogoCrudBar.Preguntar(this,
                "Al guardar se quita la liga con " + (codigos.Count == 1 ? "este proveedor" : "estos proveedores") +
                ", y con ella el código con el que identifica" + (codigos.Count == 1 ? "" : "n") +
                " este artículo en sus facturas (aprendido al importar su XML):" + Environment.NewLine + Environment.NewLine +
                lista + Environment.NewLine + Environment.NewLine +
                "La siguiente factura XML de ese proveedor pedirá ligar el concepto a mano, y la orden de compra ya no encontrará el artículo por ese código. ¿Guardar de todas formas?",
                "Se pierde el código del proveedor",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>Códigos de proveedor aprendidos (nombre del proveedor, código) de este artículo para los proveedores dados.</summary>
        private List<(string proveedor, string codigo)> CodigosProveedorAprendidos(int idArticulo, IReadOnlyList<int> proveedores)
        {
            var codigos = new List<(string proveedor, string codigo)>();
            // An empty list means there is nothing to warn about, and the caller then lets the
            // save go on.
            if (!TablaExiste("ArticulosProveedor", null)) return codigos;
            if (_colsArticulosProveedor.Count == 0) CargarColumnas("ArticulosProveedor", _colsArticulosProveedor, null);

            string colIdArticulo = Col(_colsArticulosProveedor, "IdArticulo", "id_articulo", "ArticuloId", "articulo_id");
            string colIdProveedor = Col(_colsArticulosProveedor, "IdProveedor", "id_proveedor", "ProveedorId", "proveedor_id");
            if (string.IsNullOrWhiteSpace(colIdArticulo) || string.IsNullOrWhiteSpace(colIdProveedor)) return codigos;

            using var cn = SqlConnectionFactory.OpenNew();
            // COL_LENGTH returns NULL when CodigoProveedor does not exist; checking first avoids
            // running a query against a missing column.
            using (var sqlCol = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.ArticulosProveedor','CodigoProveedor') IS NULL THEN 0 ELSE 1 END", cn))
            {
                if (Convert.ToInt32(sqlCol.ExecuteScalar()) == 0) return codigos;
            }

            // Each supplier id gets its own parameter in the IN list.
            string parametros = string.Join(", ", proveedores.Select((_, i) => $"@p{i}"));
            using var sql = new SqlCommand($@"
SELECT [{colIdProveedor}], LTRIM(RTRIM(CONVERT(NVARCHAR(100), CodigoProveedor)))
FROM dbo.ArticulosProveedor
WHERE [{colIdArticulo}] = @idArticulo AND [{colIdProveedor}] IN ({parametros})
  AND LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(100), CodigoProveedor), N''))) <> N''
ORDER BY [{colIdProveedor}]", cn);
            sql.Parameters.AddWithValue("@idArticulo", idArticulo);
            for (int i = 0; i < proveedores.Count; i++) sql.Parameters.AddWithValue($"@p{i}", proveedores[i]);

            using var reader = sql.ExecuteReader();
            while (reader.Read())
            {
                int idProveedor = Convert.ToInt32(reader.GetValue(0));
                // The display name is looked up in the loaded supplier list; a supplier not found
                // there is shown with a fixed text instead.
                string? nombre = _dtProveedores!.AsEnumerable()
                    .FirstOrDefault(r => r["IdProveedor"] != DBNull.Value && Convert.ToInt32(r["IdProveedor"]) == idProveedor)?["Display"] as string;
                codigos.Add((string.IsNullOrWhiteSpace(nombre) ? "Proveedor dado de baja" : nombre.Trim(), reader.GetString(1)));
            }
            return codigos;
        }
    }
}
