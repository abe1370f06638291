using System.Collections.Generic;

namespace IxriZo.Asistente;

/// <summary>Una autorización que el asistente NO hizo por su cuenta.</summary>
public sealed class AutorizacionPendiente
{
    /// <summary>
    /// Properties are init-only, so a pending authorization cannot be changed after it is built.
    /// </summary>
    public string Permiso { get; init; } = "";
    public string ParaQue { get; init; } = "";
    public string Herramienta { get; init; } = "";
    /// <summary>
    /// Parameter keys are case-insensitive, so keys differing only in case collide; adding both
    /// throws.
    /// </summary>
    public Dictionary<string, string> Parametros { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string Pregunta { get; init; } = "";
}

/// <summary>Una acción que el asistente propone y que el usuario confirma.</summary>
public sealed class AccionPropuesta
{
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Keys ignore case here too, matching the authorization parameters.
    /// </summary>
    public Dictionary<string, string> Parametros { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Descripcion { get; set; } = "";
}
