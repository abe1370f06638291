/*
 * Reads and writes the menu rows kept in dbo.VistasPersonalizadas that publish database views, and
 * also serves the view catalog, view columns, row samples and user list a publishing screen needs.
 * Database work goes through ConConexion for reads and EnTransaccion for writes; both reuse the
 * caller's transaction when the constructor got one, and otherwise open a connection for each
 * call. Operations on the menu table first load an Esquema, so optional columns are selected and
 * written only when they exist, and text lengths are checked against the real column sizes.
 * Guardar, CambiarActivo and Duplicar refuse to run when SinCentral reports local mode, read their
 * target row under UPDLOCK/HOLDLOCK, refuse to edit, copy or switch on a tombstone row, and write
 * an audit entry with the same connection and transaction. Guardar also takes an application lock
 * on the menu order before computing positions, and leaves an inactive tombstone at the old path
 * when a row is moved or renamed.
 */
using IxriZo.Core.Vistas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxriZo.Consultas
{
    /// <summary>Publicación de las vistas de la base en el menú.</summary>
    internal sealed class PublicacionVistaService
    {
        /// <summary>
        /// ExigirCentral throws this text as an InvalidOperationException, not as a
        /// PublicacionRechazadaException like the other messages here.
        /// </summary>
        internal const string TextoSinCentral =
            "Sin conexión con la central no se publican ni se cambian vistas " +
            "del menú: el menú lo reparte la oficina. Vuelva a intentarlo cuando la " +
            "caja esté en línea.";
        /// <summary>
        /// CambiarActivo uses this text when the tombstone being switched on has no live
        /// equivalent; when it has one, a longer message naming that row's menu path is built
        /// instead.
        /// </summary>
        internal const string TextoLapida =
            "Este renglón es la marca que impide que el sistema vuelva a crear uno " +
            "que se movió o se renombró. Encenderlo lo duplicaría en el menú.";
        /// <summary>
        /// Guardar (when editing) and Duplicar throw this text when EsMarca says the target row is
        /// a tombstone.
        /// </summary>
        internal const string TextoLapidaNoSeEdita =
            "Este renglón es la marca que impide que el sistema vuelva a crear uno " +
            "que se movió o se renombró; no se edita, porque moverlo la liberaría.";
        /// <summary>
        /// AvisoReplicaLocal returns this text when OBJECT_ID finds nothing with the view's name on
        /// the store's local server.
        /// </summary>
        internal const string TextoReplica =
            "Esta vista no existe en el servidor local de la tienda: sin conexión, el " +
            "renglón no abrirá.";
        /// <summary>
        /// Esquema.ExigirEscribible throws this text when the menu table exists but has no id
        /// column, because every write and row lookup here goes by id.
        /// </summary>
        internal const string TextoMenuAntiguo =
            "El menú de esta base tiene la forma anterior (sin la columna «id») y esta " +
            "pantalla no lo puede modificar. Comuníquese con soporte para actualizar la base.";
        /// <summary>
        /// Guardar throws this text only when the row's es_libre column is set; a creada_por value
        /// alone does not block an edit.
        /// </summary>
        internal const string TextoVistaLibre =
            "Este renglón es una vista libre (escrita con su propia consulta) y esta pantalla no la modifica.";
        /// <summary>
        /// Thrown when the row read by id under lock is gone, or when the UPDATE of the edited row
        /// affects zero rows.
        /// </summary>
        internal const string TextoYaNoExiste =
            "El renglón ya no existe (alguien lo borró mientras esta ventana estaba abierta). No se guardó nada.";

        /// <summary>
        /// Spliced into SQL text, because a table name cannot be a parameter. ClaveOcupada, the
        /// order-shift UPDATE and Esquema.Leer spell dbo.VistasPersonalizadas out literally, so a
        /// change here has to be made there too.
        /// </summary>
        private const string Tabla = "dbo.VistasPersonalizadas";
        /// <summary>
        /// Entity type passed to every audit entry written by Guardar, CambiarActivo and Duplicar.
        /// </summary>
        private const string EntidadTipo = "VistasPersonalizadas";
        /// <summary>
        /// Origin label passed to every audit entry, next to EntidadTipo.
        /// </summary>
        private const string Origen = "FrmPublicarVista";

        /// <summary>
        /// Must return a connection that is already open, because EnTransaccion calls
        /// BeginTransaction on it right away. The method that asked for it disposes it.
        /// </summary>
        private readonly Func<SqlConnection> _abrir;
        /// <summary>
        /// When set, the methods that use ConConexion, EnTransaccion or MuestraAsync run on this
        /// transaction's connection, and they never commit, roll back or dispose it.
        /// </summary>
        private readonly SqlTransaction? _trx;

        /// <summary>Segundos que se le dan a una muestra de filas de una vista.</summary>
        public int SegundosMuestra { get; set; } = 15;

        /// <summary>
        /// Thrown by TomarTurnoDelOrden when another session holds the menu-order application lock
        /// past the wait time.
        /// </summary>
        internal const string TextoOtraPersona =
            "Otra persona está publicando o cambiando un renglón del menú en este momento. " +
            "No se guardó nada; vuelva a intentarlo en unos segundos.";

        /// <summary>
        /// Both arguments are optional. When trxExterna is given, the factory is not called on the
        /// paths that check _trx first; AvisoReplicaLocal always opens its own local connection
        /// regardless.
        /// </summary>
        public PublicacionVistaService(Func<SqlConnection>? abrir = null, SqlTransaction? trxExterna = null)
        {
            // The lambda only opens a connection when a call needs one, not at construction time.
            _abrir = abrir ?? (() => Helpers.SqlConnectionFactory.OpenNew());
            _trx = trxExterna;
        }

        /// <summary>Las vistas de la base, con la ruta del menú en la que ya están.</summary>
        /// <remarks>
        ///   La ruta sale del primer renglón activo que publica cada una (por
        ///   `orden_modulo`/`orden_item`/`id`).
        /// </remarks>
        public IReadOnlyList<VistaDeBase> VistasDeLaBase() => ConConexion((cnn, trx) =>
        {
            // Names come from NombreDeVistaSql, so dbo views show up without a schema and other
            // schemas as "schema.name".
            var vistas = NombresDeVistas(cnn, trx);

            // Case-insensitive map from view name (without dbo and brackets) to the menu path and
            // row id of its first active publication.
            var publicada = new Dictionary<string, (string Ruta, int Id)>(StringComparer.OrdinalIgnoreCase);
            var esquema = Esquema.Leer(cnn, trx);
            // With the menu table missing, or in the old shape without id, the lookup is skipped
            // and every view is reported as unpublished.
            if (esquema.Existe && esquema.TieneId)
            {
                // The sort decides which row wins for a view. For example, with two active rows
                // publishing it at orden_modulo 2 and 1, the row at 1 comes first; a null order
                // sorts last through int.MaxValue, and id breaks ties.
                foreach (var f in LeerFilas(cnn, trx, esquema, conBloqueo: false)
                                    .Where(f => f.R.Activo && !string.IsNullOrWhiteSpace(f.NombreVista))
                                    .OrderBy(f => f.R.OrdenModulo ?? int.MaxValue).ThenBy(f => f.R.OrdenItem ?? int.MaxValue)
                                    .ThenBy(f => f.R.Id))
                {
                    // A stored name such as "[dbo].[Ventas]" loses its brackets and then its
                    // "dbo." prefix, becoming "Ventas", so it matches the catalog name.
                    var nombre = NombreSinDbo(f.NombreVista!);
                    // First one wins: later rows for the same view don't overwrite the path.
                    if (!publicada.ContainsKey(nombre))
                        publicada[nombre] = (PublicacionVista.RutaAcordeon(f.R.Modulo, f.R.Subgrupo, f.R.NombreItem), f.R.Id);
                }
            }
            // Unpublished views sort first (key 0), then published ones (key 1), each group
            // alphabetical ignoring case.
            return vistas
                .Select(n => publicada.TryGetValue(n, out var p) ? new VistaDeBase(n, p.Ruta, p.Id) : new VistaDeBase(n, null, null))
                .OrderBy(v => v.PublicadaEn != null ? 1 : 0).ThenBy(v => v.Nombre, StringComparer.OrdinalIgnoreCase)
                .ToList();
        });

        /// <summary>Las columnas de una vista, marcando cuáles son de fecha.</summary>
        public IReadOnlyList<ColumnaVista> Columnas(string vista) => ConConexion<IReadOnlyList<ColumnaVista>>((cnn, trx) =>
        {
            // The join to sys.objects keeps only views ('V') and user tables ('U'). OBJECT_ID
            // resolves the name with or without schema and brackets, the way SQL Server normally
            // does.
            using var cmd = new SqlCommand(@"
SELECT c.name, TYPE_NAME(c.system_type_id)
FROM sys.columns c
JOIN sys.objects o ON o.object_id = c.object_id AND o.type IN ('V', 'U')
WHERE c.object_id = OBJECT_ID(@v)
ORDER BY c.column_id;", cnn, trx);
            // Null becomes an empty string. OBJECT_ID then yields NULL, no rows come back, and the
            // "does not exist" exception below is thrown.
            cmd.Parameters.Add("@v", SqlDbType.NVarChar, 520).Value = (vista ?? string.Empty).Trim();
            var cols = new List<ColumnaVista>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                cols.Add(new ColumnaVista(rd.GetString(0), TiposFecha.Contains(rd.IsDBNull(1) ? "" : rd.GetString(1), StringComparer.OrdinalIgnoreCase)));
            // No columns is taken to mean the object doesn't exist or isn't a view or table.
            if (cols.Count == 0) throw new PublicacionRechazadaException($"La vista «{(vista ?? string.Empty).Trim()}» no existe en la base.");
            return cols;
        });

        /// <summary>
        ///   Una muestra de la vista, con el timeout acotado y un registro que
        ///   cancela el comando cuando se cancela el token.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Data.DataTable> MuestraAsync(string vista, System.Threading.CancellationToken ct)
        {
            // Con transacción del llamador se usa su conexión; sin ella se abre una propia.
            SqlConnection? propia = null;
            try
            {
                // With the caller's transaction its connection is used and left open. Otherwise
                // the factory runs through Task.Run so the open happens off the calling thread,
                // and only that connection is stored in propia for the finally block to dispose.
                // The token only stops the task from starting; it does not abort an open already
                // running.
                var cnn = _trx?.Connection ?? (propia = await Task.Run(_abrir, ct).ConfigureAwait(false));

                string? nombre;
                // Resolving the name against sys.views first limits samples to user views. The
                // text spliced into the sample query is the catalog's name, not the caller's
                // input.
                using (var cmdV = new SqlCommand(@"
SELECT " + NombreDeVistaSql + @"
FROM sys.views v JOIN sys.schemas s ON s.schema_id = v.schema_id
WHERE v.object_id = OBJECT_ID(@v) AND v.is_ms_shipped = 0;", cnn, _trx))
                {
                    cmdV.Parameters.Add("@v", SqlDbType.NVarChar, 520).Value = (vista ?? string.Empty).Trim();
                    // A missing row gives null through the "as string" cast, and that drives the
                    // rejection below.
                    nombre = await cmdV.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
                }
                if (nombre == null) throw new PublicacionRechazadaException($"«{(vista ?? string.Empty).Trim()}» no es una vista de esta base.");

                // TOP (20) caps the sample. The name goes into SQL text because an object name
                // can't be a parameter; it is the catalog value from above, passed through
                // CitarNombreObjeto with "dbo".
                var sql = "SELECT TOP (20) * FROM " + PublicacionVista.CitarNombreObjeto(nombre, "dbo") + ";";
                // Math.Max keeps the timeout at one second or more. For example, SegundosMuestra =
                // 0 gives 1, because a CommandTimeout of 0 would mean no limit at all.
                using var cmd = new SqlCommand(sql, cnn, _trx) { CommandTimeout = Math.Max(1, SegundosMuestra) };
                // Cancelling the token calls cmd.Cancel. Errors are swallowed because the callback
                // runs on whatever thread cancels. Since this using is declared after cmd, the
                // registration is disposed before the command.
                using var registro = ct.Register(() => { try { cmd.Cancel(); } catch (Exception) { } });
                using var rd = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                var dt = new DataTable();
                dt.Load(rd);
                return dt;
            }
            finally { propia?.Dispose(); }
        }

        /// <summary>Todos los renglones, activos y apagados, con los grupos y cajones.</summary>
        public EstadoMenu LeerMenu() => ConConexion((cnn, trx) =>
        {
            // Unlike VistasDeLaBase, LeerMenu rejects a missing table or one without id instead of
            // returning an empty result.
            var esquema = Esquema.Leer(cnn, trx);
            esquema.ExigirEscribible();
            // Reads without lock hints: a snapshot for display that includes inactive rows.
            var lista = LeerFilas(cnn, trx, esquema, conBloqueo: false)
                .Select(f => f.R)
                .ToList();
            // Groups and drawers come only from active rows, even though the returned list holds
            // every row.
            var grupos = GruposYCajones(lista);
            // The flags tell the screen which optional columns this database has, so it can hide
            // the fields that can't be stored.
            return new EstadoMenu(lista, grupos.Grupos, grupos.CajonesPorGrupo,
                esquema.Tiene("icono"), esquema.Tiene("subgrupo"),
                esquema.Tiene("usuario_asignado"), esquema.Tiene("controles_ui"),
                esquema.Tiene("filtros_fijos"), esquema.Tiene("clave"), esquema.Tiene("permiso"));
        });

        /// <summary>Las personas activas sobre las que se puede fijar un renglón, más la ya asignada.</summary>
        public IReadOnlyList<PersonaMenu> Personas(int? asignada) => ConConexion<IReadOnlyList<PersonaMenu>>((cnn, trx) =>
        {
            // Returns the column name when dbo.Usuarios has that column, else the string "NULL".
            // Each call is a separate COL_LENGTH round trip.
            string Existe(string col)
            {
                using var c = new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.Usuarios', @c) IS NULL THEN 0 ELSE 1 END;", cnn, trx);
                c.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) == 1 ? col : "NULL";
            }
            // Candidate name columns in priority order; missing ones are dropped. Each is trimmed,
            // cast to nvarchar(200), and turned into NULL when blank, so COALESCE falls through.
            // For example, NombreCompleto "  " and Nombre "Ana" give "Ana".
            var campos = new[] { "NombreCompleto", "Nombre", "Usuario" }
                .Where(c => Existe(c) != "NULL")
                .Select(c => "NULLIF(LTRIM(RTRIM(CAST(" + Citar(c) + " AS nvarchar(200)))), N'')")
                .ToList();
            // IdUsuario as text is always the last fallback, so Nombre has a value whenever
            // IdUsuario does, and GetString(1) can read it.
            campos.Add("CAST(IdUsuario AS nvarchar(20))");
            // Without an Activo column every user counts as active; a NULL Activo is also treated
            // as active.
            var activo = Existe("Activo") != "NULL" ? "CAST(ISNULL(Activo, 1) AS bit)" : "CAST(1 AS bit)";
            // The WHERE keeps the assigned person even when inactive, so an existing assignment
            // still shows. When asignada is null, @a is NULL, "IdUsuario = NULL" matches nothing,
            // and only active users come back. ORDER BY 2 sorts by the computed name.
            using var cmd = new SqlCommand($@"
SELECT IdUsuario, COALESCE({string.Join(", ", campos)}) AS Nombre, {activo} AS Activo
FROM dbo.Usuarios
WHERE {activo} = 1 OR IdUsuario = @a
ORDER BY 2;", cnn, trx);
            cmd.Parameters.AddWithValue("@a", (object?)asignada ?? DBNull.Value);
            var lista = new List<PersonaMenu>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new PersonaMenu(Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture), rd.GetString(1), rd.GetBoolean(2)));
            return lista;
        });

        /// <summary>Si una persona ve el grupo del menú: los administradores siempre; los
        /// demás según el permiso del grupo. Null si no se pudo saber.</summary>
        public bool? PersonaVeGrupo(int idUsuario, string grupo)
        {
            // Any failure, such as missing role tables or a lost connection, is logged at debug
            // level and turned into null, so callers get true, false or "unknown".
            try
            {
                return ConConexion<bool?>((cnn, trx) =>
                {
                    bool sinCentral;
                    // sinCentral here is true when dbo.Roles has a Clave column; it is passed to
                    // Roles.SqlEsAdmin to build the admin test on alias r.
                    using (var c0 = new SqlCommand("SELECT CASE WHEN COL_LENGTH(N'dbo.Roles', N'Clave') IS NULL THEN 0 ELSE 1 END;", cnn, trx))
                        sinCentral = Convert.ToInt32(c0.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
                    // Only the fragment returned by SqlEsAdmin is spliced into the text; the user
                    // id goes in as a parameter.
                    using (var cmd = new SqlCommand(@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.UsuariosRoles ur INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol
                         WHERE ur.IdUsuario = @u AND " + Security.Roles.SqlEsAdmin("r", sinCentral) + @") THEN 1 ELSE 0 END;", cnn, trx))
                    {
                        cmd.Parameters.AddWithValue("@u", idUsuario);
                        // An admin returns true straight away, without looking at the group's
                        // permission.
                        if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1) return true;
                    }
                    // Other users need the permission name that PermisoDeGrupoVistas derives from
                    // the group, checked by RoleGuard on the same connection.
                    return IxriZo.Security.RoleGuard.UsuarioTienePermiso(idUsuario, AccordionShellForm.PermisoDeGrupoVistas(grupo), cnn);
                });
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[PublicacionVista] no se pudo saber si la persona {idUsuario} ve el grupo «{grupo}»: {ex.Message}");
                return null;
            }
        }

        /// <summary>El renglón completo, o null.</summary>
        public FichaVista? Leer(int id) => ConConexion((cnn, trx) =>
        {
            var esquema = Esquema.Leer(cnn, trx);
            esquema.ExigirEscribible();
            // Unlocked read; returns null when the id no longer exists.
            return LeerRenglon(cnn, trx, esquema, id, conBloqueo: false)?.Ficha;
        });

        /// <summary>
        ///   Alta (`Id` vacío) o edición de un renglón. Devuelve el Id nuevo o el
        ///   editado. Si la combinación `modulo, nombre_item` ya la usa otro renglón,
        ///   no guarda nada y explica el choque.
        /// </summary>
        public int Guardar(FichaVista f)
        {
            ArgumentNullException.ThrowIfNull(f);
            // Both checks run before any connection opens, so local mode fails without touching
            // the database.
            ExigirCentral();

            // Se trima y se colapsan espacios antes de comparar y guardar.
            var modulo = Colapsar(f.Modulo);
            var nombre = Colapsar(f.NombreItem);
            // The view name is only trimmed: inner spaces are part of the identifier and are kept.
            var vista = (f.NombreVista ?? string.Empty).Trim();
            // Validation happens before the transaction starts, so blank input opens nothing.
            if (modulo.Length == 0) throw new PublicacionRechazadaException("Falta el grupo del menú donde va a aparecer.");
            if (nombre.Length == 0) throw new PublicacionRechazadaException("Falta el nombre con que va a aparecer en el menú.");
            if (vista.Length == 0) throw new PublicacionRechazadaException("Falta la vista de la base que va a abrir.");

            return EnTransaccion((cnn, trx) =>
            {
                var esquema = Esquema.Leer(cnn, trx);
                esquema.ExigirEscribible();
                // Taken after the schema check and before any read used for ordering. The lock
                // belongs to the transaction, so two saves never compute positions from the same
                // state.
                TomarTurnoDelOrden(cnn, trx);

                PublicacionVistaService.Renglon? viejo = null;
                // A null Id means insert; with a value, the row must still exist and is locked for
                // the rest of the transaction.
                if (f.Id is int id)
                {
                    viejo = LeerRenglon(cnn, trx, esquema, id, conBloqueo: true)
                            ?? throw new PublicacionRechazadaException(TextoYaNoExiste);
                    // Una marca no se edita: moverla liberaría el renglón que protege.
                    if (EsMarca(cnn, trx, esquema, viejo, out var equivalente))
                        throw new PublicacionRechazadaException(TextoLapidaNoSeEdita);
                    // Only the es_libre column blocks here; EsMarca above already uses the
                    // combined flag.
                    if (viejo.EsLibre)
                        throw new PublicacionRechazadaException(TextoVistaLibre);
                }

                // Toda la tabla: el orden se calcula sobre los apagados también.
                var renglones = LeerFilas(cnn, trx, esquema, conBloqueo: false).Select(x => x.R).ToList();
                // Built from the full list, but GruposYCajones looks only at active rows.
                var grupos = GruposYCajones(renglones);
                // When the typed group normalizes the same as an existing active group, that
                // group's spelling is kept, so the row joins it instead of starting a
                // near-duplicate; otherwise the typed text is used.
                var moduloReal = grupos.Grupos.FirstOrDefault(g => PublicacionVista.Normalizar(g) == PublicacionVista.Normalizar(modulo)) ?? modulo;

                string? cajon = null;
                // Without a subgrupo column, cajon stays null and Valores leaves the column out.
                if (esquema.Tiene("subgrupo"))
                {
                    // The existing drawers of the resolved group, looked up with the normalizing
                    // comparer; a new group has none.
                    var viejos = grupos.CajonesPorGrupo.TryGetValue(moduloReal, out var c) ? c : Array.Empty<string>();
                    var r = PublicacionVista.ValidarCajon(f.Subgrupo, moduloReal, viejos);
                    // Falls back to a generic message when ValidarCajon gives no reason.
                    if (!r.Valido) throw new PublicacionRechazadaException(r.Motivo ?? "El cajón no es válido.");
                    cajon = r.Cajon;
                }

                // Lengths are checked after resolving group and drawer, since those may differ
                // from what was typed. Vacio turns blanks into null, which ExigirLargo skips, and
                // columns with no known length always pass.
                esquema.ExigirLargo("modulo", moduloReal, "El grupo");
                esquema.ExigirLargo("subgrupo", cajon, "El cajón");
                esquema.ExigirLargo("nombre_item", nombre, "El nombre en el menú");
                esquema.ExigirLargo("nombre_vista", vista, "El nombre de la vista");
                esquema.ExigirLargo("icono", Vacio(f.Icono), "El icono");
                esquema.ExigirLargo("permiso", Vacio(f.Permiso), "El permiso");
                esquema.ExigirLargo("formulario_consulta", Vacio(f.FormularioConsulta), "La pantalla de consulta");
                esquema.ExigirLargo("formulario_edicion", Vacio(f.FormularioEdicion), "La pantalla de edición");
                esquema.ExigirLargo("tipo_consulta", Vacio(f.TipoConsulta), "El tipo de consulta");

                // LeerClave returns rows with exactly this group and name, read under
                // UPDLOCK/HOLDLOCK. BuscarChoque also gets the whole list and f.Id so the edited
                // row doesn't clash with itself.
                var choque = PublicacionVista.BuscarChoque(moduloReal, nombre,
                    LeerClave(cnn, trx, esquema, moduloReal, nombre), f.Id, renglones);
                // Any clash aborts before the first write; MotivoChoque turns the clash kind into
                // the message.
                if (choque.Clase != ClaseChoque.Ninguno) throw new PublicacionRechazadaException(MotivoChoque(choque, moduloReal));

                string? clave = null;
                // Without a clave column, clave stays null and Valores doesn't write it.
                if (esquema.Tiene("clave"))
                {
                    var pedida = (f.Clave ?? string.Empty).Trim();
                    if (pedida.Length == 0)
                    {
                        // Al editar, una clave que ya estaba se conserva.
                        var actual = viejo?.Ficha.Clave;
                        // On insert viejo is null, so a blank key stays blank and is generated
                        // below.
                        if (!string.IsNullOrEmpty(actual)) pedida = actual;
                    }
                    if (pedida.Length > 0)
                    {
                        esquema.ExigirLargo("clave", pedida, "La clave");
                        // ClaveOcupada leaves out this row's own id, so keeping its current key
                        // doesn't count as taken.
                        if (ClaveOcupada(cnn, trx, pedida, f.Id))
                            throw new PublicacionRechazadaException($"La clave «{pedida}» ya la usa otro renglón del menú; use otra o déjela vacía para que se genere sola.");
                        clave = pedida;
                    }
                    else clave = ClaveLibre(cnn, trx, esquema, moduloReal, nombre, f.Id);
                }

                // Si el renglón editado se queda en su grupo y cajón sin «después de»,
                // conserva su posición.
                var ordenModulo = PublicacionVista.OrdenModuloDelGrupo(moduloReal, renglones);
                // Keeps the old position only when editing, with no "después de", in the same
                // group and drawer (compared normalized), and with a non-null orden_item; then no
                // other row shifts. Otherwise CalcularOrden returns the new position plus the (id,
                // position) pairs for rows that must move.
                var plan = viejo != null && f.DespuesDeId == null
                           && PublicacionVista.Normalizar(viejo.Ficha.Modulo) == PublicacionVista.Normalizar(moduloReal)
                           && PublicacionVista.Normalizar(viejo.Ficha.Subgrupo) == PublicacionVista.Normalizar(cajon)
                           && viejo.OrdenItem is int puesto
                    ? new PlanOrden(puesto, Array.Empty<(int, int)>())
                    : PublicacionVista.CalcularOrden(moduloReal, cajon, renglones, f.DespuesDeId, f.Id);

                // New rows are always stored active (viejo == null gives true); edits take
                // f.Activo. TipoConsulta defaults to "CONSULTA" when blank.
                var nuevo = new FichaVista(f.Id, moduloReal, cajon, nombre, vista, Vacio(f.Icono),
                    Vacio(f.Permiso), f.UsuarioAsignado, f.FiltraTienda, Vacio(f.FiltrosFijos),
                    Vacio(f.ControlesUi), clave, Vacio(f.FormularioConsulta), Vacio(f.FormularioEdicion),
                    Vacio(f.TipoConsulta) ?? "CONSULTA", null, viejo == null || f.Activo);

                // Nada cambió: no se toca la base.
                if (viejo != null && Cambios(viejo, nuevo, ordenModulo, plan.OrdenItem, esquema).Length == 0
                    && plan.Corrimientos.Count == 0)
                    return viejo.Ficha.Id!.Value;

                // Other rows move first, one UPDATE per id, before this row is written to its new
                // position.
                foreach (var (otroId, otroPuesto) in plan.Corrimientos)
                {
                    using var cmdM = new SqlCommand("UPDATE dbo.VistasPersonalizadas SET orden_item = @o WHERE id = @i;", cnn, trx);
                    cmdM.Parameters.AddWithValue("@o", otroPuesto);
                    cmdM.Parameters.AddWithValue("@i", otroId);
                    cmdM.ExecuteNonQuery();
                }

                // The same list drives the INSERT columns and the UPDATE SET clause, so both write
                // the same set of columns.
                var valores = Valores(esquema, nuevo, ordenModulo, plan.OrdenItem);
                if (viejo == null)
                {
                    // SCOPE_IDENTITY in the same batch returns the id generated by this INSERT,
                    // not one produced by a trigger.
                    using var cmd = new SqlCommand(
                        $"INSERT INTO {Tabla} ({string.Join(", ", valores.Select(v => v.Columna))}) " +
                        $"VALUES ({string.Join(", ", valores.Select(v => v.Parametro))}); SELECT CAST(SCOPE_IDENTITY() AS int);", cnn, trx);
                    // Null values go in as DBNull so the parameters are sent as SQL NULL.
                    foreach (var v in valores) cmd.Parameters.AddWithValue(v.Parametro, v.Dato ?? DBNull.Value);
                    var nuevoId = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // Gets the same connection and transaction as the insert.
                    Helpers.AuditLogService.LogEnTrx(cnn, trx, "Config", "Publicar vista en el menú",
                        $"Publicada en «{PublicacionVista.RutaAcordeon(moduloReal, cajon, nombre)}»; vista «{vista}»"
                        + (nuevo.Permiso != null ? $"; permiso «{nuevo.Permiso}»" : "") + ".",
                        EntidadTipo, nuevoId.ToString(CultureInfo.InvariantCulture), "Info", Origen);
                    return nuevoId;
                }

                var idEditado = viejo.Ficha.Id!.Value;
                // Computed again here for the audit text; the tombstone note may be appended
                // below.
                var cambios = Cambios(viejo, nuevo, ordenModulo, plan.OrdenItem, esquema);
                var asignaciones = string.Join(", ", valores.Select(v => v.Columna + " = " + v.Parametro));
                using (var cmd = new SqlCommand($"UPDATE {Tabla} SET {asignaciones} WHERE id = @id;", cnn, trx))
                {
                    foreach (var v in valores) cmd.Parameters.AddWithValue(v.Parametro, v.Dato ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@id", idEditado);
                    // Throwing here, inside a transaction the service owns, rolls back the order
                    // shifts already applied.
                    if (cmd.ExecuteNonQuery() == 0) throw new PublicacionRechazadaException(TextoYaNoExiste);
                }
                // Al mover o renombrar se deja apagada la marca (lápida) con la ruta
                // vieja, salvo que ya exista un renglón con ella.
                if (PublicacionVista.RequiereLapida(viejo.Ficha.Modulo, viejo.Ficha.NombreItem, moduloReal, nombre))
                {
                    // The optional columns permiso, subgrupo and icono are copied onto the
                    // tombstone only when they exist.
                    var cabezeras = new[] { "permiso", "subgrupo", "icono" }.Where(esquema.Tiene).ToList();
                    var extra = string.Concat(cabezeras.Select(c => ", " + c));
                    var extraIns = string.Concat(cabezeras.Select(c => ", @" + c));
                    // The tombstone is inactive with orden_modulo and orden_item 999. NOT EXISTS
                    // under UPDLOCK/HOLDLOCK makes check and insert one step, so any row already
                    // at the old path, live or tombstone, suppresses it.
                    using var cmdM = new SqlCommand($@"
INSERT INTO {Tabla} (modulo, nombre_item, nombre_vista, tipo_consulta, formulario_consulta, formulario_edicion, activo, orden_modulo, orden_item{extra})
SELECT @modulo, @item, @vista, @tipo, @fc, @fe, 0, 999, 999{extraIns}
WHERE NOT EXISTS (SELECT 1 FROM {Tabla} WITH (UPDLOCK, HOLDLOCK) WHERE modulo = @modulo AND nombre_item = @item);", cnn, trx);
                    cmdM.Parameters.AddWithValue("@modulo", (object)viejo.Ficha.Modulo);
                    cmdM.Parameters.AddWithValue("@item", (object)viejo.Ficha.NombreItem);
                    cmdM.Parameters.AddWithValue("@vista", (object)viejo.Ficha.NombreVista);
                    cmdM.Parameters.AddWithValue("@tipo", string.IsNullOrWhiteSpace(viejo.Ficha.TipoConsulta) ? "CONSULTA" : (object)viejo.Ficha.TipoConsulta);
                    cmdM.Parameters.AddWithValue("@fc", (object?)viejo.Ficha.FormularioConsulta ?? DBNull.Value);
                    cmdM.Parameters.AddWithValue("@fe", (object?)viejo.Ficha.FormularioEdicion ?? DBNull.Value);
                    if (esquema.Tiene("permiso")) cmdM.Parameters.AddWithValue("@permiso", (object?)viejo.Ficha.Permiso ?? DBNull.Value);
                    if (esquema.Tiene("subgrupo")) cmdM.Parameters.AddWithValue("@subgrupo", (object?)viejo.Ficha.Subgrupo ?? DBNull.Value);
                    if (esquema.Tiene("icono")) cmdM.Parameters.AddWithValue("@icono", (object?)viejo.Ficha.Icono ?? DBNull.Value);
                    // One affected row means the tombstone was inserted; only then is it mentioned
                    // in the audit text.
                    if (cmdM.ExecuteNonQuery() > 0)
                        cambios += $"; deja la marca (lápida) en «{viejo.Ficha.Modulo} › {viejo.Ficha.NombreItem}»";
                }
                // Empty cambios means only the rows below moved.
                Helpers.AuditLogService.LogEnTrx(cnn, trx, "Config", "Cambiar vista del menú",
                    $"«{PublicacionVista.RutaAcordeon(moduloReal, cajon, nombre)}»: {(cambios.Length == 0 ? "cambia el orden de los de abajo" : cambios)}.",
                    EntidadTipo, idEditado.ToString(CultureInfo.InvariantCulture), "Info", Origen);
                return idEditado;
            });
        }

        /// <summary>Enciende o apaga el renglón sin borrarlo. Se niega a encender una
        /// marca (lápida).</summary>
        public void CambiarActivo(int id, bool activo)
        {
            ExigirCentral();
            // Returns 0 only because EnTransaccion needs a result type.
            this.EnTransaccion((cnn, trx) =>
            {
                var esquema = Esquema.Leer(cnn, trx);
                esquema.ExigirEscribible();
                var viejo = LeerRenglon(cnn, trx, esquema, id, conBloqueo: true)
                            ?? throw new PublicacionRechazadaException(TextoYaNoExiste);
                // Only switching on checks for a tombstone; switching off is always allowed.
                if (activo && EsMarca(cnn, trx, esquema, viejo, out var equivalente))
                    throw new PublicacionRechazadaException(equivalente == null
                        ? TextoLapida
                        : "Este renglón es la marca que impide que el sistema vuelva a crear uno que se movió o se renombró. " +
                          "Encenderlo lo duplicaría en el menú. Esa pantalla ya está en el menú como «" +
                          PublicacionVista.RutaAcordeon(equivalente.Modulo, equivalente.Subgrupo, equivalente.NombreItem) + "».");
                // No change means no write and no audit entry.
                if (viejo.Ficha.Activo == activo) return 0;
                // `creada_por` se marca al encender o apagar.
                var extra = esquema.Tiene("creada_por") ? ", creada_por = @u" : "";
                using var cmd = new SqlCommand($"UPDATE {Tabla} SET activo = @a{extra} WHERE id = @id;", cnn, trx);
                cmd.Parameters.AddWithValue("@a", activo);
                cmd.Parameters.AddWithValue("@id", id);
                if (extra.Length > 0)
                    cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                Helpers.AuditLogService.LogEnTrx(cnn, trx, "Config",
                    activo ? "Volver a poner vista en el menú" : "Quitar vista del menú",
                    $"«{PublicacionVista.RutaAcordeon(viejo.Ficha.Modulo, viejo.Ficha.Subgrupo, viejo.Ficha.NombreItem)}».",
                    EntidadTipo, id.ToString(CultureInfo.InvariantCulture), "Info", Origen);
                return 0;
            });
        }

        /// <summary>
        ///   Copia apagada de un renglón, con un nombre libre («… (copia)»,
        ///   «… (copia 2)», …) y una clave nueva.
        /// </summary>
        public int Duplicar(int id)
        {
            ExigirCentral();
            return this.EnTransaccion((cnn, trx) =>
            {
                var esquema = Esquema.Leer(cnn, trx);
                esquema.ExigirEscribible();
                var viejo = LeerRenglon(cnn, trx, esquema, id, conBloqueo: true)
                            ?? throw new PublicacionRechazadaException(TextoYaNoExiste);

                if (EsMarca(cnn, trx, esquema, viejo, out _))
                    throw new PublicacionRechazadaException(TextoLapidaNoSeEdita);

                // El nombre se recorta para que quepa con el sufijo.
                var maxNombre = esquema.Largo("nombre_item") ?? 200;
                string nombreNuevo = "";
                // Tries " (copia)", then " (copia 2)" up to " (copia 999)". For example, a
                // 198-character name with maxNombre 200 and " (copia)" (8 characters) is cut to
                // 192 characters, end-trimmed, and given the suffix, for 200 at most.
                for (int i = 1; i < 1000; i++)
                {
                    var sufijo = i == 1 ? " (copia)" : $" (copia {i})";
                    nombreNuevo = (viejo.Ficha.NombreItem.Length + sufijo.Length > maxNombre
                                      ? viejo.Ficha.NombreItem.Substring(0, Math.Max(0, maxNombre - sufijo.Length)).TrimEnd()
                                      : viejo.Ficha.NombreItem) + sufijo;
                    // A name counts as free when no row has it in the same group. LeerClave locks
                    // that range, so another transaction can't take it before commit.
                    if (LeerClave(cnn, trx, esquema, viejo.Ficha.Modulo, nombreNuevo).Count == 0) break;
                }

                // Se copia todo lo que la columna admite escribir; nombre, activo,
                // `creada_por` y clave se ponen aparte.
                var copiables = esquema.Copiables
                    .Where(c => !c.Equals("nombre_item", StringComparison.OrdinalIgnoreCase)
                             && !c.Equals("activo", StringComparison.OrdinalIgnoreCase)
                             && !c.Equals("creada_por", StringComparison.OrdinalIgnoreCase)
                             && !c.Equals("clave", StringComparison.OrdinalIgnoreCase)).ToList();
                var cols = new List<string>(copiables) { "nombre_item", "activo" };
                // INSERT … SELECT copies the values on the server from the source row; the new
                // name is a parameter and activo is the literal 0.
                var selectCols = new List<string>(copiables.Select(Citar)) { "@nombre", "0" };
                if (esquema.Tiene("creada_por")) { cols.Add("creada_por"); selectCols.Add("@u"); }
                // Generated from the group and the new name. A null idPropio means a row with that
                // key anywhere counts as taken.
                var clave = esquema.Tiene("clave") ? ClaveLibre(cnn, trx, esquema, viejo.Ficha.Modulo, nombreNuevo, null) : null;
                if (clave != null) { cols.Add("clave"); selectCols.Add("@clave"); }
                using var cmd = new SqlCommand(
                    $"INSERT INTO {Tabla} ({string.Join(", ", cols.Select(Citar))}) " +
                    $"SELECT {string.Join(", ", selectCols)} FROM {Tabla} WHERE id = @id; SELECT CAST(SCOPE_IDENTITY() AS int);", cnn, trx);
                cmd.Parameters.AddWithValue("@nombre", nombreNuevo);
                cmd.Parameters.AddWithValue("@id", id);
                if (esquema.Tiene("creada_por")) cmd.Parameters.AddWithValue("@u", (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value);
                if (clave != null) cmd.Parameters.AddWithValue("@clave", clave);
                var nuevoRenglon = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                Helpers.AuditLogService.LogEnTrx(cnn, trx, "Config", "Duplicar vista del menú",
                    $"Copia apagada de «{PublicacionVista.RutaAcordeon(viejo.Ficha.Modulo, viejo.Ficha.Subgrupo, viejo.Ficha.NombreItem)}» (id {id}): «{nombreNuevo}».",
                    EntidadTipo, nuevoRenglon.ToString(CultureInfo.InvariantCulture), "Info", Origen);
                return nuevoRenglon;
            });
        }

        /// <summary>
        ///   Aviso si la vista no existe en el servidor local de la tienda, o null.
        ///   Es un aviso, no una prohibición: se prueba en 3 s y ante cualquier
        ///   tropiezo se calla.
        /// </summary>
        public string? AvisoReplicaLocal(string vista)
        {
            // The check only runs in hybrid mode with a local connection string configured;
            // otherwise there is nothing to warn about.
            if (!IxriZo.Sincronizacion.ConexionRouter.HibridoActivo) return null;
            var cadena = IxriZo.Sincronizacion.ConexionRouter.CadenaLocalConfigurada();
            if (string.IsNullOrWhiteSpace(cadena) || string.IsNullOrWhiteSpace(vista)) return null;
            try
            {
                // A 3-second connect timeout overrides whatever the configured string says.
                var b = new SqlConnectionStringBuilder(cadena) { ConnectTimeout = 3 };
                using var cnn = new SqlConnection(b.ConnectionString);
                // Opens synchronously, so the calling thread can block for up to the timeout.
                cnn.Open();
                using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@v) IS NULL THEN 0 ELSE 1 END;", cnn);
                cmd.CommandTimeout = 3;
                cmd.Parameters.Add("@v", SqlDbType.NVarChar, 520).Value = vista.Trim();
                // 1 means the object exists (no warning); 0 gives TextoReplica.
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1 ? null : TextoReplica;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Ninguno maps to an empty string; Guardar only calls this for a real clash.
        /// </summary>
        internal static string MotivoChoque(Choque choque, string grupo) => choque.Clase switch
        {
            ClaseChoque.Vivo => $"Ya hay un renglón con ese nombre en el grupo {grupo}.",
            ClaseChoque.Marca => "Ese nombre lo guarda el sistema para un renglón que se movió de lugar; use otro nombre.",
            ClaseChoque.Rechazado => $"Ya hay un renglón apagado con ese nombre en el grupo {grupo}: vuélvalo a poner en el menú desde Gestión de vistas en vez de publicar otro.",
            _ => string.Empty
        };

        /// <summary>
        ///   Si la caja trabaja sin la central; en ese caso no se publica ni se
        ///   cambia nada (<see cref="TextoSinCentral"/>).
        /// </summary>
        internal static Func<bool> SinCentral = () => Sincronizacion.ConexionRouter.EnModoLocal
                            || Sincronizacion.SiempreLocalTienda.EstaBaseLoEs();

        /// <summary>
        /// Called before any connection opens in Guardar, CambiarActivo and Duplicar.
        /// </summary>
        private static void ExigirCentral()
        {
            if (SinCentral())
                throw new InvalidOperationException(TextoSinCentral);
        }

        /// <summary>
        /// Compared ignoring case against TYPE_NAME results in Columnas.
        /// </summary>
        private static readonly string[] TiposFecha = { "date", "datetime", "datetime2", "smalldatetime", "datetimeoffset" };

        /// <summary>
        /// Without a caller transaction, the connection is disposed as soon as f returns, so f must
        /// fully materialize its result (the ToList calls) before returning.
        /// </summary>
        private T ConConexion<T>(Func<SqlConnection, SqlTransaction?, T> f)
        {
            if (_trx != null) return f(_trx.Connection, _trx);
            using var cnn = _abrir();
            return f(cnn, null);
        }

        /// <summary>Una transacción propia o la del llamador. Los choques de llave única
        /// se devuelven como <see cref="PublicacionRechazadaException"/>.</summary>
        private T EnTransaccion<T>(Func<SqlConnection, SqlTransaction?, T> f)
        {
            try
            {
                // With the caller's transaction there is no commit or rollback here; unique-key
                // errors are still translated by the outer catch.
                if (_trx != null) return f(_trx.Connection, _trx);
                using var cnn = _abrir();
                // Commit happens only after f returns normally; any exception goes through the
                // rollback below.
                using var trx = cnn.BeginTransaction();
                try { var r = f(cnn, trx); trx.Commit(); return r; }
                catch
                {
                    // El throw original es el que vale: un fallo del ROLLBACK
                    // (conexión perdida a mitad) no puede tapar lo real.
                    try { trx.Rollback(); } catch (Exception) { }
                    throw;
                }
            }
            catch (SqlException ex) when (ErrorDeLlaveUnica(ex) is { } chocada)
            {
                // Catches SqlExceptions from f or from Commit, after the inner rollback has run,
                // and passes the server's message to TextoRechazoLlaveUnica.
                throw new PublicacionRechazadaException(PublicacionVista.TextoRechazoLlaveUnica(chocada.Message), ex);
            }
        }

        /// <summary>Toma el candado de aplicación del orden de las vistas dentro de la
        /// transacción; si otra caja lo tiene, se rechaza la operación.</summary>
        private static void TomarTurnoDelOrden(SqlConnection cnn, SqlTransaction? trx)
        {
            // The wait is the session's LOCK_TIMEOUT when it is between 0 and 10000 ms, otherwise
            // 10000. For example, the default of -1 (wait forever) becomes 10 s. Because the lock
            // is owned by the transaction, it is released at commit or rollback.
            const string SqlTurnoOrden = @"
DECLARE @espera int = CASE WHEN @@LOCK_TIMEOUT BETWEEN 0 AND 10000 THEN @@LOCK_TIMEOUT ELSE 10000 END;
DECLARE @r int;
EXEC @r = sp_getapplock @Resource = N'IxriZo.VistasPersonalizadas.Orden', @LockMode = N'Exclusive',
                        @LockOwner = N'Transaction', @LockTimeout = @espera;
SELECT @r;";
            using var cmd = new SqlCommand(SqlTurnoOrden, cnn, trx);
            // 30 s is above the longest lock wait of 10 s, so the lock timeout fires before the
            // command timeout.
            cmd.CommandTimeout = 30;
            int r;
            try { r = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
            catch (SqlException tope) when (tope.Number == 1222)
            { throw new PublicacionRechazadaException(TextoOtraPersona, tope); }
            // sp_getapplock returns a negative value when the lock was not granted.
            if (r < 0) throw new PublicacionRechazadaException(TextoOtraPersona);
        }

        /// <summary>El primer error 2601/2627 de la excepción, o null.</summary>
        private static SqlError? ErrorDeLlaveUnica(SqlException ex)
        {
            // 2601 and 2627 are SQL Server's duplicate key errors for a unique index and for a
            // unique or primary key constraint.
            foreach (SqlError e in ex.Errors)
                if (e.Number is 2601 or 2627) return e;
            return null;
        }

        private static List<string> NombresDeVistas(SqlConnection cnn, SqlTransaction? trx)
        {
            // Lists user views (is_ms_shipped = 0) in every schema. For example, Ventas in dbo
            // gives "Ventas", Ventas in schema rep gives "rep.Ventas", and a view named a.b in dbo
            // gives "[a.b]".
            using var cmd = new SqlCommand(@"
SELECT " + NombreDeVistaSql + @"
FROM sys.views v JOIN sys.schemas s ON s.schema_id = v.schema_id
WHERE v.is_ms_shipped = 0;", cnn, trx);
            var lista = new List<string>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) lista.Add(rd.GetString(0));
            return lista;
        }

        /// <summary>El nombre de la vista: las de `dbo` sin esquema, y con corchetes si
        /// el nombre trae un punto o un corchete.</summary>
        private const string NombreDeVistaSql = @"CASE
    WHEN CHARINDEX(N'.', s.name + v.name) + CHARINDEX(N'[', s.name + v.name) + CHARINDEX(N']', s.name + v.name) > 0
        THEN CASE WHEN s.name = N'dbo' THEN QUOTENAME(v.name) ELSE QUOTENAME(s.name) + N'.' + QUOTENAME(v.name) END
    WHEN s.name = N'dbo' THEN v.name
    ELSE s.name + N'.' + v.name END";

        /// <summary>
        /// For example, " [dbo].[Ventas] " gives "Ventas", and "rep.Ventas" stays as it is.
        /// </summary>
        private static string NombreSinDbo(string nombre)
        {
            // Every bracket is removed, not only the outer ones.
            var limpio = nombre.Trim().Replace("[", "").Replace("]", "");
            return limpio.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? limpio.Substring(4) : limpio;
        }

        /// <summary>Cita por identificador: sin los corchetes una columna con
        /// espacios o guiones rompe el INSERT.</summary>
        private static string Citar(string nombre) => "[" + nombre.Replace("]", "]]") + "]";

        /// <summary>
        /// For example, "  Ventas   del  día " gives "Ventas del día"; null or blank gives "".
        /// </summary>
        private static string Colapsar(string? s) => string.IsNullOrWhiteSpace(s)
            ? string.Empty
            : Regex.Replace(s.Trim(), @"\s+", " ");

        /// <summary>
        /// Blank or null gives null, so optional fields store NULL instead of empty strings;
        /// otherwise the value is trimmed.
        /// </summary>
        private static string? Vacio(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>Grupos y cajones de los renglones activos, agrupados por nombre
        /// normalizado y en el orden del menú.</summary>
        private static (IReadOnlyList<string> Grupos, IReadOnlyDictionary<string, IReadOnlyList<string>> CajonesPorGrupo) GruposYCajones(
            IReadOnlyList<IxriZo.Core.Vistas.RenglonMenu> renglones)
        {
            // Solo los activos nombran el grupo y suman a su lista de cajones.
            var activos = renglones.Where(r => r.Activo && !string.IsNullOrWhiteSpace(r.Modulo)).ToList();
            // El grupo toma nombre y posición del renglón de menor `orden_modulo`.
            var grupos = activos
                .GroupBy(r => PublicacionVista.Normalizar(r.Modulo))
                .Select(g =>
                {
                    // The row with the lowest orden_modulo, then the lowest id, names and places
                    // the group. For example, rows "ventas" at 5 and "Ventas" at 2 make the group
                    // "Ventas" at position 2.
                    var mayor = g.OrderBy(r => r.OrdenModulo ?? int.MaxValue).ThenBy(r => r.Id).First();
                    // Each drawer is represented by its row with the lowest orden_item (then id),
                    // and drawers are listed in that order under their collapsed spelling.
                    var cajones = g
                        .Where(r => !string.IsNullOrWhiteSpace(r.Subgrupo))
                        .GroupBy(r => PublicacionVista.Normalizar(r.Subgrupo))
                        .Select(c => c.OrderBy(r => r.OrdenItem ?? int.MaxValue).ThenBy(r => r.Id).First())
                        .OrderBy(r => r.OrdenItem ?? int.MaxValue).ThenBy(r => r.Id)
                        .Select(r => Colapsar(r.Subgrupo))
                        .ToList();
                    // A group with no orden_modulo gets int.MaxValue and sorts after all ordered
                    // groups, then by name.
                    return (Nombre: Colapsar(mayor.Modulo), Posicion: mayor.OrdenModulo ?? int.MaxValue, Cajones: (IReadOnlyList<string>)cajones);
                })
                .OrderBy(g => g.Posicion).ThenBy(g => g.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The normalizing comparer lets a lookup by any spelling that normalizes the same find
            // the group's drawers.
            var cajonesPorGrupo = new Dictionary<string, IReadOnlyList<string>>(
                new ComparadorNormalizado());
            foreach (var g in grupos) cajonesPorGrupo[g.Nombre] = g.Cajones;
            return (grupos.Select(g => g.Nombre).ToList(), cajonesPorGrupo);
        }

        /// <summary>
        /// A missing column is selected as a literal under its own name, such as "NULL AS
        /// subgrupo", so readers can still index it by name.
        /// </summary>
        private static string Opcional(Esquema e, string columna, string sinColumna = "NULL") => e.Tiene(columna) ? columna : sinColumna + " AS " + columna;

        /// <summary>El mismo armado de columnas en toda la clase.</summary>
        private static string ColumnasRenglonMenu(Esquema e) => $"id, modulo, {Opcional(e, "subgrupo")}, nombre_item, activo, orden_modulo, orden_item, nombre_vista, " +
                    $"formulario_consulta, {Opcional(e, "es_libre", "CAST(0 AS bit)")}, {Opcional(e, "creada_por")}";

        /// <summary>
        /// A NULL activo reads as false. The last flag is true when es_libre is set or creada_por
        /// has a value.
        /// </summary>
        private static IxriZo.Core.Vistas.RenglonMenu LeerRenglonMenu(SqlDataReader rd) => new(
            Convert.ToInt32(rd["id"], CultureInfo.InvariantCulture), rd["modulo"] as string ?? "",
            rd["subgrupo"] as string, rd["nombre_item"] as string ?? "",
            rd["activo"] != DBNull.Value && Convert.ToBoolean(rd["activo"], CultureInfo.InvariantCulture),
            rd["orden_modulo"] != DBNull.Value ? Convert.ToInt32(rd["orden_modulo"], CultureInfo.InvariantCulture) : null,
            rd["orden_item"] != DBNull.Value ? Convert.ToInt32(rd["orden_item"], CultureInfo.InvariantCulture) : null,
            rd["formulario_consulta"] as string, rd["nombre_vista"] as string,
            (rd["es_libre"] != DBNull.Value && Convert.ToBoolean(rd["es_libre"], CultureInfo.InvariantCulture))
                || rd["creada_por"] != DBNull.Value);

        /// <summary>Todas las filas del menú con su nombre de vista.</summary>
        private static List<PublicacionVistaService.Fila> LeerFilas(SqlConnection cnn, SqlTransaction? trx, Esquema e, bool conBloqueo)
        {
            // With conBloqueo the whole table is read under UPDLOCK, HOLDLOCK, holding the range
            // until the transaction ends.
            using var cmd = new SqlCommand($@"
SELECT {ColumnasRenglonMenu(e)}
FROM {Tabla}{(conBloqueo ? " WITH (UPDLOCK, HOLDLOCK)" : "")};", cnn, trx);
            var filas = new List<PublicacionVistaService.Fila>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var renglon = LeerRenglonMenu(rd);
                // The view name is stored on Fila as well as inside the row.
                filas.Add(new PublicacionVistaService.Fila(renglon, renglon.NombreVista));
            }
            return filas;
        }

        /// <summary>
        /// Matches group and name exactly in SQL under the column's collation, not with Normalizar.
        /// The range lock makes a concurrent insert of the same pair wait.
        /// </summary>
        private static List<IxriZo.Core.Vistas.RenglonMenu> LeerClave(SqlConnection cnn, SqlTransaction? trx, Esquema e, string modulo, string nombre)
        {
            using var cmd = new SqlCommand($@"
SELECT {ColumnasRenglonMenu(e)}
FROM {Tabla} WITH (UPDLOCK, HOLDLOCK)
WHERE modulo = @m AND nombre_item = @n;", cnn, trx);
            cmd.Parameters.AddWithValue("@m", modulo);
            cmd.Parameters.AddWithValue("@n", nombre);
            var lista = new List<IxriZo.Core.Vistas.RenglonMenu>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) lista.Add(LeerRenglonMenu(rd));
            return lista;
        }

        /// <summary>Si el renglón es una marca (lápida). Cuando lo es por tener un
        /// equivalente vivo en el menú, lo devuelve en <paramref name="equivalente"/>.</summary>
        private static bool EsMarca(SqlConnection cnn, SqlTransaction? trx, Esquema e, Renglon r, out IxriZo.Core.Vistas.RenglonMenu? equivalente)
        {
            // First the shape test on activo and the orders. Otherwise an active row or one
            // created by a user is never a tombstone, and the remaining rows are compared against
            // the whole table.
            equivalente = null;
            var renglon = r.ComoRenglonMenu();
            if (PublicacionVista.EsLapida(renglon.Activo, renglon.OrdenModulo, renglon.OrdenItem)) return true;
            if (renglon.Activo || renglon.DeUsuario) return false;
            var todos = LeerFilas(cnn, trx, e, conBloqueo: false).Select(f => f.R).ToList();
            if (!PublicacionVista.EsMarca(renglon, todos)) return false;
            equivalente = PublicacionVista.EquivalenteVivo(renglon, todos);
            return true;
        }

        /// <summary>El renglón completo por id, o null.</summary>
        private static Renglon? LeerRenglon(SqlConnection cnn, SqlTransaction? trx, Esquema e, int id, bool conBloqueo)
        {
            // A NULL bit reads as false and a NULL integer as null.
            static bool Bit(object o) => o != DBNull.Value && Convert.ToBoolean(o, CultureInfo.InvariantCulture);
            static int? Ent(object o) => o != DBNull.Value ? Convert.ToInt32(o, CultureInfo.InvariantCulture) : null;
            // Optional columns missing from the schema come back as literals, so the reads below
            // work on any table shape.
            using var cmd = new SqlCommand($@"
SELECT id, modulo, {Opcional(e, "subgrupo")}, nombre_item, nombre_vista, {Opcional(e, "icono")}, {Opcional(e, "permiso")},
       {Opcional(e, "usuario_asignado")}, {Opcional(e, "filtra_tienda", "CAST(0 AS bit)")}, {Opcional(e, "filtros_fijos")},
       {Opcional(e, "controles_ui")}, {Opcional(e, "clave")}, formulario_consulta, formulario_edicion, tipo_consulta,
       activo, orden_modulo, orden_item, {Opcional(e, "es_libre", "CAST(0 AS bit)")}, {Opcional(e, "creada_por")}
FROM {Tabla}{(conBloqueo ? " WITH (UPDLOCK, HOLDLOCK)" : "")}
WHERE id = @id;", cnn, trx);
            cmd.Parameters.AddWithValue("@id", id);
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return null;
            // The id comes from the argument, not the reader; a NULL tipo_consulta reads as
            // "CONSULTA".
            var ficha = new FichaVista(id, rd["modulo"] as string ?? "", rd["subgrupo"] as string, rd["nombre_item"] as string ?? "",
                rd["nombre_vista"] as string ?? "", rd["icono"] as string, rd["permiso"] as string,
                Ent(rd["usuario_asignado"]), Bit(rd["filtra_tienda"]), rd["filtros_fijos"] as string,
                rd["controles_ui"] as string, rd["clave"] as string, rd["formulario_consulta"] as string,
                rd["formulario_edicion"] as string, rd["tipo_consulta"] as string ?? "CONSULTA", null, Bit(rd["activo"]));
            return new Renglon(ficha, Ent(rd["orden_modulo"]), Ent(rd["orden_item"]), Bit(rd["es_libre"]), Ent(rd["creada_por"]));
        }

        /// <summary>Si otro renglón (distinto de <paramref name="idPropio"/>) ya usa la clave.</summary>
        private static bool ClaveOcupada(SqlConnection cnn, SqlTransaction? trx, string clave, int? idPropio)
        {
            // HOLDLOCK keeps the range for this key value locked, so another transaction can't
            // insert the same key before this one ends.
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.VistasPersonalizadas WITH (UPDLOCK, HOLDLOCK) WHERE clave = @k AND id <> @id;", cnn, trx);
            cmd.Parameters.AddWithValue("@k", clave);
            // -1 is used in place of a missing own id.
            cmd.Parameters.AddWithValue("@id", idPropio ?? -1);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }

        private static string ClaveLibre(SqlConnection cnn, SqlTransaction? trx, Esquema e, string grupo, string nombre, int? idPropio)
        {
            var basico = Helpers.VistasClaveHelper.GenerarClave(grupo, nombre);
            // 60 is used when the column has no character length.
            var maximo = e.Largo("clave") ?? 60;
            for (int i = 1; i < 1000; i++)
            {
                var sufijo = i == 1 ? "" : "_" + i.ToString(CultureInfo.InvariantCulture);
                // For example, with maximo 60, a 60-character base and i = 2, the base is cut to
                // 58 characters, trailing underscores are trimmed, and "_2" is added.
                var candidata = (basico.Length + sufijo.Length > maximo ? basico.Substring(0, maximo - sufijo.Length).TrimEnd('_') : basico) + sufijo;
                if (!ClaveOcupada(cnn, trx, candidata, idPropio)) return candidata;
            }
            // Reached after 999 taken candidates.
            throw new PublicacionRechazadaException("No se encontró una clave libre para el renglón; escriba una en «Opciones avanzadas».");
        }

        /// <summary>
        /// A column, its parameter name and the value to send.
        /// </summary>
        private sealed record ValorColumna(string Columna, string Parametro, object? Dato);

        /// <summary>
        /// Required columns come first; optional ones are added only when the schema has them.
        /// </summary>
        private static List<ValorColumna> Valores(Esquema e, FichaVista f, int ordenModulo, int ordenItem)
        {
            var lista = new List<ValorColumna>
            {
                new("modulo", "@modulo", f.Modulo),
                new("nombre_item", "@nombre_item", f.NombreItem),
                new("nombre_vista", "@nombre_vista", f.NombreVista),
                new("tipo_consulta", "@tipo_consulta", f.TipoConsulta),
                new("formulario_consulta", "@formulario_consulta", f.FormularioConsulta),
                new("formulario_edicion", "@formulario_edicion", f.FormularioEdicion),
                new("orden_modulo", "@orden_modulo", ordenModulo),
                new("orden_item", "@orden_item", ordenItem),
                new("activo", "@activo", f.Activo),
            };
            void Anadir(string col, object? v) { if (e.Tiene(col)) lista.Add(new(col, "@" + col, v)); }
            Anadir("subgrupo", f.Subgrupo);
            Anadir("icono", f.Icono);
            Anadir("permiso", f.Permiso);
            Anadir("usuario_asignado", f.UsuarioAsignado);
            Anadir("filtra_tienda", f.FiltraTienda);
            Anadir("filtros_fijos", f.FiltrosFijos);
            Anadir("controles_ui", f.ControlesUi);
            Anadir("clave", f.Clave);
            // creada_por gets the current user on every insert and update through Guardar, when
            // the column exists.
            Anadir("creada_por", Program.UsuarioActual?.IdUsuario);
            return lista;
        }

        /// <summary>El aviso de lo que cambió, con las etiquetas con que el menú les
        /// habla al encargado; vacío = no cambió nada.</summary>
        private static string Cambios(Renglon viejo, FichaVista nuevo, int ordenModulo, int ordenItem, Esquema e)
        {
            var v = viejo.Ficha;
            var partes = new List<string>();
            // Compares invariant text and records "Etiqueta: «antes» → «después»" only on a
            // difference; aplica is false for columns the table lacks.
            void T(string etiqueta, object? antes, object? despues, bool aplica = true)
            {
                if (!aplica) return;
                var a = Texto(antes);
                var d = Texto(despues);
                if (!string.Equals(a, d, StringComparison.Ordinal)) partes.Add($"{etiqueta}: «{a}» → «{d}»");
            }
            T("Grupo", v.Modulo, nuevo.Modulo);
            // Old values go through Vacio so a stored "" and a new null compare as equal.
            T("Cajón", Vacio(v.Subgrupo), nuevo.Subgrupo, e.Tiene("subgrupo"));
            T("Nombre", v.NombreItem, nuevo.NombreItem);
            T("Vista", v.NombreVista, nuevo.NombreVista);
            T("Icono", Vacio(v.Icono), nuevo.Icono, e.Tiene("icono"));
            T("Permiso", Vacio(v.Permiso), nuevo.Permiso, e.Tiene("permiso"));
            T("Quién la ve (usuario)", v.UsuarioAsignado, nuevo.UsuarioAsignado, e.Tiene("usuario_asignado"));
            T("Filtra por tienda", v.FiltraTienda ? "sí" : "no", nuevo.FiltraTienda ? "sí" : "no", e.Tiene("filtra_tienda"));
            T("Filtros fijos", Vacio(v.FiltrosFijos), nuevo.FiltrosFijos, e.Tiene("filtros_fijos"));
            T("Filtros y herramientas", Vacio(v.ControlesUi), nuevo.ControlesUi, e.Tiene("controles_ui"));
            T("Clave", Vacio(v.Clave), nuevo.Clave, e.Tiene("clave"));
            T("Pantalla de consulta", Vacio(v.FormularioConsulta), nuevo.FormularioConsulta);
            T("Pantalla de edición", Vacio(v.FormularioEdicion), nuevo.FormularioEdicion);
            T("Tipo de consulta", v.TipoConsulta, nuevo.TipoConsulta);
            // Compared as text: a null old position and a new 3 give "" against "3", which counts
            // as a change.
            T("Orden del grupo", viejo.OrdenModulo, ordenModulo);
            T("Posición", viejo.OrdenItem, ordenItem);
            T("En el menú", v.Activo ? "sí" : "no", nuevo.Activo ? "sí" : "no");
            return string.Join("; ", partes);
        }

        /// <summary>
        /// Numbers format with the invariant culture; null gives "".
        /// </summary>
        private static string Texto(object? o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "";

        /// <summary>Compara nombres de grupo por su forma normalizada.</summary>
        private sealed class ComparadorNormalizado : IEqualityComparer<string>
        {
            /// <summary>
            /// Two names are equal when their normalized forms are equal, matching how Guardar
            /// resolves groups.
            /// </summary>
            public bool Equals(string? x, string? y) => PublicacionVista.Normalizar(x) == PublicacionVista.Normalizar(y);

            /// <summary>
            /// The hash uses the same normalized form, so it stays consistent with Equals.
            /// </summary>
            public int GetHashCode(string obj) => PublicacionVista.Normalizar(obj).GetHashCode(StringComparison.Ordinal);
        }

        /// <summary>
        /// One menu row plus its view name.
        /// </summary>
        private sealed record Fila(IxriZo.Core.Vistas.RenglonMenu R, string? NombreVista);

        /// <summary>Un renglón leído de la tabla, con su posición y su origen.</summary>
        private sealed record Renglon(FichaVista Ficha, int? OrdenModulo, int? OrdenItem, bool EsLibre, int? CreadaPor)
        {
            /// <summary>
            /// A missing Id becomes 0; the last flag combines EsLibre with a non-null CreadaPor,
            /// the same way LeerRenglonMenu does.
            /// </summary>
            public IxriZo.Core.Vistas.RenglonMenu ComoRenglonMenu()
                => new(Ficha.Id.GetValueOrDefault(), Ficha.Modulo, Ficha.Subgrupo, Ficha.NombreItem, Ficha.Activo,
                    OrdenModulo, OrdenItem, Ficha.FormularioConsulta, Ficha.NombreVista, EsLibre || CreadaPor is not null);
        }

        /// <summary>Las columnas de la tabla del menú, con su largo máximo y cuáles se
        /// pueden copiar.</summary>
        private sealed class Esquema
        {
            /// <summary>
            /// Every column of the table is a key; its value is the character length, or null for
            /// non-text or MAX columns. Existe depends on this count.
            /// </summary>
            private readonly Dictionary<string, int?> _largos = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Columns a row copy may write, in column order.
            /// </summary>
            private readonly List<string> _copiables = new();

            /// <summary>Si la tabla existe.</summary>
            public bool Existe => _largos.Count > 0;

            /// <summary>
            /// Rows are addressed by id everywhere, so without it the table counts as the old
            /// shape.
            /// </summary>
            public bool TieneId => Tiene("id");

            public IReadOnlyList<string> Copiables => _copiables;

            public bool Tiene(string columna) => _largos.ContainsKey(columna);

            /// <summary>El largo máximo en caracteres, o null si no tiene o es MAX.</summary>
            public int? Largo(string columna) => _largos.TryGetValue(columna, out var l) ? l : null;

            /// <summary>
            /// A missing table gives no rows, so Existe is false.
            /// </summary>
            public static Esquema Leer(SqlConnection cnn, SqlTransaction? trx)
            {
                var e = new Esquema();
                using var cmd = new SqlCommand(@"
SELECT c.name, TYPE_NAME(c.system_type_id), c.max_length, c.is_identity, c.is_computed
FROM sys.columns c
WHERE c.object_id = OBJECT_ID(N'dbo.VistasPersonalizadas')
ORDER BY c.column_id;", cnn, trx);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    var nombre = rd.GetString(0);
                    var tipo = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    var largo = rd.GetInt16(2); // en bytes: nvarchar es de dos bytes y -1 es MAX
                    var identidad = rd.GetBoolean(3);
                    var calculada = rd.GetBoolean(4);
                    // For example, nvarchar(100) has max_length 200 and gives 100, varchar(100)
                    // gives 100, nvarchar(max) has -1 and gives null, and int gives null.
                    e._largos[nombre] = largo < 0 ? (int?)null
                        : tipo is "nvarchar" or "nchar" ? largo / 2
                        : tipo is "varchar" or "char" ? largo
                        : (int?)null;
                    // Identity, computed and timestamp columns can't be written, and
                    // fecha_creacion is left out so a copy doesn't carry the source row's value.
                    if (!identidad && !calculada && tipo != "timestamp"
                        && !nombre.Equals("fecha_creacion", StringComparison.OrdinalIgnoreCase))
                        e._copiables.Add(nombre);
                }
                return e;
            }

            /// <summary>
            /// The table is checked before id, so a missing table gets its own message.
            /// </summary>
            public void ExigirEscribible()
            {
                if (!Existe) throw new PublicacionRechazadaException("La base no tiene la tabla del menú (VistasPersonalizadas).");
                if (!TieneId) throw new PublicacionRechazadaException(TextoMenuAntiguo);
            }

            /// <summary>Rechaza un valor más largo que la columna, nombrándolo con
            /// <paramref name="etiqueta"/>.</summary>
            public void ExigirLargo(string columna, string? valor, string etiqueta)
            {
                // A null value and a column with no known length both pass.
                if (valor == null) return;
                if (Largo(columna) is { } max && valor.Length > max)
                    throw new PublicacionRechazadaException($"{etiqueta} no puede pasar de {max} caracteres.");
            }
        }
    }
}
