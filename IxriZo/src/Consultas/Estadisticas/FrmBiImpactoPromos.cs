/*
 * Reports, per day, the tickets, net sales, discounts and discount share of non-cancelled sales in
 * a date range, optionally for one store, through the ConsultasGenericoFrm base.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

// Plantilla fija ConsultasGenericoFrm. Instancia con Fechas + Tienda.
public sealed class FrmBiImpactoPromos : ConsultasGenericoFrm
{
    /// <summary>
    /// Days group on Fecha cast to date, so all times within a day merge. PctDescuento divides the
    /// discount by the pre-discount amount, rebuilt as Total − IVA + Descuento: net 900 with
    /// discount 100 gives 100×100/1000 = 10.0. A zero base yields 0 instead of a division error.
    /// </summary>
    private const string SQL = @"
SELECT
  CAST(v.Fecha AS date)                       AS Fecha,
  COUNT(*)                                    AS Tickets,
  /* La venta neta es Total − IVA: el Subtotal del punto de venta es ANTES del descuento, y desde el 9-nov-2026 el
     restaurante lo guarda igual (antes, ya rebajado). Total − IVA es lo mismo con las dos convenciones. */
  CAST(SUM(ISNULL(v.Total,0)-ISNULL(v.IVA,0)) AS decimal(18,2)) AS VentaNeta,
  CAST(SUM(ISNULL(v.Descuento,0)) AS decimal(18,2)) AS Descuento,
  CAST(CASE WHEN SUM(ISNULL(v.Total,0)-ISNULL(v.IVA,0)+ISNULL(v.Descuento,0))=0 THEN 0
            ELSE 100.0*SUM(ISNULL(v.Descuento,0))/SUM(ISNULL(v.Total,0)-ISNULL(v.IVA,0)+ISNULL(v.Descuento,0)) END AS decimal(18,1)) AS PctDescuento
FROM dbo.Ventas v
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
  AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda)
GROUP BY CAST(v.Fecha AS date)
ORDER BY Fecha;";

    public FrmBiImpactoPromos() : base("Descuentos y Promociones (impacto)", SQL, filtrarPorTienda: true, idTiendaDefault: Program.IdTienda)
    {
        InitializeComponent();
    }

    private IContainer components = null;
    protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    private void InitializeComponent() { this.SuspendLayout(); this.Name = "FrmBiImpactoPromos"; this.ResumeLayout(false); }
}
