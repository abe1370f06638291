/*
 * Immutable pair of component article id and quantity, listed in ArticuloSnapshot.Componentes.
 */
namespace IxriZo.Articulos
{
    public sealed class ComponenteArticulo
    {
        public int IdArticuloComponente { get; init; }
        public decimal Cantidad { get; init; }
    }
}
