/*
 * Lists inventory transfers that have left their origin warehouse but have not yet been received,
 * optionally only those for one destination, and lets the user receive or cancel the selected one.
 * The destination lookup is filled when the form loads, but no query runs until Consultar is
 * pressed. Consultar builds a query whose pending amount comes from a SQL expression supplied by
 * TransitoTraspaso, then binds and formats the grid. Recibir and CancelarTraspaso both read the
 * focused row's id, check the same permission, and call Consultar again after a successful change
 * so the grid shows the new state.
 */
using System;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Inventario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Inventario
{
    /// <summary>Traspasos en camino: enviados y todavía no recibidos en el destino.</summary>
    public sealed class FrmTraspasosEnCamino : DevExpress.XtraEditors.XtraForm
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.LookUpEdit _lueDestino;
        private DevExpress.XtraEditors.SimpleButton _btnConsultar;
        private DevExpress.XtraEditors.SimpleButton _btnRecibir;
        private DevExpress.XtraEditors.SimpleButton _btnCancelar;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraEditors.LabelControl _lblAviso;
        private System.Windows.Forms.FlowLayoutPanel barra;
        private DevExpress.XtraEditors.LabelControl lbl;

        /// <summary>
        /// InitializeComponent must run first because ConfigurarUi dereferences the buttons and
        /// view it creates; reversing the order would throw a NullReferenceException.
        /// </summary>
        public FrmTraspasosEnCamino()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            foreach (var b in new[] { _btnConsultar, _btnRecibir, _btnCancelar })
                b.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);

            _btnConsultar.Click += (_, _) => Consultar();
            _btnRecibir.Click += (_, _) => Recibir();
            _btnCancelar.Click += (_, _) => CancelarTraspaso();
            // Double-clicking a row takes the same path as the Recibir button, including the
            // selection and permission checks.
            _view.DoubleClick += (_, _) => Recibir();
            // Warehouses load on Load rather than in the constructor; the grid stays empty until
            // the user presses Consultar.
            Load += (_, _) => CargarAlmacenes();
        }

        private void CargarAlmacenes()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                var dt = new DataTable();
                using (var da = new SqlDataAdapter(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes ORDER BY Nombre", cn))
                    da.Fill(dt);
                _lueDestino.Properties.DataSource = dt;
                _lueDestino.Properties.DisplayMember = "Nombre";
                _lueDestino.Properties.ValueMember = "IdAlmacen";
                _lueDestino.Properties.Columns.Clear();
                _lueDestino.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén"));
                // Por defecto, el almacén de la sesión.
                if (Program.IdAlmacen.HasValue) _lueDestino.EditValue = Program.IdAlmacen.Value;
            }
            catch (Exception ex) { AppLogger.Warn($"[FrmTraspasosEnCamino] almacenes: {ex.Message}"); }
        }

        private void Consultar()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Sin tablas de tránsito no hay en qué leer ni cómo cancelar.
                if (!TransitoTraspasoService.EsquemaDisponible(cn))
                {
                    // Returns without touching the grid, so results from an earlier query stay
                    // visible under this warning.
                    _lblAviso.Text = "Esta base no tiene las tablas del traspaso (migración V561) o sus columnas "
                                   + "de tránsito (V501). Corra Administración → Verificar y reparar tablas, "
                                   + "que las crea.";
                    return;
                }
                // The fragment is appended after the destination filter inside WHERE, so it has to
                // be empty or start with its own AND for the SQL to stay valid.
                string cf = ReporteFiltros.CandadoFranquicia(null, null, "t.IdAlmacenDestino");
                string filtroDest = _lueDestino.EditValue != null && _lueDestino.EditValue != DBNull.Value
                                  ? " AND t.IdAlmacenDestino = @dest" : "";

                // Pendiente = lo que salió del origen y todavía no entró al destino.
                bool tieneDevuelta = ReporteFiltros.ColExiste(cn, "DetalleTransferencias",
                    "CantidadDevuelta");
                // The column check lets the expression subtract returned quantities only where the
                // schema has CantidadDevuelta; the alias "d" must match the alias used in
                // selectPend.
                string enTransito = IxriZo.Core.Inventario.TransitoTraspaso.EnTransitoSqlPositivo(
                    "d", tieneDevuelta);

                // Correlated subquery summing each detail line of the transfer; with no lines SUM
                // yields NULL, which the outer ISNULL turns into 0.
                string selectPend = "(SELECT SUM(" + enTransito + ") FROM dbo.DetalleTransferencias d "
                  + "WHERE d.IdTransferencia = t.IdTransferencia)";

                var dt = new DataTable();
                // Dias counts day boundaries from FechaEnvio, or from Fecha when no send date is
                // stored, to the server-side now expression; e.g. sent at 23:00 and queried at
                // 01:00 the next day gives 1.
                using (var cmd = new SqlCommand($@"
SELECT t.IdTransferencia,
       ISNULL(t.Folio,'')                AS Folio,
       t.Fecha,
       ISNULL(ao.Nombre,'')              AS Origen,
       ISNULL(ad.Nombre,'')              AS Destino,
       ISNULL(t.Estatus,'')              AS Estatus,
       Pendiente = ISNULL({selectPend}, 0),
       Dias = DATEDIFF(DAY, ISNULL(t.FechaEnvio, t.Fecha), {HorarioSistema.SqlAhora()})
FROM dbo.Transferencias t
LEFT JOIN dbo.Almacenes ao ON ao.IdAlmacen = t.IdAlmacenOrigen
LEFT JOIN dbo.Almacenes ad ON ad.IdAlmacen = t.IdAlmacenDestino
WHERE t.Estatus = @env {filtroDest} {cf}
ORDER BY t.Fecha", cn))
                {
                    // Only transfers whose status is exactly "Enviada" are listed.
                    cmd.Parameters.AddWithValue("@env", "Enviada");
                    if (filtroDest.Length > 0) cmd.Parameters.AddWithValue("@dest", _lueDestino.EditValue);
                    using var da = new SqlDataAdapter(cmd);
                    da.Fill(dt);
                }

                // Col runs after binding because the grid builds its columns from the DataTable;
                // Col skips any name that is not present.
                _grid.DataSource = dt;
                Col("Folio", "Folio", 110);
                Col("Fecha", "Enviado", 110);
                Col("Origen", "Origen", 160);
                Col("Destino", "Destino", 160);
                // Four decimals, since quantities in transit can be fractional.
                Col("Pendiente", "En camino", 100, "n4");
                Col("Dias", "Días", 60, "n0");
                // Hidden rather than removed, so IdSeleccionado can still read IdTransferencia
                // from the focused row.
                if (_view.Columns["IdTransferencia"] != null) _view.Columns["IdTransferencia"].Visible = false;
                if (_view.Columns["Estatus"] != null) _view.Columns["Estatus"].Visible = false;
                GridViewHelper.AplicarTodasMejoras(_view);

                _lblAviso.Text = dt.Rows.Count == 0
                    ? "No hay traspasos en camino hacia ese almacén."
                    : $"{dt.Rows.Count} traspaso(s) en camino. Elija uno y presione Recibir "
                    + "(o haga doble clic). Lo que aparece aquí ya salió del origen y no está en el destino.";
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, $"{nameof(FrmTraspasosEnCamino)}.{nameof(Consultar)}", "No se pudieron leer los traspasos en camino.", ex); }
        }

        /// <summary>
        /// Sets caption and width; a non-empty format also makes the column numeric and
        /// right-aligned, while the default empty format leaves the display untouched.
        /// </summary>
        private void Col(string campo, string titulo, int ancho, string formato = "")
        {
            var col = _view.Columns[campo];
            if (col == null) return;
            col.Caption = titulo;
            col.Width = ancho;
            if (formato.Length > 0)
            {
                col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = formato;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }
        }

        /// <summary>
        /// Returns an empty string when no row is focused or the value is null.
        /// </summary>
        private string FolioSeleccionado()
        {
            var v = _view.GetFocusedRowCellValue("Folio");
            return (v?.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns 0 when no row is focused or the id is DBNull; callers treat any value of 0 or
        /// less as "nothing selected".
        /// </summary>
        private int IdSeleccionado()
        {
            var v = _view.GetFocusedRowCellValue("IdTransferencia");
            return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
        }

        private void Recibir()
        {
            int id = IdSeleccionado();
            if (id <= 0)
            {
                XtraMessageBox.Show("Elija un traspaso.", "Recibir",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // The permission check comes after the selection check, so the user is only asked
            // about permission once a row is chosen.
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Recibir un traspaso"))
                return;
            using var f = new FrmRecibirTraspaso(id, FolioSeleccionado());
            // The list is refreshed only when the dialog closes with OK.
            if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Consultar();
        }

        private void CancelarTraspaso()
        {
            int id = IdSeleccionado();
            if (id <= 0)
            {
                XtraMessageBox.Show("Elija un traspaso.", "Cancelar",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            if (!RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA",
                    "Cancelar un traspaso en camino")) return;

            // Read now, so the final message can still name the transfer after Consultar reloads
            // the grid.
            string folio = FolioSeleccionado();

            // Se lee el pendiente ANTES de confirmar.
            string estatusActual;
            // Sums the quantity still in transit across all lines, e.g. 2.5 and 1 give 3.5;
            // PuedeCancelar then judges this amount together with the current status.
            System.Collections.Generic.List<RenglonTransito> renglones =
                TransitoTraspasoService.Renglones(id, out estatusActual);
            decimal enCamino = 0m;
            foreach (RenglonTransito r in renglones) enCamino += r.EnTransito;

            var plan = IxriZo.Core.Inventario.TransitoTraspaso.PuedeCancelar(estatusActual, enCamino);
            if (!plan.SePuede)
            {
                XtraMessageBox.Show(plan.Motivo, "No se puede cancelar",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // plan.Motivo serves both as the refusal text and as the opening of this confirmation.
            // No is the default button, and any answer other than Yes aborts.
            if (XtraMessageBox.Show(plan.Motivo + Environment.NewLine + Environment.NewLine
                    + "La mercancía que sigue en camino REGRESA al almacén de origen. Lo que ya se recibió "
                    + "se queda en el destino.",
                    "Cancelar traspaso", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2)
                != System.Windows.Forms.DialogResult.Yes) return;

            try
            {
                // Falls back to user id 0 when there is no current user; the service returns how
                // many lines it touched and how many units went back.
                var (renglonesTocados, piezasRegresadas) = TransitoTraspasoService.Cancelar(
                    id, Program.UsuarioActual?.IdUsuario ?? 0);
                // The folio line is left out when the row had no folio.
                XtraMessageBox.Show(
                    (folio.Length > 0 ? $"Traspaso {folio} cancelado.\n\n" : string.Empty)
                    + $"Regresaron {piezasRegresadas:N4} unidades al almacén de origen en {renglonesTocados} renglón(es).",
                    "Traspaso cancelado",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Consultar();
            }
            catch (Exception ex) { ErroresUi.Mostrar(this, $"{nameof(FrmTraspasosEnCamino)}.Cancelar", "No se canceló el traspaso: no se movió nada.", ex); }
        }

        /// <summary>
        /// Disposes the designer container only on an explicit dispose, then lets the base form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in code: a wrapping toolbar at the top, a fixed-height hint label at
        /// the bottom and a read-only grid filling the rest. The grid is added to Controls first
        /// because WinForms docks the last-added controls first, so the top bar and bottom label
        /// take their edges before the grid fills what remains.
        /// </summary>
        private void InitializeComponent()
        {
            _lueDestino = new DevExpress.XtraEditors.LookUpEdit();
            _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _btnRecibir = new DevExpress.XtraEditors.SimpleButton();
            _btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblAviso = new DevExpress.XtraEditors.LabelControl();

            Text = "Traspasos en camino";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(980, 520);
            MinimumSize = new System.Drawing.Size(760, 400);

            barra = new System.Windows.Forms.FlowLayoutPanel();
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.AutoSize = true;
            barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            barra.WrapContents = true;
            barra.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);

            lbl = new DevExpress.XtraEditors.LabelControl();
            lbl.Text = "Almacén destino:";
            lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lbl.Size = new System.Drawing.Size(100, 20);
            lbl.Margin = new System.Windows.Forms.Padding(2, 9, 4, 4);

            _lueDestino.Size = new System.Drawing.Size(240, 22);
            _lueDestino.Margin = new System.Windows.Forms.Padding(2, 7, 10, 4);
            _lueDestino.Properties.NullText = "(todos)";

            _btnConsultar.Size = new System.Drawing.Size(110, 28);
            _btnConsultar.Text = "Consultar";
            _btnRecibir.Size = new System.Drawing.Size(110, 28);
            _btnRecibir.Text = "Recibir…";
            _btnCancelar.Size = new System.Drawing.Size(150, 28);
            _btnCancelar.Text = "Cancelar traspaso";

            barra.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, _lueDestino, _btnConsultar, _btnRecibir, _btnCancelar });

            _lblAviso.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblAviso.Height = 34;
            _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblAviso.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
            _lblAviso.Text = "Elija el almacén destino y presione Consultar. Lo que aparece aquí ya salió del origen y todavía no está en el destino.";

            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view;
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;

            Controls.Add(_grid);
            Controls.Add(_lblAviso);
            Controls.Add(barra);
        }
    }
}
