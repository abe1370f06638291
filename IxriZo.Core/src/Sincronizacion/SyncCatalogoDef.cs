namespace IxriZo.Core.Sincronizacion;

/// <summary>Definición de un catálogo a espejar: tabla, PK y si la PK es identidad.</summary>
public sealed record SyncCatalogoDef(string Tabla, string Pk, bool PkEsIdentity);
