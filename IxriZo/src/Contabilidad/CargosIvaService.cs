/*
 * Records charges to a customer or supplier with the VAT portion stored separately in the side
 * table dbo.CargosTerceroIva. The module counts as installed only when that table exists;
 * Disponible checks this, and TasasOfrecidas offers no rates without it. RegistrarCargoCliente
 * opens a connection and transaction, records the customer movement, then writes the VAT row
 * through RegistrarEnTx on the same transaction. Both rows are committed together or rolled back
 * together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Contabilidad;

/// <summary>
/// Los cargos a cliente y a proveedor con IVA separado, sobre la misma cuenta.
/// </summary>
public static class CargosIvaService
{
    /// <returns>Tasas conocidas mayores a cero (como fracción), ordenadas.
    /// Vacía si no hay módulo.</returns>
    public static IReadOnlyList<decimal> TasasOfrecidas()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        // Without the side table, no rates are offered and the schema is never read.
        if (!Disponible(cnn)) return Array.Empty<decimal>();

        var esquema = PolizaPeriodoService.LeerEsquema(cnn);
        // Zero rates are dropped because a 0% charge has no VAT to separate. The rest are sorted
        // ascending, so 0.16, 0, 0.08 yields 0.08, 0.16.
        return PolizaPeriodoService.LeerTasasConocidas(cnn, esquema)
            .Where(t => t > 0m)
            .OrderBy(t => t)
            .ToList();
    }

    public static bool Disponible(SqlConnection cnn, SqlTransaction? trx = null)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.CargosTerceroIva', N'U') IS NULL THEN 0 ELSE 1 END",
            cnn, trx);
        // OBJECT_ID with type 'U' is NULL unless a user table of that name exists, and the CASE
        // turns that into 0 or 1.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>
    /// En la MISMA transacción del cargo, para que el renglón de IVA y el
    /// cargo nazcan o mueran juntos.
    /// </summary>
    public static void RegistrarEnTx(SqlConnection cnn, SqlTransaction trx,
        LibroTercero libro, long idMovimiento, decimal monto, decimal tasa,
        int? idUsuario)
    {
        // Partir returns null when the amount cannot be split at this rate. The throw then reaches
        // RegistrarCargoCliente's catch, which rolls back the movement as well.
        var partido = PolizaCargoTerceroIvaPlan.Partir(monto, tasa);
        if (partido is null)
            throw new InvalidOperationException(
                $"No se puede separar el IVA al {tasa:P0} de un importe de {monto:N2}.");

        var (baseGravada, ivaSeparado) = partido.Value;

        const string sql = @"
INSERT INTO dbo.CargosTerceroIva (Libro, IdMovimiento, Tasa, Base, Iva, IdUsuario)
VALUES (@l, @m, @t, @b, @i, @u);";

        using var cmd = new SqlCommand(sql, cnn, trx);
        // Cliente is stored as "C", and every other book value as "P".
        cmd.Parameters.AddWithValue("@l", libro == LibroTercero.Cliente ? "C" : "P");
        cmd.Parameters.AddWithValue("@m", idMovimiento);
        cmd.Parameters.AddWithValue("@t", tasa);
        cmd.Parameters.AddWithValue("@b", baseGravada);
        cmd.Parameters.AddWithValue("@i", ivaSeparado);
        cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public static decimal RegistrarCargoCliente(int idCliente, decimal monto,
        DateTime fecha, string? referencia, string? observaciones,
        decimal tasa, int? idUsuario)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        try
        {
            // The movement goes first because its out id is the key the VAT row points to. The
            // returned balance is what the method hands back after commit.
            var saldo = Clientes.MovimientosClientesService.RegistrarMovimiento(
                idCliente: idCliente,
                concepto: "OtrosCargos",
                monto: monto,
                idMovimiento: out var id,
                idVenta: null,
                referencia: referencia,
                observaciones: observaciones,
                idUsuario: idUsuario,
                trx: trx,
                fecha: fecha);

            RegistrarEnTx(cnn, trx, LibroTercero.Cliente, id, monto, tasa, idUsuario);
            trx.Commit();
            return saldo;
        }
        catch
        {
            // The rollback's own failure is swallowed so that the original exception is the one
            // rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Invariant culture keeps the dot as separator. For example, 0.16 becomes "16 %", and 0.105
    /// becomes "10.5 %".
    /// </summary>
    public static string Rotulo(decimal tasa)
        => (tasa * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %";
}
