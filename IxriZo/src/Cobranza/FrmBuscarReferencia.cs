/*
 * Dialog that looks up a deposit, cheque or invoice reference. The Enter key in the text box and
 * the Buscar button both run Buscar, which trims the text and has BusquedaReferencia.Revisar
 * validate it. It then calls ReferenciaBuscadorRepo.Buscar in exact or contains mode and binds the
 * table from ATabla to the grid. The status line at the bottom keeps an empty result apart from
 * sources that failed to answer.
 */
using System;
using System.Collections.Generic;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// Buscador de una referencia (depósito, cheque o factura) en los libros de pagos,
    /// movimientos y compras.
    /// </summary>
    public class FrmBuscarReferencia : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer? components = null;
        private DevExpress.XtraEditors.PanelControl panelBusqueda;
        private DevExpress.XtraEditors.LabelControl lblQue;
        private DevExpress.XtraEditors.TextEdit txtReferencia;
        private DevExpress.XtraEditors.CheckEdit chkContiene;
        private DevExpress.XtraEditors.SimpleButton btnBuscar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl lblAyuda;
        private DevExpress.XtraGrid.GridControl gridResultados;
        private DevExpress.XtraGrid.Views.Grid.GridView vistaResultados;
        private DevExpress.XtraEditors.PanelControl panelPie;
        private DevExpress.XtraEditors.LabelControl lblEstado;

        public FrmBuscarReferencia()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Las mismas mejoras de vista que los reportes.
            IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(vistaResultados);
            chkContiene.ToolTip =
                "Encuentra también las referencias que CONTIENEN lo que tecleó. Sirve cuando solo " +
                "se recuerdan los últimos dígitos, pero encuentra de más: «0101» aparece dentro de " +
                "«01010001», que es otra operación. Los resultados dicen cuáles son exactos.";

            txtReferencia.Properties.NullValuePrompt = "Número del depósito, cheque o factura";
            txtReferencia.Properties.ShowNullValuePromptWhenFocused = true;

            // KeyDown y no KeyPress: con KeyPress el salto de línea ya llegó al campo y dejaba un
            // ENTER escrito dentro de la referencia buscada.
            txtReferencia.KeyDown += (_, e) =>
            {
                if (e.KeyCode != System.Windows.Forms.Keys.Enter) return;
                // Handled plus SuppressKeyPress keep the Enter from reaching the editor at all, so
                // no KeyPress follows.
                e.Handled = true;
                e.SuppressKeyPress = true;
                Buscar();
            };

            // Enter pressed while another control has focus, such as the checkbox, also runs
            // Buscar through this button.
            AcceptButton = btnBuscar;
        }

        private void BtnBuscar_Click(object sender, EventArgs e) => Buscar();

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        private void Buscar()
        {
            string referencia = txtReferencia.Text.Trim();

            // La validación de la referencia la hace el núcleo.
            var dictamen = BusquedaReferencia.Revisar(referencia);
            // An invalid reference clears the grid, so earlier results are not left under the new
            // red message.
            if (!dictamen.Sirve)
            {
                gridResultados.DataSource = null;
                lblEstado.Text = dictamen.Motivo;
                lblEstado.Appearance.ForeColor = System.Drawing.Color.FromArgb(176, 0, 32);
                return;
            }

            // The previous cursor is kept so the finally block can restore it even when the search
            // throws.
            var cursorPrevio = Cursor;
            Cursor = System.Windows.Forms.Cursors.WaitCursor;

            try
            {
                var modo = chkContiene.Checked
                    ? ModoBusquedaReferencia.Contiene
                    : ModoBusquedaReferencia.Exacta;

                var resultados = ReferenciaBuscadorRepo.Buscar(
                    referencia, modo,
                    out bool hayConsultaFallida, out string detalleConsultasFallidas);

                gridResultados.DataSource = ReferenciaBuscadorRepo.ATabla(resultados);
                vistaResultados.BestFitColumns();

                // The exact-match count feeds the status text and AvisoDeModo. In contains mode,
                // for example, searching «0101» may return «0101» and «01010001», giving 2 results
                // with 1 exact.
                int exactos = 0;
                foreach (var r in resultados) if (r.Exacta) exactos++;

                string estado;
                System.Drawing.Color color = System.Drawing.Color.Empty;
                // With zero rows, a failed source gives a red "could not complete" message.
                // Otherwise the text says "not found", and in exact mode it suggests the contains
                // option.
                if (resultados.Count == 0)
                {
                    // Un origen sin respuesta es OTRA cosa que «no lo encontré»: el cajero no debe
                    // concluir «no hay registro» y capturar la forma de pago a ciegas.
                    estado = hayConsultaFallida
                        ? "No se pudo completar la búsqueda. " + detalleConsultasFallidas
                        : "No se encontró «" + referencia + "» en ninguno de los libros." +
                          (chkContiene.Checked ? string.Empty :
                               " Pruebe marcando «buscar también las que la contengan».");
                    color = hayConsultaFallida ? System.Drawing.Color.FromArgb(176, 0, 32) : System.Drawing.Color.Empty;
                }
                else
                {
                    // One row reads "1 resultado."; five with two exact read "5 resultados (2
                    // exactos).". The mode notice and any failed-query detail are appended after
                    // it. The text turns red only when hayConsultaFallida is true, even though the
                    // detail is appended whenever it is non-empty.
                    estado = resultados.Count == 1
                        ? "1 resultado."
                        : $"{resultados.Count} resultados ({exactos} exactos).";
                    string aviso = BusquedaReferencia.AvisoDeModo(modo, exactos, resultados.Count);
                    if (aviso.Length > 0) estado += "  " + aviso;
                    if (detalleConsultasFallidas.Length > 0)
                        estado += "  " + detalleConsultasFallidas;
                    if (hayConsultaFallida)
                        color = System.Drawing.Color.FromArgb(176, 0, 32);
                }

                lblEstado.Text = estado;
                lblEstado.Appearance.ForeColor = color;
            }
            catch (Exception ex)
            {
                // The error is logged and shown in a box, while the grid and status label keep
                // their previous contents.
                AppLogger.Error($"[FrmBuscarReferencia] {ex.Message}", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo buscar: " + ex.Message, "Buscar referencia",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = cursorPrevio;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added to Controls before the two panels, so it is docked last and Fill takes
        /// only the space left between the top and bottom panels.
        /// </summary>
        private void InitializeComponent()
        {
            panelBusqueda = new DevExpress.XtraEditors.PanelControl();
            lblQue = new DevExpress.XtraEditors.LabelControl();
            txtReferencia = new DevExpress.XtraEditors.TextEdit();
            chkContiene = new DevExpress.XtraEditors.CheckEdit();
            btnBuscar = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            lblAyuda = new DevExpress.XtraEditors.LabelControl();
            gridResultados = new DevExpress.XtraGrid.GridControl();
            vistaResultados = new DevExpress.XtraGrid.Views.Grid.GridView();
            panelPie = new DevExpress.XtraEditors.PanelControl();
            lblEstado = new DevExpress.XtraEditors.LabelControl();
            SuspendLayout();

            // 
            // panelBusqueda
            // 
            panelBusqueda.Dock = System.Windows.Forms.DockStyle.Top;
            panelBusqueda.Location = new System.Drawing.Point(0, 0);
            panelBusqueda.Name = "panelBusqueda";
            panelBusqueda.Size = new System.Drawing.Size(900, 74);
            panelBusqueda.TabIndex = 0;
            // 
            // lblQue
            // 
            lblQue.Location = new System.Drawing.Point(14, 16);
            lblQue.Name = "lblQue";
            lblQue.Size = new System.Drawing.Size(64, 13);
            lblQue.TabIndex = 0;
            lblQue.Text = "Referencia:";
            // 
            // txtReferencia
            // 
            txtReferencia.Location = new System.Drawing.Point(92, 13);
            txtReferencia.Name = "txtReferencia";
            txtReferencia.Size = new System.Drawing.Size(280, 20);
            txtReferencia.TabIndex = 1;
            // 
            // chkContiene
            // 
            chkContiene.Location = new System.Drawing.Point(388, 12);
            chkContiene.Name = "chkContiene";
            chkContiene.Size = new System.Drawing.Size(230, 20);
            chkContiene.TabIndex = 2;
            chkContiene.Text = "Buscar también las que la CONTENGAN";
            // 
            // btnBuscar
            // 
            btnBuscar.Location = new System.Drawing.Point(636, 10);
            btnBuscar.Name = "btnBuscar";
            btnBuscar.Size = new System.Drawing.Size(110, 26);
            btnBuscar.TabIndex = 3;
            btnBuscar.Text = "Buscar";
            btnBuscar.Click += BtnBuscar_Click;
            // 
            // btnCerrar
            // 
            btnCerrar.Location = new System.Drawing.Point(756, 10);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(110, 26);
            btnCerrar.TabIndex = 4;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += BtnCerrar_Click;
            // 
            // lblAyuda
            // 
            lblAyuda.Location = new System.Drawing.Point(92, 44);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new System.Drawing.Size(774, 13);
            lblAyuda.TabIndex = 5;
            lblAyuda.Text = "El número del depósito, del cheque o de la factura. Se busca en pagos, movimientos de clientes y proveedores, y compras.";
            // 
            // gridResultados
            // 
            gridResultados.Dock = System.Windows.Forms.DockStyle.Fill;
            gridResultados.Location = new System.Drawing.Point(0, 74);
            gridResultados.MainView = vistaResultados;
            gridResultados.Name = "gridResultados";
            gridResultados.Size = new System.Drawing.Size(900, 402);
            gridResultados.TabIndex = 6;
            gridResultados.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { vistaResultados });
            // 
            // vistaResultados
            // 
            vistaResultados.GridControl = gridResultados;
            vistaResultados.Name = "vistaResultados";
            vistaResultados.OptionsBehavior.Editable = false;
            vistaResultados.OptionsView.ShowGroupPanel = false;
            // 
            // panelPie
            // 
            panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            panelPie.Location = new System.Drawing.Point(0, 476);
            panelPie.Name = "panelPie";
            panelPie.Size = new System.Drawing.Size(900, 34);
            panelPie.TabIndex = 7;
            // 
            // lblEstado
            // 
            lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            lblEstado.Location = new System.Drawing.Point(2, 2);
            lblEstado.Name = "lblEstado";
            lblEstado.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
            lblEstado.Size = new System.Drawing.Size(896, 30);
            lblEstado.TabIndex = 0;
            lblEstado.Text = "";
            // 
            // FrmBuscarReferencia
            // 
            ClientSize = new System.Drawing.Size(900, 510);
            Controls.Add(gridResultados);
            Controls.Add(panelPie);
            Controls.Add(panelBusqueda);
            MinimumSize = new System.Drawing.Size(640, 360);
            Name = "FrmBuscarReferencia";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Buscar una referencia";

            panelBusqueda.Controls.Add(lblQue);
            panelBusqueda.Controls.Add(txtReferencia);
            panelBusqueda.Controls.Add(chkContiene);
            panelBusqueda.Controls.Add(btnBuscar);
            panelBusqueda.Controls.Add(btnCerrar);
            panelBusqueda.Controls.Add(lblAyuda);

            panelPie.Controls.Add(lblEstado);

            ResumeLayout(false);
        }
    }
}
