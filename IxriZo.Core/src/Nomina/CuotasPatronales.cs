namespace IxriZo.Core.Nomina;

/// <summary>
/// Cuotas del patrón por concepto (IMSS, SAR e Infonavit). No calcula costos: recibe todo
/// resuelto y permite sumar cuotas con el operador +.
/// </summary>
public readonly record struct CuotasPatronales(
    decimal CuotaFijaEnfermedad,
    decimal ExcedenteEnfermedad,
    decimal PrestacionesEnDinero,
    decimal GastosMedicosPensionados,
    decimal InvalidezYVida,
    decimal RiesgosDeTrabajo,
    decimal Guarderias,
    decimal Retiro,
    decimal CesantiaYVejez,
    decimal Infonavit)
{
    /// <summary>Cuotas del patrón del IMSS.</summary>
    public decimal Imss => CuotaFijaEnfermedad + ExcedenteEnfermedad + PrestacionesEnDinero
                         + GastosMedicosPensionados + InvalidezYVida + RiesgosDeTrabajo + Guarderias;

    /// <summary>
    /// Cuotas del patrón del SAR: retiro más cesantía y vejez.
    /// </summary>
    public decimal Sar => Retiro + CesantiaYVejez;

    /// <summary>Total de las cuotas: IMSS, SAR e INFONAVIT.</summary>
    public decimal Total => Imss + Sar + Infonavit;

    /// <summary>
    /// Every field must be added here. A field added to the record but left out of this list would
    /// be dropped from every sum without any error.
    /// </summary>
    public static CuotasPatronales operator +(CuotasPatronales a, CuotasPatronales b) => new(
        a.CuotaFijaEnfermedad + b.CuotaFijaEnfermedad,
        a.ExcedenteEnfermedad + b.ExcedenteEnfermedad,
        a.PrestacionesEnDinero + b.PrestacionesEnDinero,
        a.GastosMedicosPensionados + b.GastosMedicosPensionados,
        a.InvalidezYVida + b.InvalidezYVida,
        a.RiesgosDeTrabajo + b.RiesgosDeTrabajo,
        a.Guarderias + b.Guarderias,
        a.Retiro + b.Retiro,
        a.CesantiaYVejez + b.CesantiaYVejez,
        a.Infonavit + b.Infonavit);
}
