using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.Compras
{
    public sealed class ProveedorConCalendario
    {
        public int IdProveedor { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public List<DiaProveedor> Dias { get; } = new List<DiaProveedor>();
    }

    /// <summary>
    /// Calendario de visita/entrega por proveedor (dbo.ProveedorCalendario, un renglón
    /// por día de la semana).
    ///
    /// Si la tabla no existe, las consultas regresan el calendario vacío en vez de
    /// reventar.
    /// </summary>
    public static class CalendarioProveedorRepo
    {
        /// <summary>Todos los proveedores, con sus días ya cargados.</summary>
        public static List<ProveedorConCalendario> Todos(out bool fallo)
        {
            fallo = false;
            var lista = new List<ProveedorConCalendario>();
            // Id-to-supplier lookup so each calendar row can be attached in one step instead of
            // searching the list.
            var porId = new Dictionary<int, ProveedorConCalendario>();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Todos", @"C:\ixrizo-inst\IxriZo\Compras\CalendarioProveedorRepo.cs"))
                {
                    // Picks the name expression from whichever column exists: Nombre first, then
                    // RazonSocial, else an empty literal, so the SELECT never names a missing
                    // column; a table with only RazonSocial yields ISNULL(p.RazonSocial,'').
                    string colNom = Columna(cnn, "dbo.Proveedores", "Nombre") ? "ISNULL(p.Nombre,'')"
                                   : Columna(cnn, "dbo.Proveedores", "RazonSocial") ? "ISNULL(p.RazonSocial,'')"
                                   : "''";
                    // The Activo filter is added only when the column exists, and a NULL Activo
                    // counts as active.
                    string filtro = Columna(cnn, "dbo.Proveedores", "Activo") ? " WHERE ISNULL(p.Activo,1) = 1" : string.Empty;
                    using (var cmd = new SqlCommand(
                        $"SELECT p.IdProveedor, {colNom} AS Nombre FROM dbo.Proveedores p{filtro} " +
                        "ORDER BY 2", cnn))
                    {
                        cmd.CommandTimeout = 60;
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                var p = new ProveedorConCalendario
                                {
                                    IdProveedor = Convert.ToInt32(rd["IdProveedor"]),
                                    Nombre = rd["Nombre"]?.ToString() ?? string.Empty
                                };
                                lista.Add(p);
                                porId[p.IdProveedor] = p;
                            }
                        }
                    }

                    // Without the calendar table the suppliers come back with empty Dias and fallo
                    // stays false.
                    if (!Existe(cnn, "dbo.ProveedorCalendario"))
                    {
                        return lista; // sin calendario: solo nombres, días vacíos
                    }
                    using (var cmd = new SqlCommand(
                        "SELECT IdProveedor, Dia, Visita, Entrega FROM dbo.ProveedorCalendario", cnn))
                    {
                        cmd.CommandTimeout = 60;
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                int id = Convert.ToInt32(rd["IdProveedor"]);
                                // Calendar rows whose supplier is not in the list, such as
                                // suppliers excluded by the Activo filter, are dropped.
                                if (porId.TryGetValue(id, out var p))
                                {
                                    p.Dias.Add(new DiaProveedor
                                    {
                                        Dia = Convert.ToInt32(rd["Dia"]),
                                        Visita = rd["Visita"] != DBNull.Value && Convert.ToBoolean(rd["Visita"]),
                                        Entrega = rd["Entrega"] != DBNull.Value && Convert.ToBoolean(rd["Entrega"])
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The list is still returned and may hold suppliers, or days, read before the
                // failure.
                fallo = true;
                AppLogger.Debug("[CalendarioProveedorRepo] " + ex.Message);
            }
            return lista;
        }

        /// <summary>Solo los días de UN proveedor.</summary>
        public static List<DiaProveedor> Dias(int idProveedor, out bool fallo)
        {
            fallo = false;
            var dias = new List<DiaProveedor>();
            // A non-positive id returns an empty list without opening a connection, and fallo
            // stays false.
            if (idProveedor <= 0)
            {
                return dias;
            }
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Dias", @"C:\ixrizo-inst\IxriZo\Compras\CalendarioProveedorRepo.cs"))
                {
                    // A missing table yields an empty list with fallo false, the same result as a
                    // supplier with no marked days.
                    if (!Existe(cnn, "dbo.ProveedorCalendario"))
                    {
                        return dias;
                    }
                    using (var cmd = new SqlCommand(
                        "SELECT Dia, Visita, Entrega FROM dbo.ProveedorCalendario WHERE IdProveedor = @id", cnn)
                    { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@id", idProveedor);
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                dias.Add(new DiaProveedor
                                {
                                    Dia = Convert.ToInt32(rd["Dia"]),
                                    Visita = rd["Visita"] != DBNull.Value && Convert.ToBoolean(rd["Visita"]),
                                    Entrega = rd["Entrega"] != DBNull.Value && Convert.ToBoolean(rd["Entrega"])
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                fallo = true;
                AppLogger.Debug("[CalendarioProveedorRepo] días: " + ex.Message);
            }
            return dias;
        }

        /// <summary>
        /// Reemplaza el calendario completo de un proveedor: borrar e insertar en UNA
        /// transacción.
        /// </summary>
        public static bool Guardar(int idProveedor, IEnumerable<DiaProveedor> dias, out string error)
        {
            error = string.Empty;
            // Checked before any connection is opened, so an invalid id never deletes anything.
            if (idProveedor <= 0)
            {
                error = "Seleccione un proveedor.";
                return false;
            }
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("Guardar", @"C:\ixrizo-inst\IxriZo\Compras\CalendarioProveedorRepo.cs"))
                {
                    // Unlike the read methods, saving into a database without the table is
                    // reported as an error.
                    if (!Existe(cnn, "dbo.ProveedorCalendario"))
                    {
                        error = "Esta base todavía no tiene el calendario de proveedores.";
                        return false;
                    }
                    // Delete and inserts share one transaction so a failed insert leaves the
                    // previous calendar intact.
                    using (var trx = cnn.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = new SqlCommand(
                                "DELETE FROM dbo.ProveedorCalendario WHERE IdProveedor = @id", cnn, trx))
                            {
                                cmd.Parameters.AddWithValue("@id", idProveedor);
                                cmd.ExecuteNonQuery();
                            }
                            // A null dias only runs the delete, which clears the supplier's
                            // calendar.
                            foreach (var d in dias ?? new List<DiaProveedor>())
                            {
                                // Invalid day numbers are skipped silently too, so a day saved
                                // with neither flag set is absent when read back through Dias.
                                if (!CalendarioProveedor.DiaValido(d.Dia) || (!d.Visita && !d.Entrega))
                                {
                                    continue; // no se guardan días sin marca — la tabla es dispersa
                                }
                                using (var cmd = new SqlCommand(
                                    "INSERT INTO dbo.ProveedorCalendario (IdProveedor, Dia, Visita, Entrega) " +
                                    "VALUES (@id, @d, @v, @e)", cnn, trx))
                                {
                                    cmd.Parameters.AddWithValue("@id", idProveedor);
                                    cmd.Parameters.AddWithValue("@d", d.Dia);
                                    cmd.Parameters.AddWithValue("@v", d.Visita);
                                    cmd.Parameters.AddWithValue("@e", d.Entrega);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            trx.Commit();
                            return true;
                        }
                        catch
                        {
                            // Rolls back and rethrows so the outer catch turns the exception into
                            // the error text and a false result.
                            trx.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                AppLogger.Debug("[CalendarioProveedorRepo] guardar: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports whether the name resolves to a user table (object type 'U'); any failure of the
        /// probe itself is treated as the table not existing.
        /// </summary>
        private static bool Existe(SqlConnection cnn, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", tabla);
                    // A null scalar is treated as 0, which counts as the table not existing.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, so both cases
        /// give false, as does any exception.
        /// </summary>
        private static bool Columna(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn))
                {
                    cmd.Parameters.AddWithValue("@t", tabla);
                    cmd.Parameters.AddWithValue("@c", columna);
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch { return false; }
        }
    }
}
