namespace IxriZo.Core.Contabilidad;

/// <summary>Régimen fiscal con que se calcula el pago provisional de ISR.</summary>
public enum RegimenPagoProvisional
{
    /// <summary>Persona moral, régimen general (art. 14 LISR).</summary>
    PersonaMoralGeneral,
    /// <summary>Persona física con actividad empresarial (art. 106 LISR).</summary>
    PersonaFisicaEmpresarial,
    /// <summary>RESICO persona moral.</summary>
    ResicoPersonaMoral,
    /// <summary>RESICO persona física (art. 113-E LISR).</summary>
    ResicoPersonaFisica
}
