namespace IxriZo.Core.Compras;

/// <summary>
/// Dictamen de viabilidad sobre un número de referencia (factura o nota del proveedor).
/// <see cref="Motivo"/> viene ya redactado en un solo idioma (español), listo para mostrar al
/// usuario tal cual.
/// </summary>
public readonly struct DictamenReferencia
{
    /// <summary>Calidad con la que se clasifica el texto capturado.</summary>
    public CalidadReferencia Calidad { get; }

    /// <summary>Sólo <see cref="CalidadReferencia.Buena"/>: <c>true</c> cuando el número identifica un documento real.</summary>
    public bool Acepta => Calidad == CalidadReferencia.Buena;

    /// <summary>
    /// Motivo redactado del dictamen: por qué se rechaza o, cuando <see cref="Acepta"/> es
    /// <c>true</c>, para qué sirve el número registrado.
    /// </summary>
    public string? Motivo { get; }

    /// <summary>
    /// Internal so that only the reference checks in this assembly produce a verdict; the message
    /// is already written for the user, so callers only show it.
    /// </summary>
    internal DictamenReferencia(CalidadReferencia calidad, string? motivo)
    {
        // Accepts follows from this value alone: only Buena gives true, whatever the message says.
        Calidad = calidad;
        Motivo = motivo;
    }
}
