namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de tipos de crédito que se dan a los clientes.
    /// </summary>
    public sealed class FrmTiposdeCredito : CatalogoEditorFrm
    {
        public FrmTiposdeCredito(int? id = null)
            : base(new[] { "TiposCredito", "tipos_credito", "TiposDeCredito" }, "Tipos de crédito", id)
        {
        }
    }
}
