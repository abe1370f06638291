using DevExpress.XtraEditors;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// Quién atiende y a nombre de quién entra una operación del restaurante.
///
/// <para>La identidad se resuelve con la misma regla que el resto del sistema,
/// y la ATRIBUCIÓN queda separada de la AUTORIZACIÓN.</para>
///
/// <para>Tres preguntas distintas:</para>
/// <list type="number">
/// <item><description><b>¿Quién atribuye?</b> (<see cref="Atribuir"/>) — a
/// nombre de quién queda la venta.</description></item>
/// <item><description><b>¿Quién autoriza?</b> (<see cref="Retomar"/>) — si el
/// operador puede abrir la cuenta de otro. Se <i>opta</i> explícitamente con
/// <b>FUNC_REST_SUPERVISOR_MESA</b>.</description></item>
/// <item><description><b>¿Se le atribuye la venta al que autorizó?</b> Nunca.
/// El que firma atribuye a sí mismo; el que interviene es un supervisor
/// nombrado aparte.</description></item>
/// </list>
/// </summary>
public static class IdentidadMesero
{
    /// <summary>
    /// IdUsuario is null only for a waiter chosen on the older path, which has no user model behind
    /// it.
    /// </summary>
    public sealed record Mesero(int IdMesero, string Nombre, int? IdUsuario, UsuarioActual? Usuario = null);
    /// <summary>
    /// IdSupervisor is 0 unless PorSupervisor is true. Actor is set only when a user identified
    /// themselves in the login dialog.
    /// </summary>
    public sealed record Acceso(bool Permitido, bool PorSupervisor, int IdSupervisor, UsuarioActual? Actor = null);

    public static UsuarioActual? ActorDistintoDeLaSesion(UsuarioActual? usuario)
    {
        // El que INICIÓ SESIÓN es el actor de fondo (ver Atribuir): si es el mismo
        // usuario, no hay un actor distinto que nombrar.
        int actor = Program.UsuarioActual?.IdUsuario ?? 0;
        // With no session user, actor is 0, so any user with a positive id counts as distinct.
        return usuario is { IdUsuario: > 0 } && usuario.IdUsuario != actor ? usuario : null;
    }

    public static Mesero? DeLaSesion()
    {
        UsuarioActual? u = Program.UsuarioActual;
        // Returns null unless the session user is marked as a waiter and linked to a waiter id.
        // Callers then fall back to the dialog.
        if (u is null || u.IdUsuario <= 0 || !MeserosService.EsMesero(u.IdUsuario)) return null;
        int? id = MeserosService.ObtenerIdMeseroDeUsuario(u.IdUsuario);
        if (id is null or <= 0) return null;
        // Falls back to the login name when the full name is blank.
        string nombre = string.IsNullOrWhiteSpace(u.NombreCompleto) ? u.Usuario : u.NombreCompleto;
        return new Mesero(id.Value, nombre, u.IdUsuario, u);
    }

