/*
 * Reads what a new-user form needs (blank defaults plus the store, cash-register and seller option
 * lists) and saves changes to a user or creates one, each inside a single SQL transaction. Each
 * public entry point opens its own connection; Guardar and Crear hand a transaction to GuardarEnTx
 * or CrearEnTx, commit, and only after the connection is disposed invalidate the role, waiter and
 * franchise caches. Store and seller lists are read only when a schema probe finds their columns,
 * so their absence yields empty lists, while an unreadable cash-register table aborts the read.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using IxriZo.Core.Security;
using IxriZo.Cajas;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using static IxriZo.Core.Security.ReglasUsuarios;

namespace IxriZo.Security
{
    // =====================================================================
    //  UsuariosPermisosService
    //
    //  Persistencia del flujo de Usuarios y del editor de Permisos.
    // =====================================================================
    public static partial class UsuariosPermisosService
    {
        // ------------------------------------------------------------
        //  Lectura de la ficha para alta: sondeo de columnas y valores
        //  por default.
        // ------------------------------------------------------------
        public static DatosFicha LeerDatosParaAlta()
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // The schema probe runs without a transaction; ArmarDatosFicha joins it with the blank
            // defaults below, so the form starts with empty texts, the active flag true and no
            // optional values.
            Esquema s = Sondear(cnn, tx: null);
            var defaultsUsuario = new DatosUsuario(
                "", "", true, null, null, null, false);
            var defaultsFoto = new DatosFoto(
                "", "", true, null, null, null, false, null);

            return ArmarDatosFicha(s, defaultsUsuario, defaultsFoto);
        }

        public static OpcionesDeDatos LeerOpcionesDeDatos()
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return LeerOpcionesDeDatos(cnn, tx: null);
        }

        /// <summary>
        /// This overload lets code already inside a transaction read the options on the same
        /// connection; every command here is created with that tx, because SqlClient rejects
        /// commands on a connection with a pending transaction unless they carry it.
        /// </summary>
        internal static OpcionesDeDatos LeerOpcionesDeDatos(
            SqlConnection cnn, SqlTransaction tx)
        {
            // ---- Tiendas ---------------------------------------------
            bool tieneTiendas;
            bool tiendasTieneActivo;
            bool tieneVendedores;
            bool vendedoresTieneActivo;

            // COL_LENGTH returns NULL for a missing table or column instead of failing, so this
            // one query checks four schema facts safely and always yields exactly one row, which
            // is why r.Read() below is not tested.
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Tiendas','IdTienda') IS NOT NULL AND COL_LENGTH('dbo.Tiendas','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Tiendas','Activo') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.Vendedores','IdVendedor') IS NOT NULL AND COL_LENGTH('dbo.Vendedores','Nombre') IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN COL_LENGTH('dbo.Vendedores','Activo') IS NULL THEN 0 ELSE 1 END;", cnn, tx))
            using (var r = cmd.ExecuteReader())
            {
                r.Read();
                tieneTiendas = r.GetInt32(0) == 1;
                tiendasTieneActivo = r.GetInt32(1) == 1;
                tieneVendedores = r.GetInt32(2) == 1;
                vendedoresTieneActivo = r.GetInt32(3) == 1;
            }

            // ---- Helper local: leer (Id, Texto, Activo) --------------
            List<OpcionDato> Leer(string sql)
            {
                var l = new List<OpcionDato>();
                using var cmd = new SqlCommand(sql, cnn, tx);
                using var r = cmd.ExecuteReader();
                // Each row must be (int, non-null string, bit); the queries below guarantee this
                // with ISNULL on Nombre and a CAST to BIT for the active column.
                while (r.Read())
                    l.Add(new OpcionDato(r.GetInt32(0), r.GetString(1), r.GetBoolean(2)));
                return l;
            }

            List<OpcionDato> tiendas;
            if (!tieneTiendas)
            {
                tiendas = new List<OpcionDato>();
            }
            else
            {
                // With an Activo column, a NULL value counts as active; without the column every
                // store is active. Rows are ordered by trimmed name, then by id.
                string actSql = tiendasTieneActivo
                    ? "CAST(ISNULL(Activo, 1) AS BIT)"
                    : "CAST(1 AS BIT)";
                tiendas = Leer($@"SELECT IdTienda, LTRIM(RTRIM(ISNULL(Nombre, N''))), {actSql}
FROM dbo.Tiendas ORDER BY 2, 1;");
            }

            List<OpcionDato> vendedores;
            if (!tieneVendedores)
            {
                vendedores = new List<OpcionDato>();
            }
            else
            {
                // Same active-flag rule as stores: a NULL or missing Activo means active.
                string actSql = vendedoresTieneActivo
                    ? "CAST(ISNULL(Activo, 1) AS BIT)"
                    : "CAST(1 AS BIT)";
                vendedores = Leer($@"SELECT IdVendedor, LTRIM(RTRIM(ISNULL(Nombre, N''))), {actSql}
FROM dbo.Vendedores ORDER BY 2, 1;");
            }

            // ---- Cajas ----------------------------------------------
            // Catalogo vivo dbo.cajas.
            var cajaCatalogo = CatalogoCajas.Listar(cnn, tx, soloActivas: false, out bool sinTablaC);
            // Unlike stores and sellers, a missing cash-register table is an error rather than an
            // empty list; inactive registers are included (soloActivas: false) and each one's
            // display text comes from its ToString.
            if (sinTablaC) throw new InvalidOperationException("No fue posible leer las cajas.");
            var cajas = cajaCatalogo.Select(c => new OpcionDato(c.IdCaja, c.ToString(), c.Activa)).ToList();

            return new OpcionesDeDatos(tiendas, cajas, vendedores);
        }

        // =================================================================
        //  Puesto Mesero: rol con clave MESERO (o, sin clave, con ese
        //  nombre).
        // =================================================================

        private static bool TienePuestoMesero(IEnumerable<AsignacionRolPersona.RolAsignado> roles) =>
            roles.Any(EsPuestoMesero);

        /// <summary>
        /// Clave decides when it is not blank, otherwise Nombre; the value is trimmed and compared
        /// case-insensitively, so Clave " mesero " or a blank Clave with Nombre "Mesero" both count
        /// as waiter.
        /// </summary>
        private static bool EsPuestoMesero(AsignacionRolPersona.RolAsignado r) =>
            string.Equals(
                (string.IsNullOrWhiteSpace(r.Clave) ? r.Nombre : r.Clave).Trim(),
                "MESERO", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same Clave-then-Nombre fallback as EsPuestoMesero and leaves the admin decision
        /// to Roles.EsClaveAdmin.
        /// </summary>
        private static bool EsPuestoAdmin(AsignacionRolPersona.RolAsignado r) =>
            Roles.EsClaveAdmin(string.IsNullOrWhiteSpace(r.Clave) ? r.Nombre : r.Clave);

        // =================================================================
        //  Guardado del flujo de Usuarios + permisos completo.
        //
        //  Toda la persistencia en UNA transaccion.
        // =================================================================
        public static ResultadoGuardadoUsuario Guardar(
            int idUsuario, CambiosUsuario cambios, FotoUsuario alCargar,
            Action<SqlTransaction, int> otrosDatos = null)
        {
            ResultadoGuardadoUsuario resultado;
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    // The acting user's id is 0 when nobody is logged in; otrosDatos is passed
                    // through so any extra writes share this transaction and roll back with it.
                    resultado = GuardarEnTx(tx, idUsuario, cambios, alCargar,
                        Program.UsuarioActual?.IdUsuario ?? 0, otrosDatos);
                    tx.Commit();
                }
                catch
                {
                    // A failing rollback is swallowed so that the bare throw rethrows the original
                    // exception with its stack trace.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }

            // Reached only after a successful commit, since any exception skips this; role caches
            // are always cleared, waiter caches only when tables, position or data changed, and
            // the franchise cache only when the franchise changed.
            RoleGuard.InvalidarCache();
            if (resultado.MesasCambio || resultado.PuestoCambio || resultado.DatosCambiaron)
                Restaurante.MeserosService.InvalidarCaches();
            if (resultado.FranquiciaCambio)
                Franquicias.FranquiciaReportGuard.InvalidarCache();
            return resultado;
        }

        // =================================================================
        //  Alta completa: UNA transaccion crea la persona y le aplica los
        //  permisos. Si cualquier bloque falla, NADA se crea.
        // =================================================================
        public static int Crear(
            DatosUsuario datos, string contrasena, bool exigirCambio,
            CambiosUsuario permisos, Action<SqlTransaction, int> otrosDatos = null)
        {
            int idPersona;
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    // As in Guardar, the acting user id falls back to 0, and otrosDatos runs
                    // inside the same transaction, so a failure there also undoes the new person.
                    idPersona = CrearEnTx(tx, datos, contrasena, exigirCambio,
                        permisos, Program.UsuarioActual?.IdUsuario ?? 0, otrosDatos);
                    tx.Commit();
                }
                catch
                {
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }

            // Caches que dependen de roles/mesas/franquicia: invalidar tras
            // el commit, igual que Guardar, para que el gate del dia y los
            // reportes de franquicia vean a la empleada recien creada.
            RoleGuard.InvalidarCache();
            // Unlike Guardar, waiter caches are cleared on every creation, while the franchise
            // cache is cleared only when the franchise section was on screen and a positive
            // franchisee id was chosen.
            Restaurante.MeserosService.InvalidarCaches();
            if (permisos.FranquiciaEnPantalla && permisos.IdFranquiciatario is int fr && fr > 0)
                Franquicias.FranquiciaReportGuard.InvalidarCache();

            return idPersona;
        }
    }
}
