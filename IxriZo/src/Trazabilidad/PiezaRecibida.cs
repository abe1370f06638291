namespace IxriZo.Trazabilidad;

/// <summary>Una pieza que acaba de entrar, con su lote y su cantidad.</summary>
public readonly record struct PiezaRecibida(
    int IdArticulo, string Clave, string Nombre, string Lote, decimal Cantidad);
