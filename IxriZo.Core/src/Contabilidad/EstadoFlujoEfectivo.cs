namespace IxriZo.Core.Contabilidad;

/// <summary>Un renglón del flujo, con su sección.</summary>
public sealed record RenglonFlujo(SeccionFlujo Seccion, string Cuenta, string Nombre, decimal Importe);

/// <summary>El estado de flujo de efectivo, método indirecto (NIF B-2).</summary>
public sealed record EstadoFlujoEfectivo(
    decimal UtilidadNeta,
    IReadOnlyList<RenglonFlujo> Renglones,
    decimal EfectivoInicial,
    decimal EfectivoFinal,
    IReadOnlyList<ProblemaCatalogo> Problemas,
    string Motivo)
{
    /// <summary>
    /// Each section is rounded to cents before the totals combine them.
    /// </summary>
    private decimal Suma(SeccionFlujo s) =>
        Math.Round(Renglones.Where(r => r.Seccion == s).Sum(r => r.Importe), 2);

    public decimal PartidasSinFlujo => Suma(SeccionFlujo.PartidasSinFlujo);
    public decimal CapitalDeTrabajo => Suma(SeccionFlujo.Operacion);
    public decimal Inversion => Suma(SeccionFlujo.Inversion);
    public decimal Financiamiento => Suma(SeccionFlujo.Financiamiento);
    public decimal SinClasificar => Suma(SeccionFlujo.SinClasificar);

    /// <summary>
    /// Indirect method: net income plus non-cash items plus working-capital changes gives operating
    /// flow.
    /// </summary>
    public decimal FlujoOperacion => Math.Round(UtilidadNeta + PartidasSinFlujo + CapitalDeTrabajo, 2);

    /// <summary>Incremento del efectivo: lo que el flujo suma.</summary>
    public decimal IncrementoNeto =>
        Math.Round(FlujoOperacion + Inversion + Financiamiento + SinClasificar, 2);

    /// <summary>Efectivo final menos inicial menos el incremento; no debe haber.</summary>
    public decimal Diferencia => Math.Round(EfectivoFinal - EfectivoInicial - IncrementoNeto, 2);

    /// <summary>
    /// Half a cent tolerance; since Diferencia is already rounded to cents, this means exactly
    /// zero.
    /// </summary>
    public bool Cuadra => Math.Abs(Diferencia) < 0.005m;

    /// <summary>No se emite si falta cuenta o si no cierra.</summary>
    public bool Emite => Motivo.Length == 0;
}
