using System.Reflection;
using DevExpress.XtraEditors;
using IxriZo.Edicion;
using IxriZo.Edicion.Personalizadas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Edición genérica de catálogos: los campos que arma el editor y su revisión antes de guardar.</summary>
    public class EdicionFormTests
    {
        // Job: ADM-28 Maintain base catalogues (un dato obligatorio vacío no se guarda)
        [Fact]
        public void CampoObligatorioVacioSeMarcaYElOpcionalNo()
        {
            var nombre = CatalogoCampo.Crear(new CatalogoColumna { Nombre = "NombreComercial", TipoSql = "nvarchar", Longitud = 80 });
            Assert.Equal("Nombre comercial", nombre.Etiqueta);
            Assert.False(nombre.Revisar());
            Assert.Equal("Capture nombre comercial.", nombre.Editor.ErrorText);

            nombre.Editor.EditValue = " Abarrotes Lupita ";
            Assert.True(nombre.Revisar());
            Assert.Equal("Abarrotes Lupita", nombre.Valor());

            var notas = CatalogoCampo.Crear(new CatalogoColumna { Nombre = "Observaciones", TipoSql = "nvarchar", Longitud = 200, AceptaNulo = true });
            Assert.True(notas.Revisar());
            Assert.Equal(System.DBNull.Value, notas.Valor());
        }

        // Job: ADM-07 Maintain suppliers (alta de proveedor: clave, y el número fiscal del extranjero para la DIOT)
        [Fact]
        public void ProveedorSinClaveOExtranjeroSinNumeroFiscalNoSeGuarda()
        {
            using var frm = new FrmProveedores();
            // La columna de clave la halla Load en la base; aquí se da por existente.
            typeof(FrmProveedores).GetField("_colClave", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(frm, "Clave");
            Campo<TextEdit>(frm, "txtNombre").Text = "Distribuidora del Norte";
            Assert.Equal(new[] { "Validación: Ingrese la clave del proveedor." }, Avisos(() => Llamar(frm, "Guardar")));

            Campo<TextEdit>(frm, "txtClave").Text = "DN01";
            // La columna de residencia fiscal la halla Load en la base; aquí se da por existente.
            typeof(FrmProveedores).GetField("_colResidencia", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(frm, "ResidenciaFiscal");
            Campo<LookUpEdit>(frm, "lueResidenciaFiscal").EditValue = "usa";
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Guardar")));
            Assert.StartsWith("Validación: Un proveedor extranjero necesita su número de identificación fiscal", aviso);
        }

        // Job: ADM-07 Maintain suppliers (una base sin columna de clave oculta el campo: no se pide clave)
        [Fact]
        public void ProveedorEnBaseSinColumnaClaveNoPideClave()
        {
            using var frm = new FrmProveedores();
            typeof(FrmProveedores).GetField("_colResidencia", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(frm, "ResidenciaFiscal");
            Campo<TextEdit>(frm, "txtNombre").Text = "Distribuidora del Norte";
            Campo<LookUpEdit>(frm, "lueResidenciaFiscal").EditValue = "usa";
            var aviso = Assert.Single(Avisos(() => Llamar(frm, "Guardar")));
            Assert.StartsWith("Validación: Un proveedor extranjero", aviso);
        }
    }
}
