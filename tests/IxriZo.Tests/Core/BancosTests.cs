/*
 * Tests the cheque-issue rules in ChequeReglas. A shared request builder feeds ValidarEmision with
 * one field changed per case, and SiguienteTrasEmitir is checked for how the chequebook counter
 * moves forward.
 */
using IxriZo.Core.Bancos;
using Xunit;

namespace IxriZo.Tests.Core
{
    /// <summary>Bancos: emisión de cheques y su consecutivo.</summary>
    public class BancosTests
    {
        /// <summary>
        /// Builds a request that passes by default: amount 500 and cheque 105. The account currency
        /// is lowercase "mxn" against "MXN", so the passing case also expects the currency match to
        /// ignore case.
        /// </summary>
        private static ChequeReglas.SolicitudEmision Solicitud(decimal importe = 500m, int numero = 105, string monedaCuenta = "mxn") =>
            new ChequeReglas.SolicitudEmision(true, false, true, false, true, true, monedaCuenta, "MXN", importe, "Proveedor SA",
                numero, false, true, false);

        // Job #80: Bank accounts, statements, cheques, treasury and payroll dispersion files
        [Fact]
        public void EmisionChequeConSaltoDeChequera()
        {
            // The second argument, 101, is the next number the chequebook expects, so issuing 105
            // opens a gap.
            var v = ChequeReglas.ValidarEmision(Solicitud(), 101);

            Assert.True(v.Procede);                          // el salto solo advierte
            Assert.Contains("Se saltan 4", v.Advertencias.Single()); // 101..104
            Assert.Equal(106, ChequeReglas.SiguienteTrasEmitir(105, 101));
            Assert.Equal(101, ChequeReglas.SiguienteTrasEmitir(90, 101)); // nunca baja
        }

        [Fact]
        public void Cheque_ImporteCeroMonedaYNumeroInvalido()
        {
            // Each case breaks only one field of an otherwise valid request.
            Assert.False(ChequeReglas.ValidarEmision(Solicitud(importe: 0m), null).Procede);
            Assert.False(ChequeReglas.ValidarEmision(Solicitud(monedaCuenta: "USD"), null).Procede);
            Assert.False(ChequeReglas.ValidarEmision(Solicitud(numero: 0), null).Procede);
        }
    }
}
