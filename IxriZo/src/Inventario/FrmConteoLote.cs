/*
 * Lets the user enter physical counts per lot for one article in an inventory count, then save
 * them. On Load, the lots that ConteoLoteService.ObtenerLotesParaConteo returns for the article
 * and warehouse fill a DataTable with their system stock. The lot counts already stored in
 * ConteoInventarioDetalle are then laid over that table, and any stored lots that match no row are
 * appended. The grid edits that table directly, and Guardar turns its rows into LoteConteoLinea
 * objects for ConteoLoteService.GuardarLineas. Both adding lots and saving require _editable and
 * _capturaLeida, and _capturaLeida is set only by a successful read of the stored counts.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Captura física por lote dentro del conteo. Muestra la captura ya guardada
    /// de ese artículo (incluyendo lotes nuevos) y los lotes vigentes del almacén con
    /// su existencia del sistema. Guarda con <see cref="ConteoLoteService"/>.
    /// </summary>
    public sealed class FrmConteoLote : XtraForm
    {
        private readonly int _idConteo;
        private readonly int _idArticulo;
        private readonly string _almacenNombre;
        private readonly bool _editable;
        /// <summary>
        /// The grid is bound to this table, and its columns are created in Cargar. EsNuevo has no
        /// grid column; it marks rows added with the button or stored without a lot id, which must
        /// have a lot number before saving.
        /// </summary>
        private readonly DataTable _dt = new DataTable();
        // True solo si la consulta de lo ya capturado por lote respondió sin error.
        // Si la lectura falla no se guarda ni se agregan lotes: al guardar se reemplaza toda
        // la captura por lote de ese artículo, y guardar lo que se ve sin haber sabido qué
        // había capturado borraría en silencio los conteos de lote ya guardados antes.
        private bool _capturaLeida;

        private System.ComponentModel.IContainer components = null;
        private LabelControl lblInfo;
        private FlowLayoutPanel flpBarra;
        private SimpleButton btnNuevo;
        private SimpleButton btnGuardar;
        private SimpleButton btnCerrar;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
        private DevExpress.XtraGrid.Columns.GridColumn colNumeroLote;
        private DevExpress.XtraGrid.Columns.GridColumn colCaducidad;
        private DevExpress.XtraGrid.Columns.GridColumn colExistenciaSistema;
        private DevExpress.XtraGrid.Columns.GridColumn colCantidadContada;

        public FrmConteoLote(int idConteo, int idArticulo, string clave, string nombre, string almacenNombre, bool editable)
        {
            InitializeComponent();
            _idConteo = idConteo;
            _idArticulo = idArticulo;
            // A null warehouse name becomes an empty string before Cargar passes it to the lot
            // query.
            _almacenNombre = almacenNombre ?? "";
            _editable = editable;
            Text = "Conteo por lote — " + clave + "  " + nombre;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnGuardar);
            lblInfo.Appearance.ForeColor = TemaTouch.TextoTenue;
            // A read-only form locks every column; the system stock column is read-only in all
            // cases.
            if (!_editable)
            {
                foreach (DevExpress.XtraGrid.Columns.GridColumn c in view.Columns) c.OptionsColumn.ReadOnly = true;
            }
            // Called while _capturaLeida is still false, so both action buttons stay disabled
            // until Load has read the stored counts.
            HabilitarAcciones();
        }

        /// <summary>
        /// Las acciones nacen bloqueadas y solo se liberan cuando la consulta de lo ya
        /// capturado termina sin error. Capturar un lote nuevo reemplaza toda la captura por
        /// lote de este artículo, así que no debe ser posible mientras esa lectura siga sin
        /// confirmarse; cada reapertura consulta de nuevo y no conserva un estado anterior.
        /// Nacen apagadas en el Designer, así que se enciende aquí y nunca al inicio de Load.
        /// </summary>
        private void HabilitarAcciones()
        {
            bool activo = _editable && _capturaLeida;
            btnNuevo.Enabled = activo;
            btnGuardar.Enabled = activo;
        }

        private void FrmConteoLote_Load(object sender, EventArgs e)
        {
            // Cargar can throw from the catalog query, while failures inside CargarCapturadas are
            // caught there and only clear _capturaLeida. Either way the finally block re-evaluates
            // the buttons.
            try { Cargar(); }
            catch (Exception ex)
            {
                _capturaLeida = false;
                ErroresUi.Mostrar(this, "FrmConteoLote.Cargar",
                    "No se pudieron consultar los lotes del artículo.", ex,
                    $"conteo {_idConteo}, artículo {_idArticulo}");
                lblInfo.Text = "No se pudieron consultar los lotes de este artículo, así que no se puede " +
                               "guardar. Cierre esta ventana y vuelva a abrir la captura por lote.";
            }
            finally { HabilitarAcciones(); }
        }

        private void btnNuevo_Click(object sender, EventArgs e) => AgregarLoteNuevo();

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        // ------------------------------------------------------------------------
        // Carga: lotes del catálogo + captura ya guardada.
        // ------------------------------------------------------------------------
        private void Cargar()
        {
            _dt.Columns.Add("IdLote", typeof(int));
            _dt.Columns.Add("NumeroLote", typeof(string));
            _dt.Columns.Add("Caducidad", typeof(DateTime));
            _dt.Columns.Add("ExistenciaSistema", typeof(decimal));
            _dt.Columns.Add("CantidadContada", typeof(decimal));
            _dt.Columns.Add("EsNuevo", typeof(bool));

            foreach (LoteConteoLinea l in ConteoLoteService.ObtenerLotesParaConteo(_idArticulo, _almacenNombre))
            {
                DataRow row = _dt.NewRow();
                row["IdLote"] = l.IdLote;
                row["NumeroLote"] = l.NumeroLote;
                // A null expiry boxes to a null object, so the ?? stores DBNull, which the
                // DataTable accepts.
                row["Caducidad"] = (object)l.Caducidad ?? DBNull.Value;
                row["ExistenciaSistema"] = l.ExistenciaSistema;
                // Catalog rows start uncounted; Guardar sends an empty cell as a null count,
                // distinct from a count of 0.
                row["CantidadContada"] = DBNull.Value;
                row["EsNuevo"] = false;
                _dt.Rows.Add(row);
            }

            // The overlay runs before binding, so the grid first appears with the saved counts
            // already merged in.
            CargarCapturadas();
            grid.DataSource = _dt;
        }

        /// <summary>
        /// Sobrepone a las filas del catálogo lo ya capturado. Es lo que permite que una
        /// captura por lote cerrada y reabierta muestre lo guardado y no solo el catálogo.
        /// </summary>
        private void CargarCapturadas()
        {
            try
            {
                // Reads only rows for this count and article that carry a lot number. ISNULL turns
                // a missing lot id into 0, which selects matching by number below.
                using (var cn = Helpers.SqlConnectionFactory.OpenNew("CargarCapturadas", "C:\\ixrizo-inst\\IxriZo\\Inventario\\FrmConteoLote.cs"))
                using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT ISNULL(IdLote,0) AS IdLote, NumeroLote, Caducidad, ExistenciaSistema, CantidadContada
                    FROM   dbo.ConteoInventarioDetalle
                    WHERE  IdConteo = @c AND IdArticulo = @a AND NumeroLote IS NOT NULL", cn))
                {
                    cmd.Parameters.AddWithValue("@c", _idConteo);
                    cmd.Parameters.AddWithValue("@a", _idArticulo);
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            int idLote = Convert.ToInt32(rd["IdLote"]);
                            string numero = rd["NumeroLote"]?.ToString() ?? "";
                            object cont = rd["CantidadContada"];
                            DataRow match = null;
                            foreach (DataRow row in _dt.Rows)
                            {
                                // A stored row with a lot id matches the table row with the same
                                // IdLote. A row with id 0 matches by lot number, trimmed and
                                // case-insensitive, so a stored " a12 " fills the row shown as
                                // "A12". The first match wins.
                                if ((idLote > 0 && Convert.ToInt32(row["IdLote"]) == idLote) ||
                                    (idLote <= 0 && string.Equals(row["NumeroLote"]?.ToString()?.Trim(), numero.Trim(),
                                        StringComparison.OrdinalIgnoreCase)))
                                { match = row; break; }
                            }
                            if (match != null)
                            {
                                // Only the counted quantity comes from the stored row; the
                                // catalog's expiry and system stock are kept.
                                match["CantidadContada"] = cont == DBNull.Value ? (object)DBNull.Value : Convert.ToDecimal(cont);
                            }
                            else
                            {
                                // A stored lot with no catalog row is appended with its stored
                                // expiry and stock, a null stock becoming 0. It is flagged EsNuevo
                                // only when its lot id is 0.
                                DataRow row = _dt.NewRow();
                                row["IdLote"] = idLote;
                                row["NumeroLote"] = numero;
                                row["Caducidad"] = rd["Caducidad"] == DBNull.Value ? (object)DBNull.Value : Convert.ToDateTime(rd["Caducidad"]);
                                row["ExistenciaSistema"] = rd["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["ExistenciaSistema"]);
                                row["CantidadContada"] = cont == DBNull.Value ? (object)DBNull.Value : Convert.ToDecimal(cont);
                                row["EsNuevo"] = idLote <= 0;
                                _dt.Rows.Add(row);
                            }
                        }
                        // Set only after every stored row has been merged; an exception partway
                        // through leaves it false.
                        _capturaLeida = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _capturaLeida = false;
                ErroresUi.Mostrar(this, "FrmConteoLote.CargarCapturadas",
                    "No se pudo consultar lo ya capturado por lote de este artículo.", ex,
                    $"conteo {_idConteo}, artículo {_idArticulo}");
                lblInfo.Text = "No se pudo consultar lo ya capturado de este artículo. Para no reemplazarlo con una " +
                               "captura incompleta, no se puede guardar: cierre esta ventana y vuelva a abrir la " +
                               "captura por lote.";
            }
        }

        // ------------------------------------------------------------------------
        // Lote nuevo.
        // ------------------------------------------------------------------------
        private void AgregarLoteNuevo()
        {
            // Same gate as the buttons, so a call while they are disabled does nothing.
            if (!_editable || !_capturaLeida) return;
            DataRow row = _dt.NewRow();
            row["IdLote"] = 0;
            row["NumeroLote"] = "";
            row["Caducidad"] = DBNull.Value;
            row["ExistenciaSistema"] = 0m;
            row["CantidadContada"] = DBNull.Value;
            row["EsNuevo"] = true;
            _dt.Rows.Add(row);
            // The new row is the table's last, and GetRowHandle maps that data index to a grid
            // handle so the cursor lands on it.
            view.FocusedRowHandle = view.GetRowHandle(_dt.Rows.Count - 1);
        }

        // ------------------------------------------------------------------------
        // Guardar.
        // ------------------------------------------------------------------------
        private void Guardar()
        {
            if (!_editable || !_capturaLeida) return;
            // Pushes the cell being edited and the focused row into _dt; without this the last
            // typed value would be missing from the lines built below.
            view.CloseEditor();
            view.UpdateCurrentRow();

            // Los lotes nuevos sin número no se pueden guardar.
            foreach (DataRow r in _dt.Rows)
            {
                // A single new row with a blank number stops the whole save before anything is
                // sent.
                bool esNuevo = r["EsNuevo"] != DBNull.Value && Convert.ToBoolean(r["EsNuevo"]);
                if (esNuevo && string.IsNullOrWhiteSpace(r["NumeroLote"]?.ToString()))
                {
                    XtraMessageBox.Show(this, "Los lotes nuevos requieren número de lote.",
                        "Falta el número de lote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            try
            {
                var lineas = new System.Collections.Generic.List<LoteConteoLinea>();
                foreach (DataRow r in _dt.Rows)
                {
                    string numero = r["NumeroLote"]?.ToString()?.Trim() ?? "";
                    // Rows that are not new but have a blank number are left out of the save
                    // instead of blocking it.
                    if (numero.Length == 0) continue;
                    // A null IdLote becomes 0, and an empty count cell becomes a null Contado,
                    // kept apart from an explicit 0.
                    lineas.Add(new LoteConteoLinea
                    {
                        IdLote = r["IdLote"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdLote"]),
                        NumeroLote = numero,
                        Caducidad = r["Caducidad"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["Caducidad"]),
                        ExistenciaSistema = r["ExistenciaSistema"] == DBNull.Value ? 0m : Convert.ToDecimal(r["ExistenciaSistema"]),
                        Contado = r["CantidadContada"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["CantidadContada"])
                    });
                }

                // Receives every row with a number, because saving replaces the article's whole
                // per-lot capture. On success the form closes with DialogResult.OK.
                ConteoLoteService.GuardarLineas(_idConteo, _idArticulo, lineas);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the form stays open with the grid as edited, so the user can retry
                // the save.
                ErroresUi.Mostrar(this, "FrmConteoLote.Guardar",
                    "No se pudo guardar el conteo por lote; no se escribió ningún cambio.", ex,
                    $"conteo {_idConteo}, artículo {_idArticulo}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer container; the grid, label and buttons are child controls,
            // which the base form disposes.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added as grid, then bar, then label, and docking is applied in reverse
        /// order of addition. So the label sits topmost, the button bar sits under it, and the grid
        /// fills the rest. btnNuevo and btnGuardar start disabled here.
        /// </summary>
        private void InitializeComponent()
        {
            lblInfo = new LabelControl();
            flpBarra = new FlowLayoutPanel();
            btnNuevo = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnCerrar = new SimpleButton();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            colNumeroLote = new DevExpress.XtraGrid.Columns.GridColumn();
            colCaducidad = new DevExpress.XtraGrid.Columns.GridColumn();
            colExistenciaSistema = new DevExpress.XtraGrid.Columns.GridColumn();
            colCantidadContada = new DevExpress.XtraGrid.Columns.GridColumn();
            flpBarra.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();

            // lblInfo
            lblInfo.Appearance.Options.UseTextOptions = true;
            lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInfo.Dock = DockStyle.Top;
            lblInfo.Name = "lblInfo";
            lblInfo.Padding = new Padding(8, 6, 8, 4);
            lblInfo.TabIndex = 0;
            lblInfo.Text = "Capture la cantidad contada por lote. Los faltantes y sobrantes ajustan el saldo de cada lote al cerrar el conteo.";

            // flpBarra
            flpBarra.AutoSize = true;
            flpBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBarra.Controls.Add(btnNuevo);
            flpBarra.Controls.Add(btnGuardar);
            flpBarra.Controls.Add(btnCerrar);
            flpBarra.Dock = DockStyle.Top;
            flpBarra.Name = "flpBarra";
            flpBarra.Padding = new Padding(6, 4, 6, 4);
            flpBarra.TabIndex = 1;

            // btnNuevo
            btnNuevo.Enabled = false;
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(170, 34);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Agregar lote nuevo";
            btnNuevo.Click += btnNuevo_Click;

            // btnGuardar
            btnGuardar.Enabled = false;
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(110, 34);
            btnGuardar.TabIndex = 1;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;

            // btnCerrar
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(100, 34);
            btnCerrar.TabIndex = 2;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;

            // grid
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });

            // view
            view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { colNumeroLote, colCaducidad, colExistenciaSistema, colCantidadContada });
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsSelection.MultiSelect = false;
            view.OptionsView.ShowGroupPanel = false;

            // colNumeroLote
            colNumeroLote.Caption = "Lote";
            colNumeroLote.FieldName = "NumeroLote";
            colNumeroLote.Name = "colNumeroLote";
            colNumeroLote.Visible = true;
            colNumeroLote.VisibleIndex = 0;
            colNumeroLote.Width = 160;

            // colCaducidad
            colCaducidad.Caption = "Caducidad";
            colCaducidad.DisplayFormat.FormatString = "dd/MM/yyyy";
            colCaducidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            colCaducidad.FieldName = "Caducidad";
            colCaducidad.Name = "colCaducidad";
            colCaducidad.Visible = true;
            colCaducidad.VisibleIndex = 1;
            colCaducidad.Width = 120;

            // colExistenciaSistema
            colExistenciaSistema.Caption = "Sistema";
            colExistenciaSistema.DisplayFormat.FormatString = "N4";
            colExistenciaSistema.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colExistenciaSistema.FieldName = "ExistenciaSistema";
            colExistenciaSistema.Name = "colExistenciaSistema";
            colExistenciaSistema.OptionsColumn.ReadOnly = true;
            colExistenciaSistema.Visible = true;
            colExistenciaSistema.VisibleIndex = 2;
            colExistenciaSistema.Width = 110;

            // colCantidadContada
            colCantidadContada.Caption = "Contado";
            colCantidadContada.DisplayFormat.FormatString = "N4";
            colCantidadContada.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            colCantidadContada.FieldName = "CantidadContada";
            colCantidadContada.Name = "colCantidadContada";
            colCantidadContada.Visible = true;
            colCantidadContada.VisibleIndex = 3;
            colCantidadContada.Width = 120;

            // FrmConteoLote
            ClientSize = new Size(720, 460);
            Controls.Add(grid);
            Controls.Add(flpBarra);
            Controls.Add(lblInfo);
            MinimizeBox = false;
            Name = "FrmConteoLote";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Conteo por lote";
            Load += FrmConteoLote_Load;
            flpBarra.ResumeLayout(false);
            flpBarra.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
