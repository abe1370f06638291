namespace IxriZo.Precios
{
    public partial class FrmOfertas
    {
        /// <summary>Abre la pantalla con la oferta indicada ya elegida (doble clic en un reporte).</summary>
        public FrmOfertas(int? id) : this()
        {
            // Va después del Load del diseñador, que llena la lista de ofertas.
            if (id.HasValue) Load += (s, e) => lueOferta.EditValue = id.Value;
        }
    }
}
