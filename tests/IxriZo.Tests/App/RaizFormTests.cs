using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Las ventanas sueltas en la raíz de 001 (catálogos de alta rápida).</summary>
    public class RaizFormTests
    {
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
