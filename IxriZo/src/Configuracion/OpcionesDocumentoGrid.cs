using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Correo;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.Configuracion;

/// <summary>
/// Un renglón por documento y una columna por opción, agrupadas por lo que
/// hacen. Las celdas se deshabilitan solas cuando el documento no admite la
/// opción, para no ofrecer un «SÍ» que en el papel no puede ser.
///
/// Se arma desde código en vez de en el diseñador porque las columnas varían
/// con el catálogo y porque así queda en UN solo archivo.
/// </summary>
internal sealed class OpcionesDocumentoGrid
{
    // Campos técnicos: identifican la fila aunque el nombre visible cambie.
    private const string CampoId = "__Id";
    /// <summary>
    /// These names carry a double underscore so they cannot clash with option field names in the
    /// same DataTable.
    /// </summary>
    private const string CampoDoc = "__Documento";
    private const string CampoGrupo = "__Grupo";

    /// <summary>Qué columnas hay, en qué banda y qué opción representan.</summary>
    private sealed record Col(
        string Campo, string Titulo, string Banda,
        OpcionDocumento Opcion, Type Tipo, int Ancho);

    /// <summary>
    /// The order of this array gives both the band order and the column order within each band.
    /// Campo is also the key part saved per document, so renaming one orphans values already
    /// stored.
    /// </summary>
    private static readonly Col[] Columnas =
    {
        // ── Contenido ───────────────────────────────────────────────────
        new("LOGO",            "Logo",                "Contenido",
            OpcionDocumento.Logo,              typeof(bool),   58),
        new("CLIENTE",         "Cliente",             "Contenido",
            OpcionDocumento.Cliente,           typeof(bool),   62),
        new("ENTREGA",         "Entrega",             "Contenido",
            OpcionDocumento.Entrega,           typeof(bool),   64),
        new("COMPACTO",        "Compacto",            "Contenido",
            OpcionDocumento.Compacto,          typeof(bool),   72),
        new("FOLIO_BARRAS",    "Folio en código",     "Contenido",
            OpcionDocumento.FolioBarras,       typeof(bool),  104),
        new("INSUMOS_POR_PT",  "Insumos por producto","Contenido",
            OpcionDocumento.InsumosPorProducto,typeof(bool),  120),

        // ── Avisos ──────────────────────────────────────────────────────
        new("REIMPRESION",        "Marcar",         "Avisos",
            OpcionDocumento.Reimpresion, typeof(bool),   60),
        new("REIMPRESION_TEXTO",  "Texto",          "Avisos",
            OpcionDocumento.Reimpresion, typeof(string),120),
        new("ESTADO",             "Estado",         "Avisos",
            OpcionDocumento.Estado,      typeof(bool),   60),

        // ── Textos ──────────────────────────────────────────────────────
        new("LEYENDA_ENC",     "Encabezado",          "Textos",
            OpcionDocumento.Leyendas,          typeof(string), 190),
        new("LEYENDA_PIE",     "Pie",                 "Textos",
            OpcionDocumento.Leyendas,          typeof(string), 190),

        // ── Salida ──────────────────────────────────────────────────────
        new("COPIAS_ETIQUETAS","Etiquetas de copias", "Salida",
            OpcionDocumento.CopiasEtiquetas,   typeof(string), 180),
        new("PREVIA",          "Previa",              "Salida",
            OpcionDocumento.Previa,            typeof(bool),   58),
        new("LINEAS_FINALES",  "Líneas al final",     "Salida",
            OpcionDocumento.LineasFinales,     typeof(int),   100),
        new("ENVIO",           "Envío",               "Salida",
            OpcionDocumento.Envio,             typeof(string), 130),

        // ── Extras ──────────────────────────────────────────────────────
        new("IMPORTE_LETRA",   "Importe con letra",   "Extras",
            OpcionDocumento.ImporteLetra,      typeof(bool),  116),
        new("QR_TRACKER",      "QR rastreador",       "Extras",
            OpcionDocumento.QrTracker,         typeof(bool),  100),
        new("QR_AUTOFACTURA",  "QR autofactura",      "Extras",
            OpcionDocumento.QrAutofactura,     typeof(bool),  104),
    };

