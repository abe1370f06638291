using System;
using System.Collections.Generic;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Cajas;
using IxriZo.Edicion.Personalizadas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Las puntas de la base que usa el cuadro para elegir caja, entregadas puestas: el cuadro ya
    /// no se conecta por su cuenta. Por defecto no hay base; <see cref="DeLaBase"/> las entrega
    /// contra la base indicada o, sin cadena, contra la de la instalación.
    /// </summary>
    internal sealed class FuentesElegirCaja
    {
        // Contra la base dada o, si la cadena viene vacía, contra la de la instalación.
        public static FuentesElegirCaja DeLaBase(string? cadenaConexion)
        {
            // Blank or whitespace strings become null, so every source below falls back to the
            // installation's own database instead of trying to open an empty connection string.
            cadenaConexion = string.IsNullOrWhiteSpace(cadenaConexion) ? null : cadenaConexion;
            return new()
            {
                Listar = () =>
                {
                    try
                    {
                        using var cn = cadenaConexion == null
                            ? SqlConnectionFactory.OpenNew(quien: "DeLaBase")
                            : AbrirDireccionada(cadenaConexion);
                        // A missing catalog (falta) is reported as null, not an empty list, so the
                        // dialog can tell "could not read" from "no tills".
                        return CatalogoCajas.Listar(cn, null, soloActivas: false, out bool falta) is var l && falta ? null : l;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("[FrmElegirCaja] no se pudo leer el catálogo de cajas: " + ex.Message);
                        return null;
                    }
                },
                // Los otros PCs que ya emitieron con esta caja: al elegir, avisa de sus repetidos.
                OtrosEquipos = c =>
                {
                    // A till with no store, or a store id of zero or less, cannot be matched
                    // against other machines, so the warning list is empty rather than a query
                    // with an invalid id.
                    if (c.IdTienda is not int idTienda || idTienda <= 0) return [];
                    using var cn = cadenaConexion == null
                        ? SqlConnectionFactory.OpenNew(quien: "DeLaBase")
                        : AbrirDireccionada(cadenaConexion);
                    // The machine name is trimmed so this computer is excluded from its own
                    // duplicates; 7 is passed through as given to the lookup.
                    return IxriZo.Actualizacion.CajasRepetidasAviso.OtrosEquipos(
                        cn, idTienda, c.IdCaja, Environment.MachineName.Trim(), 7);
                },
                // Contra la base exacta de la caja. Sin conexión es una falla de conexión, no un "no" del usuario.
                Identificar = (usuario, password) =>
                {
                    // Blank user or password is answered before any connection is opened, so it
                    // never counts as a connection failure.
                    if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
                        return new ResultadoCredencial(EstadoCredencial.FaltanDatos, null);
                    // Any exception here becomes SinConexion with a described cause, never a
                    // rejected credential, so a network fault is not taken as a wrong password.
                    try
                    {
                        using var cn = cadenaConexion == null
                            ? SqlConnectionFactory.OpenNew(quien: "DeLaBase")
                            : AbrirDireccionada(cadenaConexion);
                        return FrmElegirCaja.ValidarEn(cn, usuario, password);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("[FrmElegirCaja] no se pudo validar al usuario", ex);
                        return new ResultadoCredencial(EstadoCredencial.SinConexion, null, FrmElegirCaja.DescribirFalla(ex));
                    }
                },
                TienePermiso = (u, permiso) =>
                {
                    // If the permission cannot be read, the answer is false: access is denied
                    // rather than granted when the database is unreachable.
                    try
                    {
                        using var cn = cadenaConexion == null
                            ? SqlConnectionFactory.OpenNew(quien: "DeLaBase")
                            : AbrirDireccionada(cadenaConexion);
                        return FrmElegirCaja.TienePermisoEstricto(u, permiso, cn);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"[FrmElegirCaja] no se pudo leer el permiso {permiso}: {ex.Message}");
                        return false;
                    }
                },
                PermisoSesion = owner =>
                    RoleGuard.RequirePermissionEstricto(owner as Form, "FUNC_CFG_SISTEMA", "elegir la caja de esta computadora"),
                // Dar de alta una caja es del rubro «Catálogos».
                PermisoAltaSesion = owner => owner is Form f
                    && RoleGuard.RequirePermission(f, AccordionShellForm.PermisoDeGrupoVistas("Catálogos"), "dar de alta una caja"),
                QuienSesion = () => FrmElegirCaja.Quien(Program.UsuarioActual),
                IdUsuarioSesion = () => Program.UsuarioActual?.IdUsuario,
                DesbloquearConSupervisor = (owner, usuario, minutos) => owner == null ? null
                    : SupervisorAuthDialog.AutorizarConUsuario(owner, "FUNC_SEG_DESBLOQUEAR_USUARIO", $"Desbloquear al usuario '{usuario}'",
                        $"El usuario '{usuario}' está bloqueado {minutos} minuto(s) por intentos fallidos."),
                DesbloqueoDisponible = () => FrmElegirCaja.DesbloqueoDisponibleCon(cadenaConexion, AppConfig.GetConnectionString()),
                RegistrarIntentoFallido = (usuario, motivo) =>
                {
                    // Auditing a failed login must not break the login flow, so its own failure is
                    // only logged.
                    try { AuditLogService.LoginFallido(usuario, motivo); }
                    catch (Exception ex) { AppLogger.Warn("[FrmElegirCaja] no se registró el intento fallido: " + ex.Message); }
                },
                TrasAsignar = idCaja =>
                {
                    // Solo la base a la que se guardó la cambia de verdad: si la sesión ya estaba
                    // asignada a otra, tocarla aquí no serviría de nada.
                    if (cadenaConexion != null && !FrmElegirCaja.MismaBase(cadenaConexion, AppConfig.GetConnectionString()))
                        return;
                    // Pairing is skipped while running against the local store server; any warning
                    // returned is logged, not shown.
                    string? aviso = ContextoCaja.TrasCambiarCaja(copiarIni: !ConexionRouter.EnModoLocal);
                    if (aviso != null) AppLogger.Warn("[FrmElegirCaja] tras asignar la caja: " + aviso);
                },
                // El alta y la corrección son de la base principal.
                AltaNoDisponible = () =>
                    ConexionRouter.EnModoLocal
                        ? "La caja se da de alta con conexión a la base principal. Esta computadora trabaja ahora contra el servidor local de la tienda porque la base principal no responde; una caja dada de alta aquí no existiría allá. Asigne una caja que ya exista, o dé de alta la caja cuando vuelva la conexión."
                    : cadenaConexion != null && !FrmElegirCaja.MismaBase(cadenaConexion, AppConfig.GetConnectionString())
                        ? FrmElegirCaja.MensajeAltaOtraBase(cadenaConexion, AppConfig.GetConnectionString())
                    : null,
                // La ficha se abre con la identidad de quien la pidió.
                AbrirAlta = (owner, actor) =>
                {
                    // The identity switch is disposed after the modal form closes, so the form
                    // runs entirely as the requesting user and the session identity is restored
                    // afterwards.
                    using (RoleGuard.ComoActor(actor))
                    using (var ficha = FrmElegirCaja.FichaParaEntregar(null)) ficha.ShowDialog(owner);
                },
                CorregirNoDisponible = () =>
                    ConexionRouter.EnModoLocal
                        ? "La ficha de la caja se corrige con conexión a la base principal. Esta computadora trabaja ahora contra el servidor local de la tienda porque la base principal no responde; una corrección hecha aquí no llegaría allá. Corrija la ficha cuando vuelva la conexión, o asigne una caja que ya esté lista."
                    : cadenaConexion != null && !FrmElegirCaja.MismaBase(cadenaConexion, AppConfig.GetConnectionString())
                        ? FrmElegirCaja.MensajeCorregirOtraBase(cadenaConexion, AppConfig.GetConnectionString())
                        : null,
                AbrirFicha = (owner, actor, idCaja) =>
                {
                    // Same identity rule as the new-till form: the edit form runs as the user who
                    // asked for it.
                    using (RoleGuard.ComoActor(actor))
                    using (var ficha = FrmElegirCaja.FichaParaEntregar(idCaja)) ficha.ShowDialog(owner);
                },
                Guardar = (id, quien, idUsuario) => ContextoCaja.GuardarCaja(id, quien, cadenaConexion, idUsuario),
                CajaActual = () => ContextoCaja.IdCajaDelIni,
                Equipo = Environment.MachineName.Trim()
            };
        }

        /// <summary>
        /// Opens the given connection string directly; if Open throws, the connection is disposed
        /// before rethrowing so no unopened connection leaks to the caller.
        /// </summary>
        private static SqlConnection AbrirDireccionada(string cadena)
        {
            var cn = new SqlConnection(cadena);
            try
            {
                cn.Open();
                return cn;
            }
            catch
            {
                cn.Dispose();
                throw;
            }
        }

        /// <summary>Las cajas del catálogo; null si no se pudo leer.</summary>
        public Func<IReadOnlyList<CajaDelCatalogo>> Listar { get; init; } = () => Array.Empty<CajaDelCatalogo>();

        /// <summary>Los otros equipos que ya emitieron con esa caja. Sin dato, la lista queda vacía.</summary>
        public Func<CajaDelCatalogo, IReadOnlyList<string>> OtrosEquipos { get; init; } = _ => Array.Empty<string>();

        /// <summary>
        /// Without a database every identification reports no connection, with a reason the dialog
        /// can show.
        /// </summary>
        public Func<string, string, ResultadoCredencial> Identificar { get; init; } = (_, _) => new ResultadoCredencial(EstadoCredencial.SinConexion, null, "No hay conexión configurada.");
        /// <summary>
        /// Defaults deny: with no database, no permission and no session permission is granted.
        /// </summary>
        public Func<UsuarioActual, string, bool> TienePermiso { get; init; } = (_, _) => false;
        public Func<IWin32Window, bool> PermisoSesion { get; init; } = _ => false;

        /// <summary>El permiso «Catálogos» del usuario ya identificado (alta de caja).</summary>
        public Func<IWin32Window, bool> PermisoAltaSesion { get; init; } = _ => false;
        /// <summary>
        /// Empty when there is no session user to name.
        /// </summary>
        public Func<string> QuienSesion { get; init; } = () => string.Empty;

        /// <summary>Si hay forma de desbloquear a un usuario.</summary>
        public Func<bool> DesbloqueoDisponible { get; init; } = () => true;

        /// <summary>
        /// Default does nothing, so failed attempts are simply not recorded without a database.
        /// </summary>
        public Action<string, string> RegistrarIntentoFallido { get; init; } = (_, _) => { };

        /// <summary>Lo que hay que hacer con la sesión después de asignar la caja.</summary>
        public Action<int> TrasAsignar { get; init; } = _ => { };

        /// <summary>
        /// Null means adding a till is allowed; a string is the message explaining why it is not.
        /// </summary>
        public Func<string?> AltaNoDisponible { get; init; } = () => null;

        /// <summary>Abre el alta de una caja con la identidad del usuario dado.</summary>
        public Action<IWin32Window, UsuarioActual> AbrirAlta { get; init; } = (_, _) => { };

        /// <summary>
        /// Null means correcting the till's record is allowed; a string is the reason shown to the
        /// user.
        /// </summary>
        public Func<string?> CorregirNoDisponible { get; init; } = () => null;
        /// <summary>
        /// Receives the owner window, the acting user and the id of the till to correct.
        /// </summary>
        public Action<IWin32Window, UsuarioActual, int> AbrirFicha { get; init; } = (_, _, _) => { };

        /// <summary>El id del usuario de la sesión.</summary>
        public Func<int?> IdUsuarioSesion { get; init; } = () => null;

        /// <summary>Guarda la caja elegida para esta computadora.</summary>
        public Action<int, string, int?> Guardar { get; init; } = (_, _, _) => throw new InvalidOperationException("Sin base.");

        /// <summary>La caja asignada a esta computadora.</summary>
        public Func<int?> CajaActual { get; init; } = () => null;

        /// <summary>
        /// The default button is No (Button2), so pressing Enter does not confirm a warning by
        /// accident.
        /// </summary>
        public Func<IWin32Window, string, string, bool> Confirmar { get; init; } =
            (owner, texto, titulo) => XtraMessageBox.Show(owner, texto, titulo, MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        /// <summary>
        /// A single OK warning box; replaceable so the dialog can run without showing real message
        /// boxes.
        /// </summary>
        public Action<IWin32Window, string, string> Avisar { get; init; } =
            (owner, texto, titulo) => XtraMessageBox.Show(owner, texto, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        /// <summary>
        /// Returns null when no unlock was authorized; the default never authorizes one.
        /// </summary>
        public Func<IWin32Window, string, int, int?> DesbloquearConSupervisor { get; init; } = (_, _, _) => null;

        /// <summary>El nombre de esta computadora.</summary>
        public string Equipo { get; init; } = Environment.MachineName.Trim();
    }
}
