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

        // Job: ADM-39 Pharmacy prescriptions and doctors (consulta de recetas): si la receta no se puede leer se avisa y no se surte
        [Fact]
        public void RecetaQueNoSePuedeLeerSeAvisaSinTronar()
        {
            using var frm = new FrmRecetas();
            var surtir = Campo<SimpleButton>(frm, "_btnSurtir");
            var avisos = Avisos(() =>
            {
                // Al llegar la lista, la fila enfocada se lee de la base, que aquí no contesta.
                Campo<DevExpress.XtraGrid.GridControl>(frm, "_gridCons").DataSource =
                    new System.Collections.Generic.List<Receta> { new Receta { IdReceta = 1, Estado = "PENDIENTE" } };
                var hasta = DateTime.Now.AddMinutes(2);
                while (surtir.Enabled && DateTime.Now < hasta) System.Windows.Forms.Application.DoEvents();
                for (hasta = DateTime.Now.AddSeconds(5); DateTime.Now < hasta;) System.Windows.Forms.Application.DoEvents();
            });
            Assert.NotEmpty(avisos);
            Assert.All(avisos, a => Assert.StartsWith("Error: Error al cargar la receta:", a));
            Assert.False(surtir.Enabled);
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
