using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Trazabilidad;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Trazabilidad: rollos de tela, lote y caducidad.</summary>
    public class TrazabilidadFormTests
    {
        // Job: ADM-14 Special stock units, fabric rolls (FrmCapturarMerma): la merma pide metros y motivo
        [Fact]
        public void MermaDeRolloPideMetrosYMotivo()
        {
            using var frm = Mostrar(new FrmCapturarMerma(new Lote { IdLote = 3, NumeroLote = "R-3", CantidadInicial = 50m, CantidadActual = 20m }));
            var metros = Campo<SpinEdit>(frm, "spnMetros");
            var motivo = Campo<ComboBoxEdit>(frm, "cboMotivo");
            var ok = Campo<SimpleButton>(frm, "btnOk");

            metros.Value = 0m;
            Assert.Equal(new[] { "Aviso: Los metros de merma deben ser mayores que cero." }, Avisos(() => ok.PerformClick()));
            metros.Value = 2.5m;
            motivo.Text = "  ";
            Assert.Single(Avisos(() => ok.PerformClick()), a => a.StartsWith("Falta el motivo: "));

            motivo.Text = "Punta dañada";
            Campo<MemoEdit>(frm, "memoDetalle").Text = "rota";
            Assert.Empty(Avisos(() => ok.PerformClick()));
            Assert.Equal((2.5m, "Punta dañada — rota", DialogResult.OK), (frm.Metros, frm.Motivo, frm.DialogResult));
        }

        // Job: ADM-38 Lot, expiry and serial-number tracking (captura de lote con caducidad)
        [Fact]
        public void LoteConCaducidadPideLoteYFecha()
        {
            using var frm = new FrmCapturarLote(manejaLote: true, manejaCaducidad: true, almacenDefault: "A1");
            Assert.Equal(new[] { "Requerido: Ingrese el número de lote." },
                Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));

            Campo<TextEdit>(frm, "txtLote").Text = "L-2207";
            // La pantalla propone una caducidad a un año; el usuario la borra.
            Campo<DateEdit>(frm, "dteCaducidad").EditValue = null;
            Assert.Equal(new[] { "Requerido: Ingrese la fecha de caducidad." },
                Avisos(() => Llamar(frm, "BtnAceptar_Click", null, EventArgs.Empty)));
        }
    }
}
