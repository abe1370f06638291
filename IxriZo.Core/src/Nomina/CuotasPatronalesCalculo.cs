using System;
using System.Collections.Generic;

namespace IxriZo.Core.Nomina
{
    /// <summary>
    /// Calculo determinista de las cuotas patronales IMSS/Infonavit sobre la base SBC.
    /// Sin efectos secundarios. El redondeo a centavo se hace AQUI.
    /// </summary>
    public static class CuotasPatronalesCalculo
    {
        /// <summary>Cuota fija: porcentaje sobre 1 UMA por dia.</summary>
        public static readonly decimal PctCuotaFijaSobreUma = 20.40m;
        /// <summary>Excedente de SBC sobre 3 UMA (enfermedad y maternidad).</summary>
        public static readonly decimal PctExcedenteEnfermedad = 1.10m;
        /// <summary>Prestaciones en dinero.</summary>
        public static readonly decimal PctPrestacionesEnDinero = 0.70m;
        /// <summary>Gastos medicos pensionados.</summary>
        public static readonly decimal PctGastosMedicosPensionados = 1.05m;
        /// <summary>Invalidez y vida.</summary>
        public static readonly decimal PctInvalidezYVida = 1.75m;
        /// <summary>Guarderias y prestaciones sociales.</summary>
        public static readonly decimal PctGuarderias = 1.00m;
        /// <summary>Retiro.</summary>
        public static readonly decimal PctRetiro = 2.00m;
        /// <summary>Infonavit.</summary>
        public static readonly decimal PctInfonavit = 5.00m;
        /// <summary>Tope de la cuota en UMA (25 UMA por trabajador).</summary>
        public static readonly decimal TopeUma = 25m;
        /// <summary>Tasa de cesantia (3.150 %) cuando el SBC es &lt;= salario minimo, o antes de 2023.</summary>
        public static readonly decimal PctCesantiaSalarioMinimo = 3.150m;

        // Limites superiores de SBC/UMA para cada rango de la tabla de cesantia.
        private static readonly decimal[] LimitesUma =
            { 1.50m, 2.00m, 2.50m, 3.00m, 3.50m, 4.00m };

        // Tablas de cesantia 2023-2030: pct de cesantia segun rango de SBC/UMA.
        // El ultimo valor es para SBC/UMA > 4.00.
        private static readonly System.Collections.Generic.Dictionary<int, decimal[]> TablaCesantia = new()
        {
            [2023] = new decimal[] { 3.281m, 3.575m, 3.751m, 3.869m, 3.953m, 4.016m, 4.241m },
            [2024] = new decimal[] { 3.413m, 4.000m, 4.353m, 4.588m, 4.756m, 4.882m, 5.331m },
            [2025] = new decimal[] { 3.544m, 4.426m, 4.954m, 5.307m, 5.559m, 5.747m, 6.422m },
            [2026] = new decimal[] { 3.676m, 4.851m, 5.556m, 6.026m, 6.361m, 6.613m, 7.513m },
            [2027] = new decimal[] { 3.807m, 5.276m, 6.157m, 6.745m, 7.164m, 7.479m, 8.603m },
            [2028] = new decimal[] { 3.939m, 5.701m, 6.759m, 7.464m, 7.967m, 8.345m, 9.694m },
            [2029] = new decimal[] { 4.070m, 6.126m, 7.360m, 8.183m, 8.770m, 9.211m, 10.784m },
            [2030] = new decimal[] { 4.202m, 6.552m, 7.962m, 8.902m, 9.573m, 10.077m, 11.875m },
        };

