namespace IxriZo.Core.Inventario;

/// <summary>
/// Lo que un traspaso le lleva al almacén destino: el costo y de dónde salió.
/// </summary>
public readonly struct PlanCostoTraspaso
{
    /// <summary>
    /// El costo unitario de la mercancía. Cero cuando no hubo con qué costearla.
    /// </summary>
    public decimal Costo { get; }

    public OrigenCostoTraspaso Origen { get; }

    /// <summary>
    /// Hay costo sólo con un origen conocido y un costo positivo.
    /// </summary>
    public bool HayCosto => Origen != OrigenCostoTraspaso.Desconocido && Costo > 0m;

    /// <summary>Para el reporte: el motivo en lenguaje de contralor.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Internal constructor, so plans come only from Resolver and the origin always matches the
    /// cost.
    /// </summary>
    internal PlanCostoTraspaso(decimal costo, OrigenCostoTraspaso origen, string motivo)
    {
        Costo = costo;
        Origen = origen;
        Motivo = motivo;
    }
}

/// <summary>
/// Costo con el que un traspaso entra al almacén destino.
/// </summary>
public static class CostoTraspaso
{
    /// <summary>
    /// Lo que el origen entrega. Primero el promedio del almacén de origen, luego su
    /// último costo y por último el costo del catálogo. Sin ninguno de ellos, el plan
    /// no lleva costo.
    /// </summary>
    public static PlanCostoTraspaso Resolver(decimal promedioOrigen, decimal ultimoOrigen, decimal costoCatalogo)
    {
        // Only positive values count at each step, so a zero or negative average falls through to
        // the next source instead of being carried over.
        if (promedioOrigen > 0m)
            return new PlanCostoTraspaso(promedioOrigen, OrigenCostoTraspaso.PromedioDelOrigen,
                "La mercancía viaja con el costo promedio del almacén de origen.");

        if (ultimoOrigen > 0m)
            return new PlanCostoTraspaso(ultimoOrigen, OrigenCostoTraspaso.UltimoDelOrigen,
                "El origen no tiene promedio: viaja con su último costo.");

        if (costoCatalogo > 0m)
            return new PlanCostoTraspaso(costoCatalogo, OrigenCostoTraspaso.CatalogoDelArticulo,
                "El origen no tiene costo por almacén: viaja con el costo del catálogo.");

        // A zero cost with an unknown origin makes HayCosto false, which signals the caller to
        // leave the destination cost untouched.
        return new PlanCostoTraspaso(0m, OrigenCostoTraspaso.Desconocido,
            "No hay con qué costear este artículo: el almacén destino se queda como estaba. " +
            "Escribir un cero diría que la mercancía no costó nada.");
    }

    /// <summary>
    /// Recepción de mercancía en destino: el mismo algoritmo de cualquier entrada con costo
    /// (`CostoPromedioEntrada`). Devuelve el plan con el promedio nuevo del destino.
    /// </summary>
    public static PlanCostoPromedio EntradaEnDestino(
        MetodoCostoPromedio metodo, decimal promedioDestino, int numCostosDestino,
        decimal existenciaPreviaDestino, decimal cantidad, decimal costoQueViaja)
        => CostoPromedioEntrada.Calcular(
            metodo, promedioDestino, numCostosDestino, existenciaPreviaDestino, cantidad, costoQueViaja);
}
