using System.Collections.Generic;

namespace IxriZo.Core.Cobranza
{
    /// <summary>
    /// Regla de saldo de movimientos de cuenta por cobrar: un cargo SUMA al saldo del cliente y un
    /// abono LO RESTA.
    ///
    /// No se puede decir "todo Cargo suma / todo Abono resta" porque el catálogo tiene conceptos
    /// neutros. "Venta Contado" y "Pago Contado" son dinero ya cobrado: netean cero para registrar
    /// la venta sin mover la deuda.
    /// </summary>
    public static class CobranzaSaldoCalculo
    {
        // Conceptos del catálogo CXC.
        public const string Venta = "Venta";
        public const string Pago = "Pago";
        public const string Bonificacion = "Bonificacion";
        public const string SaldoInicial = "SaldoInicial";
        public const string OtrosCargos = "OtrosCargos";
        public const string OtrosAbonos = "OtrosAbonos";
        public const string ComplementoPago = "ComplementoPago";
        public const string NotaCredito = "NotaCredito";
        public const string Descuento = "Descuento";
        public const string VentaContado = "VentaContado";
        public const string PagoContado = "PagoContado";
        public const string Devolucion = "Devolucion";

        /// <summary>
        /// Conceptos canónicos del catálogo; ver <see cref="EsCanonico(string)"/>.
        /// </summary>
        public static readonly string[] Canonicos =
        {
            Venta, Pago, Bonificacion, SaldoInicial, OtrosCargos, OtrosAbonos,
            ComplementoPago, NotaCredito, Descuento, VentaContado, PagoContado, "Devolucion"
        };

        public enum Naturaleza { Cargo, Abono, Neutro }

