/*
 * Lets the user edit label templates: page size, offsets, printer, print language, and freely
 * placed elements drawn on a canvas control. On Load, CargarTodo reads the EtiquetaConfig and
 * takes its current template. It fills the printer, template and measure controls, then hands the
 * same template instance to the canvas. When the canvas selection changes, the element list and
 * the property controls are refilled. Edits to those controls go back into the selected element
 * through PropiedadCambiada. The shared _cargando flag mutes every change handler while code
 * itself is setting control values. All edits change the in-memory objects held by _cfg, and only
 * Guardar writes them out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Core.Etiquetas;
using DevExpress.XtraEditors;

namespace IxriZo.Etiquetas
{
    /// <summary>
    /// Diseño de Etiqueta. La etiqueta es una plantilla con elementos libres
    /// —cada uno con posición, tamaño y origen del dato propios— que se dibuja
    /// en el lienzo.
    ///
    /// Qué aparece y dónde: nombre, clave, precio con o sin impuestos, los
    /// precios por nivel, la escala, precio máximo al público, código de
    /// barras, código QR, existencia, imagen, texto libre, folio, fecha,
    /// líneas y recuadros.
    /// </summary>
    public sealed partial class FrmDisenioEtiqueta : DevExpress.XtraEditors.XtraForm
    {
        // Evita que los cambios automáticos de la pantalla relean el lienzo.
        private bool _cargando;

        // Los tres tipos de etiqueta con que puede arrancar una plantilla nueva.
        private const string TipoArticulo = "Etiqueta de artículo (precio y código)";
        /// <summary>
        /// These display strings also act as keys: NuevaPlantilla compares the chosen response text
        /// with them to pick the template factory, so editing a text changes both what is shown and
        /// what is matched.
        /// </summary>
        private const string TipoCredencial = "Credencial de personal (54 x 86 mm)";
        private const string TipoLibre = "Etiqueta libre (texto, fecha y folio)";

        /// <summary>
        /// Holds every template plus the current and roll template names; CargarTodo replaces it
        /// with the loaded configuration, and it is persisted only by Guardar.
        /// </summary>
        private EtiquetaConfig _cfg = new EtiquetaConfig();
        /// <summary>
        /// Placeholder until CargarTodo swaps in _cfg.Actual(); from then on the form and the
        /// canvas edit this same instance directly.
        /// </summary>
        private EtiquetaPlantilla _plantilla = EtiquetaPlantilla.Nueva("Predeterminada", 60, 30);
        /// <summary>
        /// The selection lives in the canvas, not in the form, so the list and the property
        /// controls read it on demand instead of keeping a copy that could go stale.
        /// </summary>
        private EtiquetaElemento? Sel { get { return _lienzo.Seleccionado; } }

        /// <summary>
        /// Controls get their ranges and item lists here, before Load, so CargarTodo can set values
        /// within those ranges.
        /// </summary>
        public FrmDisenioEtiqueta()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        // ================= Configuración de controles =================

        /// <summary>Catálogo del combo «campo»: campo, etiqueta visible y si el precio
        /// va sin impuestos. «Precio» es el que cobra la caja (con impuestos);
        /// «Precio sin impuestos» es la base.</summary>
        private static readonly (EtiquetaCampo Campo, string Texto, bool SinImpuestos)[] Campos =
        {
            (EtiquetaCampo.Texto, "Texto libre", false),
            (EtiquetaCampo.Nombre, "Nombre", false),
            (EtiquetaCampo.Clave, "Clave", false),
            (EtiquetaCampo.Precio, "Precio (lo que cobra la caja)", false),
            (EtiquetaCampo.Precio, "Precio sin impuestos", true),
            (EtiquetaCampo.PrecioNivel, "Precio por nivel", false),
            (EtiquetaCampo.PrecioNivel, "Precio por nivel, sin impuestos", true),
            (EtiquetaCampo.EscalaPrecios, "Escala de precios", false),
            (EtiquetaCampo.PrecioMaximo, "Precio máximo al público", false),
            (EtiquetaCampo.CodigoBarras, "Código de barras", false),
            (EtiquetaCampo.CodigoQR, "Código QR", false),
            (EtiquetaCampo.Existencia, "Existencia", false),
            (EtiquetaCampo.Almacen, "Almacén", false),
            (EtiquetaCampo.Tienda, "Tienda", false),
            (EtiquetaCampo.Familia, "Familia", false),
            (EtiquetaCampo.Subfamilia, "Subfamilia", false),
            (EtiquetaCampo.Categoria, "Categoría", false),
            (EtiquetaCampo.Tipo, "Tipo", false),
            (EtiquetaCampo.Proveedor, "Proveedor", false),
            (EtiquetaCampo.Unidad, "Unidad", false),
            (EtiquetaCampo.Empresa, "Empresa", false),
            (EtiquetaCampo.Fecha, "Fecha", false),
            (EtiquetaCampo.Foto, "Foto (del empleado, usuario o artículo)", false),
            (EtiquetaCampo.ImagenFija, "Imagen fija (logo, sello)", false),
            (EtiquetaCampo.Folio, "Folio consecutivo", false),
            (EtiquetaCampo.Puesto, "Puesto", false),
            (EtiquetaCampo.Rfc, "RFC", false),
            (EtiquetaCampo.Curp, "CURP", false),
            (EtiquetaCampo.Nss, "NSS", false),
            (EtiquetaCampo.FechaIngreso, "Fecha de ingreso", false),
            (EtiquetaCampo.Vigencia, "Vigencia (se captura al imprimir)", false),
            (EtiquetaCampo.Usuario, "Usuario del sistema", false),
            (EtiquetaCampo.Linea, "Línea", false),
            (EtiquetaCampo.Recuadro, "Recuadro", false),
        };

        /// <summary>
        /// Runs once; _cargando is raised because setting spin limits and SelectedIndex fires
        /// change events that would otherwise reach handlers with no data loaded yet.
        /// </summary>
        private void ConfigurarUi()
        {
            _cargando = true;
            try
            {
                // Rangos en mm.
                ConfigurarSpin(_spAncho, 5, 500, 1M, 1);
                ConfigurarSpin(_spAlto, 5, 500, 1M, 1);
                ConfigurarSpin(_spOffsetX, 0, 50, 0.5M, 1);
                ConfigurarSpin(_spOffsetY, 0, 50, 0.5M, 1);
                // Quantity, decimals and level get 0 decimals, which also makes them integer
                // spins, matching the int casts in AplicarMedidas and PropiedadCambiada.
                ConfigurarSpin(_spCantidad, 1, 999, 1, 0);
                ConfigurarSpin(_spSeparacion, 0, 20, 0.5M, 1);
                ConfigurarSpin(_spX, 0, 500, 0.5M, 1);
                ConfigurarSpin(_spY, 0, 500, 0.5M, 1);
                ConfigurarSpin(_spAnchoEl, 1, 500, 0.5M, 1);
                // The element height may go as low as 0.2 mm while the width stops at 1 mm, so
                // thin lines can be drawn.
                ConfigurarSpin(_spAltoEl, 0.2M, 500, 0.5M, 1);
                ConfigurarSpin(_spPts, 3, 72, 1, 1);
                ConfigurarSpin(_spDecimales, 0, 4, 1, 0);
                ConfigurarSpin(_spNivel, 1, 99, 1, 0);
                // Stroke thickness for lines and boxes uses two decimals, so the 0.05 step shows
                // exactly, for example 0.15.
                ConfigurarSpin(_spGrosor, 0.05M, 5, 0.05M, 2);
                ConfigurarSpin(_spZoom, 1.5M, 20, 0.5M, 1);

                // Both field combos get the texts in the same order as Campos, so any
                // SelectedIndex i in them means Campos[i]; AgregarElemento and PropiedadCambiada
                // index Campos that way.
                var nombresCampo = Campos.Select(c => (object)c.Texto).ToArray();
                _cmbNuevo.Properties.Items.AddRange(nombresCampo);
                _cmbNuevo.SelectedIndex = 0;
                _cmbCampo.Properties.Items.AddRange(nombresCampo);
                _cmbFuente.Properties.Items.AddRange(FamiliasDisponibles());

                // Cabeceras de sección en azul y negrita.
                EstiloSeccion(lblSecEtiqueta, lblSecElementos, lblSecElemento, lblSecNivel, lblSecCodigo);
                lblAyuda.Appearance.ForeColor = Color.FromArgb(90, 90, 90);
                // The canvas gets a sample photo so that Foto elements show something while
                // designing instead of an empty box.
                _lienzo.Datos.Foto = MuestraFoto();
            }
            finally
            {
                // In finally so that an exception while configuring still leaves the handlers
                // active.
                _cargando = false;
            }
        }

        /// <summary>Deja una leyenda como cabecera de sección.</summary>
        private static void EstiloSeccion(params DevExpress.XtraEditors.LabelControl[] secciones)
        {
            foreach (var s in secciones)
            {
                s.Appearance.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
                s.Appearance.ForeColor = Color.FromArgb(0, 90, 160);
            }
        }

        /// <summary>
        /// Data is loaded on Load rather than in the constructor, after ConfigurarUi has prepared
        /// the controls.
        /// </summary>
        private void FrmDisenioEtiqueta_Load(object? sender, EventArgs e)
        {
            CargarTodo();
        }

        private void cmbPlantilla_SelectedIndexChanged(object? sender, EventArgs e)
        {
            CambiarPlantilla();
        }

        private void cmbImpresora_SelectedIndexChanged(object? sender, EventArgs e)
        {
            GuardarImpresora();
        }

        private void chkRollo_CheckedChanged(object? sender, EventArgs e)
        {
            GuardarPlantillaRollo();
        }

        private void btnNueva_Click(object? sender, EventArgs e)
        {
            NuevaPlantilla();
        }

        private void btnDuplicar_Click(object? sender, EventArgs e)
        {
            DuplicarPlantilla();
        }

        private void btnRenombrar_Click(object? sender, EventArgs e)
        {
            RenombrarPlantilla();
        }

        private void btnEliminar_Click(object? sender, EventArgs e)
        {
            EliminarPlantilla();
        }

        private void btnHoja_Click(object? sender, EventArgs e)
        {
            ConfigurarHoja();
        }

        private void Medidas_Changed(object? sender, EventArgs e)
        {
            AplicarMedidas();
        }

        private void cmbLenguaje_SelectedIndexChanged(object? sender, EventArgs e)
        {
            CambiarLenguaje();
        }

        private void btnAgregar_Click(object? sender, EventArgs e)
        {
            AgregarElemento();
        }

        private void btnDupElemento_Click(object? sender, EventArgs e)
        {
            DuplicarElemento();
        }

        private void btnElimElemento_Click(object? sender, EventArgs e)
        {
            EliminarElemento();
        }

        private void btnAtras_Click(object? sender, EventArgs e)
        {
            MoverElemento(-1);
        }

        private void btnFrente_Click(object? sender, EventArgs e)
        {
            MoverElemento(1);
        }

        private void btnCentrarH_Click(object? sender, EventArgs e)
        {
            CentrarElemento(true);
        }

        private void btnCentrarV_Click(object? sender, EventArgs e)
        {
            CentrarElemento(false);
        }

        private void btnImagen_Click(object? sender, EventArgs e)
        {
            ElegirImagen();
        }

        private void btnQuitarImagen_Click(object? sender, EventArgs e)
        {
            QuitarImagen();
        }

        private void btnGuardar_Click(object? sender, EventArgs e)
        {
            Guardar();
        }

        private void btnCancelar_Click(object? sender, EventArgs e)
        {
            Close();
        }

        private void lstElementos_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // SincronizarLista sets the list index itself under _cargando; without this guard that
            // would call Seleccionar again and bounce back through lienzo_SeleccionCambiada. An
            // index of -1 or one outside Elementos clears the selection.
            if (_cargando) return;
            int i = _lstElementos.SelectedIndex;
            _lienzo.Seleccionar(i >= 0 && i < _plantilla.Elementos.Count ? _plantilla.Elementos[i] : null);
        }

        /// <summary>
        /// Canvas is the source of the selection: the list follows it, and its own change event is
        /// muted inside SincronizarLista.
        /// </summary>
        private void lienzo_SeleccionCambiada(object? sender, EventArgs e)
        {
            SincronizarLista();
            CargarPropiedades();
        }

        /// <summary>
        /// Raised while dragging or resizing on the canvas, so only the four geometry spins need
        /// refreshing.
        /// </summary>
        private void lienzo_PlantillaModificada(object? sender, EventArgs e)
        {
            CargarGeometria();
        }

        private void spZoom_EditValueChanged(object? sender, EventArgs e)
        {
            // CargarTodo copies the canvas zoom into this spin under _cargando, so the guard stops
            // that load from writing the same value back.
            if (_cargando) return;
            _lienzo.Zoom = (float)_spZoom.Value;
            _lienzo.Invalidate();
        }

        private void chkRejilla_CheckedChanged(object? sender, EventArgs e)
        {
            _lienzo.Rejilla = _chkRejilla.Checked;
            _lienzo.Invalidate();
        }

        private void chkIman_CheckedChanged(object? sender, EventArgs e)
        {
            // Passes a 0.5 mm step when the box is checked and 0 when it is not.
            _lienzo.PasoImanMm = _chkIman.Checked ? 0.5f : 0f;
        }

        /// <summary>Foto de muestra para el lienzo: fondo claro con una silueta,
        /// para que la credencial se vea como quedará.</summary>
        private static byte[] MuestraFoto()
        {
            // A 90 x 120 px bitmap: the head ellipse starts at x=27 with width 36, so it is
            // centred on x=45; the body starts at x=12 with width 66, also centred on 45. The body
            // reaches y=64+70=134, past the 120 px edge, so only its top half shows, like
            // shoulders.
            using var bmp = new Bitmap(90, 120);
            using (var g = Graphics.FromImage(bmp))
            using (var fondo = new SolidBrush(Color.Gainsboro))
            using (var figura = new SolidBrush(Color.Gray))
            {
                g.FillRectangle(fondo, 0, 0, 90, 120);
                g.FillEllipse(figura, 27, 18, 36, 40);
                g.FillEllipse(figura, 12, 64, 66, 70);
            }
            // Encoded as PNG bytes because the canvas data takes the photo as a byte array.
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>
        /// Makes a combo list-only, so the NuevaPlantilla type prompt can only return one of the
        /// three type constants.
        /// </summary>
        private static void SoloLista(ComboBoxEdit combo)
        {
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            combo.Properties.ShowDropDown = DevExpress.XtraEditors.Controls.ShowDropDown.SingleClick;
        }

        /// <summary>
        /// dec sets both the integer/float mode and the format, for example dec 0 gives "N0" on an
        /// integer spin and dec 2 gives "N2"; display and edit use the same format so the value
        /// does not change look when focused.
        /// </summary>
        private static void ConfigurarSpin(SpinEdit sp, decimal min, decimal max, decimal inc, int dec)
        {
            sp.Properties.MinValue = min;
            sp.Properties.MaxValue = max;
            sp.Properties.Increment = inc;
            sp.Properties.IsFloatValue = dec > 0;
            var formato = "N" + dec.ToString();
            sp.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            sp.Properties.DisplayFormat.FormatString = formato;
            sp.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            sp.Properties.EditFormat.FormatString = formato;
            sp.Height = 20;
        }

        /// <summary>Familias de fuente INSTALADAS en la máquina: el usuario elige
        /// de una lista real, sin riesgo de cargar una fuente que no existe.</summary>
        private static object[] FamiliasDisponibles()
        {
            // Names are de-duplicated and sorted alphabetically; if enumerating installed fonts
            // throws, three common family names are offered instead.
            try
            {
                return System.Drawing.FontFamily.Families
                    .Select(f => f.Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .Cast<object>()
                    .ToArray();
            }
            catch
            {
                return new object[] { "Arial", "Tahoma", "Segoe UI" }; // red de seguridad
            }
        }

        // ================= Estado =================

        private void CargarTodo()
        {
            // Order matters: _plantilla must be set before CargarImpresoras, which reads its
            // printer, and before CargarPlantillas, which looks up its index. Both run under
            // _cargando so that their SelectedIndex changes do not save anything back.
            _cargando = true;
            try
            {
                _cfg = EtiquetaConfig.Cargar();
                _plantilla = _cfg.Actual();
                CargarImpresoras();
                CargarPlantillas();
                _lienzo.Plantilla = _plantilla;
                // The zoom spin starts from the canvas's own zoom value, so the first value shown
                // matches what is drawn.
                _spZoom.Value = (decimal)_lienzo.Zoom;
                CargarMedidas();
                SincronizarLista();
            }
            finally
            {
                _cargando = false;
            }
            // Selecting only after the flag is lowered lets the canvas selection event fill the
            // list and properties normally. CargarPropiedades still runs next, so with no elements
            // the property controls are left disabled.
            if (_plantilla.Elementos.Count > 0) _lienzo.Seleccionar(_plantilla.Elementos[0]);
            CargarPropiedades();
            _lienzo.Invalidate();
        }

        private void CargarImpresoras()
        {
            // Cleared first because this also runs on every template switch.
            _cmbImpresora.Properties.Items.Clear();
            try
            {
                // Listing printers can throw; the error is only logged and the combo keeps
                // whatever was added so far.
                foreach (string nombre in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    _cmbImpresora.Properties.Items.Add(nombre);
                }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[FrmDisenioEtiqueta] impresoras: " + ex.Message);
            }

            // Se busca primero el nombre resuelto en esta máquina y luego el
            // guardado tal cual.
            string guardada = _plantilla.Impresora ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(guardada))
            {
                // The stored name is first passed through the resolver to get the name as this
                // machine shows it; the raw stored name is tried only if that is not in the list.
                string visible = Helpers.PrinterResolver.ResolverImpresora(guardada);
                int idx = _cmbImpresora.Properties.Items.IndexOf(visible);
                if (idx < 0) idx = _cmbImpresora.Properties.Items.IndexOf(guardada);
                if (idx >= 0)
                {
                    _cmbImpresora.SelectedIndex = idx;
                    return;
                }
                // When the printer is not installed, its name stays as free text, so a later
                // GuardarImpresora writes it back instead of losing it.
                _cmbImpresora.EditValue = guardada; // impresora ausente: se conserva
                return;
            }

            // Sin impresora guardada: se propone la que tenga Windows como predeterminada.
            try
            {
                // With no stored printer: the Windows default is used if it is listed; otherwise
                // the first item is used; with an empty list nothing is selected.
                string predet = new System.Drawing.Printing.PrinterSettings().PrinterName;
                int idx = _cmbImpresora.Properties.Items.IndexOf(predet);
                if (idx < 0 && _cmbImpresora.Properties.Items.Count > 0) idx = 0;
                if (idx >= 0) _cmbImpresora.SelectedIndex = idx;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug("[FrmDisenioEtiqueta] impresora default: " + ex.Message);
            }
        }

        private void CargarPlantillas()
        {
            // Items are added in _cfg.Plantillas order, so CambiarPlantilla can map a combo index
            // straight back to the list; a template not found falls back to index 0.
            _cmbPlantilla.Properties.Items.Clear();
            foreach (var p in _cfg.Plantillas) _cmbPlantilla.Properties.Items.Add(p.Nombre);
            int idx = _cfg.Plantillas.IndexOf(_plantilla);
            _cmbPlantilla.SelectedIndex = idx >= 0 ? idx : 0;
            // Compared trimmed and case-insensitively: a roll name of "Rollo " matches a template
            // named "rollo".
            _chkRollo.Checked = !string.IsNullOrWhiteSpace(_cfg.PlantillaRollo)
                && string.Equals(_cfg.PlantillaRollo.Trim(), _plantilla.Nombre?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void CargarMedidas()
        {
            _spAncho.Value = (decimal)_plantilla.AnchoMm;
            _spAlto.Value = (decimal)_plantilla.AltoMm;
            _spOffsetX.Value = (decimal)_plantilla.OffsetXMm;
            _spOffsetY.Value = (decimal)_plantilla.OffsetYMm;
            // Clamped to at least 1 to match the quantity spin's minimum.
            _spCantidad.Value = Math.Max(1, _plantilla.CantidadDef);
            _chkMarco.Checked = _plantilla.MarcoEtiqueta;
            // The combo index is the enum value, so the language combo items must follow
            // EtiquetaLanguaje's declaration order.
            _cmbLenguaje.SelectedIndex = (int)_plantilla.Lenguaje;
            // El índice del combo es el DPI: 203→0, 300→1, 600→2.
            int d = EtiquetaComandos.DpiValido(_plantilla.Dpi);
            // After DpiValido, 600 or more maps to index 2, 300–599 to 1, and anything lower to 0.
            // AplicarMedidas maps these back to 600, 300 and 203.
            _cmbDpi.SelectedIndex = d >= 600 ? 2 : d >= 300 ? 1 : 0;
            // Clamped to the separation spin's 0–20 range before being assigned.
            _spSeparacion.Value = (decimal)Math.Clamp(_plantilla.SeparacionMm, 0f, 20f);
            // DPI applies only to direct printer languages, and gap separation only to EPL;
            // AplicarMedidas repeats these two rules whenever the language changes.
            _cmbDpi.Enabled = _plantilla.Lenguaje != EtiquetaLenguaje.WindowsDriver;
            _spSeparacion.Enabled = _plantilla.Lenguaje == EtiquetaLenguaje.Epl;
        }

        /// <summary>ZPL y EPL imprimen en rollo, una etiqueta a la vez: al cambiar a
        /// uno de ellos se ofrece quitar «varias por hoja».</summary>
        private void CambiarLenguaje()
        {
            if (_cargando) return;
            // A SelectedIndex of -1 falls back to the first enum value.
            var lenguaje = (EtiquetaLenguaje)Math.Max(0, _cmbLenguaje.SelectedIndex);
            if (lenguaje != EtiquetaLenguaje.WindowsDriver && _plantilla.ModoHoja)
            {
                var r = XtraMessageBox.Show(
                    $"Esta plantilla imprime VARIAS etiquetas por hoja, y {lenguaje} imprime en rollo, una a la vez.\n\n" +
                    "¿Quitar «varias por hoja» para imprimir en rollo?",
                    "Imprimir con " + lenguaje, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                // On No, the combo is put back under _cargando so this handler does not run again,
                // and the template keeps its language and sheet mode.
                if (r != DialogResult.Yes)
                {
                    _cargando = true;
                    try { _cmbLenguaje.SelectedIndex = (int)_plantilla.Lenguaje; }
                    finally { _cargando = false; }
                    return;
                }
                // On Yes, sheet mode is turned off first; AplicarMedidas then stores the new
                // language.
                _plantilla.ModoHoja = false;
            }
            AplicarMedidas();
        }

        private void SincronizarLista()
        {
            // The previous flag is restored instead of false because this also runs inside
            // CargarTodo with _cargando already set; resetting to false there would unmute
            // handlers too early.
            bool antes = _cargando;
            _cargando = true;
            try
            {
                _lstElementos.Items.Clear();
                // Rows follow Elementos order, so list index and element index are the same;
                // lstElementos_SelectedIndexChanged and PropiedadCambiada both rely on that.
                foreach (var el in _plantilla.Elementos) _lstElementos.Items.Add(el.Descripcion());
                int idx = Sel == null ? -1 : _plantilla.Elementos.IndexOf(Sel);
                _lstElementos.SelectedIndex = idx;
            }
            finally
            {
                _cargando = antes;
            }
        }

        // ================= Propiedades del elemento seleccionado =================

        private void CargarPropiedades()
        {
            // Each control assignment below fires its change event; without the flag,
            // PropiedadCambiada would write half-loaded values back into the element.
            _cargando = true;
            try
            {
                var el = Sel;
                bool hay = el != null;
                foreach (Control c in new Control[] {
                    _cmbCampo, _txtTexto, _txtPrefijo, _txtSufijo, _spX, _spY, _spAnchoEl, _spAltoEl,
                    _cmbFuente, _spPts, _chkNegrita, _chkCursiva, _cmbAlineacion, _cmbRotacion,
                    _spDecimales, _chkSinImpuestos, _chkAjustar, _chkVisible, _spNivel, _chkCantidad,
                    _chkExacto, _cmbSimbologia, _cmbOrigen, _chkTextoCodigo, _spGrosor, _btnImagen,
                    _btnQuitarImagen })
                    c.Enabled = hay;
                // Returning inside try still reaches the finally, so the flag is always lowered.
                if (el == null) return;

                // El índice del campo, por campo y por impuestos.
                int idx = Array.FindIndex(Campos, c => c.Campo == el.Campo && c.SinImpuestos == el.PrecioSinImpuestos);
                if (idx < 0) idx = Array.FindIndex(Campos, c => c.Campo == el.Campo);
                _cmbCampo.SelectedIndex = Math.Max(0, idx);

                _txtTexto.Text = el.Texto;
                _txtPrefijo.Text = el.Prefijo;
                _txtSufijo.Text = el.Sufijo;
                _spX.Value = (decimal)el.XMm;
                _spY.Value = (decimal)el.YMm;
                _spAnchoEl.Value = (decimal)el.AnchoMm;
                _spAltoEl.Value = (decimal)el.AltoMm;

                // A font that is not installed is shown as typed text, so the element keeps its
                // name instead of being switched to another font.
                int iFuente = _cmbFuente.Properties.Items.IndexOf(el.Fuente);
                if (iFuente >= 0) _cmbFuente.SelectedIndex = iFuente;
                else _cmbFuente.EditValue = el.Fuente;

                _spPts.Value = (decimal)el.FuentePts;
                _chkNegrita.Checked = el.Negrita;
                _chkCursiva.Checked = el.Cursiva;
                _cmbAlineacion.SelectedIndex = (int)el.Alineacion;
                // Integer division maps degrees to the four rotation entries: 270 gives 3 and 180
                // gives 2; 45 gives 0, and anything over 359 is capped at 3.
                _cmbRotacion.SelectedIndex = Math.Clamp(el.Rotacion / 90, 0, 3);
                _spDecimales.Value = (decimal)el.Decimales;
                _chkSinImpuestos.Checked = el.PrecioSinImpuestos;
                _chkAjustar.Checked = el.AjustarTexto;
                _chkVisible.Checked = el.Visible;
                // Level is raised to 1 to fit the spin minimum, so a stored 0 shows as 1 and is
                // written back as 1 on the next edit.
                _spNivel.Value = Math.Max(1, el.Nivel);
                _chkCantidad.Checked = el.MostrarCantidad;
                _chkExacto.Checked = el.SoloNivelExacto;
                _cmbSimbologia.SelectedIndex = (int)el.Simbologia;
                _cmbOrigen.SelectedIndex = (int)el.OrigenCodigo;
                _chkTextoCodigo.Checked = el.MostrarTextoCodigo;
                _spGrosor.Value = (decimal)el.GrosorMm;
                ActualizarHabilitados(el);
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>Sólo la geometría: se usa al mover o redimensionar con el mouse,
        /// cuando el resto de controles ya está en el valor del elemento.</summary>
        private void CargarGeometria()
        {
            // Values are rounded to two decimals, for example 12.3456 shows as 12.35, so dragging
            // does not push long fractions into the spins.
            if (Sel == null) return;
            _cargando = true;
            try
            {
                _spX.Value = (decimal)Math.Round(Sel.XMm, 2);
                _spY.Value = (decimal)Math.Round(Sel.YMm, 2);
                _spAnchoEl.Value = (decimal)Math.Round(Sel.AnchoMm, 2);
                _spAltoEl.Value = (decimal)Math.Round(Sel.AltoMm, 2);
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Enables only the controls that apply to the element's field and options; it is called
        /// again after every change because switching field or code options changes which ones
        /// apply.
        /// </summary>
        private void ActualizarHabilitados(EtiquetaElemento el)
        {
            bool texto = el.EsTexto();
            bool codigo = el.Campo == EtiquetaCampo.CodigoBarras || el.Campo == EtiquetaCampo.CodigoQR;
            bool grafica = el.Campo == EtiquetaCampo.Linea || el.Campo == EtiquetaCampo.Recuadro;
            bool precio = el.Campo == EtiquetaCampo.Precio || el.Campo == EtiquetaCampo.PrecioNivel
                || el.Campo == EtiquetaCampo.EscalaPrecios;
            bool nivel = el.Campo == EtiquetaCampo.PrecioNivel || el.Campo == EtiquetaCampo.EscalaPrecios;
            // Free text is typed for Texto, the date fields and Vigencia, and also for a barcode
            // or QR whose data source is Texto.
            _txtTexto.Enabled = el.Campo == EtiquetaCampo.Texto || el.Campo == EtiquetaCampo.Fecha
                || el.Campo == EtiquetaCampo.FechaIngreso || el.Campo == EtiquetaCampo.Vigencia
                || (codigo && el.OrigenCodigo == EtiquetaOrigenCodigo.Texto);
            _txtPrefijo.Enabled = texto;
            _txtSufijo.Enabled = texto;
            // El código legible se dibuja en la fuente y el tamaño del elemento, así
            // que esos controles también sirven al imprimirlo debajo del código.
            _cmbFuente.Enabled = _spPts.Enabled = _chkNegrita.Enabled = _chkCursiva.Enabled = _chkAjustar.Enabled =
                texto || (codigo && el.MostrarTextoCodigo);
            // Lines and boxes have no alignment; every other field does.
            _cmbAlineacion.Enabled = !grafica;
            // Decimales: precios y existencia.
            _spDecimales.Enabled = precio || el.Campo == EtiquetaCampo.Existencia
                || el.Campo == EtiquetaCampo.PrecioMaximo;
            _chkSinImpuestos.Enabled = precio;
            _spNivel.Enabled = el.Campo == EtiquetaCampo.PrecioNivel;
            _chkCantidad.Enabled = nivel;
            _chkExacto.Enabled = el.Campo == EtiquetaCampo.PrecioNivel;
            _cmbSimbologia.Enabled = _cmbOrigen.Enabled = _chkTextoCodigo.Enabled = codigo;
            _spGrosor.Enabled = grafica;
            _btnImagen.Enabled = el.Campo == EtiquetaCampo.ImagenFija;
            // Remove is enabled only when an image is actually stored, so it is disabled after
            // QuitarImagen empties it.
            _btnQuitarImagen.Enabled = el.Campo == EtiquetaCampo.ImagenFija
                && !string.IsNullOrEmpty(el.ImagenBase64);
        }

        private void ElegirImagen()
        {
            var el = Sel;
            // Only fixed-image elements take an uploaded picture; the button is also disabled for
            // the others.
            if (el == null || el.Campo != EtiquetaCampo.ImagenFija) return;
            using var dlg = new OpenFileDialog
            {
                Title = "Imagen de la etiqueta",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // A null result means the bytes are not a usable image; file read errors and
                // decoding errors land in the catch below as a warning.
                using var img = EtiquetaRenderer.AbrirImagen(File.ReadAllBytes(dlg.FileName));
                if (img == null)
                {
                    XtraMessageBox.Show("El archivo no es una imagen que se pueda abrir.", "Imagen",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Se reduce antes de guardarla para que la plantilla no crezca con
                // una imagen grande.
                el.ImagenBase64 = Convert.ToBase64String(EtiquetaRenderer.ImagenReducida(img, 600));
                ActualizarHabilitados(el);
                _lienzo.Invalidate();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo leer la imagen: " + ex.Message, "Imagen",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void QuitarImagen()
        {
            var el = Sel;
            if (el == null || el.Campo != EtiquetaCampo.ImagenFija) return;
            // An empty string means no image, which ActualizarHabilitados uses to disable the
            // remove button.
            el.ImagenBase64 = string.Empty;
            ActualizarHabilitados(el);
            _lienzo.Invalidate();
        }

        /// <summary>
        /// Shared handler for every property control: it copies all control values into the
        /// element, not only the one that changed, so every control must already hold the element's
        /// values (see CargarPropiedades).
        /// </summary>
        private void PropiedadCambiada(object? sender, EventArgs e)
        {
            if (_cargando || Sel == null) return;
            var el = Sel;
            int i = _cmbCampo.SelectedIndex;
            if (i >= 0 && i < Campos.Length)
            {
                el.Campo = Campos[i].Campo;
                // Sólo importa al campo de precio: «Precio» cobra con impuestos y
                // «Precio sin impuestos» lo desglosa. Cambiar a otro campo respeta
                // la casilla que haya quedado marcada.
                if (Campos[i].SinImpuestos)
                {
                    el.PrecioSinImpuestos = true;
                    // La casilla se lee más abajo: se marca para que no deshaga la elección.
                    if (sender == _cmbCampo && !_chkSinImpuestos.Checked)
                    {
                        _cargando = true;
                        try { _chkSinImpuestos.Checked = true; }
                        finally { _cargando = false; }
                    }
                }
                else if (sender == _cmbCampo && _chkSinImpuestos.Checked
                    && Array.Exists(Campos, c => c.Campo == Campos[i].Campo && c.SinImpuestos))
                {
                    // Elegir la entrada con impuestos de un precio desmarca la casilla.
                    _cargando = true;
                    try { _chkSinImpuestos.Checked = false; }
                    finally { _cargando = false; }
                }
            }
            // Disabled controls are copied too; they still hold the element's loaded values, so
            // unrelated settings survive a field change.
            el.Texto = _txtTexto.Text;
            el.Prefijo = _txtPrefijo.Text;
            el.Sufijo = _txtSufijo.Text;
            el.XMm = (float)_spX.Value;
            el.YMm = (float)_spY.Value;
            el.AnchoMm = (float)_spAnchoEl.Value;
            el.AltoMm = (float)_spAltoEl.Value;
            // A missing font value falls back to Arial.
            el.Fuente = _cmbFuente.EditValue?.ToString() ?? "Arial";
            el.FuentePts = (float)_spPts.Value;
            el.Negrita = _chkNegrita.Checked;
            el.Cursiva = _chkCursiva.Checked;
            el.Alineacion = (EtiquetaAlineacion)Math.Max(0, _cmbAlineacion.SelectedIndex);
            // Rotation index back to degrees, for example 3 gives 270; -1 gives 0.
            el.Rotacion = Math.Max(0, _cmbRotacion.SelectedIndex) * 90;
            el.Decimales = (int)_spDecimales.Value;
            el.PrecioSinImpuestos = _chkSinImpuestos.Checked;
            el.AjustarTexto = _chkAjustar.Checked;
            el.Visible = _chkVisible.Checked;
            el.Nivel = (int)_spNivel.Value;
            el.MostrarCantidad = _chkCantidad.Checked;
            el.SoloNivelExacto = _chkExacto.Checked;
            el.Simbologia = (EtiquetaSimbologia)Math.Max(0, _cmbSimbologia.SelectedIndex);
            el.OrigenCodigo = (EtiquetaOrigenCodigo)Math.Max(0, _cmbOrigen.SelectedIndex);
            el.MostrarTextoCodigo = _chkTextoCodigo.Checked;
            el.GrosorMm = (float)_spGrosor.Value;
            // The element is adjusted against the template before the list row and canvas are
            // refreshed.
            EtiquetaLayout.Normalizar(el, _plantilla);
            ActualizarHabilitados(el);

            // Refresca sólo el renglón, sin perder la selección.
            int idx = _plantilla.Elementos.IndexOf(el);
            if (idx >= 0 && idx < _lstElementos.ItemCount)
            {
                bool antes = _cargando;
                _cargando = true;
                try { _lstElementos.Items[idx] = el.Descripcion(); }
                finally { _cargando = antes; }
            }
            _lienzo.Invalidate();
        }

        /// <summary>Lee las medidas de la plantilla hacia el modelo y refresca el lienzo.</summary>
        private void AplicarMedidas()
        {
            // CargarMedidas sets these spins under _cargando, and this guard keeps that load from
            // writing them back.
            if (_cargando) return;
            _plantilla.AnchoMm = (float)_spAncho.Value;
            _plantilla.AltoMm = (float)_spAlto.Value;
            _plantilla.OffsetXMm = (float)_spOffsetX.Value;
            _plantilla.OffsetYMm = (float)_spOffsetY.Value;
            _plantilla.CantidadDef = (int)_spCantidad.Value;
            _plantilla.MarcoEtiqueta = _chkMarco.Checked;
            _plantilla.Lenguaje = (EtiquetaLenguaje)Math.Max(0, _cmbLenguaje.SelectedIndex);
            // Inverse of the CargarMedidas mapping: index 1 gives 300, index 2 gives 600, and
            // anything else gives 203.
            _plantilla.Dpi = _cmbDpi.SelectedIndex switch { 1 => 300, 2 => 600, _ => 203 };
            _plantilla.SeparacionMm = (float)_spSeparacion.Value;
            _cmbDpi.Enabled = _plantilla.Lenguaje != EtiquetaLenguaje.WindowsDriver;
            _spSeparacion.Enabled = _plantilla.Lenguaje == EtiquetaLenguaje.Epl;

            // After a size change all elements are normalized against the new template, then the
            // selected element's spins are reloaded so they show its current geometry.
            EtiquetaLayout.NormalizarTodos(_plantilla);
            CargarGeometria();
            _lienzo.Invalidate();
        }

        private void GuardarPlantillaRollo()
        {
            // The config keeps a single roll template name, so checking here replaces the previous
            // one and unchecking clears it.
            if (_cargando) return;
            // Una sola plantilla a la vez: la última marcada gana.
            _cfg.PlantillaRollo = _chkRollo.Checked ? _plantilla.Nombre : string.Empty;
        }

        private void GuardarImpresora()
        {
            // The chosen name is stored after NormalizarNombreBase; an empty combo stores an empty
            // string.
            if (_cargando) return;
            // Se guarda el nombre normalizado de la impresora elegida.
            _plantilla.Impresora = Helpers.PrinterResolver.NormalizarNombreBase(
                _cmbImpresora.EditValue?.ToString() ?? string.Empty);
        }

        // ================= Elementos =================

        private void AgregarElemento()
        {
            // With nothing chosen, index 0 (Texto libre) is used.
            int i = Math.Max(0, _cmbNuevo.SelectedIndex);
            // Item1 is the usable width, as CentrarElemento's (ancho, alto) deconstruction shows;
            // new elements span it from X=0.
            float ancho = EtiquetaLayout.AreaUtil(_plantilla).Item1;
            // Se apilan uno tras otro por debajo, para que no nazcan encimados.
            float y = _plantilla.Elementos.Count == 0 ? 0 : _plantilla.Elementos.Max(el => el.YMm + el.AltoMm) + 0.5f;
            var nuevo = EtiquetaElemento.Nuevo(Campos[i].Campo, 0, y, ancho);
            // El precio por defecto es CON impuestos —el mismo que cobra la caja—;
            // si se eligió «Precio sin impuestos», nace ya marcado.
            if (Campos[i].SinImpuestos) nuevo.PrecioSinImpuestos = true;
            EtiquetaLayout.Normalizar(nuevo, _plantilla);
            _plantilla.Elementos.Add(nuevo);
            SincronizarLista();
            _lienzo.Seleccionar(nuevo);
            _lienzo.Invalidate();
        }

        private void DuplicarElemento()
        {
            if (Sel == null) return;
            var copia = Sel.Clonar();
            // The copy is shifted 2 mm right and down so it does not hide exactly over the
            // original.
            copia.XMm += 2; copia.YMm += 2;
            EtiquetaLayout.Normalizar(copia, _plantilla);
            _plantilla.Elementos.Add(copia);
            SincronizarLista();
            _lienzo.Seleccionar(copia);
            _lienzo.Invalidate();
        }

        private void EliminarElemento()
        {
            if (Sel == null) return;
            _plantilla.Elementos.Remove(Sel);
            // After removal the last element becomes selected, or none when the list is empty;
            // CargarPropiedades then disables the controls in that case.
            _lienzo.Seleccionar(_plantilla.Elementos.LastOrDefault());
            SincronizarLista();
            CargarPropiedades();
            _lienzo.Invalidate();
        }

        private void MoverElemento(int delta)
        {
            if (Sel == null) return;
            int i = _plantilla.Elementos.IndexOf(Sel);
            int j = i + delta;
            // Swaps with the neighbouring element in Elementos (the list order); moving the first
            // one back or the last one forward does nothing.
            if (i < 0 || j < 0 || j >= _plantilla.Elementos.Count) return;
            (_plantilla.Elementos[i], _plantilla.Elementos[j]) = (_plantilla.Elementos[j], _plantilla.Elementos[i]);
            SincronizarLista();
            _lienzo.Invalidate();
        }

        private void CentrarElemento(bool horizontal)
        {
            if (Sel == null) return;
            // Example: a usable width of 60 and an element 40 wide gives X=10; an element 70 wide
            // would give -5, which is clamped to 0.
            var (ancho, alto) = EtiquetaLayout.AreaUtil(_plantilla);
            if (horizontal) Sel.XMm = Math.Max(0, (ancho - Sel.AnchoMm) / 2);
            else Sel.YMm = Math.Max(0, (alto - Sel.AltoMm) / 2);
            EtiquetaLayout.Normalizar(Sel, _plantilla);
            CargarGeometria();
            _lienzo.Invalidate();
        }

        // ================= Plantillas =================

        private void CambiarPlantilla()
        {
            // The combo index matches _cfg.Plantillas order because CargarPlantillas fills it in
            // that order.
            if (_cargando) return;
            int i = _cmbPlantilla.SelectedIndex;
            if (i < 0 || i >= _cfg.Plantillas.Count) return;
            _plantilla = _cfg.Plantillas[i];
            // The current template name changes in memory only; it is persisted by Guardar.
            _cfg.PlantillaActual = _plantilla.Nombre;
            _lienzo.Plantilla = _plantilla;
            // The old selection belongs to the previous template, so it is cleared before the
            // lists are refilled.
            _lienzo.Seleccionar(null);
            _cargando = true;
            try
            {
                // Loading under _cargando keeps the printer combo and roll checkbox from saving
                // their reloaded values into the new template.
                CargarMedidas(); CargarImpresoras();
                _chkRollo.Checked = !string.IsNullOrWhiteSpace(_cfg.PlantillaRollo)
                    && string.Equals(_cfg.PlantillaRollo.Trim(), _plantilla.Nombre?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            finally { _cargando = false; }
            SincronizarLista();
            CargarPropiedades();
            _lienzo.Invalidate();
        }

        private void NuevaPlantilla()
        {
            // Primero el tipo de etiqueta y luego el nombre; cada tipo arranca
            // con sus propios elementos.
            var combo = new ComboBoxEdit();
            SoloLista(combo);
            combo.Properties.Items.AddRange(new object[] { TipoArticulo, TipoCredencial, TipoLibre });
            var cfg = new DevExpress.XtraEditors.XtraInputBoxArgs { Caption = "Nueva plantilla",
                Prompt = "¿Qué se va a imprimir?", Editor = combo, DefaultResponse = TipoArticulo };
            object? resp = DevExpress.XtraEditors.XtraInputBox.Show(cfg);
            // A null response means the type prompt was cancelled.
            if (resp == null) return;
            string nombre = DevExpress.XtraEditors.XtraInputBox.Show("Nombre de la plantilla:",
                "Nueva plantilla", resp.ToString() == TipoCredencial ? "Credencial"
                    : resp.ToString() == TipoLibre ? "Etiqueta libre" : "Etiqueta nueva");
            // An empty or cancelled name aborts without creating anything.
            if (string.IsNullOrWhiteSpace(nombre)) return;
            string limpio = nombre.Trim();
            EtiquetaPlantilla nueva = resp.ToString() == TipoCredencial
                ? EtiquetaPlantilla.NuevaCredencial(limpio)
                : resp.ToString() == TipoLibre
                    ? EtiquetaPlantilla.NuevaLibre(limpio, 60, 30)
                    : EtiquetaPlantilla.Nueva(limpio, 60, 30);
            // The form continues with the instance Agregar returns, not the one it built.
            _plantilla = _cfg.Agregar(nueva);
            RefrescarPlantillaActual();
        }

        private void DuplicarPlantilla()
        {
            var copia = _plantilla.Clonar();
            // The copy keeps the original name; the form continues with whatever instance Agregar
            // returns.
            copia.Nombre = _plantilla.Nombre;
            _plantilla = _cfg.Agregar(copia);
            RefrescarPlantillaActual();
        }

        private void RenombrarPlantilla()
        {
            string nombre = DevExpress.XtraEditors.XtraInputBox.Show("Nuevo nombre:", "Renombrar plantilla", _plantilla.Nombre);
            if (string.IsNullOrWhiteSpace(nombre)) return;
            // Finding the same object is allowed, so a template can be renamed to a different
            // capitalization of its own name.
            var repetida = _cfg.Obtener(nombre);
            if (repetida != null && !ReferenceEquals(repetida, _plantilla))
            {
                XtraMessageBox.Show("Ya existe una plantilla con ese nombre.", "Nombre repetido",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Worked out before the rename, because afterwards the stored roll name would no
            // longer match the template.
            bool eraRollo = !string.IsNullOrWhiteSpace(_cfg.PlantillaRollo)
                && string.Equals(_cfg.PlantillaRollo.Trim(), _plantilla.Nombre?.Trim(), StringComparison.OrdinalIgnoreCase);
            _plantilla.Nombre = nombre.Trim();
            // Sin traspasar la marca de rollo, renombrar dejaría a las etiquetas
            // de rollo sin su plantilla.
            if (eraRollo) _cfg.PlantillaRollo = _plantilla.Nombre;
            _cfg.PlantillaActual = _plantilla.Nombre;
            RefrescarPlantillaActual();
        }

        private void EliminarPlantilla()
        {
            // At least one template must remain, so _cfg.Actual() always has something to return
            // after deletion.
            if (_cfg.Plantillas.Count <= 1)
            {
                XtraMessageBox.Show("Debe quedar al menos una plantilla.", "No se puede eliminar",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (XtraMessageBox.Show($"¿Eliminar la plantilla \"{_plantilla.Nombre}\"?", "Confirmar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _cfg.Eliminar(_plantilla.Nombre);
            // Deletion is by name, then the config's current template becomes the one being
            // edited.
            _plantilla = _cfg.Actual();
            RefrescarPlantillaActual();
        }

        private void RefrescarPlantillaActual()
        {
            // Combo, measures and canvas are reloaded under the flag so none of their events write
            // back; the first element is selected afterwards, or none if there are no elements.
            _cargando = true;
            try
            {
                CargarPlantillas();
                CargarMedidas();
                _lienzo.Plantilla = _plantilla;
            }
            finally
            {
                _cargando = false;
            }
            _lienzo.Seleccionar(_plantilla.Elementos.FirstOrDefault());
            SincronizarLista();
            CargarPropiedades();
            _lienzo.Invalidate();
        }

        // ================= Disposición en hoja =================

        private void ConfigurarHoja()
        {
            // The sheet layout dialog gets this same template instance to edit.
            using var dlg = new FrmConfigHojaEtiquetas(_plantilla);
            dlg.ShowDialog(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The renderer cache is cleared whenever the form closes, whether or not anything was
            // saved.
            EtiquetaRenderer.LimpiarCache();
        }

        // ================= Guardado =================

        private void Guardar()
        {
            // Printer and measures are copied from the controls first, so values still sitting in
            // the controls reach the template before _cfg.Guardar writes everything and the form
            // closes.
            GuardarImpresora();
            AplicarMedidas();
            _cfg.PlantillaActual = _plantilla.Nombre;
            _cfg.Guardar();
            XtraMessageBox.Show("Diseño de etiqueta guardado correctamente.", "Guardado",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }
}
