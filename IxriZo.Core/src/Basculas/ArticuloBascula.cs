namespace IxriZo.Core.Basculas;

/// <summary>
/// Datos mínimos de un artículo para imprimir su etiqueta en la báscula.
/// </summary>
public readonly record struct ArticuloBascula(
    int IdArticulo,
    string Codigo,
    string Texto,
    decimal PrecioNeto,
    bool EsPesable,
    int NumPlu,
    string Depto = "",
    string Grupo = "",
    string Impuesto = "",
    string Caducidad = "");
