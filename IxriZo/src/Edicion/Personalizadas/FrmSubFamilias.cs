/*
 * Subfamilies catalog, opened through the shared catalog editor with three name spellings and a
 * title.
 */
namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de subfamilias de artículos.
    /// </summary>
    public sealed class FrmSubFamilias : CatalogoEditorFrm
    {
        /// <summary>
        /// The optional id goes to the base unchanged.
        /// </summary>
        public FrmSubFamilias(int? id = null)
            : base(new[] { "SubFamilias", "Subfamilias", "subfamilias" }, "Subfamilias", id)
        {
        }
    }
}
