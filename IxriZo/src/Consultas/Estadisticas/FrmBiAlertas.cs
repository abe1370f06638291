/*
 * Shows a fixed table of stock and receivables alert counts by handing the ConsultasGenericoFrm
 * base a title and one parameterless query, with no date or store filter.
 */
using System.ComponentModel;

namespace IxriZo.Consultas.Estadisticas;

// Plantilla fija ConsultasGenericoFrm. Instancia sin dimensiones (sin Fechas/Tienda).
public sealed class FrmBiAlertas : ConsultasGenericoFrm
{
    /// <summary>
    /// Each row's figure is a scalar COUNT subquery, and ord only fixes the row order before the
    /// outer SELECT drops it. Low stock needs an active article and a positive minimum, so a
    /// minimum of 0 never flags. Receivables count distinct clients with an open balance on a
    /// non-cancelled sale.
    /// </summary>
    private const string SQL = @"
SELECT Indicador, Cantidad FROM (
  SELECT 1 ord, N'Artículos con stock bajo (<= mínimo)' AS Indicador,
         (SELECT COUNT(*) FROM dbo.Existencias e JOIN dbo.Articulos a ON a.IdArticulo=e.IdArticulo
           WHERE ISNULL(a.Activo,1)=1 AND e.ExistenciaMinima>0 AND e.Existencia<=e.ExistenciaMinima) AS Cantidad
  UNION ALL SELECT 2, N'Artículos con existencia negativa',
         (SELECT COUNT(*) FROM dbo.Existencias WHERE Existencia<0)
  UNION ALL SELECT 3, N'Artículos en sobre-stock (>= máximo)',
         (SELECT COUNT(*) FROM dbo.Existencias WHERE ExistenciaMaxima>0 AND Existencia>ExistenciaMaxima)
  UNION ALL SELECT 4, N'Clientes con saldo por cobrar',
         (SELECT COUNT(*) FROM (SELECT IdCliente FROM dbo.Ventas
            WHERE ISNULL(Cancelada,0)=0 AND ISNULL(SaldoPendiente,0)>0 AND ISNULL(IdCliente,0)>0
            GROUP BY IdCliente) z)
) t ORDER BY ord;";

    public FrmBiAlertas() : base("Alertas y Acciones", SQL)
    {
        InitializeComponent();
    }

    private IContainer components = null;
    protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
    private void InitializeComponent() { this.SuspendLayout(); this.Name = "FrmBiAlertas"; this.ResumeLayout(false); }
}
