/*
 * Reads a single configuration flag once and caches it. When the flag is on, cash-movement reports
 * can use dbo.Pagos as their source alongside dbo.movimientos_caja. Activo fills the cache on
 * first read, and Invalidar clears it so the next read goes back to ConfigService. Disponible adds
 * a check that dbo.Pagos has the three linking columns. Subconsulta returns the SQL text of an
 * aliased derived table with a fixed column list, built either from movimientos_caja alone or from
 * the Pagos/movimientos_caja union.
 */
using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cajas;

internal static class FuenteLibroCaja
{
    public const string ClaveConfig = "CAJA_LIBRO_UNICO";

    private static readonly object _candado = new();
    /// <summary>
    /// Null means not yet read. Once set, the value is reused until Invalidar runs.
    /// </summary>
    private static bool? _activo;

    public static void Invalidar()
    {
        lock (_candado) _activo = null;
    }

    public static bool Activo
    {
        get
        {
            // Only the cache check runs under the lock. The configuration read and parse below
            // happen outside it.
            lock (_candado) if (_activo.HasValue) return _activo.Value;

            var activo = false;
            try
            {
                // Null becomes empty and the value is trimmed. Only TRUE, 1, SI or SÍ
                // (case-insensitive except "1") turn the flag on. For example, " si " gives true,
                // while "yes" or "" give false.
                var v = (new ConfigService().Get(ClaveConfig) ?? string.Empty).Trim();
                activo = v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                      || v.Equals("1", StringComparison.Ordinal)
                      || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                      || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[FuenteLibroCaja] no se pudo leer {ClaveConfig}: {ex.Message}");
                activo = false;
            }

            lock (_candado) _activo = activo;
            return activo;
        }
    }

    /// <summary>
    /// Gives true only when Activo is on and all three dbo.Pagos columns exist. Any query error
    /// counts as not available.
    /// </summary>
    public static bool Disponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        if (!Activo) return false;
        try
        {
            using var cmd = new SqlCommand(@"
SELECT CASE WHEN COL_LENGTH('dbo.Pagos','IdTipoMovimiento') IS NULL
            OR COL_LENGTH('dbo.Pagos','AperturaId')       IS NULL
            OR COL_LENGTH('dbo.Pagos','IdMovimientoCaja') IS NULL
       THEN 0 ELSE 1 END", cnn, trx);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Each hay* flag picks either the real mc column or a typed NULL. This keeps the column list
    /// and types identical whether or not the database has the column, which the UNION ALL branch
    /// needs. The alias is inserted verbatim after the closing parenthesis.
    /// </summary>
    public static string Subconsulta(string alias, bool libroUnico,
        bool hayOrigen, bool hayEsCobranza, bool hayIdCaja, bool hayIdTienda,
        bool hayEsAnticipo = false, bool hayEsMonedero = false)
    {
        var origen    = hayOrigen      ? "mc.origen_documento" : "CAST(NULL AS NVARCHAR(50))";
        var esCobranza = hayEsCobranza ? "mc.es_cobranza"      : "CAST(NULL AS BIT)";
        var esAnticipo = hayEsAnticipo ? "mc.es_anticipo"      : "CAST(NULL AS BIT)";
        var esMonedero = hayEsMonedero ? "mc.es_monedero"      : "CAST(NULL AS BIT)";
        var idCaja    = hayIdCaja      ? "mc.id_caja"          : "CAST(NULL AS INT)";
        var idTienda  = hayIdTienda    ? "mc.id_tienda"        : "CAST(NULL AS INT)";

        var sqlMc = $@"
    SELECT mc.id_forma_pago AS IdFormaPago, mc.motivo AS Motivo, {origen} AS Origen,
           {esCobranza} AS EsCobranza, {esAnticipo} AS EsAnticipo, {esMonedero} AS EsMonedero,
           mc.tipo_movimiento AS Tipo, mc.monto AS Monto,
           mc.apertura_id AS AperturaId, mc.fecha AS Fecha,
           {idCaja} AS IdCaja, {idTienda} AS IdTienda, mc.id AS IdMovimiento
    FROM dbo.movimientos_caja mc";

        // Without libroUnico, movimientos_caja is the only source.
        if (!libroUnico)
            return "(\n" + sqlMc + "\n) " + alias;

        // A movement referenced by some Pagos row is taken from Pagos and excluded from the
        // movimientos_caja branch by the NOT EXISTS. The Pagos branch always yields NULL for
        // EsAnticipo and EsMonedero.
        return $@"(
    SELECT p.IdFormaPago, p.Motivo AS Motivo, p.TipoDocumentoOrigen AS Origen,
           p.EsCobranza, CAST(NULL AS BIT) AS EsAnticipo, CAST(NULL AS BIT) AS EsMonedero, p.Tipo, p.Monto,
           p.AperturaId, p.Fecha, p.IdCaja, p.IdTienda, p.IdMovimientoCaja AS IdMovimiento
    FROM dbo.Pagos p
    WHERE p.IdMovimientoCaja IS NOT NULL
    UNION ALL
    SELECT mc.id_forma_pago, mc.motivo, {origen},
           {esCobranza}, {esAnticipo}, {esMonedero}, mc.tipo_movimiento, mc.monto,
           mc.apertura_id, mc.fecha, {idCaja}, {idTienda}, mc.id
    FROM dbo.movimientos_caja mc
    WHERE NOT EXISTS (SELECT 1 FROM dbo.Pagos pe WHERE pe.IdMovimientoCaja = mc.id)
) {alias}";
    }
}
