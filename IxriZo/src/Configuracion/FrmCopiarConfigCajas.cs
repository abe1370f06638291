/*
 * A modal picker for the destination cajas of a configuration copy; the copy itself happens
 * elsewhere. The caller must call Preparar before showing the form, because Load uses the origin
 * id to leave that caja out of the list, and every enable check uses the option count. Check
 * changes and the "all" button both go through ActualizarBotones. Accepting stores the checked ids
 * in CajasElegidas and closes with OK, and the caller reads them from there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Cajas;
using ItemCheckEventArgs = DevExpress.XtraEditors.Controls.ItemCheckEventArgs;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Copia la configuración de la caja abierta a cualquier número de cajas del catálogo, que son distintas POSes. La
    /// lista es marcar-o-no: el copiado es estructural, escribe lo mismo en cada destino. Para diferencias por caja se
    /// cierra esta ventana y se edita cada caja en su fila; se copia a todas y se cambia una.
    /// 
    /// Lo que viaja es la configuración guardada de la caja de origen, no lo que haya en sus pestañas sin guardar y no
    /// su caja predeterminada (copiarla apuntaría todas al equipo de la caja de origen).
    /// </summary>
    public class FrmCopiarConfigCajas : XtraForm
    {
        /// <summary>
        /// Compared with each caja's IdCaja in Load to keep the origin out of the list.
        /// </summary>
        private int? _idCajaOrigen;
        /// <summary>
        /// Zero keeps the copy button disabled however many cajas are checked.
        /// </summary>
        private int _opciones;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tlpContenido;
        private DevExpress.XtraEditors.LabelControl lblTitulo;
        private DevExpress.XtraEditors.CheckedListBoxControl lstCajas;
        private DevExpress.XtraEditors.LabelControl lblEstado;
        private System.Windows.Forms.FlowLayoutPanel flpBotones;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraEditors.SimpleButton btnCopiar;
        private DevExpress.XtraEditors.SimpleButton btnTodas;

        /// <summary>
        /// Stays empty unless the copy button accepts; read it only after DialogResult.OK.
        /// </summary>
        public IReadOnlyList<int> CajasElegidas { get; private set; } = Array.Empty<int>();

        public FrmCopiarConfigCajas()
        {
            InitializeComponent();
        }

        /// <summary>Lleva el origen y cuántas opciones se van a copiar, que la caja ya leyó.</summary>
        public void Preparar(int? idCajaOrigen, string descripcionOrigen, int opciones)
        {
            // These must be set before Load runs, or the origin caja could appear as a target.
            _idCajaOrigen = idCajaOrigen;
            _opciones = opciones;
            lblTitulo.Text = $"Se copia la configuración GUARDADA que usa {descripcionOrigen}: {opciones} opciones, sin contraseñas, tokens " +
                "ni la caja predeterminada (lo que haya cambiado en pantalla y no haya guardado no viaja). En cada caja que marque solo se escribe lo que ahí dice algo " +
                "distinto, en su propio renglón y con rastro en la bitácora. Antes de copiar se enseña cuántas opciones cambian en cada caja.";
        }

        private void FrmCopiarConfigCajas_Load(object sender, EventArgs e)
        {
            // On failure the list is still cleared and filled with whatever came back, and
            // lblEstado explains the failure.
            IReadOnlyList<CajaDelCatalogo> cajas = CatalogoCajas.Listar(false, out bool fallo);
            lstCajas.Items.Clear();
            // Items are ordered by Numero, each item's value is its IdCaja, and inactive cajas
            // stay selectable with a marker. For example: "Caja 2 — Centro (inactiva)".
            foreach (CajaDelCatalogo caja in cajas.Where(c => c.IdCaja != _idCajaOrigen).OrderBy(c => c.Numero))
            {
                string adicional = string.IsNullOrWhiteSpace(caja.Tienda) ? string.Empty : " — " + caja.Tienda.Trim();
                string inactiva = caja.Activa ? string.Empty : " (inactiva)";
                lstCajas.Items.Add(new CheckedListBoxItem(caja.IdCaja, caja.Nombre + adicional + inactiva, CheckState.Unchecked));
            }
            // The read-failure message takes precedence over the empty-list message.
            lblEstado.Text = fallo
                ? "No se pudo leer el catálogo de cajas: revise la conexión y vuelva a abrir esta ventana."
                : lstCajas.Items.Count == 0 ? "No hay otras cajas en el catálogo." : string.Empty;
            ActualizarBotones();
        }

        private void lstCajas_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // BeginInvoke needs a window handle, so checks made before the handle exists do not
            // schedule a refresh.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(ActualizarBotones)); // el estado del renglón cambia después del evento
            }
        }

        private void btnTodas_Click(object sender, EventArgs e)
        {
            // If any caja is unchecked, this checks all of them; it clears them only when every
            // caja is already checked.
            bool marcar = lstCajas.CheckedItems.Count < lstCajas.Items.Count;
            foreach (CheckedListBoxItem item in lstCajas.Items)
            {
                item.CheckState = marcar ? CheckState.Checked : CheckState.Unchecked;
            }
            ActualizarBotones();
        }

        private void btnCopiar_Click(object sender, EventArgs e)
        {
            // The value is converted back from the IdCaja that Load stored in each item.
            CajasElegidas = lstCajas.Items.Cast<CheckedListBoxItem>()
                .Where(i => i.CheckState == CheckState.Checked)
                .Select(i => Convert.ToInt32(i.Value))
                .ToList();
            if (CajasElegidas.Count == 0 || _opciones == 0) // puerta por si el botón se habilitó raro: jamás un paso en vano
            {
                // None keeps the dialog open instead of closing it with nothing to do.
                DialogResult = DialogResult.None;
                return;
            }
            DialogResult = DialogResult.OK;
        }

        private void ActualizarBotones()
        {
            int marcadas = lstCajas.Items.Cast<CheckedListBoxItem>().Count(i => i.CheckState == CheckState.Checked);
            // One checked caja reads "Copiar a 1 caja…", and three read "Copiar a 3 cajas…". On an
            // empty list 0 < 0 is false, so the other button reads "Desmarcar todas".
            btnCopiar.Enabled = marcadas > 0 && _opciones > 0;
            btnCopiar.Text = marcadas == 1 ? "Copiar a 1 caja…" : $"Copiar a {marcadas} cajas…";
            btnTodas.Text = marcadas < lstCajas.Items.Count ? "Marcar todas" : "Desmarcar todas";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The layout has four rows, and the list row takes all leftover height. The buttons flow
        /// right to left, so Cancelar sits rightmost. Cancelar carries DialogResult.Cancel and is
        /// the form's CancelButton, so Esc closes the dialog. The copy button starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpContenido = new System.Windows.Forms.TableLayoutPanel();
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
            this.lstCajas = new DevExpress.XtraEditors.CheckedListBoxControl();
            this.lblEstado = new DevExpress.XtraEditors.LabelControl();
            this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCopiar = new DevExpress.XtraEditors.SimpleButton();
            this.btnTodas = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.lstCajas)).BeginInit();
            this.tlpContenido.SuspendLayout();
            this.flpBotones.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpContenido
            // 
            this.tlpContenido.ColumnCount = 1;
            this.tlpContenido.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpContenido.Controls.Add(this.lblTitulo, 0, 0);
            this.tlpContenido.Controls.Add(this.lstCajas, 0, 1);
            this.tlpContenido.Controls.Add(this.lblEstado, 0, 2);
            this.tlpContenido.Controls.Add(this.flpBotones, 0, 3);
            this.tlpContenido.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpContenido.Name = "tlpContenido";
            this.tlpContenido.Padding = new System.Windows.Forms.Padding(12);
            this.tlpContenido.RowCount = 4;
            this.tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpContenido.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            this.tlpContenido.Size = new System.Drawing.Size(520, 420);
            this.tlpContenido.TabIndex = 0;
            // 
            // lblTitulo
            // 
            this.lblTitulo.Appearance.Options.UseTextOptions = true;
            this.lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTitulo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 9);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Se copia la configuración que usa esta caja a las cajas que marque.";
            // 
            // lstCajas
            // 
            this.lstCajas.CheckOnClick = true;
            this.lstCajas.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstCajas.Name = "lstCajas";
            this.lstCajas.TabIndex = 1;
            this.lstCajas.ItemCheck += new DevExpress.XtraEditors.Controls.ItemCheckEventHandler(this.lstCajas_ItemCheck);
            // 
            // lblEstado
            // 
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblEstado.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.TabIndex = 2;
            // 
            // flpBotones
            // 
            this.flpBotones.AutoSize = true;
            this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpBotones.Controls.Add(this.btnCancelar);
            this.flpBotones.Controls.Add(this.btnCopiar);
            this.flpBotones.Controls.Add(this.btnTodas);
            this.flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpBotones.Name = "flpBotones";
            this.flpBotones.TabIndex = 3;
            this.flpBotones.WrapContents = true;
            // 
            // btnCancelar
            // 
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.MinimumSize = new System.Drawing.Size(110, 36);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.TabIndex = 2;
            this.btnCancelar.Text = "Cancelar";
            // 
            // btnCopiar
            // 
            this.btnCopiar.Enabled = false;
            this.btnCopiar.MinimumSize = new System.Drawing.Size(150, 36);
            this.btnCopiar.Name = "btnCopiar";
            this.btnCopiar.TabIndex = 1;
            this.btnCopiar.Text = "Copiar a 0 cajas…";
            this.btnCopiar.Click += new System.EventHandler(this.btnCopiar_Click);
            // 
            // btnTodas
            // 
            this.btnTodas.MinimumSize = new System.Drawing.Size(130, 36);
            this.btnTodas.Name = "btnTodas";
            this.btnTodas.TabIndex = 0;
            this.btnTodas.Text = "Marcar todas";
            this.btnTodas.Click += new System.EventHandler(this.btnTodas_Click);
            // 
            // FrmCopiarConfigCajas
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(520, 420);
            this.Controls.Add(this.tlpContenido);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(460, 360);
            this.Name = "FrmCopiarConfigCajas";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Copiar configuración a otras cajas";
            this.Load += new System.EventHandler(this.FrmCopiarConfigCajas_Load);
            ((System.ComponentModel.ISupportInitialize)(this.lstCajas)).EndInit();
            this.flpBotones.ResumeLayout(false);
            this.tlpContenido.ResumeLayout(false);
            this.tlpContenido.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
