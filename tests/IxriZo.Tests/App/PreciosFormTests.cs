using System;
using DevExpress.XtraEditors;
using IxriZo.Precios;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Precios: grupos de volumen y ofertas (sin base de datos).</summary>
    public class PreciosFormTests
    {
        // Job: ADM-19 Maintain price lists and update prices (volume groups)
        [Fact]
        public void GrupoVolumenSinMiembrosNoSeGuarda()
        {
            using var frm = new FrmGruposVolumen();
            Avisos(() => Mostrar(frm));
            Campo<TextEdit>(frm, "txtNombre").Text = "Mayoreo";
            var avisos = Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Grupos de volumen: Agregue al menos una familia, subfamilia, categoría, tipo o artículo que sume en el grupo." }, avisos);
        }

        // Job: ADM-20 Offers, A×B promotions, combos, packages
        [Fact]
        public void OfertaPideNombre()
        {
            using var sesion = ComoAdministrador();
            using var frm = new FrmOfertas();
            var avisos = Avisos(() => Llamar(frm, "btnGuardar_Click", null, EventArgs.Empty));
            Assert.Equal(new[] { "Validación: Ingrese el nombre de la oferta." }, avisos);
        }
    }
}
