/*
 * Drives two label screens through their private members. The print screen turns the selected rows
 * into a per-article copy count that depends on the chosen quantity mode. The design screen keeps
 * its price-type checkbox and the selected template element consistent when the field combo
 * changes.
 */
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Core.Etiquetas;
using IxriZo.Etiquetas;
using Xunit;
using static IxriZo.Tests.App.Ventanas;

namespace IxriZo.Tests.App
{
    /// <summary>Etiquetas: cuántas etiquetas salen de cada artículo.</summary>
    public class EtiquetasFormTests
    {
        // Job: ADM-18 Print shelf / product labels (FrmImpresionEtiquetas): copias por artículo
        [Fact]
        public void CopiasPorArticuloSegunElModo()
        {
            // The single row for article 5 carries 3, the count the "just received" mode is
            // expected to use for that article.
            using var frm = new FrmImpresionEtiquetas(new[] { new RenglonEtiquetas(5, "A5", "Arroz", 3, false) });
            var t = new DataTable();
            t.Columns.Add("IdArticulo", typeof(int));
            t.Columns.Add("Existencia", typeof(decimal));
            // Stock of 3.75 is deliberately fractional; "Existencia actual" is expected to yield 3
            // copies from it.
            t.Rows.Add(5, 3.75m);
            t.Rows.Add(7, 12m);
            // Article 7 has stock but no row in the list passed to the constructor, so its "just
            // received" count has to come from elsewhere.
            Campo<List<DataRow>>(frm, "_filasSeleccionadas").AddRange(new[] { t.Rows[0], t.Rows[1] });
            Campo<SpinEdit>(frm, "spinCantidad").Value = 2;
            var modo = Campo<ComboBoxEdit>(frm, "cmbCantidadModo");
            // Each call asserts that the calculation succeeded and then reads the list it leaves
            // in the private field.
            List<int> Copias() { Assert.True((bool)Llamar(frm, "CalcularCopiasPorArticulo")); return Campo<List<int>>(frm, "_copiasPorArticulo"); }

            modo.EditValue = "Lo que acaba de entrar";
            // Article 5 takes its received 3; article 7, with no received quantity, falls back to
            // the spin value of 2.
            Assert.Equal(new[] { 3, 2 }, Copias());
            modo.EditValue = "Existencia actual";
            // Stock 3.75 gives 3 copies and stock 12 gives 12, so fractional stock is not rounded
            // up.
            Assert.Equal(new[] { 3, 12 }, Copias());
            modo.EditValue = "Personalizada";
            // The custom mode ignores both sources and uses the spin value for every article.
            Assert.Equal(new[] { 2, 2 }, Copias());
        }

        // Job: ADM-18 Print shelf / product labels (FrmDisenioEtiqueta): el precio que cobra la caja en lugar del sin impuestos
        [Fact]
        public void ElegirPrecioConImpuestosDesmarcaSinImpuestos()
        {
            using var frm = new FrmDisenioEtiqueta();
            var plantilla = Campo<EtiquetaPlantilla>(frm, "_plantilla");
            var el = EtiquetaElemento.Nuevo(EtiquetaCampo.Precio, 0, 0, 30);
            // The element starts on the untaxed price, so the checkbox must show it once the
            // element is selected.
            el.PrecioSinImpuestos = true;
            plantilla.Elementos.Add(el);
            var lienzo = Campo<LienzoEtiqueta>(frm, "_lienzo");
            lienzo.Plantilla = plantilla;
            // Selecting on the canvas is what pushes the element's settings into the side controls
            // checked next.
            lienzo.Seleccionar(el);
            Assert.True(Campo<CheckEdit>(frm, "_chkSinImpuestos").Checked);

            Campo<ComboBoxEdit>(frm, "_cmbCampo").SelectedIndex = 3;   // «Precio (lo que cobra la caja)»
            Assert.Equal(EtiquetaCampo.Precio, el.Campo);
            // The field stays Precio but the untaxed flag is cleared, so the label prints the
            // taxed price.
            Assert.False(el.PrecioSinImpuestos);
        }
    }
}
