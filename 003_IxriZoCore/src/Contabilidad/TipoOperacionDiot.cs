namespace IxriZo.Core.Contabilidad;

/// <summary>Tipo de operación de la DIOT; el valor es su clave en el formato del SAT.</summary>
public enum TipoOperacionDiot
{
    /// <summary>02: enajenación de bienes.</summary>
    EnajenacionBienes = 2
}
