/*
 * Builds a per-receipt payroll summary for one period. ResumenPorPeriodo opens its own connection
 * and joins receipts to employees. Correlated subqueries over receipt details total two deduction
 * types per receipt, and the remaining deductions are derived in C# by subtraction.
 */
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Nomina;

public static class NominaReporteService
{
    /// <summary>
    /// Holds one row per receipt. Every amount comes straight from the query except
    /// OtrasDeducciones, which is computed.
    /// </summary>
    public sealed class RenglonResumen
    {
        public int IdRecibo { get; set; }
        public string Empleado { get; set; } = "";
        public string Estado { get; set; } = "";
        public decimal TotalPercepciones { get; set; }
        public decimal IsrRetenido { get; set; }
        public decimal ImssCuotaObrera { get; set; }
        public decimal OtrasDeducciones { get; set; }
        public decimal TotalDeducciones { get; set; }
        public decimal Neto { get; set; }
        public string? UUID { get; set; }
    }

    /// <summary>Resumen de un período: un renglón por recibo con el desglose de deducciones.</summary>
    public static List<RenglonResumen> ResumenPorPeriodo(int idPeriodo)
    {
        var lista = new List<RenglonResumen>();
        using var cnn = SqlConnectionFactory.OpenNew();
        // Each subquery sums the detail amounts whose concept carries deduction type '002'
        // (aliased Isr) or '001' (aliased Imss). ISNULL turns a receipt with no such lines into 0
        // rather than NULL, so Convert.ToDecimal never sees DBNull. A NULL Apellidos becomes empty
        // so it does not null out the concatenated name used for sorting.
        using var cmd = new SqlCommand(@"
                SELECT r.IdRecibo, e.Nombre + ' ' + ISNULL(e.Apellidos,'') AS Empleado, r.Estado,
                       r.TotalPercepciones, r.TotalDeducciones, r.Neto, r.UUID,
                       ISNULL((SELECT SUM(d.Importe) FROM dbo.NominaReciboDetalle d
                               JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                               WHERE d.IdRecibo = r.IdRecibo AND c.IdTipoDeduccionSat = '002'), 0) AS Isr,
                       ISNULL((SELECT SUM(d.Importe) FROM dbo.NominaReciboDetalle d
                               JOIN dbo.NominaConceptos c ON c.IdConcepto = d.IdConcepto
                               WHERE d.IdRecibo = r.IdRecibo AND c.IdTipoDeduccionSat = '001'), 0) AS Imss
                FROM dbo.NominaRecibos r
                JOIN dbo.Empleados e ON e.IdEmpleado = r.IdEmpleado
                WHERE r.IdPeriodo=@p ORDER BY Empleado", cnn);
        cmd.Parameters.AddWithValue("@p", idPeriodo);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            decimal isr = Convert.ToDecimal(rd["Isr"]);
            decimal imss = Convert.ToDecimal(rd["Imss"]);
            decimal totDed = Convert.ToDecimal(rd["TotalDeducciones"]);
            lista.Add(new RenglonResumen
            {
                IdRecibo = Convert.ToInt32(rd["IdRecibo"]),
                Empleado = rd["Empleado"]?.ToString() ?? "",
                Estado = rd["Estado"]?.ToString() ?? "",
                TotalPercepciones = Convert.ToDecimal(rd["TotalPercepciones"]),
                IsrRetenido = isr,
                ImssCuotaObrera = imss,
                OtrasDeducciones = totDed - isr - imss,
                TotalDeducciones = totDed,
                Neto = Convert.ToDecimal(rd["Neto"]),
                UUID = rd["UUID"] == DBNull.Value ? null : rd["UUID"].ToString()
            });
        }
        return lista;
    }
}
