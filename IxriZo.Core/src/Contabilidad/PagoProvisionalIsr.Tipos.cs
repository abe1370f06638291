/*
 * Holds the input and output of a monthly provisional ISR calculation: the entry record bundles
 * the regime, month, amounts and optional rate tables, with a default corporate rate of 0.30, and
 * the result record returns the computed amounts, lines and warnings, or a rejection text.
 */
using IxriZo.Core.Nomina;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Pago mensual provisional ISR de persona moral.
/// </summary>
public sealed record EntradaPagoProvisional(
	RegimenPagoProvisional Regimen,
	int                    Mes,
	decimal                Ingresos,
	decimal                Deducciones,
	decimal?               CoeficienteUtilidad,
	decimal                PtuPagada,
	int?                   MesPagoPtu,
	decimal                PerdidasPorAmortizar,
	decimal                PagosAnteriores,
	decimal                Retenciones,
	IReadOnlyList<IxriZo.Core.Nomina.IsrCalculo.Rango>? TarifaMensual = null,
	IReadOnlyList<TramoResico>? TablaResico = null,
	decimal                TasaPersonaMoral     = 0.30m);

public sealed record ResultadoPagoProvisional(
	string?                       Rechazo,
	IReadOnlyList<RenglonPagoProvisional> Renglones,
	decimal                       BaseGravable,
	decimal                       IsrCausado,
	decimal                       IsrACargo,
	decimal                       PerdidaAplicada,
	decimal                       PtuAplicada,
	IReadOnlyList<string>         Avisos)
{
	/// <summary>
	/// Validity depends only on Rechazo being null; the amounts and lines are not checked.
	/// </summary>
	public bool EsValido => Rechazo is null;
}
