using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Franquicias;

namespace IxriZo.Consultas
{
    // ------------------------------------------------------------------
    // Solución de filtros compartida por todos los reportes.
    // Cada reporte arma su combo desde aquí y pasa las colecciones al
    // método que compone el SQL.
    // ------------------------------------------------------------------
    internal static class ReporteFiltros
    {
        // ---- Catálogos (CheckedComboBoxEdit = selección múltiple) ----

        public static void CargarTiendas(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter(
                        "SELECT IdTienda AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Tiendas " +
                        "WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                // Candado de franquicia: el vendedor solo ve sus propias tiendas en el filtro.
                FranquiciaReportGuard.FiltrarCatalogoTiendas(dt, "Id");
                Enlazar(combo, dt, "(Todas las tiendas)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] tiendas: " + ex.Message); }
        }

        /// <summary>
        /// Condición AND a concatenar con el filtro de tienda. Casa la tienda
        /// SELECCIONADA en el filtro con la(s) que el alcance del operador
        /// permite: al vendedor común se le habilita su tienda y se le apaga
        /// el reporte en las demás. Usa el texto que corresponde para intersectar
        /// (si ya seleccionó tiendas, solo esas; si no, las que le autorizan).
        /// </summary>
        public static string FiltroTiendaCandado(string colTienda, CheckedComboBoxEdit cboTiendas = null)
        {
            // When no combo is given, null is passed in place of a selection, and the guard
            // decides the ids from the account's scope alone.
            var ids = FranquiciaReportGuard.IdsEfectivosTiendas(cboTiendas != null ? Seleccionados(cboTiendas) : null);
            // An empty id list from InClause means "no filter". For a restricted account that
            // would show every store, so here the empty case becomes 1=0 and the report comes back
            // empty instead.
            if (ids.Count == 0 && FranquiciaReportGuard.AlcanceTiendas().Restringido)
                return " AND 1=0";   // intentó otra tienda → reporte vacío
            return InClause(colTienda, ids);
        }

        /// <summary>
        /// Candado único de la franquicia para los reportes que no quieren una sola
        /// tienda sino cubrir las dimensiones posibles a la vez: tienda y almacén.
        /// Cada argumento es el nombre SQL de una columna, o null si el reporte no
        /// la tiene. Si se le pasa el CheckedComboBoxEdit de la dimensión, intersecta
        /// la selección del usuario con lo que su cuenta le autoriza.
        ///
        /// OJO: columnas COALESCE(...) y similares DENTRO de un CTE/subquery NO reciben
        /// el filtro — poner el candado sobre el resultado final, no sobre la columna.
        /// </summary>
        public static string CandadoFranquicia(
            string colTienda = null, CheckedComboBoxEdit cboTiendas = null,
            string colAlmacen = null, CheckedComboBoxEdit cboAlmacenes = null,
            bool sinDimensionDeTienda = false)
        {
            string sql = string.Empty;
            bool hayDimension = false;
            // Each lock appends its own " AND ..." condition, so the result is ready to be
            // concatenated after an existing WHERE. When neither column is given, the result is an
            // empty string.
            if (!string.IsNullOrWhiteSpace(colTienda)) { sql += FiltroTiendaCandado(colTienda, cboTiendas); hayDimension = true; }
            if (!string.IsNullOrWhiteSpace(colAlmacen)) { sql += FiltroAlmacenCandado(colAlmacen, cboAlmacenes); hayDimension = true; }
            // Una cuenta restringida sin NINGÚN candado se apaga por
            // default; una vista que de verdad agrupa por tienda sin exponer el ID
            // declara sinDimensionDeTienda = true y conserva el filtro visual.
            if (!hayDimension && !sinDimensionDeTienda
                && FranquiciaReportGuard.AlcanceTiendas().Restringido)
            {
                IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] usuario restringido y la consulta no declara columna de tienda ni de almacén: se apaga (1=0).");
                sql += " AND 1=0";
            }
            return sql;
        }

        /// <summary>true si la cuenta está bajo candado de franquicia.</summary>
        public static bool HayCandadoDeFranquicia() => FranquiciaReportGuard.AlcanceTiendas().Restringido;

