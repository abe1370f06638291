using System;
using System.Collections.Generic;
using IxriZo.Core.Lavanderia;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Lavanderia
{
    /// <summary>
    /// LEE lo que da el catálogo y GRABA los servicios que falten.
    ///
    /// La decisión entera vive en ServicioDesdeArticulo. Aquí sólo se cargan los artículos, se planea,
    /// y se inserta lo que corresponde — todo dentro de una transacción, para que dos corridas no
    /// dupliquen un servicio.
    /// </summary>
    public static class ServiciosDesdeArticulosService
    {
        /// <summary>
        /// El catálogo COMPLETO, activo o no. Qué hacer con los inactivos lo decide el plan.
        /// </summary>
        public static List<ServicioDesdeArticulo.Articulo> Articulos(out bool fallo)
        {
            // On error the list comes back with whatever was read before the failure and fallo
            // set, so callers can tell an empty catalog from an unread one.
            fallo = false;
            var lista = new List<ServicioDesdeArticulo.Articulo>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Los campos opcionales se leen sólo si existen: así un Articulos anterior a esas
                // columnas no hace reventar la catalogación entera.
                string colClave  = Col(cnn, "Clave")           ? "LTRIM(RTRIM(ISNULL(CAST(a.Clave AS NVARCHAR(50)), N'')))" : "CAST(N'' AS NVARCHAR(50))";
                string colPesa   = Col(cnn, "EsPesable")       ? "CAST(ISNULL(a.EsPesable, 0) AS BIT)"          : "CAST(0 AS BIT)";
                string colStock  = Col(cnn, "ManejaInventario")? "CAST(ISNULL(a.ManejaInventario, 1) AS BIT)"  : "CAST(0 AS BIT)";
                // Without those columns an article is taken as not weighed, with no stock tracking
                // and active.
                string colActivo = Col(cnn, "Activo")          ? "CAST(ISNULL(a.Activo, 1) AS BIT)"             : "CAST(1 AS BIT)";

                // The name falls back to Descripcion when Nombre is empty; ORDER BY 3 sorts by
                // that resolved name.
                using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, {colClave} AS Clave,
       LTRIM(RTRIM(ISNULL(NULLIF(a.Nombre, N''), ISNULL(a.Descripcion, N'')))) AS Nombre,
       {colPesa} AS EsPesable, {colStock} AS ManejaInventario, {colActivo} AS Activo
  FROM dbo.Articulos a
 ORDER BY 3", cnn);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    lista.Add(new ServicioDesdeArticulo.Articulo(
                        Convert.ToInt32(r["IdArticulo"]),
                        Convert.ToString(r["Clave"])  ?? string.Empty,
                        Convert.ToString(r["Nombre"]) ?? string.Empty,
                        Convert.ToBoolean(r["EsPesable"]),
                        Convert.ToBoolean(r["ManejaInventario"]),
                        Convert.ToBoolean(r["Activo"])));
            }
            catch (Exception ex) { fallo = true; AppLogger.Warn("[ServiciosDesdeArticulos] artículos: " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// Los servicios activos ya dados de alta, con la clave del artículo al que apuntan.
        /// </summary>
        public static List<ServicioDesdeArticulo.Servicio> ServiciosActivos(out bool fallo)
        {
            fallo = false;
            var lista = new List<ServicioDesdeArticulo.Servicio>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // La clave viene del artículo ligado: un servicio sin artículo no la tiene.
                string colClave = Col(cnn, "Clave") ? "LTRIM(RTRIM(ISNULL(CAST(a.Clave AS NVARCHAR(50)), N'')))" : "CAST(N'' AS NVARCHAR(50))";
                using var cmd = new SqlCommand($@"
SELECT s.IdTipoServicio, s.Nombre, s.IdArticulo, {colClave} AS Clave
  FROM dbo.LavTiposServicio s
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = s.IdArticulo
 WHERE ISNULL(s.Activo, 1) = 1
 ORDER BY s.Nombre", cnn);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    lista.Add(new ServicioDesdeArticulo.Servicio(
                        Convert.ToInt32(r["IdTipoServicio"]),
                        Convert.ToString(r["Nombre"]) ?? string.Empty,
                        r["IdArticulo"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdArticulo"]),
                        r["Clave"] == DBNull.Value ? string.Empty : (Convert.ToString(r["Clave"]) ?? string.Empty)));
            }
            catch (Exception ex) { fallo = true; AppLogger.Warn("[ServiciosDesdeArticulos] servicios: " + ex.Message); }
            return lista;
        }

        /// <summary>
        /// The caller's transaction must be passed in, so the read sees the same locked state the
        /// inserts use.
        /// </summary>
        public static HashSet<int> ArticulosLigados(SqlConnection cnn, SqlTransaction trx = null)
        {
            var ligados = new HashSet<int>();
            using var cmd = new SqlCommand("SELECT DISTINCT IdArticulo FROM dbo.LavTiposServicio WHERE IdArticulo IS NOT NULL", cnn, trx);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ligados.Add(Convert.ToInt32(r[0]));
            return ligados;
        }

        /// <summary>
        /// El plan contra los servicios YA creados: si la misma carga se corre dos veces, la segunda
        /// no encuentra nada pendiente.
        /// </summary>
        public static (ServicioDesdeArticulo.Plan plan, List<int> cargados) Crear(
            IEnumerable<ServicioDesdeArticulo.Articulo> elegidos)
        {
            var cargados = new List<int>();
            using var cnn = SqlConnectionFactory.OpenNew();
            using var trx = cnn.BeginTransaction();
            try
            {
                // Lee-decide-inserta: la lista sólo se pide DENTRO de la transacción y bajo un
                // candado, porque dos equipos pueden cargar los mismos artículos a la vez. Bajo el
                // candado, la segunda corrida espera y después no encuentra nada pendiente.
                using (var candado = new SqlCommand(
                    "SELECT COUNT(*) FROM dbo.LavTiposServicio WITH (UPDLOCK, HOLDLOCK)", cnn, trx))
                    candado.ExecuteScalar();
                // Plan only after the lock, so the linked articles it compares against can't
                // change before the inserts.
                var plan = ServicioDesdeArticulo.Planear(elegidos, ArticulosLigados(cnn, trx));

                foreach (var n in plan.Nuevos)
                {
                    // NOT EXISTS also guards each insert on its own: an article that already has a
                    // service inserts nothing, and SCOPE_IDENTITY then comes back null.
                    using var cmd = new SqlCommand(@"
INSERT INTO dbo.LavTiposServicio
    (Nombre, ModoCobro, IdArticulo, CantidadMinima, EscalonCantidad, ModoRedondeo,
     RecargoExpressPct, RecargoExpressFijo, ConceptoExpress, DiasPromesa, Activo)
SELECT @nom, @mod, @art, 0, 0, @red, 0, 0, N'Servicio urgente', 1, 1
 WHERE NOT EXISTS (SELECT 1 FROM dbo.LavTiposServicio WITH (UPDLOCK, HOLDLOCK) WHERE IdArticulo = @art);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, trx);
                    cmd.Parameters.Add("@nom", System.Data.SqlDbType.NVarChar, 80).Value = n.Nombre;
                    cmd.Parameters.Add("@mod", System.Data.SqlDbType.Int).Value = (int)n.Modo;
                    cmd.Parameters.Add("@art", System.Data.SqlDbType.Int).Value = n.IdArticulo;
                    cmd.Parameters.Add("@red", System.Data.SqlDbType.Int).Value = 1;
                    var id = cmd.ExecuteScalar();
                    // Only rows really inserted are counted; a skipped article adds no id.
                    if (id != null && id != DBNull.Value) cargados.Add(Convert.ToInt32(id));
                }
                trx.Commit();
                // The audit entry is written after the commit and only when something was created,
                // so an empty rerun leaves no entry.
                if (cargados.Count > 0)
                    AuditLogService.Log("Lavanderia", "ServiciosDesdeArticulos",
                        plan.Resumen + " Servicios: " + string.Join(", ", cargados),
                        entidadTipo: "LavTiposServicio", entidadId: string.Join(",", cargados),
                        severidad: "Info", origen: "Lavandería → Servicios y tarifas");
                return (plan, cargados);
            }
            catch { try { trx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// The column check always looks at dbo.Articulos, whatever the calling query reads.
        /// </summary>
        private static bool Col(SqlConnection cnn, string columna)
        {
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Articulos', @c) IS NULL THEN 0 ELSE 1 END", cnn);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
    }
}
