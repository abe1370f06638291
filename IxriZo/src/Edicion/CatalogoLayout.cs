using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;

namespace IxriZo.Edicion;

/// <summary>
/// Distribuye los campos de un esquema en un <see cref="DevExpress.XtraLayout.LayoutControl"/>:
/// primero lo que identifica al registro; textos y numéricos uno por renglón en "Datos"; casillas
/// dos por renglón en "Opciones"; memos e imágenes en un bloque aparte al final.
/// </summary>
/// <remarks>
/// Trabaja con <see cref="CatalogoColumna"/> ya leídas y entrega los editores en una lista; no abre
/// conexiones.
/// </remarks>
internal static class CatalogoLayout {
    /// <summary>
    /// Each group adds these heights to the suggested height, so changing them changes the size the
    /// window is offered.
    /// </summary>
    private const int AltoRenglon    = 26;   // etiqueta + editor en una sola fila
    private const int AltoCasilla    = 24;
    private const int AltoMemo       = 70;
    private const int AltoImagen     = 130;
    private const int AltoEtiquetaArriba = 18;
    private const int AnchoEtiqueta  = 150;

    /// <param name="editorPersonalizado">
    /// Si vuelve con algo, ese editor sustituye al por defecto que da el tipo de columna.
    /// </param>
    public static Resultado Construir(LayoutControl layout, LayoutControlGroup raiz,
        IEnumerable<CatalogoColumna> columnas, Func<CatalogoColumna, BaseEdit?>? editorPersonalizado = null) {

        var campos = new List<CatalogoCampo>();
        var alto = 0;
        // The sort is stable: columns with equal weight keep their catalogue order.
        var ordenadas = Ordenar(columnas);

        LayoutControlGroup? principal = null;
        LayoutControlGroup? pares     = null;
        LayoutControlGroup? bloques   = null;

        LayoutControlItem? ultimoPar = null;
        // This alternates for each checkbox. On the first of a pair the row height is counted; the
        // second is moved to its right and adds no height.
        var esPar = false;

        foreach (var col in ordenadas) {
            // A custom editor replaces the default, and its type alone decides which group the
            // field lands in.
            var personalizado = editorPersonalizado?.Invoke(col);
            var campo = CatalogoCampo.Crear(col, personalizado);
            campos.Add(campo);
            layout.Controls.Add(campo.Editor);

            // ── Casillas: dos por renglón ────────────────────────────────────
            if (campo.Editor is CheckEdit) {
                pares ??= NuevoGrupo(raiz, "Opciones");
                var item = pares.AddItem(string.Empty, campo.Editor);
                item.TextVisible = false;
                Fijar(item, AltoCasilla);
                // For example, three checkboxes take two rows, and the height added is 2 × 24 =
                // 48.
                if (esPar && ultimoPar != null)
                    item.Move(ultimoPar, InsertType.Right);
                else
                    alto += AltoCasilla;
                ultimoPar = item;
                esPar = !esPar;
                continue;
            }

            // ── Memos e imágenes: bloque propio, en ancho completo ───────────
            if (campo.Editor is MemoEdit || campo.Editor is PictureEdit) {
                bloques ??= NuevoGrupo(raiz, "Notas e imagen");
                var h = campo.Editor is PictureEdit ? AltoImagen : AltoMemo;
                var item = bloques.AddItem(Etiquetar(campo), campo.Editor);
                item.TextLocation = DevExpress.Utils.Locations.Top;
                // Each memo adds 70 + 18 = 88, and each image adds 130 + 18 = 148 plus 32 for its
                // buttons.
                FijarMinimo(item, h + AltoEtiquetaArriba);
                alto += h + AltoEtiquetaArriba;

                // La imagen puede cambiarse: un PictureEdit a secas solo muestra lo que ya tiene.
                if (campo.Editor is PictureEdit pic) {
                    var cargar = new SimpleButton { Text = "📷  Cargar imagen…" };
                    var quitar = new SimpleButton { Text = "Quitar imagen" };
                    cargar.Click += (_, __) => CargarImagen(pic);
                    // Removing the image only clears the editor; what gets saved is decided from
                    // the editor's value.
                    quitar.Click += (_, __) => pic.Image = null;

                    layout.Controls.Add(cargar);
                    layout.Controls.Add(quitar);
                    var iCargar = bloques.AddItem(string.Empty, cargar);
                    iCargar.TextVisible = false;
                    Fijar(iCargar, 32);
                    var iQuitar = bloques.AddItem(string.Empty, quitar);
                    iQuitar.TextVisible = false;
                    Fijar(iQuitar, 32);
                    iQuitar.Move(iCargar, InsertType.Right);
                    alto += 32;
                }
                continue;
            }

            // ── Texto y numéricos: uno por renglón, etiqueta a la izquierda ──
            principal ??= NuevoGrupo(raiz, "Datos");
            var rengl = principal.AddItem(Etiquetar(campo), campo.Editor);
            // A label width of 150 with a height of 0 keeps every label in "Datos" aligned at the
            // same column.
            rengl.TextSize = new Size(AnchoEtiqueta, 0);
            Fijar(rengl, AltoRenglon);
            alto += AltoRenglon;
        }

        // La marca de obligatorio se revisa al salir del campo.
        foreach (var c in campos)
            if (c.EsObligatorio) {
            // A local copy so that each handler holds its own field.
            var actual = c;
            actual.Editor.Leave += (_, __) => actual.Revisar();
            // Y se limpia apenas el dato deja de faltar, para que el aviso no se quede pegado.
            actual.Editor.EditValueChanged += (_, __) => {
                // The mark is only cleared here. Setting it again waits for the field to lose
                // focus.
                if (actual.Faltante() == null) actual.MarcarError(null);
            };
            }

        // Sin un elemento que crezca, el control reparte el alto sobrante entre los grupos.
        if (bloques == null) raiz.AddItem(new EmptySpaceItem());
        // The 60 is added on top of the summed rows for the group captions and margins.
        return new Resultado(campos, AltoSugerido: alto + 60);
    }

