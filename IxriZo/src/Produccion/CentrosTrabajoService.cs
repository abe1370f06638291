using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Produccion
{
    /// <summary>
    /// Catálogo de Centros de Trabajo (costo por hora de mano de obra).
    /// Lectura y alta/edición de dbo.CentrosTrabajo.
    /// </summary>
    public static class CentrosTrabajoService
    {
        /// <summary>
        /// Activo starts as true, so a center saved without setting it is active.
        /// </summary>
        public sealed class CentroTrabajo
        {
            public int IdCentroTrabajo { get; set; }
            public string Clave { get; set; } = "";
            public string Nombre { get; set; } = "";
            public decimal CostoHora { get; set; }
            public int? IdTienda { get; set; }
            public bool Activo { get; set; } = true;
        }

        /// <summary>Los centros por nombre; con <paramref name="soloActivos"/> solo los activos.</summary>
        public static List<CentroTrabajo> Listar(bool soloActivos = true)
        {
            var lista = new List<CentroTrabajo>();
            using var con = SqlConnectionFactory.OpenNew();
            // A NULL Clave is read as empty text, and Guardar writes empty or blank text back as
            // NULL.
            string sql = @"
                SELECT IdCentroTrabajo, ISNULL(Clave,'') AS Clave, Nombre, CostoHora, IdTienda, Activo
                FROM dbo.CentrosTrabajo"
                + (soloActivos ? " WHERE Activo = 1" : "") + " ORDER BY Nombre";
            using var cmd = new SqlCommand(sql, con);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                lista.Add(new CentroTrabajo
                {
                    IdCentroTrabajo = Convert.ToInt32(r["IdCentroTrabajo"]),
                    Clave = r["Clave"]?.ToString() ?? "",
                    Nombre = r["Nombre"]?.ToString() ?? "",
                    CostoHora = Convert.ToDecimal(r["CostoHora"]),
                    IdTienda = r["IdTienda"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdTienda"]),
                    Activo = Convert.ToBoolean(r["Activo"]),
                });
            }
            return lista;
        }

        /// <summary>Id cero o menor da de alta; positivo actualiza ese renglón. Devuelve el id.</summary>
        public static int Guardar(CentroTrabajo c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new InvalidOperationException("El nombre del centro de trabajo es obligatorio.");

            using var con = SqlConnectionFactory.OpenNew();
            // Both branches return the row id through OUTPUT INSERTED. If the UPDATE matches no
            // row, ExecuteScalar gives null and Convert.ToInt32 turns it into 0.
            using var cmd = new SqlCommand(c.IdCentroTrabajo <= 0
                ? @"INSERT INTO dbo.CentrosTrabajo (Clave, Nombre, CostoHora, IdTienda, Activo)
                    OUTPUT INSERTED.IdCentroTrabajo
                    VALUES (@cl, @nom, @costo, @tienda, @act)"
                : @"UPDATE dbo.CentrosTrabajo
                    SET Clave=@cl, Nombre=@nom, CostoHora=@costo, IdTienda=@tienda, Activo=@act
                    OUTPUT INSERTED.IdCentroTrabajo
                    WHERE IdCentroTrabajo=@id", con);
            cmd.Parameters.AddWithValue("@cl", string.IsNullOrWhiteSpace(c.Clave) ? DBNull.Value : c.Clave.Trim());
            cmd.Parameters.AddWithValue("@nom", c.Nombre.Trim());
            cmd.Parameters.AddWithValue("@costo", c.CostoHora);
            cmd.Parameters.AddWithValue("@tienda", (object?)c.IdTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@act", c.Activo);
            // @id is added for both branches. The INSERT text does not use it.
            cmd.Parameters.AddWithValue("@id", c.IdCentroTrabajo);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