    /// <summary>Modos de envío, mostrados en palabras y guardados en clave.</summary>
    private static readonly (string Valor, string Etiqueta)[] ModosEnvio =
    {
        ("",          "Imprimir"),
        ("PREGUNTAR", "Preguntar"),
        ("CORREO",    "Solo correo"),
        ("AMBOS",     "Imprimir y enviar"),
    };

    private readonly DataTable _tabla = new();
    private BandedGridView? _view;
    private bool _cargando;

    /// <summary>
    /// Construye el control de detalle: los dos renglones de arriba son los
    /// grupos (Contenido, Avisos, Textos…), debajo los documentos y a lo
    /// largo las opciones.
    /// </summary>
    public Control Construir()
    {
        // The table needs its columns before the view is bound, and the columns need the view
        // assigned, so this order must be kept.
        ArmarTabla();

        var grid = new GridControl { Dock = DockStyle.Fill };
        var view = new BandedGridView(grid)
        {
            // Sin «arrastra aquí para agrupar»: este renglón está fijo y
            // ya manda el grupo; agrupar por otra cosa lo desordenaría.
            OptionsView =
            {
                ShowGroupPanel      = false,
                ColumnAutoWidth     = false,
                ShowBands           = true,
            },
            OptionsBehavior =     { Editable = true },
        };
        // Sin la celda que queda «enfocada»: el cuadro punteado ensucia mucho
        // para tan poco. Se conserva lo marcado, que es lo que importa.
        view.OptionsSelection.EnableAppearanceFocusedCell = false;
        _view = view;

        grid.MainView = _view;
        // Forces the view to exist before columns and bands are added to it by hand.
        grid.ForceInitialize();
        ArmarColumnas(grid);

        // Lo que no aplica al documento no se deja marcar: se muestra inerte.
        view.ShowingEditor       += View_ShowingEditor;
        view.CustomDrawCell      += View_CustomDrawCell;
        view.CellValueChanged    += View_CellValueChanged;

        // The DataSource is set after columns are created, so AddField columns map to table fields
        // by name.
        grid.DataSource = _tabla;

        // El grupo manda: no hay razón para que el renglón se pueda soltar
        // ordenado por otra cosa.
        if (_view!.Columns[CampoGrupo] is { } grupo)
        {
            // This grouping uses a column that is hidden and not in any band; the rows are grouped
            // by document group and all groups start expanded.
            grupo.GroupIndex = 0;
            _view.ExpandAllGroups();
        }
        return grid;
    }

    private void ArmarTabla()
    {
        _tabla.Columns.Add(CampoId,    typeof(string));
        _tabla.Columns.Add(CampoGrupo, typeof(string));
        _tabla.Columns.Add(CampoDoc,   typeof(string));
        foreach (var col in Columnas)
            _tabla.Columns.Add(col.Campo, col.Tipo);

        foreach (var doc in DocumentosImpresion.Todos)
        {
            var fila = _tabla.NewRow();
            fila[CampoId]    = doc.Id;
            fila[CampoGrupo] = doc.Grupo;
            fila[CampoDoc]   = doc.Nombre;
            _tabla.Rows.Add(fila);
        }
    }

    private void ArmarColumnas(GridControl grid)
    {
        var view = _view!;

        // Lo que el diseñador deja por defecto, borrado.
        view.Bands.Clear();

        // ── Primera banda: el documento ──
        var bandaDoc = new GridBand { Caption = "Documento", Width = 230 };
        view.Bands.Add(bandaDoc);

        var colGrupo = view.Columns.AddField(CampoGrupo);
        if (colGrupo != null) { colGrupo.Caption = "Grupo"; colGrupo.Visible = false; }

        var colDoc = view.Columns.AddField(CampoDoc);
        if (colDoc != null)
        {
            colDoc.Caption            = "Documento";
            colDoc.Width              = 230;
            colDoc.OptionsColumn.AllowEdit = false;
            colDoc.Visible            = true;
            bandaDoc.Columns.Add(colDoc);
        }

        // ── Editores reutilizables ──────────────────────────────────────
        var comboEnvio = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.DisableTextEditor };
        // Only the labels go into the combo; the cell holds the label and ValorEnvio turns it back
        // into a key when saving.
        foreach (var (_, etiqueta) in ModosEnvio) comboEnvio.Items.Add(etiqueta);
        grid.RepositoryItems.Add(comboEnvio);

