namespace IxriZo.Configuracion
{
    partial class ConfigCorreoFrm
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.LabelControl lblTitulo;

        // Selector de proveedor y panel Graph
        private DevExpress.XtraEditors.LabelControl       lblProveedor;
        private DevExpress.XtraEditors.ComboBoxEdit        cmbProveedor;
        private DevExpress.XtraEditors.SimpleButton        btnAyudaGraph;
        private DevExpress.XtraEditors.GroupControl        grpGraph;
        private DevExpress.XtraEditors.LabelControl                lblTenantId;
        private DevExpress.XtraEditors.TextEdit                    txtTenantId;
        private DevExpress.XtraEditors.LabelControl                lblClientId;
        private DevExpress.XtraEditors.TextEdit                    txtClientId;
        private DevExpress.XtraEditors.LabelControl                lblClientSecret;
        private DevExpress.XtraEditors.TextEdit                    txtClientSecret;
        private DevExpress.XtraEditors.LabelControl                lblCuentaEnvio;
        private DevExpress.XtraEditors.TextEdit                    txtCuentaEnvio;
        private DevExpress.XtraEditors.SimpleButton                btnVincular;
        private DevExpress.XtraEditors.LabelControl                lblEstadoVinculo;

        // Panel SMTP
        private DevExpress.XtraEditors.GroupControl       grpSmtp;
        private DevExpress.XtraEditors.LabelControl                lblSmtp;
        private DevExpress.XtraEditors.TextEdit                    txtSmtp;
        private DevExpress.XtraEditors.LabelControl                lblPuerto;
        private DevExpress.XtraEditors.SpinEdit                    txtPuerto;
        private DevExpress.XtraEditors.LabelControl                lblUsuario;
        private DevExpress.XtraEditors.TextEdit                    txtUsuario;
        private DevExpress.XtraEditors.LabelControl                lblPassword;
        private DevExpress.XtraEditors.TextEdit                    txtPassword;
        private DevExpress.XtraEditors.CheckEdit                   chkSsl;
        private DevExpress.XtraEditors.LabelControl                lblNombreRemitente;
        private DevExpress.XtraEditors.TextEdit                    txtNombreRemitente;

        private DevExpress.XtraEditors.GroupControl        grpPrueba;
        private DevExpress.XtraEditors.LabelControl        lblDestinatario;
        private DevExpress.XtraEditors.TextEdit            txtDestinatario;
        private DevExpress.XtraEditors.SimpleButton        btnProbarCorreo;
        private DevExpress.XtraEditors.MemoEdit            memoLog;

        private DevExpress.XtraEditors.GroupControl        grpHistorial;
        private DevExpress.XtraGrid.GridControl            gridControlHistorial;
        private DevExpress.XtraGrid.Views.Grid.GridView    gridViewHistorial;

        private DevExpress.XtraEditors.SimpleButton        btnGuardar;
        private DevExpress.XtraEditors.SimpleButton        btnCerrar;
        private DevExpress.XtraEditors.LabelControl        lblMensaje;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();

            // Controles SMTP
            this.grpSmtp        = new DevExpress.XtraEditors.GroupControl();
            this.lblSmtp        = new DevExpress.XtraEditors.LabelControl();
            this.txtSmtp        = new DevExpress.XtraEditors.TextEdit();
            this.lblPuerto      = new DevExpress.XtraEditors.LabelControl();
            this.txtPuerto      = new DevExpress.XtraEditors.SpinEdit();
            this.lblUsuario     = new DevExpress.XtraEditors.LabelControl();
            this.txtUsuario     = new DevExpress.XtraEditors.TextEdit();
            this.lblPassword    = new DevExpress.XtraEditors.LabelControl();
            this.txtPassword    = new DevExpress.XtraEditors.TextEdit();
            this.chkSsl         = new DevExpress.XtraEditors.CheckEdit();
            this.lblNombreRemitente = new DevExpress.XtraEditors.LabelControl();
            this.txtNombreRemitente = new DevExpress.XtraEditors.TextEdit();

