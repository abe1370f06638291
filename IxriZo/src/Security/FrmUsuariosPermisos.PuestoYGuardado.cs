using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Security;
using IxriZo.Edicion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Security;

public partial class FrmUsuariosPermisos : XtraForm
{
    /// <summary>El nombre a mostrar del usuario en edición.</summary>
    string NombreMostrado => _ficha is null ? "" : _modoAlta
        ? ReglasUsuarios.NormalizarUsuario(txtUsuario.Text) : (string.IsNullOrWhiteSpace(_ficha.Nombre) ? _ficha.Usuario : _ficha.Nombre);

    /// <summary>El puesto elegido (o <c>null</c> si no hay ninguno elegido). Pregúntale al combo.</summary>
    int? PuestoElegido => cmbPuesto.EditValue is int ip ? ip : null;

    /// <summary>
    /// ¿El usuario en edición es administrador y la ventana es de un usuario corriente?
    /// </summary>
    bool PuestoBloqueadoPorAdministrador => (_ficha?.EsAdmin ?? false) && !RoleGuard.EsAdmin();

    /// <summary>
    /// Las opciones del combo de puesto: los activos más el que ya tiene el usuario aunque esté
    /// desactivado. Los puestos de administrador (<see cref="Roles.EsClaveAdmin"/>) solo se ofrecen a
    /// un administrador, salvo el que el usuario ya tiene.
    /// </summary>
    List<PuestoItem> ItemsDePuesto(UsuariosPermisosService.FichaUsuario? f)
    {
        // Example: for a non-admin with an inactive administrator puesto, that puesto is listed as
        // «X (inactivo)». Other administrator puestos and other inactive ones are left out.
        bool admin = RoleGuard.EsAdmin();
        var items = new List<PuestoItem>();
        foreach (var p in _puestos)
            if (p.Activo || p.IdRol == f?.Puesto?.IdRol)
                if (admin || p.IdRol == f?.Puesto?.IdRol || !Roles.EsClaveAdmin(p.Clave))  // quien no es administrador no ve los puestos de administrador, salvo el suyo
                    items.Add(new PuestoItem(p.IdRol, p.Activo ? p.Nombre : $"{p.Nombre} (inactivo)"));
        // El puesto del usuario, si no quedó en la lista.
        if (f?.Puesto is { } actual && items.All(i => i.IdRol != actual.IdRol)) items.Add(new PuestoItem(actual.IdRol, actual.Nombre));
        return items;
    }

    /// <summary>El «atiende mesas» con el que quedaría: el de la casilla si se usa el modelo de mesas; si no, el que ya tenía.</summary>
    bool AtiendeMesasElegida => _modeloMesas ? chkAtiendeMesas.Checked : _ficha?.AtiendeMesas ?? false;

