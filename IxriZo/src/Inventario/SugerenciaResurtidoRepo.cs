/*
 * Reads, for one article, the stock figures a restock suggestion needs: Leer collects the
 * requesting warehouse's stock, minimum, maximum, quantity in transit towards it and quantity
 * still owed on its open restock orders. LeerOrigen collects the supplying warehouse's stock and
 * what its open orders already commit. Each call opens its own connection and runs parameterized
 * queries on it one after another. Optional tables and columns are checked first with Tabla and
 * Columna, so a schema lacking them gives zero for that figure instead of an error. Failures are
 * written to the debug log and reported through falloConsulta or Sabido rather than thrown.
 */
using IxriZo.Helpers;

namespace IxriZo.Inventario;

/// <summary>Tahmin kutusu için stok/transfer/sipariş verisi; bilinmiyorsa sıfır.</summary>
public readonly record struct DatosResurtido(
    decimal Existencia,
    decimal Minimo,
    decimal Maximo,
    decimal EnCamino,
    decimal YaPedido);

/// <summary>Önerilen tedarik deposu verisi: Existencia, Comprometido (Pendiente/Parcial
/// siparişler); Sabido = stok okunabildi.</summary>
public readonly record struct DatosOrigen(
    decimal Existencia,
    decimal Comprometido,
    bool Sabido);

public static class SugerenciaResurtidoRepo
{
    /// <summary>
    /// When either id is not positive, this returns default (all zeros) and leaves falloConsulta
    /// false, so bad ids are not reported as a failed query.
    /// </summary>
    public static DatosResurtido Leer(int idArticulo, int idAlmacenPide, out bool falloConsulta)
    {
        falloConsulta = false;
        if (idArticulo <= 0 || idAlmacenPide <= 0)
            return default;

        // Figures start at zero, so any figure whose query is skipped, finds no row or is never
        // reached stays zero. After an exception, the figures read before it are still returned,
        // together with falloConsulta = true.
        decimal existencia = 0m, minimo = 0m, maximo = 0m, encamino = 0m, yapedido = 0m;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(Leer));

