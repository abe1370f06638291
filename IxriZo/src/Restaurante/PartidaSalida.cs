using System.Collections.Generic;

namespace IxriZo.Restaurante;

/// <summary>
/// Partida de la comanda tal como descontaría inventario al enviarse: artículo, cantidad, estado,
/// componentes del kit (si lo es) y modificadores que mueven inventario.
/// </summary>
internal sealed class PartidaSalida
{
    public int IdDetalle { get; set; }
    public int IdArticulo { get; set; }
    public decimal Cantidad { get; set; }
    /// <summary>Status de DetalleComandas (1 = pendiente de enviar).</summary>
    public int Status { get; set; }
    /// <summary>True si el artículo es un kit (solo se revisa cuando trae componentes).</summary>
    public bool EsKit { get; set; }
    public List<(int Id, decimal Cantidad)> Kit { get; } = new();
    public List<(int IdInsumo, decimal Delta, TipoModificador Tipo)> Modificadores { get; } = new();
}
