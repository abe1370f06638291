/*
 * Builds a sales query grouped by weekday and hour, listing ticket count, total and average ticket
 * for non-cancelled sales in the date range and optional store.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

public sealed class FrmBiVentasDiaHora : ConsultasGenericoFrm
{
    /// <summary>
    /// For a sale dated 8 days after 1900-01-01, DATEDIFF gives 8, and 8 % 7 = 1, plus 1 = 2, so
    /// Martes. GROUP BY repeats the same expression, so each weekday and hour pair is one row.
    /// ORDER BY NumDia starts the week on Monday.
    /// </summary>
    private const string SQL = @"
SELECT
  -- El día se calcula contra una fecha fija (el 1-ene-1900 fue lunes) y se nombra con CHOOSE: DATENAME y
  -- DATEPART(WEEKDAY) dependen del idioma y del DATEFIRST del inicio de sesión del servidor, y en Azure
  -- contestaban «Monday» y ordenaban la semana empezando en domingo. 1 = lunes … 7 = domingo.
  (DATEDIFF(DAY, '19000101', v.Fecha) % 7) + 1 AS NumDia,
  CHOOSE((DATEDIFF(DAY, '19000101', v.Fecha) % 7) + 1,
         N'Lunes', N'Martes', N'Miércoles', N'Jueves', N'Viernes', N'Sábado', N'Domingo') AS Dia,
  DATEPART(HOUR, v.Hora)            AS Hora,
  COUNT(*)                          AS Tickets,
  CAST(SUM(v.Total) AS decimal(18,2)) AS Venta,
  -- «TicketPromedio» y no «Ticket»: es un promedio, y con el nombre corto el pie lo SUMABA.
  CAST(AVG(v.Total) AS decimal(18,2)) AS TicketPromedio
FROM dbo.Ventas v
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
  AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda)
GROUP BY (DATEDIFF(DAY, '19000101', v.Fecha) % 7) + 1, DATEPART(HOUR,v.Hora)
ORDER BY NumDia, Hora;";

    private IContainer components;

    public FrmBiVentasDiaHora()
        : base("Ventas por Día y Hora", SQL, true, Program.IdTienda)
    {
        InitializeComponent();
    }
    protected override void Dispose(bool disposing)
    { if (disposing && components != null) { components.Dispose(); } base.Dispose(disposing); }
    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // FrmBiVentasDiaHora
        // 
        Name = "FrmBiVentasDiaHora";
        ResumeLayout(false);

    }
}
