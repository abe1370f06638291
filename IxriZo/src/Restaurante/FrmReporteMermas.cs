using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Reporte de mermas (movimientos tipo M) enriquecido con observaciones y usuario.
    /// </summary>
    public sealed class FrmReporteMermas : ConsultasGenericoFrm
    {
        /// <summary>Constructor delega a ConsultasGenericoFrm.</summary>
        public FrmReporteMermas()
            : base("Restaurante — Merma de insumos", SQL, true, Program.IdTienda, "rest_merma_insumos", null, null, false)
        {
            // The grid is built by the base constructor; this only wraps it in a layout suspend
            // and resume.
            InitializeComponent();
            //la consulta ya trae la tienda como alias
            FijarTiendaDeLaCaja(TiendaRestauranteUi.Alcance());
        }

        /// <summary>
        /// Empty on purpose: all controls come from the base form.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Informe de Mermas estructurado: obtiene el detalle de las mermas registradas en rango, mostrando la causa descriptiva y estimación de costo.
        /// </summary>
        private static readonly string SQL = @"
SELECT
    mi.fecha                                   AS Fecha,
    a.Clave,
    a.Nombre                                   AS Articulo,
    " + CancelacionPartida.CausaSql("mi", "cm") + @" AS Causa,
    mi.cantidad                                AS Cantidad,
    ISNULL(a.CostoPromedio, 0) * mi.cantidad   AS CostoEstimado,
    ISNULL(mi.observaciones, '')               AS Observaciones,
    ISNULL(us.Nombre, ISNULL(us.Usuario, ''))  AS Usuario,
    mi.id_tienda                               AS IdTienda
FROM dbo.movimientos_inventario mi
INNER JOIN dbo.Articulos a  ON a.IdArticulo = mi.id_articulo
LEFT JOIN  dbo.CausasMerma cm ON cm.IdCausa  = mi.id_causa_merma
LEFT JOIN  dbo.Usuarios us   ON us.IdUsuario = mi.usuario_id
WHERE mi.tipo_movimiento = 'M'
  AND mi.fecha >= @FechaInicio AND mi.fecha < DATEADD(DAY, 1, @FechaFin)
ORDER BY mi.fecha DESC";
    }
}
