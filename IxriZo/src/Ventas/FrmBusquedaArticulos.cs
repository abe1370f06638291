using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Articulos;
using IxriZo.Core.Articulos;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Ventas;

/// <summary>
/// Búsqueda de artículos del punto de venta, al estilo de cualquier programa de caja: un cuadro de texto
/// en el que se escribe la clave o parte del nombre, y debajo los artículos que coinciden. El artículo
/// encontrado queda seleccionado para que se agregue con <c>Enter</c> sin tocar el mouse.
/// <para>
/// El código de barras no necesita un camino aparte: una lectora se comporta como teclado, escribe la clave
/// y da <c>Enter</c>, así que cae en este mismo cuadro y el "Enter" lleva directo a agregar el artículo.
/// </para>
/// <para>
/// El filtro de arriba a la derecha filtra la búsqueda según la jerarquía de artículos (familia,
/// subfamilia o categoría) o por un catálogo extendido, en vez de listar todo el catálogo de una sola vez.
/// </para>
/// </summary>
public sealed partial class FrmBusquedaArticulos : XtraForm
{
    private const string ColPrecio = "Precio Neto";
    private const string ColPrecioArticulo = "PrecioVenta";

    public DataRow? ArticuloElegido { get; private set; }

    private Opciones _opc = new();
    private bool _procesandoKeyPress;
    private string _nombreAlmacen = string.Empty;
    // Último artículo cuyos datos pasaron por el panel derecho.
    private DataRow? _filaEnFicha;
    /// <summary>Datos que le da la caja a la búsqueda.</summary>
    public sealed class Opciones
    {
        /// <summary>Búsqueda de artículos: texto, ámbito del filtro, Id del grupo elegido e Id del catálogo extendido.</summary>
        public Func<string, AgrupacionBusqueda, int, int, DataTable> Buscar { get; init; } = null!;
        /// <summary>Niveles de precio por cantidad de un artículo (PreciosNiveles), crudos.</summary>
        public Func<int, DataTable>? NivelesDe { get; init; }
        /// <summary>Existencias de un artículo en todos los almacenes (Existencias).</summary>
        public Func<int, DataTable>? ExistenciasDe { get; init; }
        public bool OcultarExistencias { get; init; }
        public bool OcultarNiveles { get; init; }
        /// <summary>Nombre legible de la lista de precios de la caja; se muestra junto al precio para que
        /// el cajero sepa a qué lista corresponde la cifra que está viendo.</summary>
        public string NombreListaCaja { get; init; } = string.Empty;
        /// <summary>Indica si los precios por nivel traen impuestos incluidos; decide el título de esa
        /// columna en el panel derecho.</summary>
        public bool ImpuestosPrendidos { get; init; }
        /// <summary>Almacén de la caja. La existencia que se muestra es la de este almacén, no la
        /// suma global (un mismo artículo puede tener 5 en sucursal-matriz y 0 en la sucursal).</summary>
        public int IdAlmacen { get; init; }
        public bool PedirCantidad { get; init; }
        public float TamanoLetra { get; init; }
        /// <summary>Aplica ancho, orden y visibilidad de las columnas del grid. Se llama después de que la
        /// búsqueda termina de acomodar las columnas, porque antes — en el Form_Load — el grid no tiene
        /// columnas todavía y la configuración se perdía sin aplicarse.</summary>
        public Action<DevExpress.XtraGrid.Views.Grid.GridView>? AplicarColumnas { get; init; }
        /// <summary>Guarda ancho, orden y visibilidad de las columnas cuando la ventana se cierra.</summary>
        public Action<DevExpress.XtraGrid.Views.Grid.GridView>? GuardarColumnas { get; init; }
    }

    public FrmBusquedaArticulos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Index 0 is "Todas". Setting it raises SelectedIndexChanged, which leaves the group combo
        // disabled.
        cmbAmbitoBusq.SelectedIndex = 0;

