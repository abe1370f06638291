using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Runtime.CompilerServices;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraLayout.Utils;
using DevExpress.XtraTreeList;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Sincronizacion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using XtraMessageBox = DevExpress.XtraEditors.XtraMessageBox;
using Padding = System.Windows.Forms.Padding;

namespace IxriZo.Edicion;

/// <summary>Barra de navegación y acciones pegada al borde inferior del formulario.</summary>
public sealed class CatalogoCrudBar
    {
        /// <summary>
        /// Keyed weakly by form, so a closed form and its bar can be collected without being
        /// unregistered. OcultarBotonesPropios uses it to reach the bar of a form it never
        /// received.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, CatalogoCrudBar> _barraDe = new();

        private readonly CatalogoCrudOpciones _op;
        private readonly XtraForm _form;
        private PanelControl? _panel;
        private FlowLayoutPanel? _flujo, _acciones;
        private bool _dosFilas;
        private int _altoUnaFila;
        private readonly LabelControl _lblPosicion = new();
        private readonly LabelControl _lblEstado = new();
        private readonly LookUpEdit _buscador = new();
        private bool _buscadorEnCarga;
        private bool _cerrandoPorBoton;
        /// <summary>
        /// Two point six seconds is how long a transient status such as "✓ Guardado" stays before
        /// the tick clears it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tempEstado = new() { Interval = 2600 };
        /// <summary>
        /// Starts at -1 so the first refresh always loads the search list, even when the total is
        /// zero.
        /// </summary>
        private int _listadoConteo = -1;

        /// <summary>
        /// When set and returning false, every keyboard shortcut of the bar is ignored; null leaves
        /// them all active.
        /// </summary>
        public Func<bool>? AtajosHabilitados { get; set; }

        // Los botones se exponen para que la pantalla los conecte
        public SimpleButton BtnNuevo { get; } = new() { Text = "Nuevo" };
        public SimpleButton BtnAnterior { get; } = new() { Text = "◀" };
        public SimpleButton BtnSiguiente { get; } = new() { Text = "▶" };
        public SimpleButton BtnGuardar { get; } = new() { Text = "Guardar" };
        public SimpleButton BtnEliminar { get; } = new() { Text = "Eliminar" };
        public SimpleButton BtnCancelar { get; } = new() { Text = "Cancelar" };

        private CatalogoCrudBar(XtraForm form, CatalogoCrudOpciones op)
        {
            _form = form; _op = op;
        }

        /// <summary>
        /// Order matters: Construir must add the panel first, and the bar must be registered before
        /// TomarEsc so a later call to OcultarBotonesPropios finds it.
        /// </summary>
        public static CatalogoCrudBar Montar(XtraForm form, CatalogoCrudOpciones op)
        {
            var barra = new CatalogoCrudBar(form, op);
            barra.Construir();
            _barraDe.AddOrUpdate(form, barra);   // el botón Cancelar ajeno cede el Esc a la barra
            barra.TomarEsc();
            return barra;
        }

        /// <summary>
        /// La barra retira de la vista los botones que la pantalla trae consigo. WinForms le seguiría dando el
        /// Esc del formulario al botón invisible. Por eso, mientras esté montada la barra, Esc va a su cancelar:
        /// pide confirmación si hay cambios y cierra con DialogResult.Cancel.
        /// </summary>
        public static void OcultarBotonesPropios(params Control?[] controles)
        {
            // First pass hides and records every control; Esc is reclaimed only afterwards, so a
            // form's own cancel button already counts as withdrawn when TomarEsc checks it.
            foreach (var c in controles)
            {
                if (c == null) continue;
                c.Visible = false;
                // The table is weak, so a withdrawn button that is later disposed does not stay
                // alive here.
                _retirados.AddOrUpdate(c, c);
                // En un LayoutControl el ítem conserva su celda aunque el botón se oculte: el ítem se oculta también.
                if (c.Parent is DevExpress.XtraLayout.LayoutControl lc
                    && lc.GetItemByControl(c) is { } item)
                    item.Visibility = LayoutVisibility.Never;
            }
            foreach (var c in controles)
            {
                // Controls not yet on a form, or on a form with no bar, are skipped; the bar takes
                // Esc itself when it is mounted later.
                if (c?.FindForm() is { } f && _barraDe.TryGetValue(f, out var barra))
                    barra.TomarEsc();
            }
        }

        private static readonly ConditionalWeakTable<Control, Control> _retirados = new();

        /// <summary>
        /// Pregunta por defecto. El llamador la puede cambiar por la de su capa de interfaz.
        /// </summary>
        internal static Func<IWin32Window?, string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> Preguntar { get; set; } =
            (dueno, texto, titulo, botones, icono) => dueno is null
                ? XtraMessageBox.Show(texto, titulo, botones, icono)
                : XtraMessageBox.Show(dueno, texto, titulo, botones, icono);

        /// <summary>
        /// Setting DialogResult to None keeps WinForms from closing the form the moment Esc clicks
        /// the button, so Cancelar can ask first and set DialogResult.Cancel itself.
        /// </summary>
        private void TomarEsc()
        {
            // El Esc es del formulario: la barra solo lo toma si nadie lo tiene o si quien lo tiene es un botón
            // que ya se retiró de la vista.
            var reclamante = _form.CancelButton as Control;
            if (reclamante != null && reclamante != BtnCancelar && !_retirados.TryGetValue(reclamante, out _))
                return;
            _form.CancelButton = BtnCancelar;
            BtnCancelar.DialogResult = DialogResult.None;
        }

        /// <summary>¿Pertenece el control a la barra (no a la pantalla)?</summary>
        internal bool Contiene(Control control)
        {
            // Walks up the parent chain, so any control nested inside the bar's panel counts as
            // part of the bar.
            for (var c = control; c != null; c = c.Parent)
                if (_panel != null && c == (Control)_panel) return true;
            return false;
        }

        /// <summary>
        /// Null means the screen is on a new, unsaved record.
        /// </summary>
        internal int? IdEnPantalla() => _op.IdActual();

        private void Construir()
        {
            // The 48-pixel height is the one-row height that AcomodarFilas saves and later
            // restores.
            _panel = new PanelControl { Dock = DockStyle.Bottom, Height = 48 };
            var acciones = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 9, 8, 8),
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            var flujo = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(8, 9, 0, 8),
                WrapContents = false
            };

            BtnGuardar.Size = new System.Drawing.Size(96, 28);
            BtnNuevo.Size = new System.Drawing.Size(88, 28);
            BtnAnterior.Size = new System.Drawing.Size(34, 28);
            BtnSiguiente.Size = new System.Drawing.Size(34, 28);
            BtnEliminar.Size = new System.Drawing.Size(92, 28);
            BtnCancelar.Size = new System.Drawing.Size(92, 28);
            BtnGuardar.Appearance.Font = new System.Drawing.Font(BtnGuardar.Font, System.Drawing.FontStyle.Bold);
            BtnEliminar.Appearance.ForeColor = System.Drawing.Color.Firebrick;
            BtnEliminar.Appearance.Options.UseForeColor = true;

            foreach (var b in new SimpleButton[] { BtnGuardar, BtnNuevo, BtnAnterior, BtnSiguiente })
            {
                b.Margin = new Padding(0, 0, 6, 0);
                flujo.Controls.Add(b);
            }

            _buscador.Size = new System.Drawing.Size(196, 28);
            _buscador.Margin = new Padding(6, 4, 6, 0);
            _buscador.Properties.NullText = "Buscar…  (F3)";
            _buscador.Properties.ShowHeader = false;
            _buscador.Properties.ShowFooter = false;
            _buscador.Properties.DisplayMember = "Descripcion";
            _buscador.Properties.ValueMember = "Id";
            _buscador.Properties.SearchMode = SearchMode.AutoFilter;
            _buscador.Properties.AutoSearchColumnIndex = 1;   // solo la descripción es visible, y la búsqueda sigue a lo que se ve
            _buscador.Properties.PopupWidth = 320;
            // Programmatic loads in RefrescarBuscador set _buscadorEnCarga so that syncing the
            // value to the current record does not trigger navigation.
            _buscador.EditValueChanged += (_, _) =>
            {
                if (_buscadorEnCarga || _buscador.EditValue == null || _buscador.EditValue == DBNull.Value)
                    return;
                if (!int.TryParse(_buscador.EditValue.ToString(), out var id))
                    return;
                // A new record (null id) is compared as 0, so choosing id 0 from the list while on
                // a new record does not navigate.
                if (id == (_op.IdActual() ?? 0))
                    return;   // la pantalla se ubica así, no ha elegido nada
                Navegar(id);
            };
            flujo.Controls.Add(_buscador);
            // The search box width depends on the space left of it, so it is recalculated every
            // time the left flow is resized.
            flujo.SizeChanged += (_, _) => AjustarAnchoBuscador(flujo);

            _lblPosicion.Margin = new Padding(0, 7, 10, 0);
            _lblPosicion.Appearance.ForeColor = System.Drawing.Color.Gray;
            _lblPosicion.Appearance.Options.UseForeColor = true;
            _lblEstado.Margin = new Padding(0, 7, 10, 0);
            _lblEstado.Appearance.Font = new System.Drawing.Font(_lblEstado.Font, System.Drawing.FontStyle.Bold);
            _lblEstado.Appearance.Options.UseFont = true; _lblEstado.Appearance.Options.UseForeColor = true;
            _lblEstado.Text = string.Empty;
            _lblEstado.Visible = false;   // no existe hasta que algún resultado reporta su avance

            // Las acciones fluyen de derecha a izquierda: Cancelar queda en el borde, y el estado y la posición
            // a la izquierda de Eliminar.
            foreach (var ctrl in new System.Windows.Forms.Control[] { BtnCancelar, BtnEliminar, _lblEstado, _lblPosicion })
            {
                if (ctrl is SimpleButton) ctrl.Margin = new Padding(6, 0, 0, 0);
                acciones.Controls.Add(ctrl);
            }

            _panel.Controls.Add(acciones);
            _panel.Controls.Add(flujo);
            // Among docked siblings the front-most is laid out last, so the Fill flow takes only
            // what remains after the right-docked actions.
            flujo.BringToFront();   // el relleno se acomoda después de lo anclado a la derecha
            _flujo = flujo;
            _acciones = acciones;
            _form.Controls.Add(_panel);

            // Cada acomodo del formulario revisa si los botones caben en una fila.
            _form.Layout += (_, _) => AcomodarFilas();

            // La barra va anclada al borde inferior. El relleno (Fill) se acomoda primero en un contenedor
            // WinForms, y no dejaba sitio: un grid que solo fija su alto lo dibujaba encima de la barra.
            foreach (var ctrl in _form.Controls.Cast<Control>())
                if (ctrl.Dock == DockStyle.Fill) ctrl.BringToFront();

            // No todos los formularios fijan su ancho mínimo: la barra recién montada lo reclama sola,
            // y solo agranda.
            if (_form.ClientSize.Width < 720)
                _form.ClientSize = new System.Drawing.Size(720, _form.ClientSize.Height);
            // Layout must be done before the search box is sized, because its width is measured
            // from its current Left.
            _form.PerformLayout();
            AjustarAnchoBuscador(flujo);

            Tip(BtnGuardar, "Guardar los cambios  (Ctrl+S)");
            Tip(BtnNuevo, "Capturar un registro nuevo  (Ctrl+N)");
            Tip(BtnAnterior, "Registro anterior  (Ctrl+RePág)");
            Tip(BtnSiguiente, "Registro siguiente  (Ctrl+AvPág)");
            Tip(BtnEliminar, "Eliminar este registro");
            Tip(BtnCancelar, "Salir sin guardar");
            Tip(_buscador, "Escriba parte del nombre para saltar al registro  (F3)");

            // An empty text with Color.Empty hides the label and keeps its last color.
            _tempEstado.Tick += (_, _) => { _tempEstado.Stop(); MostrarEstado(string.Empty, System.Drawing.Color.Empty); };
            _form.FormClosed += (_, _) => _tempEstado.Dispose();

            if (_op.SoloConsulta)
            {
                BtnGuardar.Visible = false; BtnNuevo.Visible = false; BtnEliminar.Visible = false;
                // salvo el buscador, que justo en ese modo es lo único que se queda
            }

            // X / Alt+F4 con cambios: avisa
            _form.FormClosing += (_, e) =>
            {
                // Closes started by Cancelar or CerrarEntregando have already asked, and closes
                // not started by the user (shutdown, owner closing) are never held back.
                if (_cerrandoPorBoton || e.CloseReason != CloseReason.UserClosing) return;
                if (!HayCambios()) return;
                if (Preguntar(_form, "Hay cambios sin guardar. ¿Salir de todas formas?", "Salir",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    e.Cancel = true;
            };

            BtnGuardar.Click += (_, _) => Guardar();
            BtnNuevo.Click += (_, _) => Nuevo();
            BtnCancelar.Click += (_, _) => Cancelar();
            BtnEliminar.Click += (_, _) => Eliminar();
            BtnAnterior.Click += (_, _) => IrAlAnterior();
            BtnSiguiente.Click += (_, _) => IrAlSiguiente();

            _form.KeyPreview = true;
            _form.KeyDown += (_, e) =>
            {
                if (AtajosHabilitados != null && !AtajosHabilitados())
                    return;

                if (e.Control && (e.KeyCode == Keys.S || e.KeyCode == Keys.G))
                {
                    // Where saving is not allowed, Guardar is called directly so the user sees the
                    // explanation; calling PerformClick on the hidden button would do nothing.
                    if (!_op.SoloConsulta) { if (SinGuardar) Guardar(); else BtnGuardar.PerformClick(); }
                    e.Handled = true; return;
                }
                if (e.Control && e.KeyCode == Keys.N)
                {
                    if (!_op.SoloConsulta) BtnNuevo.PerformClick();
                    e.Handled = true; return;
                }
                if (e.Control && e.KeyCode == Keys.PageUp) { BtnAnterior.PerformClick(); e.Handled = true; return; }
                if (e.Control && e.KeyCode == Keys.PageDown) { BtnSiguiente.PerformClick(); e.Handled = true; return; }
                // F3 works only while the search box is visible, because AjustarAnchoBuscador
                // hides it when there is not enough room.
                if (e.KeyCode == Keys.F3 && _buscador.Visible)
                {
                    _buscador.Focus();
                    _buscador.ShowPopup();
                    e.Handled = true;
                }
            };

            // Al mostrarse, un catálogo de la central pone su aviso y sus candados.
            _form.Shown += (_, _) => { if (Edicion() != EdicionEnTienda.Libre) Refrescar(); };

            // Edicion has not been called yet, so this first refresh leaves the central-catalog
            // locks alone.
            Refrescar();
        }

        // ---------- central en catálogos de sucursal ----------

        private EdicionEnTienda? _edicion;
        private DevExpress.XtraEditors.LabelControl? _aviso;

        /// <summary>
        /// Worked out once and cached. The notice label and the hidden buttons are created only on
        /// the first call, so calling it again never adds a second notice.
        /// </summary>
        private EdicionEnTienda Edicion()
        {
            if (_edicion is { } guardada) return guardada;
            // An explicit table name wins over the service schema; with neither, the catalog is
            // treated as Local.
            var tabla = _op.Tabla ?? _op.Servicio?.Esquema.Tabla;
            var e = string.IsNullOrWhiteSpace(tabla)
                ? EdicionEnTienda.Libre
                : SiempreLocalTienda.EdicionDe(tabla!);
            _edicion = e;
            if (e == EdicionEnTienda.Libre) return e;

            // Un aviso visible explica que el catálogo lo administra la central.
            var (suave, letra) = ColorSemantico.Suave(ColorSemantico.Neutro);
            _aviso = new DevExpress.XtraEditors.LabelControl
            {
                Dock = DockStyle.Top,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
                Padding = new Padding(12, 8, 12, 8),
                Text = CatalogoDeLaCentral.AvisoDe(e)!
            };
            _aviso.Appearance.BackColor = suave;
            _aviso.Appearance.ForeColor = letra;
            _aviso.Appearance.Options.UseBackColor = true;
            _aviso.Appearance.Options.UseForeColor = true;
            _aviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _form.Controls.Add(_aviso);
            // Sent to the back so it docks first and sits above the screen's Fill content.
            _aviso.SendToBack();
            _form.PerformLayout();

            if (e == EdicionEnTienda.SoloConsulta) BtnNuevo.Visible = false;
            // Delete is hidden for every mode other than Local, while New is hidden only in
            // Consulta.
            BtnEliminar.Visible = false;
            return e;
        }

        private bool SoloConsulta
            => _op.SoloConsulta || _edicion == EdicionEnTienda.SoloConsulta;

        // En PermiteAltas solo se guarda un alta: el registro existente lo administra la central.
        private bool SinGuardar
            => SoloConsulta || (_edicion == EdicionEnTienda.SoloAltas && _op.IdActual() != null);

        private bool _capturaBloqueada;
        private List<Action<bool>>? _candadoCaptura;   // inferido y cerrado: true = bloquear la captura de esta pantalla

        /// <summary>
        /// Marcar la pantalla solo consulta no basta: los grids, listas y
        /// editores seguirían capturando aunque "Guardar" lo vaya a rechazar.
        /// Aquí se bloquean o liberan todos los que estaban editables.
        /// </summary>
        private void BloquearCaptura(bool bloquear)
        {
            // Unlocking before any lock was ever applied returns early, so the control list is not
            // gathered just to release nothing.
            if (!bloquear && !_capturaBloqueada) return;   // sin candado que levantar

            // El candado se infiere en la PRIMERA pasada (lo que
            // está) y se cierra: así, al liberarlo, solo vuelven a
            // ser editables los controles que lo eran al principio.
            _candadoCaptura ??= ReunirCaptura(_form, new List<Action<bool>>());
            // Each action closes over its own control; true sets read-only or disabled, and false
            // restores editing.
            foreach (var cp in _candadoCaptura) cp(bloquear);
            _capturaBloqueada = bloquear;
        }

        private List<Action<bool>> ReunirCaptura(Control padre, List<Action<bool>> lista)
        {
            foreach (Control ctrl in padre.Controls)
            {
                // La barra trae su propio buscador y el aviso no se captura.
                if (Contiene(ctrl) || ctrl == (Control?)_aviso) continue;
                // El candado de los botones de navegación es la propiedad Enabled del
                // llamador: aquí no se tocan.
                if (_op.Navegan is { } nd && nd.Contains(ctrl)) continue;

                switch (ctrl)
                {
                    case GridControl g:
                        // Only a ColumnView that is editable and not read-only is recorded; other
                        // grid views are left alone.
                        if (g.MainView is ColumnView v && v.OptionsBehavior.Editable && !v.OptionsBehavior.ReadOnly)
                            lista.Add(b => v.OptionsBehavior.ReadOnly = b);
                        continue;
                    // Lo que ya era de solo lectura se respeta y no se libera después.
                    case TreeList tl:
                        if (!tl.OptionsBehavior.ReadOnly)
                            lista.Add(b => tl.OptionsBehavior.ReadOnly = b);
                        continue;
                    // CheckedListBoxControl, no CheckedListBox: es el componente de DevExpress, otra
                    // clase que no comparte ancestro con el de WinForms.
                    case CheckedListBoxControl clb:
                        if (clb.Enabled)
                            lista.Add(b => clb.Enabled = !b);
                        continue;
                    case DataGridView d:
                        if (!d.ReadOnly)
                            lista.Add(b => d.ReadOnly = b);
                        continue;
                    case BaseEdit be:           // cajita, fecha o combo
                        if (!be.Properties.ReadOnly)
                            lista.Add(b => be.Properties.ReadOnly = b);
                        // The cases above continue without recursing into their children; only
                        // unmatched containers are searched further down.
                        continue;
                    // Los botones y el resto se respetan.
                }
                if (ctrl.HasChildren) ReunirCaptura(ctrl, lista);
            }
            return lista;
        }

        private void AjustarAnchoBuscador(FlowLayoutPanel flujo)
        {
            // Solo cuando hay buscador: sin servicio o con navegación propia de la pantalla no se muestra.
            if (_op.Servicio == null || _op.Anterior != null || flujo.ClientSize.Width <= 0) return;
            // The remaining width is measured from the box's current Left. For example, a flow 600
            // wide with the box at 290 and a margin of 6 leaves 600-290-6-4 = 300, which is capped
            // at 260.
            var restante = flujo.ClientSize.Width - _buscador.Left - _buscador.Margin.Right - 4;
            if (restante < 110)   // ni escribir cabe
            {
                _buscador.Visible = false;
                return;
            }
            _buscador.Visible = true;
            var ancho = Math.Min(260, restante);
            if (ancho != _buscador.Width) _buscador.Width = ancho;
        }

        private static void Tip(Control control, string texto)
        {
            // A new controller is created per control and lives as long as the handlers that
            // capture it.
            var tip = new ToolTipController();
            control.MouseHover += (_, _) => tip.ShowHint(texto, control.PointToScreen(new System.Drawing.Point(0, control.Height)));
            control.MouseLeave += (_, _) => tip.HideHint();
        }

        private void Avisar(string texto)
        {
            MostrarEstado(texto, System.Drawing.Color.SeaGreen);
            // Stop before Start restarts the full 2.6 s, so a new notice shown just before an old
            // one expires is not cut short.
            _tempEstado.Stop();
            _tempEstado.Start();
        }

        private void MostrarEstado(string texto, System.Drawing.Color color)
        {
            _lblEstado.Text = texto;
            _lblEstado.Visible = !string.IsNullOrEmpty(texto);
            if (color != System.Drawing.Color.Empty)
                _lblEstado.Appearance.ForeColor = color;
            // Showing or hiding the label changes the preferred width of the actions, so it can
            // switch the bar between one and two rows.
            AcomodarFilas();
        }

        /// <summary>
        /// Sin lugar de sobra los botones se acomodan en dos filas. El alto crece hacia arriba y los campos de
        /// la pantalla se empujan con él.
        /// </summary>
        private void AcomodarFilas()
        {
            if (_panel == null || _flujo == null || _acciones == null) return;

            // El área útil descuenta el margen del formulario y el borde del panel.
            var util = _form.DisplayRectangle.Width - _form.Padding.Horizontal
                       - (_panel.Width - _panel.ClientSize.Width);
            if (util <= 0) return;

            var fijo = _flujo.Padding.Horizontal;
            var restante = new List<Control>();
            // Only buttons that can be visible in the current mode are counted, so hidden ones do
            // not force two rows.
            if (!SinGuardar) restante.Add(BtnGuardar);
            if (!SoloConsulta) restante.Add(BtnNuevo);
            restante.Add(BtnAnterior);
            restante.Add(BtnSiguiente);
            foreach (var b in restante) fijo += b.Width + b.Margin.Horizontal;
            // An empty proposed size returns the unconstrained preferred width, because the
            // actions never wrap.
            var acciones = _acciones.GetPreferredSize(System.Drawing.Size.Empty).Width;

            var debeAcomodarse = util < fijo + acciones;
            // Returning early when nothing changed also keeps the form's Layout event, which calls
            // this method, from looping on its own height change.
            if (debeAcomodarse == _dosFilas) return;   // el ajuste no cambia nada: no se topa el layout
            _dosFilas = debeAcomodarse;

            _panel.SuspendLayout();
            if (debeAcomodarse)
            {
                // The one-row height is saved only when switching to two rows, so the else branch
                // always has the height to restore.
                _altoUnaFila = _panel.Height;
                _acciones.Padding = new Padding(0, 0, 8, 8);
                _acciones.Dock = DockStyle.Bottom;
                // The second row is the preferred height of the actions; the panel is docked at
                // the bottom, so it grows upward.
                _panel.Height = _altoUnaFila + _acciones.GetPreferredSize(System.Drawing.Size.Empty).Height;
            }
            else
            {
                _acciones.Padding = new Padding(0, 9, 8, 8);
                _acciones.Dock = DockStyle.Right;
                _panel.Height = _altoUnaFila;
            }
            _panel.ResumeLayout(true);
        }

        internal void Guardar()
        {
            // Read-only screens return silently, while central catalogs explain why saving was
            // refused.
            if (_op.SoloConsulta) return;

            var edicion = Edicion();
            if (!CatalogoDeLaCentral.PuedeGuardar(edicion, _op.IdActual() is null))
            {
                // Los botones se quitan en la pantalla, pero Ctrl+S también llega aquí.
                Preguntar(_form,
                    CatalogoDeLaCentral.AvisoDe(Edicion())
                        ?? "Los precios y el catálogo de esta tienda los administra la oficina central.",
                    "Solo consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!_op.Guardar())
                return;

            // Refreshing before the dialog updates the counter and search list to include a record
            // that was just added.
            Refrescar();

            // Si la pantalla pide entregar al guardar, se cierra sin preguntar.
            if (_op.EntregaAlGuardar?.Invoke() ?? false)
            {
                CerrarEntregando();
                return;
            }

            // El aviso describe lo que se guardó, si la pantalla lo sabe decir.
            string? det = _op.DescripcionGuardado?.Invoke();
            var aviso = det is { Length: > 0 } ? det : "El registro se guardó.";

            var r = Preguntar(_form, aviso + Environment.NewLine + Environment.NewLine + "¿Desea capturar otro?",
                "Guardado", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any result other than Yes or No leaves the form on the saved record.
            if (r == DialogResult.No)
            {
                // Se cierra la captura que se acaba de guardar con DialogResult.OK.
                CerrarEntregando();
                return;
            }
            if (r == DialogResult.Yes)
            {
                // A null destination tells the screen to start a new record.
                _op.Ir(null);
                Refrescar();
            }
            Avisar("✓ Guardado");
        }

        private void CerrarEntregando()
        {
            _cerrandoPorBoton = true;
            _form.DialogResult = DialogResult.OK;
            _form.Close();
        }

        // Navega al vecino: si hay sin guardar y se cancela, se queda.
        internal void IrAlAnterior() => Navegar(Anterior(_op.IdActual()));
        internal void IrAlSiguiente() => Navegar(Siguiente(_op.IdActual()));

        internal void Nuevo()
        {
            // En solo consulta no hay altas.
            if (_op.SoloConsulta || Edicion() == EdicionEnTienda.SoloConsulta) return;
            if (HayCambios())
            {
                var decision = Preguntar(_form, "¿Guardar los cambios antes de capturar uno nuevo?",
                    "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (decision == DialogResult.Cancel) return;
                // If saving fails, the current record stays open so the edits are not lost.
                if (decision == DialogResult.Yes && !_op.Guardar())
                    return;
            }
            _op.Ir(null);
            Refrescar();
        }

        // Vecinos: los de la pantalla (lambdas) o los del servicio.
        private int? Anterior(int? id) => _op.Anterior != null ? _op.Anterior(id) : _op.Servicio?.Anterior(id);
        private int? Siguiente(int? id) => _op.Siguiente != null ? _op.Siguiente(id) : _op.Servicio?.Siguiente(id);
        private int Total() => _op.Total != null ? _op.Total() : (_op.Servicio?.Ids.Count ?? 0);

        /// <summary>Recalcula contador, estado de botones y "sin guardar" tras cambios externos (eliminar, etc.).</summary>
        public void Refrescar()
        {
            var id = _op.IdActual();
            BtnAnterior.Enabled = Anterior(id) != null;
            BtnSiguiente.Enabled = Siguiente(id) != null;
            BtnEliminar.Enabled = id != null;
            BtnEliminar.Appearance.Options.UseForeColor = BtnEliminar.Enabled;   // rojo deshabilitado es ilegible
            // New is disabled while already on a new record.
            BtnNuevo.Enabled = id != null;

            var total = Total();
            // A position is only known from the service; custom navigation shows just the total.
            var pos = _op.Anterior == null ? _op.Servicio?.Posicion(id) ?? 0 : 0;
            _lblPosicion.Text = id == null
                ? "Alta nueva"
                : pos > 0 ? $"{pos} de {total}" : $"{total} registros";
            AcomodarFilas();

            RefrescarBuscador(id, total);

            // Clearing the status always happens here while saving is refused, so an old "unsaved"
            // marker is removed.
            if (_op.HayCambios != null || SinGuardar)
            {
                // No pisar un aviso de estado que aún está visible: se muestra y se borra
                // solo; el "● Cambios sin guardar" vuelve al siguiente ciclo.
                if (!_tempEstado.Enabled)
                    MostrarEstado(HayCambios() ? "● Cambios sin guardar" : string.Empty, System.Drawing.Color.Chocolate);
            }

            // Catálogo que administra la central: la tienda consulta y no graba lo que el guardado rechazaría.
            if (_edicion is { } e && e != EdicionEnTienda.Libre)
            {
                BtnGuardar.Visible = !SinGuardar;
                // Locks while the record cannot be saved and releases when moving to a new record
                // under PermiteAltas.
                BloquearCaptura(SinGuardar);
            }
        }

        private void RefrescarBuscador(int? id, int total)
        {
            if (_op.Servicio == null || _op.Anterior != null)
            {
                _buscador.Visible = false;
                return;
            }
            _buscadorEnCarga = true;
            try
            {
                // El origen se vuelve a cargar cuando cambia el total: si se llenara una vez al cargar, un alta
                // quedaba fuera y su id dejaba el buscador en blanco.
                if (_listadoConteo != total)
                {
                    _buscador.Properties.DataSource = _op.Servicio.ListaDescriptiva();
                    _listadoConteo = total;
                }
                // A null id clears the selection, and the load flag keeps this from navigating.
                _buscador.EditValue = id;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[CatalogoCrudBar] buscador: {ex.Message}");
                // sin listado no hay buscador: mejor quitarlo que dejarlo en blanco
                _buscador.Visible = false;
            }
            finally { _buscadorEnCarga = false; }
        }

        internal void Cancelar()
        {
            if (HayCambios() &&
                Preguntar(_form, "Hay cambios sin guardar. ¿Salir de todas formas?",
                    "Cancelar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _cerrandoPorBoton = true;
            _form.DialogResult = DialogResult.Cancel;
            _form.Close();
        }

        /// <summary>
        /// Ofrece guardar antes de navegar si hay cambios. False = se canceló la
        /// navegación o no había destino.
        /// </summary>
        private bool Navegar(int? destino)
        {
            if (destino == null) return false;
            if (HayCambios())
            {
                var decision = Preguntar(_form, "¿Guardar los cambios antes de continuar?",
                    "Cambios sin guardar", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (decision == DialogResult.Cancel) return false;   // quedarse: no pisar lo capturado
                if (decision == DialogResult.Yes && !_op.Guardar())
                    return false;            // el guardado falló: no abandonar con cambios al aire
            }
            _op.Ir(destino);
            Refrescar();
            return true;
        }

        /// <summary>Salta al registro elegido en el buscador. False si se canceló.</summary>
        internal bool IrA(int? destino) => Navegar(destino);

        private void Eliminar()
        {
            var id = _op.IdActual();
            if (id == null)
                return;

            if (!CatalogoDeLaCentral.PuedeEliminar(Edicion()))
                return;   // el botón ya se quita; esto cubre el caso en que se llegue igual

            // El llamador puede poner su propio candado.
            if (_op.PuedeEliminar != null && !_op.PuedeEliminar())
                return;

            // The next neighbor is picked before deleting, falling back to the previous one; if
            // there is neither, null leads to a new record.
            var siguiente = Siguiente(id.Value) ?? Anterior(id.Value);

            if (_op.Eliminar != null)
            {
                // Camino antiguo: que resuelva el llamador.
                if (XtraMessageBox.Show("¿Eliminar este registro?", "Confirmar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                if (!_op.Eliminar(id.Value))
                    return;
            }
            else
            {
                var svc = _op.Servicio;
                if (svc == null) return;

                var plan = ConfirmarBorradoOfreciendoDesactivar(svc, id.Value);
                // Desactivar already moved to and refreshed the record, so only a confirmed
                // deletion continues.
                if (plan == null) return;   // canceló o desactivó

                if (!svc.Eliminar(id.Value, plan))
                {
                    AvisarFallo(svc, "No se pudo eliminar el registro.");
                    return;
                }
                // The id list is reloaded so the neighbors and the count no longer include the
                // deleted record.
                svc.RecargarIds();
            }

            _op.Ir(siguiente);
            Refrescar();
            Avisar("✓ Eliminado");
        }

        /// <summary>
        /// Muestra por qué falló el servicio: la excepción si la hay, o su último mensaje de error.
        /// </summary>
        private void AvisarFallo(CatalogoCrudService s, string queFallo)
        {
            if (s.UltimaExcepcion != null)
            {
                ErroresUi.Mostrar(_form, "Catálogo " + s.Esquema.Tabla, queFallo, s.UltimaExcepcion);
                return;
            }
            XtraMessageBox.Show(_form, queFallo + "\n\n" + (s.UltimoError ?? "Vuelva a intentarlo."),
                "No se pudo completar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Resuelve el candado de integridad. Un DELETE directo falla por
        /// FK (ej. un transporte que siga en
        /// tsTrnRouteTransport). En vez de que reviente sin
        /// explicación, dice qué lo usa y, si se puede, ofrece desactivarlo en
        /// su lugar. Devuelve el plan si se confirmó el borrado; null si se
        /// canceló o se desactivó.
        /// </summary>
        private BorradoCatalogoPlan.Resultado? ConfirmarBorradoOfreciendoDesactivar(CatalogoCrudService s, int id)
        {
            BorradoCatalogoPlan.Resultado plan;
            var prev = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
            // The cursor is restored even if the check throws; the exception still propagates to
            // the caller.
            try { plan = s.VerificarBorrado(id); }
            finally { Cursor.Current = prev; }

            if (plan.PuedeBorrar)
            {
                if (XtraMessageBox.Show("¿Eliminar este registro?\n\n" + plan.Motivo, "Confirmar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return null;
                return plan;   // el motivo avisa lo que se va en cascada
            }

            // Deactivation is offered only when an alternative text exists and the schema has a
            // bit column named Activo, matched without regard to case.
            bool hayBit = !string.IsNullOrWhiteSpace(plan.Alternativa)
                && s.Esquema.Columnas.Any(c =>
                    c.Nombre.Equals("Activo", StringComparison.OrdinalIgnoreCase) && c.EsBit);

            // Sin alternativa, o sin una columna `Activo` de tipo bit, no hay desactivación que ofrecer:
            // solo se explica por qué no se puede eliminar.
            if (!hayBit)
            {
                // Trim removes the blank lines left over when Alternativa is empty.
                XtraMessageBox.Show((plan.Motivo + "\n\n" + plan.Alternativa).Trim(),
                    "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            if (XtraMessageBox.Show(plan.Motivo + "\n\n" + plan.Alternativa + "\n\n¿Desactivarlo ahora?",
                    "No se puede eliminar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return null;

            if (!s.Desactivar(id))
            {
                AvisarFallo(s, "No se pudo desactivar el registro.");
                return null;
            }
            _op.Ir(id);   // releer para que se vea con Activo=0
            Refrescar();
            Avisar("✓ Desactivado");
            // Null also after a successful deactivation, so the caller neither deletes nor moves
            // away.
            return null;
        }

        private bool HayCambios()
        {
            if (SinGuardar) return false;   // no se puede guardar: no hay cambios que conservar
            // Without a screen-supplied check, changes are always assumed, so every exit or
            // navigation asks.
            return _op.HayCambios?.Invoke() ?? true;
        }



    }
