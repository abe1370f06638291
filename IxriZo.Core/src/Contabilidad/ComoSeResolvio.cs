namespace IxriZo.Core.Contabilidad;

/// <summary>Cómo se encontró en el catálogo la cuenta de un archivo importado.</summary>
public enum ComoSeResolvio
{
    SinResolver,
    /// <summary>Por su mismo código.</summary>
    Exacta,
    /// <summary>Por su código sin guiones ni puntos.</summary>
    SinSeparadores,
    /// <summary>Asignada a mano.</summary>
    Asignada,
    SinGuiones = SinSeparadores,
    Aprendida = Asignada
}
