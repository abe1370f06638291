using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraLayout;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Security
{
    public partial class FrmUsuariosPermisos : XtraForm
    {
        private void BtnConsultar_Click(object sender, EventArgs e) => ConsultarHistorial();

        private void ViewHistorial_CustomColumnDisplayText(
            object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            // Only the type column is translated; the grid keeps the raw key in the data so
            // filtering and sorting still work on it.
            if (!ReferenceEquals(e.Column, colHTipo))
                return;

            if (e.Value is string clave)
                e.DisplayText = AutorizacionAuditoria.TextoDeTipo(clave);
        }

        /// <summary>Devuelve el bloque a su estado de aviso.</summary>
        private void LimpiarHistorial()
        {
            _historial = null;
            gridHistorial.DataSource = null;
            lblHistorialEstado.Text = _modoAlta
                ? TextoHistorialAlta
                : _textoInicialHistorial;
        }

        /// <summary>Descarga la bitácora del rango y la muestra en el grid.</summary>
        private void ConsultarHistorial()
        {
            // There is no stored history for a user being created, so nothing is queried in that
            // mode.
            if (_ficha == null || _modoAlta)
                return;

            // The previous result is cleared before validating, so a rejected range or a failed
            // query never leaves old rows on screen.
            LimpiarHistorial();

            if (dtDesde.EditValue is not DateTime fechaDesde || dtHasta.EditValue is not DateTime fechaHasta)
            {
                Avisar("Elija las dos fechas del rango.", MessageBoxIcon.Warning);
                return;
            }

            // Only the date part counts; the time picked in the editors is ignored.
            var desde = fechaDesde.Date;
            var hasta = fechaHasta.Date;
            if (hasta < desde)
            {
                Avisar("La fecha inicial no puede ser posterior a la final.", MessageBoxIcon.Warning);
                return;
            }

            var cajas = new Dictionary<int, string>();
            var tiendas = new Dictionary<int, string>();

            IReadOnlyList<UsuariosPermisosService.RenglonHistorial> renglones;
            UseWaitCursor = true;
            try
            {
                // The upper bound passed is the day after the chosen end date, so every movement
                // of the last day is included; e.g. 01/03 to 05/03 asks for 01/03 up to 06/03.
                renglones = UsuariosPermisosService.Historial(_ficha.IdUsuario, desde, hasta.AddDays(1));

                // Los movimientos se guardan como Id: se traducen con el
                // catálogo, el mismo que usa el combo de cajas.
                if (renglones.Any(r => r.IdCaja != null || r.IdTienda != null))
                {
                    var catalogo = Cajas.CatalogoCajas.Listar(false, out _);
                    foreach (var caja in catalogo)
                    {
                        // TryAdd keeps the first name seen for a repeated id instead of throwing.
                        cajas.TryAdd(caja.IdCaja, caja.Nombre);
                        // Store names come from the registers, so a store with no register in the
                        // catalog falls back to its number.
                        if (caja.IdTienda is int idTienda && !string.IsNullOrWhiteSpace(caja.Tienda))
                            tiendas.TryAdd(idTienda, caja.Tienda!);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmUsuariosPermisos] historial", ex);
                // The cursor is reset before the message box so the dialog does not show the wait
                // cursor; finally resets it again on every path.
                UseWaitCursor = false;
                Avisar(
                    MensajesPermisos.EsBloqueoOEspera(ex)
                        ? MensajesPermisos.DeError(ex, "la bitácora de autorizaciones")
                        : $"No fue posible consultar el historial: {ex.Message}",
                    MessageBoxIcon.Error);
                return;
            }
            finally
            {
                UseWaitCursor = false;
            }

            // A missing id shows as empty; an id not found in the catalog shows as "#" plus the
            // number, e.g. register 17 unknown shows "#17".
            static string Nombre(int? id, Dictionary<int, string> nombres)
                => id is not int clave ? string.Empty :
                   nombres.TryGetValue(clave, out var nombre) ? nombre : $"#{clave}";

            var tabla = new DataTable();
            tabla.Columns.Add("Fecha", typeof(DateTime));
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("Operacion", typeof(string));
            tabla.Columns.Add("Solicito", typeof(string));
            tabla.Columns.Add("Autorizo", typeof(string));
            tabla.Columns.Add("Caja", typeof(string));
            tabla.Columns.Add("Tienda", typeof(string));

            foreach (var renglon in renglones)
                tabla.Rows.Add(renglon.Fecha, renglon.Tipo, renglon.Operacion,
                               renglon.Solicito ?? string.Empty, renglon.Autorizo ?? string.Empty,
                               Nombre(renglon.IdCaja, cajas), Nombre(renglon.IdTienda, tiendas));

            _historial = tabla;
            gridHistorial.DataSource = tabla;

            // Invariant culture keeps the dd/MM/yyyy separators fixed regardless of the machine's
            // regional settings.
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            lblHistorialEstado.Text = renglones.Count == 0
                ? "Sin renglones en el rango elegido."
                : $"{Plural(renglones.Count, "renglón", "renglones")} del {desde.ToString("dd/MM/yyyy", culture)} al {hasta.ToString("dd/MM/yyyy", culture)}.";
        }

        /// <summary>El hipervínculo del puesto: gestión de roles del sistema.</summary>
        private void LnkPuesto_Click(object sender, EventArgs e)
        {
            // Pending edits must be saved or discarded first, since the reload after the dialog
            // would overwrite them.
            if (_ficha == null || !ResolverPendientes())
                return;

            // El enlace existe también en las pestañas donde el cuadro quedó en
            // "solo consulta": entrar aquí es gestionar la seguridad, no editar
            // la ficha, y eso pide el permiso propio.
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES", null))
                return;

            // Id and role are captured before the dialog because rereading afterward replaces the
            // record.
            var idUsuario = _ficha.IdUsuario;
            // The role held on entry is passed so the reload can restore it in the combo.
            var idRolEntrada = _ficha.Puesto?.IdRol;

            using (var frm = new FrmPuestos())
            {
                frm.ShowDialog(this);
            }

            // Los roles recién creados deben aparecer en el combo sin reiniciar.
            RoleGuard.InvalidarCache();
            Releer(idUsuario, true, null, idRolEntrada);
        }

        /// <summary>
        /// Único canal de avisos al usuario: los informativos van a la barra de
        /// estado; el resto, en un cuadro de mensaje.
        /// </summary>
        private void Avisar(string texto, MessageBoxIcon icono)
        {
            // The last notice is kept even when only shown in the status bar.
            UltimoAviso = texto;

            if (icono == MessageBoxIcon.Information)
                lblEstado.Text = texto;
            else
                XtraMessageBox.Show(this, texto, Titulo, MessageBoxButtons.OK, icono);
        }

        // Las consultas de las pestañas: no es siempre "los catálogos", sobre
        // todo ahora que también hay historial de autorizaciones.
        private static string MensajeDeLectura(Exception ex, string queSeCarga) =>
            MensajesPermisos.EsBloqueoOEspera(ex)
                ? MensajesPermisos.DeError(ex, "los permisos de usuarios")
                : $"No fue posible cargar {queSeCarga}: {ex.Message}";

        /// <summary>Apaga todo lo editable de la ficha, conservando la lista y la
        /// búsqueda. Para el estado donde no hay ni hubo usuario sobre el que
        /// operar: al arrancar y tras borrar el último registro.</summary>
        private void DeshabilitarEdicion()
        {
            btnGuardar.Enabled = false;
            btnEliminar.Enabled = false;
            cmbPuesto.Enabled = false;
            chkAtiendeMesas.Enabled = false;
            permisos.Enabled = false;
            gridCajas.Enabled = false;
            cmbFranquicia.Enabled = false;
            tlpDatosCampos.Enabled = false;
            if (_tabOtrosDatos != null)
                _tabOtrosDatos.Enabled = false;
        }

        /// <summary>Deja la ventana sin nada pulsable salvo el cierre. Se usa
        /// cuando no hay franquicia (no se puede buscar ni dar de alta) o cuando
        /// ni siquiera el catálogo de puestos se pudo leer.</summary>
        private void DeshabilitarTodo()
        {
            // Disabling everything starts from the same set as disabling edits, plus list and
            // search controls.
            DeshabilitarEdicion();
            btnNuevo.Enabled = false;
            gridUsuarios.Enabled = false;
            txtBuscar.Enabled = false;
            cmbEstado.Enabled = false;
        }

        private void BtnCerrar_Click(object sender, EventArgs e) => Close();

        private void FrmUsuariosPermisos_FormClosing(object sender, FormClosingEventArgs e)
        {
            // La X y Alt+F4 también cierran la ventana: el mismo control que el
            // botón "Cerrar". Sólo se avisa si el formulario pide guardar.
            if (e.CloseReason == CloseReason.UserClosing && !ResolverPendientes())
                e.Cancel = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
