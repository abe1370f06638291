namespace IxriZo.Consultas.Precios
{
    /// <summary>
    /// Artículos en oferta (Precios › Artículos en Oferta): la vista <c>vw_articulos_en_oferta</c>,
    /// cada artículo con su oferta activa y su precio con descuento, en la consulta genérica.
    /// </summary>
    public sealed class PreciosEnOfertaFrm : ConsultasGenericoFrm
    {
        private const string Vista = "vw_articulos_en_oferta";

        public PreciosEnOfertaFrm()
            : base("Artículos en Oferta", PuertaConsulta.ConsultaDeVista(Vista), false, 0, Vista)
        {
        }
    }
}
