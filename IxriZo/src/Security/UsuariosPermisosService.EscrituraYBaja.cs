using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Security;
using IxriZo.Edicion;
using IxriZo.Helpers;
using IxriZo.Restaurante;
using IxriZo.Sincronizacion;

namespace IxriZo.Security;

/// <summary>
/// Gestión de los permisos de los usuarios: los roles POR PERSONA (<c>UsuarioRoles</c>) y las excepciones
/// individuales (<c>Autorizaciones</c>).
/// </summary>
public static partial class UsuariosPermisosService
{
    /// <summary>
    /// Escribe la parte excepcional dentro de una transacción: quita las que se pidieron y
    /// agrega las nuevas. No confirma: eso queda a cargo del llamador.
    /// </summary>
    private static void EscribirExcepciones(SqlConnection cnn, SqlTransaction tx, int idUsuario,
                                            IReadOnlyList<string> borrar,
                                            IReadOnlyList<(string Permiso, bool Activo)> insertar,
                                            bool conActivo)
    {
        // Batches of 500 keep each DELETE far below SQL Server's 2100-parameter limit.
        foreach (var lote in borrar.Chunk(500))
        {
            using var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
            var marcas = new List<string>(lote.Length);
            for (int i = 0; i < lote.Length; i++)
            {
                marcas.Add("@p" + i);
                // Names are trimmed and uppercased with the invariant culture to match the
                // UPPER(Permiso) comparison, so stored case does not prevent removal.
                cmd.Parameters.Add("@p" + i, SqlDbType.NVarChar, 120).Value = lote[i].Trim().ToUpperInvariant();
            }
            cmd.CommandText =
                $"DELETE FROM dbo.Autorizaciones WHERE IdUsuario = @u AND UPPER(Permiso) IN ({string.Join(", ", marcas)});";
            cmd.ExecuteNonQuery();
        }

        // Batches of 200 rows use at most 401 parameters when Activo is written, two per row plus
        // @u.
        foreach (var chunk in insertar.Chunk(200))
        {
            using var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
            var filas = new List<string>(chunk.Length);
            for (int i = 0; i < chunk.Length; i++)
            {
                cmd.Parameters.Add("@p" + i, SqlDbType.NVarChar, 120).Value = chunk[i].Permiso.Trim();
                if (conActivo) cmd.Parameters.Add("@a" + i, SqlDbType.Bit).Value = chunk[i].Activo;
                filas.Add(conActivo ? $"(@u, @p{i}, @a{i})" : $"(@u, @p{i})");
            }
            // The Activo column is listed only when conActivo is set. Otherwise its database
            // default applies.
            cmd.CommandText = $"INSERT INTO dbo.Autorizaciones (IdUsuario, Permiso{(conActivo ? ", Activo" : string.Empty)}) VALUES {string.Join(", ", filas)};";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Escribe las cajas permitidas del usuario (reactiva las que estaban inactivas).</summary>
    private static void EscribirCajas(SqlConnection cnn, SqlTransaction tx, Esquema e, int idUsuario,
                                      IReadOnlyList<int> agregar, IReadOnlyList<int> quitar)
    {
        // Por lotes de 500: queda muy por debajo del límite de 2100 parámetros de SQL Server.
        foreach (var lote in quitar.Chunk(500))
        {
            using var cmd = new SqlCommand { Connection = cnn, Transaction = tx };
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
            var marcas = new List<string>(lote.Length);
            for (int i = 0; i < lote.Length; i++)
            {
                marcas.Add("@c" + i);
                cmd.Parameters.Add("@c" + i, SqlDbType.Int).Value = lote[i];
            }
            cmd.CommandText = $"DELETE FROM dbo.UsuarioCajas WHERE IdUsuario = @u AND IdCaja IN ({string.Join(", ", marcas)});";
            cmd.ExecuteNonQuery();
        }
        // ahora is SQL text spliced into the statements, not a parameter. Its value is taken once
        // for the whole call.
        string ahora = HorarioSistema.SqlAhora();
        string setFecha = e.UsuarioCajasFecha ? ", FechaAsignacion = " + ahora : string.Empty;
        // A NULL Activo counts as active, so only rows explicitly at 0 are reactivated.
        string reactivar = e.UsuarioCajasActivo
            ? "UPDATE dbo.UsuarioCajas SET Activo = 1" + setFecha + " WHERE IdUsuario = @u AND IdCaja = @c AND ISNULL(Activo, 1) = 0;"
            : string.Empty;
        string cols = (e.UsuarioCajasActivo ? ", Activo" : string.Empty) + (e.UsuarioCajasFecha ? ", FechaAsignacion" : string.Empty);
        string vals = (e.UsuarioCajasActivo ? ", 1" : string.Empty) + (e.UsuarioCajasFecha ? ", " + ahora : string.Empty);
        // Each register is its own statement: it reactivates the row if present, or inserts it if
        // missing, so a duplicate id in agregar does not add a second row.
        foreach (int idCaja in agregar)
        {
            using var cmd = new SqlCommand(
                $@"
{reactivar}
IF NOT EXISTS (SELECT 1 FROM dbo.UsuarioCajas WHERE IdUsuario = @u AND IdCaja = @c)
    INSERT INTO dbo.UsuarioCajas (IdUsuario, IdCaja{cols}) VALUES (@u, @c{vals});", cnn, tx);
            cmd.Parameters.Add("@u", SqlDbType.Int).Value = idUsuario;
            cmd.Parameters.Add("@c", SqlDbType.Int).Value = idCaja;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Nombre del franquiciatario, o «#id» si la tabla no existe o el nombre viene vacío.
    /// </summary>
    private static string NombreFranquiciatario(SqlConnection cnn, SqlTransaction tx, int idFranquiciatario)
    {
        // When the table is missing, no result set is returned and ExecuteScalar gives null, which
        // falls back to "#id" just as an empty name does.
        using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.Franquiciatarios', N'U') IS NOT NULL
    SELECT Nombre FROM dbo.Franquiciatarios WHERE IdFranquiciatario = @id;", cnn, tx);
        cmd.Parameters.Add("@id", SqlDbType.Int).Value = idFranquiciatario;
        // A non-string value, such as DBNull, also becomes null here.
        string? nombre = (cmd.ExecuteScalar() as string)?.Trim();
        return string.IsNullOrEmpty(nombre) ? "#" + idFranquiciatario.ToString(CultureInfo.InvariantCulture) : nombre;
    }

    /// <summary>
    /// Asienta en la bitácora el cambio de permisos de un usuario: un resumen y, en continuaciones,
    /// el detalle completo.
    /// </summary>
    private static void AsentarPermisoUsuario(SqlTransaction tx, int idUsuario, string login,
        string puestoAntes, string puestoDespues, bool puestoCambio, bool mesasAntes, bool mesasDespues,
        IEnumerable<string> efectivoAntes, IEnumerable<string> efectivoDespues, IReadOnlyList<string> sinEfecto,
        IReadOnlyCollection<string> cajasAntes, IReadOnlyCollection<string> cajasDespues)
    {
        string nombreAntes = string.IsNullOrWhiteSpace(puestoAntes) ? "(sin puesto)" : puestoAntes.Trim();
        string nombreDespues = string.IsNullOrWhiteSpace(puestoDespues) ? "(sin puesto)" : puestoDespues.Trim();
        // The puesto change is always logged when puestoCambio is set, even if Cambio returns null
        // because the two texts match.
        string? partePuesto = puestoCambio ? BitacoraPermisos.Cambio("puesto", nombreAntes, nombreDespues) ?? $"puesto: {nombreAntes} → {nombreDespues}" : null;
        string? parteMesas = BitacoraPermisos.Cambio("atiende mesas", mesasAntes ? "sí" : "no", mesasDespues ? "sí" : "no");
        string? parteEfectivos = BitacoraPermisos.Diferencia("permisos", efectivoAntes, efectivoDespues);
        string? parteSin = sinEfecto.Count == 0 ? null : $"excepciones sin efecto en el acceso: {string.Join(", ", sinEfecto)}";
        string? parteCajas = BitacoraPermisos.Diferencia("cajas", cajasAntes, cajasDespues);
        string? completo = BitacoraPermisos.Juntar(partePuesto, parteMesas, parteEfectivos, parteSin, parteCajas);
        // With nothing changed, nothing is logged.
        if (completo == null) return;
        var detalle = BitacoraPermisos.Piezas(efectivoAntes, efectivoDespues)
                      .Concat(sinEfecto.Select(p => "sin efecto: " + p))
                      .Concat(BitacoraPermisos.Piezas(cajasAntes, cajasDespues)
                                        .Select(p => p[0] + "caja «" + p[1..] + "»"))
                      .ToList();
        // The summary is limited to 200 characters, and the full text goes into continuation
        // entries. If Unir returns null, the complete text is used instead.
        AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "PERMISO_USUARIO", login,
            BitacoraPermisos.Unir(200, partePuesto, parteMesas, parteEfectivos, parteSin, parteCajas) ?? completo,
            BitacoraPermisos.Continuaciones(detalle, 200, completo), idUsuario);
    }

    private static string? ColumnaDeUsuario(SqlConnection cnn, SqlTransaction? tx, string tabla)
    {
        // If a table has both columns, IdUsuario wins over id_usuario. Null means neither exists
        // or the table does not exist.
        using var cmd = new SqlCommand(@"
SELECT TOP 1 c.name
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(@t) AND c.name IN (N'IdUsuario', N'id_usuario')
ORDER BY CASE c.name WHEN N'IdUsuario' THEN 0 ELSE 1 END;", cnn, tx);
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 300).Value = "dbo." + tabla;
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Con qué registros está amarrado un usuario antes de darlo de baja, en una conexión propia.
    /// Si la búsqueda falla, el veredicto queda incompleto.
    /// </summary>
    internal static BusquedaBaja BuscarReferenciasBaja(int idUsuario)
    {
        try
        {
            return BuscarReferenciasBaja(null, null, idUsuario,
                CatalogoEsquema.LeerPrimera("Usuarios"), CatalogoEsquema.LeerPrimera("Meseros"));
        }
        catch (Exception ex)
        {
            AppLogger.Error("[UsuariosPermisosService] buscar referencias de la baja", ex);
            return new BusquedaBaja(BorradoCatalogoPlan.Veredicto.NoVerificable, string.Empty);
        }
    }

    /// <summary>
    /// Lo mismo, con la conexión y la transacción de quien llama y los esquemas ya leídos.
    /// </summary>
    /// <param name="cnn"><c>null</c> para abrir una conexión propia.</param>
    /// <param name="tx">Transacción en la que se leen las referencias, si la hay.</param>
    internal static BusquedaBaja BuscarReferenciasBaja(SqlConnection? cnn, SqlTransaction? tx,
        int idUsuario, CatalogoEsquema? esquemaUsuarios, CatalogoEsquema? esquemaMeseros)
    {
        BusquedaBaja Resumir(BorradoCatalogoPlan.Resultado u) =>
            new(u.Veredicto, u.EnUsoPor.Count > 0 ? u.EnUsoPor[0].Titulo : string.Empty);
        const BorradoCatalogoPlan.Veredicto referenciado = BorradoCatalogoPlan.Veredicto.EnUso;
        const BorradoCatalogoPlan.Veredicto sinPoder = BorradoCatalogoPlan.Veredicto.NoVerificable;
        var etiquetados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The user's own rows are checked first. A referenced verdict ends the search without
        // touching Meseros.
        var propio = PropioDelUsuario(esquemaUsuarios, idUsuario, TablasPropiasBaja, true);
        if (propio.Veredicto == referenciado) return Resumir(propio);
        BorradoCatalogoPlan.Veredicto veredicto = propio.Veredicto;
        try
        {
            // A connection is opened here only when the caller passed none, and only that one is
            // disposed.
            using var cnnLocal = cnn == null ? SqlConnectionFactory.OpenNew() : null;
            var c = cnn ?? cnnLocal!;
            string? colMesero = ColumnaDeUsuario(c, tx, "Meseros");
            if (colMesero != null)
            {
                var idsMesero = new List<int>();
                string pkMeseros = esquemaMeseros?.Pk ?? string.Empty;
                // Without a primary key the query returns a constant 0 per row. It only counts
                // matches, and those ids are never checked because a missing schema already forces
                // Incompleto.
                using (var cmd = new SqlCommand(
                       $"SELECT {(pkMeseros.Length > 0 ? "[" + pkMeseros + "]" : "CAST(0 AS INT)")} FROM dbo.[Meseros] WHERE [{colMesero}] = @id;", c, tx))
                {
                    cmd.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
                    using var read = cmd.ExecuteReader();
                    while (read.Read()) idsMesero.Add(read.GetInt32(0));
                }
                // Tiene renglones en Meseros pero no hay esquema con qué revisarlos: no se puede comprobar.
                if (idsMesero.Count > 0 && esquemaMeseros == null)
                    veredicto = sinPoder;
                else foreach (int id in idsMesero)
                {
                    var renglon = PropioDelUsuario(esquemaMeseros, id, etiquetados, false);
                    if (renglon.Veredicto == referenciado) return Resumir(renglon);
                    // A Meseros row that cannot be checked downgrades the verdict to Incompleto.
                    // Only Referenciado returns immediately.
                    if (renglon.Veredicto != BorradoCatalogoPlan.Veredicto.Puede) veredicto = sinPoder;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("[UsuariosPermisosService] buscar lo que atendió su renglón de Meseros", ex);
            // A failure while reading Meseros leaves the result Incompleto, never Sin, so the
            // delete cannot proceed on a partial search.
            veredicto = sinPoder;
        }
        return new BusquedaBaja(veredicto, string.Empty);
    }

    /// <summary>
    /// Lo que le impide dar de baja a un usuario, o <c>null</c> si ningún candado lo frena: los decide
    /// <see cref="ReglasUsuarios.ProblemaBaja"/> con los números de la base, y se mira aquí y otra
    /// vez al eliminar para no bajar a uno que en ese rato acabó de ser el último administrador.
    /// </summary>
    /// <param name="bloquear">Se pasa al conteo de los otros administradores activos; la baja lo pide en su transacción.</param>
    private static string? ProblemaBajaDe(SqlConnection? cnn, SqlTransaction? tx,
        Esquema e, FichaUsuario actual, int idUsuario, int idSesion, bool bloquear)
    {
        bool esElAdmin = actual.Roles.Any(EsPuestoAdmin);
        bool sesionEsAdmin = SesionEsAdministrador(cnn, tx, e, idSesion);
        // Other administrators are counted only when the user being removed is an active
        // administrator. Otherwise 0 is passed and the count is skipped.
        int administradoresActivos = esElAdmin && actual.Activo
            ? ContarOtrosAdministradoresActivos(cnn, tx, e, idUsuario, bloquear) : 0;
        return ReglasUsuarios.ProblemaBaja(idUsuario, idSesion, esElAdmin, actual.Activo,
            administradoresActivos, sesionEsAdmin);
    }

    /// <summary>
    /// Lee el esquema y la ficha del usuario y decide si se le puede dar de baja.
    /// </summary>
    internal static string? ProblemaBajaLeido(SqlConnection cnn, SqlTransaction? tx,
        int idUsuario, int idSesion, bool bloquear)
    {
        Esquema e = Sondear(cnn, tx);
        FichaUsuario actual = LeerConAviso(cnn, tx, idUsuario, null, bloquear);
        return ProblemaBajaDe(cnn, tx, e, actual, idUsuario, idSesion, bloquear);
    }

    /// <summary>
    /// Lo mismo que <see cref="EliminarEnTx"/> declara estorbo, con la conexión y la transacción
    /// de quien pregunta; solo lee, y decide igual que la baja.
    /// </summary>
    internal static string? ProblemaBajaPrevio(SqlConnection cnn, SqlTransaction? tx, int idUsuario, int idSesion)
        => ProblemaBajaLeido(cnn, tx, idUsuario, idSesion, false);

    /// <summary>
    /// Da de baja a un usuario con sus permisos y lo que le pertenece. Lo que imponen las reglas puras va
    /// antes que la base; la baja se decide en <see cref="EliminarEnTx"/> con la ficha leída dentro de la
    /// transacción.
    /// </summary>
    /// <param name="alCargar">
    /// La foto de los permisos del usuario hecha al abrirlo para editarlo; si su ficha cambió después,
    /// la baja se rechaza.
    /// </param>
    public static ResultadoBaja Eliminar(int idUsuario, ReglasUsuarios.FotoUsuario alCargar) =>
        Eliminar(idUsuario, alCargar, ConexionRouter.EnModoLocal);

    /// <summary>
    /// La misma baja, con el modo de operación ya leído por el llamador.
    /// </summary>
    internal static ResultadoBaja Eliminar(int idUsuario, ReglasUsuarios.FotoUsuario alCargar, bool enModoLocal)
    {
        ArgumentNullException.ThrowIfNull(alCargar);
        // With no signed-in user the session id is 0. The self-delete rule and the administrator
        // checks still run with that value.
        int idSesion = Program.UsuarioActual?.IdUsuario ?? 0;
        string? porSinConexion = ReglasUsuarios.ProblemaBajaSinConexion(enModoLocal);
        if (porSinConexion != null)
            return new ResultadoBaja(false, porSinConexion, false);
        string? propio = ReglasUsuarios.ProblemaBajaPropia(idUsuario, idSesion);
        if (propio != null)
            return new ResultadoBaja(false, propio, false);
        ResultadoBaja resultado;
        using (var cnn = SqlConnectionFactory.OpenNew())
        {
            // This first check is unlocked and only saves opening a transaction. EliminarEnTx
            // repeats it with locks, so a user who just became the last administrator is still
            // caught.
            string? estorbo = ProblemaBajaPrevio(cnn, null, idUsuario, idSesion);
            if (estorbo != null)
                return new ResultadoBaja(false, estorbo, false);
            // References are searched on a separate connection before the transaction opens. That
            // search is therefore not protected by its locks, and the 547 handler covers anything
            // that appears in between.
            BusquedaBaja referencias = BuscarReferenciasBaja(idUsuario);
            using var tx = cnn.BeginTransaction();
            try
            {
                resultado = EliminarEnTx(tx, idUsuario, alCargar, idSesion, referencias);
                if (resultado.Eliminado) tx.Commit(); else tx.Rollback();
            }
            catch
            {
                // A failing rollback is ignored so that the original exception is the one
                // rethrown.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }
        // Caches are cleared only after a commit. A rejected or rolled-back delete leaves them
        // valid.
        if (resultado.Eliminado)
        {
            RoleGuard.InvalidarCache();
            MeserosService.InvalidarCaches();
        }
        return resultado;
    }

    /// <inheritdoc cref="Eliminar(int, ReglasUsuarios.FotoUsuario, bool)"/>
    internal static ResultadoBaja EliminarEnTx(SqlTransaction tx, int idUsuario, ReglasUsuarios.FotoUsuario alCargar,
        int idSesion, BusquedaBaja busqueda)
    {
        if (tx?.Connection == null) throw new ArgumentNullException(nameof(tx));
        ArgumentNullException.ThrowIfNull(alCargar);
        ArgumentNullException.ThrowIfNull(busqueda);
        var cnn = tx.Connection;
        Esquema e = Sondear(cnn, tx);
        // The record is read with locking inside the transaction. The snapshot comparison and the
        // administrator count then see the same state that the deletes will act on.
        FichaUsuario actual = LeerConAviso(cnn, tx, idUsuario, null, true);
        // Any change since the edit form loaded the user aborts the delete. Reloading is left to
        // the caller.
        if (!ReglasUsuarios.MismaFoto(alCargar, actual.Foto))
            throw new UsuarioPermisosException(
                "Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.");
        // This is rechecked with bloquear set, so the count of other active administrators cannot
        // change until commit.
        string? estorbo = ProblemaBajaDe(cnn, tx, e, actual, idUsuario, idSesion, true);
        if (estorbo != null)
            return new ResultadoBaja(false, estorbo, false);
        if (busqueda.Veredicto == BorradoCatalogoPlan.Veredicto.EnUso)
            return new ResultadoBaja(false, ReglasUsuarios.MensajeBajaConOperacion(
                string.IsNullOrWhiteSpace(busqueda.Donde) ? "otros registros" : busqueda.Donde), actual.Activo);
        // Any verdict other than Sin, including Incompleto from a failed search, blocks the
        // delete.
        if (busqueda.Veredicto != BorradoCatalogoPlan.Veredicto.Puede)
            return new ResultadoBaja(false,
                "No fue posible comprobar si el usuario tiene registros en el sistema; no se eliminó.", actual.Activo);
        string usuario = ReglasUsuarios.NormalizarUsuario(actual.Usuario);
        string nombre = (actual.Nombre ?? string.Empty).Trim();
        // The savepoint lets a failed delete undo only this user's rows. The outer transaction
        // stays usable, so the caller still decides whether to commit or roll back.
        tx.Save("sp_baja_usuario");
        try
        {
            // Owned tables are emptied in their listed order before the Usuarios row, so foreign
            // keys pointing to the user are gone first.
            foreach (string tabla in TablasPropiasEnOrden)
            {
                // A table with neither user column, or that does not exist, is skipped.
                if (ColumnaDeUsuario(cnn, tx, tabla) is not string colUser)
                    continue;
                using var borrar = new SqlCommand($"DELETE FROM dbo.[{tabla}] WHERE [{colUser}] = @id;", cnn, tx);
                borrar.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
                borrar.ExecuteNonQuery();
            }
            using var borrarUsuario = new SqlCommand("DELETE FROM dbo.Usuarios WHERE IdUsuario = @id;", cnn, tx);
            borrarUsuario.Parameters.Add("@id", SqlDbType.Int).Value = idUsuario;
            // Exactly one row must go, because IdUsuario identifies a single user.
            if (borrarUsuario.ExecuteNonQuery() != 1)
            {
                // Zero rows means the user disappeared after the locked read. The savepoint is
                // restored before throwing so the owned-table deletes are not left behind.
                tx.Rollback("sp_baja_usuario");
                throw new UsuarioPermisosException(NoExiste);
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            // Otro registro empezó a referirse al usuario mientras se borraba.
            tx.Rollback("sp_baja_usuario");
            return new ResultadoBaja(false,
                ReglasUsuarios.MensajeBajaConOperacion("un registro nuevo"), actual.Activo);
        }
        // The log is written in the same transaction, after the deletes succeed, so a rollback
        // also discards it.
        string cambiaba = $"baja: usuario «{usuario}», nombre «{nombre}» (sin registros en el sistema)";
        AutorizacionAuditoria.RegistrarConContinuacionesEnTx(tx, "USUARIO_BAJA", usuario,
            BitacoraPermisos.Unir(200, cambiaba) ?? cambiaba,
            BitacoraPermisos.Continuaciones(PartirPiezasLargas(new[] { "usuario «" + usuario + "»", "nombre «" + nombre + "»" }),
                200, cambiaba), idUsuario);
        return new ResultadoBaja(true, null, false);
    }

    /// <summary>Historial del usuario entre dos fechas, leído en una conexión propia.</summary>
    public static IReadOnlyList<RenglonHistorial> Historial(int idUsuario, DateTime desde, DateTime hasta)
    {
        using var cnn = SqlConnectionFactory.OpenNew();
        return Historial(cnn, null, idUsuario, desde, hasta);
    }
}
