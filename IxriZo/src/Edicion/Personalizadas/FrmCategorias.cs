namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de categorías de artículos.
    /// </summary>
    public sealed class FrmCategorias : CatalogoEditorFrm
    {
        public FrmCategorias(int? id = null)
            : base(new[] { "Categorias", "categorias" }, "Categorías", id)
        {
        }
    }
}
