using IxriZo.Core.Nomina;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Declaración anual del ISR del contribuyente, resuelta desde el estado de resultados.
///
/// <para>Parte de la utilidad o pérdida CONTABLE y la lleva a FISCAL —el acto de declarar de verdad—
/// según el RÉGIMEN. En RESICO Persona Física la lleva además al RESULTADO del ejercicio, elige el
/// camino (tarifa del capítulo VIII o tasa fija) y deja el impuesto a cargo o a favor. Es la
/// herramienta que usa la persona física en la declaración, con la guía al lado
/// (policy P21): la app resuelve lo laborioso.</para>
///
/// Hoy alimenta el caso de prueba 1 de la guía del SAT ("CÓMO DETERMINAR LA UTILIDAD O PÉRDIDA PARA
/// EFECTOS FISCALES"). La RGCE es la segunda fuente de verdad y en algún punto será la PRIMERA:
/// entonces será un convertidor que PRODUZCA estas entradas —mismo núcleo, datos ya read-only, que
/// el reporte DIOT.
/// </summary>
public sealed record EntradaCalculoAnual(
    RegimenPagoProvisional Regimen,
    decimal UtilidadContable,
    decimal IngresosNominales,
    decimal Deducciones,
    IReadOnlyList<PartidaConciliacion> Partidas,
    decimal AjusteInflacionAcumulable,
    decimal AjusteInflacionDeducible,
    decimal NoDeducibleExentos,
    decimal PtuPagada,
    decimal PerdidasPorAmortizar,
    decimal PagosProvisionales,
    decimal Retenciones,
    decimal OtrosIngresosPersona = 0m,
    decimal DeduccionesPersonales = 0m,
    IReadOnlyList<IsrCalculo.Rango>? TarifaAnual = null,
    // El RESICO cierra con TABLA MENSUAL (Art. 152): la anual de efectuados/subsidio se toma como
    // tasa efectiva sobre el gravable (`TablaDeclaracion.TasaEfectivaCumulada`).
    IReadOnlyList<TramoResico>? TablaResicoAnual = null,
    decimal TasaPersonaMoral = 0.30m);

/// <summary>
/// Resultado de la declaración anual, fase por fase.
/// Es la lupa del reporte, con el motivo en prosa cuando no se puede declarar.
/// </summary>
public sealed record ResultadoCalculoAnual(
    string? Rechazo,
    IReadOnlyList<RenglonPagoProvisional> Renglones,
    decimal UtilidadFiscalAntesPtu,
    decimal UtilidadFiscal,
    decimal PerdidaFiscal,
    decimal PerdidaAplicada,
    decimal ResultadoFiscal,
    decimal IsrCausado,
    decimal IsrACargo,
    decimal IsrAFavor,
    decimal? RentaGravablePtu,
    decimal? PtuARepartir,
    decimal? CoeficienteUtilidad,
    IReadOnlyList<string> Avisos)
{
    /// <summary>
    /// Only a null Rechazo counts as valid, so any non-null reason, even an empty string, marks the
    /// return as not declarable. Callers should check this before reading the tax figures, because
    /// Rechazo carries the prose motive shown in the report instead of a result.
    /// </summary>
    public bool EsValido => Rechazo is null;
}
