/*
 * Lists the cash-count surpluses still pending for a date range and lets the user settle one.
 * Loading sets a default period, unless the access check returns true. Consultar asks
 * SobrantesCajaService.Pendientes for the period and binds the non-zero rows to the grid, with the
 * corte id kept in a hidden column. Aclarar checks permission, reads that id from the focused row
 * and asks for a reason. It then calls SobrantesCajaService.Aclarar and re-runs Consultar. A corte
 * can only be settled after a query has filled the grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Contabilidad
{
    /// <summary>El sobrante que el arqueo encuentra es dinero que todavía no se sabe de quién es: la póliza del corte lo deja en «Sobrantes de caja por aclarar» (un pasivo) y aquí se aclara — «Es de la tienda» lo pasa a otros productos y «Se le devolvió a su dueño» lo saca de la bóveda, donde lo dejó el Corte Z.
    /// Se consulta el periodo, se selecciona el corte y se aclara. Los dos botones piden al usuario el motivo de la aclaración.</summary>
    public class FrmSobrantesPorAclarar : XtraForm
    {
        private System.ComponentModel.IContainer components = null;
        private BandaContable _banda = null!;
        private FlowLayoutPanel _piezaDesde = null!;
        private LabelControl _lblDesde = null!;
        private DevExpress.XtraEditors.DateEdit _dtDesde = null!;
        private FlowLayoutPanel _piezaHasta = null!;
        private LabelControl _lblHasta = null!;
        private DevExpress.XtraEditors.DateEdit _dtHasta = null!;
        private SimpleButton _btnConsultar = null!;
        private SimpleButton _btnDeLaTienda = null!;
        private SimpleButton _btnDevuelto = null!;
        private DevExpress.XtraGrid.GridControl _grid = null!;
        private GridView _vista = null!;
        private PanelControl _pie = null!;
        private LabelControl _lblEstado = null!;

        public FrmSobrantesPorAclarar()
        {
            InitializeComponent();
            // Runs after InitializeComponent, because the grid helper needs _vista to exist.
            ConfigurarUi();
        }

        private void ConfigurarUi() => GridViewHelper.AplicarTodasMejoras(_vista);

        private void FrmSobrantesPorAclarar_Load(object? sender, EventArgs e)
        {
            // A true result ends loading here, leaving the dates and status text unset.
            if (ContabilidadAcceso.CerrarSiFranquicia(this))
            {
                return;
            }

            // Periodo por omisión: desde el primer día de hace dos meses hasta hoy.
            DateTime hoy = HorarioSistema.Ahora().Date;
            // Starts on day 1 two months back. For today in month 5 that gives day 1 of month 3;
            // AddMonths also crosses years, so month 1 gives day 1 of month 11 of the previous
            // year.
            _dtDesde.DateTime = new DateTime(hoy.Year, hoy.Month, 1).AddMonths(-2);
            _dtHasta.DateTime = hoy;
            _lblEstado.Text =
                "El sobrante que el arqueo encuentra es dinero que todavía no se sabe de quién es: la póliza del corte lo deja en «Sobrantes de caja por aclarar» (un pasivo). Al aclararlo, «Es de la tienda» lo pasa a otros productos y «Se le devolvió a su dueño» lo saca de la bóveda, donde lo dejó el Corte Z.\r\n" +
                "Elija el periodo y presione Consultar.";
        }

        private void BtnConsultar_Click(object? sender, EventArgs e) => Consultar();

        private void Consultar()
        {
            // .Date drops the time part, so equal Desde and Hasta make a valid one-day period.
            DateTime desde = _dtDesde.DateTime.Date;
            DateTime hasta = _dtHasta.DateTime.Date;
            if (desde > hasta)
            {
                _lblEstado.Text = "El «Desde» es posterior al «Hasta»: no hay periodo que consultar.";
                return;
            }

            try
            {
                // The error text does not stop the table from being built from whatever list comes
                // back; at the end it replaces the summary in the status label.
                List<SobrantesCajaService.Pendiente> pendientes = SobrantesCajaService.Pendientes(desde, hasta, out string error);

                var tabla = new DataTable();
                tabla.Columns.Add("IdCorte", typeof(int));
                tabla.Columns.Add("Fecha", typeof(DateTime));
                tabla.Columns.Add("Corte", typeof(string));
                tabla.Columns.Add("Tienda", typeof(int));
                tabla.Columns.Add("Sobrante", typeof(decimal));
                tabla.Columns.Add("Aclarado", typeof(decimal));
                tabla.Columns.Add("Por aclarar", typeof(decimal));

                decimal totalPorAclarar = 0m;
                int ahSobreaclardos = 0;
                foreach (SobrantesCajaService.Pendiente p in pendientes)
                {
                    // Rows with nothing pending are neither shown nor counted.
                    if (p.PorAclarar == 0m)
                    {
                        continue;
                    }
                    // Negative rows are still shown but are kept out of the total and counted
                    // apart. For pending amounts 50, -20 and 30, the total is 80, the table has 3
                    // rows, and the summary reports 2 cortes plus 1 settled for more.
                    if (p.PorAclarar < 0m)
                    {
                        ahSobreaclardos++;   // se aclaró por MÁS: no hay nada pendiente, sino un exceso
                    }
                    else
                    {
                        totalPorAclarar += p.PorAclarar;
                    }
                    // A null IdTienda is stored as DBNull, since a DataTable cell cannot hold a C#
                    // null.
                    tabla.Rows.Add(p.IdCorte, p.Fecha, p.Folio, (object?)p.IdTienda ?? DBNull.Value, p.Sobrante, p.Aclarado, p.PorAclarar);
                }
                // Rebinding replaces the previous result, including any focused row.
                _grid.DataSource = tabla;
                // El id del corte se conserva oculto, para aclarar contra el corte correcto.
                GridColumn? colId = _vista.Columns["IdCorte"];
                if (colId != null)
                {
                    colId.Visible = false;
                }

                // Priority is the service error first, then the empty message, then the summary.
                // The count subtracts the over-settled rows, so it covers only positive amounts.
                _lblEstado.Text = error.Length > 0 ? error
                    : tabla.Rows.Count == 0
                        ? $"No hay sobrantes por aclarar en los cortes del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}."
                        : $"{tabla.Rows.Count - ahSobreaclardos} corte(s) con sobrante por aclarar, {totalPorAclarar.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} en total. Seleccione uno y elija qué pasó con ese dinero." +
                          (ahSobreaclardos > 0
                              ? "\r\n" + $"{ahSobreaclardos} corte(s) se aclararon por MÁS de su sobrante (su arqueo se corrigió después, o la póliza " +
                                "del corte se anuló y su renglón dice el folio de la aclaración): anule esa aclaración en la consulta de pólizas y, si el corte tiene sobrante, vuelva a aclararlo."
                              : "");
            }
            catch (Exception ex)
            {
                // El periodo queda a la vista y se puede reintentar.
                AppLogger.Error("[FrmSobrantesPorAclarar] consultar: " + ex.Message, ex);
                // Clearing the grid leaves no earlier row that Aclarar could act on after a failed
                // read.
                _grid.DataSource = null;
                _lblEstado.Text = "No se pudieron leer los sobrantes por aclarar.\r\n" + ex.Message;
            }
        }

        private void BtnDeLaTienda_Click(object? sender, EventArgs e) => Aclarar(DestinoSobrante.DeLaTienda);

        private void BtnDevuelto_Click(object? sender, EventArgs e) => Aclarar(DestinoSobrante.DevueltoASuDueno);

        private void Aclarar(DestinoSobrante destino)
        {
            // The permission check comes before any row is read or any prompt is shown.
            if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CAPTURA", "aclarar un sobrante de caja")) return;

            int fila = _vista.FocusedRowHandle;
            // FocusedRowHandle is negative when no data row is focused. The pattern match also
            // rejects a missing or non-int id.
            if (fila < 0 || !(_vista.GetRowCellValue(fila, "IdCorte") is int idCorte))
            {
                _lblEstado.Text = "Seleccione el corte cuyo sobrante quiere aclarar.";
                return;
            }

            string folio = _vista.GetRowCellValue(fila, "Corte")?.ToString() ?? "";
            // A null cell becomes 0. The amount is used only in the prompt text.
            decimal porAclarar = Convert.ToDecimal(_vista.GetRowCellValue(fila, "Por aclarar") ?? 0m);

            // El motivo no trae texto por omisión: lo escribe quien tomó la decisión.
            string motivo = DevExpress.XtraEditors.XtraInputBox.Show(
                destino == DestinoSobrante.DeLaTienda
                    ? $"El sobrante de {porAclarar.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} del corte «{folio}» pasa a otros productos: " +
                      "nadie lo reclamó y se queda en la tienda. ¿Por qué se decide así?"
                    : $"El sobrante de {porAclarar.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} del corte «{folio}» se le regresó a su dueño " +
                      "y sale de la bóveda. ¿A quién y por qué?",
                "Aclarar el sobrante", "") ?? "";
            // Cancel, which yields null and then "", and a reason of only spaces both stop here
            // without calling the service.
            if (motivo.Trim().Length == 0)
            {
                return; // canceló: no se aclara nada
            }

            try
            {
                // A null policy id means the service declined. Its message goes to both a warning
                // box and the status label, and the grid is left untouched.
                int? idPoliza = SobrantesCajaService.Aclarar(idCorte, destino, motivo, out string msg);
                if (idPoliza == null)
                {
                    XtraMessageBox.Show(this, msg, "No se aclaró", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _lblEstado.Text = msg;
                    return;
                }

                // Consultar rewrites the status label, so the success message has to be set after
                // it.
                Consultar();   // el corte sale de la lista: ya no tiene nada por aclarar
                _lblEstado.Text = $"{msg} Póliza #{idPoliza}.";
            }
            catch (Exception ex)
            {
                // The corte id goes along as context for the error report. The grid and status
                // keep their previous content.
                ErroresUi.Mostrar(this, "FrmSobrantesPorAclarar.Aclarar",
                    "No se aclaró el sobrante: la operación se revirtió completa y el sobrante sigue pendiente.",
                    ex, $"corte {idCorte}");
            }
        }

        /// <summary>
        /// Only the components container is released here; the controls belong to the form's
        /// Controls collection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The grid is added before the footer and the band. WinForms docks the last-added control
        /// first, so the band and the footer take their edges and the filled grid gets the space
        /// left. The view is read-only with a footer row, and the Load handler is wired at the end.
        /// </summary>
        private void InitializeComponent()
        {
            _banda = new BandaContable();
            _piezaDesde = new FlowLayoutPanel();
            _lblDesde = new LabelControl();
            _dtDesde = new DevExpress.XtraEditors.DateEdit();
            _piezaHasta = new FlowLayoutPanel();
            _lblHasta = new LabelControl();
            _dtHasta = new DevExpress.XtraEditors.DateEdit();
            _btnConsultar = new SimpleButton();
            _btnDeLaTienda = new SimpleButton();
            _btnDevuelto = new SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new GridView();
            _pie = new PanelControl();
            _lblEstado = new LabelControl();
            _piezaDesde.SuspendLayout();
            _piezaHasta.SuspendLayout();
            _banda.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();
            // _piezaDesde
            _piezaDesde.AutoSize = true;
            _piezaDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _piezaDesde.FlowDirection = FlowDirection.LeftToRight;
            _piezaDesde.Margin = new Padding(0, 0, 10, 0);
            _piezaDesde.WrapContents = false;
            _piezaDesde.Controls.Add(_lblDesde);
            _piezaDesde.Controls.Add(_dtDesde);
            _lblDesde.Margin = new Padding(0, 6, 4, 0);
            _lblDesde.Name = "_lblDesde";
            _lblDesde.Text = "Desde:";
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Size = new Size(110, 20);
            _dtDesde.TabIndex = 0;
            // _piezaHasta
            _piezaHasta.AutoSize = true;
            _piezaHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _piezaHasta.FlowDirection = FlowDirection.LeftToRight;
            _piezaHasta.Margin = new Padding(0, 0, 10, 0);
            _piezaHasta.WrapContents = false;
            _piezaHasta.Controls.Add(_lblHasta);
            _piezaHasta.Controls.Add(_dtHasta);
            _lblHasta.Margin = new Padding(0, 6, 4, 0);
            _lblHasta.Name = "_lblHasta";
            _lblHasta.Text = "Hasta:";
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Size = new Size(110, 20);
            _dtHasta.TabIndex = 1;
            // _btnConsultar
            _btnConsultar.Name = "_btnConsultar";
            _btnConsultar.Size = new Size(100, 26);
            _btnConsultar.TabIndex = 2;
            _btnConsultar.Text = "Consultar";
            _btnConsultar.Click += BtnConsultar_Click;
            // _btnDeLaTienda
            _btnDeLaTienda.Name = "_btnDeLaTienda";
            _btnDeLaTienda.Size = new Size(170, 26);
            _btnDeLaTienda.TabIndex = 3;
            _btnDeLaTienda.Text = "Es de la tienda…";
            _btnDeLaTienda.Click += BtnDeLaTienda_Click;
            // _btnDevuelto
            _btnDevuelto.Name = "_btnDevuelto";
            _btnDevuelto.Size = new Size(190, 26);
            _btnDevuelto.TabIndex = 4;
            _btnDevuelto.Text = "Se le devolvió a su dueño…";
            _btnDevuelto.Click += BtnDevuelto_Click;
            // _banda
            _banda.Controls.Add(_piezaDesde);
            _banda.Controls.Add(_piezaHasta);
            _banda.Controls.Add(_btnConsultar);
            _banda.Controls.Add(_btnDeLaTienda);
            _banda.Controls.Add(_btnDevuelto);
            _banda.Name = "_banda";
            _banda.TabIndex = 0;
            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
            // _vista
            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsBehavior.Editable = false;
            _vista.OptionsView.ShowGroupPanel = false;
            _vista.OptionsView.ShowFooter = true;
            // _pie
            _pie.Dock = DockStyle.Bottom;
            _pie.Name = "_pie";
            _pie.Size = new Size(1000, 64);
            _pie.TabIndex = 2;
            _pie.Controls.Add(_lblEstado);
            // _lblEstado
            _lblEstado.Dock = DockStyle.Fill;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new Padding(8, 4, 8, 4);
            _lblEstado.Text = "";
            // FrmSobrantesPorAclarar
            ClientSize = new Size(1000, 520);
            Controls.Add(_grid);
            Controls.Add(_pie);
            Controls.Add(_banda);
            MinimumSize = new Size(640, 400);
            Name = "FrmSobrantesPorAclarar";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Sobrantes de caja por aclarar";
            Load += FrmSobrantesPorAclarar_Load;
            _piezaDesde.ResumeLayout(false);
            _piezaHasta.ResumeLayout(false);
            _banda.ResumeLayout(false);
            _pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
