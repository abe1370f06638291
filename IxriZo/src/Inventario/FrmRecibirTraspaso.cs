/*
 * A WinForms dialog that records the receipt of an inventory transfer that is still in transit. On
 * load it fetches the transfer's lines from TransitoTraspasoService and keeps them in _renglones.
 * Only lines with quantity still on the way are copied into a DataTable bound to the grid, and
 * each table row keeps its list index in Idx. Every cell edit reruns TransitoTraspaso.Recibir on
 * each row to refresh a summary. Aplicar writes the captured values back onto the list items, asks
 * for confirmation using that summary and sends them to TransitoTraspasoService.Recibir; closing
 * with unsaved captures asks before discarding them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Reportes;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Recibe un traspaso: para cada artículo que falta, captura cuánto LLEGÓ al
    /// destino, cuánto se declara PERDIDO en el camino y cuánto regresó al origen.
    /// </summary>
    internal sealed class FrmRecibirTraspaso : DevExpress.XtraEditors.XtraForm
    {
        private readonly int _idTransferencia;
        private readonly string _folio;
        /// <summary>
        /// Set only after a successful Recibir, so OnFormClosing lets the form close without the
        /// discard prompt.
        /// </summary>
        private bool _aplicado;

        /// <summary>
        /// Replaced on Load; grid rows point into it through Idx, so it must not be reordered once
        /// Cargar has run.
        /// </summary>
        private List<RenglonTransito> _renglones = new List<RenglonTransito>();
        /// <summary>
        /// Columns are created in Cargar and the table is bound to the grid there, so the grid's
        /// columns come from this table.
        /// </summary>
        private readonly DataTable _dt = new DataTable();

        public FrmRecibirTraspaso(int idTransferencia, string folio = "")
        {
            InitializeComponent();
            _idTransferencia = idTransferencia;
            _folio = (folio ?? string.Empty).Trim();
            if (_folio.Length > 0) Text = "Recibir traspaso " + _folio;

            btnOk.Click += (_, __) => Aplicar();
            btnNo.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            _view.CellValueChanged += (_, __) => Resumir();
            Load += (_, __) =>
            {
                try
                {
                    string _e;
                    _renglones = TransitoTraspasoService.Renglones(_idTransferencia, out _e);
                    Cargar(_e);
                }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(this, "FrmRecibirTraspaso.Load",
                        "No se pudieron leer los renglones del traspaso.", ex);
                    // Closing is deferred with BeginInvoke until the Load handler returns. No cell
                    // holds a capture yet, so HayCaptura returns false and the discard prompt does
                    // not appear.
                    BeginInvoke(new Action(Close));
                }
            };
        }

        /// <summary>
        /// Commits any open editor first, so a value typed but not yet confirmed still counts. Only
        /// DBNull is treated as empty, so a typed 0 also counts as a capture.
        /// </summary>
        private bool HayCaptura()
        {
            // Solo avisa cuando hay algo que perder.
            try { _view.CloseEditor(); _view.UpdateCurrentRow(); } catch { /*no hacía falta*/ }
            foreach (DataRow r in _dt.Rows)
            {
                if (r["Recibe"] != DBNull.Value || r["Perdido"] != DBNull.Value || r["Regresado"] != DBNull.Value)
                    return true;
            }
            return false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The checks short-circuit, so the prompt only appears when the close is not already
            // cancelled, nothing was applied, Windows is not shutting down and some cell was
            // captured. The default button is No.
            if (!e.Cancel && !_aplicado && e.CloseReason != CloseReason.WindowsShutDown
                && HayCaptura()
                && XtraMessageBox.Show(this,
                       "Lo capturado en esta recepción NO se ha guardado.\n\n¿Cerrar y descartarlo?",
                       "Recepción sin guardar",
                       MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        private void Cargar(string estatus)
        {
            _dt.Columns.Add("Idx", typeof(int));
            _dt.Columns.Add("Clave", typeof(string));
            _dt.Columns.Add("Articulo", typeof(string));
            _dt.Columns.Add("Enviado", typeof(decimal));
            _dt.Columns.Add("YaRecibido", typeof(decimal));
            _dt.Columns.Add("EnCamino", typeof(decimal));
            _dt.Columns.Add("Recibe", typeof(decimal));
            _dt.Columns.Add("Perdido", typeof(decimal));
            _dt.Columns.Add("Regresado", typeof(decimal));

            for (int i = 0; i < _renglones.Count; i++)
            {
                var r = _renglones[i];
                if (r.EnTransito <= 0m) continue;
                var row = _dt.NewRow();
                row["Idx"] = i;
                row["Clave"] = r.Clave;
                row["Articulo"] = r.Descripcion;
                row["Enviado"] = r.Enviado;
                row["YaRecibido"] = r.Recibido;
                row["EnCamino"] = r.EnTransito;
                // A blank Llegó cell is passed on as null and blank Perdido or Regresado cells as
                // 0. The header text tells the user that a blank row means everything pending
                // arrived.
                row["Recibe"] = DBNull.Value;     // capture SOLO lo que falló
                row["Perdido"] = DBNull.Value;
                row["Regresado"] = DBNull.Value;
                _dt.Rows.Add(row);
            }

            // Binding creates the grid columns. It has to come before the Col calls because Col
            // silently does nothing for a missing column.
            _grid.DataSource = _dt;

            // Solo estas tres son editables. El resto es referencia.
            Col("Clave", "Clave", 100, false, "");
            Col("Articulo", "Artículo", 250, false, "");
            Col("Enviado", "Enviado", 95, false, "n4");
            Col("YaRecibido", "Ya recibido", 100, false, "n4");
            Col("EnCamino", "En camino", 100, false, "n4");
            // The editable columns use Col's default "n4" numeric format.
            Col("Recibe", "Llegó", 95, true);
            Col("Perdido", "Perdido", 95, true);
            Col("Regresado", "Regresó al origen", 130, true);

            // Idx stays in the view, hidden, because Resumir and Aplicar use it to find the
            // matching line in _renglones.
            if (_view.Columns["Idx"] != null) _view.Columns["Idx"].Visible = false;
            GridViewHelper.AplicarTodasMejoras(_view);

            Resumir();
            // Resumir leaves the label alone when there are no rows, so this message is the only
            // text shown in that case.
            if (_dt.Rows.Count == 0)
                _lblResumen.Text = "No queda nada por recibir de este traspaso.";
        }

        private void Resumir()
        {
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            decimal alDestino = 0m, perdido = 0m, alOrigen = 0m, siguen = 0m;
            foreach (DataRow row in _dt.Rows)
            {
                // The quantity already settled before this receipt is what was received plus what
                // was previously declared lost or returned.
                var r = _renglones[Convert.ToInt32(row["Idx"])];
                var plan = TransitoTraspaso.Recibir(new RenglonRecepcion(
                    enviado: r.Enviado,
                    recibidoAntes: r.Recibido + r.Merma + r.Devuelto,
                    recibeAhora: row["Recibe"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["Recibe"]),
                    mermaDeclarada: row["Perdido"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Perdido"]),
                    devueltoAlOrigen: row["Regresado"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Regresado"])));

                alDestino += plan.AlDestino;
                perdido   += plan.Merma;
                alOrigen  += plan.AlOrigen;
                siguen    += plan.SigueEnTransito;
            }

            if (_dt.Rows.Count > 0)
            {
                _lblResumen.Text =
                    $"Entran {alDestino:N4} al destino · " +
                    $"{perdido:N4} declaradas perdidas · " +
                    $"{alOrigen:N4} regresan al origen · " +
                    $"{siguen:N4} seguirían en camino.";
            }
        }

        private void Aplicar()
        {
            _view.CloseEditor();
            _view.UpdateCurrentRow();

            // Every displayed row is collected, blank ones included with RecibeAhora null. The
            // list can only be empty when no row was shown at all.
            var captura = new List<RenglonTransito>();
            foreach (DataRow row in _dt.Rows)
            {
                var r = _renglones[Convert.ToInt32(row["Idx"])];
                // Writes onto the same objects held in _renglones. After a failed Recibir the
                // values stay on them, and the next Aplicar overwrites them.
                r.RecibeAhora = row["Recibe"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["Recibe"]);
                r.MermaAhora    = row["Perdido"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Perdido"]);
                r.DevueltoAhora = row["Regresado"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Regresado"]);
                captura.Add(r);
            }

            if (captura.Count == 0)
            {
                XtraMessageBox.Show("No hay nada que recibir.", "Recibir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Refreshes the label from the committed cells, because its text is reused in the
            // confirmation message.
            Resumir();
            bool conPerdida = false;
            foreach (var r in captura)
                if (r.MermaAhora > 0m || r.DevueltoAhora > 0m) { conPerdida = true; break; }

            var msg = (_folio.Length > 0 ? "Traspaso " + _folio + "\n\n" : "")
                      + _lblResumen.Text + "\n\n"
                      + "¿Registrar la recepción?";

            if (XtraMessageBox.Show(this, msg, "Confirmar recepción",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    conPerdida ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                return;

            try
            {
                // The user id falls back to 0 when no current user is set.
                var res = TransitoTraspasoService.Recibir(_idTransferencia, captura, Program.UsuarioActual?.IdUsuario ?? 0);

                string texto = (_folio.Length > 0 ? "Traspaso " + _folio + ".\n\n" : "")
                               + $"Entraron {res.AlDestino:N4} unidades al almacén destino.";
                if (res.Perdido > 0m)
                    texto += Environment.NewLine + $"Se declararon {res.Perdido:N4} perdidas en el camino.";
                texto += Environment.NewLine + (res.Estatus == "Recibida"
                    ? "El traspaso queda RECIBIDO."
                    : "El traspaso sigue abierto: todavía queda mercancía en camino.");

                // Set before Close so that OnFormClosing skips the unsaved-capture prompt.
                _aplicado = true;
                XtraMessageBox.Show(texto, "Recepción registrada", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The form stays open with the captured cells intact, so the user can correct them
                // and try again.
                ErroresUi.Mostrar(this, "FrmRecibirTraspaso.Aplicar",
                    "No se registró la recepción. No se movió nada: la operación se revirtió completa.", ex);
            }
        }

        #region "Diseñador"

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraEditors.LabelControl _lblResumen;
        private DevExpress.XtraEditors.LabelControl cab;
        private DevExpress.XtraEditors.PanelControl pie;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnNo;

        protected override void Dispose(bool disposing)
        { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        private void InitializeComponent()
        {
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblResumen = new DevExpress.XtraEditors.LabelControl();

            Text = "Recibir traspaso";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 480);
            MinimumSize = new Size(700, 360);

            cab = new DevExpress.XtraEditors.LabelControl();
            cab.Dock = DockStyle.Top;
            cab.Height = 56;
            cab.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            cab.Padding = new Padding(10, 8, 10, 4);
            cab.Text = "Capture SOLO lo que falló. Un renglón en blanco significa que llegó todo lo que faltaba."
                     + Environment.NewLine
                     + "Lo que no llegó va en «Perdido»: sale del inventario aquí, que es donde se perdió. Sin declararlo, sigue en camino.";

            _grid.Dock = DockStyle.Fill;
            _grid.MainView = _view;
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = true;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ColumnAutoWidth = false;

            pie = new DevExpress.XtraEditors.PanelControl();
            pie.Dock = DockStyle.Bottom;
            pie.Height = 46;

            btnOk = new DevExpress.XtraEditors.SimpleButton();
            btnOk.Text = "Recibir";
            btnOk.Width = 110;
            btnOk.Height = 30;
            btnOk.Location = new Point(660, 8);

            btnNo = new DevExpress.XtraEditors.SimpleButton();
            btnNo.Text = "Cerrar";
            btnNo.Width = 100;
            btnNo.Height = 30;
            btnNo.Location = new Point(776, 8);
            btnOk.Anchor = btnNo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            _lblResumen.Location = new Point(12, 14);
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            _lblResumen.Size = new Size(620, 20);

            pie.Controls.AddRange(new Control[] { _lblResumen, btnOk, btnNo });
            Controls.Add(_grid);
            Controls.Add(pie);
            Controls.Add(cab);
        }

        /// <summary>
        /// Sets the caption, width and editability of a bound column. A non-empty fmt makes the
        /// column numeric and right-aligned; an empty fmt leaves it as plain text.
        /// </summary>
        private void Col(string campo, string titulo, int ancho, bool editable, string fmt = "n4")
        {
            var c = _view.Columns[campo];
            if (c == null) return;
            c.Caption = titulo;
            c.Width = ancho;
            c.OptionsColumn.AllowEdit = editable;
            if (fmt.Length > 0)
            {
                c.DisplayFormat.FormatType = FormatType.Numeric;
                c.DisplayFormat.FormatString = fmt;
                c.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            }
        }

        #endregion
    }
}
