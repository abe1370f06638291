namespace IxriZo.Consultas.Estadisticas;

/// <summary>
/// Estadística por período: cantidad y total vendidos de cada artículo entre dos fechas, de la
/// función <c>fn_ventas_periodo</c> (<see cref="VentasPeriodoSql"/>).
/// </summary>
public sealed class EstadisticaPeriodoFrm : ConsultasGenericoFrm
{
    private const string SQL = @"
SELECT *
FROM dbo.fn_ventas_periodo(@FechaInicio, @FechaFin)
ORDER BY Total DESC;";

    public EstadisticaPeriodoFrm()
        : base("Estadística por Período", SQL, false, 0, "fn_ventas_periodo")
    {
    }
}
