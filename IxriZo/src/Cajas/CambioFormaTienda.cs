using System.Collections.Generic;

namespace IxriZo.Cajas {
    // Un renglón de la matriz: si la forma se ofrece en la tienda y en qué cajas.
    public sealed record CambioFormaTienda(int IdFormaPago, string NombreForma,
        bool SeOfreceEnTienda, IReadOnlyCollection<int> CajasMarcadas);
}
