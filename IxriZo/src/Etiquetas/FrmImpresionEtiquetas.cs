namespace IxriZo.Etiquetas;

using System.Data;
using System.Drawing.Printing;
using IxriZo.Articulos;
using IxriZo.Core.Datos;
using DevExpress.XtraGrid.Columns;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Core.Etiquetas;
using IxriZo.Helpers;
using IxriZo.Security;

public partial class FrmImpresionEtiquetas : DevExpress.XtraEditors.XtraForm
{
    // ─── Nivel de precio ──────────────────────
    /// <summary>Niveles disponibles en el combo: los niveles que existen en la
    /// tabla Precios (ej. 1 y 2). El nivel 1 siempre está (precio normal).</summary>
    private readonly List<int> _nivelesPrecio = new();
    /// <summary>Niveles de precio de TODOS los artículos cargados, para imprimir
    /// el precio mayoreo en la etiqueta sin tocar a la base.</summary>
    private readonly Dictionary<int, List<EtiquetaPrecioNivel>> _nivelesArticulo = new();
    /// <summary>Idem, pero de las listas NO principales: se usan cuando el
    /// artículo no tiene precios en la lista principal.</summary>
    private readonly Dictionary<int, List<EtiquetaPrecioNivel>> _nivelesOtraLista = new();

    /// <summary>Textos de almacén/tienda elegidos en la pantalla, para __STORE__.</summary>
    private string _almacenTexto = string.Empty;
    /// <summary>
    /// The store text is also filled in for person and free labels when the person row brings no
    /// store.
    /// </summary>
    private string _tiendaTexto  = string.Empty;
    private string _empresaTexto = string.Empty;

    /// <summary>Impuestos del artículo (IVA, IEPS, cuota IEPS, si es exento) cargados con
    /// <see cref="CargarFiscal"/>.</summary>
    private readonly Dictionary<int, (decimal ivaPct, decimal iepsPct, decimal iepsCuotaUnit, bool exento)> _fiscal = new();
    /// <summary>
    /// This starts true but is overwritten by CargarFiscal. When it is false, Neto() returns the
    /// base price unchanged.
    /// </summary>
    private bool _impuestosActivos = true;

    /// <summary>Nivel de precio que se va a imprimir. Siempre hay al menos el 1.</summary>
    private int NivelSeleccionado()
    {
        int i = cmbNivelPrecio.SelectedIndex;
        // An out-of-range index, including -1 when the combo is empty, falls back to level 1, the
        // normal price.
        return i >= 0 && i < _nivelesPrecio.Count ? _nivelesPrecio[i] : 1;
    }

    /// <summary>
    /// The main list is the active one whose trimmed, upper-case name is PUBLICO EN GENERAL.
    /// Otherwise it is the active list with the lowest id. The result is null when the table does
    /// not exist, has no active list, or the query fails. With null, queries do not filter by list.
    /// </summary>
    private static int? ResolverListaPrincipal(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        try
        {
            if (!TablaExiste(cnn, "ListasPrecios")) return null;
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT TOP 1 IdListaPrecio FROM dbo.ListasPrecios WHERE ISNULL(Activo,1)=1
ORDER BY CASE WHEN LTRIM(RTRIM(UPPER(ISNULL(Nombre,''))))='PUBLICO EN GENERAL' THEN 0 ELSE 1 END, IdListaPrecio", cnn);
            var r = cmd.ExecuteScalar();
            return r is null || r is DBNull ? null : Convert.ToInt32(r);
        }
        catch { return null; }
    }

