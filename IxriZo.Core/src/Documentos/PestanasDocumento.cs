namespace IxriZo.Core.Documentos;

/// <summary>Las pestañas que mueve un tipo de documento.</summary>
[Flags]
public enum PestanasDocumento
{
    /// <summary>Cobra en el encabezado (forma de pago o crédito).</summary>
    Cobro = 1,
    /// <summary>Devenga comisión del vendedor o del mesero.</summary>
    Comision = 2,
}
