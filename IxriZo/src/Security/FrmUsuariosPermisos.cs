using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Configuracion;
using IxriZo.Franquicias;
using IxriZo.Restaurante;

namespace IxriZo.Security;

/// <summary>
/// Panel de usuarios y permisos: lista filtrable de usuarios y, para el elegido, su puesto,
/// permisos por área, cajas, franquicia, otros datos e historial.
/// </summary>
public partial class FrmUsuariosPermisos : XtraForm
{
    /// <summary>
    /// Test hook. It exposes the franchise the screen currently takes as chosen.
    /// </summary>
    internal int? FranquiciaElegidaEnPantalla => FranquiciaElegida;

    internal string PrimerItemFranquicia =>
        (cmbFranquicia.Properties.DataSource as List<FranquiciaItem>)?.FirstOrDefault()?.Nombre;

    internal DevExpress.XtraEditors.LookUpEdit ComboFranquicia => cmbFranquicia;

    /// <summary>
    /// Null is written as 0, so tests can pick the combo's "no franchise" entry by passing null.
    /// </summary>
    internal void ElegirFranquiciaParaPrueba(int? idFranquiciatario) =>
        cmbFranquicia.EditValue = idFranquiciatario ?? 0;

    /// <summary>Simula una instalación sin franquicias: el combo queda ajeno, invisible y vacío.</summary>
    internal void ForzarFranquiciaOcultaParaPrueba()
    {
        _franquiciaVisible = false;
        tlpFranquicia.Visible = false;
        var antes = _ajustando;
        // While _ajustando is set, change handlers take edits as programmatic. The previous value
        // is restored, not false, so nested adjustments keep their guard.
        _ajustando = true;
        try
        {
            cmbFranquicia.Properties.DataSource = null;
            cmbFranquicia.EditValue = null;
        }
        finally
        {
            _ajustando = antes;
        }
        // The fingerprint is retaken after clearing the combo so that emptying it is not reported
        // as an unsaved change.
        _huellaFranquicia = HuellaFranquicia();
    }

    /// <summary>Vuelve a mostrar el combo tras simular lo contrario.</summary>
    internal void RestablecerFranquiciaVisibleParaPrueba()
    {
        _franquiciaVisible = true;
        tlpFranquicia.Visible = true;
    }

    internal DevExpress.XtraGrid.Views.Grid.GridView RejillaCajas => viewCajas;
    internal DevExpress.XtraGrid.Views.Grid.GridView RejillaHistorial => viewHistorial;

    internal int RenglonesHistorial => viewHistorial.DataRowCount;

    internal string TextoHistorial => lblHistorialEstado.Text;

    internal (DateTime? Desde, DateTime? Hasta) RangoHistorial =>
        ((dtDesde.EditValue as DateTime?)?.Date, (dtHasta.EditValue as DateTime?)?.Date);

    internal void FijarRangoHistorialParaPrueba(DateTime desde, DateTime hasta)
    {
        dtDesde.EditValue = desde;
        dtHasta.EditValue = hasta;
    }

    internal void ConsultarHistorialParaPrueba() => ConsultarHistorial();

    internal IReadOnlyList<(string Fecha, string Tipo, string Operacion, string Caja, string Tienda, string Solicito, string Autorizo)> HistorialEnPantalla =>
        Enumerable.Range(0, viewHistorial.DataRowCount)
            .Select(i => (VistaDato(i, colHTipo),
                viewHistorial.GetRowCellDisplayText(i, colHTipo),    // texto mostrado
                VistaDato(i, colHOperacion), VistaDato(i, colHCaja),
                VistaDato(i, colHTienda), VistaDato(i, colHSolicito),
                VistaDato(i, colHAutorizo)))
            .ToList();

