using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Security;
using IxriZo.Security;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Seguridad: inicio de sesión, autorización de supervisor y puestos.</summary>
    public class SecurityFormTests
    {
        // Job: ST-06 Sign in: sin nombre de usuario no se intenta entrar
        [Fact]
        public void LoginPideElUsuario()
        {
            using var frm = Mostrar(new IxriZoLogin());
            Campo<TextEdit>(frm, "txtUsuario").Text = "  ";
            Campo<TextEdit>(frm, "txtPassword").Text = "secreto";
            var avisos = Avisos(() => Campo<SimpleButton>(frm, "simpleButton1").PerformClick());
            Assert.Equal(new[] { "Requerido: Ingrese su nombre de usuario." }, avisos);
            Assert.Null(Program.UsuarioActual);
        }

        // Job: ST-06 forced password change: la confirmación distinta no se guarda
        [Fact]
        public void CambioDeContrasenaPideConfirmacionIgual()
        {
            using var frm = Mostrar(new FrmCambioPasswordForzado(7, "ana"));
            Campo<TextEdit>(frm, "txtNueva").Text = "Nueva#2024";
            Campo<TextEdit>(frm, "txtConfirma").Text = "nueva#2024";
            Campo<SimpleButton>(frm, "btnGuardar").PerformClick();
            Assert.Equal("Las contraseñas no coinciden.", Campo<LabelControl>(frm, "lblError").Text);
            Assert.Equal(DialogResult.None, frm.DialogResult);
        }

        // Job: ST-08 Authorise a restricted action as supervisor: sin usuario y contraseña no se valida
        [Fact]
        public void SupervisorPideUsuarioYContrasena()
        {
            bool consultado = false;
            using var frm = Mostrar(new FrmSupervisorAuth("Cancelar venta", "PERMISO", "FUNC_VENTA_CANCELAR", (_, _) => consultado = true));
            Campo<TextEdit>(frm, "txtUsuario").Text = "super";
            Campo<SimpleButton>(frm, "btnAceptar").PerformClick();
            Assert.Equal("Capture el usuario y la contraseña del supervisor.", Campo<LabelControl>(frm, "lblError").Text);
            Assert.False(consultado);
            Assert.Null(frm.IdUsuarioAutorizante);
        }

        // Job: ADM-30 Manage users, job roles and permissions: un puesto nuevo no repite el nombre de otro
        [Fact]
        public void PuestoNuevoNoRepiteNombre()
        {
            using var frm = new FrmNuevoPuesto();
            frm.Preparar(new[] { new PuestosService.PuestoResumen(3, "Cajero", "CAJERO", null, true, 2) }, new[] { "Vendedor" });
            Mostrar(frm);
            Campo<TextEdit>(frm, "txtNombre").Text = " cajero ";
            Campo<SimpleButton>(frm, "btnAceptar").PerformClick();
            Assert.Equal("Ya existe un puesto llamado «Cajero».", Campo<LabelControl>(frm, "lblError").Text);
            Assert.Equal(DialogResult.None, frm.DialogResult);
        }

        // Job: ST-06 failed attempts lock the account: al quinto fallo la cuenta queda bloqueada 15 minutos y luego se libera
        [Fact]
        public void CincoFallosBloqueanQuinceMinutos()
        {
            var reloj = BloqueoIntentosLogin.RelojUtc;
            var ahora = new System.DateTime(2024, 5, 1, 12, 0, 0, System.DateTimeKind.Utc);
            try
            {
                BloqueoIntentosLogin.RelojUtc = () => ahora;
                for (int i = 1; i < BloqueoIntentosLogin.MaxIntentos; i++)
                    Assert.Equal((i, false, BloqueoIntentosLogin.MaxIntentos - i), BloqueoIntentosLogin.RegistrarFallo("Prueba.Bloqueo"));
                Assert.False(BloqueoIntentosLogin.EstaBloqueado("prueba.bloqueo", out _));
                Assert.True(BloqueoIntentosLogin.RegistrarFallo(" PRUEBA.BLOQUEO ").Bloqueado);
                Assert.True(BloqueoIntentosLogin.EstaBloqueado("prueba.bloqueo", out int minutos));
                Assert.Equal(15, minutos);
                ahora = ahora.AddMinutes(15);
                Assert.False(BloqueoIntentosLogin.EstaBloqueado("prueba.bloqueo", out _));
            }
            finally
            {
                BloqueoIntentosLogin.RelojUtc = reloj;
                BloqueoIntentosLogin.Limpiar("prueba.bloqueo");
            }
        }

        // Job: ST-07 Choose a module to work in: el mesero que sólo atiende mesas entra directo al restaurante
        [Fact]
        public void MeseroSoloDeMesasEntraDirectoAlRestaurante()
        {
            var directo = EntradaModulos.Decidir(esMesero: true, esAdmin: false,
                new[] { EntradaModulos.Modulo.Restaurante, EntradaModulos.Modulo.Kiosko });
            Assert.Equal(EntradaModulos.Destino.RestauranteDirecto, directo.Destino);
            Assert.True(EntradaModulos.VuelveAlLoginAlCerrar(directo));
            Assert.Equal(EntradaModulos.Destino.Selector, EntradaModulos.Decidir(true, false,
                new[] { EntradaModulos.Modulo.Restaurante, EntradaModulos.Modulo.PuntoVenta }).Destino);
            Assert.Equal(EntradaModulos.Destino.SelectorVacio, EntradaModulos.Decidir(true, true, new EntradaModulos.Modulo[0]).Destino);
        }
    }
}
