using System;
using DevExpress.XtraEditors;
using IxriZo.Farmacia;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Farmacia: médicos y recetas, libro de controlados (COFEPRIS).</summary>
    public class FarmaciaFormTests
    {
        // Job: ADM-39 Pharmacy prescriptions and doctors (alta de médico)
        [Fact]
        public void MedicoSinCedulaNoSeGuarda()
        {
            using var frm = new FrmMedicos();
            Campo<TextEdit>(frm, "_txtNombre").Text = "Laura";
            Campo<TextEdit>(frm, "_txtAPaterno").Text = "Méndez";
            Campo<TextEdit>(frm, "_txtCedula").Text = " ";
            Assert.Equal(new[] { "Validación: La cédula profesional es obligatoria." },
                Avisos(() => Llamar(frm, "BtnGuardar_Click", null, EventArgs.Empty)));
        }

        // Job: ADM-40 Controlled drugs and the COFEPRIS book (reporte del libro)
        [Fact]
        public void ReporteCofeprisRechazaPeriodoAlReves()
        {
            using var frm = new FrmReporteCOFEPRIS();
            Campo<DateEdit>(frm, "_dDesde").EditValue = new DateTime(2026, 3, 10);
            Campo<DateEdit>(frm, "_dHasta").EditValue = new DateTime(2026, 3, 1);
            Assert.Equal(new[] { "Fechas inválidas: La fecha 'Hasta' debe ser posterior a 'Desde'." },
                Avisos(() => Llamar(frm, "GenerarReporteAsync")));
            Assert.True(Campo<SimpleButton>(frm, "_btnBuscar").Enabled);
        }
    }
}
