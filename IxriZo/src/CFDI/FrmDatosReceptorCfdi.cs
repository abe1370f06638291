/*
 * Collects the invoice receiver's data for a CFDI (name, RFC, postal code, email, CFDI use,
 * payment form and payment method) and exposes the chosen client id and codes after the dialog
 * closes with OK. On load it fills the three combos, reads the prefilled client from the Clientes
 * table and, when a ticket decision was passed, forces the method and form that decision dictates.
 * The user can change the client through a search window or a quick-add form; both set _idCliente
 * and reread the fields. Accepting validates the fields, resolves method and form through
 * MetodoPagoTicket, then writes the edited fields back to the client row. Queries probe which
 * optional Clientes columns exist before using them, so the same code runs against tables with
 * differing column names.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using Dapper;
using IxriZo.Core.Datos;
using IxriZo.Core.Fiscal;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    /// <summary>Datos del receptor: búsqueda o alta rápida del cliente + formulario aquí.</summary>
    internal sealed class FrmDatosReceptorCfdi : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Client the invoice goes to; null or non-positive means none is chosen, which makes
        /// CargarDatosCliente skip the query and GuardarEdicionCliente refuse to accept.
        /// </summary>
        private int? _idCliente;
        /// <summary>
        /// Payment decision already taken by the ticket, or null; when set it overrides the method
        /// and form combos on load and makes ResolverMetodoYForma reject any other method.
        /// </summary>
        private readonly MetodoPagoTicket.Decision? _decisionTicket;

        private System.ComponentModel.IContainer components;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblRFC;
        private TextEdit _txtRFC;
        private LabelControl lblCP;
        private TextEdit _txtCP;
        private LabelControl lblEmail;
        private TextEdit _txtEmail;
        private LabelControl lblUso;
        private ComboBoxEdit _cmbUso;
        private LabelControl lblForma;
        private ComboBoxEdit _cmbForma;
        private LabelControl lblMetodo;
        private ComboBoxEdit _cmbMetodo;
        private SimpleButton _btnBuscar;
        private SimpleButton _btnAlta;
        private SimpleButton _btnAceptar;
        private SimpleButton _btnCancelar;

        /// <summary>
        /// Falls back to 1 when no client was ever set; after a successful Aceptar the id is
        /// positive, because GuardarEdicionCliente stops on a null or non-positive id.
        /// </summary>
        public int IdClienteResuelto => _idCliente ?? 1;
        /// <summary>
        /// Set by Aceptar from the first three characters of the use combo; keeps "G03" until then.
        /// </summary>
        public string UsoCFDI { get; private set; } = "G03";
        /// <summary>
        /// Filled by ResolverMetodoYForma from the MetodoPagoTicket result rather than from the
        /// combo text; empty until Aceptar gets that far.
        /// </summary>
        public string FormaPago { get; private set; } = string.Empty;
        public string MetodoPago { get; private set; } = string.Empty;

        public FrmDatosReceptorCfdi(int? clientePrefill, string tituloFactura,
            MetodoPagoTicket.Decision? decisionTicket = null)
        {
            // Only stores the inputs; nothing reads the database until the Load event.
            _idCliente = clientePrefill;
            _decisionTicket = decisionTicket;
            InitializeComponent();
            Text = tituloFactura;
        }

        private void FrmDatosReceptorCfdi_Load(object sender, EventArgs e)
        {
            // Order matters: the combos must hold their items before CargarDatosCliente selects
            // the client's stored use, and the ticket decision runs last so it overrides any
            // earlier selection.
            CargarCatalogos();
            CargarDatosCliente();
            AplicarDecisionTicket();
        }

        /// <summary>Si el ticket ya definió la forma de pago no se ofrece otra: método y
        /// forma quedan amarrados a la misma regla que usa el cobro.</summary>
        private void AplicarDecisionTicket()
        {
            if (_decisionTicket is not { } d) return;
            SeleccionarPrefijo(_cmbMetodo, d.Metodo);
            if (!string.IsNullOrWhiteSpace(d.FormaSat))
                SeleccionarPrefijo(_cmbForma, d.FormaSat);
            else
                _cmbForma.SelectedIndex = -1;   // PPD: '99' la impone al timbrar
        }

        /// <summary>
        /// Fires on every keystroke and on programmatic changes, such as CargarDatosCliente filling
        /// the RFC; the person-type check in CargarUsosPorRfc keeps repeated calls cheap.
        /// </summary>
        private void TxtRFC_TextChanged(object sender, EventArgs e) => CargarUsosPorRfc();
        private void BtnBuscar_Click(object sender, EventArgs e) => BuscarCliente();
        private void BtnAlta_Click(object sender, EventArgs e) => AltaRapida();
        private void BtnAceptar_Click(object sender, EventArgs e) => Aceptar();

        private void CargarCatalogos()
        {
            // The use combo depends on the RFC, so it loads through the same method that RFC edits
            // trigger.
            CargarUsosPorRfc();
            // Each call passes the combo, a catalog query on the service, a fixed item list and
            // the code to select by default: "01" for the form and "PUE" for the method below.
            SatComboHelper.Cargar(
                _cmbForma,
                s => s.ObtenerFormasPago(),
                new object[]
                {
                    "01 - Efectivo", "02 - Cheque nominativo", "03 - Transferencia electrónica de fondos",
                    "04 - Tarjeta de crédito", "28 - Tarjeta de débito", "99 - Por definir"
                },
                "01");
            SatComboHelper.Cargar(
                _cmbMetodo,
                s => s.ObtenerMetodosPago(),
                new object[] { "PUE - Pago en una sola exhibición", "PPD - Pago en parcialidades o diferido" },
                "PUE");
        }

        /// <summary>Repuebla los usos de CFDI según el tipo de persona del RFC: los usos de un RFC
        /// de persona física no admiten uno de moral y el SAT rechaza por CFDI40301.</summary>
        // El TipoPersona del RFC con que se pobló _cmbUso; 'x' = aún no poblado.
        // Decidirlo por el TIPO de RFC y no por la cadena contra la lista evita repoblar
        // la lista cada que cambia el texto del RFC.
        private char? _ultimoTipoPersonaUsos = 'x';

        private void CargarUsosPorRfc()
        {
            var tipo = SatCatalogService.TipoPersonaPorRfc(_txtRFC.Text);
            if (tipo == _ultimoTipoPersonaUsos) return;
            _ultimoTipoPersonaUsos = tipo;

            SatComboHelper.Cargar(
                _cmbUso,
                s => s.ObtenerUsosCfdi(tipo, null),
                new object[] { "G01 - Adquisición de mercancías", "G02 - Devoluciones, descuentos o bonificaciones", "G03 - Gastos en general", "S01 - Sin efectos fiscales" },
                "G03");
        }

        private void CargarDatosCliente()
        {
            if (_idCliente == null || _idCliente <= 0)
                return;

            try
            {
                // Each ColumnaExiste call opens its own connection, so building this query costs
                // up to four probes before the read.
                bool tieneRazonSocial = ColumnaExiste("Clientes", "RazonSocial");
                var exprCp = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente();
                // Tries three spellings of the use column in turn; with none present an empty
                // literal is selected, so the reader always has a UsoCli column.
                string exprUso = ColumnaExiste("Clientes", "UsoCFDI")
                    ? "ISNULL(UsoCFDI, '')"
                    : ColumnaExiste("Clientes", "UsoCfdi")
                        ? "ISNULL(UsoCfdi, '')"
                        : ColumnaExiste("Clientes", "uso_cfdi")
                            ? "ISNULL(uso_cfdi, '')"
                            : "CAST('' AS varchar(10))";

                // With RazonSocial present, a null or empty value falls back to Nombre; for
                // example, RazonSocial '' and Nombre 'ABC' yields 'ABC'.
                string nombreExpr = tieneRazonSocial
                    ? "ISNULL(NULLIF(RazonSocial,''), Nombre)"
                    : "Nombre";

                string sql =
                    "SELECT " + nombreExpr + " AS NombreFacturacion, " +
                    "rfc, email, " + exprCp + " AS CP, " + exprUso + " AS UsoCli " +
                    "FROM Clientes WHERE IdCliente = @Id";

                using (var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatosCliente)))
                using (var cmd = new SqlCommand(sql, cn))
                {
                    // The id travels as a parameter; only the column expressions chosen above are
                    // concatenated into the text.
                    cmd.Parameters.AddWithValue("@Id", _idCliente.Value);

                    using (var rd = cmd.ExecuteReader())
                    {
                        // An id that matches no row leaves every field as it was.
                        if (rd.Read())
                        {
                            // DBNull converts to an empty string through ToString, so the ??
                            // fallback only covers a null reference.
                            _txtNombre.Text = rd["NombreFacturacion"]?.ToString() ?? string.Empty;
                            _txtRFC.Text = rd["rfc"]?.ToString() ?? string.Empty;
                            _txtEmail.Text = rd["email"]?.ToString() ?? string.Empty;
                            _txtCP.Text = rd["CP"]?.ToString() ?? string.Empty;
                            // Setting _txtRFC above already fired TextChanged and reloaded the use
                            // list for that RFC's person type, so the stored use is matched
                            // against the right list.
                            SeleccionarPrefijo(_cmbUso, rd["UsoCli"]?.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load failure is logged and the client fields are cleared, so data from a
                // previously selected client cannot be saved over this one.
                AppLogger.Debug($"[FrmDatosReceptorCfdi.CargarDatosCliente] {ex.Message}");
                _txtNombre.Text = string.Empty;
                _txtRFC.Text = string.Empty;
                _txtEmail.Text = string.Empty;
                _txtCP.Text = string.Empty;
            }
        }

        /// <summary>
        /// Selects the first item whose text starts with the code part before the first hyphen,
        /// ignoring case. For example, "PUE - Pago en una sola exhibición" is cut to "PUE" and
        /// matches the PUE item, and "g03" matches "G03 - Gastos en general". Null or blank input,
        /// or a code that matches no item, leaves the selection untouched.
        /// </summary>
        private static void SeleccionarPrefijo(ComboBoxEdit cmb, string? codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return;

            var busqueda = codigo.Trim();
            var siguiente = busqueda.IndexOf('-');
            // A hyphen at position 0 is not treated as a separator, so the whole trimmed text is
            // searched.
            if (siguiente > 0)
                busqueda = busqueda[..siguiente].Trim();

            foreach (var item in cmb.Properties.Items)
            {
                var txt = item?.ToString() ?? string.Empty;
                if (txt.StartsWith(busqueda, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    return;
                }
            }
        }

        private void AltaRapida()
        {
            using var frm = new IxriZo.Clientes.AltaRapidaClienteFrm();
            // A cancelled dialog or a non-positive id keeps the current client and fields.
            if (frm.ShowDialog(this) != DialogResult.OK || frm.ClienteId <= 0)
                return;
            _idCliente = frm.ClienteId;
            CargarDatosCliente();
        }

        private void BuscarCliente()
        {
            // Builds a modal search window in code; its controls are added to its Controls
            // collection, so they are disposed with the form at the end of the using scope.
            using var frm = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Buscar cliente",
                Size = new System.Drawing.Size(760, 460),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false
            };

            var txtQ = new DevExpress.XtraEditors.TextEdit { Location = new System.Drawing.Point(70, 12), Width = 470 };
            var lbl = new DevExpress.XtraEditors.LabelControl
            {
                Text = "Buscar:",
                Location = new System.Drawing.Point(14, 15)
            };
            var btn = new DevExpress.XtraEditors.SimpleButton
            {
                Text = "Buscar",
                Location = new System.Drawing.Point(550, 10),
                Width = 90
            };
            var grid = new DataGridView
            {
                Location = new System.Drawing.Point(12, 45),
                Size = new System.Drawing.Size(725, 360),
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };

            frm.Controls.AddRange(new Control[] { lbl, txtQ, btn, grid });

            void Buscar()
            {
                var q = txtQ.Text.Trim();
                bool tieneClave = ColumnaExiste("Clientes", "Clave");
                bool tieneActivo = ColumnaExiste("Clientes", "Activo");

                // When an Activo column exists, rows with a null Activo count as active.
                var sql = "SELECT IdCliente AS id, Nombre, rfc, email FROM Clientes WHERE "
                    + (tieneActivo ? "ISNULL(Activo,1)=1" : "1=1");

                // Empty search text lists every row (only active ones when Activo exists), ordered
                // by name.
                if (!string.IsNullOrEmpty(q))
                {
                    sql += " AND (Nombre LIKE @q OR rfc LIKE @q";
                    if (tieneClave)
                        sql += " OR Clave LIKE @q";
                    sql += ")";
                }

                sql += " ORDER BY Nombre";

                using var cn = SqlConnectionFactory.OpenNew(nameof(BuscarCliente));
                using var cmd = new SqlCommand(sql, cn);

                if (!string.IsNullOrEmpty(q))
                    cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(q));

                var dt = new System.Data.DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                grid.DataSource = dt;
                // The id column stays in the table for Seleccionar but is hidden from the user.
                if (grid.Columns.Contains("id"))
                    grid.Columns["id"].Visible = false;
            }

            void Seleccionar()
            {
                if (grid.CurrentRow == null)
                    return;

                _idCliente = Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
                CargarDatosCliente();
                // CargarDatosCliente runs before the window closes, so the receiver fields already
                // show the chosen client when it disappears.
                frm.Close();
            }

            btn.Click += (_, __) => Buscar();
            txtQ.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Buscar(); };
            grid.DoubleClick += (_, __) => Seleccionar();
            grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Seleccionar(); };

            // Runs the empty search once so the grid is filled before the window is shown.
            Buscar();
            frm.ShowDialog(this);
        }

        private void Aceptar()
        {
            var rfc = (_txtRFC.Text ?? string.Empty).Trim().ToUpperInvariant();
            var cp = (_txtCP.Text ?? string.Empty).Trim();

            // Checks run in order: RFC, name, postal code, method and form, then the save. The
            // first failure shows a warning and leaves the dialog open. Only the RFC's length is
            // checked, so a 12-character value passes and an 11-character one fails.
            if (string.IsNullOrWhiteSpace(rfc) || rfc.Length < 12)
            {
                XtraMessageBox.Show("Ingrese un RFC válido (mínimo 12 caracteres).", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_txtNombre.Text))
            {
                XtraMessageBox.Show("Ingrese el nombre o razón social.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The postal code is counted after trimming; any five characters pass.
            if (cp.Length != 5)
            {
                XtraMessageBox.Show("El código postal fiscal debe tener 5 dígitos.", "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // For example, "G01 - Adquisición de mercancías" gives "G01"; text shorter than three
            // characters falls back to "G03".
            UsoCFDI = _cmbUso.Text.Length >= 3 ? _cmbUso.Text.Substring(0, 3) : "G03";

            // UsoCFDI is assigned before this step, so it keeps the new value even when method,
            // form or the save fail.
            if (!ResolverMetodoYForma())
                return;

            if (!GuardarEdicionCliente(rfc, cp))
                return;

            // OK is set only after the row update succeeded or there was no column to update.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Resuelve el par método/forma con las reglas de <see cref="MetodoPagoTicket"/>,
        /// la misma que usa el cobro.</summary>
        private bool ResolverMetodoYForma()
        {
            // For example, "PPD - Pago en parcialidades o diferido" gives "PPD" and "99 - Por
            // definir" gives "99"; an empty combo yields empty strings.
            var metodo = _cmbMetodo.Text.Length >= 3 ? _cmbMetodo.Text.Substring(0, 3).ToUpperInvariant() : string.Empty;
            var formaUi = _cmbForma.Text.Length >= 2 ? _cmbForma.Text.Substring(0, 2) : string.Empty;

            // With a ticket decision, the explanation is shown and the method combo is reset to
            // the ticket's method; the form is reset only when d.Liquidado is false.
            if (_decisionTicket is { } d && !string.Equals(metodo, d.Metodo, StringComparison.OrdinalIgnoreCase))
            {
                // El método capturado no coincide con el que ya definió el ticket.
                XtraMessageBox.Show(MetodoPagoTicket.Explicar(d), "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SeleccionarPrefijo(_cmbMetodo, d.Metodo);
                if (!d.Liquidado)
                    SeleccionarPrefijo(_cmbForma, d.FormaSat);
                return false;
            }

            // PPD always reaches ParaTimbrar with form "99", whatever the form combo shows.
            if (string.Equals(metodo, "PPD", StringComparison.OrdinalIgnoreCase))
                formaUi = "99";

            // ParaTimbrar gets "I" with the method and form, decides whether the pair can be
            // stamped, and returns the method and form that become the public properties.
            var par = MetodoPagoTicket.ParaTimbrar("I", metodo, formaUi);
            if (!par.Timbrable)
            {
                XtraMessageBox.Show(par.Motivo, "Validación",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbForma.Focus();
                return false;
            }

            MetodoPago = par.Metodo;
            FormaPago = par.Forma;
            return true;
        }

        /// <summary>
        /// Writes the edited fields back to the chosen client, with a SET entry only for each
        /// column that exists. Without a client, Aceptar stops here after all other validation has
        /// passed.
        /// </summary>
        private bool GuardarEdicionCliente(string rfc, string cp)
        {
            if (_idCliente == null || _idCliente <= 0)
            {
                XtraMessageBox.Show(
                    "Seleccione un cliente (Buscar o Alta rápida) para facturar a este receptor.",
                    "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            var nombre = (_txtNombre.Text ?? string.Empty).Trim();
            var email = (_txtEmail.Text ?? string.Empty).Trim();
            var sets = new System.Collections.Generic.List<string>();
            // The command collects parameters while the SET list is built; its connection and text
            // are assigned only when it runs.
            using var cmd = new SqlCommand { };

            if (ColumnaExiste("Clientes", "Nombre"))
            {
                sets.Add("Nombre = @Nombre");
                cmd.Parameters.AddWithValue("@Nombre", nombre);
            }

            if (ColumnaExiste("Clientes", "RFC"))
            {
                sets.Add("RFC = @RFC");
                cmd.Parameters.AddWithValue("@RFC", rfc);
            }

            if (ColumnaExiste("Clientes", "Email"))
            {
                sets.Add("Email = @Email");
                cmd.Parameters.AddWithValue("@Email", email);
            }

            // CfdiSchemaResolver supplies the postal code columns; each gets the same @CP value,
            // and the parameter is added only when at least one column exists.
            var columnasCp = CfdiSchemaResolver.ColumnasCodigoPostalClienteParaEscribir(null);
            foreach (var columna in columnasCp)
                sets.Add("[" + columna + "] = @CP");

            if (columnasCp.Count > 0)
                cmd.Parameters.AddWithValue("@CP", cp);

            // Uses the same three spellings as CargarDatosCliente; the first match wins, so at
            // most one use column is written.
            if (ColumnaExiste("Clientes", "UsoCFDI"))
            {
                sets.Add("UsoCFDI = @Uso");
                cmd.Parameters.AddWithValue("@Uso", UsoCFDI);
            }
            else if (ColumnaExiste("Clientes", "UsoCfdi"))
            {
                sets.Add("UsoCfdi = @Uso");
                cmd.Parameters.AddWithValue("@Uso", UsoCFDI);
            }
            else if (ColumnaExiste("Clientes", "uso_cfdi"))
            {
                sets.Add("uso_cfdi = @Uso");
                cmd.Parameters.AddWithValue("@Uso", UsoCFDI);
            }

            // With no writable column there is nothing to save, and Aceptar still succeeds.
            if (sets.Count == 0)
                return true;

            try
            {
                using var cn = SqlConnectionFactory.OpenNew(nameof(GuardarEdicionCliente));
                cmd.Connection = cn;
                cmd.CommandText = "UPDATE Clientes SET " + string.Join(", ", sets) + " WHERE IdCliente = @IdCliente";
                cmd.Parameters.AddWithValue("@IdCliente", _idCliente.Value);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                // The error is recorded and shown, and returning false keeps the dialog open.
                ErroresUi.Registrar($"{nameof(FrmDatosReceptorCfdi)}.GuardarEdicionCliente", ex);
                XtraMessageBox.Show(
                    "No se pudieron guardar los datos del cliente:\n" + ex.Message,
                    "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// COL_LENGTH returns NULL when the table or the column is missing, so the CASE yields 0;
        /// the table is looked up in the dbo schema, and a null scalar also counts as missing.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(ColumnaExiste));
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>
        /// Disposes the designer components container when present, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the fields in one column at 34-pixel steps and wires RFC TextChanged, the
        /// button clicks and Load. Aceptar is the AcceptButton, so Enter runs the validation.
        /// Cancelar carries DialogResult.Cancel and is the CancelButton, so it closes without
        /// saving. The three combos disable text editing, so only listed items can be picked.
        /// </summary>
        private void InitializeComponent()
        {
            lblNombre = new LabelControl();
            _txtNombre = new TextEdit();
            lblRFC = new LabelControl();
            _txtRFC = new TextEdit();
            lblCP = new LabelControl();
            _txtCP = new TextEdit();
            lblEmail = new LabelControl();
            _txtEmail = new TextEdit();
            lblUso = new LabelControl();
            _cmbUso = new ComboBoxEdit();
            lblForma = new LabelControl();
            _cmbForma = new ComboBoxEdit();
            lblMetodo = new LabelControl();
            _cmbMetodo = new ComboBoxEdit();
            _btnBuscar = new SimpleButton();
            _btnAlta = new SimpleButton();
            _btnAceptar = new SimpleButton();
            _btnCancelar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtRFC.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtCP.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtEmail.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbUso.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbForma.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbMetodo.Properties).BeginInit();
            SuspendLayout();
            //
            // lblNombre
            //
            lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
            lblNombre.Location = new System.Drawing.Point(14, 16);
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre / Razón social";
            lblNombre.Width = 120;
            //
            // _txtNombre
            //
            _txtNombre.Location = new System.Drawing.Point(140, 14);
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Size = new System.Drawing.Size(380, 22);
            _txtNombre.TabIndex = 1;
            //
            // lblRFC
            //
            lblRFC.AutoSizeMode = LabelAutoSizeMode.None;
            lblRFC.Location = new System.Drawing.Point(14, 50);
            lblRFC.Name = "lblRFC";
            lblRFC.TabIndex = 2;
            lblRFC.Text = "RFC";
            lblRFC.Width = 120;
            //
            // _txtRFC
            //
            _txtRFC.Location = new System.Drawing.Point(140, 48);
            _txtRFC.Name = "_txtRFC";
            _txtRFC.Size = new System.Drawing.Size(380, 22);
            _txtRFC.TabIndex = 3;
            _txtRFC.TextChanged += TxtRFC_TextChanged;
            //
            // lblCP
            //
            lblCP.AutoSizeMode = LabelAutoSizeMode.None;
            lblCP.Location = new System.Drawing.Point(14, 84);
            lblCP.Name = "lblCP";
            lblCP.TabIndex = 4;
            lblCP.Text = "Código postal";
            lblCP.Width = 120;
            //
            // _txtCP
            //
            _txtCP.Location = new System.Drawing.Point(140, 82);
            _txtCP.Name = "_txtCP";
            _txtCP.Size = new System.Drawing.Size(380, 22);
            _txtCP.TabIndex = 5;
            //
            // lblEmail
            //
            lblEmail.AutoSizeMode = LabelAutoSizeMode.None;
            lblEmail.Location = new System.Drawing.Point(14, 118);
            lblEmail.Name = "lblEmail";
            lblEmail.TabIndex = 6;
            lblEmail.Text = "Email";
            lblEmail.Width = 120;
            //
            // _txtEmail
            //
            _txtEmail.Location = new System.Drawing.Point(140, 116);
            _txtEmail.Name = "_txtEmail";
            _txtEmail.Size = new System.Drawing.Size(380, 22);
            _txtEmail.TabIndex = 7;
            //
            // lblUso
            //
            lblUso.AutoSizeMode = LabelAutoSizeMode.None;
            lblUso.Location = new System.Drawing.Point(14, 152);
            lblUso.Name = "lblUso";
            lblUso.TabIndex = 8;
            lblUso.Text = "Uso CFDI";
            lblUso.Width = 120;
            //
            // _cmbUso
            //
            _cmbUso.Location = new System.Drawing.Point(140, 150);
            _cmbUso.Name = "_cmbUso";
            _cmbUso.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbUso.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbUso.Size = new System.Drawing.Size(380, 22);
            _cmbUso.TabIndex = 9;
            //
            // lblForma
            //
            lblForma.AutoSizeMode = LabelAutoSizeMode.None;
            lblForma.Location = new System.Drawing.Point(14, 186);
            lblForma.Name = "lblForma";
            lblForma.TabIndex = 10;
            lblForma.Text = "Forma de pago";
            lblForma.Width = 120;
            //
            // _cmbForma
            //
            _cmbForma.Location = new System.Drawing.Point(140, 184);
            _cmbForma.Name = "_cmbForma";
            _cmbForma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbForma.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbForma.Size = new System.Drawing.Size(380, 22);
            _cmbForma.TabIndex = 11;
            //
            // lblMetodo
            //
            lblMetodo.AutoSizeMode = LabelAutoSizeMode.None;
            lblMetodo.Location = new System.Drawing.Point(14, 220);
            lblMetodo.Name = "lblMetodo";
            lblMetodo.TabIndex = 12;
            lblMetodo.Text = "Método de pago";
            lblMetodo.Width = 120;
            //
            // _cmbMetodo
            //
            _cmbMetodo.Location = new System.Drawing.Point(140, 218);
            _cmbMetodo.Name = "_cmbMetodo";
            _cmbMetodo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            _cmbMetodo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbMetodo.Size = new System.Drawing.Size(380, 22);
            _cmbMetodo.TabIndex = 13;
            //
            // _btnBuscar
            //
            _btnBuscar.Location = new System.Drawing.Point(140, 252);
            _btnBuscar.Name = "_btnBuscar";
            _btnBuscar.TabIndex = 14;
            _btnBuscar.Text = "Buscar cliente";
            _btnBuscar.Width = 130;
            _btnBuscar.Click += BtnBuscar_Click;
            //
            // _btnAlta
            //
            _btnAlta.Location = new System.Drawing.Point(280, 252);
            _btnAlta.Name = "_btnAlta";
            _btnAlta.TabIndex = 15;
            _btnAlta.Text = "Alta rápida";
            _btnAlta.Width = 120;
            _btnAlta.Click += BtnAlta_Click;
            //
            // _btnAceptar
            //
            _btnAceptar.Location = new System.Drawing.Point(300, 294);
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.TabIndex = 16;
            _btnAceptar.Text = "Aceptar";
            _btnAceptar.Width = 100;
            _btnAceptar.Click += BtnAceptar_Click;
            //
            // _btnCancelar
            //
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Location = new System.Drawing.Point(410, 294);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.TabIndex = 17;
            _btnCancelar.Text = "Cancelar";
            _btnCancelar.Width = 100;
            //
            // FrmDatosReceptorCfdi
            //
            AcceptButton = _btnAceptar;
            CancelButton = _btnCancelar;
            Controls.Add(lblNombre);
            Controls.Add(_txtNombre);
            Controls.Add(lblRFC);
            Controls.Add(_txtRFC);
            Controls.Add(lblCP);
            Controls.Add(_txtCP);
            Controls.Add(lblEmail);
            Controls.Add(_txtEmail);
            Controls.Add(lblUso);
            Controls.Add(_cmbUso);
            Controls.Add(lblForma);
            Controls.Add(_cmbForma);
            Controls.Add(lblMetodo);
            Controls.Add(_cmbMetodo);
            Controls.Add(_btnBuscar);
            Controls.Add(_btnAlta);
            Controls.Add(_btnAceptar);
            Controls.Add(_btnCancelar);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmDatosReceptorCfdi";
            Size = new System.Drawing.Size(560, 430);
            StartPosition = FormStartPosition.CenterParent;
            Load += FrmDatosReceptorCfdi_Load;
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtRFC.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtCP.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtEmail.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbUso.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbForma.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbMetodo.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
