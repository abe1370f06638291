using IxriZo.Notificaciones;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Notificaciones y alertas al dueño.</summary>
    public class NotificacionesFormTests
    {
        // Job: ADM-35 Notifications and owner alerts: una regla con umbral negativo no se agrega
        [Fact]
        public void ReglaConUmbralNegativoNoSeAgrega()
        {
            FrmAlertasDueno frm = null;
            Avisos(() => frm = Mostrar(new FrmAlertasDueno()));
            using (frm)
            {
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtDestinatario").Text = "5512345678";
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtUmbral").Text = "-500";
                var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnAgregar").PerformClick());
                Assert.Equal(new[] { "Alertas al dueño: El umbral debe ser un monto válido (o dejarse vacío)." }, avisos);
            }
        }

        // Job: BG-03 Owner-alert dispatcher: el tipo del campanazo da el evento de vigilancia
        [Fact]
        public void EventoDeVigilanciaDelTipo()
        {
            Assert.Equal("VIG_STOCKBAJO", AlertasService.EventoDeVigilancia(" stock bajo "));
            Assert.Equal("VIG_OTRO", AlertasService.EventoDeVigilancia("  "));
        }
    }
}
