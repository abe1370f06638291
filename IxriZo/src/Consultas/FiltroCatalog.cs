using Dapper;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.Consultas;

/// <summary>
/// Mapeo de dimensiones a sus columnas de consulta (alias). Dejar una columna vacía la
/// oculta y desactiva su filtro. ColTipoArticulo es la columna con el tipo de artículo.
/// </summary>
public sealed class FiltroCatalogoColumnas
{
    public string ColCategoria { get; init; }
    public string ColFamilia { get; init; }
    public string ColSubfamilia { get; init; }
    public string ColProveedor { get; init; }
    public string ColTipoArticulo { get; init; }
    public string ColCliente { get; init; }
    /// <summary>
    /// Columna (alias) con el número de CLIENTE de la que se saca su tipo de cliente; vacío omite el filtro
    /// de tipo de cliente.
    /// </summary>
    public string ColIdClienteParaTipo { get; init; }
}

/// <summary>
/// Barra de filtros que va en la PARTE SUPERIOR de las consultas/reportes. Pensada como cinta
/// horizontal, puede llevar muchos filtros sin estorbar el grid. Los filtros de catálogo son de
/// SELECCIÓN MÚLTIPLE.
/// </summary>
public sealed class FiltroCatalogoBar : PanelControl
{
    public CheckedComboBoxEdit Categorias { get; private set; } = null!;
    public CheckedComboBoxEdit Familias { get; private set; } = null!;
    public CheckedComboBoxEdit Subfamilias { get; private set; } = null!;
    public CheckedComboBoxEdit Proveedores { get; private set; } = null!;
    public CheckedComboBoxEdit TiposArticulo { get; private set; } = null!;
    public LookUpEdit Cliente { get; private set; } = null!;
    /// <summary>Filtro por TIPO DE CLIENTE.</summary>
    public ComboBoxEdit TipoCliente { get; private set; } = null!;
    private const string ParamTipoArt = "@fcbTipoArt";

    private bool _cargando;
    private bool _hayTipoArticulo;
    private bool _hayProveedorArticulo;

    /// <summary>
    /// Se disparó un cambio de filtro (toda selección/cambio usuario pasa por aquí). El reporte/consulta
    /// lo escucha para recargar con lo seleccionado.
    /// </summary>
    public event Action? Cambiado;

    /// <summary>Caché: ¿la columna Tipo existe en Articulos?</summary>
    public bool HayTipoArticulo => _hayTipoArticulo;

    /// <summary>¿El proveedor del artículo existe físicamente? Si no, no se muestra ni se filtra.</summary>
    public bool HayProveedorArticulo => _hayProveedorArticulo;
    private bool _hayCategoria;
    private bool _hayFamilia;
    private bool _haySubfamilia;

    public bool HayCategoria => _hayCategoria;
    public bool HayFamilia => _hayFamilia;
    public bool HaySubfamilia => _haySubfamilia;

    public FiltroCatalogoBar() : base()
    {
        // Reflujo responsivo: los campos se ordenan solos en varias filas y todo sobrevive a
        // cualquier ancho/DPI.
        Dock = DockStyle.Top;
        // This is only the starting height, because the reflow layout resizes the bar to fit its
        // rows.
        Height = 80; // reflujo: la altura sigue el número de filas
        ConstruirUI();
    }

    /// <summary>
    /// Monta la barra en un contenedor (normalmente el panel superior del reporte/pantalla) y la deja debajo
    /// del título, empujando el contenido hacia abajo en vez de tapar el grid.
    /// </summary>
    public static FiltroCatalogoBar Montar(Control host)
    {
        var barra = new FiltroCatalogoBar();
        host.Controls.Add(barra);
        // SendToBack puts the bar first in docking order. With Dock = Top it then sits at the very
        // top, and later Top-docked or Fill controls move below it.
        barra.SendToBack();
        return barra;
    }

