using System;
using Microsoft.Data.SqlClient;

namespace IxriZo.Compras
{
    /// <summary>
    /// El COSTO POR PROVEEDOR de cada artículo (dbo.ArticulosProveedor.UltCosto).
    /// Un mismo artículo lo venden varios proveedores a costos distintos, así que el costo se guarda
    /// por artículo y proveedor.
    ///
    /// Lo que da el dato:
    ///  - <see cref="RegistrarCostoDeCompra"/> lo actualiza/crea al APLICAR una compra: el del
    ///    proveedor declarado en la compra.
    ///  - <see cref="CostoPropuesto"/> lo PROPONE al capturar líneas: el costo de ese proveedor
    ///    → si no hay, el último del almacén donde se captura → si no hay, el global del artículo.
    ///
    /// Para que NUNCA truene en una base que no tenga la tabla o la columna:
    ///  - Si la tabla o UltCosto no existen, no guarda y registra en debug. La compra se guarda igual.
    ///  - UPDATE y, si no había fila, INSERT, en el mismo statement: dos guardados al mismo tiempo no se
    ///    estorban ni truenan por llave duplicada.
    /// </summary>
    public static class CostoProveedorService
    {
        // -----------------------------------------------------------------
        //  Esquema: leer qué columnas existen en ESTA base.
        // -----------------------------------------------------------------
        private static readonly object _candado = new object();
        /// <summary>
        /// Schema flags are static and read once per process; a schema change after the first read
        /// is not seen until restart.
        /// </summary>
        private static bool _esquemaLeido;
        private static bool _hayTabla;      // dbo.ArticulosProveedor
        private static bool _hayUltCosto;   // ...ArticulosProveedor.UltCosto
        private static bool _hayTiemEntrega; // ...ArticulosProveedor.TiemEntrega
        // Expresión con la que se lee el último costo en dbo.Existencias: a partir de UltimoCosto,
        // CostoUltimo, ambas, o null si la base no trae ninguna.
        private static string _exprUltimoCostoExistencias;

        /// <summary>
        /// true si esta base trae dbo.ArticulosProveedor con la columna UltCosto. Si da false,
        /// <see cref="RegistrarCostoDeCompra"/> no guarda nada.
        /// </summary>
        public static bool Disponible(SqlTransaction trx = null)
        {
            // Reads the schema through the transaction's connection when one is given, so the
            // check runs inside it instead of opening a second connection.
            LeerEsquema(trx);
            return _hayTabla && _hayUltCosto;
        }

        // -----------------------------------------------------------------
        //  GUARDAR
        // -----------------------------------------------------------------

