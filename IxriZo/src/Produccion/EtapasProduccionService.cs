/*
 * Reads and writes the catalog of production stages kept in dbo.EtapasProduccion. Each public
 * method opens its own connection through SqlConnectionFactory.OpenNew and releases it when the
 * method ends. Listar turns rows into Etapa objects, using ISNULL defaults for missing values.
 * Guardar inserts when IdEtapa is zero or less and updates otherwise, and both paths bind their
 * values through LlenarParametros. Desactivar hides a stage by setting Activo to 0 and keeps the
 * row. TablaExiste checks whether the table is present by passing a probe query to SondaEsquema.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Catálogo de Etapas de Producción (parámetro maestro).
    /// CRUD de dbo.EtapasProduccion.
    /// </summary>
    public static class EtapasProduccionService
    {
        /// <summary>
        /// OBJECT_ID with type 'U' looks only for a user table, so the query returns 1 when
        /// dbo.EtapasProduccion exists and 0 when it doesn't.
        /// </summary>
        internal static ResultadoSonda SondearTabla()
        {
            return SondaEsquema.Preguntar("EtapasProduccionService",
                "SELECT CASE WHEN OBJECT_ID('dbo.EtapasProduccion','U') IS NULL THEN 0 ELSE 1 END");
        }

        /// <summary>
        /// True si existe la tabla dbo.EtapasProduccion.
        /// </summary>
        public static bool TablaExiste()
        {
            return SondearTabla().Disponible;
        }

        /// <summary>
        /// A mutable row object. Guardar may write a computed Orden back into it during an insert.
        /// </summary>
        public sealed class Etapa
        {
            public int IdEtapa { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public int Orden { get; set; }
            public string? Color { get; set; }
            public int? IdCentroTrabajo { get; set; }
            public string CentroNombre { get; set; } = "";
            public bool Activo { get; set; } = true;
        }

        public static List<Etapa> Listar(bool soloActivas = true)
        {
            var lista = new List<Etapa>();
            using var con = SqlConnectionFactory.OpenNew();
            // A NULL Activo counts as active, the same as the ISNULL(e.Activo,1) in the select
            // list.
            string where = soloActivas ? " WHERE ISNULL(e.Activo,1)=1" : "";
            // The LEFT JOIN keeps stages that have no work center; for them CentroNombre is ''.
            // Rows are sorted by Orden, and Nombre breaks ties.
            string sql = @"
                SELECT e.IdEtapa, ISNULL(e.Clave,'') AS Clave, ISNULL(e.Nombre,'') AS Nombre,
                       ISNULL(e.Orden,0) AS Orden, e.Color, e.IdCentroTrabajo,
                       ISNULL(ct.Nombre,'') AS CentroNombre, ISNULL(e.Activo,1) AS Activo
                FROM dbo.EtapasProduccion e
                LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = e.IdCentroTrabajo"
                + where + " ORDER BY e.Orden, e.Nombre";
            using var cmd = new SqlCommand(sql, con);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new Etapa
                {
                    IdEtapa = Convert.ToInt32(r["IdEtapa"]),
                    Clave = r["Clave"]?.ToString() ?? "",
                    Nombre = r["Nombre"]?.ToString() ?? "",
                    Orden = Convert.ToInt32(r["Orden"]),
                    Color = r["Color"] == DBNull.Value ? null : r["Color"]?.ToString(),
                    IdCentroTrabajo = r["IdCentroTrabajo"] == DBNull.Value
                        ? (int?)null : Convert.ToInt32(r["IdCentroTrabajo"]),
                    CentroNombre = r["CentroNombre"]?.ToString() ?? "",
                    Activo = Convert.ToBoolean(r["Activo"]),
                });
            }
            return lista;
        }

        public static int Guardar(Etapa e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            if (string.IsNullOrWhiteSpace(e.Nombre))
                throw new InvalidOperationException("El nombre de la etapa es obligatorio.");

            using var con = SqlConnectionFactory.OpenNew();

            // Insert path: any IdEtapa of zero or less is treated as a new stage.
            if (e.IdEtapa <= 0)
            {
                // Si no viene orden, va al final del catálogo.
                if (e.Orden <= 0)
                {
                    // Puts the new stage 10 after the current highest Orden. For example, a
                    // highest value of 30 gives 40, and an empty table gives 10.
                    using var ordCmd = new SqlCommand("SELECT ISNULL(MAX(Orden),0)+10 FROM dbo.EtapasProduccion", con);
                    e.Orden = Convert.ToInt32(ordCmd.ExecuteScalar() ?? 10);
                }
                // OUTPUT INSERTED.IdEtapa returns the new key from the same statement.
                // ExecuteScalar reads it, and Guardar returns it; e.IdEtapa itself is left
                // unchanged.
                using var cmd = new SqlCommand(@"
                    INSERT INTO dbo.EtapasProduccion (Clave, Nombre, Orden, Color, IdCentroTrabajo, Activo)
                    OUTPUT INSERTED.IdEtapa
                    VALUES (@cl, @nom, @ord, @col, @ct, @act)", con);
                LlenarParametros(cmd, e);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Update path: if no row has this IdEtapa, nothing changes and the same id is still
            // returned.
            using var upd = new SqlCommand(@"
                UPDATE dbo.EtapasProduccion
                SET Clave=@cl, Nombre=@nom, Orden=@ord, Color=@col, IdCentroTrabajo=@ct, Activo=@act
                WHERE IdEtapa=@id", con);
            LlenarParametros(upd, e);
            // @id is added here, not in LlenarParametros, because only the UPDATE uses it.
            upd.Parameters.AddWithValue("@id", e.IdEtapa);
            upd.ExecuteNonQuery();
            return e.IdEtapa;
        }

        public static void Desactivar(int idEtapa)
        {
            // Ids of zero or less are ignored with no error and no database call.
            if (idEtapa <= 0) return;
            using var con = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "UPDATE dbo.EtapasProduccion SET Activo=0 WHERE IdEtapa=@id", con);
            cmd.Parameters.AddWithValue("@id", idEtapa);
            cmd.ExecuteNonQuery();
        }

        private static void LlenarParametros(SqlCommand cmd, Etapa e)
        {
            // A blank Clave is stored as NULL; otherwise the value is trimmed. Color follows the
            // same rule.
            cmd.Parameters.AddWithValue("@cl", string.IsNullOrWhiteSpace(e.Clave) ? (object)DBNull.Value : e.Clave.Trim());
            // Nombre was checked for blanks in Guardar, so trimming here cannot leave it empty.
            cmd.Parameters.AddWithValue("@nom", e.Nombre.Trim());
            cmd.Parameters.AddWithValue("@ord", e.Orden);
            cmd.Parameters.AddWithValue("@col", string.IsNullOrWhiteSpace(e.Color) ? (object)DBNull.Value : e.Color.Trim());
            // A work-center id of zero or less is saved as NULL, meaning no work center.
            cmd.Parameters.AddWithValue("@ct", (e.IdCentroTrabajo.HasValue && e.IdCentroTrabajo.Value > 0)
                ? (object)e.IdCentroTrabajo.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@act", e.Activo);
        }
    }
}
