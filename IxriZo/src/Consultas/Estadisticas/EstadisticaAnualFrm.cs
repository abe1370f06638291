namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Estadística anual: cantidad y total vendidos de cada artículo por año, de la vista
/// <c>vw_ventas_anuales</c> (<see cref="VentasPeriodoSql"/>), para los años de las fechas elegidas.
/// </summary>
public sealed class EstadisticaAnualFrm : ConsultasGenericoFrm
{
    private const string SQL = @"
SELECT *
FROM dbo.vw_ventas_anuales
WHERE Anio BETWEEN YEAR(@FechaInicio) AND YEAR(@FechaFin)
ORDER BY Anio DESC, Total DESC;";

    public EstadisticaAnualFrm()
        : base("Estadística Anual", SQL, false, 0, "vw_ventas_anuales")
    {
    }
}
