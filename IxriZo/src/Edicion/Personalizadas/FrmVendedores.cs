/*
 * A create-and-edit form for one row of the Vendedores table, covering a seller's name, commission
 * percentage, active flag and, when the database has that column, a store id. The constructor
 * stores an optional id, and on Load, Inicializar loads the data and passes the form to
 * CatalogoCrudEnganche.Montar with Guardar and Ir as callbacks. CargarDatos always calls
 * CargarTiendas first, because that database probe sets _tieneIdTienda, and the flag decides
 * whether the SELECT, UPDATE and INSERT statements include IdTienda. Guardar validates the input
 * and writes the row, then returns the row id, or null on any validation or database failure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Edicion.Personalizadas
{
    public class FrmVendedores : XtraForm
    {
        // Campos needed for the Designer - these will be populated from InitializeComponent()
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit txtIdVendedor;
        private DevExpress.XtraEditors.TextEdit txtNombre;
        private DevExpress.XtraEditors.SpinEdit spnPorcentajeComision;
        private DevExpress.XtraEditors.CheckEdit chkActivo;
        private DevExpress.XtraEditors.SimpleButton btnGuardar;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;

        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemIdVendedor;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemNombre;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemPorcentajeComision;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemActivo;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceItem1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemGuardar;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCancelar;
        private DevExpress.XtraEditors.LookUpEdit lkpTienda;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemTienda;

        /// <summary>
        /// Null means new-record mode. Guardar sets it after a successful insert, so the next save
        /// runs an UPDATE instead of a second INSERT.
        /// </summary>
        private int? _id;
        /// <summary>
        /// Only CargarTiendas sets this flag, and it resets it to false on any error. While it is
        /// false, every statement in this form leaves out IdTienda.
        /// </summary>
        private bool _tieneIdTienda = false;

        public FrmVendedores(int? id = null)
        {
            _id = id;
            InitializeComponent();
            Text = _id.HasValue ? "Vendedores - Edición" : "Vendedores - Alta";
            // Database work is deferred to Load, so it runs after InitializeComponent has created
            // every control.
            Load += (_, __) => Inicializar();
        }

        private void Inicializar()
        {
            CargarDatos();
            // idActual is a lambda, so Montar reads the current _id whenever it is called, not the
            // value at construction. That value changes after an insert or a call to Ir.
            CatalogoCrudEnganche.Montar(
                this,
                tablas: new[] { "Vendedores", "vendedores" },
                idActual: () => _id,
                guardar: Guardar,
                ir: Ir,
                yaCubiertas: new[] { "Nombre", "PorcentajeComision", "Activo", "IdTienda" }, puedeEliminar: null,
                botonesPropios: new Control[] { btnGuardar, btnCancelar });
        }

        /// <summary>
        /// Switches the form to another record, or to a blank new record when id is null.
        /// </summary>
        private void Ir(int? id)
        {
            _id = id;
            Text = id.HasValue ? "Vendedores - Edición" : "Vendedores - Alta";
            // These fields are cleared by hand because CargarDatos returns before touching them
            // when there is no id. CargarDatos does reset the check box and the commission itself.
            if (!id.HasValue)
            {
                txtIdVendedor.Text = string.Empty;
                txtNombre.Text = string.Empty;
                lkpTienda.EditValue = null;
            }

            CargarDatos();
        }

        private void CargarDatos()
        {
            // These defaults stay on screen for a new record, and also when no row matches the id.
            chkActivo.Checked = true;
            spnPorcentajeComision.EditValue = 0m;
            // This must run before the SELECT is built, because it decides _tieneIdTienda.
            CargarTiendas();

            if (!_id.HasValue)
            {
                return;
            }

            try
            {
                // The column is selected only when the probe found it. The read at the
                // _tieneIdTienda branch below relies on the same flag.
                var colIdTienda = _tieneIdTienda ? ", IdTienda" : string.Empty;
                var sql = @"SELECT IdVendedor, Nombre, PorcentajeComision, Activo" + colIdTienda + @"
                                     FROM Vendedores
                                     WHERE IdVendedor = @IdVendedor";

                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@IdVendedor", _id.Value);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read())
                {
                    return;
                }

                txtIdVendedor.Text = Convert.ToString(dr["IdVendedor"]);
                txtNombre.Text = dr["Nombre"]?.ToString() ?? string.Empty;
                // A NULL commission shows as 0, and a NULL Activo leaves the box unchecked.
                spnPorcentajeComision.EditValue = dr["PorcentajeComision"] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(dr["PorcentajeComision"]);
                chkActivo.Checked = dr["Activo"] != DBNull.Value && Convert.ToBoolean(dr["Activo"]);

                if (_tieneIdTienda)
                {
                    // A NULL store becomes a null EditValue. This matches the first lookup entry
                    // and the editor's NullText.
                    lkpTienda.EditValue = dr["IdTienda"] == DBNull.Value ? null : Convert.ToInt32(dr["IdTienda"]);
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(
                    "Error al cargar vendedor: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void CargarTiendas()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // Verificar si la columna IdTienda existe en Vendedores
                using (var chk = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Vendedores','IdTienda') IS NULL THEN 0 ELSE 1 END", cn))
                {
                    _tieneIdTienda = Convert.ToInt32(chk.ExecuteScalar() ?? 0) == 1;
                }

                lkpTienda.Visible = _tieneIdTienda;
                if (!_tieneIdTienda)
                {
                    return;
                }

                // Cargar tiendas en el lookup
                var items = new List<TiendaItem> { new TiendaItem { Id = null, Nombre = "(Todas las tiendas)" } };
                // A store with a NULL Activo counts as active. The list is ordered by name, after
                // the fixed null "all stores" entry.
                using (var cmd = new SqlCommand(
                    "SELECT IdTienda, Nombre FROM Tiendas WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn))
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        items.Add(new TiendaItem
                        {
                            Id = Convert.ToInt32(dr["IdTienda"]),
                            Nombre = dr["Nombre"]?.ToString() ?? string.Empty
                        });
                    }
                }

                // With ValueMember set to Id, EditValue is either an int store id or null.
                lkpTienda.Properties.DataSource = items;
                lkpTienda.Properties.DisplayMember = "Nombre";
                lkpTienda.Properties.ValueMember = "Id";
                lkpTienda.Properties.Columns.Clear();
                lkpTienda.Properties.Columns.Add(new LookUpColumnInfo("Nombre", string.Empty));
                lkpTienda.Properties.ShowHeader = false;
                lkpTienda.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
                // The selection starts empty here. For an existing record, CargarDatos then sets
                // the stored store id.
                lkpTienda.EditValue = null;
            }
            catch (Exception ex)
            {
                // Any failure here hides the lookup and turns off IdTienda handling for this load.
                // The error is logged at debug level only, with no message shown.
                _tieneIdTienda = false;
                lkpTienda.Visible = false;
                AppLogger.Debug("[FrmVendedores] CargarTiendas: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Id is nullable so that the "(Todas las tiendas)" entry can carry null.
        /// </summary>
        private sealed class TiendaItem
        {
            public int? Id { get; set; }
            public string Nombre { get; set; } = string.Empty;
        }

        private int? Guardar()
        {
            var nombre = txtNombre.Text.Trim();
            // The name is trimmed first, so a name of only spaces fails this check.
            if (string.IsNullOrWhiteSpace(nombre))
            {
                XtraMessageBox.Show(
                    "Ingrese el nombre del vendedor.",
                    "Validación",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtNombre.Focus();
                return null;
            }

            var porcentaje = spnPorcentajeComision.Value;

            // Only a positive int is sent. For example, store 5 sends 5, while the null "all
            // stores" entry sends DBNull, which stores NULL.
            object? tiendaParam = _tieneIdTienda && lkpTienda.EditValue is int tiendaSel && tiendaSel > 0
                ? (object)tiendaSel
                : DBNull.Value;

            // The range 0 to 100 is inclusive, the same limits as the spin edit's MinValue and
            // MaxValue. For example, 100 passes and 100.01 fails.
            if (porcentaje < 0m || porcentaje > 100m)
            {
                XtraMessageBox.Show(
                    "El porcentaje de comisión debe estar entre 0 y 100.",
                    "Validación",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                spnPorcentajeComision.Focus();
                return null;
            }

            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                // An existing id means UPDATE, otherwise INSERT. Both paths use one new connection
                // that is disposed at the end of the try block.
                if (_id.HasValue)
                {
                    var colUpd = _tieneIdTienda ? ", IdTienda = @IdTienda" : string.Empty;
                    var sql = @"UPDATE Vendedores
                                               SET Nombre = @Nombre,
                                                   PorcentajeComision = @PorcentajeComision,
                                                   Activo = @Activo" + colUpd + @"
                                               WHERE IdVendedor = @IdVendedor";

                    using var cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@IdVendedor", _id.Value);
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@PorcentajeComision", porcentaje);
                    cmd.Parameters.AddWithValue("@Activo", chkActivo.Checked);
                    // The parameter is added only when the SQL text references @IdTienda.
                    if (_tieneIdTienda) cmd.Parameters.AddWithValue("@IdTienda", tiendaParam);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    var colIns  = _tieneIdTienda ? ", IdTienda" : string.Empty;
                    var valIns  = _tieneIdTienda ? ", @IdTienda" : string.Empty;
                    // The batch ends with SELECT SCOPE_IDENTITY, so ExecuteScalar returns the
                    // identity that this insert created, cast to int.
                    var sql = $@"INSERT INTO Vendedores (Nombre, PorcentajeComision, Activo{colIns})
                                               VALUES (@Nombre, @PorcentajeComision, @Activo{valIns});
                                               SELECT CAST(SCOPE_IDENTITY() AS INT);";

                    using var cmd = new SqlCommand(sql, cn);
                    cmd.Parameters.AddWithValue("@Nombre", nombre);
                    cmd.Parameters.AddWithValue("@PorcentajeComision", porcentaje);
                    cmd.Parameters.AddWithValue("@Activo", chkActivo.Checked);
                    if (_tieneIdTienda) cmd.Parameters.AddWithValue("@IdTienda", tiendaParam);
                    var newId = cmd.ExecuteScalar();
                    // Without a new id, the method returns null and leaves the form in new-record
                    // mode.
                    if (newId == null || newId == DBNull.Value)
                    {
                        return null;
                    }

                    txtIdVendedor.Text = Convert.ToString(newId);
                    // Storing the new id switches the form to edit mode, so later saves update
                    // this row.
                    _id = Convert.ToInt32(newId);
                    Text = "Vendedores - Edición";
                }

                // On either path this is the saved row's id.
                return _id;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(
                    "Error al guardar vendedor: " + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Errors are shown to the user, and null tells the caller that nothing was saved.
                return null;
            }
        }
/// <summary>
/// Dispose releases this designer container only when it has been created.
/// </summary>
private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. Field rows are stacked every 24 pixels, with the buttons at the
        /// bottom right. The id box is read-only, the spin edit is limited to 0–100 with two
        /// decimals, and the lookup's NullText matches the first entry that CargarTiendas adds.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            txtIdVendedor = new TextEdit();
            txtNombre = new TextEdit();
            spnPorcentajeComision = new SpinEdit();
            chkActivo = new CheckEdit();
            lkpTienda = new LookUpEdit();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItemIdVendedor = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemNombre = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemPorcentajeComision = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemActivo = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemTienda = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceItem1 = new DevExpress.XtraLayout.EmptySpaceItem();
            layoutControlItemGuardar = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemCancelar = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtIdVendedor.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)spnPorcentajeComision.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemIdVendedor).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemNombre).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPorcentajeComision).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemActivo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTienda).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGuardar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCancelar).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(txtIdVendedor);
            layoutControl1.Controls.Add(txtNombre);
            layoutControl1.Controls.Add(spnPorcentajeComision);
            layoutControl1.Controls.Add(chkActivo);
            layoutControl1.Controls.Add(lkpTienda);
            layoutControl1.Controls.Add(btnGuardar);
            layoutControl1.Controls.Add(btnCancelar);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Root = layoutControlGroup1;
            // 
            // txtIdVendedor
            // 
            txtIdVendedor.Name = "txtIdVendedor";
            txtIdVendedor.Properties.ReadOnly = true;
            // 
            // txtNombre
            // 
            txtNombre.Name = "txtNombre";
            // 
            // spnPorcentajeComision
            // 
            spnPorcentajeComision.Name = "spnPorcentajeComision";
            spnPorcentajeComision.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton() });
            spnPorcentajeComision.Properties.IsFloatValue = true;
            spnPorcentajeComision.Properties.MaskSettings.Set("mask", "n2");
            spnPorcentajeComision.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            spnPorcentajeComision.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            // 
            // chkActivo
            // 
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "";
            // 
            // lkpTienda
            // 
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpTienda.Properties.NullText = "(Todas las tiendas)";
            // 
            // btnGuardar
            // 
            btnGuardar.Text = "Guardar";
            // 
            // btnCancelar
            // 
            btnCancelar.Text = "Cancelar";
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItemIdVendedor, layoutControlItemNombre, layoutControlItemPorcentajeComision, layoutControlItemTienda, layoutControlItemActivo, emptySpaceItem1, layoutControlItemGuardar, layoutControlItemCancelar });
            // 
            // layoutControlItemIdVendedor
            // 
            layoutControlItemIdVendedor.Control = txtIdVendedor;
            layoutControlItemIdVendedor.Location = new System.Drawing.Point(0, 0);
            layoutControlItemIdVendedor.Name = "layoutControlItemIdVendedor";
            layoutControlItemIdVendedor.Size = new System.Drawing.Size(580, 24);
            layoutControlItemIdVendedor.Text = "Id Vendedor";
            layoutControlItemIdVendedor.TextSize = new System.Drawing.Size(61, 13);
            // 
            // layoutControlItemNombre
            // 
            layoutControlItemNombre.Control = txtNombre;
            layoutControlItemNombre.Location = new System.Drawing.Point(0, 24);
            layoutControlItemNombre.Name = "layoutControlItemNombre";
            layoutControlItemNombre.Size = new System.Drawing.Size(580, 24);
            layoutControlItemNombre.Text = "Nombre";
            layoutControlItemNombre.TextSize = new System.Drawing.Size(61, 13);
            // 
            // layoutControlItemPorcentajeComision
            // 
            layoutControlItemPorcentajeComision.Control = spnPorcentajeComision;
            layoutControlItemPorcentajeComision.Location = new System.Drawing.Point(0, 48);
            layoutControlItemPorcentajeComision.Name = "layoutControlItemPorcentajeComision";
            layoutControlItemPorcentajeComision.Size = new System.Drawing.Size(580, 24);
            layoutControlItemPorcentajeComision.Text = "% Comisión";
            layoutControlItemPorcentajeComision.TextSize = new System.Drawing.Size(61, 13);
            // 
            // layoutControlItemTienda
            // 
            layoutControlItemTienda.Control = lkpTienda;
            layoutControlItemTienda.Location = new System.Drawing.Point(0, 72);
            layoutControlItemTienda.Name = "layoutControlItemTienda";
            layoutControlItemTienda.Size = new System.Drawing.Size(580, 24);
            layoutControlItemTienda.Text = "Tienda";
            layoutControlItemTienda.TextSize = new System.Drawing.Size(61, 13);
            // 
            // layoutControlItemActivo
            // 
            layoutControlItemActivo.Control = chkActivo;
            layoutControlItemActivo.Location = new System.Drawing.Point(0, 96);
            layoutControlItemActivo.Name = "layoutControlItemActivo";
            layoutControlItemActivo.Size = new System.Drawing.Size(580, 24);
            layoutControlItemActivo.Text = "Activo";
            layoutControlItemActivo.TextSize = new System.Drawing.Size(61, 13);
            // 
            // emptySpaceItem1
            // 
            emptySpaceItem1.AllowHotTrack = false;
            emptySpaceItem1.Location = new System.Drawing.Point(0, 120);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new System.Drawing.Size(392, 94);
            emptySpaceItem1.TextSize = new System.Drawing.Size(0, 0);
            // 
            // layoutControlItemGuardar
            // 
            layoutControlItemGuardar.Control = btnGuardar;
            layoutControlItemGuardar.Location = new System.Drawing.Point(392, 214);
            layoutControlItemGuardar.Name = "layoutControlItemGuardar";
            layoutControlItemGuardar.Size = new System.Drawing.Size(94, 26);
            layoutControlItemGuardar.TextVisible = false;
            // 
            // layoutControlItemCancelar
            // 
            layoutControlItemCancelar.Control = btnCancelar;
            layoutControlItemCancelar.Location = new System.Drawing.Point(486, 214);
            layoutControlItemCancelar.Name = "layoutControlItemCancelar";
            layoutControlItemCancelar.Size = new System.Drawing.Size(94, 26);
            layoutControlItemCancelar.TextVisible = false;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.Name = "Root";
            layoutControlGroup1.Size = new System.Drawing.Size(580, 240);
            layoutControlGroup1.TextVisible = false;
            // 
            // FrmVendedores
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(600, 260);
            Controls.Add(layoutControl1);
            Name = "FrmVendedores";
            Text = "FrmVendedores";
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtIdVendedor.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)spnPorcentajeComision.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemIdVendedor).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemNombre).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemPorcentajeComision).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemActivo).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemTienda).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemGuardar).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCancelar).EndInit();
            ResumeLayout(false);
        }
    }
}
