namespace IxriZo.Crm;

/// <summary>Los catálogos editables del embudo.</summary>
public enum CatalogoCrm
{
    Etapas,
    Origenes,
    Giros,
    MotivosPerdida,
    TiposInteraccion,
    Canales,
}
