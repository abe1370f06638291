using System.Collections.Generic;

namespace IxriZo.Core.Compras
{
    /// <summary>
    /// Qué renglones le pone una compra a la cuenta del proveedor, y de cuánto es cada uno.
    /// </summary>
    public static class CargoCompraPlan
    {
        /// <summary>
        /// Una compra a crédito carga <c>Compra</c> por el total y abona <c>Pago</c> por cada pago. Una de contado
        /// usa <c>CompraContado</c>/<c>PagoContado</c>, salvo que <paramref name="contadoEnEstadoCuenta"/> pida
        /// que se vea en el estado de cuenta. Los importes en cero o negativos no generan renglón.
        /// </summary>
        public static Plan Planear(bool esCredito, decimal total, IReadOnlyList<decimal> pagos, bool contadoEnEstadoCuenta)
        {
            var asientos = new List<Asiento>();

            if (esCredito)
            {
                if (total > 0)
                    asientos.Add(new Asiento(nameof(TipoMovimientoProveedor.Compra), total));

                // A null payment list is taken as empty, so a purchase with no payments still
                // records its charge.
                foreach (var pago in pagos ?? [])
                {
                    // Zero and negative payments are skipped; for example pagos {500, 0, -20} give
                    // a single Pago of 500.
                    if (pago > 0)
                        asientos.Add(new Asiento(nameof(TipoMovimientoProveedor.Pago), pago));
                }

                return new Plan(asientos);
            }

            // With contadoEnEstadoCuenta a cash purchase records the same concepts as a credit one
            // and so appears in the statement.
            var conceptoCargo = contadoEnEstadoCuenta ? nameof(TipoMovimientoProveedor.Compra) : nameof(TipoMovimientoProveedor.CompraContado);
            var conceptoAbono = contadoEnEstadoCuenta ? nameof(TipoMovimientoProveedor.Pago) : nameof(TipoMovimientoProveedor.PagoContado);

            if (total > 0)
                asientos.Add(new Asiento(conceptoCargo, total));

            foreach (var pago in pagos ?? [])
            {
                if (pago > 0)
                    asientos.Add(new Asiento(conceptoAbono, pago));
            }

            return new Plan(asientos);
        }

        /// <summary>
        /// El concepto del CARGO de la cuenta: <c>Compra</c> o <c>CompraContado</c>; si el plan no trae cargo,
        /// <c>CompraContado</c>.
        /// </summary>
        public static string ConceptoDelCargo(Plan plan)
        {
            foreach (var asiento in plan.Asientos)
            {
                if (asiento.Concepto is nameof(TipoMovimientoProveedor.Compra) or nameof(TipoMovimientoProveedor.CompraContado))
                    return asiento.Concepto;
            }

            // A plan with no charge (total 0 or less) is reported as cash.
            return nameof(TipoMovimientoProveedor.CompraContado);
        }

        /// <summary>
        /// El concepto del renglón que <i>paga</i> la cuenta; sin abono en el plan, el que corresponde al cargo.
        /// </summary>
        public static string ConceptoDelAbono(Plan plan)
        {
            foreach (var asiento in plan.Asientos)
            {
                if (asiento.Concepto is nameof(TipoMovimientoProveedor.Pago) or nameof(TipoMovimientoProveedor.PagoContado))
                    return asiento.Concepto;
            }

            // With no payment in the plan, the payment concept follows the charge: Compra pairs
            // with Pago, anything else with PagoContado.
            return ConceptoDelCargo(plan) == nameof(TipoMovimientoProveedor.Compra)
                ? nameof(TipoMovimientoProveedor.Pago)
                : nameof(TipoMovimientoProveedor.PagoContado);
        }

        /// <summary>
        /// Si un concepto aparece en el estado de cuenta: los de contado no.
        /// </summary>
        public static bool LoPintaElEstadoDeCuenta(string concepto)
        {
            // Null and surrounding spaces are tolerated; any concept other than the two cash ones,
            // including empty, is shown.
            var c = (concepto ?? string.Empty).Trim();
            return c != nameof(TipoMovimientoProveedor.CompraContado)
                && c != nameof(TipoMovimientoProveedor.PagoContado);
        }

        /// <summary>
        /// La misma regla como condición SQL. <paramref name="alias"/> vacío para las consultas que leen sin
        /// alias; el string lo arma esta clase y no sale de la entrada.
        /// </summary>
        public static string CondicionSqlEstadoCuenta(string alias = "")
        {
            // A null or blank alias gives the bare column name Concepto.
            var a = (alias ?? string.Empty).Trim();
            var columna = a.Length == 0 ? "Concepto" : $"{a}.Concepto";

            // ISNULL keeps rows with a NULL Concepto, which NOT IN alone would drop; this matches
            // LoPintaElEstadoDeCuenta showing the empty concept.
            return $"ISNULL({columna},'') NOT IN ('{nameof(TipoMovimientoProveedor.CompraContado)}', " +
                $"'{nameof(TipoMovimientoProveedor.PagoContado)}')";
        }

        /// <summary>
        /// Un renglón y si mueve el saldo de la cuenta o no.
        /// </summary>
        public readonly record struct Asiento(string Concepto, decimal Monto)
        {
            /// <summary>
            /// Neutral concepts are recorded but do not change the balance.
            /// </summary>
            public bool MueveSaldo => CuentasPagarSaldoCalculo.Clasificar(Concepto) != CuentasPagarSaldoCalculo.Naturaleza.Neutro;
        }

        /// <summary>
        /// Lo que se resolvió para una compra, con su efecto en el saldo
        /// (<see cref="CuentasPagarSaldoCalculo.NuevoSaldo"/>).
        /// </summary>
        public readonly record struct Plan(IReadOnlyList<Asiento> Asientos)
        {
            public decimal EfectoEnSaldo
            {
                get
                {
                    // The effect is built from a zero balance by applying each entry in order
                    // through NuevoSaldo.
                    var saldo = 0m;
                    foreach (var asiento in Asientos)
                        saldo = CuentasPagarSaldoCalculo.NuevoSaldo(saldo, asiento.Concepto, asiento.Monto);
                    return saldo;
                }
            }
        }
    }
}
