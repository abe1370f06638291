/*
 * The form lays out a search bar at the top, a multi-line tab strip in the middle and a footer
 * with the "apply to" area and the action buttons. It also registers three embedded sections, each
 * keyed by its tab page in _incrustadaDePagina, holding a title, a permission code, an action text
 * and a factory. A section's page stays empty until AbrirSiEsIncrustada receives it. With
 * permission, the section's own form is hosted in the page. Without it, the page shows a notice
 * with a button that can load the same form once authorization is granted. On closing, each loaded
 * section is asked for unsaved changes, and the close can be stopped.
 */
using DevExpress.Data.Filtering;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Helpers;
using IxriZo.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Contenedor único de la configuración del sistema. Reúne en pestañas los
    /// grupos de configuración y las secciones que son formularios propios
    /// (Correo, Factura electrónica, Impresoras), que se INCRUSTAN aquí: ellas
    /// mismas siguen mandando en sus datos y se guardan con su propio botón.
    /// Si no hay permiso, su apartado solo ofrece pedir autorización.
    /// </summary>
    public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// The footer's buttons flow RightToLeft, so the first one added (_btnCerrar) ends up
        /// rightmost and the last (btnExportar) leftmost. The form adds _tabControl first and the
        /// two docked bars after it. WinForms docks from the last-added control backwards, so the
        /// top and bottom bars take their strips first and the Fill-docked tab control gets what
        /// remains.
        /// </summary>
        private void InitializeComponent()
        {
            tlpBuscar = new System.Windows.Forms.TableLayoutPanel();
            lblBuscar = new DevExpress.XtraEditors.LabelControl();
            _txtBuscarOpcion = new DevExpress.XtraEditors.TextEdit();
            _lblBuscarResultado = new DevExpress.XtraEditors.LabelControl();
            _tabControl = new DevExpress.XtraTab.XtraTabControl();
            tlpPie = new System.Windows.Forms.TableLayoutPanel();
            _lblAplicarA = new DevExpress.XtraEditors.LabelControl();
            flpAplicarA = new System.Windows.Forms.FlowLayoutPanel();
            lblAplicarACaption = new DevExpress.XtraEditors.LabelControl();
            flpBotones = new System.Windows.Forms.FlowLayoutPanel();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            _btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            btnCopiarCajas = new DevExpress.XtraEditors.SimpleButton();
            btnImportar = new DevExpress.XtraEditors.SimpleButton();
            btnExportar = new DevExpress.XtraEditors.SimpleButton();
            tlpBuscar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscarOpcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_tabControl).BeginInit();
            tlpPie.SuspendLayout();
            flpAplicarA.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            // 
            // tlpBuscar
            // 
            tlpBuscar.AutoSize = true;
            tlpBuscar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpBuscar.ColumnCount = 3;
            tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpBuscar.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            tlpBuscar.Controls.Add(lblBuscar, 0, 0);
            tlpBuscar.Controls.Add(_txtBuscarOpcion, 1, 0);
            tlpBuscar.Controls.Add(_lblBuscarResultado, 2, 0);
            tlpBuscar.Dock = System.Windows.Forms.DockStyle.Top;
            tlpBuscar.Location = new System.Drawing.Point(0, 0);
            tlpBuscar.Name = "tlpBuscar";
            tlpBuscar.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
            tlpBuscar.RowCount = 1;
            tlpBuscar.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpBuscar.Size = new System.Drawing.Size(1000, 34);
            tlpBuscar.TabIndex = 0;
            // 
            // lblBuscar
            // 
            lblBuscar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblBuscar.Location = new System.Drawing.Point(9, 13);
            lblBuscar.Name = "lblBuscar";
            lblBuscar.Size = new System.Drawing.Size(38, 13);
            lblBuscar.TabIndex = 0;
            lblBuscar.Text = "Buscar:";
            // 
            // _txtBuscarOpcion
            // 
            _txtBuscarOpcion.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _txtBuscarOpcion.Location = new System.Drawing.Point(53, 9);
            _txtBuscarOpcion.Name = "_txtBuscarOpcion";
            _txtBuscarOpcion.Properties.NullValuePrompt = "Buscar opción y Enter (p. ej. IVA, cajón, folio)…";
            _txtBuscarOpcion.Properties.NullValuePromptShowForEmptyValue = true;
            _txtBuscarOpcion.Size = new System.Drawing.Size(932, 20);
            _txtBuscarOpcion.TabIndex = 1;
            _txtBuscarOpcion.KeyDown += new System.Windows.Forms.KeyEventHandler(_txtBuscarOpcion_KeyDown);
            _txtBuscarOpcion.EditValueChanged += new System.EventHandler(_txtBuscarOpcion_EditValueChanged);
            // 
            // _lblBuscarResultado
            // 
            _lblBuscarResultado.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _lblBuscarResultado.Location = new System.Drawing.Point(991, 13);
            _lblBuscarResultado.Name = "_lblBuscarResultado";
            _lblBuscarResultado.Size = new System.Drawing.Size(0, 13);
            _lblBuscarResultado.TabIndex = 2;
            _lblBuscarResultado.Visible = false;
            // 
            // _tabControl
            // 
            _tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            _tabControl.Location = new System.Drawing.Point(0, 34);
            _tabControl.MultiLine = DevExpress.Utils.DefaultBoolean.True;
            _tabControl.Name = "_tabControl";
            _tabControl.Size = new System.Drawing.Size(1000, 516);
            _tabControl.TabIndex = 1;
            // 
            // tlpPie
            // 
            tlpPie.AutoSize = true;
            tlpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpPie.ColumnCount = 1;
            tlpPie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpPie.Controls.Add(_lblAplicarA, 0, 0);
            tlpPie.Controls.Add(flpAplicarA, 0, 1);
            tlpPie.Controls.Add(flpBotones, 0, 2);
            tlpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlpPie.Location = new System.Drawing.Point(0, 550);
            tlpPie.Name = "tlpPie";
            tlpPie.Padding = new System.Windows.Forms.Padding(6, 4, 6, 6);
            tlpPie.RowCount = 3;
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpPie.RowStyles.Add(new System.Windows.Forms.RowStyle());
            tlpPie.Size = new System.Drawing.Size(1000, 110);
            tlpPie.TabIndex = 2;
            // 
            // _lblAplicarA
            // 
            _lblAplicarA.Appearance.Options.UseTextOptions = true;
            _lblAplicarA.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAplicarA.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAplicarA.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblAplicarA.Location = new System.Drawing.Point(9, 7);
            _lblAplicarA.Name = "_lblAplicarA";
            _lblAplicarA.Size = new System.Drawing.Size(982, 13);
            _lblAplicarA.TabIndex = 0;
            _lblAplicarA.Text = "Al guardar, lo que cambie se aplica a:";
            // 
            // flpAplicarA
            // 
            flpAplicarA.AutoSize = true;
            flpAplicarA.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpAplicarA.Controls.Add(lblAplicarACaption);
            flpAplicarA.Dock = System.Windows.Forms.DockStyle.Fill;
            flpAplicarA.Location = new System.Drawing.Point(6, 23);
            flpAplicarA.Margin = new System.Windows.Forms.Padding(0);
            flpAplicarA.Name = "flpAplicarA";
            flpAplicarA.Size = new System.Drawing.Size(988, 36);
            flpAplicarA.TabIndex = 1;
            // 
            // lblAplicarACaption
            // 
            lblAplicarACaption.Location = new System.Drawing.Point(3, 11);
            lblAplicarACaption.Margin = new System.Windows.Forms.Padding(3, 11, 6, 3);
            lblAplicarACaption.Name = "lblAplicarACaption";
            lblAplicarACaption.Size = new System.Drawing.Size(50, 13);
            lblAplicarACaption.TabIndex = 0;
            lblAplicarACaption.Text = "Aplicar a:";
            // 
            // flpBotones
            // 
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(_btnCerrar);
            flpBotones.Controls.Add(_btnGuardar);
            flpBotones.Controls.Add(btnCopiarCajas);
            flpBotones.Controls.Add(btnImportar);
            flpBotones.Controls.Add(btnExportar);
            flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            flpBotones.Location = new System.Drawing.Point(6, 59);
            flpBotones.Margin = new System.Windows.Forms.Padding(0);
            flpBotones.Name = "flpBotones";
            flpBotones.Size = new System.Drawing.Size(988, 38);
            flpBotones.TabIndex = 2;
            // 
            // _btnCerrar
            // 
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(110, 30);
            _btnCerrar.TabIndex = 4;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += new System.EventHandler(_btnCerrar_Click);
            // 
            // _btnGuardar
            // 
            _btnGuardar.Name = "_btnGuardar";
            _btnGuardar.Size = new System.Drawing.Size(110, 30);
            _btnGuardar.TabIndex = 3;
            _btnGuardar.Text = "Guardar";
            _btnGuardar.Click += new System.EventHandler(_btnGuardar_Click);
            // 
            // btnCopiarCajas
            // 
            btnCopiarCajas.Margin = new System.Windows.Forms.Padding(3, 3, 24, 3);
            btnCopiarCajas.Name = "btnCopiarCajas";
            btnCopiarCajas.Size = new System.Drawing.Size(160, 30);
            btnCopiarCajas.TabIndex = 2;
            btnCopiarCajas.Text = "Copiar a otras cajas…";
            btnCopiarCajas.Click += new System.EventHandler(btnCopiarCajas_Click);
            // 
            // btnImportar
            // 
            btnImportar.Name = "btnImportar";
            btnImportar.Size = new System.Drawing.Size(170, 30);
            btnImportar.TabIndex = 1;
            btnImportar.Text = "Importar configuración";
            btnImportar.Click += new System.EventHandler(btnImportar_Click);
            // 
            // btnExportar
            // 
            btnExportar.Name = "btnExportar";
            btnExportar.Size = new System.Drawing.Size(170, 30);
            btnExportar.TabIndex = 0;
            btnExportar.Text = "Exportar configuración";
            btnExportar.Click += new System.EventHandler(btnExportar_Click);
            // 
            // FrmConfigurarSistema
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1000, 660);
            Controls.Add(_tabControl);
            Controls.Add(tlpPie);
            Controls.Add(tlpBuscar);
            MinimumSize = new System.Drawing.Size(480, 340);
            Name = "FrmConfigurarSistema";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Configuración del sistema";
            Load += new System.EventHandler(FrmConfigurarSistema_Load);
            tlpBuscar.ResumeLayout(false);
            tlpBuscar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtBuscarOpcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_tabControl).EndInit();
            tlpPie.ResumeLayout(false);
            tlpPie.PerformLayout();
            flpAplicarA.ResumeLayout(false);
            flpAplicarA.PerformLayout();
            flpBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Envuelve cada LayoutControl de las pestañas para estirarlo al ancho
        /// de la pestaña.
        /// </summary>
        private void AjustarPestanasAlAncho()
        {
            // Only the constructor's effect on each LayoutControl is used here; the wrapper
            // instances are not kept. A LayoutControl nested inside another one is not visited,
            // because the search stops at the first match.
            foreach (var lc in Descendientes<LayoutControl>(_tabControl))
                new EnvolturaLayout(lc);
        }

        /// <summary>Descendientes del control (sin entrar en los que ya coinciden).</summary>
        private static IEnumerable<T> Descendientes<T>(Control raiz) where T : Control
        {
            // The search is depth-first and lazy. For page → panel → LayoutControl →
            // LayoutControl, only the outer LayoutControl is yielded, since a match is not
            // searched further.
            foreach (Control c in raiz.Controls)
            {
                if (c is T typed) { yield return typed; continue; }
                foreach (var d in Descendientes<T>(c)) yield return d;
            }
        }

        #region Pestañas incrustadas (Correo / Factura electrónica / Impresoras)

        /// <summary>
        /// Registra las tres pestañas incrustadas con su permiso y su constructor.
        /// </summary>
        private void RegistrarPestanasIncrustadas()
        {
            // Pages are appended to _tabControl in call order after any pages already present. The
            // second argument is the permission code later checked by RoleGuard, and the third is
            // the action text shown in the permission notice.
            RegistrarIncrustada(
                TituloCorreo,
                "FUNC_CFG_CORREO",
                "Configurar el correo",
                () => new ConfigCorreoFrm());

            RegistrarIncrustada(
                TituloFacturaElectronica,
                "FUNC_CFG_FACTURA_E",
                "Configurar factura electrónica",
                () => new IxriZo.CFDI.FrmFacturaElectronicaConfig());

            RegistrarIncrustada(
                TituloImpresoras,
                "FUNC_CFG_IMPRESORAS",
                "Configurar las impresoras",
                () => new ConfigImpresorasFrm());

            // Al cerrar, si alguna pestaña incrustada trae algo sin guardar,
            // se señala y se ofrece guardarlo con su propio guardado.
            FormClosing += PreguntarPorIncrustadasSinGuardar;
        }

        private void RegistrarIncrustada(
            string titulo, string permiso, string accion, Func<XtraForm> crear)
        {
            var pagina = new XtraTabPage { Text = titulo };
            // The indexer overwrites rather than throws, so the page object itself is the unique
            // key. The record keeps the page so the loaders can fill it later.
            _incrustadaDePagina[pagina] = new PestanaIncrustada
            {
                Titulo = titulo,
                Permiso = permiso,
                Accion = accion,
                Crear = crear,
                Pagina = pagina
            };
            // The page is added with no content; it is filled only when AbrirSiEsIncrustada is
            // called with it.
            _tabControl.TabPages.Add(pagina);
        }

        /// <summary>
        /// Si la página es de las incrustadas y aún no está cargada, carga su
        /// contenido (o el aviso de falta de permiso); en las demás, no hace nada.
        /// </summary>
        private void AbrirSiEsIncrustada(XtraTabPage pagina)
        {
            if (pagina == null ||
                !_incrustadaDePagina.TryGetValue(pagina, out var inc))
                return;

            // A section whose form was disposed is loaded again. Ventana also stays null after a
            // failed Incrustar, so a later call retries.
            if (inc.Ventana != null && !inc.Ventana.IsDisposed)
                return; // ya cargada

            if (RoleGuard.HasPermission(inc.Permiso))
                Incrustar(inc);
            else
                MostrarSinPermiso(inc);
        }

        /// <summary>
        /// Crea el formulario de la sección y lo coloca dentro de la pestaña,
        /// sin marco y ocupándola entera, con un aviso de que se guarda aparte.
        /// </summary>
        private void Incrustar(PestanaIncrustada inc)
        {
            // The previous cursor is restored in finally, so a failing factory does not leave the
            // wait cursor on.
            var anterior = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // The factory's form is cast to IConfigIncrustable. A form that does not implement
                // it throws here, and the error goes to the catch below.
                var ventana = inc.Crear();
                ((IConfigIncrustable)ventana).PrepararIncrustada();
                // A Form must stop being top-level before it can be added to another control's
                // Controls collection.
                ventana.TopLevel = false;
                ventana.FormBorderStyle = FormBorderStyle.None;
                ventana.Dock = DockStyle.Fill;
                ventana.AutoScroll = true;

                var aviso = new LabelControl
                {
                    Dock = DockStyle.Top,
                    AutoSizeMode = LabelAutoSizeMode.Vertical,
                    Padding = new System.Windows.Forms.Padding(10, 8, 10, 8),
                    Text = "Esta pestaña se guarda con su propio botón Guardar, abajo. "
                           + "El botón Guardar de la ventana no la guarda."
                };
                aviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

                // LimpiarPagina disposes whatever the page held, including a no-permission notice
                // when this runs after authorization.
                inc.Pagina.SuspendLayout();
                LimpiarPagina(inc.Pagina);
                inc.Pagina.Controls.Add(ventana);
                inc.Pagina.Controls.Add(aviso);
                // Keeping the Fill-docked form at the front of the z-order makes the Top notice
                // dock first. The form then takes only the space left below it.
                ventana.BringToFront();
                inc.Pagina.ResumeLayout(true);
                ventana.Show();
                // Ventana is set only after every step succeeded. The close check and the "already
                // loaded" test both depend on it.
                inc.Ventana = ventana;
            }
            catch (Exception ex)
            {
                // If the failure came after LimpiarPagina, the page is left with whatever had
                // already been added to it.
                Diagnostico.ErroresUi.Registrar(
                    "FrmConfigurarSistema.Incrustar(" + inc.Titulo + ")", ex);
                XtraMessageBox.Show(this,
                    "No se pudo abrir «" + inc.Titulo + "»: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = anterior;
            }
        }

        /// <summary>
        /// Sin el permiso, la pestaña no carga su formulario. Solo explica qué
        /// se necesita y ofrece pedir autorización a un supervisor; si la
        /// concede, se carga la misma pestaña.
        /// </summary>
        private void MostrarSinPermiso(PestanaIncrustada inc)
        {
            var lbl = new LabelControl
            {
                Dock = DockStyle.Top,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Padding = new System.Windows.Forms.Padding(12, 12, 12, 8),
                Text = $"Para ver y cambiar «{inc.Titulo}» se necesita el permiso "
                       + $"«{inc.Accion}». Un supervisor puede autorizarlo."
            };
            lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            var btn = new SimpleButton { Text = "Solicitar autorización", AutoSize = true };
            btn.Click += (_, _) =>
            {
                // If authorization is granted, Incrustar clears this notice and button and puts
                // the form in their place.
                if (RoleGuard.RequirePermission(this, inc.Permiso, inc.Accion))
                    Incrustar(inc);
            };
            var flp = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Padding = new System.Windows.Forms.Padding(12, 0, 12, 12)
            };
            flp.Controls.Add(btn);

            // The button panel is added before the label, so the label docks at the very top and
            // the button sits just below it.
            inc.Pagina.SuspendLayout();
            LimpiarPagina(inc.Pagina);
            inc.Pagina.Controls.Add(flp);
            inc.Pagina.Controls.Add(lbl);
            inc.Pagina.ResumeLayout(true);
        }

        private static void LimpiarPagina(XtraTabPage pagina)
        {
            // The controls are copied to an array first, because removing items from the live
            // collection while iterating it would skip controls.
            foreach (var c in pagina.Controls.Cast<Control>().ToArray())
            {
                pagina.Controls.Remove(c);
                c.Dispose();
            }
        }

        /// <summary>
        /// Si quedó cambio sin guardar en alguna pestaña incrustada, lo señala
        /// con su título y pregunta si guardarlo antes de cerrar. Una pestaña
        /// no cargada se deja en paz.
        /// </summary>
        private void PreguntarPorIncrustadasSinGuardar(object sender, FormClosingEventArgs e)
        {
            // If an earlier FormClosing handler already cancelled the close, no questions are
            // asked.
            if (e.Cancel)
                return;

            // Cerrada por «cambiar caja»: no se interrumpe el cambio de caja.
            if (_cerradaPorCambioDeCaja)
                return;

            // Sections never loaded have a null Ventana, so the cast gives null and they are
            // skipped.
            foreach (var inc in _incrustadaDePagina.Values)
            {
                var contenido = inc.Ventana as IConfigIncrustable;
                if (contenido == null || inc.Ventana.IsDisposed)
                    continue;

                bool hayCambios;
                try { hayCambios = contenido.HayCambios; }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[FrmConfigurarSistema] {inc.Titulo}: no se pudo revisar si hay cambios: {ex.Message}");
                    // Si no se puede saber, mejor avisar: el cierre en silencio
                    // sería peor que un mensaje de más.
                    hayCambios = true;
                }
                if (!hayCambios)
                    continue;

                Seleccionar(inc.Pagina);
                var dr = XtraMessageBox.Show(this,
                    "La pestaña «" + inc.Titulo + "» tiene cambios sin guardar. ¿Guardarlos antes de cerrar?",
                    Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // Cancel, or Yes followed by a GuardarCambios that returns false, stops the close
                // and skips the remaining tabs. No moves on to the next one. For example, with two
                // changed tabs answered No and then Yes, a failed save on the second still cancels
                // the close.
                if (dr == DialogResult.Cancel ||
                    (dr == DialogResult.Yes && !contenido.GuardarCambios()))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>Lleva la vista a una página anidada dentro de otra pestaña.</summary>
        private void Seleccionar(XtraTabPage pagina)
        {
            // Only XtraTabControls placed directly in a top-level page are searched. The inner tab
            // is selected before the outer one. If no nested control holds the page, the selection
            // is left unchanged.
            foreach (XtraTabPage tab in _tabControl.TabPages)
            foreach (var anidado in tab.Controls.OfType<XtraTabControl>())
                if (anidado.TabPages.Contains(pagina))
                {
                    anidado.SelectedTabPage = pagina;
                    _tabControl.SelectedTabPage = tab;
                    return;
                }
        }

        #endregion
    }
}
