namespace IxriZo.Consultas.Precios
{
    /// <summary>
    /// Lista de precios (Precios › Lista de Precios): la vista <c>vw_listas_precios</c>, las listas
    /// de precios dadas de alta, en la consulta genérica.
    /// </summary>
    public sealed class ListaPreciosFrm : ConsultasGenericoFrm
    {
        private const string Vista = "vw_listas_precios";

        public ListaPreciosFrm()
            : base("Lista de Precios", PuertaConsulta.ConsultaDeVista(Vista), false, 0, Vista)
        {
        }
    }
}
