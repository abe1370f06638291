using IxriZo.Consultas.Estadisticas;
using IxriZo.Core.Inventario;
using Microsoft.Data.SqlClient;

namespace IxriZo.Consultas;

/// <summary>
/// Resuelve qué columna de costo congelado usa una tabla de detalle de ventas según el método de
/// costeo, y arma la expresión de costo con su respaldo.
/// </summary>
public static class CostoVentaSql
{
    public static string? ColumnaSnapshot(SqlConnection cnn, string tablaDetalle, MetodoCosteo metodo) =>
        ColumnaSnapshot(c => EstadisticasSchemaHelper.ColumnExists(cnn, tablaDetalle, c), metodo);

    public static string? ColumnaSnapshot(Func<string, bool> existeEnDetalle, MetodoCosteo metodo)
    {
        string c = metodo switch
        {
            MetodoCosteo.Ultimo => "CostoUltimoSnap",
            MetodoCosteo.Peps        => "CostoPepsSnap",
            _                        => "CostoPromedioSnap"
        };
        // Only the column for the chosen method is checked; if it is missing the result is null,
        // with no fallback to another method.
        return existeEnDetalle(c) ? c : null;
    }

    // Como ColumnaCongelada, pero regresa la única columna de costo que SÍ hay aunque no sea la
    // del método de la empresa.
    private static string? ColumnaUnica(Func<string, bool> existeEnDetalle)
    {
        // The first match wins in this order; the lowercase and capitalized forms are checked
        // separately.
        if (existeEnDetalle("CostoUnitario")) return "CostoUnitario";
        if (existeEnDetalle("costo"))         return "costo";
        return existeEnDetalle("Costo") ? "Costo" : null;
    }

    // El snapshot del método elegido y, si la tabla del detalle no lo tiene, la única columna de
    // costo que SÍ esté ahí.
    public static string? ColumnaCongelada(SqlConnection cnn, string tablaDetalle, MetodoCosteo metodo) =>
        ColumnaCongelada(c => EstadisticasSchemaHelper.ColumnExists(cnn, tablaDetalle, c), metodo);

    public static string? ColumnaCongelada(Func<string, bool> existeEnDetalle, MetodoCosteo metodo) =>
        ColumnaSnapshot(existeEnDetalle, metodo) ?? ColumnaUnica(existeEnDetalle);

    /// <summary>
    /// Plan de costeo histórico aplicable a un reporte. Indica la columna preferida del método
    /// elegido (<see cref="ColumnaCongelada"/>) y la expresión de costo con fallback
    /// (<see cref="CostoUnitario"/>) que los SP de consulta usan.
    /// </summary>
    public sealed class Plan
    {
        public bool HayCongelado => ColumnaCongelada != null;
        public string? ColumnaCongelada { get; init; }
        public string CostoUnitario { get; init; } = "0";
        public string RenglonesConCostoDeHoy { get; init; } = "COUNT(*)";
        public string RenglonCostoDeHoy { get; init; } = "1";
    }

    /// <summary>
    /// Resuelve el plan de costeo para una tabla de detalle y SU ALIAS, según qué columnas de
    /// costo existan en ella.
    /// </summary>
    public static Plan Resolver(SqlConnection cnn, string tablaDetalle, string aliasDetalle,
                                string exprCostoDeHoy, MetodoCosteo metodo) =>
        Resolver(c => EstadisticasSchemaHelper.ColumnExists(cnn, tablaDetalle, c),
                 aliasDetalle, exprCostoDeHoy, metodo);

    public static Plan Resolver(Func<string, bool> existeEnDetalle, string aliasDetalle,
                                string exprCostoDeHoy, MetodoCosteo metodo)
    {
        // Reported in the plan for information; the cost expression below is built from the
        // candidates.
        string? congelada = ColumnaCongelada(existeEnDetalle, metodo);
        string costoMetodo = string.IsNullOrWhiteSpace(exprCostoDeHoy) ? "0" : exprCostoDeHoy;

        // Primero el snapshot del método y luego la única columna de costo; si ambas están en
        // blanco en una línea, se usa el costo de hoy.
        var candidatas = new List<string>();
        string? snapshot = ColumnaSnapshot(existeEnDetalle, metodo);
        if (snapshot != null) candidatas.Add(snapshot);
        string? unica = ColumnaUnica(existeEnDetalle);
        // Contains avoids repeating a column in COALESCE when the single cost column is also the
        // snapshot.
        if (unica != null && !candidatas.Contains(unica)) candidatas.Add(unica);

        // NULLIF turns a zero cost into NULL so COALESCE moves on; e.g. snapshot 0 and
        // CostoUnitario 12 give 12, and both 0 give today's cost.
        string que    = candidatas.Count == 0 ? costoMetodo
            : "COALESCE(" + string.Join(", ", candidatas.ConvertAll(c =>
                $"NULLIF({aliasDetalle}.[{c}], 0)")) + ", " + costoMetodo + ")";
        // Counts lines with no positive frozen cost, which use today's cost; with no candidate
        // columns every line counts.
        string conCoste = candidatas.Count == 0 ? "COUNT(*)"
            : "SUM(CASE WHEN " + string.Join(" OR ", candidatas.ConvertAll(c =>
                $"ISNULL({aliasDetalle}.[{c}], 0) > 0")) + " THEN 0 ELSE 1 END)";
        // Simple `CASE WHEN col > 0 THEN 0 ELSE 1 END` o el OR de varias columnas para el renglón.
        string renglon = candidatas.Count == 0 ? "1"
            : "CASE WHEN " + string.Join(" OR ", candidatas.ConvertAll(c =>
                $"ISNULL({aliasDetalle}.[{c}], 0) > 0")) + " THEN 0 ELSE 1 END";

        return new Plan { ColumnaCongelada = congelada, CostoUnitario = que,
                          RenglonesConCostoDeHoy = conCoste, RenglonCostoDeHoy = renglon };
    }
}
