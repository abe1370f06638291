using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;

namespace IxriZo.Precios
{
    /// <summary>
    /// Cuando en los filtros hay varias agrupaciones puestas (familia, subfamilia, categoría),
    /// pregunta cuál de ellas se agrega completa a la oferta.
    /// </summary>
    public sealed class FrmElegirAgrupacionOferta : XtraForm
    {
        private readonly List<(AgrupacionBusqueda ambito, int id, string nombre)> _candidatas;
        private readonly ListBoxControl lstCandidatas = new ListBoxControl();

        /// <summary>La agrupación elegida; <c>null</c> si se cerró sin elegir.</summary>
        public (AgrupacionBusqueda ambito, int id, string nombre)? Elegida { get; private set; }

        /// <summary>
        /// A null list is treated as empty. The dialog then has no selection, and Aceptar never
        /// sets Elegida, so the dialog can only be left through Cancelar or by closing it.
        /// </summary>
        public FrmElegirAgrupacionOferta(List<(AgrupacionBusqueda ambito, int id, string nombre)> candidatas)
        {
            _candidatas = candidatas ?? new List<(AgrupacionBusqueda ambito, int id, string nombre)>();
            Text = "¿Qué agrupación se agrega completa?";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 200);

            lstCandidatas.Dock = DockStyle.Fill;
            lstCandidatas.Items.AddRange(_candidatas
                .Select(c => (object)$"{OfertaAgrupacion.Nombre(c.ambito)}: {c.nombre}").ToArray());
            // The first candidate is preselected so that Enter or Agregar accepts without a click.
            if (_candidatas.Count > 0) lstCandidatas.SelectedIndex = 0;
            lstCandidatas.DoubleClick += (_, __) => Aceptar();

            var btnAceptar = new SimpleButton { Text = "Agregar" };
            var btnCancelar = new SimpleButton { Text = "Cancelar", DialogResult = DialogResult.Cancel };
            btnAceptar.Click += (_, __) => Aceptar();
            var botones = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            botones.Controls.Add(btnCancelar);
            // With RightToLeft flow the first control added sits rightmost, so Cancelar ends up to
            // the right of Agregar.
            botones.Controls.Add(btnAceptar);

            Controls.Add(lstCandidatas);
            Controls.Add(botones);
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
        }

        private void Aceptar()
        {
            int i = lstCandidatas.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected. The bounds check also covers an empty
            // list.
            if (i < 0 || i >= _candidatas.Count) return;
            Elegida = _candidatas[i];
            // On a modal dialog, setting DialogResult already ends the dialog.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
