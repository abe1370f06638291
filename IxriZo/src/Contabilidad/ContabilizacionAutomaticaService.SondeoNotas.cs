/*
 * Posts sales returns and probes the database schema for the credit-note options.
 * RegistrarDevolucion hands a return to RegistrarConLigas under fixed return labels. SondearNotas
 * turns the presence of tables and columns into one options value. NotaDelTexto pulls a numeric id
 * out of free text using the IdEnTexto pattern.
 */
using IxriZo.Core.Contabilidad;
using Microsoft.Data.SqlClient;
namespace IxriZo.Contabilidad;
/// <summary>
/// Contabilización automática desde la caja: cada documento comercial lanza su "Póliza
/// Automática" — notas de devolución, cancelaciones de facturas y de venta.
/// </summary>
public static partial class ContabilizacionAutomaticaService
{
    /// <summary>
    /// Adds nothing of its own: it passes "DevolucionVenta" and "DevolucionVentaCosto" as fixed
    /// labels, and motivo comes straight from RegistrarConLigas.
    /// </summary>
    private static int? RegistrarDevolucion(int idDoc, string folio, string concepto,
        IReadOnlyList<PartidaIngreso> partidas,
        IReadOnlyList<PartidaIngreso>? ingreso, IReadOnlyList<PartidaIngreso>? costo,
        DateTime fecha, int? tienda, TipoPoliza tipo, int? idLote, out string motivo,
        int? idRazonSocial)
        => RegistrarConLigas("DevolucionVenta", idDoc, folio, concepto,
            partidas, "DevolucionVenta",
            ingreso, "DevolucionVentaCosto", costo,
            fecha, tienda, tipo, idLote, out motivo, idRazonSocial);

    private static ContabilizacionAutomaticaSql.OpcionesNotasCredito SondearNotas(SqlConnection cnn)
    {
        // Each column is 1 or 0: OBJECT_ID with 'U' checks for a user table, and COL_LENGTH is
        // NULL when the column is missing. F is 1 only when Facturas has UUID, Serie, Total and
        // IdCliente and MovimientosClientes exists.
        using var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID('dbo.Facturas','U') IS NOT NULL AND COL_LENGTH('dbo.Facturas','UUID') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','Serie') IS NOT NULL AND COL_LENGTH('dbo.Facturas','Total') IS NOT NULL
             AND COL_LENGTH('dbo.Facturas','IdCliente') IS NOT NULL
             AND OBJECT_ID('dbo.MovimientosClientes','U') IS NOT NULL THEN 1 ELSE 0 END AS F,
       CASE WHEN COL_LENGTH('dbo.Facturas','TipoComprobante') IS NULL THEN 0 ELSE 1 END AS TC,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdVenta') IS NULL THEN 0 ELSE 1 END AS IV,
       CASE WHEN COL_LENGTH('dbo.Facturas','IdTienda') IS NULL THEN 0 ELSE 1 END AS IT,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaTimbrado') IS NULL THEN 0 ELSE 1 END AS FT,
       CASE WHEN COL_LENGTH('dbo.Facturas','Cancelada') IS NULL THEN 0 ELSE 1 END AS CA,
       CASE WHEN COL_LENGTH('dbo.Facturas','FechaCancelacion') IS NULL THEN 0 ELSE 1 END AS FC,
       CASE WHEN OBJECT_ID('dbo.RelacionCFDI','U') IS NOT NULL THEN 1 ELSE 0 END AS RE,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Observaciones') IS NULL THEN 0 ELSE 1 END AS OC,
       CASE WHEN COL_LENGTH('dbo.MovimientosClientes','Activo') IS NULL THEN 0 ELSE 1 END AS AC,
       CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
             AND COL_LENGTH('dbo.movimientos_inventario','observaciones') IS NOT NULL THEN 1 ELSE 0 END AS OK", cnn);
        using var rd = cmd.ExecuteReader();
        // The CASE expressions yield int, so GetInt32 reads them without conversion.
        bool B(int i) => rd.GetInt32(i) == 1;
        // The flags go to the constructor by position, so a new column must sit at the matching
        // ordinal. If no row is read, the default value is returned.
        return rd.Read()
            ? new ContabilizacionAutomaticaSql.OpcionesNotasCredito(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), B(9), B(10))
            : default;
    }

    private static int? NotaDelTexto(string? texto)
    {
        var m = IdEnTexto.Match(texto ?? "");
        // NumberStyles.None accepts plain digits only, so a sign, spaces or separators give null,
        // as does overflow; "0042" gives 42.
        return m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) ? id : null;
    }
}
