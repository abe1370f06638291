namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de clientes: la ficha completa de cada cliente (administración).
    /// </summary>
    public sealed class FrmClientes : CatalogoEditorFrm
    {
        public FrmClientes(int? id = null)
            : base(new[] { "Clientes" }, "Clientes", id)
        {
        }
    }
}
