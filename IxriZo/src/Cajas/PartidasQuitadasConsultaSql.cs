/*
 * Builds the removed-sale-lines report from dbo.PartidasQuitadasVenta. Sondear probes once whether
 * that table and CorteCaja.Folio exist. Consulta uses that result to shape the SELECT around a
 * caller-supplied WHERE fragment. After the rows are loaded into a DataTable, Completar fills
 * document columns through ProduccionDocumentoConsultaSql. Armar then adds the QuePaso, Destino
 * and DestinoClave columns and returns a summary text with totals per destination. Columnas
 * supplies the p.* column names for filters, matching the p alias used in Consulta.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Ventas;
using IxriZo.Produccion;

namespace IxriZo.Cajas;

internal static class PartidasQuitadasConsultaSql
{
    /// <summary>Lo que realmente existe: la tabla y la columna del turno.</summary>
    internal readonly record struct Esquema(bool HayTabla, bool HayFolioCorte);

    /// <summary>
    /// Reads both flags from one 0/1 row with a 15-second timeout. A SELECT without FROM always
    /// yields exactly one row, so a single Read is enough.
    /// </summary>
    internal static Esquema Sondear(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(N'dbo.PartidasQuitadasVenta', N'U') IS NULL THEN 0 ELSE 1 END,
       CASE WHEN COL_LENGTH('dbo.CorteCaja', 'Folio') IS NULL THEN 0 ELSE 1 END;", cnn, trx);
        cmd.CommandTimeout = 15;
        using var rdr = cmd.ExecuteReader();
        rdr.Read();
        return new Esquema(rdr.GetInt32(0) == 1, rdr.GetInt32(1) == 1);
    }

    /// <summary>
    /// The where text is appended right after "WHERE 1 = 1", so it must be empty or begin with "
    /// AND". Corte uses the trimmed Folio when it is non-empty, otherwise "Turno N". For example,
    /// Folio "  " with IdCorteCaja 7 gives "Turno 7".
    /// </summary>
    internal static string Consulta(string where, Esquema e)
    {
        // El folio de turno vive en CorteCaja; si esta base no la tuviera, el LEFT JOIN
        // se omite y Corte queda con el "Turno N" de siempre.
        var corte = e.HayFolioCorte
            ? "COALESCE(NULLIF(LTRIM(RTRIM(cc.Folio)), N''), CASE WHEN p.IdCorteCaja IS NULL THEN NULL ELSE CONCAT(N'Turno ', p.IdCorteCaja) END)"
            : "CASE WHEN p.IdCorteCaja IS NULL THEN NULL ELSE CONCAT(N'Turno ', p.IdCorteCaja) END";
        var joinCorte = e.HayFolioCorte ? "\nLEFT JOIN dbo.CorteCaja cc ON cc.IdCorteCaja = p.IdCorteCaja" : "";
        // CantidadQuitada is CantidadAntes minus CantidadDespues. For example, 5 before and 2
        // after gives 3.
        return $@"
SELECT p.IdVenta,
       p.IdPartidaQuitada,
       p.Fecha,
       p.IdTienda,
       t.Nombre                                   AS Tienda,
       p.IdCaja,
       p.IdCorteCaja,
       {corte}                                    AS Corte,
       p.IdUsuario,
       u.Nombre                                   AS Cajero,
       p.IdUsuarioAutorizo,
       a.Nombre                                   AS Autorizo,
       p.Accion,
       p.IdArticulo,
       p.Clave,
       p.Descripcion,
       p.CantidadAntes,
       p.CantidadDespues,
       p.CantidadAntes - p.CantidadDespues        AS CantidadQuitada,
       p.PrecioUnitario,
       p.Importe,
       p.FolioDocumento,
       p.Captura
FROM dbo.PartidasQuitadasVenta p
LEFT JOIN dbo.Tiendas  t ON t.IdTienda  = p.IdTienda
LEFT JOIN dbo.Usuarios u ON u.IdUsuario = p.IdUsuario
LEFT JOIN dbo.Usuarios a ON a.IdUsuario = p.IdUsuarioAutorizo{joinCorte}
WHERE 1 = 1{where}
ORDER BY p.Fecha DESC, p.IdPartidaQuitada DESC;";
    }

    /// <summary>Completa Folio/Documento/FolioTicket y despeja el QuePaso.</summary>
    internal static string Completar(SqlConnection cnn, DataTable dt)
    {
        // Runs without a transaction, then derives the destination columns on the completed table.
        ProduccionDocumentoConsultaSql.CompletarCajas(cnn, null, dt);
        return Armar(dt);
    }

    /// <summary>Columnas de destino + resumen. Se prueba sin servidor.</summary>
    internal static string Armar(DataTable dt)
    {
        // Columns are added only when absent, so Armar can run again on the same table.
        if (!dt.Columns.Contains("QuePaso")) dt.Columns.Add("QuePaso", typeof(string));
        if (!dt.Columns.Contains("Destino")) dt.Columns.Add("Destino", typeof(string));
        if (!dt.Columns.Contains("DestinoClave")) dt.Columns.Add("DestinoClave", typeof(string));

        // In the first pass, every Captura that has a DESCARTADA row is collected. Any row sharing
        // that Captura is then treated as discarded when its destination is computed.
        var descartadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow fila in dt.Rows)
            if (string.Equals(Texto(fila, "Accion"), "DESCARTADA", StringComparison.OrdinalIgnoreCase))
                descartadas.Add(Texto(fila, "Captura"));

        // Counts distinct Captura values, case-insensitive. All rows without a Captura count
        // together as one.
        var capturas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        decimal importe = 0m, pendiente = 0m, cobrada = 0m, aliquidar = 0m, sinCierre = 0m;
        foreach (DataRow fila in dt.Rows)
        {
            var captura = Texto(fila, "Captura");
            capturas.Add(captura);

            // A missing IdVenta column or a NULL value gives a null id.
            int? idVenta = fila.Table.Columns.Contains("IdVenta") && fila["IdVenta"] != DBNull.Value
                ? Convert.ToInt32(fila["IdVenta"])
                : (int?)null;
            var folio = Texto(fila, "FolioDocumento");

            var destino = PartidaQuitada.Destino(idVenta, folio, descartadas.Contains(captura));
            fila["QuePaso"]      = PartidaQuitada.Texto(Texto(fila, "Accion"));
            fila["Destino"]      = PartidaQuitada.TextoDestino(destino, folio);
            fila["DestinoClave"] = destino.ToString();

            var imp = fila.Table.Columns.Contains("Importe") && fila["Importe"] != DBNull.Value
                ? Convert.ToDecimal(fila["Importe"])
                : 0m;
            importe += imp;
            // Each amount lands in exactly one bucket, so pendiente, cobrada, aliquidar and
            // sinCierre add up to importe. Any destination other than the three named ones goes to
            // sinCierre.
            switch (destino)
            {
                case DestinoTicketQuitado.Suspendida: pendiente += imp; break;
                case DestinoTicketQuitado.Cobrada:    cobrada += imp;   break;
                case DestinoTicketQuitado.Descartada: aliquidar += imp; break;
                default:                              sinCierre += imp; break;
            }
        }

        return PartidaQuitada.Resumen(
            dt.Rows.Count, importe, capturas.Count, cobrada, pendiente, aliquidar, sinCierre);
    }

    /// <summary>
    /// Returns an empty string for a missing column or a DBNull value, so callers never see null.
    /// </summary>
    private static string Texto(DataRow r, string columna) =>
        !r.Table.Columns.Contains(columna) || r[columna] == DBNull.Value
            ? ""
            : Convert.ToString(r[columna]) ?? "";

    /// <summary>
    /// These names carry the p alias, so WHERE fragments built from them fit the FROM clause in
    /// Consulta.
    /// </summary>
    internal static FiltroMovimientosColumnas Columnas { get; } = new()
    {
        ColFecha  = "p.Fecha",
        ColTienda = "p.IdTienda",
        ColCaja   = "p.IdCaja",
        ColCajero = "p.IdUsuario",
    };
}