            // Controles Graph
            this.lblProveedor   = new DevExpress.XtraEditors.LabelControl();
            this.cmbProveedor   = new DevExpress.XtraEditors.ComboBoxEdit();
            this.btnAyudaGraph  = new DevExpress.XtraEditors.SimpleButton();
            this.grpGraph       = new DevExpress.XtraEditors.GroupControl();
            this.lblTenantId    = new DevExpress.XtraEditors.LabelControl();
            this.txtTenantId    = new DevExpress.XtraEditors.TextEdit();
            this.lblClientId    = new DevExpress.XtraEditors.LabelControl();
            this.txtClientId    = new DevExpress.XtraEditors.TextEdit();
            this.lblClientSecret = new DevExpress.XtraEditors.LabelControl();
            this.txtClientSecret = new DevExpress.XtraEditors.TextEdit();
            this.lblCuentaEnvio = new DevExpress.XtraEditors.LabelControl();
            this.txtCuentaEnvio = new DevExpress.XtraEditors.TextEdit();
            this.btnVincular    = new DevExpress.XtraEditors.SimpleButton();
            this.lblEstadoVinculo = new DevExpress.XtraEditors.LabelControl();

            // Controles Prueba
            this.grpPrueba       = new DevExpress.XtraEditors.GroupControl();
            this.lblDestinatario = new DevExpress.XtraEditors.LabelControl();
            this.txtDestinatario = new DevExpress.XtraEditors.TextEdit();
            this.btnProbarCorreo = new DevExpress.XtraEditors.SimpleButton();
            this.memoLog         = new DevExpress.XtraEditors.MemoEdit();

            // Controles Historial
            this.grpHistorial          = new DevExpress.XtraEditors.GroupControl();
            this.gridControlHistorial  = new DevExpress.XtraGrid.GridControl();
            this.gridViewHistorial     = new DevExpress.XtraGrid.Views.Grid.GridView();

            // Botones inferiores
            this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar  = new DevExpress.XtraEditors.SimpleButton();
            this.lblMensaje = new DevExpress.XtraEditors.LabelControl();

