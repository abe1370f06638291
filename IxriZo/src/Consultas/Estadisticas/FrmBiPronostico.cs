/*
 * Builds a monthly sales-trend query and hands it, with a title and the current store id, to the
 * base query form.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

public sealed class FrmBiPronostico : ConsultasGenericoFrm
{
    /// <summary>
    /// With monthly sales of 100, 200 and 300, the moving average reads 100, 150 and 200, because
    /// early rows average only the months present. The first month's variation is null, since LAG
    /// has no prior row.
    /// </summary>
    private const string SQL = @"
;WITH M AS (
  SELECT YEAR(v.Fecha) AS Anio, MONTH(v.Fecha) AS Mes, CAST(SUM(v.Total) AS decimal(18,2)) AS Venta
  FROM dbo.Ventas v
  WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
    AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda)
  GROUP BY YEAR(v.Fecha), MONTH(v.Fecha)
)
SELECT Anio, Mes, Venta,
  CAST(AVG(Venta) OVER (ORDER BY Anio,Mes ROWS BETWEEN 2 PRECEDING AND CURRENT ROW) AS decimal(18,2)) AS PromedioMovil3,
  CAST(Venta - LAG(Venta) OVER (ORDER BY Anio,Mes) AS decimal(18,2)) AS VariacionVsMesAnterior
FROM M
ORDER BY Anio, Mes;";

    private IContainer components;

    public FrmBiPronostico()
        : base("Pronóstico de Ventas (tendencia)", SQL, true, Program.IdTienda)
    {
        InitializeComponent();
    }
    protected override void Dispose(bool disposing)
    { if (disposing && components != null) { components.Dispose(); } base.Dispose(disposing); }
    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // FrmBiPronostico
        // 
        Name = "FrmBiPronostico";
        ResumeLayout(false);

    }
}