        public static bool EsCanonico(string concepto)
        {
            // Null and whitespace-only input count as empty, so they are never canonical.
            string c = (concepto ?? string.Empty).Trim();
            if (c.Length == 0) return false;
            foreach (string canonico in Canonicos)
                if (string.Equals(c, canonico, System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Clasificación por concepto canónico. Decide el signo el concepto, no el Tipo_Movimiento
        /// que lo acompaña. Lo que no es abono ni neutro es cargo.
        /// </summary>
        public static Naturaleza Clasificar(string concepto)
        {
            // The comparison is case-sensitive after trimming. A null, empty or unknown concepto
            // ends in the default branch and counts as Cargo.
            switch ((concepto ?? string.Empty).Trim())
            {
                case Pago:
                case ComplementoPago:
                case NotaCredito:
                case OtrosAbonos:
                case Bonificacion:
                case Descuento:
                case "Devolucion":
                    return Naturaleza.Abono;
                // Cash sales and cash payments net to zero, so they record the sale without moving
                // the debt.
                case PagoContado:
                case VentaContado:
                    return Naturaleza.Neutro;
                default:
                    return Naturaleza.Cargo;
            }
        }

        /// <summary>
        /// Clasificación que SÍ consulta el signo escrito. Una fila de concepto no canónico no
        /// debe crear un cargo falso nada más por quedar fuera de la lista: se mira
        /// Tipo_Movimiento y solo lo que también falta cae al Cargo de siempre.
        /// </summary>
        public static Naturaleza Clasificar(string concepto, string tipoMovimiento)
        {
            // For a canonical concepto the written Tipo_Movimiento is ignored, even when it
            // contradicts the concepto.
            if (EsCanonico(concepto)) return Clasificar(concepto);

            string tipo = (tipoMovimiento ?? string.Empty).Trim();
            // The type text is trimmed and compared case-insensitively, so " abono " counts as
            // Abono.
            if (string.Equals(tipo, "Abono", System.StringComparison.OrdinalIgnoreCase))
                return Naturaleza.Abono;
            if (string.Equals(tipo, "Cargo", System.StringComparison.OrdinalIgnoreCase))
                return Naturaleza.Cargo;

            // Neither concepto nor type decides the sign here, so this always returns Cargo,
            // because the concepto is not canonical.
            return Clasificar(concepto);
        }

        /// <summary>
        /// Expresión T-SQL del signo: -1 para abonos, 0 para neutros y 1 para cargos; los conceptos
        /// no canónicos se deciden por el Tipo_Movimiento.
        ///
        /// <paramref name="colConcepto"/> y <paramref name="colTipo"/> llegan YA con su prefijo de
        /// tabla (p. ej. "m.Concepto"); no se les añade nada para evitar calificar dos veces.
        /// </summary>
        public static string ExpresionSignoSql(string colConcepto, string colTipo)
        {
            // The columns are interpolated as SQL text with no quoting. Callers must pass trusted
            // column expressions, never user input.
            string c = $"LTRIM(RTRIM(ISNULL({colConcepto}, '')))";
            string t = $"LTRIM(RTRIM(ISNULL({colTipo}, '')))";
            return
                $"CASE WHEN {c} IN (N'{Pago}', N'{ComplementoPago}', N'{NotaCredito}', N'{Bonificacion}', " +
                $"N'{OtrosAbonos}', N'{Descuento}', N'{Devolucion}') THEN -1 " +
                $"WHEN {c} IN (N'{VentaContado}', N'{PagoContado}') THEN 0 " +
                $"WHEN {c} IN (N'{Venta}', N'{SaldoInicial}', N'{OtrosCargos}') THEN 1 " +
                $"WHEN {t} = N'Abono' THEN -1 " +
                "ELSE 1 END";
        }

        /// <summary>
        /// Aporte al saldo de cada fila: el signo por su monto.
        /// </summary>
        public static string ExpresionSaldoSql(string colConcepto, string colTipo, string colMonto)
        {
            // A NULL amount contributes 0 instead of making the whole sum NULL. For example, an
            // Abono of 250 gives -1 * 250 = -250.
            return $"({ExpresionSignoSql(colConcepto, colTipo)}) * ISNULL({colMonto}, 0)";
        }

        /// <summary>
        /// Discrepancia entre el signo canónico y el texto del Tipo_Movimiento: 1 cuando un
        /// concepto que resta está marcado "Cargo", o uno que suma está marcado "Abono". No
        /// recalcula nada: sirve para que los informes puedan AVISAR de los documentos mal escritos.
        /// </summary>
        public static string ExpresionTipoContradiceSql(string colConcepto, string colTipo)
        {
            // The sign already reflects the canonical concepto. A mismatch can therefore only show
            // up for canonical rows, because for non-canonical rows the sign comes from the type
            // itself.
            string signo = ExpresionSignoSql(colConcepto, colTipo);
            string t = $"LTRIM(RTRIM(ISNULL({colTipo}, '')))";
            // The type is compared untrimmed-insensitive only as far as the database collation
            // allows. Neutral conceptos (sign 0) are never flagged.
            return $"CASE WHEN ({signo}) = -1 AND {t} = N'Cargo' THEN 1 " +
                $"WHEN ({signo}) = 1 AND {t} = N'Abono' THEN 1 ELSE 0 END";
        }

        /// <summary>Parte CARGO de una fila: su monto si el signo es positivo, 0 si no.</summary>
        public static string ExpresionCargoSql(string colConcepto, string colTipo, string colMonto)
        {
            // The zero is cast to DECIMAL(18,2) so both CASE branches share a numeric type when
            // the result is summed.
            return $"CASE WHEN ({ExpresionSignoSql(colConcepto, colTipo)}) = 1 " +
                $"THEN ISNULL({colMonto}, 0) ELSE CAST(0 AS DECIMAL(18,2)) END";
        }

        /// <summary>Parte ABONO de una fila: su monto si el signo es negativo, 0 si no.</summary>
        public static string ExpresionAbonoSql(string colConcepto, string colTipo, string colMonto)
        {
            return $"CASE WHEN ({ExpresionSignoSql(colConcepto, colTipo)}) = -1 " +
                $"THEN ISNULL({colMonto}, 0) ELSE CAST(0 AS DECIMAL(18,2)) END";
        }

        /// <summary>
        /// Filtro "mueve la deuda": excluye el signo 0 (Venta Contado / Pago Contado), que no tocan
        /// la deuda.
        /// </summary>
        public static string ExpresionMueveDeudaSql(string colConcepto, string colTipo)
        {
            // Signs -1 and 1 pass this filter. Only VentaContado and PagoContado, which have sign
            // 0, are excluded.
            return $"({ExpresionSignoSql(colConcepto, colTipo)}) <> 0";
        }

        /// <summary>
        /// Nuevo saldo de la cuenta del cliente tras registrar un movimiento, con la convención
        /// correcta (cargo suma, abono resta).
        /// </summary>
        public static decimal NuevoSaldo(decimal saldoAnterior, string concepto, decimal monto)
        {
            // This overload ignores Tipo_Movimiento. A non-canonical concepto is always added as a
            // cargo, unlike in Saldo, which uses the two-argument Clasificar.
            switch (Clasificar(concepto))
            {
                case Naturaleza.Abono:
                    return saldoAnterior - monto;
                case Naturaleza.Cargo:
                    return saldoAnterior + monto;
                // Neutral conceptos leave the balance unchanged. For example, 500 plus a
                // VentaContado of 200 stays 500.
                default:
                    return saldoAnterior;
            }
        }

        /// <summary>
        /// Saldo de una secuencia de movimientos, todos contra cero. Sirve para recalcular el saldo
        /// de una cuenta de forma determinista y sin depender de las filas que ya tuviera almacenadas.
        /// Solo computa los activos y clasifica con <see cref="Clasificar(string, string)"/>.
        /// </summary>
        public static decimal Saldo(IEnumerable<Movimiento> movimientos)
        {
            decimal saldo = 0;
            // A null sequence yields 0 instead of throwing.
            if (movimientos == null) return saldo;
            foreach (Movimiento m in movimientos)
            {
                // Inactive rows are skipped, so they contribute to neither the balance nor the
                // totals.
                if (!m.Activo) continue;
                switch (Clasificar(m.Concepto, m.TipoMovimiento))
                {
                    case Naturaleza.Abono:
                        saldo -= m.Monto;
                        // Neutral rows match no case and add nothing. For example, Venta 1000,
                        // Pago 300 and PagoContado 50 give 700.
                        break;
                    case Naturaleza.Cargo:
                        saldo += m.Monto;
                        break;
                }
            }
            return saldo;
        }

        /// <summary>
        /// Suma de los movimientos activos que se clasifican como cargo
        /// (ver <see cref="Clasificar(string, string)"/>).
        /// </summary>
        public static decimal TotalCargos(IEnumerable<Movimiento> movimientos)
        {
            decimal total = 0;
            if (movimientos == null) return total;
            foreach (Movimiento m in movimientos)
            {
                if (!m.Activo) continue;
                // Uses the same classification as Saldo, so Saldo == TotalCargos - TotalAbonos for
                // the same sequence.
                if (Clasificar(m.Concepto, m.TipoMovimiento) == Naturaleza.Cargo) total += m.Monto;
            }
            return total;
        }

        /// <summary>Suma de los movimientos activos que se clasifican como abono.</summary>
        public static decimal TotalAbonos(IEnumerable<Movimiento> movimientos)
        {
            decimal total = 0;
            if (movimientos == null) return total;
            foreach (Movimiento m in movimientos)
            {
                if (!m.Activo) continue;
                if (Clasificar(m.Concepto, m.TipoMovimiento) == Naturaleza.Abono) total += m.Monto;
            }
            return total;
        }

        /// <summary>
        /// Movimiento tal como existe en Movimiento_Cuentas_PorCobrar. El concepto manda y la
        /// columna Tipo_Movimiento solo complementa cuando el concepto no es canónico
        /// (ver <see cref="Clasificar(string, string)"/>).
        /// </summary>
        public readonly struct Movimiento
        {
            public string Concepto { get; }
            public decimal Monto { get; }
            public bool Activo { get; }

            /// <summary>
            /// Tipo_Movimiento tal como está escrito en la fila. Ver
            /// <see cref="Clasificar(string, string)"/>.
            /// </summary>
            public string TipoMovimiento { get; }

            public Movimiento(string concepto, decimal monto, bool activo = true)
                : this(concepto, monto, activo, null)
            {
            }

            public Movimiento(string concepto, decimal monto, bool activo, string tipoMovimiento)
            {
                // Nulls are stored as empty strings, so the classifiers never see a null from this
                // struct.
                Concepto = concepto ?? string.Empty;
                Monto = monto;
                Activo = activo;
                TipoMovimiento = tipoMovimiento ?? string.Empty;
            }
        }
    }
}
