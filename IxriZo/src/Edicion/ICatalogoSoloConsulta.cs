namespace IxriZo.Edicion;

/// <summary>
/// Formulario de catálogo que puede pedir abrirse en solo consulta: el enganche monta su barra sin guardar ni altas.
/// </summary>
public interface ICatalogoSoloConsulta
{
    bool SoloConsulta { get; }
}
