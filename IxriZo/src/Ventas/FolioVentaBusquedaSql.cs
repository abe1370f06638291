using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas
{
    /// <summary>
    /// Detecta si el esquema tiene el vínculo nuevo Ventas.DocumentoOrigenId y arma la búsqueda
    /// por folio de origen (pedido/lavandería) junto con el folio del ticket.
    /// Todo es defensivo: si el esquema no está migrado busca igual por v.Folio.
    /// </summary>
    internal static class FolioVentaBusquedaSql
    {
        internal readonly struct Origenes
        {
            internal Origenes(bool columnas, bool pedidos, bool lavanderia)
            { Columnas = columnas; Pedidos = pedidos; Lavanderia = lavanderia; }
            internal bool Columnas { get; }
            internal bool Pedidos { get; }
            internal bool Lavanderia { get; }
        }

        internal static Origenes Detectar(SqlConnection cnn, SqlTransaction? trx = null)
        {
            try
            {
                // Both columns must exist, since the origin id cannot be told apart without its
                // type.
                bool columnas = Col(cnn, trx, "Ventas", "DocumentoOrigenId")
                             && Col(cnn, trx, "Ventas", "TipoDocumentoOrigen");
                bool ped = Tabla(cnn, trx, "Pedidos");
                bool lav = Tabla(cnn, trx, "LavOrdenes");
                return new Origenes(columnas, ped, lav);
            }
            catch (Exception ex)
            {
                // Any failure during detection is logged only, and all flags come back false.
                IxriZo.Helpers.AppLogger.Debug("[FolioVentaBusquedaSql] Detectar: " + ex.Message);
                // With all flags false, Clausula searches by v.Folio alone.
                return new Origenes(false, false, false);
            }
        }

        /// <summary>
        /// Cláusula (sin el WHERE) que aplica un filtro por folio sobre:
        ///  · v.Folio (siempre)
        ///  · folio del pedido origen (Ventas.DocumentoOrigenId + TipoDocumentoOrigen PEDIDO)
        ///  · folio de la orden de lavandería origen (TipoDocumentoOrigen LAVANDERIA)
        ///  · fallback legacy: LavOrdenes.IdVenta (orden ligada a la venta) sin columnas nuevas
        /// </summary>
        internal static string Clausula(Origenes o, string aliasVenta = "v", string parametro = "@Folio")
        {
            var partes = new List<string>
            {
                $"{aliasVenta}.Folio LIKE {parametro}"
            };

            // Searching by order folio needs the new link columns and the Pedidos table. A null or
            // blank TipoDocumentoOrigen never equals 'PEDIDO', so such sales only match by their
            // own folio.
            if (o.Columnas && o.Pedidos)
            {
                partes.Add($@"EXISTS (SELECT 1 FROM dbo.Pedidos p
                                       WHERE p.IdPedido = {aliasVenta}.DocumentoOrigenId
                                         AND UPPER(LTRIM(RTRIM(ISNULL({aliasVenta}.TipoDocumentoOrigen,'')))) = 'PEDIDO'
                                         AND p.Folio LIKE {parametro})");
            }
            if (o.Columnas && o.Lavanderia)
            {
                partes.Add($@"EXISTS (SELECT 1 FROM dbo.LavOrdenes lo
                                       WHERE lo.IdOrden = {aliasVenta}.DocumentoOrigenId
                                         AND UPPER(LTRIM(RTRIM(ISNULL({aliasVenta}.TipoDocumentoOrigen,'')))) = 'LAVANDERIA'
                                         AND lo.Folio LIKE {parametro})");
            }
            // The legacy link through LavOrdenes.IdVenta is used only when the new columns are
            // absent. Once they exist, a laundry order is found only through DocumentoOrigenId.
            if (!o.Columnas && o.Lavanderia)
            {
                partes.Add($@"EXISTS (SELECT 1 FROM dbo.LavOrdenes lo
                                       WHERE lo.IdVenta = {aliasVenta}.IdVenta
                                         AND lo.Folio LIKE {parametro})");
            }

            // The parentheses keep the ORs together when the caller joins this with other AND
            // conditions. Every branch reuses the same parameter, so any LIKE wildcards come from
            // the caller's value.
            return "(" + string.Join(" OR ", partes) + ")";
        }

        private static bool Tabla(SqlConnection cnn, SqlTransaction? trx, string tabla)
        {
            // Type 'U' matches user tables only, so a view with the same name counts as missing.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@o, 'U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool Col(SqlConnection cnn, SqlTransaction? trx, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column does not exist.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cnn, trx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
    }
}
