using System;
using System.Collections.Generic;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Backend canónico (sin UI ni SQL) de los renglones de libro que afectan el saldo del cliente:
    /// materialización del <c>SaldoInicial</c>, ajuste por edición de la ficha, cancelación de venta,
    /// devolución, pendiente tras abonos y estado de cuenta. Los métodos toman los datos ya resueltos
    /// como parámetros (idVenta, saldoInicial, lista del libro) y no persisten nada.
    /// </summary>
    public static class ReversaSaldoPlan
    {
        /// <summary>Referencia del renglón materializado de SaldoInicial.</summary>
        public const string ReferenciaSaldoInicial = "SALDO INICIAL";

        /// <summary>Referencia del renglón de ajuste del SaldoInicial por edición desde la ficha.</summary>
        public const string ReferenciaAjusteSaldoInicial = "AJUSTE SALDO INICIAL";

        /// <summary>
        /// Un renglón del libro con la referencia y el concepto resueltos. No se persiste aquí.
        /// </summary>
        public readonly struct Asiento
        {
            public string Concepto { get; }
            public decimal Monto { get; }
            public int IdVenta { get; }
            public string Referencia { get; }
            public bool Activo { get; }

            public Asiento(string concepto, decimal monto, int idVenta = 0, string? referencia = null, bool activo = true)
            {
                // Null concept and reference become empty strings, so readers never see null. The
                // later null guards on these properties never fire for rows built through this
                // constructor.
                Concepto = concepto ?? string.Empty;
                Monto = monto;
                IdVenta = idVenta;
                Referencia = referencia ?? string.Empty;
                Activo = activo;
            }

            /// <summary>
            /// Returns a copy with only Activo changed. Asiento is readonly, so the libro rows are
            /// never modified in place.
            /// </summary>
            public Asiento ConActivo(bool activo) =>
                new(Concepto, Monto, IdVenta, Referencia, activo);

            /// <summary>
            /// Only the concept, amount and active flag carry over. IdVenta and Referencia play no
            /// part in the saldo computed from Movimiento values.
            /// </summary>
            public CobranzaSaldoCalculo.Movimiento AMovimiento() =>
                new(Concepto, Monto, Activo);
        }

        /// <summary>Proyección mínima de una venta pendiente para verificar el saldo por ventas (SaldoInicial + Σ pendiente).</summary>
        public readonly struct VentaPendiente
        {
            public int IdVenta { get; }
            public decimal SaldoPendiente { get; }
            public bool Cancelada { get; }

            public VentaPendiente(int idVenta, decimal saldoPendiente, bool cancelada = false)
            {
                IdVenta = idVenta;
                SaldoPendiente = saldoPendiente;
                Cancelada = cancelada;
            }
        }

        /// <summary>
        /// Ajuste del SaldoInicial a registrar como movimiento del libro al editar la ficha del cliente.
        /// </summary>
        public readonly struct AjusteFicha
        {
            public string Concepto { get; }
            public decimal Monto { get; }

            public AjusteFicha(string concepto, decimal monto)
            {
                Concepto = concepto ?? string.Empty;
                Monto = monto;
            }

            /// <summary>true si hay un ajuste a aplicar (monto positivo y concepto); false si se omite.</summary>
            public bool Aplica => Monto > 0m && !string.IsNullOrEmpty(Concepto);

            /// <summary>
            /// A new empty value is returned on each access. Aplica is false for it, because both
            /// the amount and the concept fail the check.
            /// </summary>
            public static AjusteFicha Ninguno => new(string.Empty, 0m);
        }

        /// <summary>Renglón proyectable del estado de cuenta del libro (saldo acumulado al final del renglón).</summary>
        public readonly struct RenglonEstadoCuenta
        {
            public string Concepto { get; }
            public decimal Cargo { get; }
            public decimal Abono { get; }
            public decimal Saldo { get; }

            public RenglonEstadoCuenta(string concepto, decimal cargo, decimal abono, decimal saldo)
            {
                Concepto = concepto ?? string.Empty;
                Cargo = cargo;
                Abono = abono;
                Saldo = saldo;
            }
        }

        /// <summary>true si el renglón es el SaldoInicial materializado (concepto y referencia compatibles).</summary>
        public static bool EsCargoSaldoInicial(Asiento a)
        {
            // Both the concept and the reference checks sit behind this gate. A row referenced
            // "SALDO INICIAL" whose concept is not classified as a cargo is not treated as the
            // materialized SaldoInicial.
            if (CobranzaSaldoCalculo.Clasificar(a.Concepto) != CobranzaSaldoCalculo.Naturaleza.Cargo)
            {
                return false;
            }

            // The concept match is ordinal and case-sensitive after trimming. The reference match
            // below ignores case.
            if (string.Equals(a.Concepto?.Trim(), "SaldoInicial", StringComparison.Ordinal))
            {
                return true;
            }

            return string.Equals((a.Referencia ?? string.Empty).Trim(), ReferenciaSaldoInicial, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>true si el renglón es el ajuste de edición del SaldoInicial desde la ficha.</summary>
        public static bool EsAjusteSaldoInicial(Asiento a) =>
            string.Equals((a.Referencia ?? string.Empty).Trim(), ReferenciaAjusteSaldoInicial, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Neto del componente SaldoInicial+Ajustes en un libro proyectado: suma, según su naturaleza,
        /// los renglones activos de SaldoInicial materializado y de ajuste del SaldoInicial.
        /// </summary>
        public static decimal SaldoInicialEnLibro(IEnumerable<Asiento>? libro)
        {
            decimal acumulado = 0m;
            if (libro is null)
            {
                return acumulado;
            }

            foreach (Asiento a in libro)
            {
                // Inactive rows, such as rows from a cancelled sale, never contribute to the
                // SaldoInicial net.
                if (!a.Activo)
                {
                    continue;
                }

                if (EsCargoSaldoInicial(a) || EsAjusteSaldoInicial(a))
                {
                    acumulado = NuevoSaldoPorNaturaleza(acumulado, a);
                }
            }

            return acumulado;
        }

        /// <summary>
        /// Aplica la naturaleza del renglón sobre el acumulado; delega en
        /// <see cref="CobranzaSaldoCalculo.NuevoSaldo"/> para mantener una sola fórmula de aplicación.
        /// </summary>
        private static decimal NuevoSaldoPorNaturaleza(decimal acumulado, Asiento a) =>
            CobranzaSaldoCalculo.NuevoSaldo(acumulado, a.Concepto, a.Monto);

        /// <summary>
        /// Importe del <c>SaldoInicial</c> que falta materializar como renglón de libro: la ficha tiene
        /// <c>SaldoInicial &gt; 0</c> y en <paramref name="libro"/> el neto de SaldoInicial/AjusteSaldoInicial
        /// activo es cero; el importe a materializar es el SaldoInicial. Si en el libro ya hay renglón materializado,
        /// retorna 0 (idempotencia; no genera duplicados). Si la ficha tiene 0 o negativo, retorna 0.
        /// </summary>
        public static decimal MontoSaldoInicialAMaterializar(IEnumerable<Asiento>? libro, decimal saldoInicialFicha)
        {
            if (saldoInicialFicha <= 0m)
            {
                return 0m;
            }

            // Any nonzero net counts as already materialized, even a negative one left by abono
            // adjustments. The ficha amount is then never added again, so repeated calls cannot
            // produce a duplicate row. Only an exact net of zero, or an inactive or absent row,
            // lets the ficha amount through.
            if (SaldoInicialEnLibro(libro) != 0m)
            {
                return 0m;
            }

            return saldoInicialFicha;
        }

        /// <summary>true si <see cref="MontoSaldoInicialAMaterializar"/> es mayor que cero.</summary>
        public static bool RequiereMaterializarSaldoInicial(IEnumerable<Asiento>? libro, decimal saldoInicialFicha) =>
            MontoSaldoInicialAMaterializar(libro, saldoInicialFicha) > 0m;

        /// <summary>
        /// Ajuste del SaldoInicial a registrar en el libro al editar el saldo inicial desde la ficha del cliente.
        /// Retorna un cargo o abono por el delta 〈nuevo − anterior〉; ninguno si el delta es cero o si en el
        /// libro no hay SaldoInicial materializado.
        /// </summary>
        public static AjusteFicha AjusteSaldoInicialPorEdicion(IEnumerable<Asiento>? libro, decimal anterior, decimal nuevo)
        {
            var delta = nuevo - anterior;
            if (delta == 0m)
            {
                return AjusteFicha.Ninguno;
            }

            // An adjustment is produced only when the libro already holds a nonzero SaldoInicial
            // net. Before materialization, the edited ficha value will be materialized whole
            // later, so a delta here would count the change twice.
            if (SaldoInicialEnLibro(libro) == 0m)
            {
                return AjusteFicha.Ninguno;
            }

            // The sign picks the concept and the amount stays positive. For example, anterior 500
            // and nuevo 350 give delta −150, which returns OtrosAbonos 150. Anterior 200 and nuevo
            // 260 give OtrosCargos 60.
            return delta > 0m
                ? new AjusteFicha("OtrosCargos", delta)
                : new AjusteFicha("OtrosAbonos", -delta);
        }

        /// <summary>
        /// Saldo del cliente derivado del libro plano, delegando en
        /// <see cref="CobranzaSaldoCalculo.Saldo"/>. Mantiene una sola fórmula de naturaleza/exclusión.
        /// </summary>
        public static decimal SaldoDelLibro(IEnumerable<Asiento>? libro)
        {
            // A null libro becomes an empty list, so the result is whatever
            // CobranzaSaldoCalculo.Saldo returns for no movements.
            var movimientos = new List<CobranzaSaldoCalculo.Movimiento>();
            if (libro is not null)
            {
                foreach (Asiento a in libro)
                {
                    movimientos.Add(a.AMovimiento());
                }
            }

            return CobranzaSaldoCalculo.Saldo(movimientos);
        }

        /// <summary>
        /// Saldo vigente del cliente = neto del libro plano + SaldoInicial aún no materializado
        /// 〈<see cref="MontoSaldoInicialAMaterializar"/>(libro, saldoInicialFicha)〉.
        /// </summary>
        public static decimal SaldoCanonico(IEnumerable<Asiento>? libro, decimal saldoInicialFicha) =>
            SaldoDelLibro(libro) + MontoSaldoInicialAMaterializar(libro, saldoInicialFicha);

        /// <summary>
        /// Saldo del cliente derivado de las ventas pendientes: suma el 〈SaldoPendiente〉 no negativo de cada
        /// venta no cancelada y añade el 〈SaldoInicial〉.
        /// </summary>
        public static decimal SaldoPorVentasPendientes(decimal saldoInicialFicha, IEnumerable<VentaPendiente>? ventas)
        {
            // The ficha value is added as given, even when it is zero or negative. This differs
            // from MontoSaldoInicialAMaterializar, which ignores values of 0 or below.
            decimal acumulado = saldoInicialFicha;
            if (ventas is not null)
            {
                foreach (VentaPendiente v in ventas)
                {
                    if (v.Cancelada)
                    {
                        continue;
                    }

                    // A negative pending amount is counted as 0, so an overpaid sale never lowers
                    // the balance. For example, a SaldoInicial of 100 plus pending amounts of 50
                    // and −20 gives 150.
                    acumulado += v.SaldoPendiente < 0m ? 0m : v.SaldoPendiente;
                }
            }

            return acumulado;
        }

        /// <summary>
        /// Desactiva todos los renglones del libro asociados a la venta (idVenta) y retorna la nueva lista
        /// en el mismo orden; los demás renglones quedan sin cambios.
        /// </summary>
        public static IReadOnlyList<Asiento> CancelarVenta(IEnumerable<Asiento>? libro, int idVenta)
        {
            var resultado = new List<Asiento>();
            if (libro is null)
            {
                return resultado;
            }

            foreach (Asiento a in libro)
            {
                // An idVenta of 0 or less matches nothing, so rows without a sale (IdVenta 0) are
                // never deactivated. Every row keeps its position, and the input is never
                // modified.
                resultado.Add(idVenta > 0 && a.IdVenta == idVenta
                    ? a.ConActivo(false)
                    : a);
            }

            return resultado;
        }

        /// <summary>Saldo canónico tras cancelar todos los renglones de la venta en el libro (regla de <see cref="CancelarVenta"/>).</summary>
        public static decimal SaldoTrasCancelarVenta(IEnumerable<Asiento>? libro, int idVenta, decimal saldoInicialFicha) =>
            SaldoCanonico(CancelarVenta(libro, idVenta), saldoInicialFicha);

        /// <summary>
        /// Agrega al libro proyectado un renglón de devolución por el importe devuelto, si es positivo.
        /// Retorna la nueva lista en el mismo orden de entrada con la devolución anexada al final.
        /// </summary>
        public static IReadOnlyList<Asiento> AplicarDevolucion(IEnumerable<Asiento>? libro, int idVenta, decimal importeDevuelto, string? referencia = null)
        {
            var resultado = new List<Asiento>();
            if (libro is not null)
            {
                foreach (Asiento a in libro)
                {
                    resultado.Add(a);
                }
            }

            // A zero or negative importe adds no row, and the result is then just a copy of the
            // input.
            if (importeDevuelto > 0m)
            {
                resultado.Add(new Asiento(
                    "Devolucion",
                    importeDevuelto,
                    idVenta > 0 ? idVenta : 0,
                    referencia,
                    true));
            }

            return resultado;
        }

        /// <summary>Saldo canónico tras aplicar la devolución sobre el libro proyectado de la venta.</summary>
        public static decimal SaldoTrasDevolucion(IEnumerable<Asiento>? libro, int idVenta, decimal importeDevuelto, decimal saldoInicialFicha) =>
            SaldoCanonico(AplicarDevolucion(libro, idVenta, importeDevuelto), saldoInicialFicha);

        /// <summary>Pendiente de la venta tras aplicar un abono; nunca menor que cero.</summary>
        public static decimal PendienteTrasAbono(decimal pendiente, decimal importe)
        {
            decimal resultado = pendiente - importe;
            // The result is clamped at zero. A pending amount of 80 with a payment of 100 gives 0,
            // not −20.
            return resultado < 0m ? 0m : resultado;
        }

        /// <summary>
        /// Pendiente de la venta tras desactivar un abono: se le devuelve el importe sin exceder el total.
        /// Si la venta está cancelada o el importe no es positivo, el pendiente no cambia.
        /// </summary>
        public static decimal PendienteTrasDesactivarAbono(decimal pendiente, decimal importe, decimal total, bool cancelada = false)
        {
            // A cancelled sale keeps its pending amount, so deactivating a payment does not reopen
            // a debt on it.
            if (cancelada || importe <= 0m)
            {
                return pendiente;
            }

            decimal resultado = pendiente + importe;
            // The result is capped at the sale total. A pending amount of 90, an importe of 30 and
            // a total of 100 give 100. The result is not floored, so a negative input pending
            // amount stays negative if the importe is too small to cover it.
            return resultado > total ? total : resultado;
        }

        /// <summary>
        /// Estado de cuenta en el orden del libro. Saldo al final de cada renglón =
        /// 〈saldoAnterior + Σ Cargo&nbsp;−&nbsp;Σ Abono〉 de los renglones activos (los neutros se omiten).
        /// </summary>
        public static IReadOnlyList<RenglonEstadoCuenta> EstadoCuenta(IEnumerable<Asiento>? libro, decimal saldoAnterior)
        {
            var resultado = new List<RenglonEstadoCuenta>();
            if (libro is null)
            {
                // A null libro returns an empty list. SaldoDeCierre then falls back to
                // saldoAnterior.
                return resultado;
            }

            decimal saldo = saldoAnterior;
            foreach (Asiento a in libro)
            {
                if (!a.Activo)
                {
                    continue;
                }

                CobranzaSaldoCalculo.Naturaleza naturaleza = CobranzaSaldoCalculo.Clasificar(a.Concepto);
                // Neutral rows add no statement row, so the result can have fewer rows than the
                // active rows of the libro.
                if (naturaleza == CobranzaSaldoCalculo.Naturaleza.Neutro)
                {
                    continue;
                }

                decimal cargo = naturaleza == CobranzaSaldoCalculo.Naturaleza.Cargo ? a.Monto : 0m;
                decimal abono = naturaleza == CobranzaSaldoCalculo.Naturaleza.Abono ? a.Monto : 0m;
                // Each row carries the running balance after it is applied. With saldoAnterior
                // 100, a cargo of 50 and then an abono of 30, the rows hold 150 and 120.
                saldo = saldo + cargo - abono;

                resultado.Add(new RenglonEstadoCuenta(a.Concepto, cargo, abono, saldo));
            }

            return resultado;
        }

        /// <summary>Saldo al final del estado de cuenta (último renglón, con misma regla que <see cref="EstadoCuenta"/>).</summary>
        public static decimal SaldoDeCierre(IEnumerable<Asiento>? libro, decimal saldoAnterior)
        {
            IReadOnlyList<RenglonEstadoCuenta> renglones = EstadoCuenta(libro, saldoAnterior);
            // With no rows to show, whether from an empty, all-inactive or all-neutral libro, the
            // closing balance is the opening one.
            return renglones.Count > 0 ? renglones[^1].Saldo : saldoAnterior;
        }
    }
}
