namespace IxriZo.Core.Configuracion;

/// <summary>Qué resultó al planear la migración de NetPay del ini.</summary>
public enum EstadoNetPay
{
    SinConfiguracion,
    Migrar,
    ConservarBase,
    Conflicto,
}
