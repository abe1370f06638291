namespace RenraVan.Licenciamiento;

/// <summary>Conversión entre el tipo de licencia y su valor de texto en la base de datos.</summary>
public static class TipoLicenciaExt
{
    /// <summary>
    /// Unknown enum values map to "PRUEBA", matching the fallback in Parse.
    /// </summary>
    public static string ToDbValue(this TipoLicencia tipo) => tipo switch
    {
        TipoLicencia.Prueba => "PRUEBA",
        TipoLicencia.Anual => "ANUAL",
        TipoLicencia.Permanente => "PERMANENTE",
        _ => "PRUEBA",
    };

    /// <summary>Interpreta el texto (sin distinguir mayúsculas); lo desconocido se toma como prueba.</summary>
    public static TipoLicencia Parse(string? valor) => (valor ?? "").Trim().ToUpperInvariant() switch
    {
        "ANUAL" => TipoLicencia.Anual,
        "PERMANENTE" => TipoLicencia.Permanente,
        _ => TipoLicencia.Prueba,
    };
}