    private void ConstruirUI()
    {
        Categorias = NuevoCombo(190);
        Familias = NuevoCombo(190);
        Subfamilias = NuevoCombo(190);
        Proveedores = NuevoCombo(190);
        TiposArticulo = NuevoCombo(160);
        Cliente = new LookUpEdit { Size = new Size(220, 22) };
        Cliente.Properties.NullText = "(Todos los clientes)";
        TipoCliente = new ComboBoxEdit { Size = new Size(160, 22) };
        TipoCliente.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;

        Familias.EditValueChanged += (_, _) =>
        {
            // During Cargar or Limpiar, subfamilies are reloaded explicitly, so this handler must
            // not also do it.
            if (_cargando) return;
            // Cambió la familia, recarga las subfamilias disponibles.
            ReporteFiltros.CargarSubfamilias(Subfamilias, ReporteFiltros.Seleccionados(Familias));
            Avisar();
        };

        // Categoría, Subfamilia, Proveedor, Tipo, Cliente y Tipo de cliente disparan recarga del
        // reporte con lo seleccionado.
        foreach (Control c in new Control[] { Categorias, Subfamilias, Proveedores, TiposArticulo, Cliente, TipoCliente })
            ((DevExpress.XtraEditors.BaseEdit)c).EditValueChanged += (_, _) => Avisar();

        // REFLUJO RESPONSIVO de pantalla: la barra de filtros ya no tiene píxeles de campo
        // fijos. Cada campo (etiqueta + control) es bloque flotante y los bloques que
        // caben en el ancho se ACOMODAN EN FILA NUEVA SOLOS — así no se montan ni se
        // salen por la derecha aunque la pantalla sea angosta / DPI alto / se maximice.
        // Ocultar un bloque reacomoda al instante.
        UiReflujo.EnContenedor(this, UiReflujo.Banda(
            UiReflujo.Campo("Categoría:", Categorias, 190, 62, 26),
            UiReflujo.Campo("Familia:", Familias, 190, 52, 26),
            UiReflujo.Campo("Subfamilia:", Subfamilias, 190, 66, 26),
            UiReflujo.Campo("Proveedor:", Proveedores, 190, 62, 26),
            UiReflujo.Campo("Tipo:", TiposArticulo, 160, 34, 26),
            UiReflujo.Campo("Cliente:", Cliente, 220, 50, 26),
            UiReflujo.Campo("Tipo cliente:", TipoCliente, 160, 72, 26)));
    }

    private static CheckedComboBoxEdit NuevoCombo(int ancho) =>
        new CheckedComboBoxEdit { Size = new Size(ancho, 22) };

    /// <summary>Notifica un cambio de filtro; los reportes se recargan solos en Cambiado.</summary>
    private void Avisar()
    {
        if (_cargando) return;
        Cambiado?.Invoke();
    }

    /// <summary>Carga los catálogos de todos los combos y detecta qué filtros aplican.</summary>
    public void Cargar()
    {
        // _cargando silences EditValueChanged while the catalogs are refilled, so loading does not
        // fire Cambiado once per combo or reload subfamilies midway.
        _cargando = true;
        try
        {
            ReporteFiltros.CargarCategorias(Categorias);
            ReporteFiltros.CargarFamilias(Familias);
            ReporteFiltros.CargarSubfamilias(Subfamilias, Array.Empty<int>());
            ReporteFiltros.CargarProveedores(Proveedores);
            ReporteFiltros.CargarClientes(Cliente);
            TipoClienteReporte.CargarCombo(TipoCliente);
            // Column detection runs last, so the visibility calls below see the flags it sets.
            ResolverEsquemaYTipos();
        }
        catch (Exception ex) { AppLogger.Debug($"[FiltroCatalogoBar] cargar catálogos: {ex.Message}"); }
        finally { _cargando = false; }
        // Cada combo solo se muestra si su columna existe en Articulos.
        UiReflujo.MostrarCampo(Categorias, _hayCategoria);
        UiReflujo.MostrarCampo(Familias, _hayFamilia);
        UiReflujo.MostrarCampo(Subfamilias, _haySubfamilia);
        UiReflujo.MostrarCampo(TiposArticulo, _hayTipoArticulo);
        // El filtro de tipo de cliente solo aparece si está disponible.
        UiReflujo.MostrarCampo(TipoCliente, TipoClienteReporte.Disponible);
    }