    /// <summary>Nombre del campo en su etiqueta, con el asterisco cuando es obligatorio.</summary>
    private static string Etiquetar(CatalogoCampo campo)
        => campo.EsObligatorio ? campo.Etiqueta + " *" : campo.Etiqueta;

    private static LayoutControlGroup NuevoGrupo(LayoutControlGroup raiz, string titulo) {
        var g = new LayoutControlGroup { Text = titulo };
        raiz.Add(g);
        return g;
    }

    /// <summary>
    /// Alto fijo y ancho libre: así el elemento respeta el alto de su fila.
    /// </summary>
    private static void Fijar(LayoutControlItem item, int alto) {
        item.SizeConstraintsType = SizeConstraintsType.Custom;
        // The minimum width of 120 keeps a field from collapsing when the window is narrow.
        item.MinSize = new Size(120, alto);
        item.MaxSize = new Size(0, alto);   // 0 = sin tope de ancho; el alto queda fijo
    }

    /// <summary>
    /// Alto MÍNIMO y sin tope: el dato se ve completo y crece con la ventana si hay espacio.
    /// </summary>
    private static void FijarMinimo(LayoutControlItem item, int alto) {
        item.SizeConstraintsType = SizeConstraintsType.Custom;
        item.MinSize = new Size(120, alto);
        // A size of 0 by 0 means no maximum in either direction.
        item.MaxSize = new Size(0, 0);   // sin tope: crece con la ventana
    }

    /// <summary>
    /// Orden de disposición: primero lo que identifica al registro (clave, nombre, referencias) y al
    /// final los textos largos e imágenes, que es donde menos se entra a editar.
    /// </summary>
    private static List<CatalogoColumna> Ordenar(IEnumerable<CatalogoColumna> columnas)
        => columnas
            .Select((c, i) => (col: c, orden: i))
            .OrderBy(x => Peso(x.col)).ThenBy(x => x.orden)
            .Select(x => x.col)
            .ToList();

    /// <summary>
    /// Lower weights are placed first. The name checks come before the reference check, so a
    /// referencing column named "Clave" still gets weight 0.
    /// </summary>
    private static int Peso(CatalogoColumna c) {
        if (EsAlguno(c.Nombre, "Clave", "Codigo", "Numero", "NumeroCaja", "Serie")) return 0;
        if (EsAlguno(c.Nombre, "Nombre", "Descripcion", "RazonSocial", "Razon_Social")) return 1;
        if (c.TablaReferida != null) return 2;
        // Any binary column that reaches this point gets weight 8, not only images.
        if (c.EsBinario) return 8;                 // imágenes al final, fuera del paso
        // For example, nvarchar(500) or nvarchar(max) goes near the end, while nvarchar(250) stays
        // at weight 3.
        if (c.EsTexto && (c.Longitud == -1 || c.Longitud > 250)) return 7;   // memos casi al final
        if (c.EsBit) return 6;
        if (c.EsFecha) return 5;
        if (c.EsEntero || c.EsDecimal) return 4;
        return 3;
    }

    private static bool EsAlguno(string nombre, params string[] candidatos)
        => candidatos.Any(c => nombre.Equals(c, StringComparison.OrdinalIgnoreCase));

    /// <summary>Carga un archivo con <c>Image.FromStream</c> y muestra un clon propio, que no
    /// depende del stream ya cerrado.</summary>
    private static void CargarImagen(PictureEdit pic) {
        using var dlg = new OpenFileDialog {
            Title  = "Cargar imagen",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Todos los archivos|*.*",
        };
        if (dlg.ShowDialog(pic.FindForm()) != DialogResult.OK) return;
        try {
            // The whole file is read into memory first, so the file itself is closed before
            // decoding begins.
            using var ms  = new MemoryStream(File.ReadAllBytes(dlg.FileName));
            using var img = Image.FromStream(ms);
            // A GDI+ image must keep its stream open for as long as it lives, so the copy is what
            // gets kept.
            pic.Image = new Bitmap(img);   // clon: el MemoryStream se cierra con el using
        } catch (Exception ex) {
            XtraMessageBox.Show(pic.FindForm(),
                "No se pudo leer la imagen:\n" + ex.Message, "Cargar imagen",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    internal sealed record Resultado(IReadOnlyList<CatalogoCampo> Campos, int AltoSugerido);
}
