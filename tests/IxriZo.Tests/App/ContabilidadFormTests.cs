using System.Linq;
using System.Xml.Linq;
using IxriZo.Contabilidad;
using IxriZo.Core.Contabilidad;
using DevExpress.XtraEditors;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Contabilidad: pólizas, catálogos, reportes y lo que se entrega al SAT.</summary>
    public class ContabilidadFormTests
    {
        // Job: CNT-05 Tax compliance (e-accounting and submissions): catálogo de cuentas del Anexo 24
        [Fact]
        public void CatalogoAnexo24LlevaNivelPadreYNaturalezaYPideCodigoAgrupador()
        {
            var envio = new EnvioContabilidad("eku9003173c9", 2024, 3, TipoEnvioContabilidad.Normal);
            var cuentas = new[]
            {
                new CuentaBalanza("102", "Bancos", NaturalezaCuenta.Deudora, CodigoAgrupador: "102"),
                new CuentaBalanza("102-01-003", "Banco del Norte", NaturalezaCuenta.Deudora, CodigoAgrupador: "102.01"),
                new CuentaBalanza("201", "Proveedores", NaturalezaCuenta.Acreedora, CodigoAgrupador: "201"),
            };

            var archivo = AnexoVeinticuatroXml.Catalogo(envio, cuentas);

            Assert.Equal("EKU9003173C9202403CT.xml", archivo.NombreArchivo);
            var raiz = XDocument.Parse(archivo.Xml).Root;
            Assert.Equal(new[] { "1.3", "EKU9003173C9", "03", "2024" }, new[] { "Version", "RFC", "Mes", "Anio" }.Select(a => (string)raiz.Attribute(a)));
            var ctas = raiz.Elements().ToList();
            Assert.Null(ctas[0].Attribute("SubCtaDe"));
            // 102-01 no está en el catálogo: la subcuenta cuelga de la mayor más cercana que sí está.
            Assert.Equal(new[] { "102.01", "102-01-003", "102", "3", "D" }, new[] { "CodAgrup", "NumCta", "SubCtaDe", "Nivel", "Natur" }.Select(a => (string)ctas[1].Attribute(a)));
            Assert.Equal("A", (string)ctas[2].Attribute("Natur"));

            var sinAgrupador = AnexoVeinticuatroXml.Catalogo(envio, cuentas.Append(new CuentaBalanza("401", "Ventas", NaturalezaCuenta.Acreedora)));
            Assert.False(sinAgrupador.Generado);
            Assert.Contains("401", sinAgrupador.Motivo);
            Assert.False(AnexoVeinticuatroXml.Catalogo(envio with { Rfc = "ABC" }, cuentas).Generado);
        }

        // Job: CNT-05 Tax compliance (annual ISR): una partida de la conciliación fiscal pide concepto, importe positivo y motivo
        [Fact]
        public void PartidaDeConciliacionSinImporteNoSeAgrega()
        {
            using var frm = Mostrar(new FrmPartidaConciliacion { IdRazonSocial = 1, Ejercicio = 2024 });
            Campo<TextEdit>(frm, "txtConcepto").Text = "Multas";
            Campo<MemoEdit>(frm, "memoMotivo").Text = "No deducible";
            Campo<SpinEdit>(frm, "spnImporte").EditValue = -50m;

            var avisos = Avisos(() => Campo<SimpleButton>(frm, "btnAceptar").PerformClick());

            Assert.Equal(new[] { "Partida de la conciliación fiscal: Capture el concepto, un importe mayor que cero y el motivo." }, avisos);
            Assert.NotEqual(System.Windows.Forms.DialogResult.OK, frm.DialogResult);
        }
    }
}