    /// <summary>Selecciona un usuario ya listado sin preguntar, como si se hubiera clicado su renglón.</summary>
    internal void SeleccionarUsuario(int idUsuario)
    {
        // The earlier value is saved and restored rather than reset, so a caller that already
        // suppresses prompts stays suppressed.
        var antes = _sinPreguntar;
        _sinPreguntar = true;
        try
        {
            // Para quedar en foco, el usuario debe figurar en la lista tras los filtros:
            // si no figura, se libera la lista (estado Todos y Buscar vacío).
            if (_visibles.All(u => u.IdUsuario != idUsuario))
            {
                cmbEstado.SelectedIndex = 2; // Todos
                txtBuscar.Text = string.Empty;
                // The cached list may predate the user, for example one added elsewhere, so it is
                // reloaded in full before focusing.
                if (_usuarios.All(u => u.IdUsuario != idUsuario))
                    _usuarios = UsuariosPermisosService.Listar(UsuariosPermisosService.FiltroEstado.Todos).ToList();
            }
            PintarLista(idUsuario, false);
        }
        finally
        {
            _sinPreguntar = antes;
        }
        // Called outside the suppressed block on purpose. Focusing the row inside PintarLista is
        // ignored by MostrarRenglonEnfocado while _sinPreguntar is set, so the user is read here
        // explicitly.
        MostrarUsuario(idUsuario);
    }

    private void FrmUsuariosPermisos_Load(object sender, EventArgs e)
    {
        var cargado = false;
        try
        {
            // The splitter takes 25% of the width, kept between 250 and 380. For example, 1200 px
            // gives 300, 800 px gives 250, and 2000 px gives 380.
            splitPrincipal.SplitterPosition = Math.Clamp(ClientSize.Width * 25 / 100, 250, 380);
            _funciones = PuestosService.FuncionesDelCatalogo();
            _puedeAbrirPuestos = RoleGuard.HasPermission("FUNC_CFG_ROLES");
            _modeloMesas = ModulosConfig.UsaRestaurante && MeserosService.ModeloUsuariosDisponible();
            chkAtiendeMesas.Visible = _modeloMesas;
            _franquiciaVisible = ModulosConfig.ManejaFranquicias;
            tlpFranquicia.Visible = _franquiciaVisible;
            _franquiciatarios = FranquiciatariosService.Listar(false);
            _puestos = PuestosService.Listar().Item2.ToList();
            _opciones = UsuariosPermisosService.LeerOpcionesDeDatos();
            MontarOtrosDatos();
            _usuarios = UsuariosPermisosService.Listar(UsuariosPermisosService.FiltroEstado.Todos).ToList();
            AplicarFiltroLista();
            cargado = true;
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Error("[FrmUsuariosPermisos] carga", ex);
            DeshabilitarTodo();
            Avisar(MensajeDeLectura(ex, "la lista de usuarios"), MessageBoxIcon.Error);
        }
        // Runs outside the try so that a failure while selecting the initial user is not taken as
        // a load failure that disables the whole screen.
        if (cargado)
            AplicarSeleccionInicial();
    }

    /// <summary>Selecciona el usuario inicial y, si hay área, enfoca su componente; el resto refleja el estado real.</summary>
    private void AplicarSeleccionInicial()
    {
        if (IdUsuarioInicial is not { } id)
            return;
        if (_usuarios.All(u => u.IdUsuario != id))
        {
            Avisar(AvisoUsuarioInexistente, MessageBoxIcon.Information);
            return;
        }
        SeleccionarUsuario(id);
        // If reading the user failed, the panel shows something else, so the permissions tab is
        // not opened.
        if (UsuarioMostrado != id)
            return;
        tabs.SelectedTabPage = tabPermisos;
        if (string.IsNullOrWhiteSpace(AreaInicial))
            return;
        // A missing or unknown area only gets logged. The user stays selected.
        try
        {
            permisos.EnfocarArea(AreaInicial);
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Error("[FrmUsuariosPermisos] enfocar el área inicial", ex);
        }
    }

