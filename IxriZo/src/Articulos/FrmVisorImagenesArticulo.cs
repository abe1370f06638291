/*
 * Shows an article's photos in a modal window. Mostrar reads the slots, and on a read error or an
 * empty list it only shows a message. Otherwise it opens the form, which builds every thumbnail
 * and full image once, all indexed by the slot's position in _slots. Thumbnail clicks and arrow
 * keys all go through Seleccionar, which updates the large picture, the info label and the
 * highlighted border. On close, the images are detached from their controls before being disposed.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Ventas;
using static IxriZo.Articulos.ArticulosImagenesService;

namespace IxriZo.Articulos;

/// <summary>
/// Mini visor de las fotos de un artículo. Maximizable, con miniaturas y navegación.
/// </summary>
public sealed class FrmVisorImagenesArticulo : XtraForm
{
    /// <summary>
    /// The order of this list sets the index shared by _imagenesFull, each thumbnail's Tag and its
    /// position in flpMiniaturas.
    /// </summary>
    private readonly List<ImagenSlot> _slots;
    private Image[] _imagenesFull = Array.Empty<Image>();
    /// <summary>
    /// Holds only the non-null thumbnails, so its positions need not match slot indices; it is kept
    /// just so they can be disposed on close.
    /// </summary>
    private readonly List<Image>   _miniaturas  = new();
    /// <summary>
    /// Stays at -1 until the first Seleccionar; arrow navigation computes from it modulo the slot
    /// count.
    /// </summary>
    private int _idx = -1;

    public static void Mostrar(IWin32Window? owner, int idArticulo, string? tituloArticulo = null)
    {
        List<ImagenSlot> slots;
        // If the read fails, the error is shown and the form never opens.
        try { slots = ListarDeArticulo(idArticulo); }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(owner, "FrmVisorImagenesArticulo.Mostrar",
                "No se pudieron leer las fotos del artículo.", ex, $"IdArticulo={idArticulo}");
            return;
        }
        if (slots.Count == 0)
        {
            XtraMessageBox.Show(owner, "Este artículo no tiene fotos.",
                "Fotos del artículo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The using disposes the form once the modal dialog returns.
        using var frm = new FrmVisorImagenesArticulo(slots, tituloArticulo);
        frm.ShowDialog(owner);
    }

    private FrmVisorImagenesArticulo(List<ImagenSlot> slots, string? titulo)
    {
        InitializeComponent();
        _slots = slots ?? new List<ImagenSlot>();
        if (!string.IsNullOrWhiteSpace(titulo)) Text = "Fotos — " + titulo;
        ConfigurarUi();
    }

    /// <summary>
    /// Colores del tema: la foto sobre <c>Fondo</c> y la tira de miniaturas sobre <c>Panel2</c>. Después construye
    /// las miniaturas y selecciona la foto principal (o la primera).
    /// </summary>
    private void ConfigurarUi()
    {
        pic.Properties.Appearance.BackColor = TemaTouch.Fondo;
        flpMiniaturas.BackColor             = TemaTouch.Panel2;

        ConstruirMiniaturas();
        // FindIndex gives -1 when no slot is principal, which falls back to the first photo;
        // Mostrar has already ensured there is at least one.
        var ini = _slots.FindIndex(s => s.Principal);
        Seleccionar(ini < 0 ? 0 : ini);
    }

    /// <summary>Construye las miniaturas y guarda la foto completa de cada slot, una sola vez.</summary>
    private void ConstruirMiniaturas()
    {
        _imagenesFull = new Image[_slots.Count];
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = _slots[i];
            // The full image is stored at the same index as the slot, so Seleccionar can fetch it
            // directly.
            var full = AImage(slot.Full);
            _imagenesFull[i] = full;

            var mini = AImage(slot.Mini);
            if (mini != null) _miniaturas.Add(mini);

            var pe = new PictureEdit
            {
                Width = 108, Height = 108, Margin = new Padding(4), Tag = i,
            };
            pe.Properties.SizeMode     = PictureSizeMode.Zoom;
            pe.Properties.ShowMenu     = false;
            pe.Properties.Appearance.BackColor = TemaTouch.Panel;
            pe.Properties.BorderStyle  = BorderStyles.Simple;
            pe.Properties.NullText     = " ";
            pe.Image                   = mini ?? full; // sin miniatura, la completa reducida en pantalla
            pe.Cursor                  = Cursors.Hand;
            pe.ToolTip                 = slot.Principal ? $"Foto {slot.Slot} (principal)" : $"Foto {slot.Slot}";
            pe.MouseUp                += Miniatura_MouseUp;
            flpMiniaturas.Controls.Add(pe);
        }
    }

    private void Miniatura_MouseUp(object? sender, MouseEventArgs e)
    {
        if (sender is Control c && c.Tag is int idx) Seleccionar(idx);
    }

    // Esc cierra; ← → navegan entre las fotos.
    private void FrmVisorImagenesArticulo_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            return;
        }
        // This guard avoids a modulo by zero in the navigation below.
        if (_slots.Count == 0) return;

        if (e.KeyCode is Keys.Right or Keys.PageDown)
        {
            Seleccionar((_idx + 1) % _slots.Count);
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Left or Keys.PageUp)
        {
            // Adding the count keeps the result non-negative, e.g. with 3 photos at index 0:
            // (0-1+3)%3 = 2, which wraps to the last photo.
            Seleccionar((_idx - 1 + _slots.Count) % _slots.Count);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Suelta las imágenes al cerrar: tanto las completas que genera <see cref="ArticulosImagenesService.AImage"/>
    /// como las miniaturas.
    /// </summary>
    private void FrmVisorImagenesArticulo_FormClosed(object? sender, System.Windows.Forms.FormClosedEventArgs e)
    {
        // The controls let go of the images first, so nothing still points at an image after it is
        // disposed below.
        pic.Image = null;
        foreach (Control c in flpMiniaturas.Controls)
            if (c is PictureEdit pe) pe.Image = null;
        foreach (var img in _imagenesFull)
            try { img?.Dispose(); } catch { /* best effort */ }
        foreach (var img in _miniaturas)
            try { img.Dispose(); } catch { /* best effort */ }
        // Resetting to an empty array makes a second close pass a no-op.
        _imagenesFull = Array.Empty<Image>();
        _miniaturas.Clear();
    }

    private void Seleccionar(int idx)
    {
        // Out-of-range indices are ignored and leave the current selection unchanged.
        if (idx < 0 || idx >= _slots.Count) return;
        _idx = idx;
        // If the full-image array is shorter than the slot list, the picture is cleared and pic
        // shows its NullText.
        pic.Image = idx < _imagenesFull.Length ? _imagenesFull[idx] : null;

        var slot = _slots[idx];
        lblInfo.Text = $"Foto {idx + 1} de {_slots.Count}" + (slot.Principal ? "  ·  ★ principal" : "")
                     + "   —   clic en una miniatura o ← → para navegar · maximice para ver en grande";

        // resalta la miniatura seleccionada
        for (var i = 0; i < flpMiniaturas.Controls.Count; i++)
            if (flpMiniaturas.Controls[i] is PictureEdit p)
                p.Properties.BorderStyle = i == idx ? BorderStyles.HotFlat : BorderStyles.Simple;
    }

    protected override void Dispose(bool disposing)
    {
        // components holds designer-created components, if any; the images are released separately
        // in FormClosed.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.pic = new DevExpress.XtraEditors.PictureEdit();
        this.lblInfo = new DevExpress.XtraEditors.LabelControl();
        this.flpMiniaturas = new System.Windows.Forms.FlowLayoutPanel();
        ((System.ComponentModel.ISupportInitialize)(this.pic.Properties)).BeginInit();
        this.SuspendLayout();
        // 
        // pic
        // 
        this.pic.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pic.Name = "pic";
        this.pic.Properties.NullText = "No se pudo mostrar esta foto.";
        this.pic.Properties.ShowMenu = false;
        this.pic.Properties.SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Zoom;
        this.pic.TabIndex = 0;
        this.pic.TabStop = false;
        // 
        // lblInfo
        // 
        this.lblInfo.Appearance.Options.UseTextOptions = true;
        this.lblInfo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        this.lblInfo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
        this.lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblInfo.Dock = System.Windows.Forms.DockStyle.Top;
        this.lblInfo.Name = "lblInfo";
        this.lblInfo.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
        this.lblInfo.TabIndex = 1;
        this.lblInfo.Text = "Clic en una miniatura para cambiar de foto · ← → para navegar · maximice para ver en grande";
        // 
        // flpMiniaturas
        // 
        this.flpMiniaturas.AutoScroll = true;
        this.flpMiniaturas.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.flpMiniaturas.Name = "flpMiniaturas";
        this.flpMiniaturas.Padding = new System.Windows.Forms.Padding(8);
        this.flpMiniaturas.Size = new System.Drawing.Size(904, 140);
        this.flpMiniaturas.TabIndex = 2;
        this.flpMiniaturas.WrapContents = false;
        // 
        // FrmVisorImagenesArticulo
        // 
        this.ClientSize = new System.Drawing.Size(904, 681);
        this.Controls.Add(this.pic);
        this.Controls.Add(this.lblInfo);
        this.Controls.Add(this.flpMiniaturas);
        this.KeyPreview = true;
        this.MinimumSize = new System.Drawing.Size(560, 460);
        this.Name = "FrmVisorImagenesArticulo";
        this.ShowIcon = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Fotos del artículo";
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmVisorImagenesArticulo_FormClosed);
        this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmVisorImagenesArticulo_KeyDown);
        ((System.ComponentModel.ISupportInitialize)(this.pic.Properties)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private System.ComponentModel.IContainer? components = null;
    private PictureEdit pic;
    private LabelControl lblInfo;
    private System.Windows.Forms.FlowLayoutPanel flpMiniaturas;
}
