using System;
using DevExpress.XtraEditors;
using IxriZo.CuentasPorPagar;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Cuentas por pagar: documentos por vencer, pagos, notas de crédito, estados de cuenta.</summary>
    public class CuentasPorPagarFormTests
    {
        // Job: ADM-10 Manage accounts payable: un periodo de vencimiento al revés no se consulta, y sin documento no se paga
        [Fact]
        public void PeriodoDeVencimientoAlRevesYPagoSinDocumentoSeRechazan()
        {
            FrmCuentasPorPagar frm = null;
            Avisos(() => frm = Mostrar(new FrmCuentasPorPagar()));
            using var _ = frm;
            Campo<CheckEdit>(frm, "chkFiltrarVenc").Checked = true;
            Campo<DateEdit>(frm, "dDesde").EditValue = new DateTime(2024, 3, 31);
            Campo<DateEdit>(frm, "dHasta").EditValue = new DateTime(2024, 3, 1);

            var avisos = Avisos(() => Llamar(frm, "CargarDocumentosAsync"));
            avisos.AddRange(Avisos(() => Llamar(frm, "BtnPagar_Click", null, EventArgs.Empty)));

            Assert.Equal(new[]
            {
                "Cuentas por Pagar: La fecha «hasta» es anterior a «Vencen desde». Corrija el periodo y vuelva a presionar Consultar.",
                "Cuentas por Pagar: Seleccione un documento para aplicar el pago.",
            }, avisos);
        }
    }
}