    /// <summary>
    /// Monta en una pestaña nueva los campos de la tabla Usuarios que no cubre el panel. Sin
    /// esquema de la tabla no se monta nada.
    /// </summary>
    private void MontarOtrosDatos()
    {
        var esquema = IxriZo.Edicion.CatalogoEsquema.LeerPrimera(new[] { "Usuarios" });
        if (esquema is null)
            return;
        // Montar adds its tab without returning it, so the new page is found by comparing the
        // pages before and after.
        var antes = tabs.TabPages.Cast<DevExpress.XtraTab.XtraTabPage>().ToHashSet();
        _otrosDatos = IxriZo.Edicion.CatalogoComplemento.Montar(this, esquema, ColumnasYaCubiertas);
        _tabOtrosDatos = tabs.TabPages.Cast<DevExpress.XtraTab.XtraTabPage>().FirstOrDefault(p => !antes.Contains(p));
        if (_otrosDatos is null)
            return;
        _otrosDatos.Mostrar(null); // ninguna fila hasta elegir un usuario
        // The baseline is taken with no row shown, so the empty editors do not count as pending
        // changes.
        _otrosAlCargar = _otrosDatos.Valores();
        _huellaOtros = HuellaDeValores(_otrosAlCargar);
        foreach (var col in _otrosDatos.Columnas)
            _otrosDatos.Campo(col).Editor.EditValueChanged += OtroDatoEditado;
        if (_tabOtrosDatos is not null)
            _tabOtrosDatos.Enabled = false;
    }

    /// <summary>
    /// Any other text, including null, falls back to Activos.
    /// </summary>
    private static UsuariosPermisosService.FiltroEstado FiltroDe(string texto) => texto switch
    {
        "Inactivos" => UsuariosPermisosService.FiltroEstado.Inactivos,
        "Todos" => UsuariosPermisosService.FiltroEstado.Todos,
        _ => UsuariosPermisosService.FiltroEstado.Activos,
    };

    private static bool CumpleFiltro(UsuariosPermisosService.UsuarioResumen u, UsuariosPermisosService.FiltroEstado filtro, string texto) =>
        (filtro == UsuariosPermisosService.FiltroEstado.Todos || filtro == UsuariosPermisosService.FiltroEstado.Activos == u.Activo)
        && IxriZo.Core.Datos.TextoBusqueda.Coincide($"{u.Usuario} {u.Nombre} {u.Puesto} {u.Tienda}", texto);

    /// <summary>Usuario del renglón enfocado, o nulo si no hay renglón.</summary>
    private UsuariosPermisosService.UsuarioResumen UsuarioEnFoco()
    {
        if (viewUsuarios.GetFocusedRowCellValue("IdUsuario") is not int id)
            return null;
        return _visibles.FirstOrDefault(u => u.IdUsuario == id);
    }

    /// <summary>Vuelve a filtrar la lista visible y enfoca el usuario destino si figura en ella. Devuelve el foco actual.</summary>
    private int? PintarLista(int? destino, bool incluir)
    {
        var filtro = FiltroDe(cmbEstado.EditValue as string);
        var texto = txtBuscar.Text;
        // With incluir, the destination stays listed even if the filters exclude it. This is used
        // to restore focus on the user being edited after a cancelled move.
        _visibles = _usuarios.Where(u => CumpleFiltro(u, filtro, texto) || (incluir && u.IdUsuario == destino)).ToList();
        var tabla = new System.Data.DataTable();
        tabla.Columns.Add("IdUsuario", typeof(int));
        tabla.Columns.Add("Usuario", typeof(string));
        tabla.Columns.Add("Nombre", typeof(string));
        tabla.Columns.Add("Puesto", typeof(string));
        tabla.Columns.Add("Tienda", typeof(string));
        tabla.Columns.Add("Estado", typeof(string));
        foreach (var u in _visibles)
            tabla.Rows.Add(u.IdUsuario, u.Usuario, u.Nombre, u.Puesto, u.Tienda, u.Activo ? "Activo" : "Inactivo");
        var antesEvento = _sinPreguntar;
        var enFoco = false;
        // Rebinding the grid and moving the focus fire row events. With the flag set they neither
        // prompt nor read a user.
        _sinPreguntar = true;
        try
        {
            gridUsuarios.DataSource = tabla;
            // int.MinValue marks "no destination". LocateByValue gives a negative handle when the
            // id is not in the grid, so both cases leave the focus alone.
            var indice = destino is { } d ? viewUsuarios.LocateByValue("IdUsuario", d) : int.MinValue;
            if (indice >= 0)
                viewUsuarios.FocusedRowHandle = indice;
            enFoco = indice >= 0;
        }
        finally
        {
            _sinPreguntar = antesEvento;
        }
        // For example, "10 usuarios" when nothing is filtered out, and "3 de 10 usuarios"
        // otherwise.
        lblConteo.Text = _visibles.Count == _usuarios.Count ? Plural(_usuarios.Count, "usuario", "usuarios") : $"{_visibles.Count} de {Plural(_usuarios.Count, "usuario", "usuarios")}";
        return enFoco ? destino : null;
    }

