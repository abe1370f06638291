/*
 * Saves one user's edits using the caller's transaction, and never commits or rolls it back
 * itself. First it re-reads the user's current state and rejects the save if it differs from the
 * snapshot taken when the screen loaded. Next it decides and validates every requested change
 * against the schema probe and the admin protections before anything is written. Writes then
 * follow a fixed order: the Usuarios row (including the password hash), the optional caller
 * callback, role, permission exceptions, cash registers, franchisee and waiter link. The audit
 * entries come last, and the method returns flags that summarize what changed.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Security;
using IxriZo.Restaurante;

namespace IxriZo.Security;

/// <summary>
/// Consultas y escrituras de la mantenedora de usuarios y sus permisos individuales.
/// </summary>
public static partial class UsuariosPermisosService
{
    /// <summary>
    /// Parte central de <see cref="Guardar"/>: vuelve a leer y comparar la foto dentro de SU
    /// transacción, escribe cada cosa y graba la bitácora, todo sobre la
    /// conexión y la transacción que recibe.
    /// </summary>
    internal static ResultadoGuardadoUsuario GuardarEnTx(
        SqlTransaction tx,
        int idUsuario,
        CambiosUsuario cambios,
        ReglasUsuarios.FotoUsuario alCargar,
        int idSesion,
        Action<SqlTransaction, int>? otrosDatos = null)
    {
        // The transaction must carry a live connection; a transaction without one is reported the
        // same way as a null tx.
        if (tx?.Connection == null) { throw new ArgumentNullException(nameof(tx)); }
        ArgumentNullException.ThrowIfNull(cambios);
        ArgumentNullException.ThrowIfNull(alCargar);

        SqlConnection cnn = tx.Connection;
        // The probe result says which optional columns and tables exist in this database; almost
        // every later check and write is gated on one of its flags.
        Esquema e = Sondear(cnn, tx);

        // 1. La foto de lo guardado va AHORA, en la transacción: quien guarda gana y el otro se
        //    entera aquí.
        FichaUsuario actual = LeerConAviso(cnn, tx, idUsuario, cambios.IdPuestoMostrado, bloquear: true);
        // The comparison runs before any write, so a concurrent edit from another terminal makes
        // the call throw with nothing written by it.
        if (!ReglasUsuarios.MismaFoto(alCargar, actual.Foto))
        {
            throw new UsuarioPermisosException(
                "Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.");
        }

        ReglasUsuarios.DatosUsuario? datos = cambios.Datos;
        // A password change counts only for a non-null, non-empty string; whitespace-only text
        // still counts as a new password.
        bool contrasena = !string.IsNullOrEmpty(cambios.ContrasenaNueva);

        // 2. Lo que se pidió cambiar, decidido antes de escribir.
        if (datos == null && contrasena)
        {
            throw new ArgumentException(
                "La contraseña nueva solo se guarda junto con los datos de la persona.", nameof(cambios));
        }

        ReglasUsuarios.DatosFoto actualDatos = actual.Datos.Foto;

        // Las piezas que llegan marcadas como cambiadas SIN ser un cambio de datos viajan aparte y se
        // escriben junto con las de los datos en la bitácora.
        List<string> piezasOtrosDatos = (cambios.PiezasOtrosDatos ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        // Marked pieces alone make cambiaDatos true and reach the data audit entry, even when no
        // Datos were sent.
        bool hayOtrosDatos = piezasOtrosDatos.Count > 0;
        // With Datos null these keep their empty and false defaults, so the Usuarios UPDATE block
        // and the data audit pieces are both skipped.
        string parteUsuario = string.Empty;
        string parteNombre = string.Empty;
        bool usuarioCambia = false;
        bool nombreCambia = false;
        bool activoCambia = false;
        bool tiendaCambia = false;
        bool cajaCambia = false;
        bool vendedorCambia = false;
        bool repartidorCambia = false;

        if (datos != null)
        {
            // Validation gets the current column widths of this database, so limits follow the
            // real schema; esAlta is false because this is an edit.
            string? problema = ReglasUsuarios.ValidarDatos(
                datos, cambios.ContrasenaNueva, esAlta: false, tienePuesto: true,
                actual.Datos.LargoUsuario, actual.Datos.LargoNombre);
            if (problema != null) { throw new UsuarioPermisosException(problema); }

            parteUsuario = ReglasUsuarios.NormalizarUsuario(datos.Usuario);
            parteNombre = (datos.Nombre ?? string.Empty).Trim();

            // Comparisons use normalized or trimmed values with ordinal rules: for the name, "Ana
            // " against "Ana" is no change, but "ana" against "Ana" is one.
            usuarioCambia = !string.Equals(
                ReglasUsuarios.NormalizarUsuario(actualDatos.Usuario), parteUsuario, StringComparison.Ordinal);
            nombreCambia = !string.Equals((actualDatos.Nombre ?? string.Empty).Trim(), parteNombre, StringComparison.Ordinal);
            activoCambia = actualDatos.Activo != datos.Activo;
            tiendaCambia = actualDatos.IdTienda != datos.IdTienda;
            cajaCambia = actualDatos.IdCaja != datos.IdCaja;
            vendedorCambia = actualDatos.IdVendedor != datos.IdVendedor;
            repartidorCambia = actualDatos.EsRepartidor != datos.EsRepartidor;

            // Un campo nuevo se guarda en una base vieja solo si está. Si la base no tiene la
            // columna, se rehúsa entero, antes de escribir nada.
            if (nombreCambia && !e.UsuariosNombre) { throw new UsuarioPermisosException(MensajeSinColumna("nombre")); }
            if (activoCambia && !e.UsuariosActivo) { throw new UsuarioPermisosException(MensajeSinColumna("estado")); }
            if (tiendaCambia && !e.UsuariosIdTienda) { throw new UsuarioPermisosException(MensajeSinColumna("tienda")); }
            if (cajaCambia && !e.UsuariosIdCaja) { throw new UsuarioPermisosException(MensajeSinColumna("caja predeterminada")); }
            if (vendedorCambia && !e.UsuariosIdVendedor) { throw new UsuarioPermisosException(MensajeSinColumna("vendedor")); }
            if (repartidorCambia && !e.UsuariosEsRepartidor) { throw new UsuarioPermisosException(MensajeSinColumna("entrega de cuenta propia en el corte")); }
            if (contrasena && !e.AdmiteContrasenaCifrada) { throw new UsuarioPermisosException(MensajeSinContrasenaCifrada); }

            // Uniqueness is queried only when the user name actually changes, and this user's own
            // id is excluded.
            if (usuarioCambia) { ExigirUsuarioLibre(cnn, tx, parteUsuario, idUsuario); }
        }

        // cambiaDatos leaves the password out, while cambiaAlgoAccesoFinal adds it; the latter
        // drives the admin-data rule further down.
        bool cambiaDatos = usuarioCambia || nombreCambia || activoCambia
                           || tiendaCambia || cajaCambia || vendedorCambia || repartidorCambia || hayOtrosDatos;
        bool cambiaAlgoAccesoFinal = cambiaDatos || contrasena;
        // This key labels every audit entry: the new normalized name when Datos came, otherwise
        // the stored one.
        string claveUsuario = datos != null ? parteUsuario : ReglasUsuarios.NormalizarUsuario(actual.Usuario);

        // 3. Puesto y mesas de mesero.
        PlanDePuestos plan = PlanearPuestos(cnn, tx, e, actual, cambios);

        // Los permisos que el puesto elegido daría: los de su puesto si sigue igual; si no, los de
        // los roles resultantes.
        IReadOnlySet<string> permisosDePuestos = plan.MismosPuestos
            ? actual.PorPuesto
            : LeerPermisosDeRoles(cnn, tx, e, plan.Resultantes.Select(r => r.IdRol).ToList());

        // Las excepciones: el plan manda solo si llegó una pantalla de permisos; si no, el que trae.
        PermisosPorArea.PlanUsuario planFinal = cambios.Plan;
        // With a permissions screen present, the plan is rebuilt from the presented keys. Each key
        // gets whether the roles grant it and its current explicit value, or null when there is
        // none. Without Presentadas, the keys of Elegidos count as presented.
        if (cambios.Elegidos != null)
        {
            IReadOnlySet<string> presentadas = cambios.Presentadas
                ?? new HashSet<string>(cambios.Elegidos.Keys, StringComparer.OrdinalIgnoreCase);
            planFinal = PermisosPorArea.PlanUsuarioDe(
                presentadas
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Select(k => new PermisosPorArea.FuncionUsuario(k, permisosDePuestos.Contains(k), actual.Explicitos.TryGetValue(k, out bool v) ? v : null)),
                cambios.Elegidos, presentadas);
        }

        // The predicted exceptions after the save: a case-insensitive copy with the deletions
        // applied first and the insertions last, so a key in both lists ends with its inserted
        // value.
        Dictionary<string, bool> explicitosDespues =
            actual.Explicitos.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (string b in planFinal.Borrar) { explicitosDespues.Remove(b.Trim()); }
        foreach ((string f, bool conceder) in planFinal.Insertar) { explicitosDespues[f.Trim()] = conceder; }

        // Every trimmed, non-blank key that the plan touches, with duplicates differing only by
        // case merged.
        HashSet<string> cambiadas = new(StringComparer.OrdinalIgnoreCase);
        foreach (string b in planFinal.Borrar)
        {
            if (!string.IsNullOrWhiteSpace(b)) { cambiadas.Add(b.Trim()); }
        }
        foreach ((string f, _) in planFinal.Insertar)
        {
            if (!string.IsNullOrWhiteSpace(f)) { cambiadas.Add(f.Trim()); }
        }

        // Only keys known to PermisosPresentacion survive, in ordinal order; this list filters the
        // insertions to write, feeds the audit and gives the returned count.
        List<string> cambiadasOrdenadas = cambiadas
            .Where(k => PermisosPresentacion.Buscar(k) != null)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        // The effective permission sets before and after, combining role permissions with
        // exceptions; they feed the self-retire rule and the permissions audit.
        HashSet<string> efectivoAntes = RbacResolucion.ConjuntoEfectivo(actual.PorPuesto, actual.Explicitos);
        HashSet<string> efectivoDespues = RbacResolucion.ConjuntoEfectivo(permisosDePuestos, explicitosDespues);

        // 4. Protecciones de administración. Si la sesión es de administrador y cuántos otros
        //    administradores quedan se consultan solo cuando hace falta, una vez.
        bool antesEsAdmin = actual.Roles.Any(EsPuestoAdmin);
        // Admin status before comes from the current roles, and after from the roles the plan
        // produces.
        bool despuesEsAdmin = plan.Resultantes.Any(EsPuestoAdmin);
        // Memoized with ??= so each query runs at most once, and only if a rule below calls it.
        bool? sesionAdmin = null;
        int? otrosAdmins = null;
        bool SesionEsAdmin() => sesionAdmin ??= SesionEsAdministrador(cnn, tx, e, idSesion);
        int OtrosAdmins() => otrosAdmins ??= ContarOtrosAdministradoresActivos(cnn, tx, e, idUsuario);

        // The active state after the save: the requested one when Datos came, otherwise the
        // current one.
        bool queda = datos?.Activo ?? actual.Activo;
        // The admin-role rule is consulted only when admin status flips in either direction.
        if (antesEsAdmin != despuesEsAdmin)
        {
            string? problema = ReglasUsuarios.ProblemaPuestoAdmin(
                SesionEsAdmin(), antesEsAdmin, despuesEsAdmin);
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }
        if (contrasena && (antesEsAdmin || despuesEsAdmin))
        {
            string? problema = ReglasUsuarios.ProblemaContrasenaAdmin(
                SesionEsAdmin(), antesEsAdmin || despuesEsAdmin, contrasena);
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }
        // The last-admin rule covers losing admin while staying active; deactivating an admin is
        // handled by the next check.
        if (antesEsAdmin && !despuesEsAdmin && queda)
        {
            string? problema = ReglasUsuarios.ProblemaUltimoAdmin(
                antesEsAdmin, despuesEsAdmin, queda, OtrosAdmins());
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }
        if (datos != null && activoCambia)
        {
            // Other admins are counted only when an admin is being deactivated; otherwise 0 is
            // passed without querying.
            string? problema = ReglasUsuarios.ProblemaDesactivacion(
                idUsuario, idSesion, actual.Activo, datos.Activo,
                antesEsAdmin || despuesEsAdmin,
                !datos.Activo && (antesEsAdmin || despuesEsAdmin) ? OtrosAdmins() : 0,
                SesionEsAdmin());
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }
        if (cambiaAlgoAccesoFinal && (antesEsAdmin || despuesEsAdmin))
        {
            string? problema = ReglasUsuarios.ProblemaDatosAdmin(
                SesionEsAdmin(), antesEsAdmin || despuesEsAdmin, cambiaAlgoAccesoFinal);
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }
        {
            // Runs on every save: the rule sees whether this user keeps FUNC_CFG_USUARIOS in the
            // effective set after the change.
            string? problema = ReglasUsuarios.ProblemaAutoRetiro(
                idUsuario, idSesion, despuesEsAdmin,
                efectivoDespues.Contains("FUNC_CFG_USUARIOS"));
            if (problema != null) { throw new UsuarioPermisosException(problema); }
        }

        // Only insertions whose trimmed key passed the filter at cambiadasOrdenadas are written;
        // any denial among them needs the active column checked below.
        List<(string funcion, bool conceder)> insertadas = planFinal.Insertar
            .Where(f => cambiadasOrdenadas.Contains(f.Clave.Trim(), StringComparer.OrdinalIgnoreCase)).ToList();
        if (insertadas.Count > 0 && !e.Autorizaciones)
        {
            throw new UsuarioPermisosException(SinTablaDeExcepciones);
        }
        if (insertadas.Any(f => !f.conceder) && !e.AutorizacionesActivo)
        {
            throw new UsuarioPermisosException(SinDenegaciones);
        }

        // Changed keys that already have an exception row; they go to EscribirExcepciones together
        // with the insertions.
        List<string> cambiadasConExcepcion = cambiadasOrdenadas
            .Where(actual.Explicitos.ContainsKey).ToList();

        // Las cajas: solo cuentan las ofrecidas que siguen vigentes en esta base.
        HashSet<int> cajasVigentesYa = actual.Cajas.Select(c => c.IdCaja).ToHashSet();
        // Registers are diffed only among offered ones still present. Example: current 1
        // (assigned), 2, 3 (assigned); offered 1, 2, 9; chosen 2, 9. That gives offered {1,2},
        // already {1} and chosen {2}, so 2 is inserted and 1 deleted. Register 3 is untouched
        // because it was not offered, and 9 is dropped.
        HashSet<int> ofrecidas = cambios.CajasOfrecidas.Where(cajasVigentesYa.Contains).ToHashSet();
        HashSet<int> cajasYa = actual.Cajas.Where(c => c.Asignada && ofrecidas.Contains(c.IdCaja)).Select(c => c.IdCaja).ToHashSet();
        HashSet<int> cajasElegidas = cambios.CajasElegidas.Where(ofrecidas.Contains).ToHashSet();
        List<int> cajasIns = cajasElegidas.Except(cajasYa).OrderBy(i => i).ToList();
        List<int> cajasDel = cajasYa.Except(cajasElegidas).OrderBy(i => i).ToList();
        bool cajasCambia = cajasIns.Count + cajasDel.Count > 0;
        if (cajasCambia && !e.UsuarioCajas)
        {
            throw new UsuarioPermisosException(SinTablaDeCajas);
        }

        // El franquiciatario solo si la pantalla lo TRAE.
        int? franquiciatarioNuevo = cambios.IdFranquiciatario is > 0 ? cambios.IdFranquiciatario : null;
        // A missing or non-positive id means no franchisee, and a change counts only when the
        // screen carries the field.
        bool franquiciaCambia = cambios.FranquiciaEnPantalla
            && franquiciatarioNuevo != actual.IdFranquiciatario;
        if (franquiciaCambia && !e.UsuariosIdFranquiciatario)
        {
            throw new UsuarioPermisosException(SinFranquiciatarios);
        }

        // 5. Escribir: los datos (SQL parametrizado), la contraseña, las demás tablas por señal.
        if (datos != null)
        {
            // set collects the SET fragments; Poner adds a typed parameter plus its fragment, and
            // a size of 0 adds the parameter without a length.
            List<string> set = new();
            using SqlCommand up = new() { Connection = cnn, Transaction = tx };

            void Poner(string columna, string parametro, SqlDbType tipo, int tamano, object? valor)
            {
                SqlParameter p = tamano > 0
                    ? up.Parameters.Add(parametro, tipo, tamano)
                    : up.Parameters.Add(parametro, tipo);
                p.Value = valor ?? DBNull.Value;
                set.Add($"[{columna}] = {parametro}");
            }

            if (usuarioCambia)
            {
                // The parameter length comes from the column width read with the user's data.
                Poner("Usuario", "@usuario", SqlDbType.NVarChar, TamanoParametro(actual.Datos.LargoUsuario), parteUsuario);
            }
            if (nombreCambia)
            {
                Poner("Nombre", "@nombre", SqlDbType.NVarChar, TamanoParametro(actual.Datos.LargoNombre), parteNombre);
            }
            if (activoCambia)
            {
                Poner("Activo", "@activo", SqlDbType.Bit, 0, datos.Activo);
            }
            if (tiendaCambia)
            {
                Poner("IdTienda", "@tienda", SqlDbType.Int, 0, datos.IdTienda);
            }
            if (cajaCambia)
            {
                Poner("IdCaja", "@caja", SqlDbType.Int, 0, datos.IdCaja);
            }
            if (vendedorCambia)
            {
                Poner("IdVendedor", "@vendedor", SqlDbType.Int, 0, datos.IdVendedor);
            }
            if (repartidorCambia)
            {
                Poner("EsRepartidor", "@repartidor", SqlDbType.Bit, 0, datos.EsRepartidor);
            }

            if (contrasena)
            {
                (byte[] hash, byte[] salt) = PasswordHasher.HashPassword(cambios.ContrasenaNueva!);

                // Se limpia la contraseña vieja en texto donde la columna existe.
                if (e.UsuariosPassword) { set.Add("[Password] = N''"); }
                // Hash and salt parameters are sized to the exact byte arrays that the hasher
                // returned.
                Poner("PasswordHash", "@hash", SqlDbType.VarBinary, hash.Length, hash);
                Poner("PasswordSalt", "@salt", SqlDbType.VarBinary, salt.Length, salt);
                set.Add("[PasswordAlgo] = N'PBKDF2-SHA256'");
                // Only an explicit false clears the reset flag; null or true both require a change
                // at next login.
                set.Add($"[PasswordResetRequired] = {(cambios.ExigirCambioContrasena != false ? 1 : 0)}");
                // The timestamp is a SQL expression from HorarioSistema, concatenated rather than
                // passed as a parameter.
                set.Add("[PasswordUpdatedAt] = " + HorarioSistema.SqlAhora());
            }

            // set can stay empty when Datos came but nothing differed and no password was given;
            // then no UPDATE runs.
            if (set.Count > 0)
            {
                up.CommandText = "UPDATE dbo.Usuarios SET " + string.Join(", ", set)
                    + " WHERE IdUsuario = @id;";
                up.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
                TraducirErroresDeUsuarios(() => up.ExecuteNonQuery(), parteUsuario, true);
            }
        }

        if (otrosDatos != null)
        {
            // The callback runs inside the same transaction after the Usuarios update, so it sees
            // the row as written above.
            otrosDatos(tx, idUsuario);
        }

        if (plan.PuestoCambio)
        {
            // Roles are rewritten only when the plan reports a position change.
            PermisosPersonaService.AplicarRol(tx, idUsuario, plan.Roles);
        }

        if (cambiadasConExcepcion.Count > 0 || insertadas.Count > 0)
        {
            EscribirExcepciones(cnn, tx, idUsuario, cambiadasConExcepcion, insertadas,
                conActivo: e.AutorizacionesActivo);
        }

        if (cajasCambia)
        {
            EscribirCajas(cnn, tx, e, idUsuario, cajasIns, cajasDel);
        }

        if (franquiciaCambia)
        {
            using SqlCommand cmd = new(
                "UPDATE dbo.Usuarios SET IdFranquiciatario = @f WHERE IdUsuario = @u;", cnn, tx);
            // Having no franchisee is stored as a database NULL.
            cmd.Parameters.Add("@f", SqlDbType.Int).Value = (object?)franquiciatarioNuevo ?? DBNull.Value;
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
            cmd.ExecuteNonQuery();
        }

        if (plan.EscribirMesero)
        {
            // The user-waiter model is used only when both the column and MeserosService's model
            // check allow it.
            if (e.UsuariosEsMesero && MeserosService.ModeloUsuariosDisponible(cnn, tx))
            {
                MeserosService.GuardarUsuariosMeserosEnTx(cnn, tx, new[] { idUsuario }, plan.AtiendeMesas, null, false);
            }
            else
            {
                // Base previa sin el modelo nuevo: se mantiene el enlace por clave usuario↔mesero.
                MeserosService.AsegurarRolMesero(cnn, tx, idUsuario, plan.AtiendeMesas);
            }
        }

        // La bitácora de los datos: las piezas del cambio de datos y las demás que llegaron marcadas.
        IReadOnlyList<string> piezasDatos = datos != null
            ? ReglasUsuarios.PiezasCambioDatos(
                actualDatos, datos, contrasena, cambios.ExigirCambioContrasena,
                id => NombreTienda(cnn, tx, e, id),
                id => NombreCaja(cnn, tx, id),
                id => NombreVendedor(cnn, tx, id))
            : Array.Empty<string>();
        // Data pieces come first, followed by the separately marked ones.
        List<string> piezas = piezasDatos.Concat(piezasOtrosDatos).ToList();
        if (piezas.Count > 0)
        {
            string detalle = "datos: " + string.Join("; ", piezas);
            // The first text is joined under a limit of 200, with the full detail as the fallback
            // if Unir returns null; long pieces are split into continuation entries.
            AutorizacionAuditoria.RegistrarConContinuacionesEnTx(
                tx, "USUARIO_CAMBIO", claveUsuario,
                BitacoraPermisos.Unir(200, new[] { detalle }) ?? detalle,
                BitacoraPermisos.Continuaciones(PartirPiezasLargas(piezas), 200, detalle),
                idUsuario);
        }

        // 6. Lo que se escribió en permisos, con el nombre vigente de cada caja.
        var nombreDeCaja = EtiquetasDeCajas(actual.Cajas);

        // The permissions audit is recorded on every save. Position names are passed only when the
        // position changed, and a register without a current label shows as "caja N".
        AsentarPermisoUsuario(tx, idUsuario, claveUsuario,
            plan.PuestoCambio ? actual.Puesto?.Nombre : null,
            plan.PuestoCambio ? plan.Elegido?.Nombre : null,
            plan.PuestoCambio,
            actual.AtiendeMesas, plan.AtiendeMesas,
            efectivoAntes, efectivoDespues,
            cambiadasOrdenadas.Where(actual.Explicitos.ContainsKey).ToList(),
            cajasYa.Select(i => nombreDeCaja.GetValueOrDefault(i) ?? "caja " + i).ToList(),
            cajasElegidas.Select(i => nombreDeCaja.GetValueOrDefault(i) ?? "caja " + i).ToList());

        // De dónde salió la persona y a dónde fue, por nombre de franquiciatario.
        if (franquiciaCambia)
        {
            // Names are looked up only for ids that exist on each side.
            string? deDonde = actual.IdFranquiciatario is int a
                ? NombreFranquiciatario(cnn, tx, a) : null;
            string? aDonde = franquiciatarioNuevo is int nuevo
                ? NombreFranquiciatario(cnn, tx, nuevo) : null;

            // The entry's first label prefers the destination, then the origin, then "(ninguno)".
            FranquiciaAuditoria.AsentarCambioDeUsuario(
                tx, aDonde ?? deDonde ?? "(ninguno)", idUsuario, claveUsuario, deDonde, aDonde);
        }

        // The flags report what changed, plus the count of changed permission keys that survived
        // the presentation filter.
        return new ResultadoGuardadoUsuario(plan.PuestoCambio, plan.MesasCambio, cambiadasOrdenadas.Count, cajasCambia, franquiciaCambia, cambiaDatos, contrasena);
    }
}
