using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Las ventanas sueltas en la raíz de 001 (catálogos de alta rápida).</summary>
    public class RaizFormTests
    {
        // Job: ST-07 Choose a module: al iniciar la sesión arrancan en segundo plano los avisos (hora de la caja, licencia, cajas y usuarios repetidos…)
        [Fact]
        public void InicioDeSesionArrancaLosAvisos()
        {
            ModuleSelect.ReiniciarEntrada();
            ModuleSelect frm = null;
            using (ComoAdministrador())
                Avisos(() => frm = Mostrar(new ModuleSelect()));
            frm.Hide();
            frm.Dispose();
            var verificado = typeof(Program).Assembly.GetType("IxriZo.Configuracion.HoraCajaAviso")
                .GetField("_yaVerificado", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(1, (int)verificado.GetValue(null));
        }

        // Job: ADM-28 Maintain base catalogues (CategoriasMod): una categoría sin descripción no se agrega
        [Fact]
        public void CategoriaSinDescripcionNoSeAgrega()
        {
            CategoriasMod frm = null;
            Avisos(() => frm = Mostrar(new CategoriasMod()));
            using (frm)
            {
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "textEdit1").Text = "ABA";
                Campo<DevExpress.XtraEditors.TextEdit>(frm, "textEdit2").Text = "";
                var avisos = Avisos(() => Campo<DevExpress.XtraEditors.SimpleButton>(frm, "simpleButton1").PerformClick());
                Assert.Equal(new[] { "Error: Debe Capturar la Descripcion de la Categoria" }, avisos);
            }
        }
    }
}