        /// <summary>
        /// Motivo de la señal neutra (“sin ventas / sin inventario para esta cuenta”)
        /// usando el alcance ACTIVO de la franquicia. La regla de decisión vive en
        /// FranquiciaAlcance de IxriZo.Core.
        /// </summary>
        public static IxriZo.Core.Franquicias.MotivoSinCifras MotivoSinVentas(
            bool hayColumnaTienda, CheckedComboBoxEdit cboTiendas = null)
        {
            var alc = FranquiciaReportGuard.AlcanceTiendas();
            // The effective-id count is only worked out for restricted accounts. For everyone else
            // 0 is passed, and SinVentas receives the Restringido flag to tell the two cases
            // apart.
            int efectivos = alc.Restringido
                ? FranquiciaReportGuard.IdsEfectivosTiendas(cboTiendas != null ? Seleccionados(cboTiendas) : null).Count
                : 0;
            return IxriZo.Core.Franquicias.FranquiciaAlcance.SinVentas(
                alc.Restringido, efectivos, hayColumnaTienda);
        }

        /// <summary>Motivo de la señal neutra para reportes de INVENTARIO (cuentas de almacén).</summary>
        public static IxriZo.Core.Franquicias.MotivoSinCifras MotivoSinInventario(bool hayColumnaAlmacen)
        {
            var (restringido, ids) = FranquiciaReportGuard.AlcanceAlmacenes();
            return IxriZo.Core.Franquicias.FranquiciaAlcance.SinInventario(
                restringido, ids.Count, hayColumnaAlmacen);
        }

        public static void CargarCajas(CheckedComboBoxEdit combo, IEnumerable<int> tiendas)
        {
            try
            {
                var lst = new List<int>(tiendas);
                // The ids are typed ints joined into the SQL, so no quoting is needed. An empty
                // list adds no condition, which loads every active register.
                string f = lst.Count > 0 ? " AND IdTienda IN (" + string.Join(",", lst) + ")" : "";
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter(
                        "SELECT IdCaja AS Id, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(Descripcion,''))),''),'Caja '+CAST(ISNULL(NumeroCaja,IdCaja) AS NVARCHAR(10))) AS Nombre FROM dbo.Cajas WHERE ISNULL(Activo,1)=1" + f + " ORDER BY Nombre", cnn).Fill(dt);
                    Enlazar(combo, dt, "(Todas las cajas)");
                // The selection is cleared after rebinding, so ids checked under the previous
                // store filter do not linger when they no longer exist in the new list.
                combo.EditValue = null;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] cajas: " + ex.Message); }
        }

        /// <summary>
        /// Almacenes filtrados también por tiendas (como las cajas), para que al elegir
        /// tienda el catálogo se enfoque a la sede. Solo activos; el filtro por tienda
        /// aplica si la tabla tiene esa columna. Sobrecarga sin tiendas = todos.
        /// </summary>
        public static void CargarAlmacenes(CheckedComboBoxEdit combo)
            => CargarAlmacenes(combo, Array.Empty<int>());