            // Minimum and maximum columns are optional. When one is absent, the SELECT uses the
            // literal 0 in its place, so the query still runs against a schema without it.
            bool hMin = Columna(cn, "Existencias", "ExistenciaMinima");
            bool hMax = Columna(cn, "Existencias", "ExistenciaMaxima");
            string sMin = hMin ? "ISNULL(ExistenciaMinima,0)" : "0";
            string sMax = hMax ? "ISNULL(ExistenciaMaxima,0)" : "0";

            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                $"SELECT TOP 1 ISNULL(Existencia,0), {sMin}, {sMax} FROM dbo.Existencias " +
                "WHERE IdArticulo = @a AND IdAlmacen = @al", cn))
            {
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacenPide);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    // Every selected column is wrapped in ISNULL or is the literal 0; GetDecimal
                    // relies on the stock column having a decimal SQL type, while minimum and
                    // maximum are converted because they may be the integer literal 0.
                    existencia = r.GetDecimal(0);
                    minimo = Convert.ToDecimal(r.GetValue(1));
                    maximo = Convert.ToDecimal(r.GetValue(2));
                }
            }

            // Transferencias: SQL lane'i (tek kaynak = TransitoTraspaso.EnTransitoSqlPositivo).
            if (Tabla(cn, "dbo.Transferencias") && Tabla(cn, "dbo.DetalleTransferencias")
                && Columna(cn, "DetalleTransferencias", "CantidadRecibida")
                && Columna(cn, "DetalleTransferencias", "CantidadMerma"))
            {
                // This runs only when both quantity columns exist. Whether CantidadDevuelta exists
                // is passed along, so the summed per-line expression for alias d is built to match
                // the schema.
                string devueltaExpresion =
                    IxriZo.Core.Inventario.TransitoTraspaso.EnTransitoSqlPositivo(
                        "d", Columna(cn, "DetalleTransferencias", "CantidadDevuelta"));
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "\r\nSELECT ISNULL(SUM(" + devueltaExpresion + "), 0)\r\n" +
                    "FROM dbo.DetalleTransferencias d\r\n" +
                    "INNER JOIN dbo.Transferencias t ON t.IdTransferencia = d.IdTransferencia\r\n" +
                    "WHERE d.IdArticulo = @a AND t.IdAlmacenDestino = @al AND t.Estatus = @env",
                    cn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacenPide);
                // Only transfers with status Enviada whose destination (IdAlmacenDestino) is the
                // requesting warehouse count as on the way.
                cmd.Parameters.AddWithValue("@env", "Enviada");
                encamino = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }

            // Ara sipariş: Pedida − Surtida (pozitif), Pendiente ve Parcial siparişler.
            if (Tabla(cn, "dbo.OrdenesResurtido") && Tabla(cn, "dbo.DetalleOrdenResurtido"))
            {
                // Each line adds only its positive outstanding quantity: Pedida 10 with Surtida 4
                // adds 6, while Surtida 12 against Pedida 10 adds 0 rather than −2, so overfilled
                // lines cannot cancel others. Orders are matched on IdAlmacenSolicita, where this
                // warehouse is the requester.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "\r\nSELECT ISNULL(SUM(CASE WHEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0) > 0\r\n" +
                    "                       THEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0)\r\n" +
                    "                       ELSE 0 END), 0)\r\n" +
                    "FROM dbo.DetalleOrdenResurtido d\r\nINNER JOIN dbo.OrdenesResurtido o ON o.IdOrdenResurtido = d.IdOrdenResurtido\r\n" +
                    "WHERE d.IdArticulo = @a AND o.IdAlmacenSolicita = @al AND o.Estatus IN (@p, @pa)", cn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacenPide);
                cmd.Parameters.AddWithValue("@p", "Pendiente");
                cmd.Parameters.AddWithValue("@pa", "Parcial");
                yapedido = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
        }
        catch (System.Exception ex)
        {
            // Any exception, including a failed connection, skips the remaining queries, and the
            // message goes only to the debug log.
            falloConsulta = true;
            IxriZo.Helpers.AppLogger.Debug("[SugerenciaResurtidoRepo] " + ex.Message);
        }

        return new DatosResurtido(existencia, minimo, maximo, encamino, yapedido);
    }

    /// <summary>Seçilen kaynak deposunun stoku ve Pendiente/Parcial siparişlerde
    /// taahhüt edilen miktarı; hatada Sabido = false.</summary>
    public static DatosOrigen LeerOrigen(int idArticulo, int idAlmacenSurte)
    {
        // Unlike Leer, invalid ids here give Sabido = false, marking the stock as unknown.
        if (idArticulo <= 0 || idAlmacenSurte <= 0)
            return new DatosOrigen(0m, 0m, false);

        decimal existencia, comprometido;
        bool sabido;
        try
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew(nameof(LeerOrigen));

            sabido = false;
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT TOP 1 ISNULL(Existencia,0) FROM dbo.Existencias " +
                "WHERE IdArticulo = @a AND IdAlmacen = @al", cn))
            {
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacenSurte);
                var o = cmd.ExecuteScalar();
                existencia = (o == null || o is System.DBNull) ? 0m : System.Convert.ToDecimal(o);
                // Sabido becomes true once the stock query completes, even when no row exists and
                // existencia falls back to 0. This separates "read as zero" from "could not read".
                sabido = true;
            }

            if (Tabla(cn, "dbo.OrdenesResurtido") && Tabla(cn, "dbo.DetalleOrdenResurtido"))
            {
                // This is the same positive-remainder sum as in Leer, but matched on
                // IdAlmacenSurte, so it totals what this warehouse still has to supply on
                // Pendiente or Parcial orders.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "\r\nSELECT ISNULL(SUM(CASE WHEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0) > 0\r\n" +
                    "                       THEN ISNULL(d.CantidadPedida,0) - ISNULL(d.CantidadSurtida,0)\r\n" +
                    "                       ELSE 0 END), 0)\r\nFROM dbo.DetalleOrdenResurtido d\r\n" +
                    "INNER JOIN dbo.OrdenesResurtido o ON o.IdOrdenResurtido = d.IdOrdenResurtido\r\n" +
                    "WHERE d.IdArticulo = @a AND o.IdAlmacenSurte = @al AND o.Estatus IN (@p, @pa)", cn);
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@a", idArticulo);
                cmd.Parameters.AddWithValue("@al", idAlmacenSurte);
                cmd.Parameters.AddWithValue("@p", "Pendiente");
                cmd.Parameters.AddWithValue("@pa", "Parcial");
                comprometido = System.Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            }
            else comprometido = 0m;
        }
        catch (System.Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug("[SugerenciaResurtidoRepo.LeerOrigen] " + ex.Message);
            // Any exception discards everything read so far, including a stock value already
            // obtained, and reports Sabido = false.
            return new DatosOrigen(0m, 0m, false);
        }
        return new DatosOrigen(existencia, comprometido, sabido);
    }

    /// <summary>
    /// OBJECT_ID with type N'U' is non-null only for a user table, so a view or a missing name
    /// gives false. An error while probing also gives false, and the caller then skips the query
    /// that depends on the table.
    /// </summary>
    private static bool Tabla(Microsoft.Data.SqlClient.SqlConnection cn, string tabla)
    {
        try
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,N'U') IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@t", tabla);
            return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// COL_LENGTH is NULL when either the table or the column is missing, so both cases return
    /// false. The name is prefixed with dbo. here, so callers pass the bare table name, unlike
    /// Tabla, which takes it already qualified.
    /// </summary>
    private static bool Columna(Microsoft.Data.SqlClient.SqlConnection cn, string tabla, string col)
    {
        try
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", col);
            return System.Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }
}
