using System.Data;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Security
{
    public partial class FrmUsuariosPermisos : DevExpress.XtraEditors.XtraForm
    {
        #region Datos

        /// <summary>Vuelca una ficha completa en la pantalla. <paramref name="filaOtros"/> es la
        /// fila de <c>Usuarios</c> para la pestaña de otros datos.</summary>
        private void PintarDatos(UsuariosPermisosService.FichaUsuario? f, DataRow? filaOtros)
        {
            // PintarDatos serves three cases: no record loaded (f is null, everything disabled and
            // blank), a new user (_modoAlta, fields blank except the proposed store) and editing
            // an existing user (values from f.Datos.Datos).
            bool hayDatos = f != null;
            bool edicion = hayDatos && !_modoAlta;
            UsuariosPermisosService.DatosFicha? d = f?.Datos;
            // Read-only applies only when there is a record and PuestoBloqueadoPorAdministrador
            // holds; the fields stay visible but cannot be edited, and the password box is
            // disabled.
            bool soloLectura = hayDatos && PuestoBloqueadoPorAdministrador;

            tlpDatosCampos.Enabled = hayDatos;
            // The database may lack the cash drawer, salesperson or delivery columns; these flags
            // hide the matching controls, and DatosDeLaPantalla then keeps the stored value
            // instead of reading the hidden control.
            _tieneCaja = d?.TieneIdCaja == true;
            _tieneVendedor = d?.TieneIdVendedor == true;
            _tieneRepartidor = d?.TieneEsRepartidor == true;
            lblDatosCajaRotulo.Visible = cmbCaja.Visible = _tieneCaja;
            lblDatosVendedorRotulo.Visible = cmbVendedor.Visible = _tieneVendedor;
            chkRepartidor.Visible = _tieneRepartidor;

            // With no record, a MaxLength of 0 means no limit on the text editor.
            txtUsuario.Properties.MaxLength = d == null ? 0 : TopeDeTexto(d.LargoUsuario);
            txtNombre.Properties.MaxLength = d == null ? 0 : TopeDeTexto(d.LargoNombre);

            // In new-user mode the stored data is ignored even if d carries it, so every field
            // starts from its default.
            IxriZo.Core.Security.ReglasUsuarios.DatosUsuario? dat = _modoAlta ? null : d?.Datos;
            txtUsuario.Text = dat?.Usuario ?? string.Empty;
            txtNombre.Text = dat?.Nombre ?? string.Empty;
            // With no data the Active box defaults to checked, so a new user is created active
            // unless the operator clears it.
            chkActivo.Checked = dat?.Activo ?? true;
            // A new user is offered the session's store only while that store is active; otherwise
            // the combo is left without a value.
            int? tienda = _modoAlta ? TiendaPropuesta() : dat?.IdTienda;
            AsignarCombo(cmbTienda, ItemsDe(_opciones!.Tiendas, tienda, null, " (inactiva)",
                n => $"Tienda no encontrada (#{n})"), tienda);
            // Cash drawer and salesperson use 0 for their "none" row, so a null stored value
            // selects that row rather than leaving the combo blank.
            AsignarCombo(cmbCaja, ItemsDe(_opciones.Cajas, dat?.IdCaja, "La de la terminal", string.Empty,
                n => $"Caja no encontrada (#{n})"), dat?.IdCaja ?? 0);
            AsignarCombo(cmbVendedor, ItemsDe(_opciones.Vendedores, dat?.IdVendedor, "Ninguno", " (inactivo)",
                n => $"Vendedor no encontrado (#{n})"), dat?.IdVendedor ?? 0);
            chkRepartidor.Checked = dat?.EsRepartidor == true;

            foreach (var edit in new DevExpress.XtraEditors.BaseEdit[]
                { txtUsuario, txtNombre, chkActivo, cmbTienda, cmbCaja, cmbVendedor, chkRepartidor })
            {
                edit.Properties.ReadOnly = soloLectura;
            }

            // With no record the password is assumed to support encryption, so the warning about
            // missing encrypted columns appears only for a loaded record whose database lacks
            // them.
            bool admiteCifrado = d?.AdmiteContrasenaCifrada ?? true;
            // A new user always gets the password box; an existing user gets it only when the
            // database can store an encrypted password.
            lblDatosContrasenaNuevaRotulo.Visible = flpContrasena.Visible = hayDatos && (_modoAlta || admiteCifrado);
            lblDatosContrasenaNuevaRotulo.Text = _modoAlta ? "Contraseña" : "Nueva contraseña";
            txtContrasena.Text = string.Empty;
            txtContrasena.Enabled = hayDatos && !soloLectura;
            // The "require change" box resets to checked on every repaint; ActualizarContrasena
            // keeps it checked and disabled while the password box is empty.
            chkExigirCambio.Checked = true;
            _textoAyudaContrasena = edicion ? AyudaContrasenaEdicion : string.Empty;
            lblContrasenaAyuda.Text = _textoAyudaContrasena;
            lblContrasenaAyuda.Visible = _textoAyudaContrasena.Length > 0;

            lblDatosContrasenaRotulo.Visible = lblDatosContrasena.Visible = edicion;
            lblDatosContrasena.Text = !edicion ? string.Empty
                : f!.CambioContrasenaPendiente ? "Sí" : "No";

            _lineaDatosSoloLectura = soloLectura
                ? "Solo un usuario con el puesto Administrador puede modificar los datos de un Administrador."
                : string.Empty;
            // The "no store" note is shown only when editing a user whose stored store is null,
            // not during creation.
            _lineaDatosSinTienda = edicion && d!.Datos.IdTienda == null ? LineaDatosSinTiendaTexto : string.Empty;
            _lineaDatosSinCifrado = hayDatos && !admiteCifrado
                ? "La base de datos no tiene las columnas de contraseña cifrada; debe ejecutarse «Verificar/Reparar tablas» antes de capturar contraseñas."
                : string.Empty;
            // Only non-empty notes are joined, so a single note has no leading or trailing line
            // break and the label hides when both are empty.
            string datosAviso = string.Join("\n", new[] { _lineaDatosSoloLectura, _lineaDatosSinTienda }
                .Where(x => x.Length > 0));
            lblDatosNotas.Text = datosAviso;
            lblDatosNotas.Visible = datosAviso.Length > 0;
            lblDatosSinCifrado.Text = _lineaDatosSinCifrado;
            lblDatosSinCifrado.Visible = _lineaDatosSinCifrado.Length > 0;
            lblDatosAyuda.Text = !hayDatos ? string.Empty
                : _modoAlta ? AyudaDatosAlta : AyudaDatosEdicion;

            if (_otrosDatos != null)
            {
                // The other-data tab gets no row in new-user mode, so it starts empty just like
                // the main fields.
                _otrosDatos.Mostrar(_modoAlta ? null : filaOtros);
                _otrosDatos.SoloLectura = soloLectura;
            }
            if (_tabOtrosDatos != null) _tabOtrosDatos.Enabled = hayDatos;

            ActualizarContrasena();
        }

        /// <summary>Los campos de texto se topan al largo de la columna; un largo desconocido
        /// o ilimitado no pone tope.</summary>
        private static int TopeDeTexto(int largo) => largo > 0 && largo < int.MaxValue ? largo : 0;

        /// <summary>Tienda que se ofrece por omisión: la de la sesión, mientras siga activa.
        /// Si no, la pantalla la deja en «Sin tienda».</summary>
        private int? TiendaPropuesta()
        {
            int? propia = Program.UsuarioActual?.IdTienda;
            return propia.HasValue && _opciones!.Tiendas.Any(o => o.Id == propia.Value && o.Activa)
                ? propia : null;
        }

        /// <summary>Opciones del catálogo para un <c>LookUpEdit</c>. La fila «ninguna» va aparte
        /// porque <paramref name="sinValor"/> decide su etiqueta y a veces no debe existir.
        /// El valor actual sale siempre, activo o no: si se omitiera, la pantalla lo pondría
        /// en blanco.</summary>
        private static List<FrmUsuariosPermisos.OpcionItem> ItemsDe(
            IReadOnlyList<UsuariosPermisosService.OpcionDato> fuente, int? actual,
            string? sinValor, string sufijoInactiva, Func<int, string> noEncontrada)
        {
            var items = new List<FrmUsuariosPermisos.OpcionItem>();
            // The "none" row has Id 0; ClaveDe turns 0 back into null, so choosing it stores no
            // reference.
            if (sinValor != null) items.Add(new FrmUsuariosPermisos.OpcionItem(0, sinValor));
            foreach (var o in fuente)
            {
                // Inactive entries are dropped unless they are the current value, so the combo can
                // still show a stored inactive store, drawer or salesperson, with its suffix
                // added.
                if (!o.Activa && o.Id != actual) continue;
                items.Add(new FrmUsuariosPermisos.OpcionItem(o.Id, o.Activa ? o.Nombre : o.Nombre + sufijoInactiva));
            }
            // A current id missing from the catalog gets a placeholder row, for example "Tienda no
            // encontrada (#7)", so the stored value is kept rather than cleared on save.
            if (actual is int id && id > 0 && items.All(i => i.Id != id))
                items.Add(new FrmUsuariosPermisos.OpcionItem(id, noEncontrada(id)));
            return items;
        }

        /// <summary><c>ValueMember="Id"</c> en los <c>LookUpEdit</c> y <c>EditValue</c> entero;
        /// el texto que ve el operador es el nombre del catálogo.</summary>
        private static void AsignarCombo(DevExpress.XtraEditors.LookUpEdit combo,
            List<FrmUsuariosPermisos.OpcionItem> items, int? valor)
        {
            combo.Properties.DataSource = items;
            combo.EditValue = valor;
        }

        private static string TextoDe(DevExpress.XtraEditors.LookUpEdit combo)
        {
            // Returns empty when the combo has no OpcionItem list or no integer value, for example
            // before it has been filled.
            if (combo.Properties.DataSource is not IEnumerable<FrmUsuariosPermisos.OpcionItem> items
                || combo.EditValue is not int id)
            {
                return string.Empty;
            }
            return items.FirstOrDefault(i => i.Id == id)?.Nombre ?? string.Empty;
        }

        /// <summary>
        /// Zero, negative and non-integer values all read as "no value".
        /// </summary>
        private static int? ClaveDe(DevExpress.XtraEditors.LookUpEdit combo) =>
            combo.EditValue is int v && v > 0 ? v : null;

        /// <summary>Lo capturado en pantalla como bloque de datos. Caja y vendedor se leen
        /// sólo si su control está visible: si no, se conserva el valor leído de la base.</summary>
        private IxriZo.Core.Security.ReglasUsuarios.DatosUsuario DatosDeLaPantalla()
        {
            // This is null during creation; the fallbacks for hidden controls then give null
            // drawer, null salesperson and not a delivery person.
            var basePar = _ficha?.Datos.Datos;
            return new IxriZo.Core.Security.ReglasUsuarios.DatosUsuario(
                txtUsuario.Text, txtNombre.Text, chkActivo.Checked, ClaveDe(cmbTienda),
                _tieneCaja ? ClaveDe(cmbCaja) : basePar?.IdCaja,
                _tieneVendedor ? ClaveDe(cmbVendedor) : basePar?.IdVendedor,
                _tieneRepartidor ? chkRepartidor.Checked : basePar?.EsRepartidor == true);
        }

        /// <summary>Huella del bloque de datos para comparar contra la base. Sólo cubre los
        /// datos del usuario: la contraseña nueva y «exigir el cambio» tienen su propio control.</summary>
        private string HuellaDatos()
        {
            if (_ficha == null) return string.Empty;
            IxriZo.Core.Security.ReglasUsuarios.DatosUsuario d = DatosDeLaPantalla();
            // The fields are listed in a fixed order; adding a field here without adding it to the
            // stored fingerprint would make the screen look changed when it is not.
            return HuellaCaptura.DeRenglones([[d.Usuario, d.Nombre, d.Activo, d.IdTienda,
                d.IdCaja, d.IdVendedor, d.EsRepartidor]]);
        }

        /// <summary>Misma clave para valores ya resueltos: se toma sólo el valor de cada par,
        /// en el orden recibido.</summary>
        private static string HuellaDeValores(IReadOnlyList<(string? Columna, object? Valor)>? valores)
        {
            // A null or empty list gives an empty fingerprint, the same value HuellaDatos returns
            // when no record is loaded.
            return valores is not { Count: > 0 }
                ? string.Empty
                : HuellaCaptura.DeRenglones([valores.Select(v => v.Valor).ToList()]);
        }

        /// <summary>Habilita «exigir el cambio» sólo cuando se capturó una contraseña.</summary>
        private void ActualizarContrasena()
        {
            bool hay = txtContrasena.Text.Length > 0;
            chkExigirCambio.Enabled = hay && txtContrasena.Enabled;
            // Clearing the password resets "require change" to checked, so a later password starts
            // from the default.
            if (!hay) chkExigirCambio.Checked = true;
        }

        private void TxtContrasena_EditValueChanged(object? sender, EventArgs e)
        {
            // _ajustando suppresses these handlers while the screen is filled in code, so loading
            // a record does not clear the status or count as an edit.
            if (_ajustando) return;
            ActualizarContrasena();
            lblEstado.Text = string.Empty;
            ActualizarGuardar();
        }

        private void OtroDatoEditado(object? sender, EventArgs e)
        {
            if (_ajustando) return;
            lblEstado.Text = string.Empty;
            ActualizarGuardar();
        }

        private void DatoEditado(object? sender, EventArgs e)
        {
            if (_ajustando) return;
            lblEstado.Text = string.Empty;
            ActualizarGuardar();
        }

        #endregion Datos

        #region Botones

        private void BtnNuevo_Click(object? sender, EventArgs e) => Nuevo();

        /// <summary>Inicia el alta de un usuario nuevo, una vez resueltos los pendientes de la
        /// pantalla. Los datos referenciales se releen antes de tocar nada.</summary>
        private void Nuevo()
        {
            if (!ResolverPendientes()) return;
            if (!EntrarEnAlta()) return;
            tabs.SelectedTabPage = tabDatos;
            txtUsuario.Focus();
        }

        /// <summary>Arma la ficha vacía del alta, con las cajas activas sin marcar, y la vuelca.
        /// Si la lectura falla se avisa y no se entra en alta.</summary>
        private bool EntrarEnAlta()
        {
            UsuariosPermisosService.DatosFicha datos;
            UsuariosPermisosService.OpcionesDeDatos opciones;
            List<UsuariosPermisosService.CajaUsuario> cajas;
            IxriZo.Core.Security.ReglasUsuarios.FotoUsuario alta;
            UsuariosPermisosService.FichaUsuario ficha;
            try
            {
                // Both reads happen before any state is touched; if either fails, _opciones and
                // the current record stay as they were.
                datos = UsuariosPermisosService.LeerDatosParaAlta();
                opciones = UsuariosPermisosService.LeerOpcionesDeDatos();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmUsuariosPermisos] preparar el alta", ex);
                Avisar(MensajeDeLectura(ex, "los datos para dar de alta a un usuario"),
                    System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            _opciones = opciones;
            // A new user is offered only active drawers, all unchecked.
            cajas = opciones.Cajas.Where(c => c.Activa)
                .Select(c => new UsuariosPermisosService.CajaUsuario(c.Id, c.Nombre, false)).ToList();
            // The snapshot holds empty sets and the database snapshot from datos.Foto;
            // EliminarUsuario and concurrency checks compare against this snapshot.
            alta = new IxriZo.Core.Security.ReglasUsuarios.FotoUsuario(
                new HashSet<int>(), new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
                new HashSet<int>(), null, false, datos.Foto);
            ficha = new UsuariosPermisosService.FichaUsuario(
                0, string.Empty, string.Empty, true, false, string.Empty, false,
                Array.Empty<IxriZo.Core.Security.AsignacionRolPersona.RolAsignado>(), null,
                Array.Empty<string>(), false, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase), cajas, null,
                alta, datos);
            Pintar(ficha, true, null);
            return true;
        }

        /// <summary>La baja sólo se habilita con un usuario existente cargado y leído sin error.</summary>
        private void ActualizarEliminar()
        {
            btnEliminar.Enabled = _ficha != null && !_modoAlta && !_lecturaFallida;
        }

        private void BtnEliminar_Click(object? sender, EventArgs e) => EliminarUsuario();

        /// <summary>Elimina el usuario abierto (dos pasos: confirmación y, si no puede borrarse,
        /// aceptar la desactivación).</summary>
        private void EliminarUsuario()
        {
            if (_ficha == null || _modoAlta || _lecturaFallida) return;
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_USUARIOS", null)) return;
            if (!ResolverPendientes()) return;
            int idUsuario = _ficha.IdUsuario;
            // Se borra lo guardado en la base: con cambios pendientes se vuelve a mostrar el usuario.
            if (HayCambios && !MostrarUsuario(idUsuario)) return;
            // _ficha is read again because MostrarUsuario may have replaced it, or cleared it if
            // the user no longer exists.
            UsuariosPermisosService.FichaUsuario? actual = _ficha;
            if (actual == null) return;
            string login = IxriZo.Core.Security.ReglasUsuarios.NormalizarUsuario(actual.Usuario);

            // The default button is No (Button2), so pressing Enter cancels an irreversible
            // delete.
            if (!Preguntar($"¿Eliminar al usuario «{login}»? Esta acción no se puede deshacer.",
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2, r => r.Borrar))
            {
                return;
            }

            UseWaitCursor = true;
            UsuariosPermisosService.ResultadoBaja resultado;
            try
            {
                // The snapshot is passed so the service can refuse the delete if another terminal
                // changed the user in the meantime.
                resultado = UsuariosPermisosService.Eliminar(idUsuario, actual.Foto);
            }
            catch (UsuariosPermisosService.UsuarioPermisosException ex)
            {
                UseWaitCursor = false;
                Avisar(ex.Message, System.Windows.Forms.MessageBoxIcon.Warning);
                // These branches depend on matching the exact service messages; changing either
                // text in the service turns them into a plain warning with no reload.
                if (ex.Message == "Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.")
                    Releer(idUsuario, false, null, _ficha?.Puesto?.IdRol);
                else if (ex.Message == "El usuario ya no existe; otra terminal pudo haberlo retirado. Vuelva a abrir la lista.")
                    RecargarListaTrasBaja(login);
                return;
            }
            catch (Exception ex)
            {
                UseWaitCursor = false;
                AppLogger.Error("[FrmUsuariosPermisos] eliminar", ex);
                Avisar(MensajesPermisos.DeError(ex, "los datos del usuario"),
                    System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            finally
            {
                UseWaitCursor = false;
            }

            if (resultado.Eliminado)
            {
                RecargarListaTrasBaja(login);
                return;
            }
            if (!resultado.PuedeDesactivar)
            {
                Avisar(resultado.Motivo ?? string.Empty, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The deactivation step defaults to Yes, unlike the delete step, because deactivating
            // can be undone.
            string preguntar = $"{resultado.Motivo} ¿Desea desactivarlo?";
            // The question is stored in UltimoAviso before it is shown, so it can be read even
            // when an automated test answers it.
            UltimoAviso = preguntar;
            if (!Preguntar(preguntar, System.Windows.Forms.MessageBoxIcon.Question,
                System.Windows.Forms.MessageBoxDefaultButton.Button1, r => r.Desactivar))
            {
                return;
            }
            // Deactivation goes through the normal save path; if the save fails on the same user,
            // the box is checked again so the screen does not show an inactive state that was
            // never stored.
            chkActivo.Checked = false;
            if (!Guardar() && _ficha?.IdUsuario == idUsuario && !chkActivo.Checked)
                chkActivo.Checked = true;
        }

        /// <summary>Muestra el aviso de sí/no del paso 1 o 2 de la baja. Con una respuesta
        /// preparada por la prueba automática no se muestra nada: se consulta la bandera
        /// que corresponde.</summary>
        private bool Preguntar(string texto, System.Windows.Forms.MessageBoxIcon icono,
            System.Windows.Forms.MessageBoxDefaultButton porOmision,
            Func<(bool Borrar, bool Desactivar), bool> deLaPrueba)
        {
            (bool Borrar, bool Desactivar)? prueba = _respuestasBaja;
            // When _respuestasBaja is set, no dialog is shown and the matching flag decides the
            // answer.
            return prueba.HasValue
                ? deLaPrueba(prueba.Value)
                : DevExpress.XtraEditors.XtraMessageBox.Show(this, texto, Titulo,
                    System.Windows.Forms.MessageBoxButtons.YesNo, icono, porOmision)
                    == System.Windows.Forms.DialogResult.Yes;
        }

        /// <summary>Tras borrar, relee la lista y deja la pantalla sin usuario seleccionado.
        /// Si la lista no puede leerse, la edición queda deshabilitada.</summary>
        private void RecargarListaTrasBaja(string login)
        {
            List<UsuariosPermisosService.UsuarioResumen> lista;
            try
            {
                lista = UsuariosPermisosService.Listar(UsuariosPermisosService.FiltroEstado.Todos).ToList();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmUsuariosPermisos] recargar la lista tras la baja", ex);
                // After a failed reload the list no longer matches the database, so editing and
                // deleting are blocked until the window is reopened.
                _lecturaFallida = true;
                DeshabilitarEdicion();
                Avisar($"El usuario «{login}» se eliminó, pero no fue posible volver a leer la lista. " +
                    "Cierre y vuelva a abrir la ventana.", System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            _usuarios = lista;
            PintarLista(null, false);
            Pintar(null, false, null);
        }

        #endregion Botones

        #region Cajas agrupadas

        /// <summary>Vuelca las cajas en la cuadrícula: identificador, casilla de asignación y
        /// nombre de la caja.</summary>
        private void PintarCajas(IReadOnlyList<UsuariosPermisosService.CajaUsuario> cajas)
        {
            var tabla = new DataTable();
            tabla.Columns.Add("IdCaja", typeof(int));
            tabla.Columns.Add("Asignada", typeof(bool));
            tabla.Columns.Add("Caja", typeof(string));
            // The column names are the contract with CajasMarcadas, which reads the Asignada and
            // IdCaja columns by name.
            foreach (var c in cajas) tabla.Rows.Add(c.IdCaja, c.Asignada, c.Caja);
            _tablaCajas = tabla;
            gridCajas.DataSource = tabla;
        }

        /// <summary>Letrero y candado de las cajas, según el puesto de la persona y las
        /// asignaciones a cajas que no se ofrecen. Para un Administrador o para un alta como
        /// Administrador la cuadrícula se bloquea y la leyenda lo dice.</summary>
        private void PintarAvisosCajas(UsuariosPermisosService.FichaUsuario? f)
        {
            // Creating a user as Administrator counts as an administrator here even before the
            // record exists.
            bool esAdmin = f?.EsAdmin == true || _altaComoAdmin;
            // Asignaciones guardadas a cajas que no aparecen entre las ofrecidas.
            int descartadas = f == null || esAdmin ? 0
                : f.Foto.Cajas.Except(_cajasOfrecidas).Count();
            // Con acceso a todas las tiendas, las cajas asignadas no restringen a la persona.
            bool exencion = f != null && !esAdmin && IxriZo.Core.Security.RbacResolucion
                .ConjuntoEfectivo(f.PorPuesto, f.Explicitos)
                .Contains("FUNC_ADMIN_TODAS_TIENDAS");
            // The grid is locked for administrators and when no record is loaded.
            gridCajas.Enabled = f != null && !esAdmin;
            lblCajasAyuda.Text = esAdmin ? LeyendaCajasAdministrador
                : descartadas > 0 && !exencion ? LeyendaCajasConservadas : _leyendaCajasNormal;
            _lineaCajasDesactivadas = descartadas > 0
                ? descartadas == 1
                    ? "La persona conserva 1 asignación a cajas desactivadas, que no se muestra ni se modifica aquí."
                    : $"La persona conserva {descartadas} asignaciones a cajas desactivadas, que no se muestran ni se modifican aquí."
                : string.Empty;
            _lineaCajasExencion = exencion ? TextoExencionCajas : string.Empty;
            lblCajasDesactivadas.Text = _lineaCajasDesactivadas;
            lblCajasDesactivadas.Visible = _lineaCajasDesactivadas.Length > 0;
            lblCajasExencion.Text = _lineaCajasExencion;
            lblCajasExencion.Visible = _lineaCajasExencion.Length > 0;
        }

        /// <summary>Identificadores de las cajas marcadas en la cuadrícula.</summary>
        private HashSet<int> CajasMarcadas()
        {
            // The cast assumes PintarCajas has already built _tablaCajas; a DBNull value in
            // Asignada counts as unchecked.
            return _tablaCajas!.Rows.Cast<DataRow>()
                .Where(r => r["Asignada"] is bool b && b)
                .Select(r => (int)r["IdCaja"])
                .ToHashSet();
        }

        /// <summary>Huella de las casillas. Una que estaba y se quita cuenta igual que una puesta.</summary>
        private string HuellaCajas()
        {
            // Sorting the ids makes the fingerprint independent of row order, so 3,1 and 1,3
            // compare equal.
            return HuellaCaptura.Normalizar(string.Join(",",
                CajasMarcadas().OrderBy(i => i)));
        }

        #endregion Cajas agrupadas

        #region Franquiciatario

        private int? FranquiciaElegida => cmbFranquicia.EditValue is int v && v > 0 ? v : null;

        /// <summary>Huella del combo: «sin franquiciatario» y el módulo apagado cuentan como
        /// ausencia de vínculo.</summary>
        private string HuellaFranquicia() => HuellaCaptura.Normalizar(
            _franquiciaVisible ? FranquiciaElegida : null);

        /// <summary>Vuelca el franquiciatario de la persona. Con el módulo apagado sólo avisa del
        /// vínculo existente; encendido, arma las opciones del combo y lo dimensiona.</summary>
        private void PintarFranquicia(UsuariosPermisosService.FichaUsuario? f)
        {
            int? actual = f?.IdFranquiciatario is > 0 ? f.IdFranquiciatario : null;
            // The link warning appears only with the module off and a positive stored franchisee;
            // nothing else is painted in that case.
            int? ligado = !_franquiciaVisible ? actual : null;
            _lineaFranquiciaApagada = ligado is int id
                ? $"La persona está ligada al franquiciatario «{_franquiciatarios.FirstOrDefault(q => q.IdFranquiciatario == id)?.Nombre ?? "#" + id}»; el módulo de franquicias está apagado."
                : string.Empty;
            lblFranquiciaApagada.Text = _lineaFranquiciaApagada;
            lblFranquiciaApagada.Visible = _lineaFranquiciaApagada.Length > 0;
            if (!_franquiciaVisible) return;

            var items = new List<FranquiciaItem> { new(0, SinFranquiciatario) };
            foreach (IxriZo.Franquicias.FranquiciatariosService.Franquiciatario fz in _franquiciatarios)
            {
                // An inactive franchisee is listed only when it is the current one, shown with the
                // "(inactivo)" suffix.
                if (!fz.Activo && fz.IdFranquiciatario != actual) continue;
                items.Add(new FranquiciaItem(fz.IdFranquiciatario,
                    fz.Activo ? fz.Nombre : fz.Nombre + " (inactivo)"));
            }
            // El valor cargado se agrega aunque no haya venido en la lista: si se omitiera, el
            // combo saldría vacío y al guardar se perdería el vínculo sin que nadie eligiera nada.
            if (actual is int act && items.All(i => i.IdFranquiciatario != act))
                items.Add(new FranquiciaItem(act, $"Franquiciatario no encontrado (#{act})"));

            cmbFranquicia.Properties.DataSource = items;
            // With no link the combo selects row 0, "no franchisee", which FranquiciaElegida reads
            // as null.
            cmbFranquicia.EditValue = actual ?? 0;
            // The width follows the longest name plus 40 pixels of margin, limited to between 320
            // and 620; for example a 500-pixel name gives 540.
            int contenido = items.Max(i => TextRenderer.MeasureText(i.Nombre, cmbFranquicia.Font).Width) + 40;
            cmbFranquicia.Width = Math.Clamp(contenido, 320, 620);
        }

        #endregion Franquiciatario
    }
}
