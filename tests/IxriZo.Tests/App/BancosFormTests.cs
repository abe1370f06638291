using System;
using System.Linq;
using System.Reflection;
using IxriZo.Bancos;
using Xunit;

namespace IxriZo.Tests.App
{
    /// <summary>Bancos: cuentas, cheques, depósitos, conciliación y el saldo de recargas.</summary>
    public class BancosFormTests
    {
        // Job: ADM-43 Top-up balance purchases: lo que el proveedor reporta de cada depósito avisado, dicho para el negocio
        [Fact]
        public void EstadoDelDepositoAvisadoSeDiceEnPalabrasDelNegocio()
        {
            var texto = typeof(FrmComprasSaldoRecargas).GetMethod("TextoAviso", BindingFlags.Static | BindingFlags.NonPublic);
            string Texto(string estatus, string solicitud, string motivo) =>
                (string)texto.Invoke(null, new object[] { new IxriZo.Recargas.DepositoEmidaService.Aviso(1, solicitud, estatus, motivo, new DateTime(2024, 3, 1)) });

            Assert.Equal(new[]
            {
                "En revisión (solicitud 123)",
                "Aplicado (solicitud 123)",
                "Rechazado (solicitud 123): Referencia inválida",
                "No aceptado: Falta la ficha",
                "Ya avisado",
                "pending (solicitud 9)",
            }, new[]
            {
                Texto("submitted", "123", ""),
                Texto("APPROVED", "123", ""),
                Texto("REJECTED", "123", "Referencia inválida"),
                Texto("NO ACEPTADO", "123", "Falta la ficha"),
                Texto("YA AVISADO", "", ""),
                Texto("pending", "9", ""),
            });
        }
    }
}
