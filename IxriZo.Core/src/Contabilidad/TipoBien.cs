namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Tipo de bien del activo fijo: su tasa fiscal anual de depreciación, su vida útil en meses,
/// sus cuentas y si se deprecia.
/// </summary>
public sealed record TipoBien(
    int IdTipo,
    string Nombre,
    decimal TasaFiscalAnual,
    int MesesVidaUtil,
    string CuentaActivo,
    string CuentaDepreciacionAcumulada,
    string CuentaGasto,
    bool Deprecia);
