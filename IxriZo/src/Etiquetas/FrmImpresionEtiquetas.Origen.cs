/*
 * Lets the form switch between four label sources: articles, payroll employees, system users, or a
 * single free label. Choosing a source goes through a permission check; then AplicarVistaOrigen
 * shows only the controls that source uses, and Recargar rebuilds _articulos with the matching
 * loader, always with a leading "Imprimir" column that marks the rows to print. At print time
 * DatosDelRenglon turns each marked row into label data. CargarFotos fills in photos only when the
 * template draws one, and ConfirmarIncompletas asks before printing labels that lack a photo or a
 * validity date. The photo button writes a person's picture inside a short transaction and then
 * reloads the grid.
 */
using System.Data;
using System.Drawing.Printing;
using System.IO;
using DevExpress.XtraGrid.Columns;
using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Datos;
using IxriZo.Core.Etiquetas;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Etiquetas;

/// <summary>
/// Lo que se imprime puede venir de los ARTÍCULOS (el original), de NÓMINA
/// (credenciales de empleado), de los USUARIOS del sistema o ser una etiqueta
/// libre. El combo «Etiquetas de:» elige el origen y la pantalla se recarga.
/// </summary>
public partial class FrmImpresionEtiquetas
{
    /// <summary>
    /// The member order must match NombresOrigen, because OrigenElegido casts the combo index
    /// straight to this enum.
    /// </summary>
    private enum OrigenEtiquetas { Articulos, Empleados, Usuarios, Libre }

    /// <summary>
    /// The last source that was accepted. It starts as Articulos, and the combo is put back to it
    /// when a permission is refused.
    /// </summary>
    private OrigenEtiquetas _origen;

    /// <summary>
    /// Combobox «Etiquetas de:». El nombre sale de AQUÍ y el mensaje de
    /// permiso también (<see cref="PermisoDe"/>). El orden de esta matriz
    /// ES el orden del combo.
    /// </summary>
    private static readonly string[] NombresOrigen =
    {
        "Artículos", "Empleados (Nómina)", "Usuarios del sistema", "Etiqueta libre",
    };

    /// <summary>
    /// Clamping maps an unselected combo (index -1) to Articulos and any index past the list to
    /// Libre.
    /// </summary>
    private OrigenEtiquetas OrigenElegido() =>
        (OrigenEtiquetas)Math.Clamp(cmbOrigen.SelectedIndex, 0, NombresOrigen.Length - 1);

    /// <summary>
    /// Called from Load while _cargandoFiltros is true, so setting SelectedIndex here neither
    /// reloads the grid nor asks for a permission.
    /// </summary>
    private void ConfigurarOrigen()
    {
        cmbOrigen.Properties.Items.Clear();
        cmbOrigen.Properties.Items.AddRange(NombresOrigen);
        cmbOrigen.SelectedIndex = 0;
        // When the form opens with received articles, the source is locked, because the copies map
        // only holds article ids.
        cmbOrigen.Enabled = _copiasRecibidas.Count == 0;

        // Folio con 6 dígitos, empezando en 1.
        spinDigitos.Value = 6;
        spinFolio.Value = 1;
        AplicarVistaOrigen();
        ActualizarCamposPlantilla();
    }

    /// <summary>Muestra el folio y la vigencia sólo si la plantilla los usa.</summary>
    private void ActualizarCamposPlantilla()
    {
        celdaFolio.Visible    = EtiquetaFolio.UsaFolio(_plantilla);
        celdaVigencia.Visible = EtiquetaFolio.UsaVigencia(_plantilla);
    }

