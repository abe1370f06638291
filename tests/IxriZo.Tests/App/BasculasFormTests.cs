using System.Data;
using System.Reflection;
using IxriZo.Basculas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Básculas: números de PLU de los artículos pesables.</summary>
    public class BasculasFormTests
    {
        // Job: ADM-29 Set up labelling scales and PLU codes (FrmBasculaPlu): PLU fuera de 1–99999 no se guarda
        [Fact]
        public void PluFueraDeRangoNoSeGuarda()
        {
            using (ComoAdministrador())
            {
                using var frm = new FrmBasculaPlu();
                var t = new DataTable();
                t.Columns.Add("IdArticulo", typeof(int));
                t.Columns.Add("NumPlu", typeof(int));
                t.Columns.Add("Articulo", typeof(string));
                t.Rows.Add(1, 12, "Queso");
                t.Rows.Add(2, 100000, "Jamón");
                Poner(frm, "_dt", t);
                Poner(frm, "_catalogoLeido", true);
                var avisos = Avisos(() => Llamar(frm, "Guardar"));
                Assert.Equal(new[] { "Número fuera de rango: El número de PLU 100000 de «Jamón» está fuera del rango 1–99999. Corríjalo y vuelva a guardar; no se guardó nada." }, avisos);
            }
        }
    }
}