        pnlInfo.BackColor = TemaTouch.Panel;
        lblNombre.Appearance.ForeColor = TemaTouch.Texto;
        lblLista.Appearance.ForeColor = TemaTouch.Exito;
        foreach (DevExpress.XtraEditors.LabelControl cap in new[] { lblSku, lblListaCap, lblExistAlmacen, lblAyuda })
            cap.Appearance.ForeColor = TemaTouch.TextoTenue;

        TemaTouch.Estilo(btnSeleccionar, TemaTouch.Exito, Color.White, 11f, true);

        IxriZo.Reportes.GridViewHelper.ReforzarSeleccion(gridView, CargarPanelDeFilaEnfocada);
        ActualizarPanel(null);
    }

    public void Configurar(Opciones opciones)
    {
        // A null argument falls back to defaults, whose Buscar is null. That is why Buscar()
        // checks it before calling.
        _opc = opciones ?? new Opciones();
        lblNivelesCap.Text = string.IsNullOrEmpty(_opc.NombreListaCaja)
            ? "Niveles de precio"
            : "Niveles de precio — " + _opc.NombreListaCaja;
        // Called after _opc is set, so the Ocultar flags are already known when the sections are
        // hidden.
        MostrarSecciones(false);

        // A size of zero or less keeps the grid's own font.
        if (_opc.TamanoLetra > 0)
            FuenteGridPos.AplicarTamano(gridView, _opc.TamanoLetra, false);

        lblAyuda.Text = _opc.PedirCantidad
            ? "Enter: agregar el artículo (la cantidad se captura en la venta)   ·   ↑ ↓: moverse en la lista   ·   Esc: cerrar"
            : "Enter: agregar el artículo   ·   ↑ ↓: moverse en la lista   ·   Esc: cerrar";
    }

    private void FrmBusquedaArticulos_Load(object sender, EventArgs e)
    {
        // The warehouse name is read before the first search, because that search can load the
        // panel, which uses the name.
        _nombreAlmacen = ObtenerNombreAlmacen(_opc.IdAlmacen);
        // Catalogues are loaded on Load rather than in the constructor, so they are read each time
        // the form is loaded.
        CargarCatalogosEnElFiltro();
        Buscar();
    }

    /// <summary>Opción extra del filtro: un catálogo extendido activo de la empresa, para buscar artículos
    /// que tengan asignado alguno de sus valores.</summary>
    private sealed record OpcionCatalogo(int IdCatalogo, string Descripcion)
    {
        /// <summary>
        /// The combo shows items through ToString, so this is the text the cashier sees.
        /// </summary>
        public override string ToString() => Descripcion;
    }

    /// <summary>El catálogo extendido elegido en el combo del filtro, o null si la opción elegida es
    /// "Todas" o una de las agrupaciones fijas.</summary>
    private OpcionCatalogo? CatalogoElegido() => cmbAmbitoBusq.SelectedItem as OpcionCatalogo;

    private void CargarCatalogosEnElFiltro()
    {
        try
        {
            DevExpress.XtraEditors.Controls.ComboBoxItemCollection items = cmbAmbitoBusq.Properties.Items;
            // Walks the list backwards so that RemoveAt does not shift an unvisited item into the
            // current index. Only catalogue options are removed, so the four fixed entries from
            // the designer stay at indices 0–3 and reloading never duplicates a catalogue.
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i] is OpcionCatalogo) items.RemoveAt(i);
            foreach (CatalogoExt cat in CatalogosExtendidosRepo.ActivosParaConsumo())
                items.Add(new OpcionCatalogo(cat.Id, cat.Descripcion));
        }
        catch (Exception ex) { AppLogger.Debug("[FrmBusquedaArticulos] catálogos extendidos: " + ex.Message); }
    }

    /// <summary>Opciones del combo "Grupo" para un catálogo extendido: sus valores activos, con el nombre del
    /// valor padre antepuesto cuando lo tiene, ordenados por nombre. Misma forma (Id + Nombre) que
    /// AgrupacionCatalogoRepo.Listar devuelve para familias/subfamilias/categorías.</summary>
    private static DataTable ValoresDelCatalogo(int idCatalogo)
    {
        DataTable dt = new();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Nombre", typeof(string));
        // Groups by Id before building the dictionary, so a repeated Id keeps its first value
        // instead of making ToDictionary throw. This dictionary covers every catalogue, so a
        // parent from another catalogue still resolves.
        Dictionary<int, ValorExt> porId = CatalogosExtendidosRepo.TodosLosValores()
            .GroupBy(v => v.Id).ToDictionary(g => g.Key, g => g.First());
        // A value whose parent Id is missing from porId keeps its bare description. A value with
        // parent "Ropa" and description "Camisa" becomes "Ropa › Camisa", and sorting uses that
        // joined text.
        foreach ((int Id, string Nombre) r in CatalogosExtendidosRepo.Valores(idCatalogo, true)
            .Select(v => (Id: v.Id,
                          Nombre: v.IdValorPadre is { } p && porId.TryGetValue(p, out ValorExt? padre)
                                      ? padre.Descripcion + " › " + v.Descripcion
                                      : v.Descripcion))
            .OrderBy(r => r.Nombre, StringComparer.CurrentCultureIgnoreCase))
            dt.Rows.Add(r.Id, r.Nombre);
        return dt;
    }

    private void FrmBusquedaArticulos_Shown(object sender, EventArgs e)
    {
        txtBuscar.Focus();
        // SelectAll lets the next scan or typed code replace the previous text instead of
        // appending to it.
        txtBuscar.SelectAll();
    }

    private void FrmBusquedaArticulos_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Both timers are stopped, so a pending tick does not search or paint the panel while the
        // form closes.
        timerFiltro.Stop();
        timerPanel.Stop();
        // Saved here because the user may have resized or reordered columns during the session.
        try { _opc.GuardarColumnas?.Invoke(gridView); }
        catch { /* el ancho de columnas es comodidad, no debe impedir cerrar */ }
    }

    /// <summary>Ámbito del filtro según lo que el cajero eligió en el combo de la derecha.</summary>
    private AgrupacionBusqueda Ambito() => cmbAmbitoBusq.SelectedIndex switch
    {
        1 => AgrupacionBusqueda.Familia,
        2 => AgrupacionBusqueda.Subfamilia,
        3 => AgrupacionBusqueda.Categoria,
        _ => AgrupacionBusqueda.Ninguna,
    };

    /// <summary>Si el ámbito es Familia/Subfamilia/Categoría o un catálogo extendido, llena el combo de la
    /// derecha con las opciones disponibles; si vuelve a "Todas", lo deja deshabilitado. Al cambiar de
    /// ámbito se limpia la elección anterior — el Id de una familia no sirve contra una categoría.</summary>
    private void CmbAmbitoBusq_SelectedIndexChanged(object sender, EventArgs e)
    {
        AgrupacionBusqueda ambito = Ambito();
        // Cleared before the data source is swapped, so an Id chosen under one scope is never sent
        // as the group of another.
        lueGrupoBusq.EditValue = null;
        OpcionCatalogo? cat = CatalogoElegido();
        if (cat != null)
        {
            lueGrupoBusq.Enabled = true;
            // Sus valores extendidos, ya armados en el mismo formato Id+Nombre que el combo usa.
            lueGrupoBusq.Properties.DataSource = ValoresDelCatalogo(cat.IdCatalogo);
            return;
        }
        lueGrupoBusq.Enabled = ambito != AgrupacionBusqueda.Ninguna;
        lueGrupoBusq.Properties.DataSource = ambito == AgrupacionBusqueda.Ninguna
            ? null
            : AgrupacionCatalogoRepo.Listar(ambito);
    }

    /// <summary>Busca con lo que hay escrito y la agrupación activa, y deja el grid listo: columnas
    /// presentadas, con el artículo de más arriba seleccionado (lo más probable que el cajero quiera agregar
    /// de entrada — se agregan refinando el mismo texto, no hojeando la lista).</summary>
    private void Buscar()
    {
        if (_opc.Buscar == null) return;
        // With no group chosen, EditValue is null and 0 is sent, which the search receives as "no
        // group". The same 0 stands for "no catalogue" in the last argument.
        int idGrupo = lueGrupoBusq.EditValue is int n ? n : 0;
        // The text is trimmed, so a scan or typed code with stray spaces still matches.
        DataTable dt = _opc.Buscar(txtBuscar.Text.Trim(), Ambito(), idGrupo, CatalogoElegido()?.IdCatalogo ?? 0);

        gridResultados.DataSource = dt;
        PresentarColumnas();
        // Runs after PresentarColumnas, so the saved layout can override the default captions and
        // visibility set there. It also runs only once the grid has columns.
        _opc.AplicarColumnas?.Invoke(gridView);
        if (gridView.RowCount > 0)
        {
            // Visible index 0 is taken through the view, so the top row as the user sees it gets
            // focus after any sorting. Handle 0 is the fallback when no visible handle comes back.
            int handle = gridView.GetVisibleRowHandle(0);
            gridView.FocusedRowHandle = handle >= 0 ? handle : 0;
            // El panel de la derecha no se actualiza aquí en el acto: se difiere apenas a un tick para
            // que el grid pinte primero.
            timerPanel.Stop();
            timerPanel.Start();
        }
        else
        {
            timerPanel.Stop();
            // With no results the panel is cleared at once instead of waiting for the timer.
            ActualizarPanel(null);
        }
    }

    /// <summary>Pone los títulos legibles de las columnas y oculta el Id interno y el precio crudo. El precio
    /// ("Precio Neto", el que el cajero va a cobrar) va en negrita y con formato de moneda.</summary>
    private void PresentarColumnas()
    {
        GridColumn? id = gridView.Columns["IdArticulo"];
        if (id != null)
        {
            id.Visible = false;
            id.OptionsColumn.ShowInCustomizationForm = false;
        }

        GridColumn? precioCruda = gridView.Columns[ColPrecioArticulo];
        if (precioCruda != null)
        {
            precioCruda.Visible = false;
            precioCruda.OptionsColumn.ShowInCustomizationForm = false;
        }

        TituloColumna("Clave", "Clave");
        TituloColumna("Nombre", "Nombre");
        TituloColumna("Descripcion", "Descripción");
        TituloColumna("UnidadNombre", "Unidad");

        GridColumn? precio = gridView.Columns[ColPrecio];
        if (precio != null)
        {
            precio.Caption = "Precio";
            precio.DisplayFormat.FormatType = FormatType.Numeric;
            precio.DisplayFormat.FormatString = "c2";
            precio.AppearanceCell.FontStyleDelta = FontStyle.Bold;
            precio.AppearanceCell.Options.UseFont = true;
        }
    }

    private void TituloColumna(string campo, string texto)
    {
        GridColumn? col = gridView.Columns[campo];
        if (col != null) col.Caption = texto;
    }

    private void BtnBuscar_Click(object sender, EventArgs e) => Buscar();

    // Debounce: el cajero escribe de corrido y el grid no se pone a buscar en cada letra.
    private void TxtBuscar_EditValueChanged(object sender, EventArgs e)
    {
        timerFiltro.Stop();
        timerFiltro.Start();
    }

    private void TimerFiltro_Tick(object sender, EventArgs e)
    {
        timerFiltro.Stop();
        Buscar();
    }

    /// <summary>Aviso cuando no encontró nada — el grid por defecto dibuja... nada, y el cajero se queda
    /// viendo un cuadro en blanco sin saber si escribió mal o si el artículo no existe en el catálogo.</summary>
    private void GridView_CustomDrawEmptyForeground(object sender, DevExpress.XtraGrid.Views.Base.CustomDrawEventArgs e)
    {
        if (gridView.DataRowCount > 0) return;
        string texto = txtBuscar.Text.Trim();
        // The "not found in group" wording applies only when a scope other than Todas, or a
        // catalogue, is active and a group is also chosen. Otherwise the generic hint is shown.
        string mensaje = texto.Length == 0
            ? "Escriba la clave o parte del nombre, o escanee el código de barras."
            : (Ambito() != AgrupacionBusqueda.Ninguna || CatalogoElegido() != null) && lueGrupoBusq.EditValue != null
                ? $"No se encontró «{texto}» en {lueGrupoBusq.Text}. Pruebe con «Todas» en el filtro de la derecha."
                : $"No se encontró «{texto}». Pruebe con parte del nombre o con otra palabra.";

        using StringFormat centro = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
        using SolidBrush color = new(TemaTouch.TextoTenue);
        // The message area is inset 16 px at each side and 24 px at the top. On a grid narrower
        // than 32 px, Math.Max keeps the width at 0 instead of negative.
        Rectangle area = new(e.Bounds.X + 16, e.Bounds.Y + 24, Math.Max(0, e.Bounds.Width - 32), Math.Max(0, e.Bounds.Height - 28));
        e.Graphics.DrawString(mensaje, gridView.Appearance.Row.GetFont() ?? SystemFonts.DefaultFont, color, area, centro);
        e.Handled = true;
    }

    /// <summary>Se elige el artículo que está enfocado y la ventana cierra con OK. Sin fila enfocada no se
    /// elige nada.</summary>
    private void SeleccionarArticuloBuscado()
    {
        // Negative handles, such as the empty-grid handle, are rejected before GetDataRow.
        if (gridView.FocusedRowHandle < 0) return;
        DataRow? fila = gridView.GetDataRow(gridView.FocusedRowHandle);
        if (fila == null) return;
        ArticuloElegido = fila;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void BtnSeleccionar_Click(object sender, EventArgs e) => SeleccionarArticuloBuscado();
    private void GridView_DoubleClick(object sender, EventArgs e) => SeleccionarArticuloBuscado();

    private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter:
                // Enter en el cuadro de texto: refresca la lista con lo escrito (la búsqueda tiene
                // un debounce de 250ms — sin esto, si el cajero escribe y da Enter sin esperar ese
                // plazo, agregaría el PRIMER artículo de la lista anterior, no el que acaba de teclear).
                // Si quedó exactamente un artículo (lo más común al escanear un código de barras, o
                // al teclear una clave exacta), se agrega directo — se elimina el paso intermedio de
                // seleccionar con la flecha o el mouse antes de agregar. Si hay más de uno, se entra a
                // la lista (foco in-grid con la fila de arriba) para elegir con las flechas y Enter.
                timerFiltro.Stop();
                // The search runs synchronously here, so the row count checked below belongs to
                // the text just typed.
                Buscar();
                // Exactly one result is added straight away. With zero results Enter does nothing
                // but refresh.
                if (gridView.RowCount == 1)
                {
                    gridView.FocusedRowHandle = 0;
                    SeleccionarArticuloBuscado();
                }
                else if (gridView.RowCount > 1)
                {
                    gridResultados.Focus();
                    gridView.FocusedRowHandle = 0;
                }
                e.Handled = true;
                // SuppressKeyPress keeps the Enter from reaching the text box as a character or a
                // beep after the form may already be closing.
                e.SuppressKeyPress = true;
                break;

            case Keys.Down:
                // Flecha abajo entra a la lista en su primera fila; sin resultados no hay hacia dónde moverse.
                if (gridView.RowCount > 0)
                {
                    gridResultados.Focus();
                    gridView.FocusedRowHandle = 0;
                }
                e.Handled = true;
                break;

            case Keys.Escape:
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
                break;
        }
    }

    private void GridView_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Este Enter es agregar el artículo — lo mismo que el del cuadro de texto.
            e.Handled = true;
            e.SuppressKeyPress = true;
            SeleccionarArticuloBuscado();
        }
        else if ((e.KeyCode == Keys.Up && gridView.FocusedRowHandle == 0) || e.KeyCode == Keys.Escape)
        {
            // Vuelve el cajero al cuadro de texto (para escanear el código de barras o afinar la búsqueda
            // con otra palabra) en vez de quedarse clavado en la lista.
            txtBuscar.Focus();
            // The caret goes to the end, so the next typed character extends the search text
            // instead of replacing a selection.
            txtBuscar.SelectionStart = txtBuscar.Text.Length;
            e.Handled = true;
        }
    }

    /// <summary>Escribir una letra con el foco ya sobre la lista (no en el cuadro de texto) manda la letra
    /// de vuelta al cuadro y empieza a filtrar — el cajero no tiene que acordarse de clicquearlo primero.
    /// Las flechas y las teclas de navegación llegan por KeyDown, no por KeyPress, así que no
    /// interfieren con moverse por la lista.</summary>
    private void GridView_KeyPress(object sender, KeyPressEventArgs e)
    {
        // Control characters such as Backspace, Enter and Esc are not forwarded. The flag stops a
        // KeyPress raised while the text changes from being appended twice.
        if (_procesandoKeyPress || char.IsControl(e.KeyChar)) return;
        _procesandoKeyPress = true;
        try
        {
            txtBuscar.Focus();
            // Changing Text raises EditValueChanged, so the forwarded character goes through the
            // same 250 ms debounce as typed text.
            txtBuscar.Text += e.KeyChar;
            txtBuscar.SelectionStart = txtBuscar.Text.Length;
            e.Handled = true;
        }
        finally { _procesandoKeyPress = false; }
    }

    private void GridView_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
    {
        // Se pospone un instante al panel derecho para no competir con el pintado del renglón recién
        // seleccionado cuando las flechas mueven rápido por la lista — el panel se actualiza cuando el
        // movimiento para, no a cada renglón de paso.
        timerPanel.Stop();
        timerPanel.Start();
    }

    private void TimerPanel_Tick(object sender, EventArgs e)
    {
        timerPanel.Stop();
        CargarPanelDeFilaEnfocada();
    }

    private void CargarPanelDeFilaEnfocada()
    {
        DataRow? fila = gridView.FocusedRowHandle >= 0 ? gridView.GetDataRow(gridView.FocusedRowHandle) : null;
        ActualizarPanel(fila);
    }

    /// <summary>
    /// Returns "" when the column does not exist or holds DBNull, so the panel never throws on a
    /// search result missing optional columns.
    /// </summary>
    private static string Celda(DataRow row, string col)
        => row.Table.Columns.Contains(col) && row[col] != DBNull.Value ? row[col]?.ToString()?.Trim() ?? string.Empty : string.Empty;

    /// <summary>Sin artículo elegido el panel está vacío y todas sus secciones se esconden — no tiene caso
    /// reservar espacio para una caja de existencias o un precio cuando aún no se sabe de qué artículo se
    /// habla. En vez de eso aparece un mensaje fijo ("Elija un artículo de la lista...").</summary>
    private void MostrarSecciones(bool hayArticulo)
    {
        lblLista.Visible = lblListaCap.Visible = lblSku.Visible = hayArticulo;
        filaExistencia.Visible = hayArticulo;
        lblNivelesCap.Visible = gridNiveles.Visible = hayArticulo && !_opc.OcultarNiveles;
        lblExistDetCap.Visible = gridExistDet.Visible = hayArticulo && !_opc.OcultarExistencias;
    }

    /// <summary>Pinta el panel derecho con lo del artículo: nombre, clave y unidad, el precio de la lista de
    /// la caja, la miniatura, los niveles de precio, la existencia por almacén y la existencia en el almacén
    /// de la caja.</summary>
    private void ActualizarPanel(DataRow? row)
    {
        // Recorded even when null, so it always matches what the panel shows.
        _filaEnFicha = row;
        MostrarSecciones(row != null);
        if (row == null)
        {
            picPreview.Image = null;
            picPreview.Visible = false;
            lblNombre.Text = "Elija un artículo de la lista para ver su precio y su existencia.";
            lblNombre.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblSku.Text = lblLista.Text = lblListaCap.Text = string.Empty;
            lblExistValor.Text = string.Empty;
            lblExistAlmacen.Text = string.Empty;
            gridNiveles.DataSource = null;
            gridExistDet.DataSource = null;
            return;
        }

        lblNombre.Text = Celda(row, "Nombre");
        lblNombre.Appearance.ForeColor = TemaTouch.Texto;
        string clave = Celda(row, "Clave");
        string unidad = Celda(row, "UnidadNombre");
        // Clave "A10" with unit "Pieza" gives "Clave A10   ·   Pieza". Without a unit only "Clave
        // A10" is shown.
        lblSku.Text = unidad.Length > 0 ? "Clave " + clave + "   ·   " + unidad : "Clave " + clave;

        // A missing column, DBNull, zero or a negative price all end in the "Sin precio" branch.
        decimal precio = row.Table.Columns.Contains(ColPrecio) && row[ColPrecio] != DBNull.Value ? Convert.ToDecimal(row[ColPrecio]) : 0m;
        if (precio > 0)
        {
            // For example 1234.5 shows as "$1,234.50". This is a fixed pattern, unlike the culture
            // currency "c2" used in the grid.
            lblLista.Text = precio.ToString("$#,##0.00");
            lblLista.Appearance.ForeColor = TemaTouch.Exito;
            lblListaCap.Text = string.IsNullOrEmpty(_opc.NombreListaCaja) ? "Precio con impuestos" : "Lista " + _opc.NombreListaCaja + "   ·   con impuestos";
        }
        else
        {
            lblLista.Text = "Sin precio";
            lblLista.Appearance.ForeColor = IxriZo.Helpers.ColorSemantico.Alerta;
            lblListaCap.Text = "No tiene precio en la lista de esta caja: se captura en Artículos → Actualizar precios.";
        }

        int idArticulo = 0;
        // If IdArticulo is missing or not numeric, 0 is used. The stock query below then returns
        // null and shows "No se pudo leer la existencia."
        try { idArticulo = Convert.ToInt32(row["IdArticulo"]); } catch { idArticulo = 0; }

        // Miniatura de la imagen principal. Si el artículo no tiene imagen cargada, el cuadro se oculta
        // (no se reserva un hueco muerto).
        try
        {
            byte[]? miniatura = ArticulosImagenesService.ObtenerMiniaturaPrincipal(idArticulo);
            picPreview.Image = ArticulosImagenesService.AImage(miniatura);
        }
        catch { picPreview.Image = null; }
        // The image box is shown only when an image was obtained, including after a failure that
        // set it to null.
        picPreview.Visible = picPreview.Image != null;

        // If the tiers are hidden or no delegate was given, the grid keeps whatever it showed
        // before; MostrarSecciones has already hidden it when hidden.
        if (!_opc.OcultarNiveles && _opc.NivelesDe != null)
        {
            try
            {
                gridNiveles.DataSource = _opc.NivelesDe(idArticulo);
                GridColumn? c = gridViewNiveles.Columns["NivelPrecio"];
                if (c != null) { c.Caption = "Nivel"; c.Width = 55; }
                GridColumn? p = gridViewNiveles.Columns["PrecioNeto"];
                if (p != null)
                {
                    p.Caption = _opc.ImpuestosPrendidos ? "Precio con impuestos" : "Precio sin impuestos";
                    p.DisplayFormat.FormatType = FormatType.Numeric;
                    p.DisplayFormat.FormatString = "c2";
                }
                GridColumn? cm = gridViewNiveles.Columns["CantidadMinima"];
                if (cm != null)
                {
                    // Cantidad a partir de la cual aplica el precio del nivel.
                    cm.Caption = "Desde cantidad";
                    cm.DisplayFormat.FormatType = FormatType.Numeric;
                    // Up to three decimals with no trailing zeros: 12.5 shows "12.5" and 3 shows
                    // "3".
                    cm.DisplayFormat.FormatString = "#,##0.###";
                }
            }
            catch { gridNiveles.DataSource = null; }
        }

        if (!_opc.OcultarExistencias && _opc.ExistenciasDe != null)
        {
            try
            {
                gridExistDet.DataSource = _opc.ExistenciasDe(idArticulo);
                GridColumn? a = gridViewExistDet.Columns["Almacen"];
                if (a != null) { a.Caption = "Almacén"; a.Width = 70; }
                GridColumn? d = gridViewExistDet.Columns["Descripcion"];
                if (d != null) { d.Caption = "Nombre"; d.Width = 150; }
                GridColumn? ex = gridViewExistDet.Columns["ExistenciaActual"];
                if (ex != null)
                {
                    ex.Caption = "Existencia";
                    ex.DisplayFormat.FormatType = FormatType.Numeric;
                    ex.DisplayFormat.FormatString = "#,##0.###";
                    // The footer sum adds up every warehouse row, while the label above shows only
                    // the till's warehouse.
                    ex.SummaryItem.SummaryType = DevExpress.Data.SummaryItemType.Sum;
                    ex.SummaryItem.DisplayFormat = "Total: {0:#,##0.###}";
                }
            }
            catch { gridExistDet.DataSource = null; }
        }

        // With no till warehouse (IdAlmacen 0 or less), the query is skipped and the "could not
        // read" text is shown, the same as a failed query.
        decimal? existencia = _opc.IdAlmacen > 0 ? ConsultarExistencia(idArticulo, _opc.IdAlmacen) : null;
        string almacen = string.IsNullOrEmpty(_nombreAlmacen) ? "en el almacén de la caja" : "en " + _nombreAlmacen;
        if (existencia is decimal ex2)
        {
            lblExistValor.Text = ex2.ToString("#,##0.###");
            lblExistValor.Appearance.ForeColor = ex2 > 0 ? TemaTouch.Texto : IxriZo.Helpers.ColorSemantico.Malo;
            // Zero and negative stock both get the "sin existencia" suffix and the warning color.
            lblExistAlmacen.Text = ex2 > 0 ? almacen : almacen + ": sin existencia";
        }
        else
        {
            lblExistValor.Text = "—";
            lblExistValor.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblExistAlmacen.Text = "No se pudo leer la existencia.";
        }
    }

    /// <summary>Existencia de un artículo en un almacén, leída de <c>dbo.Existencias</c>. Devuelve null si
    /// no hay artículo o almacén, o si la consulta falla.</summary>
    private static decimal? ConsultarExistencia(int idArticulo, int idAlmacen)
    {
        // Null means "unknown", which is different from 0, meaning known to be empty.
        if (idArticulo <= 0 || idAlmacen <= 0) return null;
        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new("SELECT ISNULL(SUM(ISNULL(e.Existencia,0)),0) FROM dbo.Existencias e WHERE e.IdArticulo=@id AND e.IdAlmacen=@alm", cnn);
            cmd.Parameters.AddWithValue("@id", idArticulo);
            cmd.Parameters.AddWithValue("@alm", idAlmacen);
            object? val = cmd.ExecuteScalar();
            return val != null && val != DBNull.Value ? Convert.ToDecimal(val) : 0m;
        }
        catch (Exception ex) { AppLogger.Debug("[FrmBusquedaArticulos] existencia: " + ex.Message); return null; }
    }

    private static string ObtenerNombreAlmacen(int idAlmacen)
    {
        // No query is made without a warehouse. An empty name makes the panel say "en el almacén
        // de la caja".
        if (idAlmacen <= 0) return string.Empty;
        try
        {
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            using SqlCommand cmd = new("SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Almacenes WHERE IdAlmacen=@id", cnn);
            cmd.Parameters.AddWithValue("@id", idAlmacen);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }
        catch { return string.Empty; }
    }
}
