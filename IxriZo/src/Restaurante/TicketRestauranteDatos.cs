/*
 * Adds restaurant details to the observations text of a sale before its ticket is printed.
 * Completar reads four option checkboxes and returns the text unchanged if none is on. Otherwise
 * it finds the order linked to the sale, reads its place, party size and observations, and,
 * depending on the options, the per-line notes and each line's kit components. It then builds the
 * result through TicketRestaurante. Every query runs on the caller's connection, which must
 * already be open. Existe is the schema probe that keeps all this working on databases that lack
 * the columns or tables.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Datos adicionales de una venta de mostrador que viene de una comanda de
/// restaurante, para completar el ticket impreso: mesa, personas,
/// observaciones operativas y el kit elegido de cada componente.
/// </summary>
internal static class TicketRestauranteDatos
{
    /// <summary>
    /// Devuelve el texto de observaciones enriquecido. Un fallo de lectura
    /// nunca debe impedir el cobro: cualquier error degrada al texto de origen.
    /// </summary>
    public static string? Completar(SqlConnection cnn, int idVenta, DataTable detalle,
        string? observaciones, bool soloSiEsDeComanda = false)
    {
        bool mesa = OpcionesRestauranteConfig.Casilla("REST_TICKET_MESA");
        bool comensales = OpcionesRestauranteConfig.Casilla("REST_TICKET_COMENSALES");
        bool obs = OpcionesRestauranteConfig.Casilla("REST_TICKET_OBSERVACIONES");
        bool kit = OpcionesRestauranteConfig.Casilla("REST_TICKET_KIT_DETALLE");
        if (!(mesa || comensales || obs || kit)) return observaciones; // sin casillas activas: sin consultas

        try
        {
            int idComanda = 0;
            string? lugar = null;
            int? personas = null;
            string? obsComanda = null;

            // COL_LENGTH yields NULL when the column does not exist, so on such schemas the query
            // is skipped and idComanda stays 0.
            if (Existe(cnn, "SELECT COL_LENGTH('dbo.MaestroComandas','IdVenta')"))
            {
                // If several orders point to the same sale, ORDER BY with TOP 1 takes the lowest
                // IdComanda. An order without a table is labelled by TipoServicio: 3 and 4 have
                // their own labels, and any other value, including NULL (defaulted to 2), becomes
                // PARA LLEVAR.
                using var cm = new SqlCommand(@"
                        SELECT TOP 1 mc.IdComanda,
                               CASE WHEN mc.IdMesa IS NULL THEN
                                         CASE ISNULL(mc.TipoServicio, 2) WHEN 3 THEN N'DOMICILIO' WHEN 4 THEN N'PLATAFORMA' ELSE N'PARA LLEVAR' END
                                    ELSE N'Mesa ' + ISNULL(CAST(m.Numero AS NVARCHAR(20)), N'?') END AS Lugar,
                               mc.NumPersonas, mc.Observaciones
                        FROM dbo.MaestroComandas mc
                        LEFT JOIN dbo.Mesas m ON m.IdMesa = mc.IdMesa
                        WHERE mc.IdVenta = @v
                        ORDER BY mc.IdComanda", cnn);
                cm.Parameters.Add("@v", SqlDbType.Int).Value = idVenta;
                using var r = cm.ExecuteReader();
                if (r.Read())
                {
                    idComanda = Convert.ToInt32(r["IdComanda"]);
                    lugar = r["Lugar"]?.ToString();
                    personas = r["NumPersonas"] == DBNull.Value
                        ? (int?)null : Convert.ToInt32(r["NumPersonas"]);
                    obsComanda = r["Observaciones"] == DBNull.Value
                        ? null : r["Observaciones"]?.ToString();
                }
            }

            // idComanda stays 0 when no linked order was found or the column is missing; in that
            // case this flag returns the original text untouched.
            if (soloSiEsDeComanda && idComanda == 0) return observaciones;

            var notas = new List<(string Nombre, string Notas)>();
            if (obs && idComanda > 0)
            {
                // Lines with Status 5 are excluded, and so are notes that are empty after
                // trimming. Notes come in line order.
                using var cm = new SqlCommand(@"
                        SELECT ISNULL(a.Nombre,'') AS Nombre, ISNULL(dc.Notas,'') AS Notas
                        FROM dbo.DetalleComandas dc LEFT JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                        WHERE dc.IdComanda = @c AND ISNULL(dc.Status,1) <> 5 AND LTRIM(RTRIM(ISNULL(dc.Notas,''))) <> ''
                        ORDER BY dc.Linea", cnn);
                cm.Parameters.Add("@c", SqlDbType.Int).Value = idComanda;
                using var r = cm.ExecuteReader();
                while (r.Read())
                    notas.Add((r["Nombre"]?.ToString() ?? "", r["Notas"]?.ToString() ?? ""));
            }

            // LlenarKits changes the caller's detalle table in place rather than a copy.
            if (kit && idComanda > 0) LlenarKits(cnn, idComanda, detalle);

            // notas stays empty when observations are off or there is no order, so only the
            // enabled headers are produced.
            var datos = new DatosTicketRestaurante(lugar, personas, obsComanda, notas);
            return TicketRestaurante.Unir(observaciones,
                TicketRestaurante.Renglones(datos, mesa, comensales, obs));
        }
        catch (Exception ex)
        {
            // Any kit text already written into detalle before the failure stays there.
            AppLogger.Debug($"[TicketRestaurante] venta {idVenta}: {ex.Message}");
            return observaciones;
        }
    }

    /// <summary>
    /// Agrega la columna KitComponentesTexto al detalle cuando la comanda tiene
    /// componentes guardados.
    /// </summary>
    private static void LlenarKits(SqlConnection cnn, int idComanda, DataTable detalle)
    {
        // Without a Linea column the components cannot be matched to rows.
        if (!detalle.Columns.Contains("Linea")) return;
        // OBJECT_ID with type 'U' yields NULL when the table is absent.
        if (!Existe(cnn, "SELECT OBJECT_ID('dbo.DetalleComandaKitItems','U')")) return;

        // El plan se toma de la propia comanda (DetalleComandaKitItems).
        var porLinea = new Dictionary<int, List<ComponenteKit>>();
        using (var cm = new SqlCommand(@"
                SELECT dc.Linea, k.IdArticulo, k.Cantidad, k.EtiquetaSlot, k.NombreSnapshot, ISNULL(k.IdKitSlot,0) AS IdKitSlot
                FROM dbo.DetalleComandaKitItems k
                INNER JOIN dbo.DetalleComandas dc ON dc.IdDetalleComanda = k.IdDetalleComanda
                WHERE dc.IdComanda = @c AND ISNULL(dc.Status,1) <> 5
                ORDER BY dc.Linea, k.IdDetalleComandaKitItem", cnn))
        {
            cm.Parameters.Add("@c", SqlDbType.Int).Value = idComanda;
            using var r = cm.ExecuteReader();
            while (r.Read())
            {
                int linea = Convert.ToInt32(r["Linea"]);
                // The query's ORDER BY keeps each line's components in insertion order.
                if (!porLinea.TryGetValue(linea, out var lista)) porLinea[linea] = lista = new List<ComponenteKit>();
                lista.Add(new ComponenteKit(
                    Convert.ToInt32(r["IdKitSlot"]),
                    Convert.ToInt32(r["IdArticulo"]),
                    r["NombreSnapshot"]?.ToString() ?? "",
                    Convert.ToDecimal(r["Cantidad"]),
                    r["EtiquetaSlot"]?.ToString() ?? "",
                    0m));
            }
        }
        // The column is added only when at least one component exists, so otherwise detalle keeps
        // its shape.
        if (porLinea.Count == 0) return;
        if (!detalle.Columns.Contains("KitComponentesTexto"))
            detalle.Columns.Add("KitComponentesTexto", typeof(string));
        foreach (DataRow dr in detalle.Rows)
        {
            // Rows with a null Linea, or with no components, keep DBNull or their existing value
            // in the column.
            if (dr["Linea"] != DBNull.Value && porLinea.TryGetValue(Convert.ToInt32(dr["Linea"]), out var comps))
                dr["KitComponentesTexto"] = KitVenta.TextoTicket(comps);
        }
    }

    /// <summary>
    /// True only when the probe's first value is neither null (no rows) nor DBNull.
    /// </summary>
    private static bool Existe(SqlConnection cnn, string sonda)
    {
        using var cm = new SqlCommand(sonda, cnn);
        var v = cm.ExecuteScalar();
        return v != null && v != DBNull.Value;
    }
}
