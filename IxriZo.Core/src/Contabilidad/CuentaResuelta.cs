namespace IxriZo.Core.Contabilidad;

/// <summary>Una cuenta del archivo importado y la del catálogo a la que va, o el problema que lo impide.</summary>
public sealed record CuentaResuelta(string Origen, int? IdCuenta, string? Codigo, ComoSeResolvio Como, string Problema);