        /// <summary>
        /// Registra en dbo.ArticulosProveedor el costo unitario de la compra para ese
        /// artículo y ese proveedor. Se llama al APLICAR la compra.
        /// </summary>
        /// <param name="idProveedorDeclarado">El proveedor declarado en la compra (0 si no vino).</param>
        /// <returns>true si registró o actualizó el costo; false si no lo guardó.</returns>
        public static bool RegistrarCostoDeCompra(SqlTransaction trx,
                                                  int idProveedorDeclarado,
                                                  int idArticulo,
                                                  decimal costoUnitarioBase)
        {
            // Only writes inside the caller's transaction, so the cost is rolled back together
            // with the purchase.
            if (trx == null) return false;

            // Sin proveedor en el documento no hay a quién atribuirle el costo.
            if (idProveedorDeclarado <= 0)
            {
                Log($"art {idArticulo}: la compra no declaró proveedor, no hay a quién atribuirle el costo");
                return false;
            }
            // Non-positive ids are skipped silently, unlike a missing supplier, which is logged.
            if (idArticulo <= 0) return false;

            // Un costo en cero o negativo no se guarda: "no trajo costo" no es "el costo es cero".
            if (costoUnitarioBase <= 0m)
            {
                Log($"art {idArticulo}: costo {costoUnitarioBase} — un costo en cero o negativo no se guarda (borraría el bueno)");
                return false;
            }

            LeerEsquema(trx);
            if (!_hayTabla || !_hayUltCosto)
            {
                Log($"art {idArticulo}: esta base no tiene dbo.ArticulosProveedor.UltCosto; el costo por proveedor no se guarda");
                return false;
            }

            // Any SQL failure returns false instead of throwing, so the purchase save continues
            // without the supplier cost.
            try
            {
                // UPDATE y, si no hubo, INSERT en el mismo statement. Dos guardados a la vez del mismo
                // proveedor/artículo no se estorban ni truenan por llave duplicada.
                // TiemEntrega se manda en cero cuando la columna existe.
                string cols = _hayTiemEntrega
                    ? "(IdArticulo, IdProveedor, UltCosto, TiemEntrega)"
                    : "(IdArticulo, IdProveedor, UltCosto)";
                // TiemEntrega is written as literal 0 rather than a parameter, because it is only
                // sent when the column exists.
                string vals = _hayTiemEntrega ? "@a, @p, @c, 0" : "@a, @p, @c";
                // UPDLOCK, HOLDLOCK on the existence check keeps the key range locked until
                // commit, so two concurrent saves for the same pair cannot both insert.
                string guardarOrden =
                "\r\nUPDATE dbo.ArticulosProveedor SET UltCosto = @c\r\n" +
                " WHERE IdArticulo = @a AND IdProveedor = @p;\r\n" +
                    "IF @@ROWCOUNT = 0\r\n" +
                    $"    INSERT INTO dbo.ArticulosProveedor {cols}\r\n" +
                    $"    SELECT {vals}\r\n" +
                    "     WHERE NOT EXISTS (SELECT 1 FROM dbo.ArticulosProveedor WITH (UPDLOCK, HOLDLOCK)\r\n" +
                    "                        WHERE IdArticulo = @a AND IdProveedor = @p);";
                using (var cmd = new SqlCommand(guardarOrden, trx.Connection, trx))
                {
                    cmd.Parameters.AddWithValue("@a", idArticulo);
                    cmd.Parameters.AddWithValue("@p", idProveedorDeclarado);
                    // AddWithValue infers the decimal type from the value, so the column's
                    // precision and scale decide any rounding.
                    cmd.Parameters.AddWithValue("@c", costoUnitarioBase);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // No revienta la compra: queda en debug.
                Log($"art {idArticulo} prov {idProveedorDeclarado}: {ex.Message}");
                return false;
            }
        }

        // -----------------------------------------------------------------
        //  PROPONER (al capturar líneas)
        // -----------------------------------------------------------------

        /// <summary>
        /// Costo a proponerle a un renglón al capturar una compra, en cascada:
        ///  1) el último costo que conocemos DE ESE PROVEEDOR para el artículo (dbo.ArticulosProveedor);
        ///  2) el último costo del artículo en el almacén donde se está capturando (dbo.Existencias);
        ///  3) el costo global del artículo (dbo.Articulos).
        /// Devuelve 0 si nada calza o si falla la lectura. Esto no toca dbo.Articulos ni dbo.Existencias.
        /// </summary>
        public static decimal CostoPropuesto(int idProveedor, int idArticulo, int idAlmacen)
        {
            // With no article there is nothing to look up; a missing supplier or warehouse still
            // lets the cascade fall through to the global cost.
            if (idArticulo <= 0) return 0m;
            try
            {
                // Opens its own connection, so the proposal is read outside any purchase
                // transaction in progress.
                using (SqlConnection cnn = Helpers.SqlConnectionFactory.OpenNew("CostoPropuesto", "C:\\ixrizo-inst\\IxriZo\\Compras\\CostoProveedorService.cs"))
                {
                    decimal delProveedor = CostoDelProveedor(cnn, null, idProveedor, idArticulo);
                    // Only a positive value counts as found: a stored 0 falls through to the next
                    // source, just as a missing row does.
                    if (delProveedor > 0m) return delProveedor;

                    decimal delAlmacen = UltimoCostoAlmacen(cnn, null, idArticulo, idAlmacen);
                    if (delAlmacen > 0m) return delAlmacen;

                    // The global cost is returned as is, so the result is 0 when the article has
                    // no row or a null cost.
                    return CostoGlobal(cnn, null, idArticulo);
                }
            }
            catch (Exception ex)
            {
                Log($"propuesta art {idArticulo} prov {idProveedor}: {ex.Message}");
                return 0m;
            }
        }

        /// <summary>
        /// El último costo que conocemos DE ESE PROVEEDOR para el artículo (dbo.ArticulosProveedor.UltCosto),
        /// con su propia conexión.
        /// Devuelve 0 si falta el proveedor o el artículo, si esta base no trae la tabla o la columna,
        /// o si falla la lectura.
        /// </summary>
        public static decimal CostoDelProveedor(int idProveedor, int idArticulo)
        {
            if (idProveedor <= 0 || idArticulo <= 0) return 0m;
            try
            {
                using var cnn = Helpers.SqlConnectionFactory.OpenNew(
                    "CostoDelProveedor", "C:\\ixrizo-inst\\IxriZo\\Compras\\CostoProveedorService.cs");
                // Exceptions from the private overload surface here and become 0 with a log line.
                return CostoDelProveedor(cnn, null, idProveedor, idArticulo);
            }
            catch (Exception ex)
            {
                Log($"lectura art {idArticulo} prov {idProveedor}: {ex.Message}");
                return 0m;
            }
        }

        /// <summary>
        /// El último costo que conocemos DE ESE PROVEEDOR para el artículo (dbo.ArticulosProveedor.UltCosto).
        /// Devuelve 0 si falta el proveedor o el artículo, o si esta base no trae la tabla o la columna.
        /// </summary>
        private static decimal CostoDelProveedor(SqlConnection cnn, SqlTransaction trx, int idProveedor, int idArticulo)
        {
            if (idProveedor <= 0 || idArticulo <= 0) return 0m;
            LeerEsquema(cnn, trx);
            // Without the table or column the lookup answers 0, which the cascade reads as no
            // data.
            if (!_hayTabla || !_hayUltCosto) return 0m;

            // TOP 1 guards against duplicate rows for the same pair; without ORDER BY, which
            // duplicate wins is not defined.
            using (var cmd = Comando(
                "SELECT TOP 1 ISNULL(UltCosto, 0) FROM dbo.ArticulosProveedor\r\n" +
                "                                  WHERE IdArticulo = @a AND IdProveedor = @p", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@p", idProveedor);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
        }

        /// <summary>El último costo que este artículo tuvo en este almacén (Existencias), 0 sin dato.</summary>
        public static decimal UltimoCostoAlmacen(int idArticulo, int idAlmacen)
        {
            if (idArticulo <= 0 || idAlmacen <= 0) return 0m;
            try
            {
                using (var cnn = Helpers.SqlConnectionFactory.OpenNew("UltimoCostoAlmacen", "C:\\ixrizo-inst\\IxriZo\\Compras\\CostoProveedorService.cs"))
                    return UltimoCostoAlmacen(cnn, null, idArticulo, idAlmacen);
            }
            catch (Exception ex) { Log($"último costo art {idArticulo} alm {idAlmacen}: {ex.Message}"); return 0m; }
        }

        private static decimal UltimoCostoAlmacen(SqlConnection cnn, SqlTransaction trx, int idArticulo, int idAlmacen)
        {
            if (idArticulo <= 0 || idAlmacen <= 0) return 0m;
            LeerEsquema(cnn, trx);
            // A null expression means neither cost column exists, so there is no warehouse cost to
            // propose.
            if (string.IsNullOrEmpty(_exprUltimoCostoExistencias)) return 0m;
            // The expression is concatenated into the SQL, but it is built only from fixed column
            // names in LeerEsquema.
            using (var cmd = Comando(
                "SELECT TOP 1 " + _exprUltimoCostoExistencias + " FROM dbo.Existencias\r\n" +
                             "                             WHERE IdArticulo = @a AND IdAlmacen = @al", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
        }

        /// <summary>
        /// No id check here; callers validate the article first.
        /// </summary>
        private static decimal CostoGlobal(SqlConnection cnn, SqlTransaction trx, int idArticulo)
        {
            using (var cmd = Comando("SELECT TOP 1 ISNULL(Costo, 0) FROM dbo.Articulos WHERE IdArticulo = @a", cnn, trx))
            {
                cmd.Parameters.AddWithValue("@a", idArticulo);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
        }

        // -----------------------------------------------------------------
        //  ESQUEMA
        // -----------------------------------------------------------------

        private static void LeerEsquema(SqlTransaction trx)
        {
            // Checked before any connection is opened, so after the first successful read this
            // costs nothing.
            if (_esquemaLeido) return;
            // With a transaction, the schema is read on its connection, because a command on that
            // connection must be enlisted in it.
            if (trx != null) { LeerEsquema(trx.Connection, trx); return; }
            try
            {
                using (var cnn = Helpers.SqlConnectionFactory.OpenNew("LeerEsquema", "C:\\ixrizo-inst\\IxriZo\\Compras\\CostoProveedorService.cs"))
                    LeerEsquema(cnn, null);
            }
            catch (Exception ex) { Log("esquema: " + ex.Message); }
        }

        private static void LeerEsquema(SqlConnection cnn, SqlTransaction trx)
        {
            if (_esquemaLeido) return;
            // Double-checked lock: only one thread queries the schema, and the others wait, then
            // see the flag.
            lock (_candado)
            {
                if (_esquemaLeido) return;
                try
                {
                    using (var cmd = Comando(
                        "\r\nSELECT CASE WHEN OBJECT_ID(N'dbo.ArticulosProveedor', N'U') IS NULL THEN 0 ELSE 1 END,\r\n" +
                       "       CASE WHEN COL_LENGTH('dbo.ArticulosProveedor','UltCosto')    IS NULL THEN 0 ELSE 1 END,\r\n" +
                       "       CASE WHEN COL_LENGTH('dbo.ArticulosProveedor','TiemEntrega') IS NULL THEN 0 ELSE 1 END,\r\n" +
                       "       CASE WHEN COL_LENGTH('dbo.Existencias','UltimoCosto')        IS NULL THEN 0 ELSE 1 END,\r\n" +
                       "       CASE WHEN COL_LENGTH('dbo.Existencias','CostoUltimo')        IS NULL THEN 0 ELSE 1 END", cnn, trx))
                    using (var dr = cmd.ExecuteReader())
                    {
                        // If no row comes back, the flags stay false but the schema still counts
                        // as read, so the service stays disabled for the process.
                        if (dr.Read())
                        {
                            _hayTabla = dr.GetInt32(0) == 1;
                            _hayUltCosto = dr.GetInt32(1) == 1;
                            _hayTiemEntrega = dr.GetInt32(2) == 1;
                            var partesCosto = new System.Collections.Generic.List<string>();
                            if (dr.GetInt32(3) == 1) partesCosto.Add("UltimoCosto");
                            // Con las dos columnas se toma la primera que no esté en cero; sin ninguna,
                            // la expresión queda en null y no se propone el costo del almacén.
                            if (dr.GetInt32(4) == 1) partesCosto.Add("CostoUltimo");
                            // NULLIF turns 0 into null so COALESCE skips it; with both columns it
                            // yields, e.g.,
                            // COALESCE(NULLIF([UltimoCosto],0),NULLIF([CostoUltimo],0),0), giving
                            // 0 only when both are 0 or null.
                            _exprUltimoCostoExistencias = partesCosto.Count == 0 ? null
                                : "COALESCE(" + string.Join(",", partesCosto.ConvertAll(c => $"NULLIF([{c}],0)")) + ",0)";
                        }
                        // Set only after a successful query; a failure leaves it false so the next
                        // call retries.
                        _esquemaLeido = true;
                    }
                }
                catch (Exception ex) { Log("esquema: " + ex.Message); }
            }
        }

        /// <summary>
        /// With a transaction, the command must use that transaction's connection, whatever cnn is
        /// passed.
        /// </summary>
        private static SqlCommand Comando(string sql, SqlConnection cnn, SqlTransaction trx)
            => trx != null ? new SqlCommand(sql, trx.Connection, trx) : new SqlCommand(sql, cnn);

        private static void Log(string mensaje)
            => Helpers.AppLogger.Debug("[CostoProveedorService] " + mensaje, null);
    }
}
