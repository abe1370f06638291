using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Core.Compras;

namespace IxriZo.CuentasPorPagar;
public sealed partial class CuentasPorPagarService
{
    /// <summary>
    /// Los gastos a crédito con saldo que la antigüedad de saldos pega debajo de las compras, con su
    /// saldo y su vencimiento. Vacío si la base no tiene el gasto a crédito.
    /// </summary>
    private static string GastosAntiguedad(SqlConnection cnn, ClausulasCxP cl, bool porProveedor)
    {
        // Without the expense table the fragment is empty and the aging report covers only
        // purchases.
        SondaGastosCxP sg = SondearGastos(cnn);
        if (!sg.Hay) return "";
        string saldoGasto = SaldoGastoSql(sg);
        // Three columns matching the derived table: supplier, balance, due date.
        return $@"
                          UNION ALL
                          SELECT g.IdProveedor, {saldoGasto}, {VenceGastoSql(sg)}
                            FROM dbo.Gastos g
                           WHERE {GastoPorPagar.VivoSql("g")} AND g.IdProveedor IS NOT NULL AND {saldoGasto} > 0.005
                             {(porProveedor ? "AND g.IdProveedor = @idProv" : "")}{cl.Gastos}";
    }
}