    private static string Plural(int n, string uno, string varios) => $"{n} {(n == 1 ? uno : varios)}";

    /// <summary>Aplica al cambiar los filtros: si el usuario sigue visible no se toca nada; si deja de serlo, se desplaza al primero.</summary>
    private void AplicarFiltroLista()
    {
        var destino = _modoAlta ? null : (int?)_ficha?.IdUsuario;
        var foco = PintarLista(destino, false);
        // The list is still repainted, but the new user being added keeps its panel.
        if (_modoAlta)  // un alta en curso no la cambia ningún filtro
            return;
        // After a failed read, the same user is read again instead of keeping the disabled panel.
        if (foco == destino && !_lecturaFallida)
            return; // el mismo usuario sigue en pantalla y leído bien: no se vuelve a leer
        // When the user edited so far is filtered out, foco holds the first row or null. Null
        // clears the panel.
        MostrarUsuario(foco); // sin destino, los controles se limpian como al arrancar
    }

    /// <summary>Si el filtro nuevo deja fuera al usuario en edición, pregunta antes de renunciar.</summary>
    private bool FiltroRetiraAlUsuario(UsuariosPermisosService.FiltroEstado filtro, string texto)
    {
        // A prompt is only needed for an existing user with unsaved changes. A new user is never
        // retired by a filter.
        if (_ficha is null || _modoAlta || !HayCambios)
            return false;
        var usuario = _usuarios.FirstOrDefault(x => x.IdUsuario == _ficha.IdUsuario);
        // A user missing from the cached list counts as retired.
        return usuario is null || !CumpleFiltro(usuario, filtro, texto);
    }

    // --- Bloque A: seleccionar un usuario ---

    private void TxtBuscar_EditValueChanging(object sender, DevExpress.XtraEditors.Controls.ChangingEventArgs e)
    {
        if (_sinPreguntar)
            return;
        // The Changing event still carries the old text, so the candidate value comes from
        // e.NewValue.
        if (FiltroRetiraAlUsuario(FiltroDe(cmbEstado.EditValue as string), e.NewValue as string)
            && !ResolverPendientes())
            e.Cancel = true;
    }

    private void TxtBuscar_EditValueChanged(object sender, EventArgs e)
    {
        if (_sinPreguntar)
            return;
        AplicarFiltroLista();
    }

    private void CmbEstado_EditValueChanging(object sender, DevExpress.XtraEditors.Controls.ChangingEventArgs e)
    {
        if (_sinPreguntar)
            return;
        // The new state comes from the candidate value; the search text is the current one.
        if (FiltroRetiraAlUsuario(FiltroDe(e.NewValue as string), txtBuscar.Text) && !ResolverPendientes())
            e.Cancel = true;
    }

    private void CmbEstado_EditValueChanged(object sender, EventArgs e)
    {
        if (_sinPreguntar)
            return;
        AplicarFiltroLista();
    }

