namespace IxriZo.Core.Sincronizacion;

/// <summary>Cómo sincroniza esta base.</summary>
public enum ModoSync
{
    SinDeclarar,
    LocalSiempre,
    Hibrido,
    Azure,
    /// <summary>La bajada de la central a la tienda: lo que la tienda recibe.</summary>
    BajadaTienda,
    /// <summary>La subida de la tienda a su central sola, sin pasar por Azure.</summary>
    SoloCentral,
}
