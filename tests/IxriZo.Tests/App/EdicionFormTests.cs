using IxriZo.Edicion;
using Xunit;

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
    }
}
