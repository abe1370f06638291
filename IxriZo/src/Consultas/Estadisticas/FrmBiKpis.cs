/*
 * Builds a one-column indicator board of sales, margins, inventory and receivables for
 * non-cancelled sales between two dates, optionally for one store. Chained CTEs do the work: V
 * picks the tickets, L their lines with a per-line cost, and Tot computes every total once. The
 * final UNION ALL then only formats one row per indicator as text.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

// Plantilla fija ConsultasGenericoFrm. Instancia con Fechas + Tienda.
public sealed class FrmBiKpis : ConsultasGenericoFrm
{
    /// <summary>
    /// Values become varchar so money, counts and percentages share one column, and each ratio
    /// returns 0 on a zero denominator; Dias turns null when both dates match. Margin is measured
    /// on line sales and markup on cost: lines of 1000 with cost 750 give 25.0 % and 33.3 %.
    /// Inventory value covers all Existencias regardless of dates or store, priced at
    /// CostoPromedio, or at the article Costo when that is 0 or null. With Cogs 30,000 over 30 days
    /// and ValInv 100,000, rotation is 1,000×365/100,000 = 3.7x and inventory days are 100.
    /// </summary>
    private const string SQL = @"
;WITH V AS (
    /* Venta neta = Total − IVA (sin impuestos y ya con el descuento): v.Subtotal es ANTES del descuento en el punto de
       venta y, desde el 9-nov-2026, también en el restaurante. */
    SELECT v.IdVenta, v.Total, ISNULL(v.Total,0) - ISNULL(v.IVA,0) AS Subtotal, ISNULL(v.SaldoPendiente,0) AS Saldo
    FROM dbo.Ventas v
    WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
      AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda)
),
L AS (
    SELECT dv.Cantidad AS Cant, dv.PrecioUnitario AS PU, {COSTOLINEA} AS Costo
    FROM dbo.DetalleVentas dv
    JOIN V ON V.IdVenta = dv.IdVenta
    JOIN dbo.Articulos a ON a.IdArticulo = dv.IdArticulo
),
Tot AS (
    SELECT
      (SELECT COUNT(*)               FROM V) AS Tickets,
      (SELECT ISNULL(SUM(Total),0)   FROM V) AS VentaTotal,
      (SELECT ISNULL(SUM(Subtotal),0)FROM V) AS VentaNeta,
      (SELECT ISNULL(SUM(Saldo),0)   FROM V) AS Cartera,
      (SELECT ISNULL(SUM(Cant),0)    FROM L) AS Unidades,
      (SELECT ISNULL(SUM(Cant*PU),0) FROM L) AS VentaLinea,
      (SELECT ISNULL(SUM(Cant*Costo),0) FROM L) AS Cogs,
      (SELECT ISNULL(SUM(e.Existencia*ISNULL(NULLIF(e.CostoPromedio,0),a.Costo)),0)
         FROM dbo.Existencias e JOIN dbo.Articulos a ON a.IdArticulo=e.IdArticulo) AS ValInv,
      NULLIF(DATEDIFF(DAY,@FechaInicio,@FechaFin),0) AS Dias
)
SELECT Indicador, Valor FROM (
  SELECT 1 ord,  N'Venta neta'              AS Indicador, CONVERT(varchar, CAST(VentaNeta AS money),1) AS Valor FROM Tot
  UNION ALL SELECT 2,  N'Tickets',          CONVERT(varchar, Tickets) FROM Tot
  UNION ALL SELECT 3,  N'Ticket promedio',  CONVERT(varchar, CAST(CASE WHEN Tickets=0 THEN 0 ELSE VentaTotal/Tickets END AS money),1) FROM Tot
  UNION ALL SELECT 4,  N'Unidades vendidas',CONVERT(varchar, CAST(Unidades AS decimal(18,2))) FROM Tot
  UNION ALL SELECT 5,  N'Unidades por ticket (UPT)', CONVERT(varchar, CAST(CASE WHEN Tickets=0 THEN 0 ELSE Unidades/Tickets END AS decimal(18,2))) FROM Tot
  UNION ALL SELECT 6,  N'Costo de venta (COGS)', CONVERT(varchar, CAST(Cogs AS money),1) FROM Tot
  UNION ALL SELECT 7,  N'Utilidad bruta',   CONVERT(varchar, CAST(VentaLinea-Cogs AS money),1) FROM Tot
  UNION ALL SELECT 8,  N'Margen bruto % (sobre la venta)', CONVERT(varchar, CAST(CASE WHEN VentaLinea=0 THEN 0 ELSE 100.0*(VentaLinea-Cogs)/VentaLinea END AS decimal(18,1))) + N' %' FROM Tot
  -- La misma utilidad bruta medida sobre el COSTO (Mark Up). Orden fijo: este tablero arma su consulta al construirse y
  -- no puede leer la configuración ahí; los dos van rotulados con su base.
  UNION ALL SELECT 9,  N'Utilidad bruta % (sobre el costo)', CONVERT(varchar, CAST(CASE WHEN Cogs=0 THEN 0 ELSE 100.0*(VentaLinea-Cogs)/Cogs END AS decimal(18,1))) + N' %' FROM Tot
  UNION ALL SELECT 10, N'Valor de inventario', CONVERT(varchar, CAST(ValInv AS money),1) FROM Tot
  UNION ALL SELECT 11, N'Rotación anualizada',CONVERT(varchar, CAST(CASE WHEN ValInv=0 OR ISNULL(Dias,0)=0 THEN 0 ELSE (Cogs/Dias*365)/ValInv END AS decimal(18,1))) + N'x' FROM Tot
  UNION ALL SELECT 12, N'Días de inventario',CONVERT(varchar, CAST(CASE WHEN Cogs=0 OR ISNULL(Dias,0)=0 THEN 0 ELSE ValInv/(Cogs/Dias) END AS decimal(18,0))) FROM Tot
  UNION ALL SELECT 13, N'Cartera por cobrar',CONVERT(varchar, CAST(Cartera AS money),1) FROM Tot
) x ORDER BY ord;";

    /// <summary>
    /// {COSTOLINEA} in the query is not T-SQL, so the text must be completed before it runs; this
    /// constructor passes it through BiSql.Con first.
    /// </summary>
    public FrmBiKpis() : base("Tablero de Indicadores (KPIs)", BiSql.Con(SQL), filtrarPorTienda: true, idTiendaDefault: Program.IdTienda)
    {
        InitializeComponent();
    }

    private IContainer components = null;
    protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    private void InitializeComponent() { this.SuspendLayout(); this.Name = "FrmBiKpis"; this.ResumeLayout(false); }
}