            ((System.ComponentModel.ISupportInitialize)(this.cmbProveedor.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpGraph)).BeginInit();
            this.grpGraph.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtTenantId.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClientId.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClientSecret.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCuentaEnvio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpSmtp)).BeginInit();
            this.grpSmtp.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtSmtp.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPuerto.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtUsuario.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPassword.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSsl.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombreRemitente.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpPrueba)).BeginInit();
            this.grpPrueba.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDestinatario.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoLog.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpHistorial)).BeginInit();
            this.grpHistorial.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridControlHistorial)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewHistorial)).BeginInit();
            this.SuspendLayout();

            // lblTitulo
            this.lblTitulo.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
            this.lblTitulo.Appearance.Options.UseFont = true;
            this.lblTitulo.Location = new System.Drawing.Point(20, 12);
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Text = "Configuración de Correo Electrónico";

            // lblProveedor
            this.lblProveedor.Location = new System.Drawing.Point(20, 46);
            this.lblProveedor.Text = "Enviar el correo por:";
            this.lblProveedor.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblProveedor.Appearance.Options.UseFont = true;

            // cmbProveedor
            this.cmbProveedor.Location = new System.Drawing.Point(140, 43);
            this.cmbProveedor.Name     = "cmbProveedor";
            this.cmbProveedor.Size     = new System.Drawing.Size(340, 20);
            this.cmbProveedor.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cmbProveedor.SelectedIndexChanged += new System.EventHandler(this.cmbProveedor_SelectedIndexChanged);
            this.cmbProveedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});

            // btnAyudaGraph
            this.btnAyudaGraph.Location = new System.Drawing.Point(490, 42);
            this.btnAyudaGraph.Name     = "btnAyudaGraph";
            this.btnAyudaGraph.Size     = new System.Drawing.Size(120, 22);
            this.btnAyudaGraph.Text     = "¿Qué necesito?";
            this.btnAyudaGraph.Click   += new System.EventHandler(this.btnAyudaGraph_Click);

            // grpGraph
            this.grpGraph.Location = new System.Drawing.Point(20, 74);
            this.grpGraph.Name     = "grpGraph";
            this.grpGraph.Size     = new System.Drawing.Size(460, 230);
            this.grpGraph.Text     = "Microsoft 365 / Outlook (Graph)";
            this.grpGraph.Visible  = false;

            {
                int lx = 15, tx = 140, tw = 300, y = 32, dy = 33;

                // Id. de organización (Tenant ID): con la cuenta vinculada es opcional
                // y va vacío para cuentas personales.
                this.lblTenantId.Location = new System.Drawing.Point(lx, y);
                this.lblTenantId.Text     = "Id. organización:";
                this.lblTenantId.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblTenantId.Appearance.Options.UseFont = true;
                this.txtTenantId.Location = new System.Drawing.Point(tx, y - 3);
                this.txtTenantId.Name     = "txtTenantId";
                this.txtTenantId.Size     = new System.Drawing.Size(tw, 20);
                this.txtTenantId.Properties.NullValuePrompt = "Tenant ID (GUID)";
                y += dy;

                this.lblClientId.Location = new System.Drawing.Point(lx, y);
                this.lblClientId.Text     = "Id. aplicación:";
                this.lblClientId.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblClientId.Appearance.Options.UseFont = true;
                this.txtClientId.Location = new System.Drawing.Point(tx, y - 3);
                this.txtClientId.Name     = "txtClientId";
                this.txtClientId.Size     = new System.Drawing.Size(tw, 20);
                this.txtClientId.Properties.NullValuePrompt = "Client ID (GUID)";
                y += dy;

                this.lblClientSecret.Location = new System.Drawing.Point(lx, y);
                this.lblClientSecret.Text     = "Secreto:";
                this.lblClientSecret.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblClientSecret.Appearance.Options.UseFont = true;
                this.txtClientSecret.Location = new System.Drawing.Point(tx, y - 3);
                this.txtClientSecret.Name     = "txtClientSecret";
                this.txtClientSecret.Size     = new System.Drawing.Size(tw, 20);
                this.txtClientSecret.Properties.PasswordChar = '*';
                y += dy;

                this.lblCuentaEnvio.Location = new System.Drawing.Point(lx, y);
                this.lblCuentaEnvio.Text     = "Cuenta de envío:";
                this.lblCuentaEnvio.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblCuentaEnvio.Appearance.Options.UseFont = true;
                this.txtCuentaEnvio.Location = new System.Drawing.Point(tx, y - 3);
                this.txtCuentaEnvio.Name     = "txtCuentaEnvio";
                this.txtCuentaEnvio.Size     = new System.Drawing.Size(tw, 20);
                this.txtCuentaEnvio.Properties.NullValuePrompt = "buzon@sudominio.com";
                y += dy;

                this.btnVincular.Location = new System.Drawing.Point(tx, y - 4);
                this.btnVincular.Name     = "btnVincular";
                this.btnVincular.Size     = new System.Drawing.Size(160, 26);
                this.btnVincular.Text     = "Vincular cuenta...";
                this.btnVincular.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.btnVincular.Appearance.Options.UseFont = true;
                this.btnVincular.Click   += new System.EventHandler(this.btnVincular_Click);

                this.lblEstadoVinculo.Location = new System.Drawing.Point(lx, y + 30);
                this.lblEstadoVinculo.Name     = "lblEstadoVinculo";
                this.lblEstadoVinculo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
                this.lblEstadoVinculo.Size         = new System.Drawing.Size(430, 26);
                this.lblEstadoVinculo.Text         = "";
            }

            this.grpGraph.Controls.Add(this.lblTenantId);
            this.grpGraph.Controls.Add(this.txtTenantId);
            this.grpGraph.Controls.Add(this.lblClientId);
            this.grpGraph.Controls.Add(this.txtClientId);
            this.grpGraph.Controls.Add(this.lblClientSecret);
            this.grpGraph.Controls.Add(this.txtClientSecret);
            this.grpGraph.Controls.Add(this.lblCuentaEnvio);
            this.grpGraph.Controls.Add(this.txtCuentaEnvio);
            this.grpGraph.Controls.Add(this.btnVincular);
            this.grpGraph.Controls.Add(this.lblEstadoVinculo);

            // grpSmtp
            this.grpSmtp.Location = new System.Drawing.Point(20, 74);
            this.grpSmtp.Name = "grpSmtp";
            this.grpSmtp.Size = new System.Drawing.Size(460, 230);
            this.grpSmtp.Text = "Servidor SMTP";

            {
                int ly = 32, tx = 140, tw = 300, dy = 33, lx = 15;

                this.lblSmtp.Location = new System.Drawing.Point(lx, ly);
                this.lblSmtp.Text = "Servidor SMTP:";
                this.lblSmtp.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblSmtp.Appearance.Options.UseFont = true;
                this.txtSmtp.Location = new System.Drawing.Point(tx, ly - 3);
                this.txtSmtp.Name     = "txtSmtp";
                this.txtSmtp.Size     = new System.Drawing.Size(tw, 20);
                ly += dy;

                this.lblPuerto.Location = new System.Drawing.Point(lx, ly);
                this.lblPuerto.Text = "Puerto:";
                this.lblPuerto.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblPuerto.Appearance.Options.UseFont = true;
                this.txtPuerto.Location = new System.Drawing.Point(tx, ly - 3);
                this.txtPuerto.Name     = "txtPuerto";
                this.txtPuerto.Size     = new System.Drawing.Size(80, 20);
                this.txtPuerto.Properties.MinValue = 1;
                this.txtPuerto.Properties.MaxValue = 65535;
                this.txtPuerto.Properties.IsFloatValue = false;
                this.txtPuerto.EditValue = 587;
                this.txtPuerto.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
                ly += dy;

                this.lblUsuario.Location = new System.Drawing.Point(lx, ly);
                this.lblUsuario.Text = "Usuario / Email:";
                this.lblUsuario.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblUsuario.Appearance.Options.UseFont = true;
                this.txtUsuario.Location = new System.Drawing.Point(tx, ly - 3);
                this.txtUsuario.Name     = "txtUsuario";
                this.txtUsuario.Size     = new System.Drawing.Size(tw, 20);
                ly += dy;

                this.lblPassword.Location = new System.Drawing.Point(lx, ly);
                this.lblPassword.Text = "Contraseña:";
                this.lblPassword.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
                this.lblPassword.Appearance.Options.UseFont = true;
                this.txtPassword.Location = new System.Drawing.Point(tx, ly - 3);
                this.txtPassword.Name     = "txtPassword";
                this.txtPassword.Size     = new System.Drawing.Size(tw, 20);
                this.txtPassword.Properties.PasswordChar = '*';
                ly += dy;

                this.chkSsl.Location = new System.Drawing.Point(tx, ly - 2);
                this.chkSsl.Name     = "chkSsl";
                this.chkSsl.Properties.Caption = "Usar SSL/TLS";
                this.chkSsl.Size     = new System.Drawing.Size(150, 20);
                this.chkSsl.Checked  = true;
                ly += dy;

                this.lblNombreRemitente.Location = new System.Drawing.Point(lx, ly);
                this.lblNombreRemitente.Text = "Nombre remitente:";
                this.txtNombreRemitente.Location = new System.Drawing.Point(tx, ly - 3);
                this.txtNombreRemitente.Name     = "txtNombreRemitente";
                this.txtNombreRemitente.Size     = new System.Drawing.Size(tw, 20);
            }

            this.grpSmtp.Controls.Add(this.lblSmtp);
            this.grpSmtp.Controls.Add(this.txtSmtp);
            this.grpSmtp.Controls.Add(this.lblPuerto);
            this.grpSmtp.Controls.Add(this.txtPuerto);
            this.grpSmtp.Controls.Add(this.lblUsuario);
            this.grpSmtp.Controls.Add(this.txtUsuario);
            this.grpSmtp.Controls.Add(this.lblPassword);
            this.grpSmtp.Controls.Add(this.txtPassword);
            this.grpSmtp.Controls.Add(this.chkSsl);
            this.grpSmtp.Controls.Add(this.lblNombreRemitente);
            this.grpSmtp.Controls.Add(this.txtNombreRemitente);

            // grpPrueba
            this.grpPrueba.Location = new System.Drawing.Point(490, 74);
            this.grpPrueba.Name = "grpPrueba";
            this.grpPrueba.Size = new System.Drawing.Size(340, 230);
            this.grpPrueba.Text = "Prueba de Envío";

            this.lblDestinatario.Location = new System.Drawing.Point(15, 35);
            this.lblDestinatario.Text = "Enviar a:";
            this.lblDestinatario.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblDestinatario.Appearance.Options.UseFont = true;

            this.txtDestinatario.Location = new System.Drawing.Point(75, 32);
            this.txtDestinatario.Name     = "txtDestinatario";
            this.txtDestinatario.Size     = new System.Drawing.Size(245, 20);

            this.btnProbarCorreo.Location = new System.Drawing.Point(15, 62);
            this.btnProbarCorreo.Name     = "btnProbarCorreo";
            this.btnProbarCorreo.Size     = new System.Drawing.Size(305, 28);
            this.btnProbarCorreo.Text     = "Enviar Correo de Prueba";
            this.btnProbarCorreo.Appearance.Font = new System.Drawing.Font("Tahoma", 8.5F, System.Drawing.FontStyle.Bold);
            this.btnProbarCorreo.Appearance.Options.UseFont = true;
            this.btnProbarCorreo.Click   += new System.EventHandler(this.btnProbarCorreo_Click);

            this.memoLog.Location = new System.Drawing.Point(15, 98);
            this.memoLog.Name     = "memoLog";
            this.memoLog.Size     = new System.Drawing.Size(305, 120);
            this.memoLog.Properties.ReadOnly = true;

            this.grpPrueba.Controls.Add(this.lblDestinatario);
            this.grpPrueba.Controls.Add(this.txtDestinatario);
            this.grpPrueba.Controls.Add(this.btnProbarCorreo);
            this.grpPrueba.Controls.Add(this.memoLog);

            // grpHistorial
            this.grpHistorial.Location = new System.Drawing.Point(20, 314);
            this.grpHistorial.Name = "grpHistorial";
            this.grpHistorial.Size = new System.Drawing.Size(810, 185);
            this.grpHistorial.Text = "Historial de Correos Enviados";

            this.gridControlHistorial.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControlHistorial.MainView = this.gridViewHistorial;
            this.gridControlHistorial.Name = "gridControlHistorial";
            this.gridControlHistorial.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gridViewHistorial });

            this.gridViewHistorial.GridControl = this.gridControlHistorial;
            this.gridViewHistorial.Name = "gridViewHistorial";
            this.gridViewHistorial.OptionsView.ShowGroupPanel = false;
            this.gridViewHistorial.OptionsBehavior.Editable = false;
            this.gridViewHistorial.OptionsBehavior.ReadOnly = true;
            this.gridViewHistorial.OptionsSelection.EnableAppearanceFocusedCell = false;

            this.grpHistorial.Controls.Add(this.gridControlHistorial);

            // btnGuardar
            this.btnGuardar.Location = new System.Drawing.Point(630, 508);
            this.btnGuardar.Name     = "btnGuardar";
            this.btnGuardar.Size     = new System.Drawing.Size(90, 30);
            this.btnGuardar.Text     = "Guardar";
            this.btnGuardar.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.btnGuardar.Appearance.Options.UseFont = true;
            this.btnGuardar.Click   += new System.EventHandler(this.btnGuardar_Click);

            // btnCerrar
            this.btnCerrar.Location = new System.Drawing.Point(730, 508);
            this.btnCerrar.Name     = "btnCerrar";
            this.btnCerrar.Size     = new System.Drawing.Size(100, 30);
            this.btnCerrar.Text     = "Cerrar";
            this.btnCerrar.Click   += new System.EventHandler(this.btnCerrar_Click);

            // lblMensaje
            this.lblMensaje.Location = new System.Drawing.Point(20, 516);
            this.lblMensaje.Name     = "lblMensaje";
            this.lblMensaje.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lblMensaje.Appearance.ForeColor = System.Drawing.Color.Green;
            this.lblMensaje.Appearance.Options.UseFont = true;
            this.lblMensaje.Appearance.Options.UseForeColor = true;
            this.lblMensaje.Text = "";

            // ConfigCorreoFrm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize          = new System.Drawing.Size(850, 548);
            this.Controls.Add(this.lblTitulo);
            this.Controls.Add(this.lblProveedor);
            this.Controls.Add(this.cmbProveedor);
            this.Controls.Add(this.btnAyudaGraph);
            this.Controls.Add(this.grpGraph);
            this.Controls.Add(this.grpSmtp);
            this.Controls.Add(this.grpPrueba);
            this.Controls.Add(this.grpHistorial);
            this.Controls.Add(this.btnGuardar);
            this.Controls.Add(this.btnCerrar);
            this.Controls.Add(this.lblMensaje);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox     = false;
            this.MinimizeBox     = false;
            this.Name            = "ConfigCorreoFrm";
            this.StartPosition   = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text            = "Configuración de Correo Electrónico";
            this.Load           += new System.EventHandler(this.ConfigCorreoFrm_Load);

            ((System.ComponentModel.ISupportInitialize)(this.cmbProveedor.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpGraph)).EndInit();
            this.grpGraph.ResumeLayout(false);
            this.grpGraph.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtTenantId.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClientId.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtClientSecret.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtCuentaEnvio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpSmtp)).EndInit();
            this.grpSmtp.ResumeLayout(false);
            this.grpSmtp.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtSmtp.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPuerto.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtUsuario.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtPassword.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkSsl.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.txtNombreRemitente.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpPrueba)).EndInit();
            this.grpPrueba.ResumeLayout(false);
            this.grpPrueba.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtDestinatario.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoLog.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpHistorial)).EndInit();
            this.grpHistorial.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridControlHistorial)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewHistorial)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
