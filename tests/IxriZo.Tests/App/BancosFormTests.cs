using System;
using DevExpress.XtraEditors;
using IxriZo.Bancos;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Bancos: cheques y saldo de recargas.</summary>
    public class BancosFormTests
    {
        // Job: ADM-41 Bank accounts, cheques and deposits (cancelar un cheque pide motivo)
        [Fact]
        public void CancelarChequeSinMotivoNoProcede()
        {
            using var frm = new FrmCancelarCheque(12);
            Campo<MemoEdit>(frm, "_memoMotivo").Text = "  ";
            Assert.Equal(new[] { "Cancelar cheque: Escriba el motivo de la cancelación: queda en el cheque y en su bitácora." },
                Avisos(() => Llamar(frm, "BtnCancelar_Click", null, EventArgs.Empty)));
        }

        // Job: ADM-43 Top-up balance purchases and their reconciliation (ajuste con póliza preliminar)
        [Fact]
        public void AjusteDeSaldoDeRecargasSinMotivoNoSeGuarda()
        {
            using var frm = new FrmAjusteSaldoRecargas(4, -150.456m);
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));
            Assert.StartsWith("Póliza preliminar del ajuste: Escriba el motivo del ajuste", aviso);
        }
    }
}