    /// <summary>
    /// Recalcula la columna «Origen» de la grilla de permisos según los puestos con los que quedaría el
    /// usuario (<see cref="ReglasUsuarios.ResolverPuestos"/>): si no cambian, los de la ficha; si alguno
    /// es administrador, los presentados; si no, la unión de los de cada puesto, leídos con
    /// <see cref="PuestosService.PermisosDe"/> y guardados por rol en <c>_permisosDePuesto</c>.
    /// Si la lectura falla, el error se registra, se avisa y la vista queda como estaba.
    /// </summary>
    void RebasarAlPuestoResultante()
    {
        if (_ficha is null || !permisos.EsModoUsuario) return;
        var f = _ficha;
        var resultantes = ReglasUsuarios.ResolverPuestos(f.Roles.Select(r => r.IdRol), f.Puesto?.IdRol, PuestoElegido,
            EsPuestoMesero, AtiendeMesasElegida, f.AtiendeMesas,
            () => _puestos.Where(p => EsPuestoMesero(p.IdRol)).OrderBy(p => p.IdRol).Select(p => (int?)p.IdRol).FirstOrDefault()).Roles.ToHashSet();
        // When the resulting roles equal the ones already stored, nothing is recalculated. The
        // «Origen» column goes back to what was preserved from the ficha.
        if (resultantes.SetEquals(f.Roles.Select(r => r.IdRol)))
        { permisos.RebasarPuesto(f.PorPuesto); return; }   // sin nada que recalcular → la columna «Origen» queda como se conservó
        // Any administrator role among the results makes the presented permissions the inherited
        // set. The per-role lookup is skipped.
        if (resultantes.Any(EsPuestoAdministrador))
        { permisos.RebasarPuesto(permisos.Presentadas); return; }

        var negados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (int rol in resultantes)
            {
                // Role permissions are cached in _permisosDePuesto for the life of the window. If
                // a later role throws, roles already read stay cached, but negados is thrown away
                // and the grid is left unchanged.
                if (!_permisosDePuesto.TryGetValue(rol, out var negRol))
                    _permisosDePuesto[rol] = negRol = new HashSet<string>(PuestosService.PermisosDe(rol).Select(k => k.Trim()), StringComparer.OrdinalIgnoreCase);
                negados.UnionWith(negRol);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmUsuariosPermisos] permisos del puesto elegido", ex);
            Avisar(MensajesPermisos.EsBloqueoOEspera(ex) ? MensajesPermisos.DeError(ex, "los permisos de los puestos")
                : $"No fue posible leer los permisos del puesto elegido: {ex.Message}. " +
                  "La columna «Origen» se actualiza al guardar.", MessageBoxIcon.Warning);
            return;   // la vista queda como estaba
        }
        permisos.RebasarPuesto(negados);
    }

    /// <summary>
    /// ¿<paramref name="idRol"/> es un puesto Administrador? Por su clave en el maestro de puestos o, si
    /// no está, en los roles del usuario abierto (su nombre, si ese rol no tiene clave), según
    /// <see cref="Roles.EsClaveAdmin"/>.
    /// </summary>
    bool EsPuestoAdministrador(int idRol)
    {
        string? clave = _puestos.FirstOrDefault(p => p.IdRol == idRol)?.Clave;
        // A role missing from the puestos master is looked up in the open user's roles. Its name
        // stands in when its clave is blank.
        if (clave is null && _ficha?.Roles.FirstOrDefault(r => r.IdRol == idRol) is { } rol)
            clave = string.IsNullOrWhiteSpace(rol.Clave) ? rol.Nombre : rol.Clave;
        return Roles.EsClaveAdmin(clave);
    }

    bool EsPuestoMesero(int idRol)
    {
        string? clave = _puestos.FirstOrDefault(p => p.IdRol == idRol)?.Clave;
        if (clave is null && _ficha?.Roles.FirstOrDefault(r => r.IdRol == idRol) is { } rol)
            clave = string.IsNullOrWhiteSpace(rol.Clave) ? rol.Nombre : rol.Clave;
        // The comparison trims and ignores case, so " mesero " counts as Mesero. A null clave
        // never matches.
        return string.Equals((clave ?? "").Trim(), "MESERO", StringComparison.OrdinalIgnoreCase);
    }

    void ActualizarMesas()
    {
        // With no ficha loaded, the box is disabled and the help text hidden.
        if (_ficha is null) { chkAtiendeMesas.Enabled = false; lblAtiendeMesasAyuda.Visible = false; return; }
        bool cambioPuesto = PuestoElegido is int actual && actual != _ficha.Puesto?.IdRol;
        bool puestoMesero = PuestoElegido is int nuevo && EsPuestoMesero(nuevo);
        // Mesas are forced only when the chosen puesto is Mesero and either the puesto changed or
        // the user already attended tables. Reopening a Mesero user who did not attend tables
        // leaves the box free.
        bool atiende = puestoMesero && (cambioPuesto || _ficha.AtiendeMesas);
        // Same save/restore pattern. Setting Checked here must not reach
        // ChkAtiendeMesas_CheckedChanged and overwrite _mesasManual.
        bool anterior = _ajustando; _ajustando = true;
        try
        {
            // A manual tick from the user is kept even when the puesto no longer forces it.
            chkAtiendeMesas.Checked = atiende || _mesasManual;
            // While the puesto forces «atiende mesas», the box is locked so it cannot be unticked.
            chkAtiendeMesas.Enabled = !atiende;
        }
        finally { _ajustando = anterior; }
        lblAtiendeMesasAyuda.Text = "El puesto elegido es Mesero";
        lblAtiendeMesasAyuda.Visible = atiende && _modeloMesas;
    }

    /// <summary>Avisos del bloque de puesto.</summary>
    void ActualizarAviso()
    {
        var partes = new List<string>();
        if (_ficha is not null)
        {
            if (PuestoBloqueadoPorAdministrador) partes.Add(LineaPuestoSoloAdministrador);
            // Roles other than the main puesto are listed as kept, except Mesero roles, which
            // follow the «atiende mesas» box instead.
            var otros = _ficha.Roles.Where(r => r.IdRol != _ficha.Puesto?.IdRol
                && !string.Equals((string.IsNullOrWhiteSpace(r.Clave) ? r.Nombre : r.Clave).Trim(), "MESERO", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Nombre).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            if (otros.Count == 1) partes.Add($"También tiene el puesto «{otros[0]}»; se conserva al guardar.");
            else if (otros.Count > 1) partes.Add($"También tiene los puestos {string.Join(", ", otros.Select(n => $"«{n}»"))}; se conservan al guardar.");
            // Only in edit mode. In an alta there is no previous puesto to compare with.
            if (!_modoAlta && PuestoElegido is int nuevo && nuevo != _ficha.Puesto?.IdRol)
                partes.Add("El puesto cambió: la columna «Origen» ya muestra lo que se hereda del puesto nuevo; se aplica al guardar.");
        }
        lblAviso.Text = string.Join(" ", partes);
        lblAviso.Visible = partes.Count > 0;
    }

    /// <summary>
    /// En alta, cuando el puesto elegido pasa a ser administrador o deja de serlo, vuelve a cargar los
    /// permisos —administrador con su leyenda— y las cajas.
    /// </summary>
    void ActualizarAltaAdministrador()
    {
        if (!_modoAlta || _ficha is null) return;
        bool admin = PuestoElegido is int p && EsPuestoAdministrador(p);
        // The permissions and cajas are reloaded only when the administrator state flips. Changing
        // between two non-admin puestos keeps whatever the user already edited in the grid.
        if (admin == _altaComoAdmin) return;   // no cambió a ni de administrador
        _altaComoAdmin = admin;
        // _ajustando is saved and restored instead of being reset to false. These calls can nest
        // inside another adjusting block (RecargarPuestos), and the outer block's guard must
        // survive.
        bool anterior = _ajustando; _ajustando = true;
        try
        {
            permisos.CargarUsuario(_funciones, _ficha.PorPuesto, _ficha.Explicitos, admin, admin ? LeyendaAdministrador : null);
            PintarCajas(_ficha.Cajas);
            PintarAvisosCajas(_ficha);
        }
        finally { _ajustando = anterior; }
    }

    void CmbPuesto_EditValueChanged(object? sender, EventArgs e)
    {
        // The guard ignores changes made by code (RecargarPuestos, Pintar) so they do not
        // recompute or clear the status.
        if (_ajustando) return;
        ActualizarMesas();
        ActualizarAviso();
        ActualizarAltaAdministrador();
        RebasarAlPuestoResultante();
        ActualizarGuardar();
        lblEstado.Text = "";
    }

    void ChkAtiendeMesas_CheckedChanged(object? sender, EventArgs e)
    {
        if (_ajustando) return;
        _mesasManual = chkAtiendeMesas.Checked;
        RebasarAlPuestoResultante();
        ActualizarGuardar();
        lblEstado.Text = "";
    }

    void Permisos_CambiosRealizados(object? sender, EventArgs e)
    {
        lblEstado.Text = "";
        ActualizarGuardar();
    }

    /// <summary>
    /// PostEditor pushes the checkbox value into the row at once, so CellValueChanged fires without
    /// leaving the cell.
    /// </summary>
    void RepoCajaAsignada_EditValueChanged(object? sender, EventArgs e) => viewCajas.PostEditor();

    void ViewCajas_CellValueChanged(object? sender, CellValueChangedEventArgs e)
    {
        if (_ajustando) return;
        lblEstado.Text = "";
        ActualizarGuardar();
    }

    void CmbFranquicia_EditValueChanged(object? sender, EventArgs e)
    {
        if (_ajustando) return;
        lblEstado.Text = "";
        ActualizarGuardar();
    }

    /// <summary>¿Hay algo distinto de lo que se leyó: permisos, puesto, mesas, cajas, franquicia, datos, contraseña u otros datos?</summary>
    bool HayCambios => _ficha is not null && !_lecturaFallida && (permisos.HayCambios
        || HuellaCaptura.Normalizar(cmbPuesto.EditValue) != _huellaPuesto
        || HuellaCaptura.Normalizar(AtiendeMesasElegida) != _huellaMesas
        || HuellaCajas() != _huellaCajas
        || HuellaFranquicia() != _huellaFranquicia
        || DatosEditados || HayContrasenaNueva || OtrosEditados);

    bool DatosEditados => HuellaDatos() != _huellaDatos;

    bool HayContrasenaNueva => txtContrasena.Text.Length > 0;

    bool OtrosEditados => _otrosDatos is not null && HuellaDeValores(_otrosDatos.Valores()) != _huellaOtros;

    /// <summary>
    /// For an administrator the button needs real changes. For anyone else it stays enabled
    /// whenever a ficha is loaded and reading did not fail.
    /// </summary>
    void ActualizarGuardar() =>
        btnGuardar.Enabled = _ficha is not null && !_lecturaFallida && (!_ficha.EsAdmin || HayCambios);

    /// <summary>Si hay cambios, pregunta si se guardan. Devuelve <c>false</c> si se cancela o el guardado falla.</summary>
    bool ResolverPendientes()
    {
        if (!HayCambios) return true;
        string que = _modoAlta ? "El usuario nuevo tiene datos sin guardar." : $"El usuario «{NombreMostrado}» tiene cambios sin guardar.";
        var respuesta = XtraMessageBox.Show(this, que + " ¿Desea guardarlos?", Titulo, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (respuesta == DialogResult.Cancel) return false;
        // "No" discards the changes and lets the caller go on (true). "Yes" goes on only if
        // Guardar succeeds, so a failed save keeps the window where it is.
        return respuesta != DialogResult.Yes || Guardar();
    }

    void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();

    bool Guardar()
    {
        if (_ficha is null) return false;
        if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_USUARIOS", null)) return false;
        // CloseEditor commits a caja cell still being edited, so CajasMarcadas sees it.
        viewCajas.CloseEditor();
        return _modoAlta ? GuardarAlta() : GuardarEdicion();
    }

    bool GuardarEdicion()
    {
        var f = _ficha!;
        int idUsuario = f.IdUsuario;
        bool atiendeMesas = AtiendeMesasElegida;
        // With the franchise selector hidden, the stored franchise is sent back unchanged.
        int? franquicia = _franquiciaVisible ? FranquiciaElegida : f.IdFranquiciatario;
        int? puesto = PuestoElegido;
        bool conContrasena = HayContrasenaNueva;
        // User data is collected only when it was edited or a password was typed. Otherwise null
        // tells the service to leave the data alone.
        ReglasUsuarios.DatosUsuario? datos = DatosEditados || conContrasena ? DatosDeLaPantalla() : null;
        var otros = _otrosDatos;
        bool conOtros = OtrosEditados;
        // A required «Otros datos» value blocks saving, but only when that block was edited.
        if (conOtros && otros!.Faltante() is { } falta)
        { Avisar(falta, MessageBoxIcon.Warning); return false; }

        IReadOnlyList<string> columnasOtros = conOtros ? otros!.ColumnasCambiadas(_otrosAlCargar) : Array.Empty<string>();
        var cambios = new UsuariosPermisosService.CambiosUsuario(puesto, atiendeMesas, permisos.PlanUsuario(), CajasMarcadas(), _cajasOfrecidas,
            franquicia, _franquiciaVisible,
            permisos.EsModoUsuario ? permisos.EstadosElegidos() : null,
            permisos.EsModoUsuario ? permisos.Presentadas : null,
            f.Puesto?.IdRol, datos,
            conContrasena ? txtContrasena.Text : null, !conContrasena || chkExigirCambio.Checked,
            conOtros ? otros!.PiezasDeCambio(_otrosAlCargar) : null);
        // The writer callback is built only when some «Otros datos» column changed, so the service
        // gets null otherwise. In edit mode concurrency is checked (true).
        Action<SqlTransaction, int>? escribirOtros = columnasOtros.Count > 0
            ? (tx, id) => EscribirOtrosDatos(otros!, tx, id, columnasOtros, true) : null;

        UsuariosPermisosService.ResultadoGuardadoUsuario resultado;
        try
        {
            resultado = UsuariosPermisosService.Guardar(idUsuario, cambios, f.Foto, escribirOtros);
        }
        catch (UsuariosPermisosService.UsuarioPermisosException ex)
        {
            Avisar(ex.Message, MessageBoxIcon.Warning);
            // The branch depends on the exact exception text. It must match the message thrown in
            // EscribirOtrosDatos and by the service word for word, or a concurrency conflict will
            // only show the warning and no reload will happen.
            if (ex.Message == "Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.")
                Releer(idUsuario, false, null, _ficha?.Puesto?.IdRol);
            else if (ex.Message == "El puesto elegido ya no existe; otra terminal pudo haberlo eliminado. Seleccione otro puesto.")
                RecargarPuestos();
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmUsuariosPermisos] guardar", ex);
            Avisar(MensajesPermisos.DeError(ex, "los datos del usuario"), MessageBoxIcon.Error);
            return false;
        }

        // The password box is cleared before TomarHuellas. That makes HayContrasenaNueva false, so
        // the new fingerprints hold no pending password and HayCambios starts clean.
        txtContrasena.Text = "";
        permisos.TomarComoGuardado();
        // The fingerprints are taken before Releer. If the reread fails, the saved state still
        // counts as unchanged instead of showing the saved values as pending edits.
        TomarHuellas();
        string hecho = resultado.NadaCambio ? "No había cambios que guardar" : "Los cambios se guardaron";
        // The saved puesto is passed as the preferred one, so the reread ficha shows the puesto
        // just stored.
        if (Releer(idUsuario, false, hecho, puesto))
            Avisar(resultado.NadaCambio ? "No había cambios que guardar." : $"Cambios guardados a las {HorarioSistema.Ahora():HH:mm}.", MessageBoxIcon.Information);
        return true;
    }

    void EscribirOtrosDatos(CatalogoComplemento otros, SqlTransaction tx, int id, IReadOnlyCollection<string> columnas, bool verificarConcurrencia)
    {
        // The counter goes up before the write, so attempts that throw are counted too.
        EscriturasDeOtrosDatos++;
        try
        {
            otros.Guardar(tx, id, columnas, verificarConcurrencia);
        }
        catch (CatalogoComplemento.ConflictoDeEdicionException ex)
        {
            // It is rethrown with the same text GuardarEdicion compares against, so a conflict in
            // «Otros datos» triggers the same reload as a permissions conflict.
            throw new UsuariosPermisosService.UsuarioPermisosException("Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.", ex);
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            throw new UsuariosPermisosService.UsuarioPermisosException("Un dato de «Otros datos» apunta a un registro que ya no existe; debe elegirse otro.", ex);
        }
    }

    bool GuardarAlta()
    {
        var otros = _otrosDatos;
        if (otros?.Faltante() is { } falta)
        { Avisar(falta, MessageBoxIcon.Warning); return false; }

        var datos = DatosDeLaPantalla();
        int? puesto = PuestoElegido;
        IReadOnlyList<string> columnasOtros = otros?.ColumnasCambiadas(_otrosAlCargar) ?? Array.Empty<string>();
        var cambios = new UsuariosPermisosService.CambiosUsuario(puesto, AtiendeMesasElegida, permisos.PlanUsuario(), CajasMarcadas(), _cajasOfrecidas,
            _franquiciaVisible ? FranquiciaElegida : null, _franquiciaVisible,
            permisos.EstadosElegidos(), permisos.Presentadas,
            null, null, null, true,
            otros?.PiezasDeCambio(_otrosAlCargar));
        // In an alta the row is new, so concurrency is not checked (false). Otherwise this mirrors
        // the edit path.
        Action<SqlTransaction, int>? escribirOtros = columnasOtros.Count > 0
            ? (tx, id) => EscribirOtrosDatos(otros!, tx, id, columnasOtros, false) : null;

        int idNuevo;
        try
        {
            idNuevo = UsuariosPermisosService.Crear(datos, txtContrasena.Text, chkExigirCambio.Checked, cambios, escribirOtros);
        }
        catch (UsuariosPermisosService.UsuarioPermisosException ex)
        {
            Avisar(ex.Message, MessageBoxIcon.Warning);
            if (ex.Message == "El puesto elegido ya no existe; otra terminal pudo haberlo eliminado. Seleccione otro puesto.")
                RecargarPuestos();
            return false;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmUsuariosPermisos] alta", ex);
            Avisar(MensajesPermisos.DeError(ex, "los datos del usuario"), MessageBoxIcon.Error);
            return false;
        }

        txtContrasena.Text = "";
        string usuario = ReglasUsuarios.NormalizarUsuario(datos.Usuario);
        if (Releer(idNuevo, false, "El usuario se creó", puesto))
            Avisar($"Usuario «{usuario}» creado a las {HorarioSistema.Ahora():HH:mm}.", MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Vuelve a leer la lista de usuarios y la ficha de <paramref name="idUsuario"/> (y los puestos, si
    /// se pide) y las pinta. Si falla, deja la ventana sin edición y avisa; con
    /// <paramref name="yaGuardado"/> el aviso dice que lo guardado sí quedó.
    /// </summary>
    bool Releer(int idUsuario, bool conPuestos, string? yaGuardado, int? puestoPreferido = null)
    {
        try
        {
            // Everything is read into locals first and the fields are assigned only after all
            // reads succeed. A failure partway through leaves _puestos and _usuarios as they were.
            var puestos = conPuestos ? PuestosService.Listar().Item2.ToList() : null;
            var usuarios = UsuariosPermisosService.Listar(UsuariosPermisosService.FiltroEstado.Todos).ToList();
            var ficha = UsuariosPermisosService.Leer(idUsuario, puestoPreferido);
            var fila = _otrosDatos?.LeerFila(idUsuario);
            if (puestos is not null) _puestos = puestos;
            _usuarios = usuarios;
            PintarLista(idUsuario, true);
            Pintar(ficha, false, fila);
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmUsuariosPermisos] recargar", ex);
            _lecturaFallida = true;
            DeshabilitarEdicion();
            Avisar(yaGuardado is not null
                ? $"{yaGuardado}, pero no fue posible volver a leer al usuario. Cierre y vuelva a abrir la ventana."
                : MensajeDeLectura(ex, "los datos del usuario"), MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>Relee los puestos y rehace el combo, conservando el elegido si sigue disponible; si no, vuelve al del usuario.</summary>
    void RecargarPuestos()
    {
        if (_ficha is null) return;
        try
        {
            _puestos = PuestosService.Listar().Item2.ToList();
        }
        catch (Exception ex)
        {
            AppLogger.Error("[FrmUsuariosPermisos] recargar puestos", ex);
            Avisar(MensajeDeLectura(ex, "la lista de puestos"), MessageBoxIcon.Warning);
            return;
        }
        var items = ItemsDePuesto(_ficha);
        int? elegido = PuestoElegido;
        // The combo is refilled under _ajustando. The dependent updates then run once, explicitly,
        // below.
        bool anterior = _ajustando; _ajustando = true;
        try
        {
            cmbPuesto.Properties.DataSource = items;
            // Keeps the chosen puesto if it is still offered. Otherwise it falls back to the
            // user's own puesto, which can be null.
            cmbPuesto.EditValue = elegido is int id && items.Any(i => i.IdRol == id) ? id : _ficha.Puesto?.IdRol;
        }
        finally { _ajustando = anterior; }
        ActualizarMesas();
        ActualizarAviso();
        ActualizarAltaAdministrador();
        RebasarAlPuestoResultante();
        ActualizarGuardar();
    }
}
