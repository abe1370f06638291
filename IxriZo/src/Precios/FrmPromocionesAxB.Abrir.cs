namespace IxriZo.Precios
{
    public partial class FrmPromocionesAxB
    {
        /// <summary>Abre la pantalla con la promoción indicada ya elegida (doble clic en un reporte).</summary>
        public FrmPromocionesAxB(int? id) : this()
        {
            // Va después del Load del diseñador, que llena la lista de promociones.
            if (id.HasValue) Load += (s, e) => luePromocion.EditValue = id.Value;
        }
    }
}