    public static Mesero? Atribuir(System.Windows.Forms.IWin32Window? owner, string titulo, bool forzarDialogo = false)
    {
        // Unmigrated databases always use the waiter catalog, which ignores both titulo and
        // forzarDialogo.
        if (!MeserosService.ModeloUsuariosDisponible()) return AtribuirLegado(owner);

        // El mesero de la sesión atribuye directo, salvo que la clave por cuenta pida identificarse.
        if (!forzarDialogo)
        {
            // The shortcut applies only when the session user is a waiter and the per-account key
            // does not ask for identification.
            Mesero? directo = DeLaSesion();
            if (directo is not null
                && !ClavePorCuenta.PideClaveAlAtribuir(ClavePorCuentaConfig.Encendida, true))
                return directo;
        }

        // A null result or a result without Usuario (cancel) skips the loop and attributes to no
        // one.
        IxriZoLogin.ResultadoIdentificacion? res = IxriZoLogin.Identificar(owner,
            new IxriZoLogin.OpcionesIdentificacion(Titulo: titulo, UsuarioEsperado: null, PermisoSupervisor: null, DescripcionSupervisor: null));

        // Cancelar NO vuelve a un «mini catálogo»: no se atribuye a nadie.
        while (res?.Usuario is { } usuario)
        {
            if (MeserosService.EsMesero(usuario.IdUsuario))
            {
                int? id = MeserosService.ObtenerIdMeseroDeUsuario(usuario.IdUsuario);
                if (id is null or <= 0)
                {
                    XtraMessageBox.Show(
                        $"No se pudo ligar a {usuario.NombreCompleto} con el catálogo de meseros. " +
                        $"Revise Mesas → Meseros.", "Mesero",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    // A waiter who cannot be linked ends the attempt instead of prompting again,
                    // because another login would not repair the catalog link.
                    return null;
                }
                string nombre = string.IsNullOrWhiteSpace(usuario.NombreCompleto)
                    ? usuario.Usuario : usuario.NombreCompleto;
                return new Mesero(id.Value, nombre, usuario.IdUsuario, usuario);
            }

            // El usuario que entró no atiende mesas. No se le abre el catálogo:
            // se le nombra el problema y se le vuelve a pedir identificarse.
            XtraMessageBox.Show(
                $"{usuario.NombreCompleto} no está marcado como mesero.\n\n" +
                "Se marca en Mesas → Meseros → «Desde Usuarios…». " +
                "Mientras tanto, identifíquese con un usuario que sí lo sea.",
                "Mesero", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            // The loop ends only when a waiter identifies or the dialog is cancelled.
            res = IxriZoLogin.Identificar(owner,
                new IxriZoLogin.OpcionesIdentificacion(Titulo: titulo, UsuarioEsperado: null, PermisoSupervisor: null, DescripcionSupervisor: null));
        }

        return null;
    }

    /// <summary>
    /// Para entrar a una cuenta <b>con dueño</b>: el propio mesero entra directo; otro
    /// necesita la contraseña del mesero o un supervisor que lo autorice.
    /// </summary>
    public static Acceso Retomar(System.Windows.Forms.IWin32Window? owner, int idMesero, string nombreMesero)
    {
        // El mesero de la sesión entra a su propia cuenta sin más, salvo que la clave
        // por cuenta pida la clave al retomar.
        Mesero? actual = DeLaSesion();
        // This check runs before the model check, so it also covers databases without the user
        // model.
        if (actual?.IdMesero == idMesero
            && !ClavePorCuenta.PideClaveAlRetomar(ClavePorCuentaConfig.Encendida, true))
        {
            return new Acceso(true, false, 0);
        }

        // On unmigrated databases, the model check must come before ObtenerLoginDeMesero.
        if (!MeserosService.ModeloUsuariosDisponible()) return RetomarLegado(owner, idMesero, nombreMesero);

        string? login = MeserosService.ObtenerLoginDeMesero(idMesero);

        // Sin login ligado al mesero se sigue el camino anterior.
        if (string.IsNullOrWhiteSpace(login))
            return RetomarLegado(owner, idMesero, nombreMesero);

        // The waiter's login is preloaded. Entering it, or a supervisor holding
        // FUNC_REST_SUPERVISOR_MESA, opens the account.
        IxriZoLogin.ResultadoIdentificacion? res = IxriZoLogin.Identificar(owner,
            new IxriZoLogin.OpcionesIdentificacion(
                Titulo: $"Cuenta de {nombreMesero}",
                UsuarioEsperado: login,
                PermisoSupervisor: "FUNC_REST_SUPERVISOR_MESA",
                DescripcionSupervisor: "Entrar a la cuenta sin la contraseña del mesero"));

        // A cancelled dialog denies access.
        if (res is null) return new Acceso(false, false, 0);

        // Supervisor access carries no Actor. Otherwise access is granted only when a user came
        // back, and that user is passed on as Actor.
        return res.PorSupervisor
            ? new Acceso(true, true, res.IdSupervisor)
            : new Acceso(res.Usuario is not null, false, 0, res.Usuario);
    }

    // ── Camino de las sucursales todavía sin la migración ────────────
    // Se conserva la conducta anterior completa (FrmSeleccionarMesero +
    // FrmPinMesero) porque aquellas BD no tienen el modelo de usuarios.

    private static Mesero? AtribuirLegado(System.Windows.Forms.IWin32Window? owner)
    {
        using var sel = new FrmSeleccionarMesero();
        if (sel.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
        // No IdUsuario: older databases have no user link.
        return new Mesero(sel.IdMeseroSeleccionado, sel.NombreMesero, null);
    }

    private static Acceso RetomarLegado(System.Windows.Forms.IWin32Window? owner,
        int idMesero, string nombreMesero)
    {
        // Sin PIN, solo Kiosko y Plataformas entran por diseño: nadie entra al terminal
        // y el cobro lo autoriza un supervisor.
        if (!MeserosService.MeseroTienePin(idMesero))
        {
            // Kiosk and Platforms waiters with no user enter without any check.
            if (MeserosService.EsMeseroKioskoSinUsuario(idMesero)
                || MeserosService.EsMeseroPlataformasSinUsuario(idMesero))
                return new Acceso(true, false, 0);

            // Cualquier otro mesero sin usuario ni PIN entra solo con un supervisor que lo autorice.
            var (auth, idSup) = Security.RoleGuard.RequirePermissionConAutorizante(owner as System.Windows.Forms.Form,
                "FUNC_REST_SUPERVISOR_MESA", $"Entrar a la cuenta de {nombreMesero}, que no tiene usuario ni PIN");
            // A missing supervisor id becomes 0, while PorSupervisor stays true.
            return auth ? new Acceso(true, true, idSup ?? 0) : new Acceso(false, false, 0);
        }

        using var pin = new FrmPinMesero(nombreMesero, MeserosService.ObtenerIdUsuario(idMesero), conSupervisor: true);
        if (pin.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return new Acceso(false, false, 0);
        // Supervisor approval is checked before the PIN, so no PIN is needed then.
        if (pin.AutorizadoPorSupervisor) return new Acceso(true, true, pin.IdSupervisorAutorizo);
        // A fingerprint match skips PIN validation.
        if (pin.AutorizadoPorHuella || MeserosService.ValidarPin(idMesero, pin.Pin))
            return new Acceso(true, false, 0);
        return new Acceso(false, false, 0);
    }
}