    private static bool TablaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string t)
    {
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@o", "dbo." + t);
        // The ?? 0 covers a null result. The CASE always returns a row, but the null check keeps
        // the conversion from failing.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private static bool ColExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string t, string col)
    {
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + t);
        cmd.Parameters.AddWithValue("@c", col);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Rellena un combobox con «Todos» + los valores DISTINCT de una
    /// columna derivada (expresión SQL sobre los mismos JOINs que la consulta).</summary>
    private static void PoblarCombo(
        DevExpress.XtraEditors.ComboBoxEdit combo, string? sql,
        Microsoft.Data.SqlClient.SqlConnection cnn, (string nombre, object valor)? param = null)
    {
        combo.Properties.Items.Clear();
        combo.Properties.Items.Add("Todos");
        if (!string.IsNullOrEmpty(sql))
        {
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
                if (param.HasValue) cmd.Parameters.AddWithValue(param.Value.nombre, param.Value.valor);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var v = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
                    if (!string.IsNullOrWhiteSpace(v))
                        combo.Properties.Items.Add(v);
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] PoblarCombo: {ex.Message}"); }
        }
        combo.SelectedIndex = 0;
    }

    /// <summary>Resultado de detectar el modelo de catálogo: el artículo puede
    /// traer el texto (Familia) o el Id (IdFamilia) con su tabla.</summary>
    private sealed class CatalogoSql
    {
        /// <summary>
        /// "''" is the marker for "this database has no such column". Every caller compares against
        /// this exact string to skip the column.
        /// </summary>
        public string Familia = "''", Subfamilia = "''", Categoria = "''";
        public string FamiliaWhere = "''", SubfamiliaWhere = "''", CategoriaWhere = "''";
        public string Joins = string.Empty;
    }

    /// <summary>Re-popula SOLO Subfamilia filtrada por la Familia elegida.</summary>
    private void RepoblarSubfamilia(Microsoft.Data.SqlClient.SqlConnection cnn, CatalogoSql cat)
    {
        if (cat.Subfamilia == "''") { PoblarCombo(cmbSubfamilia, null, cnn); return; }

        string? fam = ValorCombo(cmbFamilia);
        // The filter is applied only when a family is chosen and the model has a column to compare
        // it against.
        bool condicionable = fam != null && cat.FamiliaWhere != "''";
        string cond = condicionable ? $"AND {cat.FamiliaWhere} = @Familia" : string.Empty;

        string sql = $@"SELECT DISTINCT {cat.Subfamilia} AS Valor
FROM Articulos a{cat.Joins}
WHERE ISNULL(a.Activo,1)=1 {cond}
ORDER BY Valor";

        PoblarCombo(cmbSubfamilia, sql, cnn,
            condicionable ? ("@Familia", fam!) : ((string, object)?)null);
    }

    /// <summary>Re-popula SOLO el combo Almacén según la Tienda elegida.
    /// La relación es Almacenes.IdTienda.</summary>
    private void RepoblarAlmacen(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        string? tienda = ValorCombo(cmbTienda);
        // A store name that does not resolve gives null, and then all active warehouses are
        // listed.
        int? idTienda  = tienda is null ? null : ResolverIdTienda(cnn, tienda);

        string sql = idTienda.HasValue
            ? "SELECT ISNULL(Nombre,'') AS Valor FROM Almacenes WHERE ISNULL(Activo,1)=1 AND IdTienda=@IdTienda ORDER BY Nombre"
            : "SELECT ISNULL(Nombre,'') AS Valor FROM Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre";

        PoblarCombo(cmbAlmacen, sql, cnn,
            idTienda.HasValue ? ("@IdTienda", idTienda.Value) : ((string, object)?)null);
    }

    /// <summary>Texto del combo sin el «Todos» (null = sin filtro).</summary>
    private static string? ValorCombo(DevExpress.XtraEditors.ComboBoxEdit combo)
    {
        string v = combo.EditValue?.ToString() ?? "Todos";
        return v == "Todos" || string.IsNullOrWhiteSpace(v) ? null : v;
    }

    private void FrmImpresionEtiquetas_Load(object sender, EventArgs e)
    {
        // The flag stays on for the whole setup, so each combo filled here does not trigger its
        // own reload. The single CargarArticulos at the end does the loading.
        _cargandoFiltros = true;
        CargarPlantillas();
        CargarImpresoras();
        CargarFiltros();
        CargarEmpresa();

        cmbCantidadModo.Properties.Items.Clear();
        cmbCantidadModo.Properties.Items.AddRange(new object[] { ModoPersonalizada, ModoExistencia });
        // Modo nuevo: las copias de cada artículo son las que le recibieron al capturar.
        if (_copiasRecibidas.Count > 0) cmbCantidadModo.Properties.Items.Add(ModoRecibido);
        cmbCantidadModo.SelectedIndex = _copiasRecibidas.Count > 0
            ? cmbCantidadModo.Properties.Items.Count - 1 : 0;
        // The minimum is 1, matching spinCantidad.MinValue, even if the template's default is 0 or
        // less.
        spinCantidad.Value = Math.Max(1, _plantilla.CantidadDef);
        // This runs while the flag is still on. Setting the origin index to 0 must not reload, or
        // the articles would load twice.
        ConfigurarOrigen();

        _cargandoFiltros = false;
        CargarArticulos();
    }

    // ─── Plantillas ───────────────────────────

    private void CargarPlantillas()
    {
        _cfg = EtiquetaConfig.Cargar();
        _plantilla = _cfg.Actual();

        cmbPlantilla.Properties.Items.Clear();
        foreach (var p in _cfg.Plantillas) cmbPlantilla.Properties.Items.Add(p.Nombre);
        int i = _cfg.Plantillas.IndexOf(_plantilla);
        // When the current template is not in the list, the first one is selected.
        cmbPlantilla.SelectedIndex = i >= 0 ? i : 0;
    }

    private void cmbPlantilla_SelectedIndexChanged(object? sender, EventArgs e)
    {
        int i = cmbPlantilla.SelectedIndex;
        if (i < 0 || i >= _cfg.Plantillas.Count) return;
        _plantilla = _cfg.Plantillas[i];
        // The folio and vigencia fields follow the template even during setup. Quantity and
        // printer are left alone then, so the defaults already set are not overwritten.
        ActualizarCamposPlantilla();
        if (_cargandoFiltros) return;
        spinCantidad.Value = Math.Max(1, _plantilla.CantidadDef);
        PreseleccionarImpresora(_plantilla.Impresora);
    }

    private void btnDisenar_Click(object? sender, EventArgs e)
    {
        using (var frm = new FrmDisenioEtiqueta())
            frm.ShowDialog(this);
        // Al volver, la plantilla pudo haber cambiado: recargar y conservar selección.
        _cargandoFiltros = true;
        try
        {
            CargarPlantillas();
            PreseleccionarImpresora(_plantilla.Impresora);
        }
        finally { _cargandoFiltros = false; }
    }

    // ─── Impresoras ───────────────────────────

    private void CargarEmpresa()
    {
        // When the company cannot be read, the label's company field stays empty. The screen still
        // opens.
        try { _empresaTexto = new EmpresaIdentidad().RazonSocial; }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] empresa: {ex.Message}"); }
    }

    private void CargarImpresoras()
    {
        try
        {
            cmbImpresora.Properties.Items.Clear();
            foreach (string p in PrinterSettings.InstalledPrinters)
                cmbImpresora.Properties.Items.Add(p);
            PreseleccionarImpresora(_plantilla.Impresora);
        }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] CargarImpresoras: {ex.Message}"); }
    }

    /// <summary>Deja preseleccionada la impresora; si no está instalada se agrega
    /// como entrada para que el operador vea cuál falta.</summary>
    private void PreseleccionarImpresora(string? deseada)
    {
        // With no printer stored in the template, the current choice is kept. When nothing is
        // chosen, the first installed printer is taken.
        if (string.IsNullOrWhiteSpace(deseada))
        {
            if (cmbImpresora.Properties.Items.Count > 0 && cmbImpresora.SelectedIndex < 0)
                cmbImpresora.SelectedIndex = 0;
            return;
        }
        // Primero el nombre resuelto contra las impresoras de esta máquina;
        // si no aparece, el nombre tal como lo guardó la plantilla.
        string resuelta = PrinterResolver.ResolverImpresora(deseada!);
        int idx = cmbImpresora.Properties.Items.IndexOf(resuelta);
        if (idx < 0) idx = cmbImpresora.Properties.Items.IndexOf(deseada!);
        if (idx >= 0) { cmbImpresora.SelectedIndex = idx; return; }
        // A printer that is not installed is added at the top and selected. Printing then targets
        // that name and is reported by the print service.
        cmbImpresora.Properties.Items.Insert(0, deseada!);
        cmbImpresora.SelectedIndex = 0;
    }

    // ─── Filtros ──────────────────────────────

    private void CargarFiltros()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var cat = ResolverCatalogo(cnn);
            var cols = ObtenerColumnasArticulos(cnn);

            // Valores distintos de una expresión del catálogo (null si el modelo no la tiene).
            string? Distintos(string expr) => expr == "''"
                ? null
                : $"SELECT DISTINCT {expr} AS Valor FROM Articulos a{cat.Joins} WHERE ISNULL(a.Activo,1)=1 ORDER BY Valor";

            PoblarCombo(cmbCategoria, Distintos(cat.Categoria), cnn);
            PoblarCombo(cmbFamilia, Distintos(cat.Familia), cnn);
            PoblarCombo(cmbSubfamilia, Distintos(cat.Subfamilia), cnn);
            PoblarCombo(cmbTipo, cols.Contains("Tipo")
                ? "SELECT DISTINCT ISNULL(a.Tipo,'') AS Valor FROM Articulos a WHERE ISNULL(a.Activo,1)=1 ORDER BY Valor"
                : null, cnn);
            PoblarCombo(cmbAlmacen, "SELECT ISNULL(Nombre,'') AS Valor FROM Almacenes WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
            PoblarCombo(cmbTienda, "SELECT ISNULL(Nombre,'') AS Valor FROM Tiendas  WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cnn);
            CargarNivelesPrecio(cnn);
        }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] CargarFiltros: {ex.Message}"); }
    }

    /// <summary>Detecta cómo guarda la base los precios (tabla Precios, lista,
    /// nivel) y llena el combo de niveles.</summary>
    private void CargarNivelesPrecio(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        _nivelesPrecio.Clear();
        cmbNivelPrecio.Properties.Items.Clear();
        // The price model is detected from the schema. Without Precios.ArticuloId there is no
        // price table, and the base price of the article is used instead.
        _tienePrecios  = TablaExiste(cnn, "Precios") && ColExiste(cnn, "Precios", "ArticuloId");
        _tieneLista    = _tienePrecios && ColExiste(cnn, "Precios", "ListaPrecioId");
        _tieneNivel    = _tienePrecios && ColExiste(cnn, "Precios", "NivelPrecio");
        _idListaPrecio = ResolverListaPrincipal(cnn);

        var niveles = new List<int>();
        if (_tieneNivel)
        {
            try
            {
                // Levels are taken only from the main list when there is one, so the combo does
                // not offer levels that exist only in other lists.
                string filtroLista = _tieneLista && _idListaPrecio.HasValue ? " AND ISNULL(ListaPrecioId,0)=@L" : "";
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                    "SELECT DISTINCT ISNULL(NivelPrecio,1) AS N FROM dbo.Precios WHERE ISNULL(Activo,1)=1"
                    + filtroLista + " ORDER BY 1", cnn);
                if (_idListaPrecio.HasValue) cmd.Parameters.AddWithValue("@L", _idListaPrecio.Value);
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) niveles.Add(Convert.ToInt32(rd["N"]));
            }
            catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] niveles: {ex.Message}"); }
        }
        // Level 1 is always offered, even if the table has no row for it, because it is the
        // fallback of NivelSeleccionado.
        if (!niveles.Contains(1)) niveles.Insert(0, 1);

        foreach (int n in niveles)
        {
            _nivelesPrecio.Add(n);
            cmbNivelPrecio.Properties.Items.Add(n switch
            {
                1 => "1 — Normal",
                2 => "2 — Mayoreo",
                _ => $"{n} — Nivel {n}",
            });
        }
        cmbNivelPrecio.SelectedIndex = 0;
        // Without a level column, the combo is shown with only level 1 and cannot be changed.
        cmbNivelPrecio.Enabled = _tieneNivel;
    }

    // ─── Cantidad ─────────────────────────────

    private void cmbCantidadModo_SelectedIndexChanged(object? sender, EventArgs e)
    {
        string modo = cmbCantidadModo.EditValue?.ToString() ?? ModoPersonalizada;
        // The quantity box applies only to the custom mode. The other modes take their counts from
        // stock or from what was received.
        spinCantidad.Enabled = (modo == ModoPersonalizada);
    }

    private void Filtro_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_cargandoFiltros) return;

        // Cascada Tienda→Almacén y Familia→Subfamilia: al cambiar el padre se
        // re-pueblan los hijos para que SÓLO ofrezcan lo que existe bajo él.
        if (sender == cmbFamilia || sender == cmbTienda)
        {
            // The flag is needed because refilling the child sets its SelectedIndex, which raises
            // this same handler again.
            _cargandoFiltros = true;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (sender == cmbFamilia) RepoblarSubfamilia(cnn, ResolverCatalogo(cnn));
                else RepoblarAlmacen(cnn);
            }
            catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] cascada: {ex.Message}"); }
            finally { _cargandoFiltros = false; }
        }

        // The grid reloads even when the cascade failed, using the filters as they stand.
        CargarArticulos();
    }

    private void btnBuscar_Click(object? sender, EventArgs e) => Recargar();

    // ─── Carga del grid ───────────────────────

    private void CargarArticulos()
    {
        try
        {
            string buscar = txtBuscar.Text.Trim();

            _articulos = new DataTable("Articulos");
            _articulos.Columns.Add("Imprimir", typeof(bool));

            using var cnn = SqlConnectionFactory.OpenNew();

            var cat = ResolverCatalogo(cnn);
            var cols = ObtenerColumnasArticulos(cnn);

            // Valores resueltos de los filtros (null = «Todos» = sin filtro).
            string? categoria  = ValorCombo(cmbCategoria);
            string? familia    = ValorCombo(cmbFamilia);
            string? subfamilia = ValorCombo(cmbSubfamilia);
            string? tipo       = ValorCombo(cmbTipo);
            // A name that does not resolve to an id yields null, which means "no warehouse filter"
            // rather than an empty result.
            int? idAlmacen     = ValorCombo(cmbAlmacen) is { } an ? ResolverIdAlmacen(cnn, an) : null;
            int? idTienda      = ValorCombo(cmbTienda)  is { } tn ? ResolverIdTienda(cnn, tn)  : null;

            // Textos de almacén y tienda de los renglones filtrados, para __STORE__.
            _almacenTexto = ValorCombo(cmbAlmacen) ?? string.Empty;
            _tiendaTexto  = ValorCombo(cmbTienda)  ?? string.Empty;

            // Existencia: por almacén, por tienda (vía Almacenes) o total.
            string exist;
            // The warehouse takes priority over the store when both are chosen. Stock is summed
            // only for that warehouse.
            if (idAlmacen.HasValue)
                exist = "(SELECT ISNULL(SUM(e.Existencia),0) FROM Existencias e WHERE e.IdArticulo=a.IdArticulo AND e.IdAlmacen=@IdAlmacen)";
            else if (idTienda.HasValue)
                exist = "(SELECT ISNULL(SUM(e.Existencia),0) FROM Existencias e JOIN Almacenes al ON al.IdAlmacen=e.IdAlmacen WHERE e.IdArticulo=a.IdArticulo AND al.IdTienda=@IdTienda)";
            else
                exist = "(SELECT ISNULL(SUM(e.Existencia),0) FROM Existencias e WHERE e.IdArticulo=a.IdArticulo)";

            // Unidad (LEFT JOIN: no descarta artículos sin unidad).
            string unidadSel = "''";
            string unidadJoin = string.Empty;
            if (cols.Contains("IdUnidad"))
            {
                unidadJoin = " LEFT JOIN Unidades u ON u.IdUnidad = a.IdUnidad";
                unidadSel = "ISNULL(u.Nombre,'')";
            }
            string tipoSel = cols.Contains("Tipo") ? "ISNULL(a.Tipo,'')" : "''";
            string maxSel  = cols.Contains("PrecioMaximo") ? "a.PrecioMaximo" : "CAST(NULL AS DECIMAL(18,2))";

            // Proveedor (LEFT JOIN).
            bool tieneProv = cols.Contains("IdProveedor");
            string provJoin = tieneProv ? " LEFT JOIN Proveedores p ON p.IdProveedor = a.IdProveedor" : string.Empty;
            string provSel = tieneProv ? "ISNULL(p.Nombre,'')" : "''";

            // Código de barras.
            bool tieneCB = cols.Contains("CodigoBarras");
            string cbSel = tieneCB ? "ISNULL(a.CodigoBarras,'')" : "''";

            // Precio base del artículo (PrecioVenta, si no Precio, si no 0).
            string precioBaseSel = cols.Contains("PrecioVenta") ? "ISNULL(a.PrecioVenta,0)"
                                 : cols.Contains("Precio")      ? "ISNULL(a.Precio,0)" : "0";

            int nivel = NivelSeleccionado();

            // Precio del nivel elegido en la lista principal; sin renglón en
            // Precios, el precio base del artículo. El mayoreo = nivel 2 de la
            // misma lista (sin niveles: la menor cantidad mínima mayor que 1).
            string cantMincap  = precioBaseSel;
            string precioSelEt, precioMayoreoSel, cantMinMayoreoSel;
            if (_tienePrecios)
            {
                string antiJoinPrincipal = _tieneLista && _idListaPrecio.HasValue
                    ? " AND ISNULL(pr.ListaPrecioId,0)=@IdLista" : "";
                string antiJoin2 = _tieneLista && _idListaPrecio.HasValue
                    ? " AND ISNULL(pr2.ListaPrecioId,0)=@IdLista" : "";
                string nivelExpr = _tieneNivel
                    ? " AND ISNULL(pr.NivelPrecio,1)=@Nivel" : string.Empty;
                // With levels, wholesale is level 2 of the same list. Without levels, it is the
                // lowest minimum quantity above 1.
                string nivelExpr2 = _tieneNivel
                    ? "ISNULL(pr2.NivelPrecio,1)=2" : "ISNULL(pr2.CantidadMinima,1)>1";

                precioSelEt = $@"ISNULL((SELECT TOP 1 pr.Precio FROM dbo.Precios pr
                        WHERE pr.ArticuloId=a.IdArticulo AND ISNULL(pr.Activo,1)=1{nivelExpr}{antiJoinPrincipal}
                        ORDER BY ISNULL(pr.CantidadMinima,1) ASC), {cantMincap})";
                precioMayoreoSel = $@"(SELECT TOP 1 pr2.Precio FROM dbo.Precios pr2
                        WHERE pr2.ArticuloId=a.IdArticulo AND ISNULL(pr2.Activo,1)=1 AND {nivelExpr2}{antiJoin2}
                        ORDER BY ISNULL(pr2.CantidadMinima,1) ASC)";
                cantMinMayoreoSel = $@"(SELECT TOP 1 ISNULL(pr2.CantidadMinima,1) FROM dbo.Precios pr2
                        WHERE pr2.ArticuloId=a.IdArticulo AND ISNULL(pr2.Activo,1)=1 AND {nivelExpr2}{antiJoin2}
                        ORDER BY ISNULL(pr2.CantidadMinima,1) ASC)";
            }
            else
            {
                precioSelEt = cantMincap;
                precioMayoreoSel = "CAST(NULL AS DECIMAL(18,2))";
                cantMinMayoreoSel = "CAST(NULL AS DECIMAL(18,4))";
            }

            // WHERE + parámetros (solo los de filtro activo)
            var wh = new List<string>();
            if (!string.IsNullOrEmpty(buscar))
            {
                string likeCampos = "a.Nombre LIKE @Txt OR a.Clave LIKE @Txt";
                if (tieneCB) likeCampos += " OR a.CodigoBarras LIKE @Txt";
                wh.Add("(" + likeCampos + ")");
            }
            if (categoria  != null && cat.CategoriaWhere != "''")    wh.Add(cat.CategoriaWhere + " = @Categoria");
            if (familia    != null && cat.FamiliaWhere   != "''")    wh.Add(cat.FamiliaWhere + " = @Familia");
            if (subfamilia != null && cat.SubfamiliaWhere != "''")   wh.Add(cat.SubfamiliaWhere + " = @Subfamilia");
            if (tipo       != null && cols.Contains("Tipo"))          wh.Add("a.Tipo = @Tipo");
            if (idAlmacen.HasValue)
                wh.Add("EXISTS (SELECT 1 FROM Existencias e2 WHERE e2.IdArticulo=a.IdArticulo AND e2.IdAlmacen=@IdAlmacen)");
            if (idTienda.HasValue)
                wh.Add("EXISTS (SELECT 1 FROM Existencias e3 JOIN Almacenes al3 ON al3.IdAlmacen=e3.IdAlmacen WHERE e3.IdArticulo=a.IdArticulo AND al3.IdTienda=@IdTienda)");

            // Modo nuevo: sólo los artículos que se acaban de capturar.
            if (_copiasRecibidas.Count > 0)
                wh.Add("a.IdArticulo IN (" + string.Join(",", _copiasRecibidas.Keys) + ")");

            // The clause starts with AND because the query always begins with the "active"
            // condition.
            string extraWhere = wh.Count > 0 ? "AND " + string.Join(" AND ", wh) : string.Empty;

            string sqlArt = $@"
