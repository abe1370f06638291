namespace IxriZo.Core.Sincronizacion;

/// <summary>Por qué una tabla queda fuera de la sincronización.</summary>
public enum MotivoExclusion
{
    PropiaDelSync,
    HistorialDeMigraciones,
    SinLlavePrimaria,
    SinClase,
}
