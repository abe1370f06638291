using System;
using DevExpress.XtraEditors;
using IxriZo.Trazabilidad;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Trazabilidad: captura de lote y caducidad.</summary>
    public class TrazabilidadFormTests
    {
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