    /// <summary>
    /// The permission is checked before _origen changes, so a denial leaves the previous source and
    /// its grid untouched.
    /// </summary>
    private void cmbOrigen_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_cargandoFiltros) return;
        var nuevo = OrigenElegido();

        // Elegir un origen es ver sus datos (nombre, RFC, CURP, NSS y foto):
        // se exige el permiso que cubre ese origen y, si no se concede, el
        // combo vuelve al origen anterior.
        var permiso = PermisoDe(nuevo);
        if (permiso != null &&
            !RoleGuard.RequirePermission(this, permiso,
                "Imprimir credenciales de " + NombresOrigen[(int)nuevo].ToLowerInvariant()
                + " (nombre, RFC, CURP, NSS y foto)"))
        {
            // The flag keeps the reset of SelectedIndex from re-entering this handler and asking
            // for the permission a second time.
            _cargandoFiltros = true;
            try { cmbOrigen.SelectedIndex = (int)_origen; }
            finally { _cargandoFiltros = false; }
            return;
        }
        _origen = nuevo;
        AplicarVistaOrigen();
        Recargar();
    }

    /// <summary>El permiso que cubre cada origen (null = no requiere).</summary>
    private static string? PermisoDe(OrigenEtiquetas o) => o switch
    {
        OrigenEtiquetas.Empleados => "FUNC_NOM_EMPLEADOS",
        OrigenEtiquetas.Usuarios  => "FUNC_CFG_USUARIOS",
        _ => null,
    };

    /// <summary>Guarda o quita la foto de la persona del renglón enfocado.</summary>
    private void btnFoto_Click(object? sender, EventArgs e)
    {
        if (_origen is not (OrigenEtiquetas.Empleados or OrigenEtiquetas.Usuarios)) return;

        var fila = gridView1.GetFocusedDataRow();
        if (fila == null) return;
        // A row without an "Id" value gives 0, and the button then does nothing.
        int id = IdDe(fila, "Id");
        if (id <= 0) return;

        bool usuario = _origen == OrigenEtiquetas.Usuarios;
        string nombre = Convert.ToString(fila["Nombre"]) ?? "";
        // PermisoDe returns a permission for both person sources, which the guard above has
        // already ensured.
        if (!RoleGuard.RequirePermission(this, PermisoDe(_origen)!, "Cambiar la foto de " + nombre))
            return;

        // The match is false when the column is missing or holds DBNull, so such rows are treated
        // as having no photo.
        bool tieneFoto = fila.Table.Columns.Contains("TieneFoto") && fila["TieneFoto"] is bool t && t;
        if (tieneFoto)
        {
            // Cancel is the default button, so pressing Enter keeps the current photo.
            var resp = DevExpress.XtraEditors.XtraMessageBox.Show(
                nombre + " ya tiene foto.\n\nSí = elegir otra\nNo = QUITAR la foto\nCancelar = dejarla como está",
                "Foto de la credencial", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button3);
            if (resp == DialogResult.Cancel) return;
            if (resp == DialogResult.No)
            {
                // A null photo tells the repository to remove the stored one.
                GuardarFoto(usuario, id, null, nombre);
                return;
            }
        }

        using var dlg = new OpenFileDialog
        {
            Title = "Foto de " + nombre,
            Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        byte[] foto;
        // AbrirImagen gives null for bytes it cannot open. The image is disposed once the reduced
        // copy has been taken, and that copy is what gets stored.
        using (var img = EtiquetaRenderer.AbrirImagen(File.ReadAllBytes(dlg.FileName)))
        {
            if (img == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("El archivo no es una imagen que se pueda abrir.",
                    "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            foto = EtiquetaRenderer.ImagenReducida(img, 600);
        }
        GuardarFoto(usuario, id, foto, nombre);
    }

    private void GuardarFoto(bool usuario, int id, byte[]? foto, string nombre)
    {
        try
        {
            // The connection and transaction exist only for this write. Disposing them without
            // Commit, as happens when GuardarFoto throws, discards the change.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(GuardarFoto));
            using var tx = cnn.BeginTransaction();
            EtiquetaOrigenesRepo.GuardarFoto(cnn, tx, usuario, id, foto);
            tx.Commit();
        }
        catch (InvalidOperationException ex)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[{nameof(FrmImpresionEtiquetas)}] foto", ex);
            DevExpress.XtraEditors.XtraMessageBox.Show("No se pudo guardar la foto: " + ex.Message,
                "Foto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Reloading only after a successful commit lets the "TieneFoto" column show the change.
        Recargar();
        DevExpress.XtraEditors.XtraMessageBox.Show(
            foto == null ? "Se quitó la foto de " + nombre + "." : "Se guardó la foto de " + nombre + ".",
            "Foto", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void chkSoloActivos_CheckedChanged(object? sender, EventArgs e)
    {
        if (_cargandoFiltros) return;
        Recargar();
    }

    /// <summary>Los controles de FILTRO sólo tienen sentido con el origen «Artículos».
    /// En origen libre no hay nada que buscar; en artículos no hay foto.</summary>
    private void AplicarVistaOrigen()
    {
        bool articulos = _origen == OrigenEtiquetas.Articulos;
        bool persona   = _origen is OrigenEtiquetas.Empleados or OrigenEtiquetas.Usuarios;

        // These filters only feed the article query, so they are hidden for every other source.
        foreach (Control c in new Control[] { celdaCategoria, celdaFamilia, celdaSubfamilia,
                                              celdaTipoFiltro, celdaAlmacen, celdaTienda, celdaNivel })
            c.Visible = articulos;

        chkSoloActivos.Visible = persona;
        btnFoto.Visible        = persona;

        // A free label has one fixed row, so there is nothing to search.
        celdaBuscarEt.Visible  = _origen != OrigenEtiquetas.Libre;
        btnBuscar.Visible      = _origen != OrigenEtiquetas.Libre;

        // La cantidad por existencia sólo significa algo para artículos.
        if (_origen != OrigenEtiquetas.Articulos && cmbCantidadModo.Properties.Items.Count > 0)
        {
            cmbCantidadModo.SelectedIndex = 0;
            cmbCantidadModo.Enabled = false;
        }
        else cmbCantidadModo.Enabled = true;
    }

    /// <summary>
    /// Any value not listed here, including Articulos, goes to the article query.
    /// </summary>
    private void Recargar()
    {
        switch (_origen)
        {
            case OrigenEtiquetas.Empleados:
            case OrigenEtiquetas.Usuarios:
                CargarPersonas();
                break;
            case OrigenEtiquetas.Libre:
                CargarLibre();
                break;
            default:
                CargarArticulos();
                break;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Empleados / usuarios
    // ─────────────────────────────────────────────────────────────────────
    private void CargarPersonas()
    {
        try
        {
            DataTable origen;
            // The connection is closed before filtering. The repository gets no transaction and
            // the current "Solo activos" setting.
            using (var cnn = SqlConnectionFactory.OpenNew(nameof(CargarPersonas)))
                origen = _origen == OrigenEtiquetas.Empleados
                    ? EtiquetaOrigenesRepo.Empleados(cnn, null, chkSoloActivos.Checked)
                    : EtiquetaOrigenesRepo.Usuarios(cnn, null, chkSoloActivos.Checked);

            // Search runs in memory, not in SQL: a row stays if Nombre, Clave, Usuario or Puesto
            // contains the text, ignoring case under the current culture. All four columns must
            // exist in the repository's result, or the indexer throws and the catch below reports
            // it.
            string txt = txtBuscar.Text.Trim();

            // "Imprimir" is added first so it shows as the leftmost column. The copied columns
            // keep their source types.
            _articulos = new DataTable("Personas");
            _articulos.Columns.Add("Imprimir", typeof(bool));
            foreach (DataColumn c in origen.Columns) _articulos.Columns.Add(c.ColumnName, c.DataType);

            foreach (DataRow row in origen.Rows)
            {
                if (txt.Length > 0 &&
                    !new[] { "Nombre", "Clave", "Usuario", "Puesto" }.Any(c =>
                        (Convert.ToString(row[c]) ?? "").Contains(txt, StringComparison.CurrentCultureIgnoreCase)))
                    continue;

                var r = _articulos.NewRow();
                // People start unmarked; the operator picks whom to print.
                r["Imprimir"] = false;
                foreach (DataColumn c in origen.Columns) r[c.ColumnName] = row[c.ColumnName];
                _articulos.Rows.Add(r);
            }

            // Clearing the DataSource and the columns first keeps columns from the previous source
            // from lingering in the view.
            gridControl1.DataSource = null;
            gridView1.Columns.Clear();
            gridControl1.DataSource = _articulos;
            gridView1.PopulateColumns();
            AplicarColumnasPersonas();
            gridView1.BestFitColumns();

            lblConteo.Text = $"{(_origen == OrigenEtiquetas.Empleados ? "Empleados" : "Usuarios")} encontrados: {_articulos.Rows.Count}";
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[{nameof(FrmImpresionEtiquetas)}] personas", ex);
            DevExpress.XtraEditors.XtraMessageBox.Show(
                "No se pudo leer la lista de personas: " + ex.Message,
                "Etiquetas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Also used for the free label; Caption skips any column the current table does not have.
    /// </summary>
    private void AplicarColumnasPersonas()
    {
        if (gridView1.Columns["Id"] is { } id) id.Visible = false;
        if (gridView1.Columns["Imprimir"] is { } imp)
        {
            imp.Caption = "";
            imp.Width = 30;
            imp.ColumnEdit = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
        }
        Caption("Clave", "No.");
        Caption("Nombre", "Nombre");
        Caption("Puesto", "Puesto");
        Caption("RFC", "RFC");
        Caption("CURP", "CURP");
        Caption("NSS", "NSS");
        Caption("FechaIngreso", "Ingreso");
        Caption("Usuario", "Usuario");
        Caption("Tienda", "Tienda");
        Caption("TieneFoto", "Foto");

        // The view stays editable so the check box can be toggled, while Caption blocks editing on
        // every data column.
        gridView1.OptionsBehavior.Editable = true;
        gridView1.OptionsBehavior.ReadOnly = false;
    }

    /// <summary>Título de una columna de datos de persona; sólo «Imprimir» se edita.</summary>
    private void Caption(string campo, string titulo)
    {
        if (gridView1.Columns[campo] is { } col)
        {
            col.Caption = titulo;
            col.OptionsColumn.AllowEdit = false;
        }
    }

    /// <summary>
    /// The single row starts marked, so printing works without selecting anything; the copy count
    /// decides how many labels come out.
    /// </summary>
    private void CargarLibre()
    {
        _articulos = new DataTable("Libre");
        _articulos.Columns.Add("Imprimir", typeof(bool));
        _articulos.Columns.Add("Nombre", typeof(string));
        _articulos.Rows.Add(true, "Etiqueta libre (lo que diga la plantilla)");
        gridControl1.DataSource = null;
        gridView1.Columns.Clear();
        gridControl1.DataSource = _articulos;
        gridView1.PopulateColumns();
        AplicarColumnasPersonas();
        gridView1.BestFitColumns();
        lblConteo.Text = "Etiqueta libre";
    }

    /// <summary>Convierte UN renglón del grid en los datos de la etiqueta, según el origen.</summary>
    private EtiquetaDatos DatosDelRenglon(DataRow r) => _origen switch
    {
        OrigenEtiquetas.Empleados or OrigenEtiquetas.Usuarios => ConEmpresa(EtiquetaOrigenesRepo.DatosPersona(r)),

        // Origen libre: la sola plantilla y los campos fijos. No se arma nada más.
        OrigenEtiquetas.Libre => ConEmpresa(new EtiquetaDatos { Tienda = _tiendaTexto }),

        _ => DatosDe(r),
    };

    /// <summary>
    /// Changes the given object and returns it. The store text from the screen is used only when
    /// the source gave none, and _tiendaTexto holds what the last article load read from the store
    /// combo.
    /// </summary>
    private EtiquetaDatos ConEmpresa(EtiquetaDatos d)
    {
        d.Empresa = _empresaTexto;
        d.Fecha   = HorarioSistema.Ahora();
        if (string.IsNullOrWhiteSpace(d.Tienda)) d.Tienda = _tiendaTexto;
        return d;
    }

    /// <summary>
    /// Returns 0 for a missing column or DBNull, which callers treat as "no id".
    /// </summary>
    private static int IdDe(DataRow r, string col) =>
        r.Table.Columns.Contains(col) && r[col] != DBNull.Value ? Convert.ToInt32(r[col]) : 0;

    /// <summary>Llena las fotos de los renglones seleccionados SÓLO si la plantilla
    /// usa la foto.</summary>
    private void CargarFotos(List<(DataRow Fila, EtiquetaDatos Datos)> registros)
    {
        // Skips the database entirely when no drawn element of the template uses the photo.
        if (!_plantilla.Dibujables().Any(e => e.Campo == EtiquetaCampo.Foto)) return;

        try
        {
            // One connection serves every row. If a read fails, the error is logged and the
            // remaining rows keep no photo, which ConfirmarIncompletas then reports.
            using var cnn = SqlConnectionFactory.OpenNew(nameof(CargarFotos));
            foreach (var (fila, d) in registros)
                d.Foto = _origen switch
                {
                    OrigenEtiquetas.Empleados => EtiquetaOrigenesRepo.FotoEmpleado(cnn, null, IdDe(fila, "Id")),
                    OrigenEtiquetas.Usuarios  => EtiquetaOrigenesRepo.FotoUsuario(cnn, null, IdDe(fila, "Id")),
                    OrigenEtiquetas.Articulos => IdDe(fila, "IdArticulo") > 0
                        ? ArticulosImagenesService.Obtener(IdDe(fila, "IdArticulo"))
                        : null,
                    _ => null,
                };
        }
        catch (Exception ex)
        {
            AppLogger.Error($"[{nameof(FrmImpresionEtiquetas)}] fotos", ex);
        }
    }

    /// <summary>Confirma antes de imprimir si faltan fotos o la vigencia que la
    /// plantilla usa.</summary>
    private bool ConfirmarIncompletas(List<(DataRow Fila, EtiquetaDatos Datos)> registros)
    {
        var avisos = new List<string>();
        if (_plantilla.Dibujables().Any(e => e.Campo == EtiquetaCampo.Foto))
        {
            // Counts rows whose photo is null or empty and lists at most ten of them; for example,
            // 13 missing gives ten names plus "… y 3 más".
            var sinFoto = registros
                .Where(x => !(x.Datos.Foto is { Length: > 0 }))
                .Select(x => "   • " + x.Datos.Clave + " — " + x.Datos.Nombre)
                .ToList();
            if (sinFoto.Count > 0)
                avisos.Add($"{sinFoto.Count} sin foto (el recuadro saldrá en blanco):" + Environment.NewLine
                    + string.Join(Environment.NewLine, sinFoto.Take(10))
                    + (sinFoto.Count > 10 ? Environment.NewLine + $"   … y {sinFoto.Count - 10} más" : ""));
        }
        // Checked once for the whole batch, since the same date goes to every label.
        if (EtiquetaFolio.UsaVigencia(_plantilla) && dateVigencia.EditValue is not DateTime)
            avisos.Add("La plantilla lleva VIGENCIA y no se capturó: ese renglón no se imprimirá.");

        if (avisos.Count == 0) return true;

        // No is the default button, so pressing Enter cancels the printing.
        return DevExpress.XtraEditors.XtraMessageBox.Show(
            string.Join(Environment.NewLine + Environment.NewLine, avisos)
            + Environment.NewLine + Environment.NewLine + "¿Imprimir de todas formas?",
            "Etiquetas incompletas", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }
}
