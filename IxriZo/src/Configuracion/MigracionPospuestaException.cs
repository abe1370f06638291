using System;

namespace IxriZo.Configuracion;

/// <summary>
/// Levantada por la lógica de migración bajo PK cuando el operador decide posponerla.
/// El caller es responsable de rollback + marcado del EnvironmentSetting.
/// </summary>
internal sealed class MigracionPospuestaException : Exception
{
    /// <summary>
    /// Null when no next attempt time was given; otherwise the earliest moment the migration may be
    /// retried.
    /// </summary>
    public DateTime? ProximaOportunidad { get; }

    /// <summary>
    /// The reason becomes the exception's Message.
    /// </summary>
    public MigracionPospuestaException(string motivo, DateTime? proximaOportunidad)
        : base(motivo)
    {
        ProximaOportunidad = proximaOportunidad;
    }
}
