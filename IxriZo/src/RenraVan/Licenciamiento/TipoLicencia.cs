namespace RenraVan.Licenciamiento;

/// <summary>
/// Tipos de licencia disponibles.
/// </summary>
public enum TipoLicencia
{
    /// <summary>
    /// Prueba is 0, so a default or unset TipoLicencia reads as Prueba.
    /// </summary>
    Prueba = 0,
    Anual = 1,
    Permanente = 2
}
