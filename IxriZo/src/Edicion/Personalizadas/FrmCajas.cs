using System.Windows.Forms;

namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>Catálogo de cajas: la ficha de cada caja (punto de cobro) de la tienda.
    /// </summary>
    public sealed class FrmCajas : CatalogoEditorFrm
    {
        public FrmCajas(int? id = null)
            : base(new[] { "Cajas" }, "Cajas", id)
        {
        }

        /// <summary>Al guardar, la ficha se cierra con OK y entrega la caja a quien la abrió.</summary>
        public bool EntregaAlGuardar { get; set; }

        protected override void Guardado(int id)
        {
            if (!EntregaAlGuardar) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
