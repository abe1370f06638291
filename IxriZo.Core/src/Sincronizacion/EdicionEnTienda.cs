namespace IxriZo.Core.Sincronizacion;

/// <summary>Qué puede hacer una tienda con un catálogo que manda la central.</summary>
public enum EdicionEnTienda
{
    Libre,
    SoloConsulta,
    SoloAltas,
}
