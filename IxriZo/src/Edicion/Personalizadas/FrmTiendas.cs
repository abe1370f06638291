/*
 * An add-and-edit form for one row of dbo.Tiendas, built on DevExpress controls. The constructor
 * takes an optional id. On Load, Inicializar fills the franchisee lookup, positions the form with
 * Ir and passes Guardar, Ir and the buttons to CatalogoCrudEnganche.Montar. Ir clears or reloads
 * the fields through CargarRegistro, which reads the row by IdTienda. Guardar validates the name
 * and the series, then runs an UPDATE or an INSERT and stores a new identity in _id. The whole
 * form shares _id, where null means an unsaved store; it sets the title and gates the
 * allowed-reports button.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>
    /// Catálogo CRUD de Sucursales/Tiendas (tabla dbo.Tiendas).
    /// </summary>
    public class FrmTiendas : XtraForm
    {
        /// <summary>
        /// Id of the loaded dbo.Tiendas row, or null for a new store. The constructor, Ir and a
        /// successful insert set it, and CargarRegistro resets it to null when the row is not
        /// found.
        /// </summary>
        private int? _id;

        private System.ComponentModel.IContainer components;
        private LayoutControl layoutControl1;
        private TextEdit txtClave;
        private TextEdit txtNombre;
        private TextEdit txtSerie;
        private CheckEdit chkActivo;
        private CheckEdit chkEsFranquicia;
        private LookUpEdit lkpFranquiciatario;
        private SimpleButton btnReportesPermitidos;
        private SimpleButton btnFormasPago;
        private SimpleButton btnGuardar;
        private SimpleButton btnCancelar;
        private LayoutControlGroup layoutControlGroup1;
        private LayoutControlItem layoutClave;
        private LayoutControlItem layoutNombre;
        private LayoutControlItem layoutSerie;
        private LayoutControlItem layoutActivo;
        private LayoutControlItem layoutEsFranquicia;
        private LayoutControlItem layoutFranquiciatario;
        private LayoutControlItem layoutReportesPermitidos;
        private LayoutControlItem layoutFormasPago;
        private EmptySpaceItem emptySpaceItem1;
        private LayoutControlItem layoutGuardar;
        private LayoutControlItem layoutCancelar;

        public FrmTiendas(int? id = null)
        {
            _id = id;
            InitializeComponent();
            // The title is set here as well because Ir does not run until Load.
            Text = _id.HasValue ? "Tiendas - Edición" : "Tiendas - Alta";
            // Database reads and the CRUD hookup run at Load, after the constructor has returned.
            Load += (_, __) => Inicializar();
            btnReportesPermitidos.Click += (_, __) => AbrirReportesPermitidos();
            // Toggling the franchise flag re-evaluates which franchise controls are enabled.
            chkEsFranquicia.CheckedChanged += (_, __) => ActualizarControlesFranquicia();
        }

        private void Inicializar()
        {
            // The franchisee list is loaded before Ir, so the lookup already has rows when
            // CargarRegistro assigns an IdFranquiciatario value.
            CargarFranquiciatarios();
            Ir(_id);
            // The id is passed as a lambda, so each call reads the current _id rather than the
            // value it held at this moment.
            CatalogoCrudEnganche.Montar(this, new[] { "Tiendas", "tiendas" },
                () => _id, Guardar, Ir,
                new[]
                {
                    "Clave", "Nombre", "Serie", "Activo", "EsFranquicia", "IdFranquiciatario"
                }, null,
                btnGuardar, btnCancelar);
        }

        /// <summary>
        /// Switches the form to the given id. Null clears the text fields and the lookup, and
        /// CargarRegistro's new-record branch resets the checkboxes. With an id, every field is
        /// overwritten from the database.
        /// </summary>
        private void Ir(int? id)
        {
            _id = id;
            Text = id.HasValue ? "Tiendas - Edición" : "Tiendas - Alta";
            if (!id.HasValue)
            {
                txtClave.Text = string.Empty;
                txtNombre.Text = string.Empty;
                txtSerie.Text = string.Empty;
                lkpFranquiciatario.EditValue = null;
            }
            CargarRegistro();
        }

        /// <summary>Carga el catálogo de franquiciatarios para el lookup.</summary>
        private void CargarFranquiciatarios()
        {
            try
            {
                var tabla = new DataTable();
                tabla.Columns.Add("Id", typeof(int));
                tabla.Columns.Add("Nombre", typeof(string));
                // Builds a two-column Id/Nombre table as the lookup source. Because ValueMember is
                // Id, the lookup's EditValue holds the int id.
                foreach (var f in Franquicias.FranquiciatariosService.Listar(true))
                    tabla.Rows.Add(f.IdFranquiciatario, f.Nombre);
                lkpFranquiciatario.Properties.DataSource = tabla;
                lkpFranquiciatario.Properties.ValueMember = "Id";
                lkpFranquiciatario.Properties.DisplayMember = "Nombre";
                lkpFranquiciatario.Properties.Columns.Clear();
                lkpFranquiciatario.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Franquiciatario"));
            }
            catch (Exception ex)
            {
                // A failure is only logged. The lookup stays empty and the form still opens.
                AppLogger.Debug("[FrmTiendas.CargarFranquiciatarios] " + ex.Message);
            }
        }

        private void CargarRegistro()
        {
            if (!_id.HasValue)
            {
                chkActivo.Checked = true;
                chkEsFranquicia.Checked = false;
                ActualizarControlesFranquicia();
                return;
            }

            // ISNULL turns a null Serie into '' and null EsFranquicia or IdFranquiciatario into 0.
            // Activo is not wrapped, so its DBNull check below is the one that matters.
            using (var cn = SqlConnectionFactory.OpenNew(quien: "CargarRegistro"))
            using (var cmd = new SqlCommand("SELECT Clave, Nombre, ISNULL(Serie,'') AS Serie, Activo, ISNULL(EsFranquicia,0) AS EsFranquicia, ISNULL(IdFranquiciatario,0) AS IdFranquiciatario FROM dbo.Tiendas WHERE IdTienda = @id", cn))
            {
                cmd.Parameters.AddWithValue("@id", _id.Value);
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        XtraMessageBox.Show("No se encontró el registro de tienda.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // A missing row puts the form in new-record mode. The controls keep
                        // whatever they were showing.
                        _id = null; Text = "Tiendas - Alta"; return;
                    }
                    txtClave.Text = dr["Clave"]?.ToString() ?? string.Empty;
                    txtNombre.Text = dr["Nombre"]?.ToString() ?? string.Empty;
                    txtSerie.Text = dr["Serie"]?.ToString() ?? string.Empty;
                    chkActivo.Checked = dr["Activo"] != DBNull.Value && Convert.ToBoolean(dr["Activo"]);
                    chkEsFranquicia.Checked = dr["EsFranquicia"] != DBNull.Value && Convert.ToBoolean(dr["EsFranquicia"]);
                    int idFr = dr["IdFranquiciatario"] == DBNull.Value ? 0 : Convert.ToInt32(dr["IdFranquiciatario"]);
                    // A 0 from the ISNULL maps to null, so the lookup shows its NullText
                    // "(ninguno)" instead of a nonexistent id.
                    lkpFranquiciatario.EditValue = idFr > 0 ? (object)idFr : null;
                    ActualizarControlesFranquicia();
                }
            }
        }

        /// <summary>Habilita el botón de reportes y el franquiciatario según "Es Franquicia".</summary>
        private void ActualizarControlesFranquicia()
        {
            // El editor de reportes permitidos requiere la tienda ya guardada (Id conocido).
            btnReportesPermitidos.Enabled = _id.HasValue && chkEsFranquicia.Checked;
            // The lookup depends only on the checkbox, so a franchisee can be chosen before the
            // store is saved.
            lkpFranquiciatario.Enabled = chkEsFranquicia.Checked;
        }

        private void AbrirReportesPermitidos()
        {
            // Repeats the check behind the button's enabled state, since the dialog needs a saved
            // IdTienda.
            if (!_id.HasValue)
            {
                XtraMessageBox.Show("Guarde la tienda primero para configurar sus reportes permitidos.", "Reportes permitidos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog is modal and is disposed once it closes. It receives the trimmed store
            // name.
            using (var frm = new Franquicias.FrmReportesPermitidosTienda(_id.Value, txtNombre.Text.Trim()))
                frm.ShowDialog(this);
        }

        private void btnFormasPago_Click(object sender, EventArgs e)
        {
            // Passes _id even when it is null; what happens then is left to Abrir.
            Cajas.FrmFormasPagoDeTienda.Abrir(this, _id, txtNombre.Text.Trim());
        }

        /// <summary>
        /// Returns the saved id on success. It returns null when the name is empty, when the series
        /// is taken, or when the insert yields no identity.
        /// </summary>
        private int? Guardar()
        {
            var clave  = txtClave.Text.Trim();
            var nombre = txtNombre.Text.Trim();
            // The series is trimmed and uppercased, matching txtSerie's upper-case casing; for
            // example, " a1 " becomes "A1".
            var serie  = txtSerie.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(nombre))
            {
                XtraMessageBox.Show("Debe capturar el nombre.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return null;
            }
            using (var cn = SqlConnectionFactory.OpenNew(quien: "Guardar"))
            {
                // Validación de serie única entre tiendas.
                if (!string.IsNullOrWhiteSpace(serie))
                {
                    // Stored series are trimmed and uppercased before comparing, so an existing
                    // "a1 " collides with "A1". A null @id (new store) checks every row; otherwise
                    // the current row is excluded.
                    using (var checkCmd = new SqlCommand(
                        @"SELECT TOP 1 Nombre FROM dbo.Tiendas
                      WHERE UPPER(LTRIM(RTRIM(ISNULL(Serie,'')))) = @serie
                        AND (@id IS NULL OR IdTienda <> @id)", cn))
                    {
                        checkCmd.Parameters.AddWithValue("@serie", serie);
                        // A null _id boxes to null, so the ?? sends DBNull to the query.
                        checkCmd.Parameters.AddWithValue("@id",    (object)_id ?? DBNull.Value);
                        var otra = checkCmd.ExecuteScalar();
                        if (otra != null && otra != DBNull.Value)
                        {
                            XtraMessageBox.Show(
                                $"La serie '{serie}' ya está asignada a la tienda '{otra}'.\n" +
                                $"Cada tienda debe tener una serie de CFDI distinta.",
                                "Serie duplicada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            txtSerie.Focus();
                            return null;
                        }
                    }
                }

                // An empty series is stored as NULL and skips the uniqueness check, so any number
                // of stores can have no series.
                object serieDB = string.IsNullOrWhiteSpace(serie) ? DBNull.Value : serie;
                // Franquiciatario solo aplica cuando la tienda es franquicia.
                int idFran = 0;
                // The pattern matches only when EditValue is a boxed int. If the franchise box is
                // unchecked or nothing is selected, idFran stays 0 and NULL is written.
                if (chkEsFranquicia.Checked && lkpFranquiciatario.EditValue is int fid) idFran = fid;
                object idFranDB = idFran > 0 ? (object)idFran : DBNull.Value;
                if (_id.HasValue)
                {
                    using (var cmd = new SqlCommand("UPDATE dbo.Tiendas SET Clave = @clave, Nombre = @nombre, Serie = @serie, Activo = @activo, EsFranquicia = @franq, IdFranquiciatario = @idfr WHERE IdTienda = @id", cn))
                    {
                        // A blank Clave is stored as NULL rather than as an empty string.
                        cmd.Parameters.AddWithValue("@clave",  string.IsNullOrWhiteSpace(clave) ? DBNull.Value : (object)clave);
                        cmd.Parameters.AddWithValue("@nombre", nombre);
                        cmd.Parameters.AddWithValue("@serie",  serieDB);
                        cmd.Parameters.AddWithValue("@activo", chkActivo.Checked);
                        cmd.Parameters.AddWithValue("@franq", chkEsFranquicia.Checked);
                        cmd.Parameters.AddWithValue("@idfr", idFranDB);
                        cmd.Parameters.AddWithValue("@id",     _id.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    // SCOPE_IDENTITY runs in the same batch as the INSERT, so it returns this
                    // insert's identity and not one from another scope.
                    using (var cmd = new SqlCommand("INSERT INTO dbo.Tiendas (Clave, Nombre, Serie, Activo, EsFranquicia, IdFranquiciatario) VALUES (@clave, @nombre, @serie, @activo, @franq, @idfr); SELECT CAST(SCOPE_IDENTITY() AS INT);", cn))
                    {
                        cmd.Parameters.AddWithValue("@clave",  string.IsNullOrWhiteSpace(clave) ? DBNull.Value : (object)clave);
                        cmd.Parameters.AddWithValue("@nombre", nombre);
                        cmd.Parameters.AddWithValue("@serie",  serieDB);
                        cmd.Parameters.AddWithValue("@activo", chkActivo.Checked);
                        cmd.Parameters.AddWithValue("@franq", chkEsFranquicia.Checked);
                        cmd.Parameters.AddWithValue("@idfr", idFranDB);
                        var nuevo = cmd.ExecuteScalar();
                        if (nuevo == null || nuevo == DBNull.Value) return null;
                        // After an insert the form switches to edit mode. The next save then
                        // updates this same row, and the reports button can be enabled.
                        _id = Convert.ToInt32(nuevo);
                        Text = "Tiendas - Edición";
                        ActualizarControlesFranquicia();
                    }
                }

                // Invalida la caché de "reportes permitidos" para que el cambio
                // de la tienda se refleje de inmediato.
                Franquicias.FranquiciaReportGuard.InvalidarCache();
                // Montar receives the id of the row that was just written.
                return _id;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Fields stack in rows 24 or 23 pixels tall. Guardar and Cancelar sit at x 322 and 401, to
        /// the right of an empty space item. txtSerie allows 10 characters and forces upper case,
        /// and chkActivo starts checked. Only btnFormasPago gets its Click handler here; the
        /// constructor wires btnReportesPermitidos, and Guardar and Cancelar are handed to Montar.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new LayoutControl();
            txtClave = new TextEdit();
            txtNombre = new TextEdit();
            txtSerie = new TextEdit();
            chkActivo = new CheckEdit();
            chkEsFranquicia = new CheckEdit();
            lkpFranquiciatario = new LookUpEdit();
            btnReportesPermitidos = new SimpleButton();
            btnFormasPago = new SimpleButton();
            btnGuardar = new SimpleButton();
            btnCancelar = new SimpleButton();
            layoutControlGroup1 = new LayoutControlGroup();
            layoutClave = new LayoutControlItem();
            layoutNombre = new LayoutControlItem();
            layoutSerie = new LayoutControlItem();
            layoutActivo = new LayoutControlItem();
            layoutEsFranquicia = new LayoutControlItem();
            layoutFranquiciatario = new LayoutControlItem();
            layoutReportesPermitidos = new LayoutControlItem();
            layoutFormasPago = new LayoutControlItem();
            emptySpaceItem1 = new EmptySpaceItem();
            layoutGuardar = new LayoutControlItem();
            layoutCancelar = new LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtSerie.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkEsFranquicia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFranquiciatario.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutClave).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutNombre).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutSerie).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutActivo).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutEsFranquicia).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutFranquiciatario).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutReportesPermitidos).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutFormasPago).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutGuardar).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutCancelar).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Controls.Add(txtClave);
            layoutControl1.Controls.Add(txtNombre);
            layoutControl1.Controls.Add(txtSerie);
            layoutControl1.Controls.Add(chkActivo);
            layoutControl1.Controls.Add(chkEsFranquicia);
            layoutControl1.Controls.Add(lkpFranquiciatario);
            layoutControl1.Controls.Add(btnReportesPermitidos);
            layoutControl1.Controls.Add(btnFormasPago);
            layoutControl1.Controls.Add(btnGuardar);
            layoutControl1.Controls.Add(btnCancelar);
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Location = new Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Size = new Size(500, 326);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // txtClave
            // 
            txtClave.Location = new Point(74, 12);
            txtClave.Name = "txtClave";
            txtClave.Size = new Size(414, 20);
            txtClave.StyleController = layoutControl1;
            txtClave.TabIndex = 0;
            // 
            // txtNombre
            // 
            txtNombre.Location = new Point(74, 36);
            txtNombre.Name = "txtNombre";
            txtNombre.Size = new Size(414, 20);
            txtNombre.StyleController = layoutControl1;
            txtNombre.TabIndex = 1;
            // 
            // txtSerie
            // 
            txtSerie.Location = new Point(74, 60);
            txtSerie.Name = "txtSerie";
            txtSerie.Properties.MaxLength = 10;
            txtSerie.Properties.CharacterCasing = CharacterCasing.Upper;
            txtSerie.Size = new Size(414, 20);
            txtSerie.StyleController = layoutControl1;
            txtSerie.TabIndex = 2;
            // 
            // chkActivo
            // 
            chkActivo.EditValue = true;
            chkActivo.Location = new Point(74, 84);
            chkActivo.Name = "chkActivo";
            chkActivo.Properties.Caption = "";
            chkActivo.Size = new Size(414, 19);
            chkActivo.StyleController = layoutControl1;
            chkActivo.TabIndex = 3;
            // 
            // chkEsFranquicia
            // 
            chkEsFranquicia.Location = new Point(74, 107);
            chkEsFranquicia.Name = "chkEsFranquicia";
            chkEsFranquicia.Properties.Caption = "Solo ve reportes autorizados y de su propia tienda";
            chkEsFranquicia.Size = new Size(414, 19);
            chkEsFranquicia.StyleController = layoutControl1;
            chkEsFranquicia.TabIndex = 4;
            // 
            // lkpFranquiciatario
            // 
            lkpFranquiciatario.Location = new Point(74, 130);
            lkpFranquiciatario.Name = "lkpFranquiciatario";
            lkpFranquiciatario.Properties.NullText = "(ninguno)";
            lkpFranquiciatario.Size = new Size(414, 20);
            lkpFranquiciatario.StyleController = layoutControl1;
            lkpFranquiciatario.TabIndex = 5;
            lkpFranquiciatario.Properties.Buttons.AddRange(new[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            // 
            // btnReportesPermitidos
            // 
            btnReportesPermitidos.Text = "Reportes permitidos de esta tienda…";
            btnReportesPermitidos.Name = "btnReportesPermitidos";
            btnReportesPermitidos.StyleController = layoutControl1;
            btnReportesPermitidos.TabIndex = 6;
            // 
            // btnFormasPago
            // 
            btnFormasPago.Text = "Formas de pago que ofrece…";
            btnFormasPago.Name = "btnFormasPago";
            btnFormasPago.StyleController = layoutControl1;
            btnFormasPago.TabIndex = 7;
            btnFormasPago.Click += btnFormasPago_Click;
            // 
            // btnGuardar
            // 
            btnGuardar.Text = "Guardar";
            btnGuardar.Name = "btnGuardar";
            btnGuardar.StyleController = layoutControl1;
            btnGuardar.TabIndex = 8;
            // 
            // btnCancelar
            // 
            btnCancelar.Text = "Cancelar";
            btnCancelar.Name = "btnCancelar";
            btnCancelar.StyleController = layoutControl1;
            btnCancelar.TabIndex = 9;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[]
            {
                layoutClave, layoutNombre, layoutSerie, layoutActivo, layoutEsFranquicia, layoutFranquiciatario,
                layoutReportesPermitidos, layoutFormasPago, emptySpaceItem1, layoutGuardar, layoutCancelar
            });
            layoutControlGroup1.Name = "Root";
            layoutControlGroup1.Size = new Size(500, 326);
            layoutControlGroup1.TextVisible = false;
            // 
            // layoutClave
            // 
            layoutClave.Control = txtClave;
            layoutClave.Location = new Point(0, 0);
            layoutClave.Name = "layoutClave";
            layoutClave.Size = new Size(480, 24);
            layoutClave.Text = "Clave";
            layoutClave.TextSize = new Size(80, 13);
            // 
            // layoutNombre
            // 
            layoutNombre.Control = txtNombre;
            layoutNombre.Location = new Point(0, 24);
            layoutNombre.Name = "layoutNombre";
            layoutNombre.Size = new Size(480, 24);
            layoutNombre.Text = "Nombre";
            layoutNombre.TextSize = new Size(80, 13);
            // 
            // layoutSerie
            // 
            layoutSerie.Control = txtSerie;
            layoutSerie.Location = new Point(0, 48);
            layoutSerie.Name = "layoutSerie";
            layoutSerie.Size = new Size(480, 24);
            layoutSerie.Text = "Serie CFDI";
            layoutSerie.TextSize = new Size(80, 13);
            // 
            // layoutActivo
            // 
            layoutActivo.Control = chkActivo;
            layoutActivo.Location = new Point(0, 72);
            layoutActivo.Name = "layoutActivo";
            layoutActivo.Size = new Size(480, 23);
            layoutActivo.Text = "Activo";
            layoutActivo.TextSize = new Size(80, 13);
            // 
            // layoutEsFranquicia
            // 
            layoutEsFranquicia.Control = chkEsFranquicia;
            layoutEsFranquicia.Location = new Point(0, 95);
            layoutEsFranquicia.Name = "layoutEsFranquicia";
            layoutEsFranquicia.Size = new Size(480, 23);
            layoutEsFranquicia.Text = "Franquicia";
            layoutEsFranquicia.TextSize = new Size(80, 13);
            // 
            // layoutFranquiciatario
            // 
            layoutFranquiciatario.Control = lkpFranquiciatario;
            layoutFranquiciatario.Location = new Point(0, 118);
            layoutFranquiciatario.Name = "layoutFranquiciatario";
            layoutFranquiciatario.Size = new Size(480, 24);
            layoutFranquiciatario.Text = "Franquiciatario";
            layoutFranquiciatario.TextSize = new Size(80, 13);
            // 
            // layoutReportesPermitidos
            // 
            layoutReportesPermitidos.Control = btnReportesPermitidos;
            layoutReportesPermitidos.Location = new Point(0, 142);
            layoutReportesPermitidos.Name = "layoutReportesPermitidos";
            layoutReportesPermitidos.Size = new Size(480, 30);
            layoutReportesPermitidos.TextSize = new Size(0, 0);
            layoutReportesPermitidos.TextVisible = false;
            // 
            // layoutFormasPago
            // 
            layoutFormasPago.Control = btnFormasPago;
            layoutFormasPago.Location = new Point(0, 172);
            layoutFormasPago.Name = "layoutFormasPago";
            layoutFormasPago.Size = new Size(480, 30);
            layoutFormasPago.TextSize = new Size(0, 0);
            layoutFormasPago.TextVisible = false;
            // 
            // emptySpaceItem1
            // 
            emptySpaceItem1.AllowHotTrack = false;
            emptySpaceItem1.Location = new Point(0, 202);
            emptySpaceItem1.Name = "emptySpaceItem1";
            emptySpaceItem1.Size = new Size(322, 104);
            emptySpaceItem1.TextSize = new Size(0, 0);
            // 
            // layoutGuardar
            // 
            layoutGuardar.Control = btnGuardar;
            layoutGuardar.Location = new Point(322, 202);
            layoutGuardar.Name = "layoutGuardar";
            layoutGuardar.Size = new Size(79, 104);
            layoutGuardar.TextSize = new Size(0, 0);
            layoutGuardar.TextVisible = false;
            // 
            // layoutCancelar
            // 
            layoutCancelar.Control = btnCancelar;
            layoutCancelar.Location = new Point(401, 202);
            layoutCancelar.Name = "layoutCancelar";
            layoutCancelar.Size = new Size(79, 104);
            layoutCancelar.TextSize = new Size(0, 0);
            layoutCancelar.TextVisible = false;
            // 
            // FrmTiendas
            // 
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(500, 326);
            Controls.Add(layoutControl1);
            Name = "FrmTiendas";
            Text = "Tiendas";
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtClave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtSerie.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkActivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkEsFranquicia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFranquiciatario.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutClave).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutNombre).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutSerie).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutActivo).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutEsFranquicia).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutFranquiciatario).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutReportesPermitidos).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutFormasPago).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceItem1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutGuardar).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutCancelar).EndInit();
            ResumeLayout(false);
        }
    }
}
