using Dapper;
using IxriZo.Helpers;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cajas
{
    public static partial class CajaService
    {
        /// <summary>
        /// Comprueba si una columna existe en una tabla usando COL_LENGTH.
        /// Hace el codigo forward-compatible con migraciones parciales.
        ///
        /// Un resultado negativo NO se cachea (el ALTER puede cambiar la verdad);
        /// solo se cachea el positivo.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ColumnaExiste");
                // The cache key comes from LlaveSonda with this connection, so the same table and
                // column may be cached separately per connection target.
                string llave = LlaveSonda(cn, "col:" + tabla + "." + columna);
                // Only positive answers are cached, so a column added later by a migration is
                // detected on the next call.
                if (_sondasConSi.ContainsKey(llave)) return true;

                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@Tabla, @Columna) IS NULL THEN 0 ELSE 1 END",
                    cn);
                cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@Columna", columna);
                // COL_LENGTH returns NULL when the table or column is absent, which the CASE turns
                // into 0.
                bool existe = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                if (existe) _sondasConSi.TryAdd(llave, true);
                return existe;
            }
            catch
            {
                // Error técnico de BD — NO significa "columna ausente". El
                // llamador real decide qué hacer con el false.
                return false;
            }
        }

        /// <summary>
        /// Obtiene la fecha+hora de apertura del CorteCaja actualmente abierto
        /// de <paramref name="tienda"/>. Si no hay turno abierto, devuelve null
        /// y el llamador decide qué hacer.
        /// </summary>
        public static DateTime? ObtenerFechaHoraInicioOperacion(int tienda, int? idCaja = null)
        {
            try
            {
                // Without CorteCaja.IdCaja the lookup can only filter by store, so idCaja is
                // ignored below.
                bool cols = ColumnaExiste("CorteCaja", "IdCaja");
                // The result is discarded; the call only warms the positive cache before
                // ExprAperturaTurno builds the opening expression.
                ColumnaExiste("CorteCaja", "HoraInicio");
                string expr = ExprAperturaTurno("cc");

                string sql = $@"
                    SELECT TOP 1 {expr}
                    FROM CorteCaja cc
                    WHERE cc.IdTienda = @IdTienda
                      AND cc.Estatus = 'Abierta'";
                if (idCaja.HasValue && cols)
                    sql += " AND cc.IdCaja = @IdCaja";
                // If several shifts are open, the most recently created one (highest IdCorteCaja)
                // wins.
                sql += " ORDER BY cc.IdCorteCaja DESC";

                using var cn = SqlConnectionFactory.OpenNew("ObtenerFechaHoraInicioOperacion");
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (idCaja.HasValue && cols)
                    cmd.Parameters.AddWithValue("@IdCaja", idCaja.Value);
                object r = cmd.ExecuteScalar();
                return (r == null || r == DBNull.Value)
                    ? (DateTime?)null
                    : Convert.ToDateTime(r);
            }
            catch { return null; }
        }

        /// <summary>
        /// ¿La venta se hizo durante el corte/turno que hoy está abierto?
        /// Un error se registra y se vuelve a lanzar.
        /// </summary>
        public static bool VentaPerteneceAlTurnoAbierto(int idVenta)
        {
            // Ids of zero or below never match a sale and are answered without touching the
            // database.
            if (idVenta <= 0) return false;
            try
            {
                bool hayFecha = ColumnaExiste("Pagos", "Fecha");
                bool hayIdCaja = ColumnaExiste("Pagos", "IdCaja");
                bool hayHora = ColumnaExiste("Ventas", "Hora");
                bool hayCajaVenta = ColumnaExiste("Ventas", "IdCaja");

                // Prefer the register stored on the sale; otherwise take one from its payments, or
                // NULL when neither column exists.
                string exprIdCaja = hayCajaVenta ? "v.IdCaja" : hayIdCaja ? "MAX(p.IdCaja)" : "CAST(NULL AS INT)";
                // The moment of the sale is the latest payment date if payments have one;
                // otherwise the sale date plus its time of day. For example a Fecha of 2024-03-05
                // and a Hora of 14:30:00 give 2024-03-05 14:30:00. A null Hora counts as midnight.
                string exprCuando = hayFecha
                    ? "MAX(p.Fecha)"
                    : hayHora
                        ? "DATEADD(SECOND, DATEDIFF(SECOND, CAST('00:00:00' AS TIME), ISNULL(MAX(v.Hora), CAST('00:00:00' AS TIME))), CAST(MAX(v.Fecha) AS DATETIME))"
                        : "CAST(MAX(v.Fecha) AS DATETIME)";

                // LEFT JOIN keeps sales that have no payments; GROUP BY collapses the payment rows
                // to one row per sale so the MAX aggregates apply.
                string sql = $@"
                    SELECT v.IdTienda AS IdTienda, {exprIdCaja} AS IdCaja, {exprCuando} AS Cuando
                    FROM Ventas v
                    LEFT JOIN Pagos p ON p.IdVenta = v.IdVenta
                    WHERE v.IdVenta = @id
                    GROUP BY v.IdTienda{(hayCajaVenta ? ", v.IdCaja" : string.Empty)}";

                int idTiendaS = 0;
                int? idCajaS = null;
                DateTime? cuandoS = null;

                using var cn = SqlConnectionFactory.OpenNew("VentaPerteneceAlTurnoAbierto");
                using (var cmd = new SqlCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@id", idVenta);
                    using var r = cmd.ExecuteReader();
                    // No row means the sale does not exist, so it cannot belong to any shift.
                    if (!r.Read()) return false;
                    idTiendaS = r["IdTienda"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdTienda"]);
                    idCajaS = r["IdCaja"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdCaja"]);
                    cuandoS = r["Cuando"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["Cuando"]);
                }
                if (idTiendaS <= 0) return false;

                // Turno que está ABIERTO ahora.
                int? turno = ObtenerIdCorteCajaActual(idTiendaS, idCajaS);
                // With no open shift there is nothing to protect, so the sale is treated as
                // outside it.
                if (!turno.HasValue) return false; // no hay turno abierto -> no hay nada que proteger

                bool hayCorteVenta = ColumnaExiste("Ventas", "IdCorteCaja");
                int? frontera = FronteraDelTurno(cn, null, turno).Item1;

                // When the sale records its cut or a boundary sale is known, membership is decided
                // in SQL by id; the date comparison below is only the fallback.
                if (hayCorteVenta || frontera.HasValue)
                {
                    string comparacionNueva = CondicionVentaEnTurno(hayHora, ColumnaEsInstante(cn, null, "Ventas", "Fecha"), "v",
                        "@FechaHoraInicioOperacion", false, hayCorteVenta, "@AperturaTurno",
                        frontera.HasValue, "@IdVentaFrontera");

                    string expr = "SELECT CASE WHEN " + comparacionNueva + " THEN 1 ELSE 0 END";
                    expr += " FROM Ventas v WHERE v.IdVenta = @id";
                    using var cmdNueva = new SqlCommand(expr, cn);
                    cmdNueva.Parameters.AddWithValue("@id", idVenta);
                    // The open cut's id is passed as @AperturaTurno, and CondicionVentaEnTurno
                    // compares the sale's cut column against it.
                    cmdNueva.Parameters.AddWithValue("@AperturaTurno", (object)turno.Value);
                    if (frontera.HasValue) cmdNueva.Parameters.AddWithValue("@IdVentaFrontera", frontera.Value);
                    object w = cmdNueva.ExecuteScalar();
                    return w != null && w != DBNull.Value && Convert.ToInt32(w) == 1;
                }

                DateTime? fechaT = ObtenerFechaHoraInicioOperacion(idTiendaS, idCajaS);
                if (fechaT == null) return false;
                // Without a payment date or sale date there is no way to prove the sale is from
                // this shift, so it counts as outside.
                if (cuandoS == null) return false; // sin pago ni fecha: no se puede probar que sea de este turno
                // A sale stamped exactly at the opening moment counts as part of the shift.
                return cuandoS.Value >= fechaT.Value;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error($"[CajaService] VentaPerteneceAlTurnoAbierto({idVenta}) no pudo determinarse",
                    ex);
                // Unlike the other lookups here, errors propagate so the caller cannot mistake a
                // failure for "not in the shift".
                throw;
            }
        }

        /// <summary>
        /// Adquiere el candado de CORTE Z de una tienda (applock exclusivo cuyo
        /// dueño es una transacción sobre una conexión nueva). Serializa los
        /// cortes Z de una misma tienda.
        ///
        /// Devuelve null si la tienda ya está cortando (o si el candado no se
        /// pudo tomar): quien no adquiere el candado no corta.
        /// </summary>
        public static SqlConnection? AdquirirCandadoCorte(int idTienda)
            => AdquirirCandadoCorte(idTienda, out _);

        public static SqlConnection? AdquirirCandadoCorte(int idTienda, out EstadoCandadoCorte estado)
        {
            estado = EstadoCandadoCorte.NoDisponible;
            SqlConnection? cn = null;
            try
            {
                cn = SqlConnectionFactory.OpenNew("AdquirirCandadoCorte");
                // The transaction is deliberately not disposed here, because the lock is owned by
                // it and has to outlive this method.
                var tx = cn.BeginTransaction();
                using (SqlCommand cmd = new SqlCommand("sp_getapplock", cn, tx))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@Resource", "IxriZo:CorteZ:Tienda:" + idTienda);
                    cmd.Parameters.AddWithValue("@LockMode", "Exclusive");
                    // With a Transaction owner the lock is freed automatically when the
                    // transaction ends, so a crashed or closed connection cannot leave the store
                    // locked.
                    cmd.Parameters.AddWithValue("@LockOwner", "Transaction");
                    // Waits up to 15 seconds for a running cut to finish before giving up with a
                    // negative result.
                    cmd.Parameters.AddWithValue("@LockTimeout", 15000);
                    var retVal = cmd.Parameters.Add("@ret", SqlDbType.Int);
                    retVal.Direction = ParameterDirection.ReturnValue;
                    cmd.ExecuteNonQuery();
                    // A missing or non-integer return value maps to -999 so it lands in the
                    // failure branch below; sp_getapplock returns 0 or 1 on success and negative
                    // codes on failure.
                    int resultado = retVal.Value is int r ? r : -999;
                    if (resultado < 0)
                    {
                        // Ya hay otro corte de esta tienda: NO corte simultáneo.
                        cn.Dispose(); // hace rollback y libera cualquier lock parcial
                        estado = resultado == -1 ? EstadoCandadoCorte.Ocupado : EstadoCandadoCorte.NoDisponible;
                        IxriZo.Helpers.AppLogger.Warn("[CajaService.AdquirirCandadoCorte] tienda " + idTienda.ToString() + ": sp_getapplock devolvió " + resultado.ToString() + " (" + estado + ").");
                        return null;
                    }
                    estado = EstadoCandadoCorte.Adquirido;
                    // The caller owns this connection from here on: the lock is held by the
                    // transaction, so disposing the connection or ending the transaction releases
                    // it.
                    return cn; // el candado vive mientras esté abierta esta transacción
                }
            }
            catch (Exception ex)
            {
                estado = EstadoCandadoCorte.NoDisponible;
                IxriZo.Helpers.AppLogger.Warn("[CajaService.AdquirirCandadoCorte] " + ex.Message);
                // Disposal failures are swallowed so the method always reports NoDisponible and
                // returns null instead of throwing.
                try
                {
                    cn?.Dispose();
                }
                catch
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Obtiene la tienda asociada a una venta (para aislamiento multi-tienda)
        /// </summary>
        public static int ObtenerTiendaDeVenta(int idVenta)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ObtenerTiendaDeVenta");
                using var cmd = new SqlCommand("SELECT TOP 1 IdTienda FROM Ventas WHERE IdVenta = @id", cn);
                cmd.Parameters.AddWithValue("@id", idVenta);
                object r = cmd.ExecuteScalar();
                // Zero means the sale was not found or the lookup failed; valid store ids are
                // positive.
                return (r == null || r == DBNull.Value) ? 0 : Convert.ToInt32(r);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Verifica si una tabla existe en la base de datos
        /// </summary>
        private static bool TablaExiste(string tabla)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("TablaExiste");
                string llave = LlaveSonda(cn, "tabla:" + tabla);
                // As with columns, only existing tables are cached, so a table created later is
                // found on the next call.
                if (_sondasConSi.ContainsKey(llave)) return true;

                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@Tabla, 'U') IS NULL THEN 0 ELSE 1 END",
                    cn);
                cmd.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
                bool existe = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                if (existe) _sondasConSi.TryAdd(llave, true);
                return existe;
            }
            catch { return false; }
        }

        private static bool DebeAplicarFiltroCajasUsuario(int? idUsuario = null)
        {
            try
            {
                // Admins and users allowed to manage every store always see all registers.
                if (EsAdminOGerente)
                    return false;

                // Without the UsuarioCajas table no assignments exist, so no filter applies.
                if (!TablaExiste("UsuarioCajas"))
                    return false;

                int userId = idUsuario ?? Program.UsuarioActual?.IdUsuario ?? 0;
                if (userId <= 0)
                    return false;

                using var cn = SqlConnectionFactory.OpenNew("DebeAplicarFiltroCajasUsuario");
                using var cmd = new SqlCommand(@"
                    SELECT TOP 1 1
                    FROM UsuarioCajas
                    WHERE IdUsuario = @IdUsuario
                      AND ISNULL(Activo, 1) = 1", cn);
                cmd.Parameters.AddWithValue("@IdUsuario", userId);
                // The filter applies only when the user has at least one active assignment; a user
                // with none sees every register. A null Activo counts as active.
                return cmd.ExecuteScalar() != null;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn(
                    "[CajaService] DebeAplicarFiltroCajasUsuario falló, sin filtro de cajas: " + ex.Message);
                // On failure the filter is dropped rather than hiding every register.
                return false;
            }
        }

        /// <summary>
        /// Indica si el usuario actual es administrador o tiene permiso de
        /// administrar todas las tiendas. Estos usuarios no se filtran por
        /// UsuarioCajas.
        /// </summary>
        public static bool EsAdminOGerente =>
            RoleGuard.EsAdmin() ||
            RoleGuard.HasPermission("FUNC_ADMIN_TODAS_TIENDAS");

        /// <summary>
        /// Clasificación de una forma de pago en una de las cuatro categorías
        /// que usa el corte Z, a partir de las banderas EsEfectivo / EsTarjeta /
        /// EsTransferencia. Precedencia:
        ///   1. La primera bandera =1 (efectivo, tarjeta, transferencia) manda.
        ///   2. Lo que no encaja en efectivo/tarjeta/transferencia cae a Otros.
        /// </summary>
        private static CategoriaFormaPago Clasificar(bool? esEfectivo, bool? esTarjeta, bool? esTransferencia)
        {
            // Checks run in this order, so a payment flagged both cash and card counts as cash.
            if (esEfectivo == true)        return CategoriaFormaPago.Efectivo;
            if (esTarjeta == true)         return CategoriaFormaPago.Tarjeta;
            if (esTransferencia == true)   return CategoriaFormaPago.Transferencia;
            return CategoriaFormaPago.Otros;
        }

        /// <summary>
        /// Lee una columna BIT nullable de un DataRow. Devuelve null si la
        /// columna no existe (forward-compat) o si el valor es DBNull.
        /// </summary>
        private static bool? LeerBitNullable(DataRow row, string columna)
        {
            // A missing column reads as null, so older schemas classify the payment as Otros.
            if (!row.Table.Columns.Contains(columna)) return null;
            object v = row[columna];
            if (v == null || v == DBNull.Value) return null;
            return Convert.ToBoolean(v);
        }

        /// <summary>
        /// True si <paramref name="idFormaPago"/> corresponde a una forma de
        /// pago de efectivo, según <see cref="FormasPagoFlags"/>.
        /// </summary>
        public static bool EsFormaPagoEfectivo(int idFormaPago)
            => FormasPagoFlags.EsEfectivo(idFormaPago);

        /// <summary>
        /// Obtiene las cajas de una tienda desde el catálogo de cajas, marcando
        /// las que tienen un turno abierto y, cuando aplica, limitándolas a las
        /// asignadas al usuario. Si el catálogo no se puede leer, devuelve la
        /// lista vacía.
        /// </summary>
        public static List<CajaInfo> ObtenerCajasDeTienda(int? idTienda = null)
        {
            var lista = new List<CajaInfo>();
            try
            {
                int tienda = idTienda ?? TiendaActual;
                bool filtrarPorUsuario = DebeAplicarFiltroCajasUsuario();
                using var cn = SqlConnectionFactory.OpenNew("ObtenerCajasDeTienda");

                var catalogo = CatalogoCajas.Listar(cn, (SqlTransaction?)null, true, out bool fallo);
                // A catalog read failure returns an empty list instead of registers without open
                // or assignment data.
                if (fallo)
                {
                    IxriZo.Helpers.AppLogger.Warn("[CajaService] ObtenerCajasDeTienda: no se pudo leer el catálogo de cajas.");
                    return lista;
                }

                var abiertas = new HashSet<int>();
                // Without CorteCaja.IdCaja no register can be matched to a shift, so every one
                // shows as closed.
                if (ColumnaExiste("CorteCaja", "IdCaja"))
                {
                    using var cmdAbiertas = new SqlCommand(@"
                        SELECT DISTINCT IdCaja FROM CorteCaja
                        WHERE IdTienda = @IdTienda AND Estatus = 'Abierta' AND IdCaja IS NOT NULL", cn);
                    cmdAbiertas.Parameters.Add(new SqlParameter("@IdTienda", SqlDbType.Int) { Value = tienda });
                    using var r = cmdAbiertas.ExecuteReader();
                    while (r.Read()) abiertas.Add(Convert.ToInt32(r[0]));
                }

                HashSet<int>? permitidas = null;
                if (filtrarPorUsuario)
                {
                    permitidas = new HashSet<int>();
                    using var cmdUserCajas = new SqlCommand(@"
                        SELECT IdCaja FROM UsuarioCajas
                        WHERE IdUsuario = @IdUsuario AND ISNULL(Activo, 1) = 1", cn);
                    cmdUserCajas.Parameters.Add(new SqlParameter("@IdUsuario", SqlDbType.Int)
                    {
                        Value = Program.UsuarioActual?.IdUsuario ?? 0
                    });
                    using var ur = cmdUserCajas.ExecuteReader();
                    while (ur.Read()) permitidas.Add(Convert.ToInt32(ur[0]));
                }

                foreach (CajaDelCatalogo caja in catalogo)
                {
                    if (caja.IdTienda != tienda) continue;
                    // A null set means no filter; an empty set hides every register.
                    if (permitidas != null && !permitidas.Contains(caja.IdCaja)) continue;
                    lista.Add(new CajaInfo
                    {
                        IdCaja = caja.IdCaja,
                        IdTienda = tienda,
                        Nombre = string.IsNullOrWhiteSpace(caja.Descripcion) ? caja.Nombre : caja.Descripcion.Trim(),
                        Numero = caja.Numero,
                        Abierta = abiertas.Contains(caja.IdCaja)
                    });
                }

                // Sorted by Numero, with IdCaja breaking ties, so the order is stable across
                // calls.
                lista.Sort((a, b) => a.Numero == b.Numero ? a.IdCaja.CompareTo(b.IdCaja) : a.Numero.CompareTo(b.Numero));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService] ObtenerCajasDeTienda: " + ex.Message);
            }
            return lista;
        }

        /// <summary>
        /// Verifica si una caja pertenece a una tienda específica
        /// </summary>
        public static bool CajaPerteneceATienda(int idCaja, int? idTienda = null)
        {
            try
            {
                int tienda = idTienda ?? TiendaActual;
                bool filtrarPorUsuario = DebeAplicarFiltroCajasUsuario();

                string sql = @"
                    SELECT 1 FROM Cajas
                    WHERE IdCaja = @IdCaja AND IdTienda = @IdTienda AND Activo = 1";

                // The EXISTS check limits the match to registers assigned to the user, using the
                // same rule as DebeAplicarFiltroCajasUsuario.
                if (filtrarPorUsuario)
                {
                    sql += @"
                      AND EXISTS (
                          SELECT 1
                          FROM UsuarioCajas uc
                          WHERE uc.IdCaja = Cajas.IdCaja
                            AND uc.IdUsuario = @IdUsuario
                            AND ISNULL(uc.Activo, 1) = 1
                      )";
                }

                using var cn = SqlConnectionFactory.OpenNew("CajaPerteneceATienda");
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@IdCaja", idCaja);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                if (filtrarPorUsuario)
                {
                    cmd.Parameters.AddWithValue("@IdUsuario", Program.UsuarioActual?.IdUsuario ?? 0);
                }
                return cmd.ExecuteScalar() != null;
            }
            catch
            {
                // Any error answers "does not belong", which blocks the register instead of
                // allowing it.
                return false;
            }
        }


        /// <summary>
        /// Valida si la caja está abierta.
        /// Si hay IdCaja, valida esa caja específica. Si no, mantiene la lógica anterior
        /// de "alguna caja abierta en la tienda".
        /// </summary>
        public static bool ValidarCajaAbierta(int? idTienda = null, int? idCaja = null)
        {
            try
            {
                int tienda = idTienda ?? TiendaActual;
                int? caja = idCaja ?? CajaActual;

                // On schemas without CorteCaja.IdCaja the check falls back to "any open shift in
                // the store".
                if (!ColumnaExiste("CorteCaja", "IdCaja"))
                {
                    caja = null;
                }

                bool abierta = false;
                using var cn = SqlConnectionFactory.OpenNew("ValidarCajaAbierta");

                if (caja.HasValue)
                {
                    using var cmdCaja = new SqlCommand(@"
                        SELECT TOP 1 1
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND IdCaja   = @IdCaja
                          AND Estatus  = 'Abierta'", cn);
                    cmdCaja.Parameters.AddWithValue("@IdTienda", tienda);
                    cmdCaja.Parameters.AddWithValue("@IdCaja", caja.Value);
                    abierta = cmdCaja.ExecuteScalar() != null;
                    // The shared Program.CajaAbierta flag is updated on every path, including
                    // failure, so it always matches the last answer.
                    Program.CajaAbierta = abierta;
                    return abierta;
                }

                using var cmd = new SqlCommand(@"
                        SELECT TOP 1 1
                        FROM CorteCaja
                        WHERE IdTienda = @IdTienda
                          AND Estatus  = 'Abierta'", cn);
                cmd.Parameters.AddWithValue("@IdTienda", tienda);
                abierta = cmd.ExecuteScalar() != null;
                Program.CajaAbierta = abierta;
                return abierta;
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService] ValidarCajaAbierta falló, se asume CERRADA: " + ex.Message);
                // A failed check counts as closed so no sale runs against a shift that could not
                // be confirmed.
                Program.CajaAbierta = false;
                return false;
            }
        }

        /// <summary>
        /// Cuenta cuántas cajas tienen un turno (CorteCaja) Abierto ahora mismo
        /// en la tienda. Devuelve 0 si la consulta falla.
        /// </summary>
        public static int ContarCajasAbiertas(int idTienda)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("ContarCajasAbiertas");
                using var cmd = new SqlCommand(
                    "SELECT COUNT(*) FROM CorteCaja WHERE IdTienda = @t AND Estatus = 'Abierta'", cn);
                cmd.Parameters.AddWithValue("@t", idTienda);
                // COUNT(*) always returns one row; the fallback to 0 only covers a null result.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Warn("[CajaService] ContarCajasAbiertas falló: " + ex.Message);
                return 0;
            }
        }
    }
}
