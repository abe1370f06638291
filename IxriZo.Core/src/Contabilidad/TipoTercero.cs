namespace IxriZo.Core.Contabilidad;

/// <summary>Tipo de tercero de la DIOT; el valor es su clave en el formato del SAT.</summary>
public enum TipoTercero
{
    /// <summary>04: proveedor nacional.</summary>
    Nacional = 4,
    /// <summary>05: proveedor extranjero.</summary>
    Extranjero = 5
}
