/*
 * Finds purchases whose payment the CFDI XML import did not register and, on request, records
 * those payments. Leer checks the schema, reads one row per purchase through the census query and
 * turns the rows into Compra values. Planear passes those values, the accounting start date and
 * the current system time to the planning logic, which marks the rows to repair. Previsualizar
 * runs the plan on its own connection without a transaction. Registrar runs the plan inside a
 * transaction under an exclusive application lock, then registers each payment in that same
 * transaction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Contabilidad;
using IxriZo.Helpers;
using IxriZo.Proveedores;
using IxriZo.Core.Compras;
using static IxriZo.Core.Compras.PagoFaltanteCfdi;
using static IxriZo.Core.Compras.PagoCompraCfdiSql;
using static IxriZo.Compras.CfdiXml.CfdiXmlService;

namespace IxriZo.Compras;

public static class PagoFaltanteCfdiService
{
    /// <summary>
    /// This name is both the sp_getapplock resource key and the reference stored in the audit
    /// entry.
    /// </summary>
    public const string Recurso = "IxriZo.PagosFaltantesCfdi";

    /// <summary>Diagnóstico en solo lectura, sin escribir nada.</summary>
    public static Plan Previsualizar()
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Planear(cnn, null);
    }

    public static Plan Planear(SqlConnection cnn, SqlTransaction trx)
        => PagoFaltanteCfdi.Planear(Leer(cnn, trx), ComprasPagosContables.FechaInicio(), HorarioSistema.Ahora());

    public static List<Compra> Leer(SqlConnection cnn, SqlTransaction trx)
    {
        var lista = new List<Compra>();
        // If either base table is missing, the method returns an empty list, so the plan sees no
        // purchases instead of failing.
        using (var pre = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID('dbo.Compras','U') IS NULL OR OBJECT_ID('dbo.MovimientosProveedores','U') IS NULL THEN 0 ELSE 1 END",
            cnn, trx))
            if (Convert.ToInt32(pre.ExecuteScalar() ?? 0) == 0)
                return lista;

        // Each flag is 1 when its optional column or table exists. The resulting Opcionales goes
        // to Censo, so the census query follows the database's actual schema.
        const string sqlCols = @"
SELECT CASE WHEN COL_LENGTH('dbo.MovimientosProveedores','Concepto') IS NULL THEN 0 ELSE 1 END AS C,
       CASE WHEN OBJECT_ID('dbo.PagosProveedoresAplicaciones','U')    IS NULL THEN 0 ELSE 1 END AS A,
       CASE WHEN COL_LENGTH('dbo.PagosProveedores','IdCompra')         IS NULL THEN 0 ELSE 1 END AS I,
       CASE WHEN OBJECT_ID('dbo.ImportacionesCFDI','U')               IS NULL THEN 0 ELSE 1 END AS X,
       CASE WHEN OBJECT_ID('dbo.Polizas','U')                         IS NULL THEN 0 ELSE 1 END AS P,
       CASE WHEN COL_LENGTH('dbo.Compras','IdFormaPago')              IS NULL THEN 0 ELSE 1 END AS F,
       CASE WHEN COL_LENGTH('dbo.Compras','IdTienda')                 IS NULL THEN 0 ELSE 1 END AS T";
        Opcionales o;
        using (var cmd = new SqlCommand(sqlCols, cnn, trx))
        using (var r = cmd.ExecuteReader())
        {
            // The probe query has no FROM clause, so it always yields exactly one row.
            r.Read();
            o = new Opcionales(r.GetInt32(0) == 1, r.GetInt32(1) == 1, r.GetInt32(2) == 1, r.GetInt32(3) == 1,
                r.GetInt32(4) == 1, r.GetInt32(5) == 1, r.GetInt32(6) == 1);
        }

        var filas = new List<(int Id, DateTime Fecha, decimal Total, bool Ppd, int Est, string? Xml, int? Forma, int? Pago)>();
        using (var cmd = new SqlCommand(Censo(o), cnn, trx) { CommandTimeout = 120 })
        {
            cmd.Parameters.AddWithValue("@mC", "Compras");
            cmd.Parameters.AddWithValue("@oC", "Compra");
            using var r = cmd.ExecuteReader();
            // A null status reads as 0 and a null XML as an empty string, because DBNull converts
            // to an empty string. Null payment-form and payment columns stay null.
            while (r.Read())
                filas.Add((r.GetInt32(0), r.GetDateTime(1), Convert.ToDecimal(r[2]), r.GetBoolean(3),
                    r.IsDBNull(5) ? 0 : Convert.ToInt32(r[5]), r[6]?.ToString() ?? string.Empty,
                    r.IsDBNull(7) ? null : Convert.ToInt32(r[7]), r.IsDBNull(8) ? null : Convert.ToInt32(r[8])));
        }
        // The Compra values are built only after the reader is disposed. Each gets the form
        // FormaDelXml derives from the stored form alone, with no XML passed.
        foreach (var f in filas)
            lista.Add(new Compra(f.Id, f.Xml, f.Fecha, f.Total, f.Ppd, f.Forma, FormaDelXml(null, f.Forma), f.Pago, f.Est));
        return lista;
    }

    /// <summary>Registra, bajo candado, el pago de los renglones que lo requieren, cada uno con su fecha de pago,
    /// y deja constancia en la bitácora.</summary>
    public static (int Reparables, decimal Importe, IReadOnlyList<DateTime> MesesAContabilizar) Registrar(string motivoUsuario)
    {
        // A blank reason throws before any connection is opened. The trimmed reason goes into
        // every payment note and into the audit entry.
        if (string.IsNullOrWhiteSpace(motivoUsuario))
            throw new InvalidOperationException("Escriba el motivo: queda en la bitácora y en cada pago.");
        var motivo = motivoUsuario.Trim();
        var idUsuario = Program.UsuarioActual?.IdUsuario;
        var usuario = Program.UsuarioActual?.NombreCompleto;

        using var cnn = SqlConnectionFactory.OpenNew();
        using var trx = cnn.BeginTransaction();
        Plan p;
        try
        {
            // The lock is owned by the transaction, so commit or rollback releases it. A negative
            // return, for example after waiting 15 seconds, raises error 51000, which reaches the
            // catch and rolls back.
            using (var lk = new SqlCommand(
                @"DECLARE @r INT; EXEC @r = sp_getapplock @Resource = N'" + Recurso + @"',
                                                    @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 15000;
                                                 IF @r < 0 THROW 51000, N'Otra persona está registrando estos pagos: espere y vuelva a intentarlo.', 1;",
                cnn, trx))
                lk.ExecuteNonQuery();
            // The plan is computed after the lock is taken and inside the transaction, so it reads
            // the data as left by any earlier run that held the lock.
            p = Planear(cnn, trx);
            var com = p.Renglones.Where(x => x.Repara);
            // Each payment is written in MXN at rate 1 with the row's own payment date and store.
            // All of them go through trx, so they commit or roll back together.
            foreach (var r in com)
                MovimientosProveedoresService.RegistrarPago(r.IdProveedor, r.MontoPago, r.IdFormaPago, r.IdCompra,
                    ("Pago faltante " + r.Folio).Trim(),
                    "Pago de contado (PUE) que la importación del XML no registró. Motivo: " + motivo,
                    idUsuario, usuario, 1m, "MXN", r.Concepto, trx, r.FechaPago, alCapturarLaCompra: true,
                    idTiendaAsiento: r.IdTienda);
            trx.Commit();
        }
        catch
        {
            // Any error from the rollback itself is ignored, so the original exception is the one
            // rethrown.
            try { trx.Rollback(); } catch { }
            throw;
        }

        // The audit entry is written only after the commit, outside the transaction, and only when
        // something was repaired. The amount uses invariant N2, so 1234.5 becomes "1,234.50".
        if (p.Reparables > 0)
            AuditLogService.Log("Compras", "PagosFaltantesCfdi",
                $"Pagos que la importación del XML no registró: {p.Reparables} por {p.Importe.ToString("N2", CultureInfo.InvariantCulture)} (compras {string.Join(", ", p.Renglones.Where(x => x.Repara).Select(x => x.Folio))}). Motivo: {motivo}",
                "PagosProveedores", Recurso, "Info", null);
        // The count, total and months all come from the plan computed under the lock.
        return (p.Reparables, p.Importe, p.MesesAContabilizar);
    }
}
