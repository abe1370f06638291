namespace IxriZo.Consultas.Articulos
{
    /// <summary>
    /// Artículos compuestos (Inventarios › Artículos Compuestos): la vista <c>vw_compuestos</c>,
    /// los artículos marcados como compuestos, en la consulta genérica.
    /// </summary>
    public sealed class CompuestosFrm : ConsultasGenericoFrm
    {
        private const string Vista = "vw_compuestos";

        public CompuestosFrm()
            : base("Artículos Compuestos", PuertaConsulta.ConsultaDeVista(Vista), false, 0, Vista)
        {
        }
    }
}