    /// <summary>
    /// Alias de <see cref="Cargar"/> para que las pantallas puedan usar el verbo que corresponda.
    /// </summary>
    public void CargarCatalogos() => Cargar();

    /// <summary>
    /// Detecta qué columnas existen en Articulos (categoría, familia, subfamilia, tipo y
    /// proveedor) y, si existe la columna Tipo, carga sus valores distintos en el combo
    /// de tipos de artículo.
    /// </summary>
    private void ResolverEsquemaYTipos()
    {
        var dtTipos = new DataTable();
        dtTipos.Columns.Add("Id", typeof(string));
        dtTipos.Columns.Add("Nombre", typeof(string));

        try
        {
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            _hayCategoria = ReporteFiltros.ColExiste(cn, "Articulos", "IdCategoria");
            _hayFamilia = ReporteFiltros.ColExiste(cn, "Articulos", "IdFamilia");
            _haySubfamilia = ReporteFiltros.ColExiste(cn, "Articulos", "IdSubfamilia");
            _hayTipoArticulo = ReporteFiltros.ColExiste(cn, "Articulos", "Tipo");
            _hayProveedorArticulo = ReporteFiltros.ColExiste(cn, "Articulos", "IdProveedor");

            if (_hayTipoArticulo)
            {
                var dt = new DataTable();
                new SqlDataAdapter(
                    "SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Tipo FROM dbo.Articulos " +
                    "WHERE Tipo IS NOT NULL AND LTRIM(RTRIM(Tipo)) <> '' " +
                    "ORDER BY 1", cn).Fill(dt);
                foreach (DataRow r in dt.Rows)
                {
                    var v = r["Tipo"]?.ToString() ?? "";
                    dtTipos.Rows.Add(v, v);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug($"[FiltroCatalogoBar] tipos de artículo: {ex.Message}");
        }

        // Asignar siempre la fuente y opciones de TipoArticulo,
        // independiente de si la columna existe o no. Si no existe ocultamos el control.
        TiposArticulo.Properties.DataSource = dtTipos;
        TiposArticulo.Properties.DisplayMember = "Nombre";
        TiposArticulo.Properties.ValueMember = "Id";
        TiposArticulo.Properties.SelectAllItemVisible = true;
        TiposArticulo.Properties.IncrementalSearch = true;
        TiposArticulo.Properties.NullText = "(Todos los tipos)";
        TiposArticulo.EditValue = null;
        // El proveedor del artículo solo aparece si la columna existe físicamente.
        UiReflujo.MostrarCampo(Proveedores, _hayProveedorArticulo);
    }

    /// <summary>
    /// Reacomoda la barra mostrando SOLO los filtros que el reporte usa y de los que la base
    /// tiene su columna. Debe llamarse DESPUÉS de Cargar(), que es donde se detectan las columnas.
    /// </summary>
    public void MostrarFiltros(bool categoria = true, bool familia = true,
        bool subfamilia = true, bool proveedor = true, bool tipoArticulo = true,
        bool cliente = true, bool tipoCliente = true)
    {
        // REFLUJO: se muestra/oculta cada bloque y los siguientes se corren solos.
        UiReflujo.MostrarCampo(Categorias, categoria && _hayCategoria);
        UiReflujo.MostrarCampo(Familias, familia && _hayFamilia);
        UiReflujo.MostrarCampo(Subfamilias, subfamilia && _haySubfamilia);
        UiReflujo.MostrarCampo(Proveedores, proveedor && _hayProveedorArticulo);
        UiReflujo.MostrarCampo(TiposArticulo, tipoArticulo && _hayTipoArticulo);
        UiReflujo.MostrarCampo(Cliente, cliente);
        UiReflujo.MostrarCampo(TipoCliente, tipoCliente && TipoClienteReporte.Disponible);
    }

    /// <summary>
    /// Muestra/oculta cada filtro según si la pantalla mapeó su columna (alias) en
    /// <paramref name="cols"/>: si una pantalla no trae cliente (sus consultas no tienen
    /// clave de cliente), su filtro de cliente y el de tipo de cliente se ocultan solos.
    /// </summary>
    public void SincronizarVisibilidad(FiltroCatalogoColumnas cols)
    {
        MostrarFiltros(
            !string.IsNullOrWhiteSpace(cols.ColCategoria),
            !string.IsNullOrWhiteSpace(cols.ColFamilia),
            !string.IsNullOrWhiteSpace(cols.ColSubfamilia),
            !string.IsNullOrWhiteSpace(cols.ColProveedor),
            !string.IsNullOrWhiteSpace(cols.ColTipoArticulo),
            !string.IsNullOrWhiteSpace(cols.ColCliente),
            !string.IsNullOrWhiteSpace(cols.ColIdClienteParaTipo));
    }

    public List<int> CategoriasSeleccionadas() => ReporteFiltros.Seleccionados(Categorias);
    public List<int> FamiliasSeleccionadas() => ReporteFiltros.Seleccionados(Familias);
    public List<int> SubfamiliasSeleccionadas() => ReporteFiltros.Seleccionados(Subfamilias);
    public List<int> ProveedoresSeleccionados() => ReporteFiltros.Seleccionados(Proveedores);
    public int? ClienteSeleccionado() => ReporteFiltros.ClienteSeleccionado(Cliente);

    /// <summary>Tipos de artículo seleccionados (valor del campo Tipo de Articulos, no ID).</summary>
    public List<string> TiposArticuloSeleccionados()
    {
        var lst = new List<string>();
        var raw = TiposArticulo.EditValue?.ToString();
        if (string.IsNullOrWhiteSpace(raw)) return lst;
        // The checked combo reports its value as a comma-separated string. A Tipo value that
        // itself contains a comma is split into two entries here.
        foreach (var s in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = s.Trim();
            if (t.Length > 0) lst.Add(t);
        }
        return lst;
    }

    /// <summary>
    /// Devuelve el WHERE adicional (con " AND ...") basado en los filtros activos y
    /// el mapeo de columnas del reporte. Solo agrega condiciones para los filtros cuya
    /// columna (alias) fue proporcionada en <paramref name="cols"/>.
    /// </summary>
    public string ConstruirWhere(FiltroCatalogoColumnas cols)
    {
        // Every fragment starts with " AND ". The result is empty when nothing applies, so callers
        // append it after an existing WHERE.
        var sb = new StringBuilder();

        // A condition needs both the screen mapping and the physical column, the same rule
        // MostrarFiltros uses, so a hidden combo never filters.
        if (!string.IsNullOrWhiteSpace(cols.ColCategoria) && _hayCategoria)
            sb.Append(ReporteFiltros.InClause(cols.ColCategoria, CategoriasSeleccionadas()));

        if (!string.IsNullOrWhiteSpace(cols.ColFamilia) && _hayFamilia)
            sb.Append(ReporteFiltros.InClause(cols.ColFamilia, FamiliasSeleccionadas()));

        if (!string.IsNullOrWhiteSpace(cols.ColSubfamilia) && _haySubfamilia)
            sb.Append(ReporteFiltros.InClause(cols.ColSubfamilia, SubfamiliasSeleccionadas()));

        if (!string.IsNullOrWhiteSpace(cols.ColProveedor) && _hayProveedorArticulo)
            sb.Append(ReporteFiltros.InClause(cols.ColProveedor, ProveedoresSeleccionados()));

        if (!string.IsNullOrWhiteSpace(cols.ColTipoArticulo) && _hayTipoArticulo)
        {
            var tipos = TiposArticuloSeleccionados();
            // An empty selection adds no condition, which means "all types".
            if (tipos.Count > 0)
            {
                var paramNames = new List<string>(tipos.Count);
                // Each selected type gets its own numbered parameter, so values are never spliced
                // into the SQL text. Three selected types give " AND LTRIM(RTRIM(col)) IN
                // (@fcbTipoArt0,@fcbTipoArt1,@fcbTipoArt2)". AgregarParametros must then be called
                // on the same command.
                for (int i = 0; i < tipos.Count; i++) paramNames.Add($"{ParamTipoArt}{i}");
                // The column is trimmed the same way as the DISTINCT query that fills the combo,
                // so a stored value with padding still matches the trimmed item the user picked.
                sb.Append($" AND LTRIM(RTRIM({cols.ColTipoArticulo})) IN ({string.Join(",", paramNames)})");
            }
        }

        // The customer filter does not depend on a schema flag. Only the screen mapping decides
        // whether it applies.
        if (!string.IsNullOrWhiteSpace(cols.ColCliente))
            sb.Append(ReporteFiltros.FiltroCliente(cols.ColCliente, Cliente));

        if (!string.IsNullOrWhiteSpace(cols.ColIdClienteParaTipo))
            sb.Append(TipoClienteReporte.WherePorIdCliente(cols.ColIdClienteParaTipo, TipoCliente));

        return sb.ToString();
    }

    /// <summary>Agrega los parámetros de los filtros activos al SqlCommand.</summary>
    public void AgregarParametros(SqlCommand cmd)
    {
        // Parameters are added only when the Tipo column exists, the same condition ConstruirWhere
        // uses, so @fcbTipoArt0..N-1 line up with the placeholders it wrote. The mapped
        // ColTipoArticulo is not checked here, so a command whose SQL did not come from
        // ConstruirWhere can still get these parameters.
        if (_hayTipoArticulo)
        {
            var tipos = TiposArticuloSeleccionados();
            for (int i = 0; i < tipos.Count; i++)
            {
                var pName = $"{ParamTipoArt}{i}";
                // The Contains check lets this run more than once on the same command without
                // throwing on a duplicate name. A parameter that already exists keeps its old
                // value.
                if (!cmd.Parameters.Contains(pName)) cmd.Parameters.AddWithValue(pName, tipos[i]);
            }
        }
        // The customer-type parameter is added whether or not ColIdClienteParaTipo was mapped.
        if (!cmd.Parameters.Contains(TipoClienteReporte.NombreParametro))
            TipoClienteReporte.AgregarParametro(cmd, TipoCliente);
    }

    public void Limpiar()
    {
        _cargando = true;
        try
        {
            Categorias.EditValue = null;
            Familias.EditValue = null;
            // Clearing families means no parent is selected, so the subfamily list is rebuilt
            // empty rather than just unchecked.
            ReporteFiltros.CargarSubfamilias(Subfamilias, Array.Empty<int>());
            Proveedores.EditValue = null;
            TiposArticulo.EditValue = null;
            Cliente.EditValue = null;
            // Index 0 is treated as the "no customer type" choice. An empty item list leaves the
            // selection as it is.
            if (TipoCliente.Properties.Items.Count > 0) TipoCliente.SelectedIndex = 0;
        }
        finally { _cargando = false; }
        // A single notification after the whole reset, instead of one per control.
        Avisar();
    }

    public string Descripcion()
    {
        var partes = new List<string>();
        void Con(string etiqueta, CheckedComboBoxEdit combo)
        {
            int n = ReporteFiltros.Seleccionados(combo).Count;
            if (n > 0) partes.Add($"{etiqueta}: {n} seleccionada(s)");
        }
        Con("Categorías", Categorias);
        Con("Familias", Familias);
        Con("Subfamilias", Subfamilias);
        // Proveedores is listed only when its column exists. Categories, families and subfamilies
        // are listed from their combos regardless.
        if (_hayProveedorArticulo) Con("Proveedores", Proveedores);
        var tipos = TiposArticuloSeleccionados();
        if (_hayTipoArticulo && tipos.Count > 0) partes.Add("Tipo: " + string.Join(", ", tipos));
        if (ClienteSeleccionado() is not null) partes.Add("Cliente: " + Cliente.Text);
        var tc = TipoClienteReporte.Seleccionado(TipoCliente);
        if (!string.IsNullOrWhiteSpace(tc)) partes.Add("Tipo de cliente: " + tc);
        // Three spaces separate the parts. An empty string means no filter is active.
        return partes.Count == 0 ? "" : string.Join("   ", partes);
    }
}
