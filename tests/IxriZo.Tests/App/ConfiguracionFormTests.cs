using IxriZo.Configuracion;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Configuración: las pantallas de conexión y de arranque.</summary>
    public class ConfiguracionFormTests
    {
        // Job: conexión a la base de datos (FrmCrearBaseDatos), sin servidor ni base no se guarda nada
        [Fact]
        public void CrearBaseDatosPideServidorYBase()
        {
            using var frm = Mostrar(new FrmCrearBaseDatos());
            Campo<DevExpress.XtraEditors.TextEdit>(frm, "txtServidor").Text = "";
            var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "btnGuardar").PerformClick());
            Assert.Equal(new[] { "Crear base de datos: Escriba el servidor y el nombre de la base de datos." }, avisos);
        }
    }
}