    /// <summary>Antes de salir del renglón en edición, y por tanto antes del evento de foco: si hay cambios y se cancela, el panel no se mueve.</summary>
    private void ViewUsuarios_BeforeLeaveRow(object sender, RowAllowEventArgs e)
    {
        if (_sinPreguntar)
            return;
        // Refusing here keeps the grid on the row being edited, so FocusedRowChanged never fires
        // for the move.
        if (!ResolverPendientes())
            e.Allow = false;
    }

    /// <summary>
    /// No prompt here, because BeforeLeaveRow has already resolved pending changes before the focus
    /// could move.
    /// </summary>
    private void ViewUsuarios_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) =>
        MostrarRenglonEnfocado(preguntar: false);

    private void ViewUsuarios_RowClick(object sender, DevExpress.XtraGrid.Views.Grid.RowClickEventArgs e) =>
        MostrarRenglonEnfocado();

    private void ViewUsuarios_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;
        e.Handled = true;
        MostrarRenglonEnfocado();
    }

    private void MostrarRenglonEnfocado(bool preguntar = true)
    {
        if (_sinPreguntar)
            return;
        var r = UsuarioEnFoco();
        // Clicking or pressing Enter on the user already shown does nothing, unless its last read
        // failed.
        if (r is null || (!_lecturaFallida && r.IdUsuario == _ficha?.IdUsuario))
            return;
        if (preguntar && !ResolverPendientes())
        {
            // The grid may already show the other row focused. Repainting with incluir puts the
            // focus back on the user being edited.
            PintarLista(_ficha?.IdUsuario, true);
            return;
        }
        MostrarUsuario(r.IdUsuario);
    }

    /// <summary>Lee y pinta el usuario del renglón indicado; al fallar deshabilita la edición y avisa. Devuelve si leyó.</summary>
    private bool MostrarUsuario(int? idUsuario)
    {
        UsuariosPermisosService.FichaUsuario f = null;
        System.Data.DataRow filaOtros = null;
        // A null id skips the read, and Pintar(null) leaves the panel empty.
        if (idUsuario is { } id)
            try
            {
                f = UsuariosPermisosService.Leer(id);
                // Both reads finish before anything is painted, so a failure leaves the previous
                // panel untouched, only disabled.
                filaOtros = _otrosDatos?.LeerFila(id); // la fila se pinta con la ficha, no aparte
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Error("[FrmUsuariosPermisos] leer usuario", ex);
                _lecturaFallida = true;
                DeshabilitarEdicion();
                Avisar(MensajeDeLectura(ex, "los datos del usuario"), MessageBoxIcon.Error);
                return false;
            }
        Pintar(f, filaOtros: filaOtros);
        return true;
    }

    /// <summary>Pinta la ficha o deja el panel vacío; con alta, la ficha se muestra como usuario nuevo. Al terminar toma las huellas de lo pintado y las habilitaciones.</summary>
    private void Pintar(UsuariosPermisosService.FichaUsuario f, bool alta = false, System.Data.DataRow filaOtros = null)
    {
        var antesAjuste = _ajustando;
        // This suppresses the editors' change handlers while values are loaded, so loading is not
        // taken as editing.
        _ajustando = true;
        try
        {
            _ficha = f;
            // Alta only applies when there is a record; Pintar(null, true) still leaves an empty
            // panel.
            _modoAlta = alta && f is not null;
            _altaComoAdmin = false;
            var hayUsuario = f is not null;
            var existente = hayUsuario && !_modoAlta;
            lblNombre.Text = !hayUsuario ? "Ningún usuario seleccionado"
                : _modoAlta ? "Nuevo usuario"
                : string.IsNullOrWhiteSpace(f!.Nombre) ? f.Usuario : f.Nombre;
            lblLogin.Text = !existente ? string.Empty
                : f!.Tienda.Length > 0 ? "Usuario: " + f.Usuario + "  ·  Tienda: " + f.Tienda : "Usuario: " + f.Usuario;
            lblLogin.Visible = existente;
            var conPuesto = f?.Puesto?.Nombre ?? "Sin puesto";
            var verPuesto = existente && f!.Puesto != null && _puedeAbrirPuestos;
            lblPuestoRotulo.Visible = existente;
            lnkPuesto.Text = conPuesto;
            lnkPuesto.Visible = verPuesto;
            lblPuestoPlano.Text = conPuesto; // mismo texto, sin acción: sin permiso de Roles y Permisos
            lblPuestoPlano.Visible = existente && !verPuesto;
            var indicadores = new List<string>();
            if (existente && f!.AtiendeMesas) indicadores.Add("Atiende mesas");
            if (existente && !f!.Activo) indicadores.Add("Inactivo");
            if (existente && f!.CambioContrasenaPendiente) indicadores.Add("Cambio de contraseña pendiente");
            lblIndicadores.Text = string.Join("  ·  ", indicadores);
            lblIndicadores.Visible = indicadores.Count > 0;
            _permisosDePuesto.Clear();
            cmbPuesto.Properties.DataSource = ItemsDePuesto(f);
            cmbPuesto.EditValue = f?.Puesto?.IdRol;
            cmbPuesto.Enabled = hayUsuario && !PuestoBloqueadoPorAdministrador;
            _mesasManual = f?.AtiendeMesas ?? false;
            chkAtiendeMesas.Checked = _mesasManual;
            viewUsuarios.OptionsSelection.EnableAppearanceFocusedRow = existente;
            tabs.Enabled = hayUsuario;
            permisos.Enabled = hayUsuario;
            if (hayUsuario)
                permisos.CargarUsuario(_funciones!, f!.PorPuesto, f.Explicitos, f.EsAdmin,
                    f.EsAdmin ? LeyendaAdministrador : null);
            // These are the cash registers offered for this user; they are reset to empty when
            // there is no user.
            _cajasOfrecidas = hayUsuario ? f!.Cajas.Select(c => c.IdCaja).ToHashSet() : new();
            PintarCajas(hayUsuario ? f!.Cajas : Array.Empty<UsuariosPermisosService.CajaUsuario>());
            PintarAvisosCajas(f); // entre los datos pintados y TomarHuellas: avisar no ensucia los cambios pendientes
            PintarFranquicia(f);
            cmbFranquicia.Enabled = hayUsuario;
            PintarDatos(f, filaOtros);
            LimpiarHistorial();
            btnConsultar.Enabled = existente;
            dtDesde.Enabled = existente;
            dtHasta.Enabled = existente;
            // Cleared only after a full paint, so a failed read keeps forcing a re-read.
            _lecturaFallida = false;
        }
        finally
        {
            _ajustando = antesAjuste;
        }
        // These steps run after _ajustando is restored, and the fingerprints come last among the
        // painting steps. That way the baseline equals exactly what is on screen, and Guardar and
        // Eliminar are judged against it.
        ActualizarMesas();
        ActualizarAviso();
        TomarHuellas();
        ActualizarGuardar();
        ActualizarEliminar();
        lblEstado.Text = string.Empty;
    }

    /// <summary>Huella de los controles tal como quedaron pintados.</summary>
    private void TomarHuellas()
    {
        _huellaPuesto = IxriZo.Core.Catalogos.HuellaCaptura.Normalizar(cmbPuesto.EditValue);
        _huellaMesas = IxriZo.Core.Catalogos.HuellaCaptura.Normalizar(AtiendeMesasElegida);
        _huellaCajas = HuellaCajas();
        _huellaFranquicia = HuellaFranquicia();
        _huellaDatos = HuellaDatos();
        _otrosAlCargar = _otrosDatos?.Valores() ?? Array.Empty<(string, object)>();
        _huellaOtros = HuellaDeValores(_otrosAlCargar);
    }
}
