/*
 * Writes the changed receptor fields of an invoice into dbo.Clientes inside the caller's
 * transaction. The existing columns are read first. Each changed field then adds its SET clause
 * and its parameter to one shared command, and a single UPDATE runs. If no row was updated an
 * exception is thrown; otherwise an audit entry is written in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Fiscal;

namespace IxriZo.CFDI;

internal static class FichaReceptorService
{
    /// <summary>
    /// Escribe los campos modificados de la ficha dentro de la transacción que emite la factura,
    /// solo en las columnas que existen en esta base de datos; si un campo no tiene columna,
    /// se salta en silencio.
    /// </summary>
    public static void EscribirEnTx(SqlConnection cnn, SqlTransaction trx, int idCliente,
        ReceptorFactura.Datos capturado, IReadOnlyList<ReceptorFactura.Cambio> cambios,
        string referencia, string pantalla)
    {
        // The local function reads cambios, so it must only be called after the null check on the
        // next line.
        bool Cambio(ReceptorFactura.Campo c) => cambios.Any(x => x.Campo == c);
        if (cambios == null || cambios.Count == 0) return;

        // The set ignores case, so the lookups below match a column whatever its letter case.
        var cols = ColumnasClientes(trx);
        var sets = new List<string>();
        using var cmd = new SqlCommand { Connection = cnn, Transaction = trx };
        if (Cambio(ReceptorFactura.Campo.Nombre))
        {
            // @Nombre is added even when neither name column exists. In that case it stays unused,
            // and if no other field applies the method returns before executing.
            cmd.Parameters.AddWithValue("@Nombre", capturado.Nombre ?? string.Empty);
            if (cols.Contains("RazonSocial"))
            {
                // In SQL Server every SET expression sees the values from before the update. For
                // example, with RazonSocial "ABC" and Nombre "Juan", Nombre keeps "Juan"; with
                // Nombre empty, it takes the new name.
                sets.Add("RazonSocial = @Nombre");
                // Nombre solo se pisa si RazonSocial o Nombre estaban vacíos
                if (cols.Contains("Nombre"))
                    sets.Add("Nombre = CASE WHEN NULLIF(LTRIM(RTRIM(RazonSocial)), '') IS NULL " +
                             "OR NULLIF(LTRIM(RTRIM(Nombre)), '') IS NULL " +
                             "THEN @Nombre ELSE Nombre END");
            }
            else if (cols.Contains("Nombre")) sets.Add("Nombre = @Nombre");
        }
        if (Cambio(ReceptorFactura.Campo.Rfc) && cols.Contains("RFC"))
        {
            sets.Add("RFC = @RFC");
            cmd.Parameters.AddWithValue("@RFC", capturado.Rfc ?? string.Empty);
        }
        if (Cambio(ReceptorFactura.Campo.Correo) && cols.Contains("Email"))
        {
            sets.Add("Email = @Email");
            cmd.Parameters.AddWithValue("@Email", capturado.Correo ?? string.Empty);
        }
        // Código postal del receptor: las columnas las resuelve CfdiSchemaResolver.
        if (Cambio(ReceptorFactura.Campo.CodigoPostal))
        {
            // Every column returned gets the same @CP value. The parameter is added only when at
            // least one column exists.
            var colsCp = CfdiSchemaResolver.ColumnasCodigoPostalClienteParaEscribir(trx);
            foreach (var colCp in colsCp) sets.Add("[" + colCp + "] = @CP");
            if (colsCp.Count > 0) cmd.Parameters.AddWithValue("@CP", capturado.CodigoPostal ?? string.Empty);
        }
        if (Cambio(ReceptorFactura.Campo.Regimen))
        {
            // Only one regime column is written, and RegimenFiscalReceptor takes precedence over
            // RegimenFiscal.
            var colReg = cols.Contains("RegimenFiscalReceptor") ? "RegimenFiscalReceptor"
                       : cols.Contains("RegimenFiscal") ? "RegimenFiscal" : null;
            if (colReg != null)
            {
                sets.Add("[" + colReg + "] = @Regimen");
                cmd.Parameters.AddWithValue("@Regimen", capturado.Regimen ?? string.Empty);
            }
        }
        // Uso CFDI: se guarda solo si la base tiene alguna de sus columnas.
        if (Cambio(ReceptorFactura.Campo.UsoCfdi))
        {
            var colUso = new[] { "UsoCFDI", "UsoCfdi", "uso_cfdi" }.FirstOrDefault(cols.Contains);
            if (colUso != null)
            {
                sets.Add("[" + colUso + "] = @UsoCFDI");
                cmd.Parameters.AddWithValue("@UsoCFDI", capturado.UsoCfdi ?? string.Empty);
            }
        }
        // When nothing can be written, neither the UPDATE nor the audit entry happens.
        if (sets.Count == 0) return;

        // Si el cliente ya no existe, no se fabrica la ficha: se avisa al llamador.
        cmd.CommandText = "UPDATE dbo.Clientes SET " + string.Join(", ", sets)
                        + " WHERE IdCliente = @IdCliente";
        cmd.Parameters.AddWithValue("@IdCliente", idCliente);
        // Zero affected rows means no client with that id.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException(
                $"El cliente {idCliente} ya no existe en el catálogo (pudo haberse eliminado desde otra caja). " +
                "Use «Buscar cliente» para elegirlo de nuevo.");
        // The audit entry runs on the same connection and transaction, and only after a successful
        // update.
        AuditLogService.LogEnTrx(cnn, trx, "Clientes", "Ficha actualizada al facturar",
            referencia + ": " + ReceptorFactura.DetalleBitacora(cambios),
            "Cliente", idCliente.ToString(CultureInfo.InvariantCulture), "Info", pantalla);
    }

    /// <summary>
    /// The query goes through trx.Connection, so the transaction must belong to the same connection
    /// passed to EscribirEnTx. If the table does not exist, the set comes back empty.
    /// </summary>
    private static HashSet<string> ColumnasClientes(SqlTransaction trx)
    {
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new SqlCommand(
            "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(N'dbo.Clientes', 'U')",
            trx.Connection, trx);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) cols.Add(rd.GetString(0));
        return cols;
    }
}