        /// <summary>Tasa de cesantía en edad avanzada y vejez aplicable (pct, ej. 4.16 = 4.16%).</summary>
        public static decimal TasaCesantiaYVejez(int anio, decimal sbcDiario, decimal uma, decimal salarioMinimo)
        {
            // Years before 2023 take the flat minimum rate, whatever the salary.
            if (anio < 2023)
                return PctCesantiaSalarioMinimo;  // fallback pre-reforma

            // SBC <= Salario Mínimo → tasa mínima del 3.150% siempre
            if (salarioMinimo > 0m && sbcDiario <= salarioMinimo)
                return PctCesantiaSalarioMinimo;

            // Years after 2030 reuse the 2030 row, so no year from 2023 onward is missing from the
            // table.
            var tabla = TablaCesantia[Math.Min(anio, 2030)];
            // With no UMA the ratio cannot be computed, so the highest bracket's rate is used.
            if (uma <= 0m) return tabla[^1]; // sin UMA, asume más alto disponible

            // The ratio picks the bracket, with upper limits inclusive. For example, an SBC of 250
            // with a UMA of 100 gives 2.5 UMA and falls in the third bracket (index 2), which is
            // 4.954 in 2025.
            decimal umasSbc = sbcDiario / uma;
            for (int i = 0; i < LimitesUma.Length; i++)
            {
                if (umasSbc <= LimitesUma[i]) return tabla[i];
            }
            // Reached only when the ratio is above 4.00 UMA, which takes the seventh table value.
            return tabla[^1];
        }

        /// <summary>
        /// <paramref name="sbcDiario"/> es el salario base de cotizacion diario.
        /// <paramref name="uma"/> es la UMA DIARIA vigente en el periodo (no mensual).
        /// Cada cuota = (SBC o excedente) * diasCotizados * pct. <paramref name="primaRiesgoPct"/>
        /// es la prima de riesgo del patron en porcentaje (ej. 1.25 = 1.25%; 0 si no se captura).
        /// <paramref name="anio"/> determina la tabla de cesantía (2023+ gradual).
        /// <paramref name="salarioMinimo"/> umbral para tasa mínima (SBC ≤ SM).
        /// </summary>
        public static CuotasPatronales Calcular(decimal sbcDiario, decimal uma, int diasCotizados,
            decimal primaRiesgoPct, int anio, decimal salarioMinimo)
        {
            // Returns the zero-valued struct, with every contribution at zero, when there is no
            // salary, no days, or no UMA. This also keeps the division by UMA in the rate lookup
            // from seeing zero.
            if (sbcDiario <= 0m || diasCotizados <= 0 || uma <= 0m) return default;

            // SBC se limita a 25 UMA por trabajador (tope IMSS para cuotas).
            decimal sbcTope = Math.Min(sbcDiario, TopeUma * uma);
            // Excedente de enfermedad y maternidad: solo si supera 3 UMA.
            decimal excedente = Math.Max(0m, sbcTope - 3m * uma);

            // The percentage is divided by 100, so 1.10 means 1.10%. For example, an excedente of
            // 50 over 30 days at 1.10% gives 16.50.
            decimal Pct(decimal baseDiaria, decimal pct) =>
                R(baseDiaria * diasCotizados * pct / 100m);

            // Cuota fija is based on the UMA rather than the SBC, so it is charged even when the
            // salary is low. Cesantia receives the capped SBC, so the 25 UMA cap also limits the
            // bracket. A negative risk premium is treated as zero.
            return new CuotasPatronales(
                CuotaFijaEnfermedad: Pct(uma, PctCuotaFijaSobreUma),
                ExcedenteEnfermedad: Pct(excedente, PctExcedenteEnfermedad),
                PrestacionesEnDinero: Pct(sbcTope, PctPrestacionesEnDinero),
                GastosMedicosPensionados: Pct(sbcTope, PctGastosMedicosPensionados),
                InvalidezYVida: Pct(sbcTope, PctInvalidezYVida),
                RiesgosDeTrabajo: Pct(sbcTope, Math.Max(0m, primaRiesgoPct)),
                Guarderias: Pct(sbcTope, PctGuarderias),
                Retiro: Pct(sbcTope, PctRetiro),
                CesantiaYVejez: Pct(sbcTope, TasaCesantiaYVejez(anio, sbcTope, uma, salarioMinimo)),
                Infonavit: Pct(sbcTope, PctInfonavit));
        }

        /// <summary>
        /// Rounds each contribution to cents separately, with half-cent values going up in
        /// magnitude, so 12.345 becomes 12.35. Totals summed from these parts can differ by a cent
        /// from rounding the sum once.
        /// </summary>
        private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    }
}
