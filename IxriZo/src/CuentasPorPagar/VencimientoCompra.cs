using IxriZo.Core.Compras;
using Microsoft.Data.SqlClient;

namespace IxriZo.CuentasPorPagar;

/// <summary>
/// Trae el plazo de pago pactado con un proveedor por la misma conexión y la
/// misma transacción con que se graba la compra, sin abrir una conexión propia.
/// </summary>
internal static class VencimientoCompra
{
    /// <summary>
    /// El plazo de pago pactado con el proveedor, en días, o nulo si no hay
    /// proveedor, no existe la tabla de condiciones o no tiene condición.
    /// </summary>
    public static int? DiasCreditoPactado(int idProveedor, SqlTransaction trx)
    {
        // Zero or negative ids mean no supplier, so no query is run.
        if (idProveedor <= 0)
            return null;

        SqlConnection cnn = trx.Connection!;

        // Every command must carry the caller's transaction. SqlClient rejects a command on a
        // connection with a pending transaction unless that transaction is attached.
        using (var chk = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.CondicionesPagoProveedor', N'U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
        {
            // A database without the conditions table counts as having no agreed term, not as an
            // error.
            if (Convert.ToInt32(chk.ExecuteScalar()) == 0)
                return null;
        }

        // A supplier may have several conditions. The one with the highest IdCondicion wins.
        const string sql = "SELECT TOP (1) DiasCredito FROM dbo.CondicionesPagoProveedor " +
                           "WHERE IdProveedor = @id ORDER BY IdCondicion DESC";
        using var cmd = new SqlCommand(sql, cnn, trx);
        cmd.Parameters.AddWithValue("@id", idProveedor);
        object? dias = cmd.ExecuteScalar();
        // No row gives null and a NULL DiasCredito gives DBNull. Both mean no agreed term.
        return dias == null || dias == DBNull.Value ? (int?)null : Convert.ToInt32(dias);
    }

    /// <summary>
    /// El vencimiento de una compra que se graba, a partir de su fecha y del
    /// plazo pactado con el proveedor.
    /// </summary>
    public static DateTime? Para(int idProveedor, DateTime fechaCompra, SqlTransaction trx) =>
        VencimientoDocumento.VencimientoDeCompra(null, fechaCompra, DiasCreditoPactado(idProveedor, trx));
}
