using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Vistas;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace IxriZo.Consultas
{
    public static partial class ConsultaVistasLayoutHelper
    {
        /// <summary>Crea una vista nueva, con nombre, a partir de la que se está viendo.</summary>
        private static void CrearVistaNuevaFlujo(System.Windows.Forms.Form form, string clave)
        {
            try
            {
                // With no current user, the id is 0.
                int usuarioId = Program.UsuarioActual?.IdUsuario ?? 0;
                // el nombre para la vista nueva se le da a la que se ve; las que se
                // suman van con su nombre de siempre
                string raiz = ClaveVista.BaseDe(clave);
                // With no origin, formacion is null. Then the group is empty, no names count as
                // used, and Crear gets a null origin.
                int? origen = VistaActiva.Origen(form);
                var vistas = new VistasNombradasService();
                // la formación de la vista que se ve: el grupo del menú y la ventana donde está (sus renglones)
                var formacion = origen.HasValue ? vistas.GrupoDeRenglon(origen.Value) : null;
                // los nombres ya usados en el grupo del menú
                var usados = formacion == null ? Array.Empty<string>() : vistas.NombresDelGrupo(formacion.Value.grupo);

                string nombre;
                using (var dlg = new FrmNombreVistaNueva())
                    nombre = dlg.Pedir(form, formacion?.grupo ?? string.Empty, formacion?.ventana, usados);
                // A null name means the dialog was cancelled. Nothing has been created or checked
                // yet.
                if (nombre == null) // cancelado
                    return;

                // The permission is checked after the name is chosen. A denial leaves nothing
                // created.
                if (!IxriZo.Security.RoleGuard.RequirePermissionEstricto(form, "FUNC_CFG_VISTAS", "Crear una vista nueva para todos los usuarios"))
                    return;

                // el orden de las rejillas acopladas trae su renglón: cada una guarda en su lugar
                var rejillas = ClavesDeRejillas(form, clave)
                    .Where(r => r.gv.Columns.Count > 0).ToList();
                // The first grid with columns is the main one. It is the only one sent with an
                // empty name.
                GridView principal = rejillas.Count > 0 ? rejillas[0].gv : null;

                // el nombre de cada rejilla de detalle es el de la ventana donde vive
                var adicionales = rejillas.Select(r => ((object)r.gv == principal ? string.Empty : IxriZo.Helpers.ColumnasRejilla.NombreDeRejilla(form, r.gv),
                    LayoutParaGuardar(r.gv), HeredadosYPendientes(form, clave, r.gv, r.clave, usuarioId))).ToList();

                // crea la vista (lo que ve esta ventana) y las que se suman
                var (idVista, idDetalle) = vistas.Crear(raiz, nombre, formacion == null ? (int?)null : origen,
                    adicionales, usuarioId, Program.IdCaja);

                // Pending changes are cleared only after Crear returns. If it throws, they stay on
                // the grids.
                foreach (var r in rejillas)
                    IxriZo.Helpers.ColumnasRejilla.LimpiarPendientes(r.gv); // lo pendiente ya está en la vista nueva

                // esta ventana pasa a llevar la vista recién creada
                if (idDetalle != null) VistaActiva.RegistrarOrigen(form, idDetalle.Value);
                // Cached packages are dropped so later reads see the new view.
                InvalidarPaquetes(form);
                // The current title is recorded before the title changes to the new name below.
                VistaActiva.RecordarTitulo(form);
                VistaActiva.Registrar(form, ClaveVista.DeNombrada(raiz, idVista));
                ((System.Windows.Forms.Control)form).Text = nombre; // el menú la toma desde el título
                (form.MdiParent as AccordionShellForm)?.RefrescarMenu(); // la vista nueva aparece en el acordeón
                XtraMessageBox.Show(form, idDetalle == null
                    ? "Se creó la vista «" + nombre + "». Se elige en «Vista» de esta ventana."
                    : $"Se creó la vista «{nombre}» en {formacion?.grupo}{(string.IsNullOrWhiteSpace(formacion?.ventana) ? "" : " › " + formacion?.ventana)}.",
                    "Vista nueva", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { AvisarFalla(form, "No fue posible crear la vista.", ex); }
        }

        /// <summary>El layout a guardar, con las columnas originales y sin el ancho mínimo propio.</summary>
        internal static string LayoutParaGuardar(GridView gv)
        {
            using var ms = new MemoryStream();
            // The layout is saved with the original columns in place and without the grid's own
            // minimum widths. Both wrappers apply only while the save runs.
            IxriZo.Helpers.ColumnasRejillaAdaptador.DuranteConOriginales(gv, () =>
            IxriZo.Helpers.DesplazamientoRejillas.SinMinimosPropios(gv, () => gv.SaveLayoutToStream(ms)));
            // The layout is stored as UTF-8 text. The restore code turns it back into bytes with
            // the same encoding.
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Guardar Vista: la vista que se está viendo, sin salir de la pantalla. En modo
        /// local guarda <b>solo para el usuario</b> (Default personal, sin permiso); con el
        /// POS conectado y el permiso de «Configuración de Vistas», además confirma si la
        /// publica <b>para todos</b>. La una no sustituye a la otra.
        /// </summary>
        internal static void GuardarVistaFlujo(System.Windows.Forms.Form form, GridView principal,
            VistasService vistasService, int usuarioId, string formularioOverride)
        {
            // una pantalla con más de una rejilla propia (Presupuesto de gastos): la vista que
            // mira y publica es la del formulario; cada rejilla, aparte y por su lado
            if (form is IRejillasPropias)
            {
                // A screen with its own separate grids saves only the main grid's layout under the
                // form key, as a personal "Default", and never offers publishing or a new view.
                vistasService.GuardarVista(usuarioId, "Default", formularioOverride ?? VistaActiva.Clave(form), LayoutParaGuardar(principal), true);
                XtraMessageBox.Show(form, "Vista guardada solo para usted.", "Guardar Vista", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // la vista activa de la ventana y la de cada una de sus rejillas acopladas, por su lugar
            string formulario = VistaActiva.Clave(form, formularioOverride);
            // Grids with no columns are left out, so a layout that has not loaded yet is never
            // saved over a stored one.
            var rejillas = ClavesDeRejillas(form, formulario)
                .Where(r => r.gv.Columns.Count > 0).ToList();

            void SoloPersonal(bool conPermiso)
            {
                foreach (var r in rejillas)
                    vistasService.GuardarVista(usuarioId, "Default", r.clave, LayoutParaGuardar(r.gv), true);
                InvalidarPaquetes(form);
                XtraMessageBox.Show(form, "Vista guardada solo para usted." +
                    (conPermiso ? "\n\nSin conexión con la central no se publica para todos." : ""), "Guardar Vista",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // If no grid has columns, the main grid is saved under the form key so something is
            // always saved. This runs before any call to SoloPersonal, and that local function
            // reads the same list, so the personal save also uses this fallback.
            if (rejillas.Count == 0) rejillas.Add((principal, formulario));

            // sin permiso para publicar, o sin conexión con la central: basta lo personal.
            bool permiso = TienePermisoVistas(), enLinea = !EnModoLocal();
            // Without the permission, or in local mode, only the personal layout is saved. The
            // flag tells the message to explain that the view was not published because there is
            // no connection.
            if (!permiso || !enLinea)
            {
                SoloPersonal(permiso);
                return;
            }

            // Offering a new view needs both the delegate and the precedence rule to agree. The
            // null check also protects the call further down.
            if (CrearVistaNueva != null && PrecedenciaVista.OfreceVistaNueva(
                    permiso, enLinea, form is IRejillasPropias, CrearVistaNueva != null))
            {
                var eleccion = XtraMessageBox.Show(form,
                    "¿Guardar como una vista NUEVA?\n\n" +
                    "Sí: se crea otra vista con otro nombre en el mismo grupo del menú; la original no cambia.\n" +
                    "No: se reemplaza esta vista para todos los usuarios.",
                    "Guardar Vista", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);
                // Cancel stops everything: nothing is saved, not even the personal layout.
                if (eleccion == System.Windows.Forms.DialogResult.Cancel) return;
                if (eleccion == System.Windows.Forms.DialogResult.Yes)
                {
                    CrearVistaNueva(form, formulario);
                    return;
                }
            }

            var vistasPub = new VistasPublicadasService();
            // This is the number of other users who have their own view of this form. The warning
            // shows it before publishing for everyone.
            int propias = vistasPub.UsuariosConVistaPropia(formulario, usuarioId);
            if (XtraMessageBox.Show(ArgsGuardarParaTodos(form,
                    TextosVistas.AvisoPublicar(form.Text, propias)))
                != System.Windows.Forms.DialogResult.OK) return;

            // The strict permission check runs only after the user confirms, so a denied check
            // still leaves nothing saved.
            if (!IxriZo.Security.RoleGuard.RequirePermissionEstricto(form, "FUNC_CFG_VISTAS", "Guardar la vista para todos los usuarios"))
                return;

            // Pending columns are copied into a new ordinal dictionary when publishing. They are
            // cleared further down, and the copy keeps the values that were sent.
            try
            {
                // la vista del formulario y la de cada rejilla se publican juntas, en una sola operación
                vistasPub.Publicar(rejillas.Select(r => (r.clave, LayoutParaGuardar(r.gv),
                    (System.Collections.Generic.IReadOnlyDictionary<string, string>)
                        IxriZo.Helpers.ColumnasRejilla.Pendientes(r.gv).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal))).ToList(),
                    usuarioId, Program.IdCaja);
            }
            catch (VistaRechazadaException)
            {
                // la central la rechazó: queda como personal
                SoloPersonal(true);
                // A rejected view is saved as personal and keeps its pending changes, because the
                // cleanup below is skipped.
                return;
            }

            // Pending changes are cleared only after a successful publish. If Publicar throws, the
            // pending changes are kept.
            foreach (var r in rejillas)
                IxriZo.Helpers.ColumnasRejilla.LimpiarPendientes(r.gv);
            InvalidarPaquetes(form);
            XtraMessageBox.Show(form, "Vista guardada para todos los usuarios.", "Guardar Vista", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Restablecer la vista que se está viendo, sin salir de la pantalla: solo se le
        /// ofrece al usuario lo que puede hacer. Devuelve false si no hay nada que preguntar.
        /// </summary>
        private static bool RestablecerFlujo(System.Windows.Forms.Form form, GridView gridView,
            VistasService vistasService, int usuarioId, string formulario)
        {
            string formularioKey = VistaActiva.Clave(form, formulario);
            // qué se puede hacer de verdad: con los permisos ganados y con el POS conectado
            bool permiso = TienePermisoVistas(), enLinea = !EnModoLocal();
            var paquete = PaqueteDe(form, formularioKey, usuarioId, vistasService);
            var vistasPub = new VistasPublicadasService();
            bool hayPublicadas = paquete.Todos.Count > 0 || paquete.Encabezados.Count > 0;
            // A previous version is only looked up with the permission and a connection. If the
            // lookup fails, it is logged and treated as no previous version.
            bool fueAyer = false;
            if (permiso && enLinea)
                try { fueAyer = vistasPub.HayAnterior(formularioKey); }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[ConsultaVistasLayoutHelper] {formularioKey}: versión anterior: {ex.Message}"); }

            var opciones = PrecedenciaVista.Opciones(permiso, enLinea,
                hayPersonal: paquete.Personales.Count > 0, hayTodos: hayPublicadas, fueAyer);
            // False tells the caller there is nothing to ask, so the caller uses its direct
            // restore.
            if (!PrecedenciaVista.PreguntarAlRestablecer(opciones)) return false;

            PrecedenciaVista.OpcionRestablecer? eleccion;
            using (var frmOpciones = new FrmRestablecerVista())
            {
                frmOpciones.Cargar(opciones);
                // Closing the dialog returns true, so the caller does not fall back to the direct
                // restore.
                if (frmOpciones.ShowDialog(form) != System.Windows.Forms.DialogResult.OK) return true;
                eleccion = frmOpciones.Elegida;
            }
            if (eleccion == null) return true;

            try
            {
                var rejillas = ClavesDeRejillas(form, formularioKey);
                switch (eleccion.Value)
                {
                    case PrecedenciaVista.OpcionRestablecer.QuitarPersonal:
                        // quedan sin Default personal: la compartida y la vista por defecto
                        foreach (var r in rejillas)
                            vistasService.LimpiarVistaDefault(usuarioId, r.clave);
                        break;
                    case PrecedenciaVista.OpcionRestablecer.RegresarAnteriorParaTodos:
                        // Going back to the previous version for everyone needs the strict
                        // permission again. A denial returns true with nothing changed.
                        if (!IxriZo.Security.RoleGuard.RequirePermissionEstricto(form, "FUNC_CFG_VISTAS", "Regresar la versión anterior de la vista para todos"))
                            return true;
                        vistasPub.RegresarAnterior(formularioKey, usuarioId, Program.IdCaja);
                        break;
                    default: // Vista original
                        if (!IxriZo.Security.RoleGuard.RequirePermissionEstricto(form, "FUNC_CFG_VISTAS", "Regresar la vista a la original para todos"))
                            return true;
                        // el servidor la regresa entera: la del formulario y las de sus rejillas
                        vistasPub.RegresarOriginal(formularioKey, usuarioId, Program.IdCaja);
                        break;
                }

                // cada rejilla vuelve a la vista con que arrancó
                foreach (var r in rejillas)
                {
                    var gv = r.gv;
                    IxriZo.Helpers.ColumnasRejilla.LimpiarPendientes(gv); // sus cambios pendientes
                    // A grid is restored only when its startup layout was recorded and is not
                    // blank. Otherwise it keeps its current layout.
                    if (OriginalLayouts.TryGetValue(gv, out var base64) && !string.IsNullOrWhiteSpace(base64))
                    {
                        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(base64));
                        gv.RestoreLayoutFromStream(ms);
                    }
                }
                InvalidarPaquetes(form);
                // The window goes back to its base key.
                VistaActiva.Registrar(form, formularioKey);
            }
            catch (Exception ex) { AvisarFalla(form, "No fue posible restablecer la vista.", ex); }
            return true;
        }


        /// <summary>
        /// Regresar a la vista original de la ventana. Con la ventana a la vista se usa el
        /// flujo con opciones; si no hay nada que preguntar, se quita el Default personal de
        /// cada rejilla y se restaura el layout con que arrancó.
        /// </summary>
        private static void RestablecerVistaOriginal(System.Windows.Forms.Form form, GridView gridView, VistasService vistasService,
            int usuarioId, string formulario)
        {
            // With no form given, the grid's own form is used. It may still be null.
            if (form == null) form = gridView.GridControl?.FindForm();
            // con la ventana a la vista, el flujo con preguntas
            if (form != null && gridView.Columns.Count > 0 && RestablecerFlujo(form, gridView, vistasService, usuarioId, formulario)) return;

            try
            {
                // A grid with no columns is left untouched, and no message is shown.
                if (gridView.Columns.Count == 0) return;

                if (form == null)
                {
                    // sin ventana no se sabe la clave: solo limpia el Default
                    vistasService.LimpiarVistaDefault(usuarioId, formulario);
                }
                else
                {
                    string formularioKey = VistaActiva.Clave(form, formulario);
                    // el formulario y cada rejilla de detalle acoplada, cada una con su propia vista
                    foreach (var r in ClavesDeRejillas(form, formularioKey))
                    {
                        var gv = r.gv;
                        vistasService.LimpiarVistaDefault(usuarioId, r.clave);
                        IxriZo.Helpers.ColumnasRejilla.LimpiarPendientes(gv);
                        if (OriginalLayouts.TryGetValue(gv, out var base64) && !string.IsNullOrWhiteSpace(base64))
                        {
                            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(base64));
                            gv.RestoreLayoutFromStream(ms);
                        }
                        else if (gv == gridView)
                        {
                            // sin la vista original de arranque, al menos quita ordenamientos y ajusta las columnas
                            gridView.ClearSorting();
                            gridView.BestFitColumns();
                        }
                    }

                    InvalidarPaquetes(form);
                    VistaActiva.Registrar(form, formularioKey);
                }

                XtraMessageBox.Show("Vista restablecida correctamente.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AvisarFalla(form, "No fue posible restablecer la vista.", ex);
            }
        }

        /// <summary>
        /// Exporta la rejilla visible a Excel, con el título de la ventana en el nombre del archivo.
        /// </summary>
        private static void ExportarExcel(System.Windows.Forms.Form form, GridView gridView)
        {
            try
            {
                // With no visible rows, the dialog is not opened.
                if (gridView.RowCount <= 0)
                {
                    XtraMessageBox.Show("No hay datos para exportar.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using var sfd = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    FileName = $"{form?.Text ?? "Consulta"}_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx"
                };
                // The dialog belongs to the form when there is one.
                var dlgResult = form == null ? sfd.ShowDialog() : sfd.ShowDialog(form);
                if (dlgResult != System.Windows.Forms.DialogResult.OK) return;

                var gridControl = gridView.GridControl;
                // With no grid control, the method returns with no message after the file was
                // chosen.
                if (gridControl == null) return;
                gridControl.ExportToXlsx(sfd.FileName);
                XtraMessageBox.Show("Archivo de Excel generado correctamente.", "Exportación completada", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al exportar: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Abre la vista previa de impresión de la rejilla visible, lista para imprimir.
        /// </summary>
        private static void MostrarVistaPrevia(System.Windows.Forms.Form form, GridView gridView)
        {
            try
            {
                if (gridView.RowCount <= 0)
                {
                    XtraMessageBox.Show("No hay datos para mostrar en vista previa.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var gridControl = gridView.GridControl;
                if (gridControl == null) return;
                IxriZo.Reportes.PdfExportHelper.MostrarVistaPrevia(gridControl, form?.Text ?? "Vista Previa");
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al mostrar vista previa: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Manda la consulta a un correo, en Excel, con el motor central del sistema
        /// (CorreoService). El destino se pide antes de mandar. Si no hay correo
        /// configurado, el sistema lo explica, muestra el archivo ya exportado en el
        /// Explorador y abre el correo de Windows para adjuntarlo a mano.
        /// </summary>
        private static async void EnviarPorEmail(System.Windows.Forms.Form form, GridView gridView)
        {
            // The method is async void, so every exception, including those after the await, must
            // be caught here. Otherwise it would reach the UI thread unhandled.
            try
            {
                if (gridView.RowCount <= 0)
                {
                    XtraMessageBox.Show("No hay datos para enviar.", "Información", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var gridControl = gridView.GridControl;
                if (gridControl == null) return;

                string titulo = string.IsNullOrWhiteSpace(form?.Text) ? "Consulta" : form.Text.Trim();
                // Characters not allowed in file names are removed and spaces become underscores,
                // e.g. "Ventas: día" gives "Ventas_día".
                string nomb = string.Concat(titulo.Split(Path.GetInvalidFileNameChars())).Replace(" ", "_");
                // The timestamp in the file name keeps repeated exports from overwriting each
                // other in Temp.
                string tempFile = Path.Combine(Path.GetTempPath(), $"{nomb}_{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMdd_HHmmss}.xlsx");
                gridControl.ExportToXlsx(tempFile);

                // el lector del adjunto quiere ver que era la consulta completa: los
                // renglones que la rejilla filtró de pantalla no viajan y van anotados
                int enPantalla = gridView.DataRowCount;
                // Rows hidden by the filter count in the total but not in what was exported.
                // Without a DataController, the total equals the visible rows.
                int total = gridView.DataController?.ListSourceRowCount ?? enPantalla;
                string conteo = IxriZo.Core.Reportes.ConteoRegistros.Texto(enPantalla, total);

                var cfg = IxriZo.Configuracion.CorreoService.ObtenerConfig();
                if (cfg == null || !cfg.EsValido)
                {
                    // sin correo del sistema: deja el Excel en Temp, lo muestra en el
                    // Explorador y abre el correo de Windows
                    AbrirCorreoDeWindows(tempFile, titulo);
                    XtraMessageBox.Show("El sistema no tiene correo configurado" + (string.IsNullOrWhiteSpace(cfg?.QueFalta) ? "" : " (" + cfg.QueFalta + ")") +
                        ", así que la consulta se exportó a:\n" + tempFile + "\n\n" +
                        "Se abrió el correo de Windows para adjuntarla a mano. Para mandarla desde el sistema, " +
                        "con el archivo ya adjunto, configure el correo en Configuración → Correo.",
                        "Enviar por correo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var destino = PedirDestinatario(form, cfg.CuentaOrigen);
                // A null destination means cancel. The file already exported stays in Temp.
                if (destino == null) return; // cancelado

                string asunto = $"{titulo} — {IxriZo.Configuracion.HorarioSistema.Ahora():dd/MM/yyyy}";
                // The title is HTML-encoded only in the body. The subject is plain text.
                string cuerpo = $"<p>Adjunto la consulta <b>{System.Net.WebUtility.HtmlEncode(titulo)}</b> ({conteo}), " +
                                $"exportada de IxriZo el {IxriZo.Configuracion.HorarioSistema.Ahora():dd/MM/yyyy HH:mm}.</p>";
                var adjunto = IxriZo.Configuracion.AdjuntoCorreo.DeArchivo(tempFile);

                bool ok = await IxriZo.Configuracion.CorreoService.EnviarAsync(
                    destino, asunto, cuerpo, "Consulta", 0, titulo, new[] { adjunto });
                if (ok)
                    XtraMessageBox.Show($"Consulta enviada a {destino} ({conteo}).", "Enviar por correo",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    XtraMessageBox.Show("No se pudo enviar el correo. El motivo quedó en la bitácora de correos " +
                        "(Configuración → Correo) y el archivo sigue en:\n" + tempFile,
                        "Enviar por correo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Error al preparar el envío: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// El Explorador muestra el Excel listo para adjuntar y el mailto prepara el borrador
        /// con el nombre del archivo. Es la salida cuando no hay correo configurado.
        /// </summary>
        private static void AbrirCorreoDeWindows(string tempFile, string titulo)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{tempFile}\"",
                    UseShellExecute = true
                });
                string subj = Uri.EscapeDataString(titulo);
                // Both parts are escaped as URI data, so spaces become %20 and an & in the title
                // cannot break the query.
                string mailto = $"mailto:?subject={subj}&body={Uri.EscapeDataString("Adjunto el archivo: " + Path.GetFileName(tempFile))}";
                // Shell execute passes the mailto to the default mail handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = mailto,
                    UseShellExecute = true
                });
            }
            catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[ConsultaVistasLayoutHelper] correo de Windows: {ex.Message}"); }
        }
    }
}
