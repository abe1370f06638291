namespace IxriZo.Produccion
{
    /// <summary>Elemento de un combo: valor (<c>Id</c>) y texto visible (<c>Texto</c>).</summary>
    public sealed class ElementoLista<TId, TTexto>
    {
        public ElementoLista(TId id, TTexto texto)
        {
            Id = id;
            Texto = texto;
        }

        public TId Id { get; }
        public TTexto Texto { get; }

        public override string ToString() => Texto?.ToString() ?? "";
    }
}
