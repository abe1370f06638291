namespace IxriZo.Compras.CfdiXml;

/// <summary>Cómo se ligó un concepto del XML con un artículo del catálogo.</summary>
public enum EstadoMapeo
{
    SinCoincidencia,
    Automatico,
    AutomaticoParcial,
    Manual,
    SugerenciaIA,
}
