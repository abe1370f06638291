namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de familias de artículos.
    /// </summary>
    public sealed class FrmFamilias : CatalogoEditorFrm
    {
        public FrmFamilias(int? id = null)
            : base(new[] { "Familias", "familias" }, "Familias", id)
        {
        }
    }
}
