using System;
using System.IO;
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

        // Job: ADM-42 Bank reconciliation (leer el estado de cuenta del banco antes de importarlo)
        [Fact]
        public void EstadoDeCuentaSeLeeConLoQueEntraYLoQueNo()
        {
            var archivo = Path.Combine(Path.GetTempPath(), "t10-estado-cuenta.csv");
            File.WriteAllText(archivo,
                "Fecha,Concepto,Cargo,Abono\n" +
                "03/02/2026,Depósito en efectivo,,1500.50\n" +
                "04/02/2026,Comisión por manejo,35.00,\n" +
                "31/02/2026,Fecha imposible,10.00,\n");
            try
            {
                using var frm = new FrmImportarEstadoCuenta(3);
                Campo<ButtonEdit>(frm, "_btnArchivo").Text = archivo;
                Llamar(frm, "Leer");
                var avisos = Campo<LabelControl>(frm, "_lblAvisos").Text;
                Assert.StartsWith("2 movimiento(s) se pueden importar: entraron $ 1,500.50 y salieron $ 35.00.", avisos);
                Assert.Contains("1 renglón(es) no entran", avisos);
                Assert.True(Campo<SimpleButton>(frm, "_btnImportar").Enabled);
            }
            finally { File.Delete(archivo); }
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
