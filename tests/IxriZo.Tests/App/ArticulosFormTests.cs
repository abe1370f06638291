using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Fiscal;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Artículos: variantes, claves SAT por unidad y actualización de precios.</summary>
    public class ArticulosFormTests
    {
        // Job: ADM-16 Maintain the article master, variants (FrmGenerarVariantes): sin artículo base no hay previa
        [Fact]
        public void VariantesPidenArticuloBase()
        {
            using var frm = Mostrar(new FrmGenerarVariantes());
            Campo<TextEdit>(frm, "txtEje1").Text = "Nike, Puma";
            var avisos = Avisos(() => Campo<SimpleButton>(frm, "btnPrevia").PerformClick());
            Assert.Equal(new[] { "Generar artículos: Capture la clave del artículo base." }, avisos);
            Assert.False(Campo<SimpleButton>(frm, "btnCrear").Enabled);
        }

        // Job: ADM-17 SAT keys (FrmClaveUnidadSat): qué artículos adoptan la clave de su unidad
        [Fact]
        public void ClaveSatDeLaUnidadSoloDondeSeAdopta()
        {
            using var frm = new FrmClaveUnidadSat();
            Campo<System.Collections.Generic.List<ClaveUnidadSatService.Fila>>(frm, "_filas").AddRange(new[]
            {
                new ClaveUnidadSatService.Fila { IdArticulo = 1, ClaveArticulo = "", ClaveUnidad = "KGM", Caso = ClaveUnidadCaso.Adoptable },
                new ClaveUnidadSatService.Fila { IdArticulo = 2, ClaveArticulo = "H87", ClaveUnidad = "KGM", Caso = ClaveUnidadCaso.DefaultH87 },
                new ClaveUnidadSatService.Fila { IdArticulo = 3, ClaveArticulo = "XBX", ClaveUnidad = "KGM", Caso = ClaveUnidadCaso.Divergente },
            });
            Poner(frm, "_leido", true);
            var h87 = Campo<CheckEdit>(frm, "chkIncluirH87");
            var info = Campo<LabelControl>(frm, "lblInfo");
            DataTable Tabla() => (DataTable)Campo<DevExpress.XtraGrid.GridControl>(frm, "grid").DataSource;

            Campo<CheckEdit>(frm, "chkSoloPendientes").Checked = false;
            h87.Checked = false;
            Llamar(frm, "Pintar");
            Assert.Equal("Se escribirían 1 artículo(s).", info.Text);
            Assert.Equal(new object[] { "KGM", "H87", "XBX" }, new[] { Tabla().Rows[0]["Quedaría"], Tabla().Rows[1]["Quedaría"], Tabla().Rows[2]["Quedaría"] });

            h87.Checked = true;
            Llamar(frm, "Pintar");
            Assert.Equal("Se escribirían 2 artículo(s).", info.Text);
            Assert.Equal("KGM", Tabla().Rows[1]["Quedaría"]);
        }

        // Job: ADM-19 Maintain price lists and update prices (FrmActualizarPreciosMasivo): el precio nuevo
        [Fact]
        public void PrecioNuevoPorPorcentajeMontoYRedondeo()
        {
            using var frm = new FrmActualizarPreciosMasivo();
            var valor = Campo<SpinEdit>(frm, "_spnValor");
            var tipo = Campo<RadioGroup>(frm, "_rgTipo");
            var redondeo = Campo<ComboBoxEdit>(frm, "_cmbRedondeo");
            decimal Nuevo(decimal actual) => (decimal)Llamar(frm, "CalcularNuevo", actual);

            tipo.EditValue = "PCT"; valor.EditValue = 10m;
            redondeo.SelectedIndex = 0; Assert.Equal(13.75m, Nuevo(12.50m));
            redondeo.SelectedIndex = 1; Assert.Equal(14m, Nuevo(12.50m));
            redondeo.SelectedIndex = 2; Assert.Equal(110.90m, Nuevo(100m));
            redondeo.SelectedIndex = 3; Assert.Equal(13.50m, Nuevo(12.50m));

            tipo.EditValue = "MONTO"; valor.EditValue = -150m; redondeo.SelectedIndex = 0;
            Assert.Equal(0m, Nuevo(100m));
            valor.EditValue = 5m;
            Assert.Equal(105m, Nuevo(100m));
        }

        // Job: ADM-19 Maintain price lists and update prices (FrmActualizarPreciosMasivo): un artículo sin precio no recibe centavos del redondeo
        [Fact]
        public void RedondeoNoLeDaPrecioAUnArticuloSinPrecio()
        {
            using var frm = new FrmActualizarPreciosMasivo();
            Campo<RadioGroup>(frm, "_rgTipo").EditValue = "PCT";
            Campo<SpinEdit>(frm, "_spnValor").EditValue = 10m;
            Campo<ComboBoxEdit>(frm, "_cmbRedondeo").SelectedIndex = 2;
            Assert.Equal(0m, (decimal)Llamar(frm, "CalcularNuevo", 0m));
        }

        // Job: ADM-19 Maintain price lists and update prices (FrmModuloPrecios): el archivo importado con coma decimal, como la del usuario
        [Fact]
        public void ImportarPreciosLeeLaComaDecimal()
        {
            var antes = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
            try
            {
                var args = new object[] { "1,50", null };
                var ok = (bool)typeof(FrmModuloPrecios).GetMethod("TryDec", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                Assert.True(ok);
                Assert.Equal(1.50m, (decimal)args[1]);
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = antes; }
        }

        // Job: ADM-16 Maintain the article master (AltaRapidaArticuloFrm): campos adicionales que no se pudieron leer no se guardan en blanco
        [Fact]
        public void CamposAdicionalesSinLeerNoSeGuardanEnBlanco()
        {
            // Sin servidor la ficha no se construye: sólo se arman sus campos adicionales.
            var frm = (AltaRapidaArticuloFrm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(AltaRapidaArticuloFrm));
            System.GC.SuppressFinalize(frm);
            Poner(frm, "_camposAdic", new List<DefinicionCampoArticulo> { new DefinicionCampoArticulo { Id = 7, Nombre = "Color", Activo = true } });
            Poner(frm, "_editoresCampoAdic", new Dictionary<int, BaseEdit> { [7] = new TextEdit() });

            Llamar(frm, "CargarCamposAdicionales", 5);
            var args = new object[] { null };
            Assert.True((bool)Llamar(frm, "ValidarCamposAdicionales", args));
            Assert.Empty((Dictionary<int, string>)args[0]);
        }
    }
}
