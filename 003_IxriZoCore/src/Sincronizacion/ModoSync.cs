namespace IxriZo.Core.Sincronizacion;

/// <summary>Cómo sincroniza esta base.</summary>
public enum ModoSync
{
    SinDeclarar,
    LocalSiempre,
    Hibrido,
    Azure,
}
