using IxriZo.Configuracion;
using IxriZo.Core.Licencias;
using IxriZo.Helpers;
using RenraVan.Licenciamiento;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Actualizacion;

/// <summary>
/// Avisos de la licencia durante la sesión. Dos:
/// — pedir la clave de activación cuando la licencia deja de ser válida con
/// IxriZo abierto, para que la renovación se haga sin cerrar la sesión;
/// — avisar del vencimiento próximo, como mucho una vez por día.
///
/// Esperan a que no haya ventas/cobros/corte/operaciones pendientes abiertas
/// (<see cref="IDocumentoEnCurso"/>).
/// </summary>
internal static class LicenciaAviso
    {
        /// <summary>
        /// Set to 1 once the wait has been logged, so the waiting message is written only once per
        /// invalidation. It is cleared when the wait ends.
        /// </summary>
        private static int _esperaAnotada;
        /// <summary>
        /// Holds 1 while an expiry reminder is being prepared, waited on or shown. Every exit path
        /// puts it back to 0 so a later call can try again.
        /// </summary>
        private static int _avisoEnCurso;

        /// <summary>
        /// Instante —milisegundos de reloj monotónico— en que empezó la espera EN
        /// CURSO. Si había un documento abierto cuando la licencia se invalidó, la
        /// espera se cuenta desde ese momento y no vuelve a arrancar de cero en cada
        /// revisión. 0 = no hay espera en curso.
        /// Se reinicia junto con <see cref="_esperaAnotada"/>: el texto de la espera
        /// solo se anota una vez.
        /// </summary>
        private static long _esperandoDesde;

        /// <summary>
        /// Poll interval for the expiry reminder while a document is open. The timer never goes
        /// below 250 ms.
        /// </summary>
        private static int _reintentoAvisoMs = 60000;

        /// <summary>
        /// Returns true with the text of the first open form that reports work in progress. Any
        /// failure here counts as nothing open.
        /// </summary>
        internal static bool HayDocumentoEnCurso(out string cual)
        {
            cual = string.Empty;
            try
            {
                // Copies the list first, because forms can open or close while each one is being
                // asked, and that would break the enumeration.
                var abiertos = new System.Collections.Generic.List<Form>();
                foreach (Form f in Application.OpenForms) abiertos.Add(f);
                foreach (Form f in abiertos)
                {
                    if (f is not IDocumentoEnCurso aviso || f.IsDisposed) continue;
                    var hay = aviso.DocumentoEnCurso;
                    if (string.IsNullOrWhiteSpace(hay)) continue;
                    cual = hay!;
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LicenciaAviso] documentos abiertos: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Si la licencia inválida apareció mientras IxriZo estaba abierto (por ejemplo, al
        /// iniciar otro documento con la licencia ya vencida) le pide al comercio la clave de
        /// activación en vez de cerrarle la sesión. Si renueva, devuelve <c>true</c> y
        /// IxriZo se queda abierto para que termine lo que tenía en curso.
        /// </summary>
        internal static bool RevisarInvalidacion(Func<string, IWin32Window?, bool> reactivar)
        {
            // With no pending invalidation there is nothing to do, and the session simply
            // continues.
            if (!LicenseManager.HayInvalidacionPendiente(out var motivo)) return true;

            var abierto = HayDocumentoEnCurso(out var que);
            // The wait starts the first time a document is seen open, and later checks measure
            // from that same instant. For example, first seen at 1,000,000 ms and checked at
            // 1,300,000 ms gives 5 minutes waited.
            if (abierto && Volatile.Read(ref _esperandoDesde) == 0L)
                Volatile.Write(ref _esperandoDesde, Environment.TickCount64);
            var esperado = abierto
                ? TimeSpan.FromMilliseconds(Environment.TickCount64 - Volatile.Read(ref _esperandoDesde))
                : TimeSpan.Zero;
            // While the wait is still allowed, this returns true so the caller keeps the session
            // open and checks again later.
            if (AvisoLicencia.EsperarDocumento(abierto, esperado))
            {
                if (Interlocked.Exchange(ref _esperaAnotada, 1) == 0)
                    AppLogger.Warn($"[Licencia] la licencia ya no es válida ({motivo}); se espera a que termine lo que está en curso ({que}) para pedir la clave, a lo más {AvisoLicencia.EsperaMaximaDocumento.TotalMinutes:0} minutos.");
                return true;
            }
            // The wait is over, so both values are reset and a later invalidation starts a fresh
            // wait and logs it again.
            Volatile.Write(ref _esperaAnotada, 0);
            Volatile.Write(ref _esperandoDesde, 0L);

            // Captured once so every box below and the reactivation share the same owner window.
            var dueno = Form.ActiveForm;
            AppLogger.Warn(abierto
                ? $"[Licencia] la licencia ya no es válida ({motivo}); se agotó la espera con {que} abierto y se pide la clave de activación."
                : "[Licencia] la licencia ya no es válida (" + motivo + "); se pide la clave de activación.");
            XtraMessageBox.Show(dueno, AvisoLicencia.TextoInvalidadaEnSesion(motivo, abierto ? que : null),
                "IxriZo - Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // If the key is accepted, the session stays open and the wait state is already reset.
            if (reactivar(AvisoLicencia.MotivoDelServidor(motivo), dueno))
            {
                XtraMessageBox.Show(dueno, "La licencia quedó activa. Puede seguir trabajando.",
                    "IxriZo - Licencia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }

            // The audit entry is written before the final box, so it is kept even if that box is
            // never closed.
            AuditLogService.Log("Seguridad", "LicenciaInvalidaCierre",
                $"La licencia de {Environment.MachineName} ya no es válida ({motivo}); no se capturó la clave y IxriZo se cerró.",
                "Licencia", Environment.MachineName, "Warning", "LicenciaAviso");
            XtraMessageBox.Show(dueno,
                "IxriZo se cerrará porque la licencia de este equipo ya no es válida.\n\n" +
                "Para reactivarlo, ábralo de nuevo y capture la clave de activación vigente en la ventana «Active su IxriZo». " +
                "Si no la tiene, comuníquese a soporte o renueve en línea.",
                "IxriZo - Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returns false after asking the application to exit, and the caller must not go on
            // with its work.
            Application.Exit();
            return false;
        }

        /// <summary>
        /// Bloquea que se inicie un documento nuevo estando la licencia ya inválida.
        /// Devuelve <c>true</c> si bloqueó.
        /// </summary>
        internal static bool BloqueaDocumentoNuevo(IWin32Window? dueno)
        {
            try
            {
                // Any failure here, including the message box, lets the new document go ahead.
                if (!LicenseManager.HayInvalidacionPendiente(out var motivo)) return false;
                XtraMessageBox.Show(dueno, AvisoLicencia.TextoDocumentoNuevoBloqueado(motivo),
                    "IxriZo - Licencia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LicenciaAviso] documento nuevo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reactiva la licencia con la sesión abierta, sin cerrar IxriZo, y deja
        /// constancia en la bitácora de auditoría.
        /// </summary>
        internal static bool ReactivarEnSesion(string motivo, IWin32Window? dueno)
        {
            try
            {
                // False when no key was captured or it was not accepted. Exceptions also count as
                // not reactivated.
                if (!LicenseManager.Reactivar(Program.CrearServicioLicencia(), Program.VersionLicencia(),
                        motivo, dueno, out var clave)) return false;
                AuditLogService.Log("Seguridad", "LicenciaReactivada",
                    $"La licencia de {Environment.MachineName} dejó de ser válida ({motivo}) y se reactivó con la clave {clave} sin cerrar IxriZo.",
                    "Licencia", Environment.MachineName, "Info", "LicenciaAviso");
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[Licencia] no se pudo reactivar la licencia con la sesión abierta", ex);
                return false;
            }
        }

        internal static void AvisoVencimientoEnSegundoPlano(Control owner)
        {
            // Only one reminder can be in flight, so a second call while one is pending returns at
            // once.
            if (Interlocked.Exchange(ref _avisoEnCurso, 1) == 1) return;
            // If Task.Run itself throws, the flag is released in the outer finally.
            var solicitado = false;
            try
            {
                Task.Run(() =>
                {
                    var entregado = false;
                    try
                    {
                        var fecha = LicenseManager.FechaVencimientoLicencia();
                        var hoy = HorarioSistema.Ahora().Date;
                        var dias = DiasAviso();
                        // Returns early when today's reminder is not due. The finally releases the
                        // flag because nothing was handed to the UI.
                        if (!AvisoLicencia.MostrarAvisoDiario(fecha, DateTime.UtcNow, hoy,
                                LicenseManager.UltimoAvisoVencimiento(), dias)) return;

                        var texto = AvisoLicencia.TextoAviso(fecha!.Value.ToLocalTime(),
                            AvisoLicencia.DiasRestantes(fecha.Value, DateTime.UtcNow));
                        // BeginInvoke needs a handle. Without one the reminder is dropped for this
                        // call and the flag is released.
                        if (owner.IsDisposed || !owner.IsHandleCreated) return;
                        owner.BeginInvoke(() => MostrarCuandoNoHayDocumento(owner, hoy, texto));
                        // From here on, the UI thread is responsible for releasing the flag.
                        entregado = true;
                    }
                    catch (Exception ex) { AppLogger.Debug("[LicenciaAviso] vencimiento: " + ex.Message); }
                    finally { if (!entregado) Volatile.Write(ref _avisoEnCurso, 0); }
                });
                solicitado = true;
            }
            finally
            {
                if (!solicitado) Volatile.Write(ref _avisoEnCurso, 0);
            }
        }

        private static void MostrarCuandoNoHayDocumento(
            Control owner, DateTime hoy, string texto)
        {
            try
            {
                // This runs on the UI thread, and a disposed owner leaves nothing to show the
                // reminder on.
                if (owner.IsDisposed)
                {
                    Volatile.Write(ref _avisoEnCurso, 0);
                    return;
                }

                void Mostrar()
                {
                    try
                    {
                        // Se anota antes de abrir el cuadro para que el aviso del día
                        // quede registrado aunque la aplicación se cierre con él visible.
                        LicenseManager.MarcarAvisoVencimiento(hoy);
                        MostrarAvisoVencimiento(Form.ActiveForm ?? owner.FindForm(), texto);
                    }
                    catch (Exception ex) { AppLogger.Debug("[LicenciaAviso.Mostrar] " + ex.Message); }
                    finally { Volatile.Write(ref _avisoEnCurso, 0); }
                }

                // With no document open the reminder shows now. Otherwise a WinForms timer polls
                // on the UI thread until the document closes.
                if (!HayDocumentoEnCurso(out _)) { Mostrar(); return; }

                var reloj = new System.Windows.Forms.Timer { Interval = Math.Max(250, _reintentoAvisoMs) };
                var terminado = false;
                // Safe to call twice, so the tick and the Disposed handler cannot stop or dispose
                // the timer twice.
                void Cerrar()
                {
                    if (terminado) return;
                    terminado = true;
                    reloj.Stop();
                    reloj.Dispose();
                }
                reloj.Tick += (_, _) =>
                {
                    if (terminado) return;
                    if (owner.IsDisposed) { Cerrar(); Volatile.Write(ref _avisoEnCurso, 0); return; }
                    if (HayDocumentoEnCurso(out _)) return;
                    Cerrar();
                    Mostrar();
                };
                // If the owner goes away before the document closes, polling stops and the flag is
                // released.
                owner.Disposed += (_, _) =>
                {
                    if (terminado) return;
                    Cerrar();
                    Volatile.Write(ref _avisoEnCurso, 0);
                };
                reloj.Start();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[LicenciaAviso.Esperar] " + ex.Message);
                Volatile.Write(ref _avisoEnCurso, 0);
            }
        }

        /// <summary>
        /// El botón por defecto del cuadro es «Aceptar»: un Enter solo cierra el aviso
        /// y no abre la renovación en línea.
        /// </summary>
        private static void MostrarAvisoVencimiento(IWin32Window? dueno, string texto)
        {
            // The last argument makes the second button, «Aceptar», the default.
            var cuadro = new XtraMessageBoxArgs(dueno, texto, "Licencia de IxriZo",
                new[] { DialogResult.Yes, DialogResult.OK },
                SystemIcons.Information, 1);
            cuadro.Showing += (_, e) =>
            {
                e.Buttons[DialogResult.Yes].Text = "Renovar en línea";
                e.Buttons[DialogResult.OK].Text = "Aceptar";
            };
            if (XtraMessageBox.Show(cuadro) == DialogResult.Yes) AbrirRenovacion(dueno);
        }

        internal static void AbrirRenovacion(IWin32Window? dueno)
        {
            var url = AppConfig.GetLicenciamientoUrlRenovacion();
            // UseShellExecute is needed on .NET to open an address in the default browser.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex)
            {
                AppLogger.Warn($"[Licencia] no se pudo abrir la página de renovación {url}", ex);
                XtraMessageBox.Show(dueno, "No fue posible abrir el navegador. Para renovar en línea, abra esta dirección: " + url,
                    "Licencia de IxriZo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static int DiasAviso()
        {
            try
            {
                const string k = "NOTIF_LICENCIA_DIAS";
                var def = 30;
                // A missing or unreadable setting gives 30 days, and so does any failure while
                // reading it.
                return int.TryParse(ConfigCaja.Get(k, def.ToString())?.Trim(), out var n) ? n : def;
            }
            catch { return 30; }
        }
    }
