namespace IxriZo.Consultas.Personalizadas
{
    /// <summary>
    /// Catálogo de artículos del menú (Artículos › Artículos): la consulta de artículos con la
    /// vista previa de la imagen del renglón elegido.
    /// </summary>
    public sealed class FrmConsultaArticulos : Consultas.Articulos.ArticulosFrm
    {
    }
}
