/*
 * Records and reads the cost lines charged to a production order in dbo.OrdenProduccionCostos.
 * Listar returns an order's lines with the work-center name joined in. AgregarManoObra looks up
 * the center's hourly rate and stores hours times rate as the amount, while AgregarIndirecto
 * stores an amount given by the caller and Eliminar removes one line by its id. Each method opens
 * its own connection through SqlConnectionFactory.OpenNew, and no state is shared between calls.
 * The labor amount is fixed at insert time, so a later change to the center's rate leaves saved
 * lines unchanged.
 */
using System;
using System.Collections.Generic;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Produccion
{
    // Costeo de la orden de producción: la orden absorbe y expone sus costos.
    // Admite mano de obra (Tipo 'MO', horas × tarifa del centro) e indirectos (monto manual).
    public static class ProduccionCostosService
    {
        /// <summary>
        /// One cost line as Listar returns it. IdCentroTrabajo and Horas stay null for lines
        /// written by AgregarIndirecto, which does not set those columns.
        /// </summary>
        public sealed class CostoOrden
        {
            public int IdCosto { get; set; }
            public string Tipo { get; set; } = "MO";
            public string Concepto { get; set; } = "";

            // Detalle del costo de MO (Llave 5)
            public int? IdCentroTrabajo { get; set; }
            /// <summary>
            /// Empty when the line has no center or the center row is gone, because of the LEFT
            /// JOIN plus ISNULL.
            /// </summary>
            public string CentroNombre { get; set; } = "";
            public decimal? Horas { get; set; }
            public decimal Monto { get; set; }
        }

        /// <summary>
        /// Returns the order's lines in IdCosto order, or an empty list when it has none. A NULL
        /// Tipo comes back as "MO" and a NULL Monto as 0.
        /// </summary>
        public static List<CostoOrden> Listar(int idOrden)
        {
            var l = new List<CostoOrden>();
            using (var c = SqlConnectionFactory.OpenNew(nameof(Listar)))
            using (var cmd = new SqlCommand(@"
                SELECT k.IdCosto, ISNULL(k.Tipo,N'MO') AS Tipo, ISNULL(k.Concepto,'') AS Concepto,
                       k.IdCentroTrabajo, ISNULL(ct.Nombre,'') AS CentroNombre,
                       k.Horas, ISNULL(k.Monto,0) AS Monto
                FROM dbo.OrdenProduccionCostos k
                LEFT JOIN dbo.CentrosTrabajo ct ON ct.IdCentroTrabajo = k.IdCentroTrabajo
                WHERE k.IdOrden = @id
                ORDER BY k.IdCosto", c))
            {
                cmd.Parameters.AddWithValue("@id", idOrden);
                // Nullable columns are compared with DBNull before conversion, so they map to null
                // instead of making Convert throw.
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        l.Add(new CostoOrden
                        {
                            IdCosto = Convert.ToInt32(dr["IdCosto"]),
                            Tipo = dr["Tipo"]?.ToString() ?? "MO",
                            Concepto = dr["Concepto"]?.ToString() ?? "",
                            IdCentroTrabajo = dr["IdCentroTrabajo"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdCentroTrabajo"]),
                            CentroNombre = dr["CentroNombre"]?.ToString() ?? "",
                            Horas = dr["Horas"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dr["Horas"]),
                            Monto = Convert.ToDecimal(dr["Monto"])
                        });
            }
            return l;
        }

        // Mano de obra (Llave 5): Monto = horas × la tarifa (CostoHora) del centro, calculado
        // y guardado al registrar el costo.
        public static int AgregarManoObra(int idOrden, string concepto, int idCentroTrabajo, decimal horas)
        {
            // Input is checked before any connection is opened, and each failure throws
            // InvalidOperationException with a message meant for the user.
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            if (idCentroTrabajo <= 0) throw new InvalidOperationException("Seleccione el centro de trabajo.");
            if (horas <= 0m) throw new InvalidOperationException("Las horas deben ser mayores que cero.");
            using (var c = SqlConnectionFactory.OpenNew(nameof(AgregarManoObra)))
            {
                decimal tarifa;
                using (var q = new SqlCommand("SELECT ISNULL(CostoHora,0) FROM dbo.CentrosTrabajo WHERE IdCentroTrabajo=@c", c))
                {
                    q.Parameters.AddWithValue("@c", idCentroTrabajo);
                    var v = q.ExecuteScalar();
                    // An unknown center gives a null scalar, and a NULL CostoHora gives 0 through
                    // ISNULL. Both cases store the line with Monto 0 instead of failing.
                    tarifa = v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
                }
                // Rounded to 4 decimals with midpoints away from zero: 0.5 hours at a rate of
                // 0.0001 gives 0.00005, which is stored as 0.0001 rather than 0.0000.
                var monto = Math.Round(horas * tarifa, 4, MidpointRounding.AwayFromZero);
                using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.OrdenProduccionCostos (IdOrden, Tipo, Concepto, IdCentroTrabajo, Horas, Monto)
                OUTPUT INSERTED.IdCosto
                VALUES (@ord, N'MO', @con, @cen, @hrs, @mon)", c))
                {
                    cmd.Parameters.AddWithValue("@ord", idOrden);
                    // A null concepto is stored as SQL NULL, and Listar reads it back as an empty
                    // string.
                    cmd.Parameters.AddWithValue("@con", (object?)concepto ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@cen", idCentroTrabajo);
                    cmd.Parameters.AddWithValue("@hrs", horas);
                    cmd.Parameters.AddWithValue("@mon", monto);
                    // OUTPUT INSERTED.IdCosto makes ExecuteScalar return the id of the new line.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Overhead line: it has no center or hours, and the amount is stored as given, without the
        /// rounding applied to labor.
        /// </summary>
        public static int AgregarIndirecto(int idOrden, string concepto, decimal monto)
        {
            if (idOrden <= 0) throw new InvalidOperationException("Orden inválida.");
            if (monto <= 0m) throw new InvalidOperationException("El monto debe ser mayor que cero.");
            using (var c = SqlConnectionFactory.OpenNew(nameof(AgregarIndirecto)))
            using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.OrdenProduccionCostos (IdOrden, Tipo, Concepto, Monto)
                OUTPUT INSERTED.IdCosto
                VALUES (@ord, N'Indirecto', @con, @mon)", c))
            {
                cmd.Parameters.AddWithValue("@ord", idOrden);
                cmd.Parameters.AddWithValue("@con", (object?)concepto ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mon", monto);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Deletes by IdCosto alone. An id that does not exist affects no rows and raises no error.
        /// </summary>
        public static void Eliminar(int idCosto)
        {
            using (var c = SqlConnectionFactory.OpenNew(nameof(Eliminar)))
            using (var cmd = new SqlCommand("DELETE FROM dbo.OrdenProduccionCostos WHERE IdCosto=@id", c))
            {
                cmd.Parameters.AddWithValue("@id", idCosto);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
