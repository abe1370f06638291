/*
 * Collects a destination warehouse, its display name and a written reason for a batch of pieces,
 * and hands them back through properties instead of saving anything itself. On Load the warehouse
 * catalog is read into a DataTable, filtered by FiltrarCatalogoAlmacenes, bound to the lookup, and
 * the register's default warehouse is preselected only if it is still in the list. The OK handler
 * checks both inputs before setting the three properties and DialogResult.OK. Callers should read
 * the properties only after OK, because Cancel leaves them at 0 and empty strings.
 */
using System;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Elige a qué almacén va a quedar <b>adscrito</b> un conjunto de piezas que <b>no mueve un solo metro</b>: solo dice a qué
    /// almacén pertenece cada pieza, con un motivo escrito.
    ///
    /// Muestra solo los almacenes activos que permite la licencia de la franquicia; nunca inserta uno.
    /// </summary>
    public sealed class FrmCorregirAlmacenPieza : XtraForm
    {
        /// <summary>
        /// Used only to build the count label text.
        /// </summary>
        private readonly int _cuantas;
        private readonly string _origen;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tabla;
        private LabelControl lblPiezas;
        private LabelControl lblOrigen;
        private LabelControl lblAlmacen;
        private LookUpEdit lueAlmacen;
        private LabelControl lblMotivo;
        private MemoEdit memoMotivo;
        private LabelControl lblNota;
        private System.Windows.Forms.TableLayoutPanel tablaBotones;
        private SimpleButton btnOk;
        private SimpleButton btnCancelar;

        /// <summary>
        /// Stays 0 until OK passes validation.
        /// </summary>
        public int IdAlmacenDestino { get; private set; }
        public string NombreDestino { get; private set; } = string.Empty;
        public string Motivo { get; private set; } = string.Empty;

        public FrmCorregirAlmacenPieza(int cuantas, string origen)
        {
            _cuantas = cuantas;
            // A null origin becomes empty, so the Length check in ConfigurarUi needs no null test.
            _origen = origen ?? string.Empty;
            InitializeComponent();
            // Must run after InitializeComponent, which creates the labels it writes to.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // For example, 1 gives "1 pieza marcada" and 3 gives "3 piezas marcadas"; 0 also takes
            // the plural form.
            lblPiezas.Text = _cuantas == 1 ? "1 pieza marcada" : $"{_cuantas} piezas marcadas";
            // With no origin the label stays blank instead of showing a bare prefix.
            lblOrigen.Text = _origen.Length > 0 ? "Hoy están en: " + _origen : string.Empty;
        }

        private void FrmCorregirAlmacenPieza_Load(object sender, EventArgs e)
        {
            try
            {
                // Inside this method, this local DataTable hides the layout-panel field that has
                // the same name.
                var tabla = new DataTable();
                tabla.Columns.Add("IdAlmacen", typeof(int));
                tabla.Columns.Add("Nombre", typeof(string));

                // ISNULL(Activo,1) counts a NULL flag as active, and ORDER BY 2 sorts by name. The
                // reader reads columns by position, so the SELECT list has to keep id first and
                // name second.
                using (var cnn = SqlConnectionFactory.OpenNew("FrmCorregirAlmacenPieza_Load"))
                using (var cmd = new SqlCommand(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') FROM dbo.Almacenes" +
                    (ColumnaExiste(cnn, "dbo.Almacenes", "Activo") ? " WHERE ISNULL(Activo,1) = 1" : string.Empty) +
                    " ORDER BY 2;", cnn))
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                        tabla.Rows.Add(rd.GetInt32(0), rd.GetString(1));

                // Filtering happens before binding and before the default check, so the default is
                // tested against the rows that remain.
                FranquiciaReportGuard.FiltrarCatalogoAlmacenes(tabla, "IdAlmacen");
                lueAlmacen.Properties.DataSource = tabla;

                // El almacén por defecto es el de la CAJA — pero si él ya no está permitido en esta licencia, se queda vacío.
                int? deCaja = AlmacenPredeterminado.DeLaCaja;
                // If the default is missing from the table, the editor shows its NullText prompt.
                if (deCaja.HasValue && tabla.Select($"IdAlmacen = {deCaja.Value}").Length > 0)
                    lueAlmacen.EditValue = deCaja.Value;
            }
            catch (Exception ex)
            {
                // The dialog stays open. If the list was never bound, no warehouse can be chosen
                // and OK keeps being refused.
                AppLogger.Debug("[FrmCorregirAlmacenPieza] " + ex.Message);
                XtraMessageBox.Show("No se pudo leer el catálogo de almacenes: " + ex.Message,
                    "Almacenes", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            object? v = lueAlmacen.EditValue;
            // The pattern tests come first, so Convert never runs on null or DBNull; an id of 0 or
            // less is also refused.
            if (v is null || v is DBNull || Convert.ToInt32(v) <= 0)
            {
                XtraMessageBox.Show("Elija el almacén al que pasan las piezas.", "Falta el almacén",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                lueAlmacen.Focus();
                return;
            }

            // The text is trimmed, so a reason made only of spaces counts as missing.
            string motivo = memoMotivo.Text.Trim();
            if (motivo.Length == 0)
            {
                XtraMessageBox.Show(
                    "Escriba el motivo: una pieza que cambia de almacén sin explicación no se distingue, meses después, de un " +
                    "traspaso que nadie registró.", "Falta el motivo",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                memoMotivo.Focus();
                return;
            }

            IdAlmacenDestino = Convert.ToInt32(v);
            // This is the Nombre column of the selected row, because that column is the
            // DisplayMember.
            NombreDestino = lueAlmacen.Text?.Trim() ?? string.Empty;
            Motivo = motivo;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        // Compatibilidad: una BD sin esta columna lee el catálogo completo.
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            // COL_LENGTH returns NULL when either the table or the column is missing, and both
            // cases yield 0.
            using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END;", cnn);
            cmd.Parameters.AddWithValue("@t", tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            object? r = cmd.ExecuteScalar();
            return r is not null && r is not DBNull && Convert.ToInt32(r) == 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up a two-column, six-row grid in which only the reason row has a percentage height,
        /// so that row takes up any spare space. The lookup's value is IdAlmacen, which BtnOk_Click
        /// converts to an int.
        /// </summary>
        private void InitializeComponent()
        {
            tabla = new System.Windows.Forms.TableLayoutPanel();
            lblPiezas = new LabelControl();
            lblOrigen = new LabelControl();
            lblAlmacen = new LabelControl();
            lueAlmacen = new LookUpEdit();
            lblMotivo = new LabelControl();
            memoMotivo = new MemoEdit();
            lblNota = new LabelControl();
            tablaBotones = new System.Windows.Forms.TableLayoutPanel();
            btnOk = new SimpleButton();
            btnCancelar = new SimpleButton();
            tabla.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).BeginInit();
            tablaBotones.SuspendLayout();
            SuspendLayout();

            // tabla
            tabla.ColumnCount = 2;
            tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 120F));
            tabla.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tabla.Controls.Add(lblPiezas, 0, 0);
            tabla.Controls.Add(lblOrigen, 0, 1);
            tabla.Controls.Add(lblAlmacen, 0, 2);
            tabla.Controls.Add(lueAlmacen, 1, 2);
            tabla.Controls.Add(lblMotivo, 0, 3);
            tabla.Controls.Add(memoMotivo, 1, 3);
            tabla.Controls.Add(lblNota, 0, 4);
            tabla.Controls.Add(tablaBotones, 0, 5);
            tabla.Dock = System.Windows.Forms.DockStyle.Fill;
            tabla.Location = new System.Drawing.Point(0, 0);
            tabla.Name = "tabla";
            tabla.Padding = new System.Windows.Forms.Padding(12, 10, 12, 8);
            tabla.RowCount = 6;
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            tabla.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42F));
            tabla.Size = new System.Drawing.Size(540, 330);
            tabla.TabIndex = 0;

            // lblPiezas
            tabla.SetColumnSpan(lblPiezas, 2);
            lblPiezas.Appearance.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);
            lblPiezas.Appearance.ForeColor = System.Drawing.Color.FromArgb(0, 90, 158);
            lblPiezas.Appearance.Options.UseFont = true;
            lblPiezas.Appearance.Options.UseForeColor = true;
            lblPiezas.AutoSizeMode = LabelAutoSizeMode.None;
            lblPiezas.Dock = System.Windows.Forms.DockStyle.Fill;
            lblPiezas.Location = new System.Drawing.Point(15, 13);
            lblPiezas.Name = "lblPiezas";
            lblPiezas.Size = new System.Drawing.Size(510, 20);
            lblPiezas.TabIndex = 0;
            lblPiezas.Text = "Piezas marcadas";

            // lblOrigen
            tabla.SetColumnSpan(lblOrigen, 2);
            lblOrigen.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            lblOrigen.Appearance.Options.UseForeColor = true;
            lblOrigen.Appearance.Options.UseTextOptions = true;
            lblOrigen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblOrigen.AutoSizeMode = LabelAutoSizeMode.None;
            lblOrigen.Dock = System.Windows.Forms.DockStyle.Fill;
            lblOrigen.Location = new System.Drawing.Point(15, 39);
            lblOrigen.Name = "lblOrigen";
            lblOrigen.Size = new System.Drawing.Size(510, 34);
            lblOrigen.TabIndex = 1;

            // lblAlmacen
            lblAlmacen.Location = new System.Drawing.Point(15, 82);
            lblAlmacen.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.Size = new System.Drawing.Size(85, 13);
            lblAlmacen.TabIndex = 2;
            lblAlmacen.Text = "Pasan a almacén:";

            // lueAlmacen
            lueAlmacen.Dock = System.Windows.Forms.DockStyle.Top;
            lueAlmacen.Location = new System.Drawing.Point(135, 79);
            lueAlmacen.Name = "lueAlmacen";
            lueAlmacen.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[]
            {
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Almacén")
            });
            lueAlmacen.Properties.DisplayMember = "Nombre";
            lueAlmacen.Properties.NullText = "Elija el almacén…";
            lueAlmacen.Properties.ShowHeader = false;
            lueAlmacen.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            lueAlmacen.Properties.ValueMember = "IdAlmacen";
            lueAlmacen.Size = new System.Drawing.Size(390, 20);
            lueAlmacen.TabIndex = 3;
            lueAlmacen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });

            // lblMotivo
            lblMotivo.Location = new System.Drawing.Point(15, 114);
            lblMotivo.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            lblMotivo.Name = "lblMotivo";
            lblMotivo.Size = new System.Drawing.Size(38, 13);
            lblMotivo.TabIndex = 4;
            lblMotivo.Text = "Motivo:";

            // memoMotivo
            memoMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
            memoMotivo.Location = new System.Drawing.Point(135, 111);
            memoMotivo.Name = "memoMotivo";
            memoMotivo.Properties.NullValuePrompt =
                "Por ejemplo: «capturada sin almacén en la primera alta» o «se dio de alta en la bodega equivocada»";
            memoMotivo.Properties.NullValuePromptShowForEmptyValue = true;
            memoMotivo.Size = new System.Drawing.Size(390, 120);
            memoMotivo.TabIndex = 5;

            // lblNota
            tabla.SetColumnSpan(lblNota, 2);
            lblNota.Appearance.ForeColor = System.Drawing.Color.FromArgb(110, 110, 110);
            lblNota.Appearance.Options.UseForeColor = true;
            lblNota.Appearance.Options.UseTextOptions = true;
            lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNota.AutoSizeMode = LabelAutoSizeMode.None;
            lblNota.Dock = System.Windows.Forms.DockStyle.Fill;
            lblNota.Location = new System.Drawing.Point(15, 237);
            lblNota.Name = "lblNota";
            lblNota.Size = new System.Drawing.Size(510, 34);
            lblNota.TabIndex = 6;
            lblNota.Text = "No mueve un solo metro: solo dice a qué almacén pertenece cada pieza. " +
                "Queda un renglón en el kardex de la pieza con quién, cuándo y por qué.";

            // tablaBotones
            tabla.SetColumnSpan(tablaBotones, 2);
            tablaBotones.ColumnCount = 3;
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tablaBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tablaBotones.Controls.Add(btnOk, 1, 0);
            tablaBotones.Controls.Add(btnCancelar, 2, 0);
            tablaBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            tablaBotones.Location = new System.Drawing.Point(15, 283);
            tablaBotones.Name = "tablaBotones";
            tablaBotones.RowCount = 1;
            tablaBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tablaBotones.Size = new System.Drawing.Size(510, 36);
            tablaBotones.TabIndex = 7;

            // btnOk
            btnOk.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnOk.Appearance.BackColor = System.Drawing.Color.FromArgb(0, 120, 215);
            btnOk.Appearance.ForeColor = System.Drawing.Color.White;
            btnOk.Appearance.Options.UseBackColor = true;
            btnOk.Appearance.Options.UseForeColor = true;
            btnOk.Location = new System.Drawing.Point(285, 3);
            btnOk.Name = "btnOk";
            btnOk.Size = new System.Drawing.Size(120, 30);
            btnOk.TabIndex = 0;
            btnOk.Text = "Corregir almacén";
            btnOk.Click += BtnOk_Click;

            // btnCancelar
            btnCancelar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            btnCancelar.Location = new System.Drawing.Point(411, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(96, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += BtnCancelar_Click;

            // FrmCorregirAlmacenPieza
            ClientSize = new System.Drawing.Size(540, 330);
            Controls.Add(tabla);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmCorregirAlmacenPieza";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Corregir el almacén de las piezas";
            Load += FrmCorregirAlmacenPieza_Load;
            tabla.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)lueAlmacen.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).EndInit();
            tablaBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
