/*
 * Reads and writes sales targets in dbo.MetasVentas, and each call opens its own short-lived
 * connection. The reading paths load the targets of one period type, the store names and the
 * database clock over one connection. They pass these to MetaVentasVigencia to pick the target
 * that applies. ObtenerVigente then adds actual sales from TableroBiService. Guardar and
 * Desactivar retire rows by setting Activo to 0, and they stamp the closing time and user when the
 * FechaBaja and IdUsuarioBaja columns exist. Optional columns are probed with COL_LENGTH before
 * each statement, so the SQL adapts to tables that lack them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Estadisticas;
using IxriZo.Core.Franquicias;
using IxriZo.Sincronizacion;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Objetivo de venta vigente del período en curso junto con las ventas reales del período.
    /// </summary>
    public sealed class MetaVigente
    {
        public string TipoPeriodo { get; set; } = "";
        public decimal Monto { get; set; }
        /// <summary>
        /// Stays 0 when no target resolves, because ObtenerVigente returns before querying KPIs.
        /// </summary>
        public decimal VentasReales { get; set; }
        /// <summary>
        /// Inicio and Fin come from MetaVentasCalculo.ResolverPeriodo applied to today's date, not
        /// from the stored target.
        /// </summary>
        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        /// <summary>
        /// Copies the caller's todasLasTiendas flag; it does not say whether the resolved target
        /// row had a null store.
        /// </summary>
        public bool EsGlobal { get; set; }
        public EstadoMeta Estado { get; set; }

        /// <summary>Texto legible del estado.</summary>
        public string Motivo { get; set; } = "";

        /// <summary>
        /// Por qué <see cref="VentasReales"/> está hueco; None si trae el cálculo.
        /// </summary>
        public MotivoSinCifras SinVentas { get; set; }
    }

    /// <summary>
    /// Acceso a la tabla <c>MetasVentas</c>.
    /// </summary>
    internal static class MetasVentasService
    {
        /// <summary>
        /// Returns an already opened connection on the string from ConexionRouter.CadenaActiva; the
        /// caller owns it and disposes it with using.
        /// </summary>
        private static SqlConnection Abrir()
        {
            var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            return cnn;
        }

        /// <summary>
        /// Resuelve la meta del período actual y, si la hay, calcula las ventas reales con los
        /// mismos KPIs del tablero.
        /// </summary>
        public static MetaVigente ObtenerVigente(string tipoPeriodo,
            IReadOnlyList<int> tiendas, bool todasLasTiendas)
        {
            // Period bounds use the application's clock (HorarioSistema.Ahora), while the moment
            // within the period uses the database clock read below, so two clocks feed the result.
            DateTime hoy = HorarioSistema.Ahora().Date;
            var (inicio, fin) = MetaVentasCalculo.ResolverPeriodo(tipoPeriodo, hoy);

            MetaResuelta resuelta;
            // Targets, store names and the clock are read over one connection, which is closed
            // before the KPI query runs.
            using (var cnn = Abrir())
            {
                var metas = LeerMetas(cnn, tipoPeriodo);
                var nombres = LeerNombresTiendas(cnn);
                var ahora = AhoraDeLaBase(cnn);
                // Store names reach the resolver through the Nombre lambda, which falls back to
                // "la tienda N" for unknown or blank names.
                resuelta = MetaVentasVigencia.DeLaConsulta(metas, tiendas, todasLasTiendas,
                               tipoPeriodo, MetaVentasVigencia.MomentoDelPeriodo(inicio, fin, ahora),
                               t => Nombre(nombres, t));
            }

            var meta = new MetaVigente
            {
                TipoPeriodo = tipoPeriodo, Inicio = inicio, Fin = fin,
                EsGlobal = todasLasTiendas, Estado = resuelta.Estado, Motivo = resuelta.Motivo,
                Monto = resuelta.Monto,
            };
            // Without a resolved target, only Monto, Estado and Motivo are filled; SinVentas keeps
            // its default and no KPI query is made.
            if (!resuelta.Hay) return meta;

            // An empty store list is sent as null rather than as an empty list.
            var kpis = TableroBiService.ObtenerKpis(inicio, fin, tiendas.Count > 0 ? tiendas : null);
            meta.VentasReales = kpis.Ventas;
            meta.SinVentas = kpis.SinVentas;
            return meta;
        }

        /// <summary>
        /// Resuelve la meta de cada período de una tanda de renglones en una sola conexión y con
        /// el mismo reloj. <c>hayMetasDelTipo</c> sale de la misma conexión.
        /// </summary>
        public static Dictionary<DateTime, MetaResuelta> ResolverPorPeriodo(string tipoPeriodo,
            IReadOnlyList<int> tiendas, bool todasLasTiendas,
            IEnumerable<DateTime> claves, out bool hayMetasDelTipo)
        {
            var resueltas = new Dictionary<DateTime, MetaResuelta>();
            using (var cnn = Abrir())
            {
                var ahora = AhoraDeLaBase(cnn);
                var metas = LeerMetas(cnn, tipoPeriodo);
                // LeerMetas does not filter on Activo, so inactive rows of the type also make this
                // true.
                hayMetasDelTipo = metas.Count > 0;
                var nombres = LeerNombresTiendas(cnn);
                // Keys are reduced to their date and duplicates are skipped; for example, 3 May
                // 10:00 and 3 May 18:00 yield one entry, and every entry is measured against the
                // same ahora.
                foreach (DateTime clave in claves)
                {
                    DateTime k = clave.Date;
                    if (resueltas.ContainsKey(k)) continue;
                    // Each row uses its own period bounds from PeriodoDelRenglon instead of the
                    // current period.
                    var (pInicio, pFin) =
                        MetaVentasVigencia.PeriodoDelRenglon(tipoPeriodo, k);
                    resueltas[k] = MetaVentasVigencia.DeLaConsulta(metas, tiendas,
                        todasLasTiendas, tipoPeriodo,
                        MetaVentasVigencia.MomentoDelPeriodo(pInicio, pFin, ahora),
                        t => Nombre(nombres, t));
                }
            }
            return resueltas;
        }

        /// <summary>
        /// ¿Hay alguna meta de este tipo? Sin la tabla, no hay metas.
        /// </summary>
        public static bool HayMetasDelTipo(string tipoPeriodo)
        {
            // The OBJECT_ID guard makes a missing table answer 0 instead of raising an error, so
            // the method returns false.
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.MetasVentas','U') IS NULL SELECT 0
ELSE SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.MetasVentas WHERE TipoPeriodo = @tp) THEN 1 ELSE 0 END", cnn))
            {
                cmd.Parameters.AddWithValue("@tp", tipoPeriodo);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        private static List<MetaRegistrada> LeerMetas(SqlConnection cnn, string tipoPeriodo)
        {
            // When FechaBaja is absent, a NULL DATETIME aliased as FechaBaja keeps the column set
            // unchanged, and the mapping below reads a null end date.
            bool tieneFecha = Columna(cnn, "FechaBaja");
            using (var cmd = new SqlCommand(@"
SELECT IdMeta, IdTienda, TipoPeriodo, Monto, FechaAlta, " + (tieneFecha ? "FechaBaja" : "CAST(NULL AS DATETIME)") + @" AS FechaBaja, Activo
FROM   dbo.MetasVentas
WHERE  TipoPeriodo = @tp", cnn))
            {
                cmd.Parameters.AddWithValue("@tp", tipoPeriodo);
                var lista = new List<MetaRegistrada>();
                // A null IdTienda becomes a null store (global target), and a null Activo is read
                // as false.
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        lista.Add(new MetaRegistrada(
                            Convert.ToInt32(rd["IdMeta"]),
                            rd["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["IdTienda"]),
                            rd["TipoPeriodo"]?.ToString() ?? "",
                            Convert.ToDecimal(rd["Monto"]),
                            Convert.ToDateTime(rd["FechaAlta"]),
                            rd["FechaBaja"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(rd["FechaBaja"]),
                            rd["Activo"] != DBNull.Value && Convert.ToBoolean(rd["Activo"])));
                return lista;
            }
        }

        /// <summary>Fecha y hora de la base.</summary>
        private static DateTime AhoraDeLaBase(SqlConnection cnn)
        {
            // The time is evaluated by the server through HorarioSistema.SqlAhora, the same
            // expression Guardar and Desactivar use to stamp rows.
            using (var cmd = new SqlCommand("SELECT " + HorarioSistema.SqlAhora(), cnn))
                return Convert.ToDateTime(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Uses indexer assignment, so a repeated IdTienda keeps the last name instead of throwing.
        /// </summary>
        private static Dictionary<int, string> LeerNombresTiendas(SqlConnection cnn)
        {
            var d = new Dictionary<int, string>();
            using (var cmd = new SqlCommand("SELECT IdTienda, ISNULL(Nombre, N'') AS Nombre FROM dbo.Tiendas", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    d[Convert.ToInt32(rd["IdTienda"])] = rd["Nombre"]?.ToString() ?? "";
            return d;
        }

        /// <summary>
        /// Trims the stored name; for example, " Centro " gives "Centro", while id 7 with a blank
        /// or missing name gives "la tienda 7".
        /// </summary>
        private static string Nombre(Dictionary<int, string> nombres, int idTienda)
            => nombres.TryGetValue(idTienda, out var n) && n.Trim().Length > 0 ? n.Trim() : "la tienda " + idTienda;

        /// <summary>
        /// COL_LENGTH is NULL when dbo.MetasVentas lacks the column. When the connection has an
        /// open transaction, tx must be passed, because SqlClient requires commands to be enlisted
        /// in it.
        /// </summary>
        private static bool Columna(SqlConnection cnn, string columna, SqlTransaction tx = null)
        {
            using (var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.MetasVentas', @c) IS NULL THEN 0 ELSE 1 END", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        // ---------- Catálogo y alta ----------

        /// <summary>Catálogo completo (vigentes y anteriores), con filtro de candado cuando aplica.</summary>
        public static DataTable ObtenerCatalogo(string candadoTienda)
        {
            // candadoTienda is appended after WHERE 1 = 1, so it must be empty or begin with AND.
            // Rows without a matching store show the global label, and rows are ordered active
            // first, then newest.
            using (var cnn = Abrir())
            {
                bool tieneFecha = Columna(cnn, "FechaBaja");
                using (var cmd = new SqlCommand($@"
SELECT m.IdMeta, ISNULL(t.Nombre, '(Global — todas las tiendas)') AS Tienda,
       m.TipoPeriodo, m.Monto, m.Activo, m.FechaAlta,
       {(tieneFecha ? "m.FechaBaja" : "CAST(NULL AS DATETIME)")} AS FechaBaja, m.Observaciones
FROM   dbo.MetasVentas m
LEFT JOIN dbo.Tiendas t ON t.IdTienda = m.IdTienda
WHERE  1 = 1{candadoTienda}
ORDER  BY m.Activo DESC, m.FechaAlta DESC", cnn))
                    return ConsultaSqlDiag.Llenar(cmd, "MetasVentasService");
            }
        }

        /// <summary>
        /// Tiendas activas para el selector, precedidas por la opción global.
        /// </summary>
        public static DataTable ObtenerTiendasParaAlta()
        {
            // The first row is the global option with a DBNull IdTienda, matching the null store
            // Guardar writes for global targets; stores with a null Activo count as active.
            var dt = new DataTable();
            dt.Columns.Add("IdTienda", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Rows.Add(DBNull.Value, "(Global — todas las tiendas)");
            using (var cnn = Abrir())
            using (var cmd = new SqlCommand(
                "SELECT IdTienda, Nombre FROM dbo.Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    dt.Rows.Add(Convert.ToInt32(rd["IdTienda"]), rd["Nombre"]?.ToString() ?? "");
            return dt;
        }

        /// <summary>
        /// Desactiva la meta vigente anterior que coincida exacto en (tienda, período) y registra
        /// la nueva. Todo en una transacción: al terminar queda a lo sumo una meta activa por
        /// combinación, y el cierre se sella con fecha y usuario.
        /// </summary>
        public static void Guardar(int? idTienda, string tipoPeriodo, decimal monto, int idUsuario, string observaciones)
        {
            // A zero or negative amount is rejected before any connection is opened.
            if (monto <= 0) throw new ArgumentException("El monto de la meta debe ser mayor a cero.", nameof(monto));
            using (var cnn = Abrir())
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    // Closing stamps are written only when both FechaBaja and IdUsuarioBaja exist;
                    // otherwise only Activo is cleared.
                    bool cierre = Columna(cnn, "FechaBaja", tx) && Columna(cnn, "IdUsuarioBaja", tx);
                    // @ahora is declared once, so the retired row's FechaBaja and the new row's
                    // FechaAlta share one instant. The IS NULL branch is needed because IdTienda =
                    // NULL never matches. For example, saving a global target deactivates only the
                    // active global one, not store 3's.
                    using (var cmd = new SqlCommand($@"
DECLARE @ahora DATETIME = {HorarioSistema.SqlAhora()};
UPDATE dbo.MetasVentas SET Activo = 0{(cierre ? ", FechaBaja = @ahora, IdUsuarioBaja = @u" : "")}
WHERE  TipoPeriodo = @tp AND Activo = 1
       AND ((@idT IS NULL AND IdTienda IS NULL) OR IdTienda = @idT);
INSERT INTO dbo.MetasVentas (IdTienda, TipoPeriodo, Monto, Observaciones, IdUsuario, FechaAlta)
VALUES (@idT, @tp, @m, @obs, @u, @ahora);", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@idT", (object)idTienda ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@tp", tipoPeriodo);
                        cmd.Parameters.AddWithValue("@m", monto);
                        // Blank or whitespace observations are stored as NULL.
                        cmd.Parameters.AddWithValue("@obs", string.IsNullOrWhiteSpace(observaciones) ? (object)DBNull.Value : observaciones);
                        cmd.Parameters.AddWithValue("@u", idUsuario);
                        cmd.ExecuteNonQuery();
                    }
                    // Commit happens only after the UPDATE and INSERT both run; any exception
                    // rolls both back and is rethrown.
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Da de baja una meta vigente sellando la fecha y el usuario. Los renglones no activos
        /// se quedan como están.
        /// </summary>
        public static void Desactivar(int idMeta, int idUsuario)
        {
            using (var cnn = Abrir())
            {
                // No transaction is used here. Because the WHERE requires Activo = 1, repeating
                // the call changes nothing and keeps the first closing stamp.
                bool cierre = Columna(cnn, "FechaBaja") && Columna(cnn, "IdUsuarioBaja");
                using (var cmd = new SqlCommand($@"
UPDATE dbo.MetasVentas
SET    Activo = 0{(cierre ? ", FechaBaja = " + HorarioSistema.SqlAhora() + ", IdUsuarioBaja = @u" : "")}
WHERE  IdMeta = @id AND Activo = 1", cnn))
                {
                    cmd.Parameters.AddWithValue("@id", idMeta);
                    cmd.Parameters.AddWithValue("@u", idUsuario);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