        public static void CargarAlmacenes(CheckedComboBoxEdit combo, IEnumerable<int> tiendas)
        {
            try
            {
                var lst = new List<int>(tiendas ?? Array.Empty<int>());
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    // The store filter is only added when the Almacenes table actually has an
                    // IdTienda column. Databases without it get the full warehouse list even when
                    // stores are selected.
                    string extraT = lst.Count > 0 && ColExiste(cnn, "Almacenes", "IdTienda")
                        ? " AND IdTienda IN (" + string.Join(",", lst) + ")" : string.Empty;
                    new SqlDataAdapter(
                        "SELECT IdAlmacen AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes " +
                        "WHERE ISNULL(Activo,1)=1" + extraT +
                        " ORDER BY Nombre", cnn).Fill(dt);
                    // Candado de franquicia: el vendedor solo elige sus propios almacenes.
                    FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "Id");
                    Enlazar(combo, dt, "(Todos los almacenes)");
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] almacenes: " + ex.Message); }
        }

        /// <summary>
        /// Condición AND a concatenar con el filtro de almacén. Casa el almacén
        /// SELECCIONADO con lo que el alcance del operador permite: al almacenista
        /// se le habilita el suyo y se le apaga el reporte al pedir otros.
        ///
        /// OJO: columnas calculadas (COALESCE(…), etc.) DENTRO de un CTE/subquery
        /// NO reciben el filtro — poner el candado sobre el resultado final, no
        /// sobre la columna.
        /// </summary>
        public static string FiltroAlmacenCandado(string colAlmacen, CheckedComboBoxEdit cboAlmacenes = null)
        {
            var sel = cboAlmacenes != null ? Seleccionados(cboAlmacenes) : null;
            return FranquiciaReportGuard.ClausulaAlmacenIn(colAlmacen, sel);
        }

        /// <summary>
        /// SELECT * de una vista, envuelto con el candado de franquicia cuando
        /// alguna columna la identifica por almacén.
        /// Para vistas heterogéneas donde no se sabe qué columnas aparecerán
        /// (invpenmx, movalmn). Solo si la columna existe en la vista; si no, o si
        /// no hay candado, se regresa el SELECT plano.
        /// Columnas evaluadas en orden: <c>id_almacen</c>, <c>IdAlmacen</c>,
        /// <c>id_almacen_origen</c>, <c>IdAlmacenOrigen</c>.
        /// </summary>
        public static string SqlVistaConCandadoAlmacen(SqlConnection cnn, string viewName)
        {
            // Brackets quote the view name, and any ']' inside it is doubled so the name cannot
            // close the identifier early. This plain SELECT is also returned whenever no lock
            // applies.
            string simple = "SELECT * FROM [" + viewName?.Replace("]", "]]") + "]";
            try
            {
                // The first column that exists wins, so a view that has both id_almacen and
                // IdAlmacenOrigen is filtered by id_almacen. ColExiste prefixes "dbo.", so the
                // view is looked up in that schema.
                string col = ColExiste(cnn, viewName, "id_almacen")           ? "id_almacen"
                           : ColExiste(cnn, viewName, "IdAlmacen")            ? "IdAlmacen"
                           : ColExiste(cnn, viewName, "id_almacen_origen")    ? "id_almacen_origen"
                           : ColExiste(cnn, viewName, "IdAlmacenOrigen")      ? "IdAlmacenOrigen"
                           : null;
                if (col == null) return simple;
                // The column is qualified with the _v alias because the lock is applied to the
                // outer query over the wrapped SELECT, not inside it.
                string cla = FranquiciaReportGuard.ClausulaAlmacenIn("_v." + col);
                // An empty clause means the account is not restricted by warehouse, so the
                // unwrapped SELECT is returned as is.
                if (string.IsNullOrEmpty(cla)) return simple;
                // WHERE 1=1 lets the clause, which begins with " AND", be appended without
                // checking whether it is the first condition.
                return "SELECT * FROM (" + simple + ") _v WHERE 1=1" + cla;
            }
            catch
            {
                var (restringido, _) = FranquiciaReportGuard.AlcanceAlmacenes();
                return restringido ? "SELECT * FROM (" + simple + ") _v WHERE 1=0" : simple;
            }
        }

        public static void CargarProveedores(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter(
                        // Si el nombre está vacío, usar el ID como respaldo (no invisible).
                        "SELECT IdProveedor AS Id, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(Nombre,''))),''),'Proveedor '+CAST(IdProveedor AS NVARCHAR(10))) AS Nombre FROM dbo.Proveedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todos los proveedores)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] proveedores: " + ex.Message); }
        }

        /// <summary>
        /// Catálogo de proveedores de la SUCURSAL de un supervisor: solo los
        /// que tienen alguna compra en sus tiendas, para que el filtro no le
        /// revele qué surte la franquicia. Para el admin queda igual.
        /// </summary>
        public static void CargarProveedoresDeSusTiendas(CheckedComboBoxEdit combo)
        {
            var candado = IxriZo.CuentasPorPagar.CandadoCxP.Armar();
            // Unrestricted accounts reuse the full catalog, which returns right away. Only
            // restricted accounts pay for resolving the lock against the database.
            if (!candado.Restringido)
            {
                CargarProveedores(combo);   // admin/jefe: catálogo completo
                return;
            }
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    // The clause restricts suppliers to those with activity in the account's
                    // stores. It is built against the "p" alias, so the query below must keep that
                    // alias.
                    string f = candado.Resolver(cnn)
                        .ProveedoresConMovimiento("p.IdProveedor");
                    new SqlDataAdapter(
                        "SELECT p.IdProveedor AS Id, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(p.Nombre,''))),''),'Proveedor '+CAST(p.IdProveedor AS NVARCHAR(10))) AS Nombre " +
                        "FROM dbo.Proveedores p WHERE ISNULL(p.Activo,1)=1" + f + " ORDER BY Nombre", cnn).Fill(dt);
                    Enlazar(combo, dt, "(Todos los proveedores de sus tiendas)");
                }
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] proveedores de sus tiendas: " + ex.Message); }
        }

        public static void CargarCajeros(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter("SELECT IdUsuario AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Usuarios ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todos los cajeros)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] cajeros: " + ex.Message); }
        }

        public static void CargarVendedores(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter("SELECT IdVendedor AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Vendedores WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todos los vendedores)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] vendedores: " + ex.Message); }
        }

        public static void CargarCategorias(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter("SELECT IdCategoria AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todas las categorías)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] categorias: " + ex.Message); }
        }

        public static void CargarFamilias(CheckedComboBoxEdit combo)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter("SELECT IdFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.Familias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todas las familias)");
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] familias: " + ex.Message); }
        }

        public static void CargarSubfamilias(CheckedComboBoxEdit combo, IEnumerable<int> familias)
        {
            try
            {
                var lst = new List<int>(familias);
                string f = lst.Count > 0 ? " AND IdFamilia IN (" + string.Join(",", lst) + ")" : "";
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                    new SqlDataAdapter(
                        "SELECT IdSubFamilia AS Id, ISNULL(Nombre,'') AS Nombre FROM dbo.SubFamilias WHERE 1=1" + f + " ORDER BY Nombre", cnn).Fill(dt);
                Enlazar(combo, dt, "(Todas las subfamilias)");
                // The selection is reset after reloading, for the same reason as with registers:
                // the previous family filter may have checked subfamilies that are no longer
                // listed.
                combo.EditValue = null;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] subfamilias: " + ex.Message); }
        }

        public static void CargarClientes(LookUpEdit lkp)
        {
            try
            {
                var dt = new DataTable();
                using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    // Tipo de cliente se integra como columna adicional del catálogo.
                    new SqlDataAdapter(
                        "SELECT IdCliente AS Id, ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(Nombre,''))),''),'Cliente '+CAST(IdCliente AS NVARCHAR(10))) AS Nombre"
                        + TipoClienteReporte.SelectComa("TipoCliente", "Tipo de cliente") + " FROM dbo.Clientes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn).Fill(dt);
                    // Esquema estable para la columna "Tipo de cliente".
                    TipoClienteReporte.Canonizar(dt, "Tipo de cliente");
                }
                lkp.Properties.DataSource = dt;
                lkp.Properties.DisplayMember = "Nombre";
                lkp.Properties.ValueMember = "Id";
                lkp.Properties.NullText = "(Todos los clientes)";
                lkp.Properties.Columns.Clear();
                lkp.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Cliente"));
                // The type column only appears when TipoClienteReporte added it. The popup is then
                // widened to at least 380 so both columns fit.
                if (dt.Columns.Contains("Tipo de cliente"))
                {
                    lkp.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Tipo de cliente", "Tipo de cliente", 110));
                    lkp.Properties.PopupWidth = Math.Max(lkp.Width, 380);
                }
                lkp.EditValue = null;
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ReporteFiltros] clientes: " + ex.Message); }
        }

        // ---- Valores seleccionados ----

        /// <summary>Valor del LookUp de cliente, o null si está vacío o no es positivo.</summary>
        public static int? ClienteSeleccionado(LookUpEdit lkp)
        {
            // A pattern match takes only a boxed int. Other EditValue types, null, zero and
            // negative ids all count as "no customer".
            if (lkp?.EditValue is not int id || id <= 0) return null;
            return id;
        }

        /// <summary>
        /// Condición AND a concatenar cuando hay un cliente elegido en el combo.
        /// El id es un int ya tipado (parámetro del control), no texto de usuario.
        /// </summary>
        public static string FiltroCliente(string col, LookUpEdit lkp)
        {
            var id = ClienteSeleccionado(lkp);
            // The id is a typed int formatted into the SQL. The column name comes from the caller
            // and is inserted as is.
            return id is null ? "" : $" AND {col} = {id.Value}";
        }

        private static void Enlazar(CheckedComboBoxEdit combo, DataTable dt, string nullText)
        {
            combo.Properties.DataSource = dt;
            combo.Properties.DisplayMember = "Nombre";
            combo.Properties.ValueMember = "Id";
            combo.Properties.SelectAllItemVisible = true;

            combo.Properties.IncrementalSearch = true;   // filtra al escribir
            ((RepositoryItem)combo.Properties).NullText = nullText;
            ((RepositoryItemTextEdit)combo.Properties).NullValuePrompt = nullText;
            ((RepositoryItemTextEdit)combo.Properties).NullValuePromptShowForEmptyValue = true;
        }

        /// <summary>
        /// Carga un combo de listas de precio (ListasPrecios.IdListaPrecio / Nombre).
        /// Devuelve la tabla cargada para que el llamador decida la vista por
        /// defecto (p. ej. la lista General).
        /// </summary>
        public static DataTable CargarListasPrecios(CheckedComboBoxEdit combo)
        {
            // Unlike the other loaders, this one has no try/catch, so connection or query errors
            // reach the caller.
            var dt = new DataTable();
            using (var cnn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            {
                // Schemas without an Activo column list every price list rather than failing.
                string where = ColExiste(cnn, "ListasPrecios", "Activo") ? " WHERE ISNULL(Activo, 1) = 1" : string.Empty;
                using (var da = new SqlDataAdapter(
                    $"SELECT IdListaPrecio AS Id, ISNULL(Nombre, N'') AS Nombre FROM dbo.ListasPrecios{where} ORDER BY Nombre;", cnn))
                    da.Fill(dt);
                Enlazar(combo, dt, "(Todas las listas)");
                return dt;
            }
        }

        public static List<int> Seleccionados(CheckedComboBoxEdit combo)
        {
            var res = new List<int>();
            // The checked-combo value is read as a string separated by commas or semicolons.
            // Tokens that are not integers are skipped silently, so "1, x,3" gives [1,3].
            string v = combo.EditValue?.ToString();
            // An empty value returns an empty list, which callers read as "all".
            if (string.IsNullOrWhiteSpace(v)) return res;
            foreach (var t in v.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(t.Trim(), out int n)) res.Add(n);
            return res;
        }

        /// <summary>Cláusula " AND col IN (…)" o "" si no hay selección (= todos).</summary>
        public static string InClause(string col, IEnumerable<int> ids)
        {
            var lst = new List<int>(ids);
            // For example, ids [4,7] give " AND col IN (4,7)". An empty list gives "", which means
            // no filter rather than no rows.
            return lst.Count == 0 ? "" : $" AND {col} IN ({string.Join(",", lst)})";
        }

        // ---- Detección de esquema (evita fallar en versiones distintas de BD) ----

        public static bool ColExiste(SqlConnection cnn, string tabla, string col, SqlTransaction tx = null)
        {
            // COL_LENGTH returns NULL when the table or the column does not exist, so either case
            // gives false.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, tx);
            // The object is always looked up in the dbo schema. A table name that already carries
            // a schema would be prefixed twice.
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        public static bool TablaExiste(SqlConnection cnn, string tabla, SqlTransaction tx = null)
        {
            // Type 'U' matches only user tables, so views and other objects report false here.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
