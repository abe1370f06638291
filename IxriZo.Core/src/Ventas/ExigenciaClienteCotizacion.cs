namespace IxriZo.Core.Ventas;

/// <summary>Si una cotización exige cliente, pregunta o no (valor de la configuración).</summary>
public enum ExigenciaClienteCotizacion
{
    No,
    Preguntar,
    Exigir,
}
