/*
 * Price lists catalog, opened through the shared catalog editor with two name spellings and a
 * title.
 */
namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de listas de precios.
    /// </summary>
    public sealed class FrmListasdePrecios : CatalogoEditorFrm
    {
        /// <summary>
        /// The optional id goes to the base unchanged.
        /// </summary>
        public FrmListasdePrecios(int? id = null)
            : base(new[] { "ListasPrecios", "listas_precios" }, "Listas de precios", id)
        {
        }
    }
}
