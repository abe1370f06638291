namespace IxriZo.Restaurante;

/// <summary>
/// La identidad de una opción de combo por donde se filtra: combo + hueco +
/// artículo que se eligió. Dos llaves con los mismos valores son iguales por
/// <c>Equals</c>.
/// </summary>
/// <param name="IdCombo">Combo al que pertenece la opción.</param>
/// <param name="Hueco">El hueco (línea del kit) de la regla.</param>
/// <param name="IdArticulo">El artículo que se eligió de esa regla.</param>
internal sealed record LlaveOpcion(int IdCombo, string Hueco, int IdArticulo);
