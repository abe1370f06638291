/*
 * A modal editor for the photos of one article, keyed by the article id, with five fixed slots.
 * Every action (load from file, paste, remove, mark as main) writes straight through
 * ArticulosImagenesService and then reloads all slots from it, so the in-memory fields only mirror
 * what the last reload returned. RecargarDesdeBD fills _slotBytes and _slotPrincipal, and
 * RefrescarGaleria redraws the preview, thumbnails, captions, summary and button states from those
 * fields plus _slotSel. Editar reports through _huboCambios whether any service write returned
 * without an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Articulos
{
    /// <summary>
    /// Editor de fotos de un artículo: galería de hasta 5 fotos. En cada slot se puede cargar una
    /// foto desde archivo, pegar desde el portapapeles, quitar, o marcarla como la principal
    /// (la que se ve en listas, búsqueda y POS).
    /// </summary>
    public sealed partial class FrmEditarFotosArticulo : XtraForm
    {
        /// <summary>
        /// Bounds the arrays and every index check; slot numbers sent to the service are index + 1,
        /// so they run from 1 to 5.
        /// </summary>
        private const int SLOTS = 5;
        private const string TituloMensajes = "Fotos del artículo";

        private readonly int _idArticulo;
        private readonly string _titulo;
        /// <summary>
        /// One entry per slot, where index = service slot − 1 and null means empty; only
        /// RecargarDesdeBD fills it.
        /// </summary>
        private readonly byte[][] _slotBytes = new byte[SLOTS][];
        private PictureEdit[] _thumbs = Array.Empty<PictureEdit>();
        private LabelControl[] _thumbCaps = Array.Empty<LabelControl>();

        /// <summary>
        /// Zero-based selected slot; starts at 0 and is only changed by SeleccionarSlot, which
        /// keeps it within 0..4, so it can index _slotBytes directly.
        /// </summary>
        private int _slotSel;
        /// <summary>
        /// Reset to 0 on each reload, so when no row is marked Principal the summary still names
        /// slot 1 as main.
        /// </summary>
        private int _slotPrincipal;
        /// <summary>
        /// Set only after a service call returns without throwing and never reset, so one success
        /// followed by failures still yields true.
        /// </summary>
        private bool _huboCambios;

        /// <summary>
        /// Private, so callers must go through Editar.
        /// </summary>
        private FrmEditarFotosArticulo(int idArticulo, string titulo)
        {
            // Must run before ConfigurarUi, which reads the designer controls.
            InitializeComponent();
            _idArticulo = idArticulo;
            _titulo = titulo;
            ConfigurarUi();
        }

        /// <summary>Abre el editor. Devuelve true si se hicieron cambios (para refrescar la cuadrícula, POS, etc.).</summary>
        public static bool Editar(IWin32Window owner, int idArticulo, string tituloArticulo = null)
        {
            // Non-positive ids return false without opening the form.
            if (idArticulo <= 0) return false;
            using (var frm = new FrmEditarFotosArticulo(idArticulo, tituloArticulo))
            {
                // Blocks until the form closes; the flag is read before the using block disposes
                // the form.
                frm.ShowDialog(owner);
                return frm._huboCambios;
            }
        }

        // ---------------------------------------------------------------------
        // UI
        // ---------------------------------------------------------------------

        private void ConfigurarUi()
        {
            Text = string.IsNullOrWhiteSpace(_titulo) ? "Gestionar fotos del artículo" : "Fotos — " + _titulo;

            pic.Properties.Appearance.BackColor = TemaTouch.Panel2;

            // Array order maps thumbnail position to slot index; picFoto_MouseUp relies on this
            // through Array.IndexOf.
            _thumbs = new[] { picFoto1, picFoto2, picFoto3, picFoto4, picFoto5 };
            _thumbCaps = new[] { lblFoto1, lblFoto2, lblFoto3, lblFoto4, lblFoto5 };

            // Draws an all-empty gallery; real data arrives when Load calls RecargarDesdeBD.
            RefrescarGaleria();
        }

        private void FrmEditarFotosArticulo_Load(object sender, EventArgs e)
        {
            RecargarDesdeBD();
        }

        // Acciones (nombres del Designer)
        private void btnCargar_Click(object sender, EventArgs e) => SlotCargarDesdeArchivo();
        private void btnPegar_Click(object sender, EventArgs e) => SlotPegar();
        private void btnQuitar_Click(object sender, EventArgs e) => SlotQuitar();
        private void btnPrincipal_Click(object sender, EventArgs e) => MarcarSlotPrincipal();
        private void btnVerGrande_Click(object sender, EventArgs e) => VerGaleriaFullRes();
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// All five thumbnails share this handler, so the sender's position in _thumbs identifies
        /// the slot.
        /// </summary>
        private void picFoto_MouseUp(object sender, MouseEventArgs e)
        {
            if (sender is not PictureEdit pe) return;
            int idx = Array.IndexOf(_thumbs, pe);
            if (idx >= 0) SeleccionarSlot(idx);
        }

        /// <summary>
        /// Frees the images that SetImagen created on each refresh and that are still held by the
        /// preview and thumbnails.
        /// </summary>
        private void FrmEditarFotosArticulo_FormClosed(object sender, FormClosedEventArgs e)
        {
            DisposeImagen(pic);
            foreach (var t in _thumbs) DisposeImagen(t);
        }

        // ---------------------------------------------------------------------
        // Acciones de cada slot
        // ---------------------------------------------------------------------

        /// <summary>Carga en la miniatura seleccionada una imagen elegida desde el disco.</summary>
        private void SlotCargarDesdeArchivo()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Seleccionar imagen del artículo";
                dlg.Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|Todos los archivos|*.*";
                // Cancelling leaves the slot untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    ArticulosImagenesService.Guardar(_idArticulo, _slotSel + 1, bytes);
                    _huboCambios = true;
                    // Reloading after the write keeps the arrays in line with what the service now
                    // returns.
                    RecargarDesdeBD();
                }
                catch (Exception ex)
                {
                    ErroresUi.Mostrar(this, "FrmEditarFotosArticulo.Cargar", "No se pudo cargar la foto.", ex,
                        $"IdArticulo={_idArticulo}; Lugar={_slotSel + 1}");
                }
            }
        }

        /// <summary>Guarda en el slot una imagen del portapapeles de Windows (Ctrl+C sobre una imagen).</summary>
        private void SlotPegar()
        {
            try
            {
                // A missing image is reported as information, not as an error.
                if (!Clipboard.ContainsImage())
                {
                    XtraMessageBox.Show(this, "No hay una imagen copiada para pegar.",
                        TituloMensajes, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using (var img = Clipboard.GetImage())
                {
                    if (img == null) return;
                    // Re-encodes the clipboard bitmap in memory, so pasted photos are always sent
                    // as PNG bytes whatever their source.
                    using var ms = new MemoryStream();
                    // PNG: conserva transparencia y calidad.
                    img.Save(ms, ImageFormat.Png);
                    ArticulosImagenesService.Guardar(_idArticulo, _slotSel + 1, ms.ToArray());
                    _huboCambios = true;
                    RecargarDesdeBD();
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEditarFotosArticulo.Pegar", "No se pudo pegar la foto.", ex,
                    $"IdArticulo={_idArticulo}; Lugar={_slotSel + 1}");
            }
        }

        private void SlotQuitar()
        {
            int i = _slotSel;
            // An empty slot is ignored silently; RefrescarGaleria already disables the button in
            // that case.
            if (!TieneFoto(i)) return;
            if (XtraMessageBox.Show(this, $"¿Quitar la foto {i + 1}?", "Quitar foto",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                ArticulosImagenesService.EliminarSlot(_idArticulo, i + 1);
                _huboCambios = true;
                RecargarDesdeBD();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEditarFotosArticulo.Quitar", "No se pudo quitar la foto.", ex,
                    $"IdArticulo={_idArticulo}; Lugar={_slotSel + 1}");
            }
        }

        private void MarcarSlotPrincipal()
        {
            int i = _slotSel;
            // Unlike SlotQuitar, an empty slot gets an explanation rather than silence.
            if (!TieneFoto(i))
            {
                XtraMessageBox.Show(this, "Esa miniatura no tiene foto. Cargue una imagen antes de hacerla principal.",
                    "Foto principal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                ArticulosImagenesService.MarcarPrincipal(_idArticulo, i + 1);
                _huboCambios = true;
                RecargarDesdeBD();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmEditarFotosArticulo.MarcarPrincipal", "No se pudo hacer principal la foto.", ex,
                    $"IdArticulo={_idArticulo}; Lugar={_slotSel + 1}");
            }
        }

        /// <summary>
        /// Opens the viewer for the same article; it does not touch _huboCambios.
        /// </summary>
        private void VerGaleriaFullRes() => FrmVisorImagenesArticulo.Mostrar(this, _idArticulo, _titulo);

        // ---------------------------------------------------------------------
        // Estado de slots / datos
        // ---------------------------------------------------------------------

        private bool TieneFoto(int i)
            => i >= 0 && i < SLOTS && _slotBytes[i] != null && _slotBytes[i].Length > 0;

        private void SeleccionarSlot(int idx)
        {
            // Out-of-range indexes are ignored, keeping _slotSel valid.
            if (idx < 0 || idx >= SLOTS) return;
            _slotSel = idx;
            RefrescarGaleria();
        }

        /// <summary>Recarga los slots del artículo (imágenes a tamaño completo) y redibuja.</summary>
        private void RecargarDesdeBD()
        {
            // Clearing first means slots the service does not return come out empty.
            for (int i = 0; i < SLOTS; i++) _slotBytes[i] = null;
            _slotPrincipal = 0;

            try
            {
                foreach (var s in ArticulosImagenesService.ListarDeArticulo(_idArticulo))
                {
                    // Service slots are 1-based; rows outside 1..5, e.g. slot 0 or 6, are skipped.
                    int i = s.Slot - 1;
                    if (i < 0 || i >= SLOTS) continue;
                    // Aquí mostramos el tamaño completo (la ficha grande) en lugar de la miniatura.
                    _slotBytes[i] = (s.Full != null && s.Full.Length > 0) ? s.Full : null;
                    // If several rows are marked Principal, the last one listed wins.
                    if (s.Principal) _slotPrincipal = i;
                }
            }
            catch (Exception ex)
            {
                // On failure, slots read before the exception keep their bytes, the rest stay
                // null, and the gallery is still redrawn below.
                ErroresUi.Mostrar(this, "FrmEditarFotosArticulo.Recargar", "No se pudieron leer las fotos del artículo.", ex,
                    $"IdArticulo={_idArticulo}");
            }

            RefrescarGaleria();
        }

        private void RefrescarGaleria()
        {
            // Panel grande: el slot seleccionado.
            SetImagen(pic, _slotBytes[_slotSel]);

            // Bounded by _thumbs.Length as well, since this runs from ConfigurarUi right after the
            // arrays are set.
            for (int i = 0; i < SLOTS && i < _thumbs.Length; i++)
            {
                bool tiene = TieneFoto(i);
                SetImagen(_thumbs[i], _slotBytes[i]);

                // Resaltado del slot seleccionado.
                _thumbs[i].Properties.BorderStyle = (i == _slotSel)
                    ? DevExpress.XtraEditors.Controls.BorderStyles.HotFlat
                    : DevExpress.XtraEditors.Controls.BorderStyles.Simple;

                string cap = $"Foto {i + 1}";
                // Example: slot index 2 is main and has a photo → "★ 3 (principal)"; empty index 1
                // → "2 (vacía)"; any other filled slot keeps "Foto n".
                if (i == _slotPrincipal && tiene) cap = $"★ {i + 1} (principal)";
                else if (!tiene) cap = $"{i + 1} (vacía)";
                _thumbCaps[i].Text = cap;
                // Only the main slot that actually has a photo gets the accent colour;
                // UseForeColor must be set for the colour to apply.
                _thumbCaps[i].Appearance.ForeColor = (i == _slotPrincipal && tiene) ? TemaTouch.Acento : TemaTouch.TextoTenue;
                _thumbCaps[i].Appearance.Options.UseForeColor = true;
            }

            int cuantas = _slotBytes.Count(b => b != null && b.Length > 0);
            // Example: slot 2 selected, three photos, main at index 3 → "Foto 2 de 5 · 3 cargadas
            // · principal: la 4".
            lblResumenFotos.Text = cuantas == 0
                ? $"Foto {_slotSel + 1} de {SLOTS} · el artículo no tiene fotos cargadas"
                : $"Foto {_slotSel + 1} de {SLOTS} · {cuantas} {(cuantas == 1 ? "cargada" : "cargadas")} · principal: la {_slotPrincipal + 1}";

            // Remove and make-main only make sense on a filled slot.
            bool tieneSel = TieneFoto(_slotSel);
            btnPrincipal.Enabled = tieneSel;
            btnQuitar.Enabled = tieneSel;
        }

        /// <summary>Pone un PictureEdit sobre los bytes y libera la imagen anterior (sin crash de GDI).</summary>
        private static void SetImagen(PictureEdit pe, byte[] bytes)
        {
            // The new image is assigned before the old one is disposed, so the control never shows
            // a disposed image; errors while disposing are swallowed.
            var viejo = pe.Image;
            pe.Image = ArticulosImagenesService.AImage(bytes);
            try { viejo?.Dispose(); } catch { }
        }

        private static void DisposeImagen(PictureEdit pe)
        {
            var viejo = pe.Image;
            // Detaches the image from the control before disposing it, for the same reason as
            // SetImagen.
            pe.Image = null;
            try { viejo?.Dispose(); } catch { }
        }
    }
}
