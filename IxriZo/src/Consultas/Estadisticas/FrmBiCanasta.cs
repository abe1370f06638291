/*
 * Lists the article pairs most often sold together on non-cancelled tickets in a date range,
 * optionally for one store, with the current Program.IdTienda as default.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

// Plantilla fija ConsultasGenericoFrm. Instancia con Fechas + Tienda.
public sealed class FrmBiCanasta : ConsultasGenericoFrm
{
    /// <summary>
    /// Joining d2 only on a higher IdArticulo counts each pair once and never pairs an article with
    /// itself: a ticket with articles 3, 5 and 9 gives (3,5), (3,9) and (5,9). Pairs seen fewer
    /// than twice are dropped.
    /// </summary>
    private const string SQL = @"
SELECT TOP 200
  a1.Nombre AS Producto_A,
  a2.Nombre AS Producto_B,
  COUNT(*)  AS Veces_Juntos
FROM dbo.DetalleVentas d1
JOIN dbo.DetalleVentas d2 ON d2.IdVenta=d1.IdVenta AND d2.IdArticulo > d1.IdArticulo
JOIN dbo.Ventas v   ON v.IdVenta=d1.IdVenta
JOIN dbo.Articulos a1 ON a1.IdArticulo=d1.IdArticulo
JOIN dbo.Articulos a2 ON a2.IdArticulo=d2.IdArticulo
WHERE ISNULL(v.Cancelada,0)=0 AND v.Fecha>=@FechaInicio AND v.Fecha<@FechaFin
  AND (@IdTienda IS NULL OR v.IdTienda=@IdTienda)
GROUP BY a1.Nombre, a2.Nombre
HAVING COUNT(*) >= 2
ORDER BY Veces_Juntos DESC;";

    public FrmBiCanasta() : base("Análisis de Canasta (productos juntos)", SQL, filtrarPorTienda: true, idTiendaDefault: Program.IdTienda)
    {
        InitializeComponent();
    }

    private IContainer components = null;
    protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    private void InitializeComponent() { this.SuspendLayout(); this.Name = "FrmBiCanasta"; this.ResumeLayout(false); }
}
