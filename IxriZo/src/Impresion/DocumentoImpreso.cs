namespace IxriZo.Impresion;

/// <summary>
/// Un documento imprimible del sistema.
/// </summary>
/// <param name="Id">identificador del documento</param>
/// <param name="Nombre">nombre visible del documento</param>
/// <param name="Grupo">grupo al que pertenece el documento</param>
/// <param name="ClaveFormato">clave del formato de impresión</param>
/// <param name="TipoPlantilla">tipo de la plantilla editable</param>
/// <param name="Soportadas">opciones que admite el documento</param>
public sealed record DocumentoImpreso(
    string Id,
    string Nombre,
    string Grupo,
    string ClaveFormato,
    string TipoPlantilla,
    OpcionDocumento Soportadas);
