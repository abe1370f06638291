namespace IxriZo.Core.Contabilidad;

/// <summary>Tipo de operación de la DIOT; el valor es su clave en el formato del SAT.</summary>
public enum TipoOperacionDiot
{
    /// <summary>02: enajenación de bienes.</summary>
    EnajenacionBienes = 2,
    /// <summary>03: prestación de servicios profesionales (honorarios).</summary>
    ServiciosProfesionales = 3,
    /// <summary>06: uso o goce temporal de bienes (arrendamiento).</summary>
    Arrendamiento = 6,
    /// <summary>85: otros.</summary>
    Otros = 85
}
