/*
 * Shows quotations from the vw_cotizaciones view in a read-only DevExpress grid, filtered through
 * a date-and-store panel, and runs toolbar actions on the focused row. The constructor wires the
 * designer buttons plus three buttons built at runtime. Each row action reads the focused
 * quotation id through ObtenerIdSeleccionado and shows a notice when there is none. It then hands
 * off to the capture form, the print and delivery helpers, the client reassignment dialog or a
 * traceability grid. CargarDatos is the one place that rebinds the grid: the filter panel's
 * Consultar event calls it, and so do capture and a successful client reassignment.
 */
using DevExpress.XtraGrid;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Navigation;
using IxriZo.Consultas.Compras;
using IxriZo.Core.Ventas;
using IxriZo.Servicios;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Reportes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    public sealed class FrmConsultaCotizaciones : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Built in the constructor rather than the designer, after InitializeComponent has created
        /// barManager1 and bar1.
        /// </summary>
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnWhatsApp;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnTrazabilidad;
        private readonly DevExpress.XtraBars.BarButtonItem _barBtnCambiarCliente;
        /// <summary>
        /// One print service instance is reused for every PDF export from this form.
        /// </summary>
        private readonly IxriZo.Impresion.CotizacionPrintService _cotizacionPrintService = new IxriZo.Impresion.CotizacionPrintService();
        /// <summary>
        /// Filter panel mounted into panelControl1; it supplies the WHERE fragments and SQL
        /// parameters CargarDatos uses.
        /// </summary>
        private PanelFiltrosConsulta _filtros;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.Bar bar1;
        private DevExpress.XtraBars.BarButtonItem barBtnAgregar;
        private DevExpress.XtraBars.BarButtonItem barBtnAbrir;
        private DevExpress.XtraBars.BarButtonItem barBtnEditar;
        private DevExpress.XtraBars.BarButtonItem barBtnReimprimir;
        private DevExpress.XtraBars.BarButtonItem barBtnCancelar;
        private DevExpress.XtraBars.BarButtonItem barBtnEnviarCorreo;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;

        public FrmConsultaCotizaciones()
        {
            InitializeComponent();
            ConsultaVistasLayoutHelper.Attach(this);
            this.Text = "Consulta de Cotizaciones";

            // The grid is display-only, and whole-row focus makes the focused row the record that
            // every action reads.
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsSelection.EnableAppearanceFocusedCell = false;
            gridView1.OptionsView.ShowGroupPanel = false;
            gridView1.FocusRectStyle = DrawFocusRectStyle.RowFullFocus;

            // The designer's "Cancelar" button is relabelled here and its click exports a PDF
            // instead.
            barBtnCancelar.Caption = "Exportar PDF";
            barBtnCancelar.Visibility = BarItemVisibility.Always;
            barBtnEnviarCorreo.Visibility = BarItemVisibility.Always;
            barBtnAgregar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Nuevo);
            barBtnAbrir.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Consultar);
            barBtnEditar.ItemClick += (_, __) => AbrirCaptura(ModoCapturaConsulta.Editar);
            barBtnReimprimir.ItemClick += (_, __) => ReimprimirSeleccionada();
            barBtnCancelar.ItemClick += (_, __) => ExportarPdfSeleccionada();
            // Async handlers; each awaited method catches its own exceptions, so none escape the
            // event.
            barBtnEnviarCorreo.ItemClick += async (_, __) => await EnviarCorreoSeleccionadaAsync();
            // Created against barManager1 so the manager owns the item; AddItem appends it after
            // the designer's six links.
            _barBtnWhatsApp = new DevExpress.XtraBars.BarButtonItem(barManager1, "Enviar por WhatsApp");
            _barBtnWhatsApp.ItemClick += async (_, __) => await EnviarWhatsAppSeleccionadaAsync();
            bar1.AddItem(_barBtnWhatsApp);

            _barBtnTrazabilidad = new DevExpress.XtraBars.BarButtonItem(barManager1, "Ver trazabilidad");
            _barBtnTrazabilidad.ItemClick += (_, __) => VerTrazabilidadSeleccionada();
            bar1.AddItem(_barBtnTrazabilidad);

            _barBtnCambiarCliente = new DevExpress.XtraBars.BarButtonItem(barManager1, "Cambiar de cliente");
            _barBtnCambiarCliente.ItemClick += (_, __) => CambiarClienteSeleccionada();
            bar1.AddItem(_barBtnCambiarCliente);

            // Runs after InitializeComponent because Montar needs panelControl1. BringToFront then
            // puts layoutControl1 at the front of its parent's z-order.
            _filtros = PanelFiltrosConsulta.Montar(panelControl1);
            _filtros.Consultar += CargarDatos;
            layoutControl1.BringToFront();

            // Filter catalogs are loaded only when the form loads, not during construction.
            Load += (_, __) => _filtros.CargarCatalogos();
        }

        public void CargarDatos()
        {
            try
            {
                // A fresh connection per query, disposed when the method returns.
                using var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatos));

                // Column existence is probed at run time. Without Fecha, there is no date clause,
                // no ordering and no date parameters. Without IdTienda, there is no store clause.
                // With both, the SQL ends in " WHERE 1=1" + date clause + store clause + " ORDER
                // BY vc.Fecha DESC".
                bool tieneFecha = ReporteFiltros.ColExiste(cn, "Cotizaciones", "Fecha");
                bool tieneTienda = ReporteFiltros.ColExiste(cn, "Cotizaciones", "IdTienda");
                // "1=1" keeps the WHERE valid even when neither optional clause is appended.
                string where = " WHERE 1=1";
                if (tieneFecha) where += _filtros.ClausulaFecha("vc.Fecha");
                if (tieneTienda) where += _filtros.ClausulaTienda("vc.IdTienda");

                string orden = tieneFecha ? " ORDER BY vc.Fecha DESC" : "";

                using var cmd = new SqlCommand("SELECT vc.* FROM dbo.vw_cotizaciones vc" + where + orden, cn);
                // Date parameters are added only when the date clause was appended, so the two
                // stay paired.
                if (tieneFecha) _filtros.AgregarParamsFecha(cmd);

                var dt = new DataTable();
                dt = IxriZo.Consultas.ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaCotizaciones));
                // Presentation helpers and BestFitColumns run after binding because the columns
                // are generated from this table.
                gridControl1.DataSource = dt;
                IxriZo.Reportes.GridViewHelper.AplicarPresentacionColumnas(gridView1);
                gridView1.BestFitColumns();
                IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(gridView1);

                // Hides the first column whose field name matches one of the three id names,
                // ignoring case. A hidden column keeps its value, so ObtenerIdSeleccionado can
                // still read it.
                var columnaId = gridView1.Columns
                    .Cast<DevExpress.XtraGrid.Columns.GridColumn>()
                    .FirstOrDefault(c =>
                        c.FieldName.Equals("id", StringComparison.OrdinalIgnoreCase) ||
                        c.FieldName.Equals("id_cotizacion", StringComparison.OrdinalIgnoreCase) ||
                        c.FieldName.Equals("IdCotizacion", StringComparison.OrdinalIgnoreCase));
                if (columnaId != null)
                    columnaId.Visible = false;
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever data source it had before.
                XtraMessageBox.Show("Error al consultar cotizaciones: " + ex.Message, "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void AbrirCaptura(ModoCapturaConsulta modo)
        {
            // Nuevo opens with a null id; every other mode needs a focused row with a readable id.
            int? id = modo == ModoCapturaConsulta.Nuevo ? null : ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (modo != ModoCapturaConsulta.Nuevo && id == null)
            {
                XtraMessageBox.Show("Seleccione un registro.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Modal; the list is reloaded after the dialog closes whatever its result.
            using var frm = new FrmCotizacion(modo, id);
            frm.ShowDialog(this);
            CargarDatos();
        }

        /// <summary>
        /// Tries the field names in the given order and skips names with no grid column. It also
        /// skips values that are null, DBNull or not an integer. For example, if "id" holds "A7"
        /// and "id_cotizacion" holds 42, the result is 42. It returns null when no candidate
        /// parses.
        /// </summary>
        private int? ObtenerIdSeleccionado(params string[] campos)
        {
            foreach (string campo in campos)
            {
                if (gridView1.Columns[campo] == null)
                    continue;

                object? valor = gridView1.GetFocusedRowCellValue(campo);
                if (valor != null && valor != DBNull.Value && int.TryParse(valor.ToString(), out int id))
                    return id;
            }

            return null;
        }
        private void ReimprimirSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id is null) { XtraMessageBox.Show("Seleccione una cotización.", "Cotización", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            IxriZo.Ventas.CotizacionEntregaUi.ImprimirConPregunta(this, id.Value);
        }
        private void ExportarPdfSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id is null) { XtraMessageBox.Show("Seleccione una cotización.", "Cotización", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The suggested file name carries the id, e.g. id 42 gives "Cotizacion_42.pdf".
            // Cancelling the dialog ends the action silently.
            using var sfd = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"Cotizacion_{id.Value}.pdf" };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            try { _cotizacionPrintService.ExportarCotizacionPdf(id.Value, sfd.FileName); XtraMessageBox.Show("PDF generado correctamente.", "Cotización", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { XtraMessageBox.Show("No se pudo exportar la cotización: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private async System.Threading.Tasks.Task EnviarWhatsAppSeleccionadaAsync()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id is null) { XtraMessageBox.Show("Seleccione una cotización.", "Cotización", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Awaited inside try so a failed send becomes a message box instead of an exception on
            // the UI thread.
            try { await IxriZo.Ventas.CotizacionEntregaUi.EnviarWhatsAppAsync(this, id.Value); }
            catch (Exception ex) { XtraMessageBox.Show("No se pudo mandar la cotización por WhatsApp: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private async System.Threading.Tasks.Task EnviarCorreoSeleccionadaAsync()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id is null) { XtraMessageBox.Show("Seleccione una cotización.", "Cotización", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try { await IxriZo.Ventas.CotizacionEntregaUi.EnviarAsync(this, id.Value); }
            catch (Exception ex) { XtraMessageBox.Show("No se pudo enviar la cotización por correo: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void barBtnAgregar_ItemClick_1(object sender, DevExpress.XtraBars.ItemClickEventArgs e)
        {

        }

        private void CambiarClienteSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id == null)
            {
                XtraMessageBox.Show("Seleccione una cotización.", "Cambiar de cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The list is reloaded only when the reassignment dialog returns true.
            if (IxriZo.Ventas.FrmReasignarCliente.Abrir(this,
                ReasignacionClientePlan.TipoDocumento.Cotizacion, id.Value))
                CargarDatos();
        }

        private void VerTrazabilidadSeleccionada()
        {
            int? id = ObtenerIdSeleccionado("id", "id_cotizacion", "IdCotizacion");
            if (id == null)
            {
                XtraMessageBox.Show("Seleccione una cotización.", "Trazabilidad", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // "COTIZACION" is the document type key handed to the traceability service.
            MostrarTrazabilidad("COTIZACION", id.Value);
        }

        /// <summary>
        /// Fetches the chain for one document and shows it in a throwaway modal grid. An empty
        /// table gets an information message and no window.
        /// </summary>
        private void MostrarTrazabilidad(string tipoDocumento, int idDocumento)
        {
            var svc = new TrazabilidadService();
            var dt = svc.ObtenerCadena(tipoDocumento, idDocumento);

            if (dt.Rows.Count == 0)
            {
                XtraMessageBox.Show("No hay información de trazabilidad para el documento seleccionado.", "Trazabilidad", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            const int anchoVentana = 900;
            const int altoVentana = 500;

            using var dlg = new XtraForm
            {
                Text = "Trazabilidad del documento",
                StartPosition = FormStartPosition.CenterParent,
                Width = anchoVentana,
                Height = altoVentana
            };

            // The grid is added to dlg.Controls, so disposing the dialog through the using also
            // disposes the grid.
            var gridTraza = new DevExpress.XtraGrid.GridControl
            {
                Dock = DockStyle.Fill,
                DataSource = dt
            };

            // The view must be both MainView and in ViewCollection. PopulateColumns then builds
            // one column per DataTable column, because DataSource is already set.
            var viewTraza = new DevExpress.XtraGrid.Views.Grid.GridView();
            gridTraza.MainView = viewTraza;
            gridTraza.ViewCollection.Add(viewTraza);
            viewTraza.PopulateColumns();
            viewTraza.OptionsBehavior.Editable          = false;
            viewTraza.OptionsView.ShowGroupPanel        = false;
            dlg.Controls.Add(gridTraza);

            dlg.ShowDialog(this);
        }

        /// <summary>
        /// components contains barManager1, and the three runtime buttons were created against that
        /// manager.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a toolbar docked on top, with a panel filling the rest. The panel hosts
        /// a borderless layout whose single item is the grid. MaxItemId 6 is one past the largest
        /// designer item Id (0–5).
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            bar1 = new DevExpress.XtraBars.Bar();
            barBtnAgregar = new DevExpress.XtraBars.BarButtonItem();
            barBtnAbrir = new DevExpress.XtraBars.BarButtonItem();
            barBtnEditar = new DevExpress.XtraBars.BarButtonItem();
            barBtnReimprimir = new DevExpress.XtraBars.BarButtonItem();
            barBtnCancelar = new DevExpress.XtraBars.BarButtonItem();
            barBtnEnviarCorreo = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            panelControl1 = new DevExpress.XtraEditors.PanelControl();
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).BeginInit();
            panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).BeginInit();
            SuspendLayout();
            // 
            // barManager1
            // 
            barManager1.AllowCustomization = false;
            barManager1.AllowMoveBarOnToolbar = false;
            barManager1.AllowQuickCustomization = false;
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { bar1 });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barBtnAgregar, barBtnAbrir, barBtnEditar, barBtnReimprimir, barBtnCancelar, barBtnEnviarCorreo });
            barManager1.MaxItemId = 6;
            // 
            // bar1
            // 
            bar1.BarName = "Herramientas";
            bar1.DockCol = 0;
            bar1.DockRow = 0;
            bar1.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            bar1.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAgregar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnAbrir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEditar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnReimprimir),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnCancelar),
                new DevExpress.XtraBars.LinkPersistInfo(barBtnEnviarCorreo) });
            bar1.OptionsBar.AllowQuickCustomization = false;
            bar1.OptionsBar.DrawBorder = false;
            bar1.Text = "Herramientas";
            // 
            // barBtnAgregar
            // 
            barBtnAgregar.Caption = "Agregar";
            barBtnAgregar.Id = 0;
            barBtnAgregar.Name = "barBtnAgregar";
            barBtnAgregar.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(barBtnAgregar_ItemClick_1);
            // 
            // barBtnAbrir
            // 
            barBtnAbrir.Caption = "Abrir";
            barBtnAbrir.Id = 1;
            barBtnAbrir.Name = "barBtnAbrir";
            // 
            // barBtnEditar
            // 
            barBtnEditar.Caption = "Editar";
            barBtnEditar.Id = 2;
            barBtnEditar.Name = "barBtnEditar";
            // 
            // barBtnReimprimir
            // 
            barBtnReimprimir.Caption = "Reimprimir";
            barBtnReimprimir.Id = 3;
            barBtnReimprimir.Name = "barBtnReimprimir";
            // 
            // barBtnCancelar
            // 
            barBtnCancelar.Caption = "Cancelar";
            barBtnCancelar.Id = 4;
            barBtnCancelar.Name = "barBtnCancelar";
            // 
            // barBtnEnviarCorreo
            // 
            barBtnEnviarCorreo.Caption = "Enviar por correo";
            barBtnEnviarCorreo.Id = 5;
            barBtnEnviarCorreo.Name = "barBtnEnviarCorreo";
            // 
            // barDockControlTop
            // 
            barDockControlTop.CausesValidation = false;
            barDockControlTop.Dock = DockStyle.Top;
            barDockControlTop.Location = new Point(0, 0);
            barDockControlTop.Manager = barManager1;
            barDockControlTop.Size = new Size(1100, 35);
            // 
            // barDockControlBottom
            // 
            barDockControlBottom.CausesValidation = false;
            barDockControlBottom.Dock = DockStyle.Bottom;
            barDockControlBottom.Location = new Point(0, 696);
            barDockControlBottom.Manager = barManager1;
            barDockControlBottom.Size = new Size(1100, 0);
            // 
            // barDockControlLeft
            // 
            barDockControlLeft.CausesValidation = false;
            barDockControlLeft.Dock = DockStyle.Left;
            barDockControlLeft.Location = new Point(0, 35);
            barDockControlLeft.Manager = barManager1;
            barDockControlLeft.Size = new Size(0, 661);
            // 
            // barDockControlRight
            // 
            barDockControlRight.CausesValidation = false;
            barDockControlRight.Dock = DockStyle.Right;
            barDockControlRight.Location = new Point(1100, 35);
            barDockControlRight.Manager = barManager1;
            barDockControlRight.Size = new Size(0, 661);
            // 
            // panelControl1
            // 
            panelControl1.Controls.Add(layoutControl1);
            panelControl1.Dock = DockStyle.Fill;
            panelControl1.Location = new Point(0, 35);
            panelControl1.Name = "panelControl1";
            panelControl1.Size = new Size(1100, 661);
            panelControl1.TabIndex = 4;
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(gridControl1);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new Point(2, 2);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new Size(1096, 657);
            layoutControl1.TabIndex = 0;
            // 
            // gridControl1
            // 
            gridControl1.Location = new Point(16, 16);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new Size(1064, 625);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItem1 });
            layoutControlGroup1.Name = "layoutControlGroup1";
            layoutControlGroup1.Size = new Size(1096, 657);
            layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItem1
            // 
            layoutControlItem1.Control = gridControl1;
            layoutControlItem1.Location = new Point(0, 0);
            layoutControlItem1.Name = "layoutControlItem1";
            layoutControlItem1.Size = new Size(1070, 631);
            layoutControlItem1.TextVisible = false;
            // 
            // FrmConsultaCotizaciones
            // 
            Appearance.Options.UseFont = true;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 696);
            Controls.Add(panelControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Font = new Font("Segoe UI", 8.25F);
            Name = "FrmConsultaCotizaciones";
            Text = "Consulta de Cotizaciones";
            WindowState = FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
            ((System.ComponentModel.ISupportInitialize)panelControl1).EndInit();
            panelControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItem1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
