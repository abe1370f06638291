namespace IxriZo.Core.Produccion;

/// <summary>Por qué procede o no regenerar (o reversar) la póliza de una orden de producción.</summary>
public enum MotivoRegeneracionPoliza
{
    Procede,
    Cancelada,
    NoTerminada,
    NoCancelada,
    YaContabilizada,
    ContabilidadApagada,
    SinImporte,
    FaltanCuentas,
    SinPeriodoAbierto,
    SinPolizaQueReversar,
}
