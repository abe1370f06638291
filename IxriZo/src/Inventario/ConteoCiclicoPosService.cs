/*
 * Finds or creates today's open cyclic count for a warehouse and loads its rows for quick entry at
 * the point of sale. Counts are stored in ConteosInventario and recognised only by the Marca text
 * in Observaciones. AbrirOCrear first reuses the newest count of that warehouse that is still open
 * and was started today. Otherwise it asks ConteoCiclicoService.Proponer which articles to count,
 * generates a folio, inserts the header and one detail row per article, and then rereads the rows.
 * Errors there come back as an Apertura with Fallo set and are not thrown, while GuardarCantidades
 * writes the entered quantities in one transaction and rethrows on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Acceso de datos del conteo cíclico rápido del POS. Encapsula el SQL de
    /// abrir/crear el conteo del día y de guardar cantidades. Reutiliza la tabla
    /// ConteosInventario con el marcador en Observaciones.
    /// </summary>
    internal static class ConteoCiclicoPosService
    {
        /// <summary>
        /// Written into Observaciones when a count is created and matched exactly when searching,
        /// so changing it stops earlier counts of the day from being found and a new one gets
        /// created.
        /// </summary>
        internal const string Marca = "CONTEO CICLICO POS";
        /// <summary>
        /// Series passed to FolioService; the fallback folio in GenerarFolio writes the same "CF"
        /// prefix as literal text.
        /// </summary>
        private const string SerieFolio = "CF";

        /// <summary>
        /// One detail row as shown for quick capture; a null CantidadContada means the article has
        /// not been counted yet.
        /// </summary>
        internal sealed class RenglonRapido
        {
            public int IdDetalle;
            public int IdArticulo;
            public string Clave = "";
            public string Nombre = "";
            public decimal ExistenciaSistema;
            public decimal? CostoPromedio;
            public decimal? CantidadContada;
        }

        /// <summary>
        /// Result of AbrirOCrear. IdConteo stays 0 and Renglones stays empty both when nothing is
        /// proposed and when Fallo is true, so only Fallo tells the two cases apart.
        /// </summary>
        internal sealed class Apertura
        {
            public int IdConteo;
            public string Folio = "";
            public List<RenglonRapido> Renglones = new List<RenglonRapido>();
            public bool Fallo;
            public string MensajeFallo;
        }

        internal static Apertura AbrirOCrear(int idAlmacen)
        {
            var res = new Apertura();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew())
                {
                    var existente = BuscarAbiertoDeHoy(cnn, idAlmacen);
                    if (existente != null)
                    {
                        res.IdConteo = existente.Value;
                        res.Folio = LeerFolio(cnn, existente.Value);
                        res.Renglones = LeerRenglones(cnn, existente.Value);
                        return res;
                    }

                    // Proponer does not receive this connection. With an empty proposal the method
                    // returns an Apertura with IdConteo 0 and Fallo false, and no header is
                    // written on that day.
                    var propuestos = ConteoCiclicoService.Proponer(idAlmacen, out bool fallo);
                    if (fallo)
                    {
                        res.Fallo = true;
                        res.MensajeFallo = "No se pudo calcular qué toca contar hoy.";
                        return res;
                    }
                    if (propuestos.Count == 0)
                    {
                        return res;
                    }

                    var folio = GenerarFolio();
                    // The header goes in first because the detail rows need its generated
                    // IdConteo.
                    var idConteo = CrearEncabezado(cnn, idAlmacen, folio);
                    InsertarRenglones(cnn, idConteo, idAlmacen, propuestos);
                    res.IdConteo = idConteo;
                    res.Folio = folio;
                    // The rows are reread rather than built from propuestos so they carry the
                    // IdDetalle keys that GuardarCantidades needs, and they leave out articles
                    // that are not in Articulos.
                    res.Renglones = LeerRenglones(cnn, idConteo);
                    return res;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoCiclicoPosService.AbrirOCrear] {ex.Message}");
                res.Fallo = true;
                // Only a CajaNoUsableException shows its own text to the user; the text of any
                // other exception goes only to the debug log.
                res.MensajeFallo = ex is CajaNoUsableException
                    ? $"No se pudo abrir el conteo cíclico. {ex.Message}"
                    : "No se pudo abrir el conteo cíclico.";
                return res;
            }
        }

        /// <summary>
        /// Keys are IdDetalle values, and a null value resets CantidadContada to NULL. An empty
        /// dictionary returns without opening a connection. The IdConteo condition limits each
        /// update to rows of this count, so a key from another count changes nothing.
        /// </summary>
        internal static void GuardarCantidades(
            int idConteo, IReadOnlyDictionary<int, decimal?> cantidadesPorDetalle)
        {
            if (cantidadesPorDetalle.Count == 0) return;
            using (var cnn = SqlConnectionFactory.OpenNew())
            using (var tx = cnn.BeginTransaction())
            {
                try
                {
                    foreach (var kv in cantidadesPorDetalle)
                    {
                        using (var cmd = new SqlCommand(
                            "UPDATE ConteoInventarioDetalle SET CantidadContada = @q " +
                            "WHERE IdDetalle = @d AND IdConteo = @c", cnn, tx))
                        {
                            // The parameter type is set explicitly so that a null quantity can
                            // still be sent as DBNull.
                            cmd.Parameters.Add("@q", SqlDbType.Decimal).Value
                                = (object)kv.Value ?? DBNull.Value;
                            cmd.Parameters.AddWithValue("@d", kv.Key);
                            cmd.Parameters.AddWithValue("@c", idConteo);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                catch
                {
                    // A failure in Rollback is ignored so that the original exception is the one
                    // rethrown.
                    try { tx.Rollback(); } catch { /* se propaga la falla original */ }
                    throw;
                }
            }
        }

        /// <summary>
        /// Both sides are cast to DATE, so a count started earlier the same day matches until
        /// midnight by the SqlAhora clock. If several match, TOP 1 with the DESC order picks the
        /// highest IdConteo.
        /// </summary>
        private static int? BuscarAbiertoDeHoy(SqlConnection cnn, int idAlmacen)
        {
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 IdConteo FROM ConteosInventario " +
                "WHERE IdAlmacen = @a AND Estado = 'Abierto' " +
                "  AND CAST(FechaInicio AS DATE) = CAST(" + HorarioSistema.SqlAhora() + " AS DATE) " +
                "  AND Observaciones = @m ORDER BY IdConteo DESC", cnn))
            {
                cmd.Parameters.AddWithValue("@a", idAlmacen);
                cmd.Parameters.AddWithValue("@m", Marca);
                var val = cmd.ExecuteScalar();
                return val != null && val != DBNull.Value
                    ? (int?)Convert.ToInt32(val)
                    : null;
            }
        }

        private static string LeerFolio(SqlConnection cnn, int idConteo)
        {
            using (var cmd = new SqlCommand("SELECT Folio FROM ConteosInventario WHERE IdConteo = @c", cnn))
            {
                cmd.Parameters.AddWithValue("@c", idConteo);
                // Returns an empty string when the header row does not exist.
                return cmd.ExecuteScalar()?.ToString() ?? "";
            }
        }

        private static int CrearEncabezado(SqlConnection cnn, int idAlmacen, string folio)
        {
            using (var cmd = new SqlCommand(
                "INSERT INTO ConteosInventario (Folio, IdAlmacen, IdUsuario, Estado, Observaciones) " +
                "VALUES (@f, @a, @u, 'Abierto', @m); SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn))
            {
                cmd.Parameters.AddWithValue("@f", folio);
                cmd.Parameters.AddWithValue("@a", idAlmacen);
                // Without a current user, 0 is stored as IdUsuario.
                cmd.Parameters.AddWithValue("@u", Program.UsuarioActual?.IdUsuario ?? 0);
                cmd.Parameters.AddWithValue("@m", Marca);
                // SCOPE_IDENTITY in the same batch returns the identity of the header just
                // inserted.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        private static void InsertarRenglones(
            SqlConnection cnn, int idConteo, int idAlmacen, IReadOnlyList<SugerenciaCiclo> propuestos)
        {
            // Requires a non-empty propuestos; AbrirOCrear returns before this point when the list
            // is empty.
            var ids = propuestos.Select(p => p.IdArticulo).ToList();
            var inClause = string.Join(",", ids);   // ids enteros propios, sin entrada de texto

            // Datos por artículo + existencia del almacén.
            var datos = new Dictionary<int, (string Clave, string Nombre, decimal Existencia)>();
            // Stock is summed over every Existencias row of the article in this warehouse, and the
            // LEFT JOIN with ISNULL gives 0 to articles that have no row.
            using (var cmd = new SqlCommand(
                "SELECT a.IdArticulo, a.Clave, a.Nombre, ISNULL(e.Existencia, 0) AS Existencia " +
                "FROM Articulos a " +
                "LEFT JOIN (" +
                "    SELECT IdArticulo, SUM(Existencia) AS Existencia " +
                "    FROM Existencias WHERE IdAlmacen = @al" +
                "    GROUP BY IdArticulo" +
                ") e ON e.IdArticulo = a.IdArticulo " +
                "WHERE a.IdArticulo IN (" + inClause + ")", cnn))
            {
                cmd.Parameters.AddWithValue("@al", idAlmacen);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        datos[Convert.ToInt32(rd["IdArticulo"])] = (
                            rd["Clave"]?.ToString() ?? "",
                            rd["Nombre"]?.ToString() ?? "",
                            rd["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["Existencia"]));
            }

            foreach (var p in propuestos)
            {
                // Proposed articles that are not in Articulos are skipped, so the count can end up
                // with fewer rows than were proposed.
                if (!datos.TryGetValue(p.IdArticulo, out var d)) continue;
                using (var cmd = new SqlCommand(
                    "INSERT INTO ConteoInventarioDetalle (IdConteo, IdArticulo, Clave, Nombre, ExistenciaSistema) " +
                    "VALUES (@c, @a, @cl, @n, @e)", cnn))
                {
                    cmd.Parameters.AddWithValue("@c", idConteo);
                    cmd.Parameters.AddWithValue("@a", p.IdArticulo);
                    cmd.Parameters.AddWithValue("@cl", d.Clave);
                    cmd.Parameters.AddWithValue("@n", d.Nombre);
                    cmd.Parameters.AddWithValue("@e", d.Existencia);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Only rows with a NULL NumeroLote are returned, ordered by Nombre, each with a cost
        /// attached from a second query.
        /// </summary>
        private static List<RenglonRapido> LeerRenglones(SqlConnection cnn, int idConteo)
        {
            var res = new List<RenglonRapido>();
            var crudo = new List<(int IdDetalle, int IdArticulo, string Clave, string Nombre,
                decimal Exist, decimal? Cant)>();
            using (var cmd = new SqlCommand(
                "SELECT IdDetalle, IdArticulo, Clave, Nombre, ExistenciaSistema, CantidadContada " +
                "FROM ConteoInventarioDetalle WHERE IdConteo = @c AND NumeroLote IS NULL ORDER BY Nombre", cnn))
            {
                cmd.Parameters.AddWithValue("@c", idConteo);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        crudo.Add((
                            Convert.ToInt32(rd["IdDetalle"]),
                            Convert.ToInt32(rd["IdArticulo"]),
                            rd["Clave"]?.ToString() ?? "",
                            rd["Nombre"]?.ToString() ?? "",
                            rd["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ExistenciaSistema"]),
                            rd["CantidadContada"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(rd["CantidadContada"])));
                    }
            }

            // An empty count returns here, before the IN list would be built from no ids.
            if (crudo.Count == 0) return res;

            var inClause = string.Join(",", crudo.Select(r => r.IdArticulo).Distinct());
            var costos = new Dictionary<int, decimal?>();   // ponderado por existencia
            // The cost is weighted by stock across all warehouses. For example, 10 units at 5 and
            // 30 units at 7 give (50+210)/40 = 6.5. NULLIF turns a zero stock total into a NULL
            // cost, and a null CostoPromedio counts as 0 in the sum.
            using (var cmd = new SqlCommand(
                "SELECT IdArticulo, " +
                "  SUM(Existencia*ISNULL(CostoPromedio,0))/NULLIF(SUM(Existencia),0) AS Costo " +
                "FROM Existencias WHERE IdArticulo IN (" + inClause + ") GROUP BY IdArticulo", cnn))
            using (var rd = cmd.ExecuteReader())
                while (rd.Read())
                    costos[Convert.ToInt32(rd["IdArticulo"])] =
                        rd["Costo"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(rd["Costo"]);

            // An article with no Existencias row gets no entry in costos, so its CostoPromedio is
            // null.
            foreach (var r in crudo)
                res.Add(new RenglonRapido
                {
                    IdDetalle = r.IdDetalle,
                    IdArticulo = r.IdArticulo,
                    Clave = r.Clave,
                    Nombre = r.Nombre,
                    ExistenciaSistema = r.Exist,
                    CostoPromedio = costos.TryGetValue(r.IdArticulo, out var c) ? c : null,
                    CantidadContada = r.Cant
                });
            return res;
        }

        private static string GenerarFolio()
        {
            // This read is outside the try, so an exception from it reaches AbrirOCrear, while any
            // error from FolioService falls back to CF followed by yyyyMMddHHmmss of
            // HorarioSistema.Ahora().
            var idCaja = ContextoCaja.IdCajaRequerida;
            try
            {
                return new IxriZo.Servicios.FolioService().GenerarFolio(SerieFolio, idCaja, 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[ConteoCiclicoPosService] folio: {ex.Message}");
                return $"CF{HorarioSistema.Ahora():yyyyMMddHHmmss}";
            }
        }
    }
}