        var editorTexto = new RepositoryItemMemoExEdit
        {
            NullText = "(sin leyenda)",
        };
        grid.RepositoryItems.Add(editorTexto);

        // ── Bandas, en el orden en que se leen ──────────────────────────
        foreach (var nombreBanda in Columnas.Select(c => c.Banda).Distinct())
        {
            var banda = new GridBand { Caption = nombreBanda };
            view.Bands.Add(banda);

            foreach (var c in Columnas.Where(x => x.Banda == nombreBanda))
            {
                var col = view.Columns.AddField(c.Campo);
                if (col == null) continue;

                col.Caption  = c.Titulo;
                col.Width    = c.Ancho;
                col.Visible  = true;
                col.OptionsColumn.AllowSort = DefaultBoolean.False;
                // Lo de sí/no queda centrado y el texto a la izquierda: así
                // la matriz se lee como rejilla y no como lista.
                col.AppearanceCell.TextOptions.HAlignment =
                    c.Tipo == typeof(bool) ? HorzAlignment.Center : HorzAlignment.Near;

                // ENVIO is tested first because it is also a string. Other text columns get the
                // memo editor only when they are at least 180 wide, so the 120-wide Texto keeps
                // the plain editor.
                if (c.Campo == "ENVIO")
                    col.ColumnEdit = comboEnvio;
                else if (c.Tipo == typeof(string) && c.Ancho >= 180)
                    col.ColumnEdit = editorTexto;

                banda.Columns.Add(col);
            }
        }
    }

    /// <summary>
    /// Rows are found by id, not by visible name; an unknown id gives null, which Aplica treats as
    /// "does not apply".
    /// </summary>
    private DocumentoImpreso? DocDe(int rowHandle)
    {
        var id = _view!.GetRowCellValue(rowHandle, CampoId)?.ToString();
        return DocumentosImpresion.Buscar(id);
    }

    private static Col? ColDe(GridColumn? col)
        => col == null ? null : Columnas.FirstOrDefault(c => c.Campo == col.FieldName);

    /// <summary>
    /// Columns outside the catalogue, such as Documento, always apply, and the editor is still
    /// blocked there by AllowEdit. A document must support every bit of the option, not just some
    /// of them.
    /// </summary>
    private bool Aplica(int rowHandle, GridColumn? col)
    {
        var c   = ColDe(col);
        if (c == null) return true;

        var doc = DocDe(rowHandle);
        if (doc == null || (doc.Soportadas & c.Opcion) != c.Opcion) return false;

        // El envío por correo sólo se ofrece donde ya hay puesta la pieza de
        // salida: donde no, nunca llegaría nada y el usuario creería lo
        // contrario.
        if (c.Campo == "ENVIO" && !EnvioDocumento.EstaCableado(doc.Id))
            return false;
        return true;
    }

    // ── Edición ──────────────────────────────────────────────────────────

    private void View_ShowingEditor(object? sender, CancelEventArgs e)
    {
        var view = _view!;
        // Blocking the editor is what keeps unsupported cells from being edited; the dash drawing
        // alone would not stop it.
        if (!Aplica(view.FocusedRowHandle, view.FocusedColumn))
            e.Cancel = true;
    }

    /// <summary>
    /// Las celdas que no aplican se pintan con el fondo de la columna y un
    /// guion, para que se entienda que «no es cero, es que no va».
    /// </summary>
    private void View_CustomDrawCell(object? sender, RowCellCustomDrawEventArgs e)
    {
        // This is the same rule as ShowingEditor, so what is painted as a dash is exactly what
        // cannot be edited.
        if (Aplica(e.RowHandle, e.Column)) return;

        // Handled stops the default drawing, so no stored value shows through the dash.
        e.Handled = true;
        e.Appearance.FillRectangle(e.Cache, e.Bounds);
        using var gris = new SolidBrush(Color.Gray);
        using var formato = new StringFormat
        {
            Alignment     = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        e.Graphics.DrawString("—", e.Appearance.Font, gris, e.Bounds, formato);
    }

    /// <summary>
    /// Vuelve a leer lo guardado en la matriz, sin disparar el caso de abajo
    /// que reescribiría cada celda al cargarla.
    /// </summary>
    public void Cargar()
    {
        // The flag must be reset in finally; if it stayed set, every later edit would be silently
        // not saved.
        _cargando = true;
        try
        {
            foreach (DataRow fila in _tabla.Rows)
            {
                var id  = fila[CampoId]?.ToString() ?? string.Empty;
                var doc = DocumentosImpresion.Buscar(id);
                if (doc == null) continue;

                foreach (var col in Columnas)
                {
                    // Lo que no aplica se queda vacío: así al deshabilitar
                    // la celda no muestra un «SÍ» falso.
                    if ((doc.Soportadas & col.Opcion) != col.Opcion)
                    {
                        // These cells are cleared, not left alone, so a reload after a catalogue
                        // change wipes any stale value.
                        fila[col.Campo] = DBNull.Value;
                        continue;
                    }

                    // A flag with no saved value takes the document's factory default, and a
                    // number falls back to 0.
                    if (col.Tipo == typeof(bool))
                        fila[col.Campo] = OpcionesDocumento.Bandera(id, col.Campo,
                            OpcionesDocumento.DeFabrica(id, col.Campo));
                    else if (col.Tipo == typeof(int))
                        fila[col.Campo] = OpcionesDocumento.Numero(id, col.Campo, 0);
                    else if (col.Campo == "ENVIO")
                        fila[col.Campo] = EtiquetaEnvio(OpcionesDocumento.Texto(id, col.Campo));
                    else
                        fila[col.Campo] = OpcionesDocumento.Texto(id, col.Campo);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is only logged, and rows already filled stay as they are.
            AppLogger.Debug("[OpcionesDocumentoGrid] cargar: " + ex.Message);
        }
        finally
        {
            _cargando = false;
        }
    }

    private void View_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        // Guardar es escribir en la base: una por celda, con toda la matriz
        // cargándose, serían un centenar de operaciones inútiles.
        if (_cargando) return;

        try
        {
            var doc = DocDe(e.RowHandle);
            var col = ColDe(e.Column);
            if (doc == null || col == null) return;
            // The same check as Aplica except for the ENVIO wiring test; it guards against values
            // that reach here without going through the editor.
            if ((doc.Soportadas & col.Opcion) != col.Opcion) return;

            string valor;
            if (col.Tipo == typeof(bool))
                valor = ((e.Value is bool b && b) ? 1 : 0) == 1 ? "1" : "0";
            else if (col.Campo == "ENVIO")
                valor = ValorEnvio(e.Value?.ToString());
            else
                valor = e.Value?.ToString() ?? string.Empty;

            // Each accepted edit is written on its own as a single key per document and field.
            new ConfigService().Set(
                OpcionesDocumento.Clave(doc.Id, col.Campo), valor);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(
                "No se pudo guardar la opción: " + ex.Message,
                "Opciones de impresión",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // El combo muestra palabras y guarda la clave que entiende la impresión:
    // tocar las claves cambiaría el comportamiento de lo ya configurado.
    private static string EtiquetaEnvio(string valorGuardado)
    {
        // Matching ignores case and surrounding spaces, so " correo " shows as "Solo correo".
        foreach (var (valor, etiqueta) in ModosEnvio)
            if (string.Equals(valor, valorGuardado.Trim(), StringComparison.OrdinalIgnoreCase))
                return etiqueta;
        return ModosEnvio[0].Etiqueta;
    }

    private static string ValorEnvio(string? etiqueta)
    {
        foreach (var (valor, nombre) in ModosEnvio)
            if (string.Equals(nombre, (etiqueta ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return valor;
        // A label not in the list is saved as the empty key, meaning "Imprimir".
        return string.Empty;
    }

    /// <summary>Texto para la ayuda contextual del formulario.</summary>
    public static string Ayuda => @"Un renglón por documento y una columna por opción, agrupadas por lo que hacen: qué CONTIENE el papel, qué AVISOS lleva, sus TEXTOS libres, cómo SALE y sus extras.

Las celdas con «—» son opciones que ese documento no admite: al pagaré no se le aprietan los renglones porque es un título de crédito, y el corte de caja no tiene cliente.

Todo empieza como sale hoy: logo y cliente encendidos, lo demás apagado. Mientras no se cambie nada aquí, ningún documento cambia. Los cambios se guardan al capturarlos.";
}
