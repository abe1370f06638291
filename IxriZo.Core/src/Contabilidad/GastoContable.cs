/*
 * Immutable record of one expense as accounting sees it: its total and VAT, withholdings,
 * deductibility, counterpart, and an optional category account and DIOT operation type.
 */
namespace IxriZo.Core.Contabilidad;

public sealed record GastoContable(int IdGasto, string Folio, string Concepto, decimal Total,
                            decimal Iva, bool Deducible, ContrapartidaGasto Contrapartida,
                            string? CuentaCategoria = null, decimal IvaRetenido = 0m,
                            decimal IsrRetenido = 0m, string? TipoOperacionDiot = null,
                            bool IvaNoAcreditablePorUso = false,
                            decimal LocalRetenido = 0m);
