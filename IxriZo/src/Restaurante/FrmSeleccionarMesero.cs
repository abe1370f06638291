/*
 * Modal dialog that lets the user pick a waiter for the current store and, if that waiter has a
 * PIN, checks it before accepting. On load it reads the waiter list, filters it by
 * Program.IdTienda and may show a notice. If reading fails, or the filtered list is empty while a
 * notice exists, the dialog closes with Cancel. Confirmar runs from Accept or a double-click,
 * stores the chosen id and name, and returns OK; callers should read IdMeseroSeleccionado and
 * NombreMesero only after an OK result.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;

namespace IxriZo.Restaurante
{
    public sealed class FrmSeleccionarMesero : XtraForm
    {
        /// <summary>
        /// Row held in the list box, which displays it through ToString, so a waiter with a PIN
        /// shows a padlock after the name.
        /// </summary>
        private sealed class MeseroItem
        {
            public int Id { get; }
            public string Nombre { get; }
            public bool TienePin { get; }

            public MeseroItem(int id, string nombre, bool tienePin)
            {
                Id = id;
                Nombre = nombre;
                TienePin = tienePin;
            }

            public override string ToString() => TienePin ? Nombre + "   🔒" : Nombre;
        }

        private System.ComponentModel.IContainer? components;
        private LabelControl lblTitulo = null!;
        private LabelControl lblAviso = null!;
        private ListBoxControl lstMeseros = null!;
        private System.Windows.Forms.FlowLayoutPanel pnlBotones = null!;
        private SimpleButton btnCancelar = null!;
        private SimpleButton btnAceptar = null!;

        // Resultado de la elección
        public int IdMeseroSeleccionado { get; private set; }
        /// <summary>
        /// Stays empty, and IdMeseroSeleccionado stays 0, unless Confirmar succeeds.
        /// </summary>
        public string NombreMesero { get; private set; } = "";

        public FrmSeleccionarMesero()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>
        /// Styles controls created by InitializeComponent, so it must run after that call.
        /// </summary>
        private void ConfigurarUi()
        {
            IxriZo.Helpers.Diseno.Boton(btnAceptar, IxriZo.Helpers.EstiloBoton.Relleno,
                IxriZo.Helpers.Diseno.Paleta.Verde);
            IxriZo.Helpers.Diseno.Rotulo(lblAviso, IxriZo.Helpers.Diseno.Tipo.Nota,
                IxriZo.Helpers.Diseno.Paleta.TextoSecundario);
        }

        private void FrmSeleccionarMesero_Load(object? sender, EventArgs e)
        {
            List<MeseroSeleccion> reales;
            try
            {
                // Any exception here aborts the dialog with Cancel before the list is filled.
                reales = MeserosService.ListarParaSeleccion();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer los meseros: " + ex.Message,
                    Text, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
                return;
            }

            var idTienda = Program.IdTienda;
            var lista = MeserosService.SeleccionDeLaTienda(reales, idTienda);
            var aviso = "";
            // The store name and notice are looked up only when some entry has BaseConTienda set;
            // otherwise aviso stays empty and the label stays hidden.
            if (reales.Exists(m => m.BaseConTienda))
            {
                var nombreTienda = MesasTiendaService.NombreTienda(idTienda);
                aviso = MeserosService.AvisoDeLaSeleccion(reales, idTienda,
                    nombreTienda.Length > 0 ? nombreTienda : null);
            }

            // An empty list with no notice does not close the dialog: it opens empty, and
            // Confirmar does nothing because no item is selected.
            if (lista.Count == 0 && aviso.Length > 0)
            {
                XtraMessageBox.Show(this, aviso, Text,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
                return;
            }

            lstMeseros.Items.Clear();
            foreach (var m in lista)
                lstMeseros.Items.Add(new MeseroItem(m.IdMesero, m.Nombre, m.TienePin));
            // Preselecting the first row lets Enter (the AcceptButton) confirm at once.
            if (lstMeseros.Items.Count > 0)
                lstMeseros.SelectedIndex = 0;

            lblAviso.Text = aviso;
            lblAviso.Visible = aviso.Length > 0;
        }

        private void lstMeseros_DoubleClick(object? sender, EventArgs e) => Confirmar();
        private void btnAceptar_Click(object? sender, EventArgs e) => Confirmar();

        private void Confirmar()
        {
            // Returns without closing when nothing is selected.
            if (lstMeseros.SelectedItem is not MeseroItem sel) return;

            if (sel.TienePin)
            {
                using var frmPin = new FrmPinMesero(sel.Nombre,
                    MeserosService.ObtenerIdUsuario(sel.Id), conSupervisor: false);
                if (frmPin.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                // Fingerprint authorization from FrmPinMesero skips the PIN check; otherwise the
                // typed PIN is validated for this waiter id, and a wrong PIN leaves the dialog
                // open for another try.
                if (!frmPin.AutorizadoPorHuella && !MeserosService.ValidarPin(sel.Id, frmPin.Pin))
                {
                    XtraMessageBox.Show("PIN incorrecto.", "Acceso",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }

            IdMeseroSeleccionado = sel.Id;
            NombreMesero = sel.Nombre;
            // Setting DialogResult on a modal form closes it, so no Close call is needed.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            lblTitulo = new LabelControl();
            lblAviso = new LabelControl();
            lstMeseros = new ListBoxControl();
            pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            //
            // lblTitulo
            //
            lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitulo.Location = new System.Drawing.Point(12, 6);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new System.Windows.Forms.Padding(0, 6, 0, 6);
            lblTitulo.Size = new System.Drawing.Size(296, 25);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Seleccione el mesero:";
            //
            // lblAviso
            //
            lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAviso.Appearance.Options.UseTextOptions = true;
            lblAviso.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
            lblAviso.Location = new System.Drawing.Point(12, 31);
            lblAviso.Name = "lblAviso";
            lblAviso.Padding = new System.Windows.Forms.Padding(0, 0, 0, 6);
            lblAviso.Size = new System.Drawing.Size(296, 19);
            lblAviso.TabIndex = 1;
            lblAviso.Visible = false;
            //
            // lstMeseros
            //
            lstMeseros.Dock = System.Windows.Forms.DockStyle.Fill;
            lstMeseros.Location = new System.Drawing.Point(12, 50);
            lstMeseros.Name = "lstMeseros";
            lstMeseros.Size = new System.Drawing.Size(296, 280);
            lstMeseros.TabIndex = 2;
            lstMeseros.DoubleClick += lstMeseros_DoubleClick;
            //
            // pnlBotones
            //
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnAceptar);
            pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            pnlBotones.Location = new System.Drawing.Point(12, 330);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Padding = new System.Windows.Forms.Padding(0, 6, 0, 6);
            pnlBotones.Size = new System.Drawing.Size(296, 50);
            pnlBotones.TabIndex = 3;
            pnlBotones.WrapContents = false;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Location = new System.Drawing.Point(203, 9);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(90, 32);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnAceptar
            //
            btnAceptar.Location = new System.Drawing.Point(107, 9);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new System.Drawing.Size(90, 32);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += btnAceptar_Click;
            //
            // FrmSeleccionarMesero
            //
            AcceptButton = btnAceptar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(320, 380);
            Controls.Add(lstMeseros);
            Controls.Add(pnlBotones);
            Controls.Add(lblAviso);
            Controls.Add(lblTitulo);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmSeleccionarMesero";
            Padding = new System.Windows.Forms.Padding(12, 6, 12, 0);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Seleccionar Mesero";
            Load += FrmSeleccionarMesero_Load;
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
