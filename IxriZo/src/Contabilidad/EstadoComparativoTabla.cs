namespace IxriZo.Contabilidad;

using System.Data;
using IxriZo.Core.Contabilidad;

/// <summary>
/// Arma en una tabla de datos las comparaciones del Estado de resultados y del Balance General.
/// Cada renglón de la cuenta lleva su rubro, su importe actual, el importe con el que se compara,
/// la variación y el porcentaje de cambio. Al final van los totales, con su variación y su
/// porcentaje.
///
/// Sólo da forma a unos totales que ya calcularon los servicios de la contabilidad. No hace
/// consultas ni cálculos y no guarda estado propio.
/// </summary>
internal static class EstadoComparativoTabla
{
    public static DataTable Armar(
        IEnumerable<RenglonComparativo> renglones,
        params (string etiqueta, decimal actual, decimal comparado)[] totales)
    {
        // The column order must match the order of values in both Rows.Add calls, because rows are
        // added by position.
        var tabla = new DataTable();
        tabla.Columns.Add("Rubro", typeof(string));
        tabla.Columns.Add("Cuenta", typeof(string));
        tabla.Columns.Add("Nombre", typeof(string));
        tabla.Columns.Add("Importe", typeof(decimal));
        tabla.Columns.Add("Comparado", typeof(decimal));
        tabla.Columns.Add("Variacion", typeof(decimal));
        tabla.Columns.Add("VariacionPorcentaje", typeof(decimal));

        foreach (var r in renglones)
        {
            tabla.Rows.Add(
                EstadosFinancieros.NombreRubro(r.Rubro),
                r.Cuenta,
                r.Nombre,
                r.Actual,
                r.Comparado,
                r.Variacion,
                r.Porcentaje.HasValue ? (object)r.Porcentaje.Value : DBNull.Value);
        }

        foreach (var (etiqueta, actual, comparado) in totales)
        {
            // The totals row is built as a RenglonComparativo only to reuse its Variacion and
            // Porcentaje rules. The empty account and the ActivoCirculante rubro are fillers and
            // never reach the table.
            var linea = new RenglonComparativo("", etiqueta, RubroFinanciero.Activo, actual, comparado);
            // Totals go after all account rows and carry a fixed marker in Rubro so they can be
            // told apart from real accounts.
            tabla.Rows.Add(
                "── TOTALES ──",
                "",
                etiqueta,
                actual,
                comparado,
                linea.Variacion,
                linea.Porcentaje.HasValue ? (object)linea.Porcentaje.Value : DBNull.Value);
        }

        return tabla;
    }
}
