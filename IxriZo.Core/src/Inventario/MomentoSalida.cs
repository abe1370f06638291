namespace IxriZo.Core.Inventario;

/// <summary>En qué momento se decide si una salida exige existencia.</summary>
public enum MomentoSalida
{
    /// <summary>La salida se compromete: exige existencia.</summary>
    Compromiso,
    /// <summary>La salida ya ocurrió: no se detiene.</summary>
    ConsumoOcurrido,
}