SELECT
    a.IdArticulo,
    ISNULL(a.Clave,'')           AS Clave,
    ISNULL(a.Nombre,'')          AS Nombre,
    {precioSelEt}                 AS Precio,
    {precioMayoreoSel}          AS PrecioMayoreo,
    {cantMinMayoreoSel}            AS CantMinMayoreo,
    {cbSel}                 AS CodigoBarras,
    {cat.Familia}                AS Familia,
    {cat.Subfamilia}             AS Subfamilia,
    {cat.Categoria}              AS Categoria,
    {tipoSel}                   AS Tipo,
    {provSel}                   AS Proveedor,
    {exist}                  AS Existencia,
    {unidadSel}                 AS Unidad,
    {maxSel}                    AS PrecioMaximo
FROM Articulos a{provJoin}{cat.Joins}{unidadJoin}
WHERE ISNULL(a.Activo,1)=1 {extraWhere}
ORDER BY a.Nombre";

            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sqlArt, cnn);
            if (idAlmacen.HasValue) cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen.Value);
            if (idTienda.HasValue)  cmd.Parameters.AddWithValue("@IdTienda", idTienda.Value);
            if (categoria    != null) cmd.Parameters.AddWithValue("@Categoria", categoria);
            if (familia      != null) cmd.Parameters.AddWithValue("@Familia", familia);
            if (subfamilia   != null) cmd.Parameters.AddWithValue("@Subfamilia", subfamilia);
            if (tipo         != null) cmd.Parameters.AddWithValue("@Tipo", tipo);
            if (!string.IsNullOrEmpty(buscar))
                cmd.Parameters.AddWithValue("@Txt", TextoBusqueda.ParametroLikeContiene(buscar));
            if (_tienePrecios)
            {
                // Parameters are added only when the matching SQL fragment was included. @Nivel
                // and @IdLista appear only inside the Precios subqueries.
                if (_tieneNivel)            cmd.Parameters.AddWithValue("@Nivel", nivel);
                if (_tieneLista && _idListaPrecio.HasValue) cmd.Parameters.AddWithValue("@IdLista", _idListaPrecio.Value);
            }

            using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
            var tmp = new DataTable();
            da.Fill(tmp);

            foreach (DataColumn col in tmp.Columns)
                _articulos.Columns.Add(col.ColumnName, col.DataType);
            foreach (DataRow r in tmp.Rows)
            {
                var row = _articulos.NewRow();
                // In the just-received mode, only the articles that were received start checked.
                // In normal mode nothing is checked.
                row["Imprimir"] = _copiasRecibidas.Count > 0
                    && r["IdArticulo"] != DBNull.Value && _copiasRecibidas.ContainsKey(Convert.ToInt32(r["IdArticulo"]));
                foreach (DataColumn col in tmp.Columns)
                    row[col.ColumnName] = r[col.ColumnName];
                _articulos.Rows.Add(row);
            }

            // Precio que va a la etiqueta = SIEMPRE con impuestos (lo mismo que la
            // caja). El grid conserva el precio base; aquí se calcula el que se imprime.
            AplicarPrecioNeto(cnn);

            gridControl1.DataSource = null;
            gridView1.Columns.Clear();
            gridControl1.DataSource = _articulos;
            gridView1.PopulateColumns();
            gridView1.BestFitColumns();
            AplicarColumnas();
            lblConteo.Text = $"Artículos encontrados: {_articulos.Rows.Count}";
        }
        catch (Exception ex)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "Error al cargar artículos: " + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Resuelve el nombre de almacén a su IdAlmacen (null si no se encuentra).</summary>
    private static int? ResolverIdAlmacen(Microsoft.Data.SqlClient.SqlConnection cnn, string nombre)
    {
        // Compara LTRIM/RTRIM: Nombre/Clave pueden venir rellenados con espacios.
        using var c = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT TOP 1 IdAlmacen FROM Almacenes\r\n" +
            "                  WHERE LTRIM(RTRIM(ISNULL(Nombre,''))) = @n OR LTRIM(RTRIM(ISNULL(Clave,''))) = @n\r\n" +
            "                  ORDER BY IdAlmacen", cnn);
        c.Parameters.AddWithValue("@n", nombre);
        object? r = c.ExecuteScalar();
        return r is null || r == DBNull.Value ? null : Convert.ToInt32(r);
    }

    /// <summary>Resuelve el nombre de tienda a su IdTienda (null si no se encuentra).</summary>
    private static int? ResolverIdTienda(Microsoft.Data.SqlClient.SqlConnection cnn, string nombre)
    {
        using var c = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT TOP 1 IdTienda FROM Tiendas\r\n" +
            "                  WHERE LTRIM(RTRIM(ISNULL(Nombre,''))) = @n OR LTRIM(RTRIM(ISNULL(Clave,''))) = @n\r\n" +
            "                  ORDER BY IdTienda", cnn);
        c.Parameters.AddWithValue("@n", nombre);
        object? r = c.ExecuteScalar();
        return r is null || r == DBNull.Value ? null : Convert.ToInt32(r);
    }

    /// <summary>
    /// The Articulos column list is cached for the whole process, in a static field. A schema
    /// change made while the program runs is not seen until restart.
    /// </summary>
    private static HashSet<string>? _colsArticulos;
    private static HashSet<string> ObtenerColumnasArticulos(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        if (_colsArticulos != null) return _colsArticulos;
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID('dbo.Articulos')", cnn);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) s.Add(rd.GetString(0));
        _colsArticulos = s;
        return s;
    }

    /// <summary>
    /// Detecta el modelo de catálogo: si Articulos trae el texto (Familia,
    /// Subfamilia, Categoria) se usa directo; si trae el Id (IdFamilia,
    /// IdSubFamilia, IdCategoria) se une con su tabla y se toma el Nombre.
    /// </summary>
    private static CatalogoSql ResolverCatalogo(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        var cols = ObtenerColumnasArticulos(cnn);
        var joins = new System.Text.StringBuilder();
        var c = new CatalogoSql();

        void Resolver(string textCol, string idCol, string tabla, string alias,
                      Action<string, string> set)
        {
            // A text column takes precedence over the id column. Only the id route adds a join, so
            // cat.Joins can be empty.
            if (cols.Contains(textCol))
                set($"ISNULL(a.{textCol},'')", $"a.{textCol}");
            else if (cols.Contains(idCol))
            {
                // LEFT JOIN keeps articles that have no catalog entry. They show an empty text.
                joins.Append($" LEFT JOIN {tabla} {alias} ON {alias}.{idCol} = a.{idCol}");
                set($"ISNULL({alias}.Nombre,'')", $"{alias}.Nombre");
            }
        }

        Resolver("Familia", "IdFamilia", "Familias", "f",
                 (s, w) => { c.Familia = s; c.FamiliaWhere = w; });
        Resolver("Subfamilia", "IdSubFamilia", "SubFamilias", "sf",
                 (s, w) => { c.Subfamilia = s; c.SubfamiliaWhere = w; });
        Resolver("Categoria", "IdCategoria", "Categorias", "ct",
                 (s, w) => { c.Categoria = s; c.CategoriaWhere = w; });

        c.Joins = joins.ToString();
        return c;
    }

    /// <summary>
    /// Agrega las columnas «PrecioNeto» y «PrecioMayoreoNeto»: el precio base
    /// (y el de mayoreo) más IVA/IEPS. «Precio» se queda con el precio base.
    /// </summary>
    private void AplicarPrecioNeto(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        // The columns are added once. The table is rebuilt on each load, so the check protects
        // against calling this twice on the same table.
        if (!_articulos.Columns.Contains("PrecioNeto"))
            _articulos.Columns.Add("PrecioNeto", typeof(decimal));
        // Columna del mayoreo CON impuestos, aparte.
        if (!_articulos.Columns.Contains("PrecioMayoreoNeto"))
            _articulos.Columns.Add("PrecioMayoreoNeto", typeof(decimal));

        CargarFiscal(cnn);

        foreach (DataRow r in _articulos.Rows)
        {
            int id = r["IdArticulo"] != DBNull.Value ? Convert.ToInt32(r["IdArticulo"]) : 0;
            decimal precio = r["Precio"] != DBNull.Value ? Convert.ToDecimal(r["Precio"]) : 0m;
            r["PrecioNeto"] = Neto(id, precio);
            decimal mayoreo = _articulos.Columns.Contains("PrecioMayoreo") && r["PrecioMayoreo"] != DBNull.Value
                ? Convert.ToDecimal(r["PrecioMayoreo"]) : 0m;
            // A wholesale price of 0 or null stays 0, and no tax is added to it.
            r["PrecioMayoreoNeto"] = mayoreo > 0 ? Neto(id, mayoreo) : 0m;
        }
    }

    private void CargarFiscal(Microsoft.Data.SqlClient.SqlConnection cnn)
    {
        _fiscal.Clear();
        // When taxes are disabled, the dictionary stays empty and every price is printed without
        // tax.
        _impuestosActivos = PrecioNetoSqlHelper.ImpuestosHabilitados();
        if (!_impuestosActivos) return;

        try
        {
            foreach (var kv in PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, null))
                _fiscal[kv.Key] = kv.Value;
        }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] fiscal: {ex.Message}"); }
    }

    /// <summary>Precio de etiqueta = sin impuestos + IVA + IEPS. Los exentos y
    /// los artículos sin datos fiscales se quedan tal cual.</summary>
    private decimal Neto(int idArticulo, decimal precioBase)
    {
        // Zero or negative prices are returned unchanged, so they are never turned into a taxed
        // value.
        if (!_impuestosActivos || precioBase <= 0m) return precioBase;
        if (!_fiscal.TryGetValue(idArticulo, out var f) || f.exento) return precioBase;
        // Net price = base price plus the IVA and IEPS percentages plus the IEPS fee per unit. The
        // exact formula is in CalculosPrecio.
        return CalculosPrecio.NetoDesdeBase(precioBase, f.ivaPct, f.iepsPct, f.iepsCuotaUnit);
    }

    private void AplicarColumnas()
    {
        if (gridView1.Columns["IdArticulo"] != null)
            gridView1.Columns["IdArticulo"].Visible = false;

        if (gridView1.Columns["Imprimir"] is { } imp)
        {
            imp.Caption = "";
            imp.Width = 30;
            imp.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
        }

        Caption("Clave", "Clave", 80);
        Caption("Nombre", "Nombre", 250);
        Caption("PrecioNeto", "Precio etiqueta", 100);
        // Both prices are shown side by side so the cashier can compare the printed price with the
        // catalog price.
        Caption("Precio", "Base (s/imp.)", 90); // visible: el precio pelón SÍ es información
        Caption("CodigoBarras", "Cód. Barras", 120);
        Caption("Familia", "Familia", 90);
        Caption("Subfamilia", "Subfamilia", 90);
        Caption("Categoria", "Categoría", 90);
        Caption("Tipo", "Tipo", 80);
        Caption("Proveedor", "Proveedor", 130);
        Caption("Existencia", "Existencia", 80);
        Caption("Unidad", "Unidad", 70);

        // Existencia con decimales: el artículo a granel puede tener 1,25 kg y mostrarle
        // «1» al cajero es ocultarle la verdad del inventario.
        if (gridView1.Columns["Existencia"] is { } exist)
        {
            exist.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            exist.DisplayFormat.FormatString = "N2";
        }
        foreach (string dec in new[] { "Precio", "PrecioNeto" })
            if (gridView1.Columns[dec] is { } pc)
            {
                pc.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                pc.DisplayFormat.FormatString = "N2";
            }
        Caption("PrecioMayoreoNeto", "Mayoreo etiqueta", 100);
        if (gridView1.Columns["PrecioMayoreoNeto"] is { } pm)
        {
            pm.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            pm.DisplayFormat.FormatString = "N2";
        }
        // Las columnas del mayoreo SIN impuestos quedan fuera de la vista: son
        // los datos que consumen las etiquetas, no información para el cajero.
        if (gridView1.Columns["PrecioMayoreo"] is { } pmb) pmb.Visible = false;
        if (gridView1.Columns["CantMinMayoreo"] is { } cmm) cmm.Visible = false;
        if (gridView1.Columns["PrecioNeto"] is { } etiq)
            etiq.ToolTip = "Precio con IVA/IEPS: lo que cobra la caja y lo que se imprime en la etiqueta.";

        gridView1.OptionsBehavior.Editable = true;
        gridView1.OptionsBehavior.ReadOnly = false;
    }

    /// <summary>Título y ancho de una columna del grid, si existe.</summary>
    private void Caption(string campo, string titulo, int ancho)
    {
        if (gridView1.Columns[campo] is not { } col) return;
        col.Caption = titulo;
        col.Width = ancho;
    }

    private void btnSelTodos_Click(object? sender, EventArgs e) => SetTodos(true);
    private void btnDeselTodos_Click(object? sender, EventArgs e) => SetTodos(false);

    private void SetTodos(bool valor)
    {
        foreach (DataRow r in _articulos.Rows)
            r["Imprimir"] = valor;
        // The rows are changed directly on the DataTable, so the grid needs a refresh to repaint
        // the checkboxes.
        gridControl1.RefreshDataSource();
    }

    /// <summary>
    /// Carga los precios de TODAS las listas de los artículos que se van a
    /// imprimir y separa la lista principal de las demás. De la principal salen
    /// los niveles de la etiqueta; de las otras, sólo si el artículo no tiene
    /// precios en la principal.
    /// </summary>
    private void CargarNivelesDeArticulos(List<DataRow> filas)
    {
        _nivelesArticulo.Clear();
        _nivelesOtraLista.Clear();
        // Without a Precios table, the levels stay empty and the label uses only the row's Precio.
        if (!_tienePrecios || filas.Count == 0) return;

        // Los impuestos los carga la consulta de artículos; si todavía no se
        // cargaron, se cargan aquí para que Neto() sume IVA/IEPS.
        if (_fiscal.Count == 0 && _impuestosActivos)
        {
            try
            {
                using var cnnF = SqlConnectionFactory.OpenNew(nameof(CargarNivelesDeArticulos));
                CargarFiscal(cnnF);
            }
            catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] fiscal tardía: {ex.Message}"); }
        }

        var ids = filas
            .Where(r => r.Table.Columns.Contains("IdArticulo") && r["IdArticulo"] != DBNull.Value)
            .Select(r => Convert.ToInt32(r["IdArticulo"])).Distinct().ToList();
        if (ids.Count == 0) return;

        try
        {
            using var cnn = SqlConnectionFactory.OpenNew(nameof(CargarNivelesDeArticulos));

            string selNivel = _tieneNivel ? "ISNULL(pr.NivelPrecio,1)" : "1";
            string selLista = _tieneLista ? "ISNULL(pr.ListaPrecioId,0)" : "0";

            // Bloques de 500 para no armar un IN de miles de parámetros.
            for (int off = 0; off < ids.Count; off += 500)
            {
                var bloque = ids.Skip(off).Take(500).ToList();
                var ph = string.Join(",", bloque.Select((_, i) => "@a" + i));
                string sql = $@"
SELECT pr.ArticuloId, {selNivel} AS Nivel, ISNULL(pr.CantidadMinima,1) AS Cant,
       ISNULL(pr.Precio,0) AS Precio, {selLista} AS Lista
FROM dbo.Precios pr
WHERE ISNULL(pr.Activo,1)=1 AND pr.ArticuloId IN ({ph})
ORDER BY pr.ArticuloId, Nivel, Cant";
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, cnn);
                for (int i = 0; i < bloque.Count; i++) cmd.Parameters.AddWithValue("@a" + i, bloque[i]);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int id = Convert.ToInt32(rd["ArticuloId"]);
                    int lista = Convert.ToInt32(rd["Lista"]);
                    // Without a main list, every row counts as main. Otherwise rows from other
                    // lists go to the fallback dictionary, which DatosDe reads only when the main
                    // one has nothing.
                    var dic = !_idListaPrecio.HasValue || lista == _idListaPrecio.Value ? _nivelesArticulo : _nivelesOtraLista;
                    if (!dic.TryGetValue(id, out var lst)) dic[id] = lst = new();
                    decimal precio = Convert.ToDecimal(rd["Precio"]);
                    // Both the taxed price and the base price are kept, so the template can print
                    // either one.
                    lst.Add(new EtiquetaPrecioNivel(
                        Convert.ToInt32(rd["Nivel"]),
                        Convert.ToDecimal(rd["Cant"]),
                        Neto(id, precio), precio));   // precio SIN impuestos aparte
                }
            }
        }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(FrmImpresionEtiquetas)}] niveles art.: {ex.Message}"); }
    }

    /// <summary>Confirma ANTES de imprimir si algún renglón saldría sin precio.
    /// Sólo aplica a artículos. No es un error: hay artículos que legítimamente
    /// se venden sin precio capturado y el operador decide.</summary>
    private bool ConfirmarEtiquetasSinPrecio()
    {
        bool plantillaConPrecio = _plantilla.Elementos.Any(el =>
            el.Campo is EtiquetaCampo.Precio or EtiquetaCampo.PrecioNivel or EtiquetaCampo.PrecioMaximo);
        if (!plantillaConPrecio) return true;

        var sinPrecio = new List<string>();
        // This runs after CargarNivelesDeArticulos, so DatosDe sees the levels. A price element
        // that produces no lines is what "no price" means here.
        for (int i = 0; i < _filasSeleccionadas.Count; i++)
        {
            var d = DatosDe(_filasSeleccionadas[i]);
            bool usaPrecio = _plantilla.Elementos.Where(
                el => el.Campo is EtiquetaCampo.Precio or EtiquetaCampo.PrecioNivel or EtiquetaCampo.PrecioMaximo).Any(
                el => EtiquetaTexto.Lineas(el, d).Count > 0);
            // A row counts as "no price" when none of its price elements produces text.
            if (!usaPrecio) sinPrecio.Add(d.Clave + " — " + d.Nombre);
        }
        if (sinPrecio.Count == 0) return true;

        // No se imprime «$0.00»: es un precio que el cliente puede exigir.
        // Sin precio, el elemento se omite y el operador decide.
        string lista = string.Join(Environment.NewLine, sinPrecio.Take(12).Select(t => "   • " + t));
        if (sinPrecio.Count > 12) lista += Environment.NewLine + $"   … y {sinPrecio.Count - 12} más";
        string msg = (sinPrecio.Count == 1
            ? "1 artículo no tiene precio capturado y su etiqueta saldrá SIN precio:"
            : $"{sinPrecio.Count} artículos no tienen precio capturado y sus etiquetas saldrán SIN precio:")
            + Environment.NewLine + Environment.NewLine + lista + Environment.NewLine + Environment.NewLine
            + "No se imprime «$0.00» a propósito: en el anaquel es un precio que el cliente puede exigir. "
            + "Captúreles el precio en su lista y vuelva a imprimir."
            + Environment.NewLine + Environment.NewLine + "¿Imprimir de todas formas?";
        return DevExpress.XtraEditors.XtraMessageBox.Show(msg, "Etiquetas sin precio",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private EtiquetaDatos DatosDe(DataRow r)
    {
        string Col(string c) => r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? r[c]!.ToString()! : string.Empty;
        decimal ColD(string c) => r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToDecimal(r[c]) : 0m;

        var d = new EtiquetaDatos
        {
            Clave = Col("Clave"), Nombre = Col("Nombre"), CodigoBarras = Col("CodigoBarras"),
            Familia = Col("Familia"), Subfamilia = Col("Subfamilia"), Categoria = Col("Categoria"),
            Tipo = Col("Tipo"), Proveedor = Col("Proveedor"), Unidad = Col("Unidad"),
            // __PRICE__ va CON impuestos (mismo precio que registra la caja);
            // sin la columna neta, el precio base.
            Precio = r.Table.Columns.Contains("PrecioNeto") ? ColD("PrecioNeto") : ColD("Precio"),
            // __PRICENOTAX__: el precio de catálogo pelón, para retail que lo
            // exhibe aparte del sujeto a impuestos.
            PrecioSinImpuestos = ColD("Precio"),
            Existencia = ColD("Existencia"),
            PrecioMaximo = r.Table.Columns.Contains("PrecioMaximo") && r["PrecioMaximo"] != DBNull.Value
                ? Convert.ToDecimal(r["PrecioMaximo"]) : null,
            Almacen = _almacenTexto,
            Tienda = _tiendaTexto,
            Empresa = _empresaTexto,
            Fecha = HorarioSistema.Ahora(),
        };

        // Niveles de precio del artículo: primero los de la lista principal;
        // a falta de ellos, los de otra lista.
        if (r.Table.Columns.Contains("IdArticulo") && r["IdArticulo"] != DBNull.Value)
        {
            int idArt = Convert.ToInt32(r["IdArticulo"]);
            // Main-list levels always win. Other lists are used only when the article has none in
            // the main list.
            if (_nivelesArticulo.TryGetValue(idArt, out var nv)) d.Niveles = nv;
            else if (_nivelesOtraLista.TryGetValue(idArt, out var nv2)) d.Niveles = nv2;
        }
        return d;
    }

    // ─── Acciones ─────────────────────────────

    /// <summary>Calcula las copias de cada renglón seleccionado según el modo de
    /// cantidad. Devuelve false si el operador cancela.</summary>
    private bool CalcularCopiasPorArticulo()
    {
        _copiasPorArticulo = new List<int>();
        string modo = cmbCantidadModo.EditValue?.ToString() ?? ModoPersonalizada;

        if (modo == ModoRecibido)
        {
            // Las copias que se capturaron al recibir; la cantidad de la pantalla
            // sólo cubre a los renglones que no las traen.
            int fallback = Math.Max(1, (int)spinCantidad.Value);
            foreach (var f in _filasSeleccionadas)
            {
                int idArt = f.Table.Columns.Contains("IdArticulo") && f["IdArticulo"] != DBNull.Value
                    ? Convert.ToInt32(f["IdArticulo"]) : 0;
                _copiasPorArticulo.Add(_copiasRecibidas.TryGetValue(idArt, out int c) ? c : fallback);
            }
            return true;
        }

        if (modo == ModoExistencia)
        {
            // The value stays 0 when every row has positive stock. The question is asked only when
            // some row has stock of 0 or less.
            int zero = 0;
            if (_filasSeleccionadas.Any(r => Existencia(r) <= 0m))
            {
                string resp = DevExpress.XtraEditors.XtraInputBox.Show(
                    "Hay artículos con existencia 0 o negativa.\n¿Cuántas etiquetas imprimir para ESOS artículos? (0 = omitir)",
                    "Existencia ≤ 0", "1");
                // Cancel returns null and stops the print. A non-numeric or negative answer
                // becomes 0, which drops those rows.
                if (resp == null) return false; // canceló
                if (!int.TryParse(resp.Trim(), out zero) || zero < 0) zero = 0;
            }
            foreach (var r in _filasSeleccionadas)
            {
                decimal ex = Existencia(r);
                // Fractional stock is rounded down: 3.75 kg gives 3 labels, and 0.5 gives 0.
                int c = ex > 0 ? (int)Math.Floor(ex) : zero;
                _copiasPorArticulo.Add(Math.Max(0, c));
            }
        }
        else
        {
            int c = Math.Max(1, (int)spinCantidad.Value);
            foreach (var r in _filasSeleccionadas) _copiasPorArticulo.Add(c);
        }
        return true;
    }

    /// <summary>Existencia de un renglón del grid (0 si no la trae).</summary>
    internal static decimal Existencia(DataRow r) =>
        r.Table.Columns.Contains("Existencia") && r["Existencia"] != DBNull.Value
            ? Convert.ToDecimal(r["Existencia"]) : 0m;

    private void btnImprimir_Click(object? sender, EventArgs e)
    {
        // Rows are read from the DataTable in table order, so the grid's sorting does not affect
        // the order of the labels.
        _filasSeleccionadas = _articulos.Rows.Cast<DataRow>()
            .Where(r => r["Imprimir"] is bool b && b)
            .ToList();
        if (_filasSeleccionadas.Count == 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show("Marque al menos un renglón para imprimir.",
                "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!CalcularCopiasPorArticulo()) return;

        // Fuera los renglones que quedaron con 0 copias.
        for (int i = _filasSeleccionadas.Count - 1; i >= 0; i--)
        {
            if (_copiasPorArticulo[i] <= 0)
            {
                _copiasPorArticulo.RemoveAt(i);
                _filasSeleccionadas.RemoveAt(i);
            }
        }
        if (_filasSeleccionadas.Count == 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show("No hay etiquetas que imprimir (todas quedaron en 0).",
                "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string impresora = cmbImpresora.EditValue?.ToString() ?? string.Empty;
        // An empty choice falls back to the template's printer, and then to an error.
        if (string.IsNullOrWhiteSpace(impresora)) impresora = _plantilla.Impresora;
        if (string.IsNullOrEmpty(impresora))
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "No hay impresora seleccionada. Elija una impresora en esta pantalla o en Diseño de Etiqueta.",
                "Sin impresora", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_origen == OrigenEtiquetas.Articulos)
        {
            // The levels must be loaded before the price check, because DatosDe reads them to
            // decide whether a row has a price.
            CargarNivelesDeArticulos(_filasSeleccionadas);
            if (!ConfirmarEtiquetasSinPrecio()) return;
        }

        var registros = _filasSeleccionadas
            .Select(f => (Fila: f, Datos: DatosDelRenglon(f)))
            .ToList();

        DateTime? vigencia = dateVigencia.EditValue is DateTime v ? v.Date : null;
        // The vigencia is the date only, applied to every row. When it is empty, the vigencia
        // element prints nothing.
        foreach (var reg in registros) reg.Datos.Vigencia = vigencia;

        CargarFotos(registros);
        if (!ConfirmarIncompletas(registros)) return;

        // Each copy is the same EtiquetaDatos instance repeated. EtiquetaFolio.Asignar returns a
        // new list when the folio must differ per label.
        var etiquetas = new List<EtiquetaDatos>(_copiasPorArticulo.Sum());
        for (int i = 0; i < registros.Count; i++)
            for (int c = 0; c < _copiasPorArticulo[i]; c++)
                etiquetas.Add(registros[i].Datos);

        long folioInicial = (long)spinFolio.Value;
        bool usaFolio = EtiquetaFolio.UsaFolio(_plantilla);
        if (usaFolio)
            etiquetas = EtiquetaFolio.Asignar(etiquetas, folioInicial, (int)spinDigitos.Value);

        var avisos = new List<string>();
        bool ok;
        string error;
        try
        {
            ok = EtiquetaPrintService.Imprimir(_plantilla, etiquetas, impresora, out error, avisos);
        }
        finally
        {
            // The renderer cache is cleared even if printing throws, so images from this run are
            // not kept.
            EtiquetaRenderer.LimpiarCache();
        }
        if (!ok)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(error, "No se imprimió", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string msg = $"Se enviaron {etiquetas.Count} etiqueta(s) de {registros.Count} renglón(es) con la plantilla "
            + $"\"{_plantilla.Nombre}\" a la impresora '{impresora}'";
        msg += _plantilla.Lenguaje == EtiquetaLenguaje.WindowsDriver ? "." : $" en {_plantilla.Lenguaje}.";
        if (usaFolio)
        {
            msg += Environment.NewLine
                + $"Folios: {etiquetas[0].Folio} a {etiquetas[etiquetas.Count - 1].Folio}. Anote el último: el folio no se guarda.";
            // The next folio is proposed, capped at the spin maximum. It is not saved, so it is
            // lost when the form closes.
            spinFolio.Value = Math.Min(spinFolio.Properties.MaxValue, folioInicial + etiquetas.Count);
        }
        if (avisos.Count > 0)
            msg += Environment.NewLine + Environment.NewLine + "Salió, pero no como se diseñó:" + Environment.NewLine
                + string.Join(Environment.NewLine, avisos.Select(a => "   • " + a));

        DevExpress.XtraEditors.XtraMessageBox.Show(msg, "Impresión enviada", MessageBoxButtons.OK,
            avisos.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private void btnCancelar_Click(object? sender, EventArgs e) => Close();

    public FrmImpresionEtiquetas() => InitializeComponent();

    /// <summary>Apertura en «modo nuevo»: sólo los artículos recién capturados,
    /// con el número de etiquetas que se capturó para cada uno
    /// (<see cref="RenglonEtiquetas.Copias"/>).</summary>
    public FrmImpresionEtiquetas(IReadOnlyList<RenglonEtiquetas> recibido) : this()
    {
        // A null list is treated as empty. Rows without an id or with 0 copies are skipped. For a
        // repeated id, the last one wins.
        foreach (var r in recibido ?? Array.Empty<RenglonEtiquetas>())
            if (r.IdArticulo > 0 && r.Copias > 0) _copiasRecibidas[r.IdArticulo] = r.Copias;
    }
}
