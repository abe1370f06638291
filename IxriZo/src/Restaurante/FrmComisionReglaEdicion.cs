/*
 * Modal form that inserts or updates one row of dbo.ComisionReglas. On load it fills the waiter
 * lookup, then either sets defaults or reads the existing row. Changing the scope combo shows or
 * hides the reference lookup and reloads its list. Save runs validations first, then one
 * parameterized INSERT or UPDATE, and closes with DialogResult.OK only when the command succeeds.
 * Combo positions map to stored codes as index + 1.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using DiseñoH = IxriZo.Helpers.Diseno;
using static IxriZo.Helpers.SqlConnectionFactory;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Alta o edición de una fila de dbo.ComisionReglas: a qué se aplica (global,
    /// familia, categoría o artículo), sobre qué base se paga, el valor y, si aplica,
    /// el mesero al que va dirigida y la vigencia.
    ///
    /// La columna IdReferencia guarda ya sea un IdCategoria o un IdArticulo: a cuál
    /// se refiere la da el Ambito.
    /// </summary>
    internal sealed class FrmComisionReglaEdicion : XtraForm
    {
        /// <summary>
        /// Null means a new rule is inserted; a value means the update targets that
        /// IdReglaComision.
        /// </summary>
        private readonly int? _id;

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblAmbito;
        private ComboBoxEdit _cboAmbito;
        private LabelControl _lblRef;
        private LookUpEdit _cboRef;
        private LabelControl lblBase;
        private ComboBoxEdit _cboBase;
        private LabelControl lblValor;
        private SpinEdit _spnValor;
        private LabelControl lblMesero;
        private LookUpEdit _cboMesero;
        private LabelControl lblDesde;
        private DateEdit _dtDesde;
        private LabelControl lblHasta;
        private DateEdit _dtHasta;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCancelar;
        private SimpleButton btnOk;

        /// <summary>
        /// The id passed here decides both the title and whether Guardar inserts or updates.
        /// </summary>
        public FrmComisionReglaEdicion(int? id)
        {
            InitializeComponent();
            _id = id;
            Text = id.HasValue ? "Editar tarifa de comisión" : "Nueva tarifa de comisión";

            DiseñoH.Boton(btnOk, EstiloBoton.Relleno, DiseñoH.Paleta.Verde);
            DiseñoH.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        /// <summary>
        /// Waiters load first so that Cargar can select a saved IdMesero among rows that already
        /// exist.
        /// </summary>
        private void FrmComisionReglaEdicion_Load(object sender, EventArgs e)
        {
            CargarMeseros();
            Cargar();
        }

        /// <summary>
        /// Cuál de referencia (categoría / artículo) se pone depende del
        /// ámbito; recarga el catálogo cada vez que se cambia el ámbito.
        /// </summary>
        private void _cboAmbito_SelectedIndexChanged(object sender, EventArgs e)
        {
            AjustarReferencia();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        /// <summary>
        /// Shows the "Cuál:" lookup only for category or article scope and rebinds it to the
        /// matching table. For global or family scope it clears EditValue, so a stale reference is
        /// not saved. Errors are only logged, which leaves the lookup empty or with its previous
        /// list.
        /// </summary>
        private void AjustarReferencia()
        {
            int ambito = _cboAmbito.SelectedIndex; // 0 Global,1 Familia,2 Categoria,3 Articulo
            bool necesitaReferencia = ambito == 2 || ambito == 3;

            _lblRef.Visible = necesitaReferencia;
            _cboRef.Visible = necesitaReferencia;
            if (!necesitaReferencia)
            {
                _cboRef.EditValue = null;
                return;
            }

            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                {
                    // Only active articles are listed, and a null Activo counts as active;
                    // categories are not filtered.
                    string sql = ambito == 3
                        ? "SELECT IdArticulo AS Id, Nombre FROM dbo.Articulos WHERE ISNULL(Activo,1)=1 ORDER BY Nombre"
                        :  "SELECT IdCategoria AS Id, Nombre FROM dbo.Categorias ORDER BY Nombre";

                    var dt = new DataTable();
                    new SqlDataAdapter(sql, cn).Fill(dt);
                    _cboRef.Properties.DataSource    = dt;
                    _cboRef.Properties.DisplayMember = "Nombre";
                    _cboRef.Properties.ValueMember   = "Id";
                    // PopulateColumns builds one column per DataTable field; Id is then hidden so
                    // the user sees only the name.
                    _cboRef.Properties.PopulateColumns();
                    if (_cboRef.Properties.Columns.Count > 0)
                        _cboRef.Properties.Columns["Id"].Visible = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Comisiones] " + ex.Message);
            }
        }

        private void CargarMeseros()
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                {
                    var dt = new DataTable();
                    new SqlDataAdapter(
                        "SELECT IdMesero, Nombre FROM dbo.Meseros ORDER BY Nombre", cn).Fill(dt);
                    var fila = dt.NewRow();
                    fila["IdMesero"] = DBNull.Value;
                    fila["Nombre"]   = "(todos)";
                    dt.Rows.InsertAt(fila, 0);

                    _cboMesero.Properties.DataSource    = dt;
                    _cboMesero.Properties.DisplayMember = "Nombre";
                    _cboMesero.Properties.ValueMember   = "IdMesero";
                    _cboMesero.Properties.PopulateColumns();
                    if (_cboMesero.Properties.Columns.Count > 0)
                        _cboMesero.Properties.Columns["IdMesero"].Visible = false;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[Comisiones] " + ex.Message);
            }
        }

        /// <summary>
        /// For a new rule, it selects the first scope and first base and then sets up the
        /// reference. For an existing rule it copies the stored values into the editors; if no row
        /// matches, the editors stay as they are.
        /// </summary>
        private void Cargar()
        {
            if (_id == null)
            {
                _cboAmbito.SelectedIndex = 0;
                _cboBase.SelectedIndex   = 0;
                // Setting SelectedIndex may already raise the change event; the explicit call
                // makes sure the lookup state matches the scope either way.
                AjustarReferencia();
                return;
            }

            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(
                    "SELECT Nombre, Ambito, IdReferencia, BaseCalculo, Valor, IdMesero, Desde, Hasta "
                    + "FROM dbo.ComisionReglas WHERE IdReglaComision = @id", cn))
                {
                    cmd.Parameters.AddWithValue("@id", _id.Value);
                    using (var dr = cmd.ExecuteReader())
                    {
                        if (!dr.Read()) return;
                        _txtNombre.Text   = dr["Nombre"]?.ToString() ?? "";
                        // Stored codes start at 1, so Ambito 3 (category) selects combo index 2.
                        _cboAmbito.SelectedIndex = Convert.ToInt32(dr["Ambito"]) - 1;
                        // This must run before EditValue is assigned below, because it binds the
                        // list that the stored id has to match.
                        AjustarReferencia();
                        // An IdReferencia of 0 or less means no reference and leaves the lookup
                        // empty.
                        _cboRef.EditValue = Convert.ToInt32(dr["IdReferencia"]) > 0
                            ? dr["IdReferencia"] : null;
                        _cboBase.SelectedIndex   = Convert.ToInt32(dr["BaseCalculo"]) - 1;
                        _spnValor.EditValue      = Convert.ToDecimal(dr["Valor"]);
                        _cboMesero.EditValue     = dr["IdMesero"] == DBNull.Value ? null : dr["IdMesero"];
                        if (dr["Desde"] != DBNull.Value) _dtDesde.EditValue = dr["Desde"];
                        if (dr["Hasta"] != DBNull.Value) _dtHasta.EditValue = dr["Hasta"];
                    }
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Comisiones", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: name, reference, percentage, then date range. The first
        /// failing check shows a message and returns without touching the database. On a database
        /// error the form stays open with its data.
        /// </summary>
        private void Guardar()
        {
            if (string.IsNullOrWhiteSpace(_txtNombre.Text))
            {
                XtraMessageBox.Show("Póngale un nombre: es lo que el reporte va a mostrar "
                    + "para explicar el pago.", "Falta el nombre",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Converts combo positions back to stored codes. For example, "Artículo" at index 3
            // saves as Ambito 4 and "Monto por unidad" at index 2 saves as BaseCalculo 3.
            int ambito = _cboAmbito.SelectedIndex + 1;
            int baseC  = _cboBase.SelectedIndex + 1;
            decimal valor = Convert.ToDecimal(_spnValor.EditValue ?? 0m);

            if ((ambito == 3 || ambito == 4) &&
                (_cboRef.EditValue == null || _cboRef.EditValue == DBNull.Value))
            {
                XtraMessageBox.Show("Elija a qué categoría o artículo aplica.",
                    "Falta el destino", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Un porcentaje por encima de 100 es casi siempre un error de captura
            if ((baseC == 1 || baseC == 2) && valor > 100)
            {
                if (XtraMessageBox.Show(
                        $"{valor:N2} % es más que el total de la venta. ¿Es a propósito?",
                        "Porcentaje mayor a 100",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
                    return;
            }
            // The check runs only when both dates are set. Equal dates pass; for example, a start
            // date of 10 and an end date of 9 are rejected.
            if (_dtDesde.EditValue != null && _dtHasta.EditValue != null
                && Convert.ToDateTime(_dtDesde.EditValue) > Convert.ToDateTime(_dtHasta.EditValue))
            {
                XtraMessageBox.Show("La fecha 'desde' es posterior a 'hasta': la tarifa nunca aplicaría.",
                    "Vigencia inválida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                using (var cmd = new SqlCommand(_id == null
                    ? @"INSERT INTO dbo.ComisionReglas
                            (Nombre, Ambito, IdReferencia, BaseCalculo, Valor, IdMesero, Desde, Hasta)
                        VALUES (@n, @a, @r, @b, @v, @m, @d, @h)"
                    : @"UPDATE dbo.ComisionReglas
                           SET Nombre=@n, Ambito=@a, IdReferencia=@r, BaseCalculo=@b, Valor=@v,
                               IdMesero=@m, Desde=@d, Hasta=@h
                         WHERE IdReglaComision=@id", cn))
                {
                    cmd.Parameters.AddWithValue("@n", _txtNombre.Text.Trim());
                    cmd.Parameters.AddWithValue("@a", ambito);
                    // With no reference selected, IdReferencia is saved as 0, which Cargar reads
                    // back as empty.
                    cmd.Parameters.AddWithValue("@r", _cboRef.EditValue == null ||
                        _cboRef.EditValue == DBNull.Value ? 0 : Convert.ToInt32(_cboRef.EditValue));
                    cmd.Parameters.AddWithValue("@b", baseC);
                    cmd.Parameters.AddWithValue("@v", valor);
                    cmd.Parameters.AddWithValue("@m", _cboMesero.EditValue == null ||
                        _cboMesero.EditValue == DBNull.Value ? (object)DBNull.Value : _cboMesero.EditValue);
                    cmd.Parameters.AddWithValue("@d", (object)_dtDesde.EditValue ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@h", (object)_dtHasta.EditValue ?? DBNull.Value);
                    // The @id parameter is added only for the UPDATE, because the INSERT text has
                    // no such placeholder.
                    if (_id != null) cmd.Parameters.AddWithValue("@id", _id.Value);

                    cmd.ExecuteNonQuery();
                    // DialogResult is set only after ExecuteNonQuery returns, so the caller sees
                    // OK only when the save went through.
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Comisiones", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out eight label and editor rows in a two-column table above a right-to-left button
        /// bar. The item order in the scope and base combos fixes the stored codes through the
        /// index + 1 mapping, so reordering them changes what gets saved. Cancel closes through its
        /// DialogResult and has no handler of its own.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpCampos = new TableLayoutPanel();
            this.lblNombre = new LabelControl();
            this._txtNombre = new TextEdit();
            this.lblAmbito = new LabelControl();
            this._cboAmbito = new ComboBoxEdit();
            this._lblRef = new LabelControl();
            this._cboRef = new LookUpEdit();
            this.lblBase = new LabelControl();
            this._cboBase = new ComboBoxEdit();
            this.lblValor = new LabelControl();
            this._spnValor = new SpinEdit();
            this.lblMesero = new LabelControl();
            this._cboMesero = new LookUpEdit();
            this.lblDesde = new LabelControl();
            this._dtDesde = new DateEdit();
            this.lblHasta = new LabelControl();
            this._dtHasta = new DateEdit();
            this.flpPie = new FlowLayoutPanel();
            this.btnCancelar = new SimpleButton();
            this.btnOk = new SimpleButton();
            this.tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboAmbito.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboRef.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboBase.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnValor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboMesero.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            //
            // tlpCampos
            //
            this.tlpCampos.ColumnCount = 2;
            this.tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            this.tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpCampos.Controls.Add(this.lblNombre, 0, 0);
            this.tlpCampos.Controls.Add(this._txtNombre, 1, 0);
            this.tlpCampos.Controls.Add(this.lblAmbito, 0, 1);
            this.tlpCampos.Controls.Add(this._cboAmbito, 1, 1);
            this.tlpCampos.Controls.Add(this._lblRef, 0, 2);
            this.tlpCampos.Controls.Add(this._cboRef, 1, 2);
            this.tlpCampos.Controls.Add(this.lblBase, 0, 3);
            this.tlpCampos.Controls.Add(this._cboBase, 1, 3);
            this.tlpCampos.Controls.Add(this.lblValor, 0, 4);
            this.tlpCampos.Controls.Add(this._spnValor, 1, 4);
            this.tlpCampos.Controls.Add(this.lblMesero, 0, 5);
            this.tlpCampos.Controls.Add(this._cboMesero, 1, 5);
            this.tlpCampos.Controls.Add(this.lblDesde, 0, 6);
            this.tlpCampos.Controls.Add(this._dtDesde, 1, 6);
            this.tlpCampos.Controls.Add(this.lblHasta, 0, 7);
            this.tlpCampos.Controls.Add(this._dtHasta, 1, 7);
            this.tlpCampos.Dock = DockStyle.Fill;
            this.tlpCampos.Location = new System.Drawing.Point(0, 0);
            this.tlpCampos.Name = "tlpCampos";
            this.tlpCampos.Padding = new Padding(8);
            this.tlpCampos.RowCount = 9;
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            this.tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlpCampos.Size = new System.Drawing.Size(520, 314);
            this.tlpCampos.TabIndex = 0;
            //
            // lblNombre
            //
            this.lblNombre.Appearance.Options.UseTextOptions = true;
            this.lblNombre.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblNombre.Dock = DockStyle.Fill;
            this.lblNombre.Name = "lblNombre";
            this.lblNombre.TabIndex = 0;
            this.lblNombre.Text = "Nombre:";
            //
            // _txtNombre
            //
            this._txtNombre.Dock = DockStyle.Fill;
            this._txtNombre.Name = "_txtNombre";
            this._txtNombre.TabIndex = 1;
            //
            // lblAmbito
            //
            this.lblAmbito.Appearance.Options.UseTextOptions = true;
            this.lblAmbito.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblAmbito.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblAmbito.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblAmbito.Dock = DockStyle.Fill;
            this.lblAmbito.Name = "lblAmbito";
            this.lblAmbito.TabIndex = 2;
            this.lblAmbito.Text = "Aplica a:";
            //
            // _cboAmbito
            //
            this._cboAmbito.Dock = DockStyle.Fill;
            this._cboAmbito.Name = "_cboAmbito";
            this._cboAmbito.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboAmbito.Properties.Items.AddRange(new object[] {
                "Global (todo)",
                "Familia",
                "Categoría",
                "Artículo"});
            this._cboAmbito.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._cboAmbito.TabIndex = 3;
            this._cboAmbito.SelectedIndexChanged += new EventHandler(this._cboAmbito_SelectedIndexChanged);
            //
            // _lblRef
            //
            this._lblRef.Appearance.Options.UseTextOptions = true;
            this._lblRef.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this._lblRef.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this._lblRef.AutoSizeMode = LabelAutoSizeMode.None;
            this._lblRef.Dock = DockStyle.Fill;
            this._lblRef.Name = "_lblRef";
            this._lblRef.TabIndex = 4;
            this._lblRef.Text = "Cuál:";
            //
            // _cboRef
            //
            this._cboRef.Dock = DockStyle.Fill;
            this._cboRef.Name = "_cboRef";
            this._cboRef.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboRef.TabIndex = 5;
            //
            // lblBase
            //
            this.lblBase.Appearance.Options.UseTextOptions = true;
            this.lblBase.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblBase.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblBase.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblBase.Dock = DockStyle.Fill;
            this.lblBase.Name = "lblBase";
            this.lblBase.TabIndex = 6;
            this.lblBase.Text = "Se paga:";
            //
            // _cboBase
            //
            this._cboBase.Dock = DockStyle.Fill;
            this._cboBase.Name = "_cboBase";
            this._cboBase.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboBase.Properties.Items.AddRange(new object[] {
                "% del importe cobrado",
                "% de la utilidad",
                "Monto por unidad"});
            this._cboBase.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this._cboBase.TabIndex = 7;
            //
            // lblValor
            //
            this.lblValor.Appearance.Options.UseTextOptions = true;
            this.lblValor.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblValor.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblValor.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblValor.Dock = DockStyle.Fill;
            this.lblValor.Name = "lblValor";
            this.lblValor.TabIndex = 8;
            this.lblValor.Text = "Valor:";
            //
            // _spnValor
            //
            this._spnValor.Dock = DockStyle.Fill;
            this._spnValor.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnValor.Name = "_spnValor";
            this._spnValor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._spnValor.Properties.DisplayFormat.FormatString = "n2";
            this._spnValor.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this._spnValor.Properties.MaxValue = new decimal(new int[] { 100000, 0, 0, 0 });
            this._spnValor.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this._spnValor.TabIndex = 9;
            //
            // lblMesero
            //
            this.lblMesero.Appearance.Options.UseTextOptions = true;
            this.lblMesero.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblMesero.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblMesero.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblMesero.Dock = DockStyle.Fill;
            this.lblMesero.Name = "lblMesero";
            this.lblMesero.TabIndex = 10;
            this.lblMesero.Text = "Mesero:";
            //
            // _cboMesero
            //
            this._cboMesero.Dock = DockStyle.Fill;
            this._cboMesero.Name = "_cboMesero";
            this._cboMesero.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._cboMesero.TabIndex = 11;
            //
            // lblDesde
            //
            this.lblDesde.Appearance.Options.UseTextOptions = true;
            this.lblDesde.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblDesde.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblDesde.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblDesde.Dock = DockStyle.Fill;
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.TabIndex = 12;
            this.lblDesde.Text = "Vigente desde:";
            //
            // _dtDesde
            //
            this._dtDesde.Dock = DockStyle.Fill;
            this._dtDesde.EditValue = null;
            this._dtDesde.Name = "_dtDesde";
            this._dtDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton()});
            this._dtDesde.TabIndex = 13;
            //
            // lblHasta
            //
            this.lblHasta.Appearance.Options.UseTextOptions = true;
            this.lblHasta.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            this.lblHasta.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblHasta.AutoSizeMode = LabelAutoSizeMode.None;
            this.lblHasta.Dock = DockStyle.Fill;
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.TabIndex = 14;
            this.lblHasta.Text = "Vigente hasta:";
            //
            // _dtHasta
            //
            this._dtHasta.Dock = DockStyle.Fill;
            this._dtHasta.EditValue = null;
            this._dtHasta.Name = "_dtHasta";
            this._dtHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this._dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton()});
            this._dtHasta.TabIndex = 15;
            //
            // flpPie
            //
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCancelar);
            this.flpPie.Controls.Add(this.btnOk);
            this.flpPie.Dock = DockStyle.Bottom;
            this.flpPie.FlowDirection = FlowDirection.RightToLeft;
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new Padding(8, 4, 8, 8);
            this.flpPie.Size = new System.Drawing.Size(520, 56);
            this.flpPie.TabIndex = 1;
            //
            // btnCancelar
            //
            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Margin = new Padding(4);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(110, 40);
            this.btnCancelar.TabIndex = 1;
            this.btnCancelar.Text = "Cancelar";
            //
            // btnOk
            //
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnOk.Margin = new Padding(4);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(110, 40);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Guardar";
            //
            // FrmComisionReglaEdicion
            //
            this.MinimumSize = new System.Drawing.Size(480, 320);
            this.ClientSize = new System.Drawing.Size(520, 370);
            this.Controls.Add(this.tlpCampos);
            this.Controls.Add(this.flpPie);
            this.Name = "FrmComisionReglaEdicion";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Nueva tarifa de comisión";
            this.Load += new EventHandler(this.FrmComisionReglaEdicion_Load);
            this.tlpCampos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboAmbito.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboRef.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboBase.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._spnValor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._cboMesero.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtDesde.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._dtHasta.Properties)).EndInit();
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
