/*
 * Lists catalog articles that can still become laundry services, lets the user tick rows, and
 * passes the ticked articles to ServiciosDesdeArticulosService.Crear, exposing the returned plan
 * and created ids to the caller. Load reads the articles and the ids already linked to a service,
 * builds a grid table from the eligible ones, and closes the form if either read fails. Marcados
 * turns the grid's checked rows back into Articulo objects through _articulos, by id.
 * ActualizarSeleccion keeps the add button and the counter label in step with the checkbox
 * selection.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Lavanderia;
using static IxriZo.Core.Lavanderia.ServicioDesdeArticulo;

namespace IxriZo.Lavanderia;

/// <summary>
/// Alta rápida: marcar artículos que ya existen en el catálogo y se cobran en lavandería.
///
/// Cada artículo marcado se convierte en un servicio con <b>su mismo nombre</b>. Mientras
/// no tenga escalones, cobra el precio de lista del artículo.
/// </summary>
public partial class FrmArticulosComoServicio : XtraForm
{
    /// <summary>Plan aceptado. Nulo si el usuario cerró sin guardar.</summary>
    public Plan? Resultado { get; private set; }

    /// <summary>IdServicio de cada fila del plan que pudo crearse.</summary>
    public List<int> Creados { get; private set; } = new();

    /// <summary>
    /// Full article list, skipped ones included; Marcados resolves checked ids against it, so it
    /// must be loaded before any selection is read.
    /// </summary>
    private List<Articulo> _articulos = new();

    public FrmArticulosComoServicio()
    {
        InitializeComponent();
    }
    #region Carga

    private void FrmArticulosComoServicio_Load(object? sender, EventArgs e)
    {
        _articulos = ServiciosDesdeArticulosService.Articulos(out bool fallo);
        HashSet<int> ligados;
        try
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Ids of articles already tied to a service; these are left out of the grid.
            ligados = ServiciosDesdeArticulosService.ArticulosLigados(cn);
        }
        catch (Exception ex)
        {
            // Si no se sabe cuáles están ligados, no se adivina: se avisa y no se cargan.
            IxriZo.Helpers.AppLogger.Warn($"[FrmArticulosComoServicio] ligados: {ex.Message}");
            ligados = new HashSet<int>();
            fallo = true;
        }

        // Set by either the article read or the linked-id read, so the grid is never filled from a
        // partial picture.
        if (fallo)
        {
            XtraMessageBox.Show("No se pudo leer el catálogo de artículos. Cierre y vuelva a intentar; si sigue, revise la conexión.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
            return;
        }

        // Column names here must match the Titulo calls and the IdArticulo read in Marcados.
        var tabla = new DataTable();
        tabla.Columns.Add("IdArticulo", typeof(int));
        tabla.Columns.Add("Clave", typeof(string));
        tabla.Columns.Add("Articulo", typeof(string));
        tabla.Columns.Add("SeCobraPor", typeof(string));
        tabla.Columns.Add("Inventario", typeof(string));

        foreach (var a in _articulos)
        {
            // Se omiten los inactivos, los que ya están ligados a un servicio y los que no tienen nombre.
            if (!a.Activo || ligados.Contains(a.IdArticulo) || a.Nombre.Trim().Length == 0) continue;
            // The mode column shows "Kilo" only when ModoPropuesto returns PorPeso for the
            // article's EsPesable flag; any other mode shows "Pieza".
            tabla.Rows.Add(a.IdArticulo, a.Clave, a.Nombre,
                ServicioDesdeArticulo.ModoPropuesto(a.EsPesable) == ModoCobro.PorPeso ? "Kilo" : "Pieza",
                a.ManejaInventario ? "Sí" : "");
        }

        _grid.DataSource = tabla;
        Titulo("Clave", "Clave", 90);
        Titulo("Articulo", "Artículo", 330);
        Titulo("SeCobraPor", "Se cobrará por", 110);
        Titulo("Inventario", "Maneja inventario", 110);
        // IdArticulo stays in the table but is hidden, because Marcados reads it to map rows back
        // to articles.
        var idx = _view.Columns["IdArticulo"];
        if (idx != null) idx.Visible = false;

        // An empty grid gets a message chosen by whether any article was skipped as already
        // linked.
        if (tabla.Rows.Count == 0)
            _lblAyuda.Text = ligados.Count > 0
                ? "Todos los artículos activos del catálogo ya son servicios de lavandería. Dé de alta el artículo en su ficha si falta alguno."
                : "El catálogo no tiene artículos activos. Dé de alta el artículo en su ficha y vuelva aquí.";

        // Sets the label to "Ninguno marcado" and keeps the button disabled until a row is
        // checked.
        ActualizarSeleccion();
    }

    private void Titulo(string campo, string caption, int ancho)
    {
        var col = _view.Columns[campo];
        if (col == null) return;
        col.Caption = caption;
        col.Width = ancho;
    }
    #endregion
    #region Selección

    private void View_SelectionChanged(object? sender, DevExpress.Data.SelectionChangedEventArgs e) => ActualizarSeleccion();

    /// <summary>Los artículos marcados, recorriendo la vista filtrada.</summary>
    private List<Articulo> Marcados()
    {
        var ids = new List<int>();
        foreach (var fila in _view.GetSelectedRows())
        {
            // Negative handles are not data rows, so they are skipped.
            if (fila < 0) continue;
            var r = _view.GetDataRow(fila);
            if (r != null) ids.Add(Convert.ToInt32(r["IdArticulo"]));
        }

        var porId = _articulos.ToDictionary(a => a.IdArticulo);
        // Ids not found in _articulos are dropped; the rest keep the selection order.
        return ids.Where(porId.ContainsKey).Select(i => porId[i]).ToList();
    }

    private void ActualizarSeleccion()
    {
        // With n = 3 the label reads "3 artículos marcados" and the button is enabled; with 0 it
        // is disabled.
        var n = _view.SelectedRowsCount;
        _btnAgregar.Enabled = n > 0;
        _lblSeleccion.Text = n switch { 0 => "Ninguno marcado", 1 => "1 artículo marcado", _ => $"{n} artículos marcados" };
    }
    #endregion
    #region Agregar

    private void BtnAgregar_Click(object? sender, EventArgs e)
    {
        var marcados = Marcados();
        if (marcados.Count == 0) return;

        // Checked after the selection is known so the permission prompt can state the count; if
        // denied, nothing is created.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_LAV_TARIFAS",
                $"Agregar {marcados.Count} artículo(s) como servicios de lavandería")) return;

        // Inventario: avisa; no bloquea.
        var conInventario = marcados.Count(a => a.ManejaInventario);
        if (conInventario > 0)
        {
            var ok = XtraMessageBox.Show(
                $"{(conInventario == 1 ? "1 de los artículos marcados maneja" : $"{conInventario} de los artículos marcados manejan")} inventario.\n\n"
                + "Un servicio no tiene existencia: con el descuento de insumos encendido, cada orden le movería la suya. "
                + "Se puede apagar después en la rejilla de servicios.\n\n¿Agregarlos de todos modos?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer but Yes returns with the form still open and nothing created.
            if (ok != DialogResult.Yes) return;
        }

        try
        {
            // Resultado and Creados are set only when Crear returns; on an exception the form
            // stays open and Resultado keeps its previous value.
            var (plan, creados) = ServiciosDesdeArticulosService.Crear(marcados);
            Resultado = plan;
            Creados = creados;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudieron agregar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    #endregion
}
