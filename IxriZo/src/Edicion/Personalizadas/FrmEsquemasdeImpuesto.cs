/*
 * Edits one row of the EsquemasImpuesto table. It either loads an existing record by id or starts
 * a blank one with defaults, and writes it back with an UPDATE or an INSERT. On Load it checks the
 * schema, fills the fixed object-of-tax lookup and shows the record through Ir, then passes
 * Guardar and Ir as callbacks to CatalogoCrudEnganche.Montar. The _id field is the shared state:
 * null means a new record, and Ir, CargarRegistro and Guardar each set it and keep the window
 * title in step. Rates appear as percentages in the spin editors and are stored as fractions,
 * converted by ToPercent and ToRate.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Edicion.Personalizadas
{
    public class FrmEsquemasdeImpuesto : XtraForm
    {
        /// <summary>
        /// Null means new-record mode, so Guardar inserts; a value makes Guardar update the row
        /// with that IdEsquemaImpuesto.
        /// </summary>
        private int? _id;

        private System.ComponentModel.IContainer components;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit txtCampo1;
        private DevExpress.XtraEditors.TextEdit txtNombre;
        private DevExpress.XtraEditors.LookUpEdit lkpObjetoImp;
        private DevExpress.XtraEditors.SpinEdit spnTasaIVA;
        private DevExpress.XtraEditors.SpinEdit spnTasaIEPS;
        private DevExpress.XtraEditors.SpinEdit spnTasaRetISR;
        private DevExpress.XtraEditors.SpinEdit spnTasaRetIVA;
        private DevExpress.XtraEditors.CheckEdit chkActivo;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem2;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem3;
        private DevExpress.XtraLayout.LayoutControlItem layoutTasaIva;
        private DevExpress.XtraLayout.LayoutControlItem layoutTasaIeps;
        private DevExpress.XtraLayout.LayoutControlItem layoutTasaRetIsr;
        private DevExpress.XtraLayout.LayoutControlItem layoutTasaRetIva;
        private DevExpress.XtraLayout.LayoutControlItem layoutActivo;
        private DevExpress.XtraLayout.EmptySpaceItem layoutEmptyButtons;
        private DevExpress.XtraLayout.LayoutControlItem layoutBtnGuardar;
        private DevExpress.XtraLayout.LayoutControlItem layoutBtnCancelar;

        /// <summary>
        /// Only records the id and sets the title; data loading waits for the Load event, after
        /// InitializeComponent has created the controls.
        /// </summary>
        public FrmEsquemasdeImpuesto(int? id = null)
        {
            _id = id;
            InitializeComponent();

            Text = _id.HasValue
                ? "Esquema de impuesto - Edición"
                : "Esquema de impuesto - Alta";

            Load += FrmEsquemasdeImpuesto_Load;
        }

        /// <summary>
        /// CargarCatalogoObjetoImp must run before Ir, because Ir sets the lookup's EditValue to a
        /// code that has to exist in its DataSource to show a description.
        /// </summary>
        private void FrmEsquemasdeImpuesto_Load(object sender, EventArgs e)
        {
            DatabaseSetup.AsegurarCamposCFDI40();
            CargarCatalogoObjetoImp();
            Ir(_id);

            // The yaCubiertas names are the same columns read in CargarRegistro and written in
            // Guardar, so a column added to those queries should be added here too.
            CatalogoCrudEnganche.Montar(
                this,
                tablas: new[] { "EsquemasImpuesto", "esquemas_impuesto" },
                idActual: () => _id,
                guardar: Guardar,
                ir: Ir,
                yaCubiertas: new[] { "Clave", "Nombre", "ObjetoImp", "TasaIVA", "TasaIEPS",
                                "TasaRetencionISR", "TasaRetencionIVA", "Activo" },
                puedeEliminar: null,
                botonesPropios: new Control[] { btnGuardar, btnCancelar }
            );
        }

        /// <summary>
        /// Switches the form to record id or to a blank new record. Clave and Nombre are cleared
        /// only on the new path, since CargarRegistro overwrites them on the other.
        /// </summary>
        private void Ir(int? id)
        {
            _id = id;
            Text = id.HasValue
                ? "Esquema de impuesto - Edición"
                : "Esquema de impuesto - Alta";

            if (id.HasValue)
            {
                CargarRegistro(id.Value);
                return;
            }

            txtCampo1.Text = string.Empty;
            txtNombre.Text = string.Empty;
            EstablecerDefault();
        }

        /// <summary>
        /// New records start with ObjetoImp 02, IVA at 16 percent, every other rate at zero, and
        /// active. Clave and Nombre are left as they are.
        /// </summary>
        private void EstablecerDefault()
        {
            lkpObjetoImp.EditValue = "02";
            spnTasaIVA.EditValue = 16m;
            spnTasaIEPS.EditValue = 0m;
            spnTasaRetISR.EditValue = 0m;
            spnTasaRetIVA.EditValue = 0m;
            chkActivo.Checked = true;
        }

        /// <summary>
        /// Builds an in-memory three-row table. ValueMember is Clave, so EditValue holds the
        /// two-character code that Guardar checks against the same three values. HideTextEditor
        /// limits input to picking from the list.
        /// </summary>
        private void CargarCatalogoObjetoImp()
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Clave", typeof(string));
            tabla.Columns.Add("Descripcion", typeof(string));

            tabla.Rows.Add("01", "01 - No objeto de impuesto");
            tabla.Rows.Add("02", "02 - Sí objeto de impuesto");
            tabla.Rows.Add("03", "03 - Sí objeto del impuesto y no obligado al desglose");

            lkpObjetoImp.Properties.DataSource = tabla;
            lkpObjetoImp.Properties.ValueMember = "Clave";
            lkpObjetoImp.Properties.DisplayMember = "Descripcion";
            lkpObjetoImp.Properties.NullText = "Seleccione...";
            lkpObjetoImp.Properties.ShowHeader = false;
            lkpObjetoImp.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;

            // PopulateColumns adds one column per table column; only Descripcion stays visible,
            // and it already carries the code as its prefix.
            lkpObjetoImp.Properties.PopulateColumns();
            foreach (DevExpress.XtraEditors.Controls.LookUpColumnInfo col in lkpObjetoImp.Properties.Columns)
            {
                col.Visible = string.Equals(col.FieldName, "Descripcion", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// ISNULL in the query turns null text into '', null rates into 0 and a null Activo into 1.
        /// If no row matches, the form warns and falls back to new-record mode with defaults.
        /// </summary>
        private void CargarRegistro(int id)
        {
            using (var cnx = SqlConnectionFactory.OpenNew("CargarRegistro", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmEsquemasdeImpuesto.cs"))
            using (var cmd = new SqlCommand(@"
SELECT TOP 1
    ISNULL(Clave,'') AS Clave,
    ISNULL(Nombre,'') AS Nombre,
    ISNULL(ObjetoImp,'') AS ObjetoImp,
    ISNULL(TasaIVA,0) AS TasaIVA,
    ISNULL(TasaIEPS,0) AS TasaIEPS,
    ISNULL(TasaRetencionISR,0) AS TasaRetencionISR,
    ISNULL(TasaRetencionIVA,0) AS TasaRetencionIVA,
    ISNULL(Activo,1) AS Activo
FROM EsquemasImpuesto
WHERE IdEsquemaImpuesto = @id", cnx))
            {
                cmd.Parameters.AddWithValue("@id", id);
                using (var rd = cmd.ExecuteReader())
                {
                    if (!rd.Read())
                    {
                        XtraMessageBox.Show("No se encontró el esquema seleccionado.", "Esquemas de impuesto",
                                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _id = null;
                        Text = "Esquema de impuesto - Alta";
                        EstablecerDefault();
                        return;
                    }

                    txtCampo1.Text = rd["Clave"]?.ToString() ?? string.Empty;
                    txtNombre.Text = rd["Nombre"]?.ToString() ?? string.Empty;
                    lkpObjetoImp.EditValue = rd["ObjetoImp"]?.ToString() ?? "02";
                    // Each stored fraction goes through ToPercent, so 0.16 in the table shows as
                    // 16 in the editor.
                    spnTasaIVA.EditValue = ToPercent(rd["TasaIVA"]);
                    spnTasaIEPS.EditValue = ToPercent(rd["TasaIEPS"]);
                    spnTasaRetISR.EditValue = ToPercent(rd["TasaRetencionISR"]);
                    spnTasaRetIVA.EditValue = ToPercent(rd["TasaRetencionIVA"]);
                    chkActivo.Checked = rd["Activo"] != DBNull.Value && Convert.ToBoolean(rd["Activo"]);
                }
            }
        }

        /// <summary>
        /// Returns the id of the saved row, or null after showing a message when validation or the
        /// write fails. After an insert it sets _id, so a second save updates the same row.
        /// </summary>
        private int? Guardar()
        {
            var nombre = (txtNombre.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(nombre))
            {
                XtraMessageBox.Show("Capture el nombre del esquema.", "Validación",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return null;
            }

            var objetoImp = (lkpObjetoImp.EditValue?.ToString() ?? string.Empty).Trim();
            // Accepts only the three codes loaded into the lookup; an empty selection fails here.
            if (objetoImp != "01" && objetoImp != "02" && objetoImp != "03")
            {
                XtraMessageBox.Show("Seleccione un objeto de impuesto válido.", "Validación",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lkpObjetoImp.Focus();
                return null;
            }

            // The editors hold percentages and the table holds fractions: 16 becomes 0.16.
            var tasaIva = ToRate(spnTasaIVA.Value);
            var tasaIeps = ToRate(spnTasaIEPS.Value);
            var tasaRetIsr = ToRate(spnTasaRetISR.Value);
            var tasaRetIva = ToRate(spnTasaRetIVA.Value);
            // Clave is trimmed and upper-cased, so " ab1 " is saved as "AB1". A blank Clave is
            // sent as NULL below.
            var clave = string.IsNullOrWhiteSpace(txtCampo1.Text) ? string.Empty : txtCampo1.Text.Trim().ToUpperInvariant();

            try
            {
                using (var cnx = SqlConnectionFactory.OpenNew("Guardar", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmEsquemasdeImpuesto.cs"))
                {
                    if (_id.HasValue)
                    {
                        using (var cmd = new SqlCommand(@"
UPDATE EsquemasImpuesto
SET Clave = @clave,
    Nombre = @nombre,
    ObjetoImp = @objetoImp,
    TasaIVA = @tasaIva,
    TasaIEPS = @tasaIeps,
    TasaRetencionISR = @tasaRetIsr,
    TasaRetencionIVA = @tasaRetIva,
    Activo = @activo
WHERE IdEsquemaImpuesto = @id", cnx))
                        {
                            cmd.Parameters.AddWithValue("@id", _id.Value);
                            cmd.Parameters.AddWithValue("@clave", string.IsNullOrWhiteSpace(clave) ? (object)DBNull.Value : clave);
                            cmd.Parameters.AddWithValue("@nombre", nombre);
                            cmd.Parameters.AddWithValue("@objetoImp", objetoImp);
                            cmd.Parameters.AddWithValue("@tasaIva", tasaIva);
                            cmd.Parameters.AddWithValue("@tasaIeps", tasaIeps);
                            cmd.Parameters.AddWithValue("@tasaRetIsr", tasaRetIsr);
                            cmd.Parameters.AddWithValue("@tasaRetIva", tasaRetIva);
                            cmd.Parameters.AddWithValue("@activo", chkActivo.Checked);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // The INSERT and SCOPE_IDENTITY run in one batch on one connection, so
                        // ExecuteScalar returns the identity of this row.
                        using (var cmd = new SqlCommand(@"
INSERT INTO EsquemasImpuesto
    (Clave, Nombre, ObjetoImp, TasaIVA, TasaIEPS, TasaRetencionISR, TasaRetencionIVA, Activo)
VALUES
    (@clave, @nombre, @objetoImp, @tasaIva, @tasaIeps, @tasaRetIsr, @tasaRetIva, @activo);
SELECT CAST(SCOPE_IDENTITY() AS INT);", cnx))
                        {
                            cmd.Parameters.AddWithValue("@clave", string.IsNullOrWhiteSpace(clave) ? (object)DBNull.Value : clave);
                            cmd.Parameters.AddWithValue("@nombre", nombre);
                            cmd.Parameters.AddWithValue("@objetoImp", objetoImp);
                            cmd.Parameters.AddWithValue("@tasaIva", tasaIva);
                            cmd.Parameters.AddWithValue("@tasaIeps", tasaIeps);
                            cmd.Parameters.AddWithValue("@tasaRetIsr", tasaRetIsr);
                            cmd.Parameters.AddWithValue("@tasaRetIva", tasaRetIva);
                            cmd.Parameters.AddWithValue("@activo", chkActivo.Checked);

                            var result = cmd.ExecuteScalar();
                            // A null result leaves _id unchanged and returns null with no message.
                            if (result == null || result == DBNull.Value)
                                return null;

                            _id = Convert.ToInt32(result);
                            Text = "Esquema de impuesto - Edición";
                        }
                    }
                }

                // On the update path this is the unchanged existing id.
                return _id;
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                XtraMessageBox.Show("La clave capturada ya existe. Use una clave diferente.", "Validación",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCampo1.Focus();
                return null;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"No fue posible guardar el esquema: {ex.Message}", "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// A value of at most 1 is taken as a fraction and scaled, so 0.16 gives 16 and 1 gives
        /// 100. A larger value is taken as already a percentage, so 16 stays 16.
        /// </summary>
        private static decimal ToPercent(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;

            var raw = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return raw <= 1m ? raw * 100m : raw;
        }

        /// <summary>
        /// Clamps the value to 0–100, divides by 100 and rounds to six decimals away from zero. For
        /// example, 16.5 gives 0.165, and 150 is clamped to 100 and gives 1.
        /// </summary>
        private static decimal ToRate(decimal percent)
        {
            if (percent < 0m) percent = 0m;
            if (percent > 100m) percent = 100m;
            return Math.Round(percent / 100m, 6, MidpointRounding.AwayFromZero);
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
        /// Each rate editor is limited to 0–100, steps by 0.01 and shows four decimals. The two
        /// buttons sit in a fixed 96-pixel-wide bottom row after an empty spacer.
        /// </summary>
        private void InitializeComponent()
        {
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.txtCampo1 = new DevExpress.XtraEditors.TextEdit();
            this.txtNombre = new DevExpress.XtraEditors.TextEdit();
            this.lkpObjetoImp = new DevExpress.XtraEditors.LookUpEdit();
            this.spnTasaIVA = new DevExpress.XtraEditors.SpinEdit();
            this.spnTasaIEPS = new DevExpress.XtraEditors.SpinEdit();
            this.spnTasaRetISR = new DevExpress.XtraEditors.SpinEdit();
            this.spnTasaRetIVA = new DevExpress.XtraEditors.SpinEdit();
            this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();

            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem2 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem3 = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutTasaIva = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutTasaIeps = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutTasaRetIsr = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutTasaRetIva = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutActivo = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutEmptyButtons = new DevExpress.XtraLayout.EmptySpaceItem();
            this.layoutBtnGuardar = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutBtnCancelar = new DevExpress.XtraLayout.LayoutControlItem();

            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtCampo1.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpObjetoImp.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaIVA.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaIEPS.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaRetISR.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaRetIVA.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaIva)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaIeps)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaRetIsr)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaRetIva)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutActivo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutEmptyButtons)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutBtnGuardar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutBtnCancelar)).BeginInit();
            this.SuspendLayout();

            this.layoutControl1.Controls.Add(this.txtCampo1);
            this.layoutControl1.Controls.Add(this.txtNombre);
            this.layoutControl1.Controls.Add(this.lkpObjetoImp);
            this.layoutControl1.Controls.Add(this.spnTasaIVA);
            this.layoutControl1.Controls.Add(this.spnTasaIEPS);
            this.layoutControl1.Controls.Add(this.spnTasaRetISR);
            this.layoutControl1.Controls.Add(this.spnTasaRetIVA);
            this.layoutControl1.Controls.Add(this.chkActivo);
            this.layoutControl1.Controls.Add(this.btnGuardar);
            this.layoutControl1.Controls.Add(this.btnCancelar);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.layoutControl1.Location = new System.Drawing.Point(0, 0);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(620, 360);
            this.layoutControl1.TabIndex = 0;

            this.txtCampo1.Location = new System.Drawing.Point(114, 12);
            this.txtCampo1.Name = "txtCampo1";
            this.txtCampo1.Properties.MaxLength = 30;
            this.txtCampo1.Size = new System.Drawing.Size(494, 20);
            this.txtCampo1.StyleController = this.layoutControl1;
            this.txtCampo1.TabIndex = 0;

            this.txtNombre.Location = new System.Drawing.Point(114, 36);
            this.txtNombre.Name = "txtNombre";
            this.txtNombre.Properties.MaxLength = 120;
            this.txtNombre.Size = new System.Drawing.Size(494, 20);
            this.txtNombre.StyleController = this.layoutControl1;
            this.txtNombre.TabIndex = 1;

            this.lkpObjetoImp.Location = new System.Drawing.Point(114, 60);
            this.lkpObjetoImp.Name = "lkpObjetoImp";
            this.lkpObjetoImp.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.lkpObjetoImp.Size = new System.Drawing.Size(494, 20);
            this.lkpObjetoImp.StyleController = this.layoutControl1;
            this.lkpObjetoImp.TabIndex = 2;

            this.spnTasaIVA.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaIVA.Location = new System.Drawing.Point(114, 84);
            this.spnTasaIVA.Name = "spnTasaIVA";
            this.spnTasaIVA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.spnTasaIVA.Properties.DisplayFormat.FormatString = "N4";
            this.spnTasaIVA.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaIVA.Properties.EditFormat.FormatString = "N4";
            this.spnTasaIVA.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaIVA.Properties.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.spnTasaIVA.Properties.MaskSettings.Set("mask", "n4");
            this.spnTasaIVA.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            this.spnTasaIVA.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaIVA.Size = new System.Drawing.Size(494, 20);
            this.spnTasaIVA.StyleController = this.layoutControl1;
            this.spnTasaIVA.TabIndex = 3;

            this.spnTasaIEPS.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaIEPS.Location = new System.Drawing.Point(114, 108);
            this.spnTasaIEPS.Name = "spnTasaIEPS";
            this.spnTasaIEPS.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.spnTasaIEPS.Properties.DisplayFormat.FormatString = "N4";
            this.spnTasaIEPS.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaIEPS.Properties.EditFormat.FormatString = "N4";
            this.spnTasaIEPS.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaIEPS.Properties.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.spnTasaIEPS.Properties.MaskSettings.Set("mask", "n4");
            this.spnTasaIEPS.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            this.spnTasaIEPS.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaIEPS.Size = new System.Drawing.Size(494, 20);
            this.spnTasaIEPS.StyleController = this.layoutControl1;
            this.spnTasaIEPS.TabIndex = 4;

            this.spnTasaRetISR.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaRetISR.Location = new System.Drawing.Point(114, 132);
            this.spnTasaRetISR.Name = "spnTasaRetISR";
            this.spnTasaRetISR.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.spnTasaRetISR.Properties.DisplayFormat.FormatString = "N4";
            this.spnTasaRetISR.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaRetISR.Properties.EditFormat.FormatString = "N4";
            this.spnTasaRetISR.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaRetISR.Properties.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.spnTasaRetISR.Properties.MaskSettings.Set("mask", "n4");
            this.spnTasaRetISR.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            this.spnTasaRetISR.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaRetISR.Size = new System.Drawing.Size(494, 20);
            this.spnTasaRetISR.StyleController = this.layoutControl1;
            this.spnTasaRetISR.TabIndex = 5;

            this.spnTasaRetIVA.EditValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaRetIVA.Location = new System.Drawing.Point(114, 156);
            this.spnTasaRetIVA.Name = "spnTasaRetIVA";
            this.spnTasaRetIVA.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            this.spnTasaRetIVA.Properties.DisplayFormat.FormatString = "N4";
            this.spnTasaRetIVA.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaRetIVA.Properties.EditFormat.FormatString = "N4";
            this.spnTasaRetIVA.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.spnTasaRetIVA.Properties.Increment = new decimal(new int[] { 1, 0, 0, 131072 });
            this.spnTasaRetIVA.Properties.MaskSettings.Set("mask", "n4");
            this.spnTasaRetIVA.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            this.spnTasaRetIVA.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            this.spnTasaRetIVA.Size = new System.Drawing.Size(494, 20);
            this.spnTasaRetIVA.StyleController = this.layoutControl1;
            this.spnTasaRetIVA.TabIndex = 6;

            this.chkActivo.Location = new System.Drawing.Point(114, 180);
            this.chkActivo.Name = "chkActivo";
            this.chkActivo.Properties.Caption = "Activo";
            this.chkActivo.Size = new System.Drawing.Size(494, 20);
            this.chkActivo.StyleController = this.layoutControl1;
            this.chkActivo.TabIndex = 7;

            this.btnGuardar.Location = new System.Drawing.Point(420, 326);
            this.btnGuardar.Name = "btnGuardar";
            this.btnGuardar.Size = new System.Drawing.Size(92, 22);
            this.btnGuardar.StyleController = this.layoutControl1;
            this.btnGuardar.TabIndex = 8;
            this.btnGuardar.Text = "Guardar";

            this.btnCancelar.Location = new System.Drawing.Point(516, 326);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(92, 22);
            this.btnCancelar.StyleController = this.layoutControl1;
            this.btnCancelar.TabIndex = 9;
            this.btnCancelar.Text = "Cancelar";

            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
                this.layoutControlItem1,
                this.layoutControlItem2,
                this.layoutControlItem3,
                this.layoutTasaIva,
                this.layoutTasaIeps,
                this.layoutTasaRetIsr,
                this.layoutTasaRetIva,
                this.layoutActivo,
                this.layoutEmptyButtons,
                this.layoutBtnGuardar,
                this.layoutBtnCancelar});
            this.layoutControlGroup1.Name = "Root";
            this.layoutControlGroup1.Size = new System.Drawing.Size(620, 360);
            this.layoutControlGroup1.TextVisible = false;

            this.layoutControlItem1.Control = this.txtCampo1;
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(600, 24);
            this.layoutControlItem1.Text = "Clave";
            this.layoutControlItem1.TextSize = new System.Drawing.Size(90, 13);

            this.layoutControlItem2.Control = this.txtNombre;
            this.layoutControlItem2.Location = new System.Drawing.Point(0, 24);
            this.layoutControlItem2.Name = "layoutControlItem2";
            this.layoutControlItem2.Size = new System.Drawing.Size(600, 24);
            this.layoutControlItem2.Text = "Nombre";
            this.layoutControlItem2.TextSize = new System.Drawing.Size(90, 13);

            this.layoutControlItem3.Control = this.lkpObjetoImp;
            this.layoutControlItem3.Location = new System.Drawing.Point(0, 48);
            this.layoutControlItem3.Name = "layoutControlItem3";
            this.layoutControlItem3.Size = new System.Drawing.Size(600, 24);
            this.layoutControlItem3.Text = "Objeto Imp";
            this.layoutControlItem3.TextSize = new System.Drawing.Size(90, 13);

            this.layoutTasaIva.Control = this.spnTasaIVA;
            this.layoutTasaIva.Location = new System.Drawing.Point(0, 72);
            this.layoutTasaIva.Name = "layoutTasaIva";
            this.layoutTasaIva.Size = new System.Drawing.Size(600, 24);
            this.layoutTasaIva.Text = "Tasa IVA (%)";
            this.layoutTasaIva.TextSize = new System.Drawing.Size(90, 13);

            this.layoutTasaIeps.Control = this.spnTasaIEPS;
            this.layoutTasaIeps.Location = new System.Drawing.Point(0, 96);
            this.layoutTasaIeps.Name = "layoutTasaIeps";
            this.layoutTasaIeps.Size = new System.Drawing.Size(600, 24);
            this.layoutTasaIeps.Text = "Tasa IEPS (%)";
            this.layoutTasaIeps.TextSize = new System.Drawing.Size(90, 13);

            this.layoutTasaRetIsr.Control = this.spnTasaRetISR;
            this.layoutTasaRetIsr.Location = new System.Drawing.Point(0, 120);
            this.layoutTasaRetIsr.Name = "layoutTasaRetIsr";
            this.layoutTasaRetIsr.Size = new System.Drawing.Size(600, 24);
            this.layoutTasaRetIsr.Text = "Ret. ISR (%)";
            this.layoutTasaRetIsr.TextSize = new System.Drawing.Size(90, 13);

            this.layoutTasaRetIva.Control = this.spnTasaRetIVA;
            this.layoutTasaRetIva.Location = new System.Drawing.Point(0, 144);
            this.layoutTasaRetIva.Name = "layoutTasaRetIva";
            this.layoutTasaRetIva.Size = new System.Drawing.Size(600, 24);
            this.layoutTasaRetIva.Text = "Ret. IVA (%)";
            this.layoutTasaRetIva.TextSize = new System.Drawing.Size(90, 13);

            this.layoutActivo.Control = this.chkActivo;
            this.layoutActivo.Location = new System.Drawing.Point(0, 168);
            this.layoutActivo.Name = "layoutActivo";
            this.layoutActivo.Size = new System.Drawing.Size(600, 24);
            this.layoutActivo.Text = "Estatus";
            this.layoutActivo.TextSize = new System.Drawing.Size(90, 13);

            this.layoutEmptyButtons.AllowHotTrack = false;
            this.layoutEmptyButtons.Location = new System.Drawing.Point(0, 314);
            this.layoutEmptyButtons.Name = "layoutEmptyButtons";
            this.layoutEmptyButtons.Size = new System.Drawing.Size(408, 26);
            this.layoutEmptyButtons.TextSize = new System.Drawing.Size(0, 0);

            this.layoutBtnGuardar.Control = this.btnGuardar;
            this.layoutBtnGuardar.Location = new System.Drawing.Point(408, 314);
            this.layoutBtnGuardar.MaxSize = new System.Drawing.Size(96, 26);
            this.layoutBtnGuardar.MinSize = new System.Drawing.Size(96, 26);
            this.layoutBtnGuardar.Name = "layoutBtnGuardar";
            this.layoutBtnGuardar.Size = new System.Drawing.Size(96, 26);
            this.layoutBtnGuardar.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutBtnGuardar.TextSize = new System.Drawing.Size(0, 0);
            this.layoutBtnGuardar.TextVisible = false;

            this.layoutBtnCancelar.Control = this.btnCancelar;
            this.layoutBtnCancelar.Location = new System.Drawing.Point(504, 314);
            this.layoutBtnCancelar.MaxSize = new System.Drawing.Size(96, 26);
            this.layoutBtnCancelar.MinSize = new System.Drawing.Size(96, 26);
            this.layoutBtnCancelar.Name = "layoutBtnCancelar";
            this.layoutBtnCancelar.Size = new System.Drawing.Size(96, 26);
            this.layoutBtnCancelar.SizeConstraintsType = DevExpress.XtraLayout.SizeConstraintsType.Custom;
            this.layoutBtnCancelar.TextSize = new System.Drawing.Size(0, 0);
            this.layoutBtnCancelar.TextVisible = false;

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(620, 360);
            this.Controls.Add(this.layoutControl1);
            this.MinimizeBox = false;
            this.Name = "FrmEsquemasdeImpuesto";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Esquema de impuesto";

            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtCampo1.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpObjetoImp.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaIVA.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaIEPS.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaRetISR.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spnTasaRetIVA.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkActivo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem3)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaIva)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaIeps)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaRetIsr)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutTasaRetIva)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutActivo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutEmptyButtons)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutBtnGuardar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutBtnCancelar)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
