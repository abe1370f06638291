using DevExpress.XtraEditors;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using IxriZo.Consultas;
using IxriZo.Edicion.Personalizadas;

namespace IxriZo.Proveedores
{
    /// <summary>
    /// Puente que abre el módulo de proveedores (FrmProveedores) en el modo
    /// que indica el menú y se cierra al terminar.
    ///
    /// <list type="bullet">
    /// <item>Nuevo       → abre la ficha vacía.</item>
    /// <item>Consultar   → SoloConsulta = true: ficha protegida.</item>
    /// <item>Los demás   → abren la ficha del Id que mandó el menú.</item>
    /// </list>
    /// </summary>
    public sealed class FrmProveedor : DevExpress.XtraEditors.XtraForm
    {
        private readonly ModoCapturaConsulta _modo;
        private readonly int? _idProveedor;
        private IContainer components;

        /// <param name="modo">Modo en que se abre el módulo.</param>
        /// <param name="idProveedor">El Id que manda el Menú Universal.</param>
        public FrmProveedor(ModoCapturaConsulta modo,
            int? idProveedor = null)
        {
            InitializeComponent();
            _modo = modo;
            _idProveedor = idProveedor;
        }

        /// <summary>
        /// The 1×1 transparent window keeps only the supplier module visible. Opening it from Shown
        /// gives the dialog an existing owner window.
        /// </summary>
        private void FrmProveedor_Shown(object sender, EventArgs e)
        {
            // SoloConsulta segun el modo. Nuevo y Modificar conservan el
            // comportamiento de siempre.
            bool soloConsulta = _modo == ModoCapturaConsulta.Consultar;

            // Nuevo always passes null, so any Id sent with it is ignored and the record opens
            // empty.
            using var frm = new FrmProveedores(
                _modo == ModoCapturaConsulta.Nuevo ? null : _idProveedor)
            {
                SoloConsulta = soloConsulta,
            };

            if (soloConsulta)
            {
                // Hooked to the inner form's Shown, which comes after its Load, so every control
                // already exists when it is locked.
                frm.Shown += (_, __) => ConfigurarSoloLectura(frm);
            }

            frm.ShowDialog(this);
            // ShowDialog blocks until the module closes. The bridge then closes itself, whatever
            // the result.
            Close();
        }

        /// <summary>
        /// Editors become read-only. Buttons are found by their caption, ignoring case, so a button
        /// with any other caption is left untouched.
        /// </summary>
        private static void ConfigurarSoloLectura(Form frm)
        {
            foreach (Control control in ObtenerControles(frm))
            {
                if (control is BaseEdit edit)
                {
                    edit.Properties.ReadOnly = true;
                    continue;
                }

                if (control is SimpleButton boton)
                {
                    if (boton.Text.Equals("Cancelar", StringComparison.OrdinalIgnoreCase))
                    {
                        boton.Text = "Cerrar";
                    }
                    else if (boton.Text.Equals("Agregar", StringComparison.OrdinalIgnoreCase)
                        || boton.Text.Equals("Modificar", StringComparison.OrdinalIgnoreCase))
                    {
                        boton.Visible = false;
                    }
                }
            }
        }

        private static IEnumerable<Control> ObtenerControles(Control parent)
        {
            // Parent first, then its children at any depth, so editors inside panels and tabs are
            // reached too.
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in ObtenerControles(control))
                {
                    yield return child;
                }
            }
        }

        #region Designer preservation shim

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            ClientSize = new Size(1, 1);
            Name = "FrmProveedor";
            Opacity = 0;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Shown += FrmProveedor_Shown;
            ResumeLayout(false);
        }
        #endregion
    }
}
