/*
 * Keeps the traceability data of articles in SQL Server: each article's control configuration, one
 * global expiry configuration, lots with their balances and movement journal, and serial numbers
 * with their sale and warranty state. The async methods open their own connection through
 * SqlConnectionFactory and run the blocking ADO.NET calls inside Task.Run. The overloads that take
 * a SqlConnection and a SqlTransaction run inside a caller's transaction, and the async lot
 * methods wrap them with commit or rollback. Lot entries and exits lock the lot row with UPDLOCK,
 * write the new balance and then append a MovimientosLote row through InsertarMovimientoLote. Two
 * static per-database caches record whether optional columns exist, and the INSERTs are shaped to
 * match.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Core.Datos;
using IxriZo.Core.Franquicias;
using IxriZo.Core.Inventario;
namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// The class has no instance fields. Its only shared state is the two static dictionaries near
    /// the end, which every instance and thread uses, so they are concurrent dictionaries keyed by
    /// server and database.
    /// </summary>
    public sealed class TrazabilidadService
    {
        // ─── Configuración de trazabilidad por artículo ───────────
        public async Task<TrazabilidadConfig?> ObtenerConfigAsync(int idArticulo)
        {
            // Returns null when the article has no TrazabilidadConfig row. Because of the LEFT
            // JOIN, a configuration whose article row is gone is still returned, with an empty key
            // and name. If several rows share the IdArticulo, only the first one read is returned.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sql = """
                    SELECT tc.IdConfig, tc.IdArticulo, tc.TipoControl, tc.Activo,
                           tc.DiasAlertaProximo, tc.DiasAlertaCritico,
                           tc.ControlSaldo, tc.MesesGarantia,
                           tc.RequerirSerieEntrada, tc.RequerirSerieSalida, tc.ControlGarantia,
                           tc.FechaAlta, tc.UsuarioAlta,
                           ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo
                    FROM TrazabilidadConfig tc
                    LEFT JOIN Articulos a ON a.IdArticulo = tc.IdArticulo
                    WHERE tc.IdArticulo = @Id
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", idArticulo);
                using var r = cmd.ExecuteReader();
                // LeerConfig reads by ordinal, so this SELECT list must keep its order.
                // ObtenerArticulosConConfigAsync uses the same list for the same reason.
                if (r.Read()) return LeerConfig(r);
                return null;
            });
        }

        /// <summary>
        /// One MERGE statement updates or inserts, keyed on IdArticulo. The update branch leaves
        /// FechaAlta and UsuarioAlta alone, so a saved configuration keeps its creation data. The
        /// insert time is SQL text from HorarioSistema.SqlAhora() placed in the statement, not a
        /// parameter.
        /// </summary>
        public async Task GuardarConfigAsync(TrazabilidadConfig cfg)
        {
            await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();

                // Upsert simple: si existe actualiza, si no inserta
                var sql = $"""
                    MERGE TrazabilidadConfig AS T
                    USING (SELECT @IdArticulo AS IdArticulo) AS S ON T.IdArticulo = S.IdArticulo
                    WHEN MATCHED THEN UPDATE SET
                        TipoControl          = @TipoControl,
                        Activo               = @Activo,
                        DiasAlertaProximo    = @DiasAlertaProximo,
                        DiasAlertaCritico    = @DiasAlertaCritico,
                        ControlSaldo         = @ControlSaldo,
                        MesesGarantia        = @MesesGarantia,
                        RequerirSerieEntrada = @RequerirSerieEntrada,
                        RequerirSerieSalida  = @RequerirSerieSalida,
                        ControlGarantia      = @ControlGarantia
                    WHEN NOT MATCHED THEN INSERT
                        (IdArticulo, TipoControl, Activo,
                         DiasAlertaProximo, DiasAlertaCritico,
                         ControlSaldo, MesesGarantia,
                         RequerirSerieEntrada, RequerirSerieSalida, ControlGarantia,
                         FechaAlta, UsuarioAlta)
                    VALUES
                        (@IdArticulo, @TipoControl, @Activo,
                         @DiasAlertaProximo, @DiasAlertaCritico,
                         @ControlSaldo, @MesesGarantia,
                         @RequerirSerieEntrada, @RequerirSerieSalida, @ControlGarantia,
                         {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, @UsuarioAlta);
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdArticulo",          cfg.IdArticulo);
                // The enum is stored by name in upper case. For example, Lote is written as
                // 'LOTE', which LeerConfig maps back to Lote, and Ninguno is written as 'NINGUNO',
                // which RequiereTrazabilidadAsync excludes.
                cmd.Parameters.AddWithValue("@TipoControl",         cfg.TipoControl.ToString().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@Activo",              cfg.Activo);
                cmd.Parameters.AddWithValue("@DiasAlertaProximo",   cfg.DiasAlertaProximo);
                cmd.Parameters.AddWithValue("@DiasAlertaCritico",   cfg.DiasAlertaCritico);
                cmd.Parameters.AddWithValue("@ControlSaldo",        cfg.ControlSaldo);
                // The property MesesGarantiaDefault goes to the column MesesGarantia, and
                // LeerConfig reads it back into the same property.
                cmd.Parameters.AddWithValue("@MesesGarantia",       cfg.MesesGarantiaDefault);
                cmd.Parameters.AddWithValue("@RequerirSerieEntrada",cfg.RequerirSerieEntrada);
                cmd.Parameters.AddWithValue("@RequerirSerieSalida", cfg.RequerirSerieSalida);
                cmd.Parameters.AddWithValue("@ControlGarantia",     cfg.ControlGarantia);
                // UsuarioAlta is used only by the insert branch. A null user is sent as DBNull.
                cmd.Parameters.AddWithValue("@UsuarioAlta",         (object?)cfg.UsuarioAlta ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Counts matching rows, so a missing configuration, an inactive one and one stored as
        /// 'NINGUNO' all give false. Any other stored TipoControl text with Activo = 1 gives true.
        /// </summary>
        public async Task<bool> RequiereTrazabilidadAsync(int idArticulo)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sql = """
                    SELECT COUNT(1) FROM TrazabilidadConfig
                    WHERE IdArticulo = @Id AND Activo = 1 AND TipoControl <> 'NINGUNO'
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", idArticulo);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            });
        }

        /// <summary>
        /// Reads the row with the lowest IdConfig. An empty table gives a new
        /// ConfiguracionCaducidad with whatever defaults that type sets, so callers get an object
        /// in both cases.
        /// </summary>
        public async Task<ConfiguracionCaducidad> ObtenerConfigCaducidadAsync()
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sql = """
                    SELECT TOP 1 IdConfig, Nombre, DiasAlertaVerde, DiasAlertaAmarillo,
                                 DiasAlertaRojo, AplicaGlobal, FechaAlta
                    FROM ConfiguracionCaducidad ORDER BY IdConfig
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                using var r = cmd.ExecuteReader();
                // The ordinals below follow the SELECT list above. FechaAlta is read directly, so
                // the column is expected to hold a value.
                if (!r.Read()) return new ConfiguracionCaducidad();
                return new ConfiguracionCaducidad
                {
                    IdConfig           = r.GetInt32(0),
                    Nombre             = r.GetString(1),
                    DiasAlertaVerde    = r.GetInt32(2),
                    DiasAlertaAmarillo = r.GetInt32(3),
                    DiasAlertaRojo     = r.GetInt32(4),
                    AplicaGlobal       = r.GetBoolean(5),
                    FechaAlta          = r.GetDateTime(6)
                };
            });
        }

        /// <summary>
        /// IdConfig 0 selects the INSERT, and any other value updates that row. The generated id is
        /// not read back, so the object passed in still holds 0 after an insert. Reload it through
        /// ObtenerConfigCaducidadAsync to get the stored id before saving again.
        /// </summary>
        public async Task GuardarConfigCaducidadAsync(ConfiguracionCaducidad cfg)
        {
            await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                if (cfg.IdConfig == 0)
                {
                    const string ins = """
                        INSERT INTO ConfiguracionCaducidad
                            (Nombre, DiasAlertaVerde, DiasAlertaAmarillo, DiasAlertaRojo, AplicaGlobal)
                        VALUES (@Nombre, @Verde, @Amarillo, @Rojo, @Global)
                        """;
                    using var cmd = new SqlCommand(ins, cnn);
                    cmd.Parameters.AddWithValue("@Nombre",   cfg.Nombre);
                    cmd.Parameters.AddWithValue("@Verde",    cfg.DiasAlertaVerde);
                    cmd.Parameters.AddWithValue("@Amarillo", cfg.DiasAlertaAmarillo);
                    cmd.Parameters.AddWithValue("@Rojo",     cfg.DiasAlertaRojo);
                    cmd.Parameters.AddWithValue("@Global",   cfg.AplicaGlobal);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // An IdConfig that matches no row updates nothing and raises no error.
                    const string upd = """
                        UPDATE ConfiguracionCaducidad SET
                            Nombre=@Nombre, DiasAlertaVerde=@Verde,
                            DiasAlertaAmarillo=@Amarillo, DiasAlertaRojo=@Rojo,
                            AplicaGlobal=@Global
                        WHERE IdConfig=@Id
                        """;
                    using var cmd = new SqlCommand(upd, cnn);
                    cmd.Parameters.AddWithValue("@Id",       cfg.IdConfig);
                    cmd.Parameters.AddWithValue("@Nombre",   cfg.Nombre);
                    cmd.Parameters.AddWithValue("@Verde",    cfg.DiasAlertaVerde);
                    cmd.Parameters.AddWithValue("@Amarillo", cfg.DiasAlertaAmarillo);
                    cmd.Parameters.AddWithValue("@Rojo",     cfg.DiasAlertaRojo);
                    cmd.Parameters.AddWithValue("@Global",   cfg.AplicaGlobal);
                    cmd.ExecuteNonQuery();
                }
            });
        }

        // ─── Lote: crear o sumar ──────────────────────────────────
        public async Task<int> RegistrarEntradaLoteAsync(EntradaLoteDto dto)
        {
            // Wraps RegistrarEntradaLote in its own connection and transaction. Any exception
            // rolls back both the lot change and its movement row, then is rethrown. The result is
            // the id of the lot that received the quantity, whether that lot was new or already
            // existed.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var tx  = cnn.BeginTransaction();
                try
                {
                    var idLote = RegistrarEntradaLote(cnn, tx, dto);
                    tx.Commit();
                    return idLote;
                }
                catch { tx.Rollback(); throw; }
            });
        }

        // Overload que reutiliza una transacción existente — para PuntoDeVenta
        // RECIBIR CONFIRMADO y cualquier flujo que ya tiene su propia transacción.
        //
        // REGLA DE ORO: si el lote existe y CADUCÓ sigue siendo el mismo lote —
        // se SUMA a su saldo, no se vuelve a crear. Antes se creaba otro lote con
        // "-2" y el duplicado quedaba sin caducidad, así que el sistema volvía a
        // decir que el producto estaba bueno: era el agujero por el que pasaba la
        // auditoría.
        public int RegistrarEntradaLote(SqlConnection cnn, SqlTransaction tx, EntradaLoteDto dto)
        {
            // Una entrada EN CERO no es una entrada: el renglón se había capturado
            // vacío y se volvía un saldo en cero. Si lo que se recibe es mercancía,
            // tiene cantidad.
            if (dto.Cantidad <= 0m)
                throw new InvalidOperationException("La entrada del lote \"" + dto.NumeroLote +
                    "\" no trae cantidad.");

            // The lookup below fills these two values. idLoteExistente stays 0 when no lot
            // matches, and that sends the code to the insert path further down.
            int idLoteExistente = 0;
            decimal saldoAnterior = 0m;
            {
                // The match ignores case and surrounding spaces in NumeroLote and Almacen, so '
                // l-01 ' and 'L-01' count as the same lot. UPDLOCK holds a found row until the
                // transaction ends, so a concurrent entry for that lot waits here instead of
                // reading the same old balance. The inner block closes the reader before the
                // UPDATE or INSERT runs on the same connection.
                const string sqlBuscar = """
                    SELECT IdLote, CantidadActual FROM Lotes WITH (UPDLOCK, ROWLOCK)
                    WHERE IdArticulo = @Art
                      AND UPPER(LTRIM(RTRIM(NumeroLote))) = UPPER(LTRIM(RTRIM(@Lote)))
                      AND UPPER(LTRIM(RTRIM(Almacen)))    = UPPER(LTRIM(RTRIM(@Alm)))
                    """;
                using var busca = new SqlCommand(sqlBuscar, cnn, tx);
                busca.Parameters.AddWithValue("@Art",  dto.IdArticulo);
                busca.Parameters.AddWithValue("@Lote", dto.NumeroLote);
                busca.Parameters.AddWithValue("@Alm",  dto.Almacen);
                using var r = busca.ExecuteReader();
                // When more than one row matches, the first row returned is used.
                if (r.Read()) { idLoteExistente = r.GetInt32(0); saldoAnterior = r.GetDecimal(1); }
            }

            // An existing lot is topped up whatever its state or expiry. On this path the DTO's
            // FechaCaducidad, Tono, Ancho, IdAlmacen and IdProveedor are not written. Only the
            // quantity is added and the state is adjusted.
            if (idLoteExistente > 0)
            {
                // Una PIEZA es una sola: si el número ya está dado de alta en ese
                // almacén, NO entra. Las telas de corrida son lotes distintos: no chocan.
                if (dto.EsPiezaUnica)
                    throw new InvalidOperationException(
                        $"Ya existe la pieza \"{dto.NumeroLote.Trim()}\" de este artículo en el almacén " +
                        $"\"{dto.Almacen.Trim()}\" (le quedan {saldoAnterior:N2}). Una pieza es una sola: " +
                        "capture otro número para la que está llegando.");

                // This sum is the value written, not an increment in SQL. It relies on the
                // UPDLOCK taken by the lookup to keep the read and the write consistent.
                var saldoNuevo = saldoAnterior + dto.Cantidad;
                // El saldo se suma, pero la CADUCIDAD no es un cálculo: es una lectura.
                // El lote viejo conserva la suya.
                const string sqlUpdate = """
                    UPDATE Lotes SET CantidadActual = @Nuevo,
                           Estado = CASE WHEN Estado IN ('CADUCADO','BLOQUEADO') THEN Estado ELSE 'ACTIVO' END
                    WHERE IdLote = @Id
                    """;
                // Example: a lot at 12.50 that receives 3 ends at 15.50. A CADUCADO or BLOQUEADO
                // lot keeps its state. An AGOTADO lot at 0 that receives 5 goes back to ACTIVO
                // with 5.
                using var upd = new SqlCommand(sqlUpdate, cnn, tx);
                upd.Parameters.AddWithValue("@Nuevo", saldoNuevo);
                upd.Parameters.AddWithValue("@Id",    idLoteExistente);
                upd.ExecuteNonQuery();

                // The movement records the received quantity and both balances read under the
                // lock. For the example above it is ENTRADA 3, from 12.50 to 15.50.
                InsertarMovimientoLote(tx, idLoteExistente, dto.IdArticulo, "ENTRADA",
                    dto.Cantidad, saldoAnterior, saldoNuevo, dto.TipoDocumento, dto.IdDocumento,
                    dto.Usuario, dto.Observaciones);

                return idLoteExistente;
            }

            // Lote nuevo. La fecha que no cabe en SQL no se guarda — ver
            // CaducidadCapturada, donde está el motivo.
            if (dto.FechaCaducidad is { } fcNueva && !CaducidadCapturada.CabeEnSql(fcNueva))
                throw new InvalidOperationException(
                    CaducidadCapturada.MensajeNoCabeEnSql(dto.NumeroLote, fcNueva));

            // Tonos, ancho y almacén como COLUMNAS, solo si la base las trae —
            // ver LotesTienenColumnasDeTela.
            var conTela = LotesTienenColumnasDeTela(cnn, tx);
            // When the fabric columns exist, the column list and the value list each gain three
            // entries in the same order. Without them, the DTO's Tono, Ancho and IdAlmacen are not
            // stored at all.
            var columnasTela = conTela ? ", Tono, Ancho, IdAlmacen" : string.Empty;
            var valoresTela  = conTela ? ", @Tono, @Ancho, @IdAlm" : string.Empty;

            // OUTPUT INSERTED.IdLote returns the new identity from the same statement, and
            // ExecuteScalar reads it. CantidadInicial and CantidadActual both start at the
            // received quantity, and the state starts as ACTIVO.
            var sql = $"""
                INSERT INTO Lotes
                    (IdArticulo, NumeroLote, FechaEntrada, FechaCaducidad,
                     CantidadInicial, CantidadActual, Almacen, IdProveedor,
                     Estado, Observaciones, UsuarioAlta{columnasTela})
                OUTPUT INSERTED.IdLote
                VALUES
                    (@Art, @Lote, @FEnt, @FCad,
                     @Cant, @Cant, @Alm, @Prov,
                     'ACTIVO', @Obs, @Usr{valoresTela})
                """;

            int idLote;
            using (var cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@Art",  dto.IdArticulo);
                // The number is stored trimmed and upper-cased and the warehouse is stored
                // trimmed. This fits the trimmed, upper-cased comparison the lookup uses, so a
                // later entry with different spacing or case finds this lot.
                cmd.Parameters.AddWithValue("@Lote", dto.NumeroLote.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@FEnt", dto.FechaEntrada);
                // A lot without an expiry date gets NULL in FechaCaducidad.
                cmd.Parameters.AddWithValue("@FCad", (object?)dto.FechaCaducidad ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Cant", dto.Cantidad);
                cmd.Parameters.AddWithValue("@Alm",  dto.Almacen.Trim());
                cmd.Parameters.AddWithValue("@Prov", (object?)dto.IdProveedor ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Obs",  (object?)dto.Observaciones ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Usr",  (object?)dto.Usuario ?? DBNull.Value);
                if (conTela)
                {
                    // A blank tone is stored as NULL rather than an empty string. So is a width of
                    // zero or less, instead of 0. A null IdAlmacen is stored as NULL too.
                    var tono = (dto.Tono ?? string.Empty).Trim();
                    cmd.Parameters.AddWithValue("@Tono",  tono.Length > 0 ? (object)tono : DBNull.Value);
                    cmd.Parameters.AddWithValue("@Ancho", dto.Ancho > 0m ? (object)dto.Ancho : DBNull.Value);
                    cmd.Parameters.AddWithValue("@IdAlm", (object?)dto.IdAlmacen ?? DBNull.Value);
                }
                idLote = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // A new lot's movement goes from 0 to the full quantity, for example ENTRADA 40 with
            // balances 0 and 40.
            InsertarMovimientoLote(tx, idLote, dto.IdArticulo, "ENTRADA",
                dto.Cantidad, 0m, dto.Cantidad, dto.TipoDocumento, dto.IdDocumento,
                dto.Usuario, dto.Observaciones);

            return idLote;
        }

        // ¿La base de datos trae las columnas de la tela (Lotes.Tono/Ancho/IdAlmacen)?
        // Se pregunta a la base y se recuerda POR BASE — mismo patrón que los
        // autorizantes. Sin ellas no se intenta escribir la tela como columna.
        // Se recuerda únicamente cuando las columnas sí están. Un "todavía no" no
        // se recuerda: el despliegue que agrega las columnas puede llegar después
        // y se toma sin reiniciar.
        internal static bool LotesTienenColumnasDeTela(SqlConnection cnn, SqlTransaction tx)
        {
            // The key joins the server and the database name, so several databases used by one
            // process each get their own answer.
            var llave = $"{cnn.DataSource}|{cnn.Database}";
            if (_telaPorBase.TryGetValue(llave, out var ya) && ya) return true;
            try
            {
                // COL_LENGTH gives NULL for a missing column. The query returns 1 only when all
                // three columns exist, so a schema that has only Tono still counts as having no
                // fabric columns.
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Lotes','Tono') IS NULL " +
                    "         OR COL_LENGTH('dbo.Lotes','Ancho') IS NULL " +
                    "         OR COL_LENGTH('dbo.Lotes','IdAlmacen') IS NULL THEN 0 ELSE 1 END;",
                    cnn, tx);
                var v = cmd.ExecuteScalar();
                // A null or DBNull scalar counts as absent rather than failing in Convert.
                var ok = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
                if (ok) _telaPorBase[llave] = true;
                return ok;
            }
            catch (Exception ex)
            {
                // A failed probe is logged at debug level and treated as "no columns". Since false
                // is never cached, the next entry asks the database again.
                AppLogger.Debug($"[TrazabilidadService] columnas de tela: {ex.Message}");
                return false;
            }
        }

        // ─── Lote: registrar salida (VENTA/MERMA/etc) ────────────
        public async Task RegistrarSalidaLoteAsync(SalidaLoteDto dto)
        {
            // Same wrapper shape as RegistrarEntradaLoteAsync: one connection and one transaction
            // per exit, and rollback and rethrow on any exception.
            await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var tx  = cnn.BeginTransaction();
                try
                {
                    RegistrarSalidaLote(cnn, tx, dto);
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            });
        }

        /// <summary>
        /// Takes dto.Cantidad out of one lot inside the caller's transaction and throws
        /// InvalidOperationException when the lot is missing or its balance is short. The lot's
        /// state is not checked before drawing, so which lots may be drawn is decided before this
        /// call, as RegistrarSalidaPeps does through LoteCaducado.Planear. On a throw, the caller's
        /// transaction decides what is rolled back.
        /// </summary>
        public void RegistrarSalidaLote(SqlConnection cnn, SqlTransaction tx, SalidaLoteDto dto)
        {
            // Bloquear y leer lote
            const string sqlLote = "SELECT CantidadActual, IdArticulo FROM Lotes WITH (UPDLOCK, ROWLOCK) WHERE IdLote = @Id";
            decimal saldoAnterior;
            int idArt;
            // UPDLOCK keeps the row stable until commit. So the balance read here, the error
            // message and the movement's SaldoAnterior all agree with what the UPDATE subtracts
            // from.
            using (var cmd = new SqlCommand(sqlLote, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@Id", dto.IdLote);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new InvalidOperationException("Lote no encontrado.");
                saldoAnterior = Convert.ToDecimal(r["CantidadActual"]);
                idArt         = Convert.ToInt32(r["IdArticulo"]);
            }

            // Example: with a balance of 5 and a request of 7, this throws "Disponible: 5,
            // solicitado: 7" before anything is written.
            if (dto.Cantidad > saldoAnterior)
                throw new InvalidOperationException($"Saldo insuficiente en el lote. Disponible: {saldoAnterior}, solicitado: {dto.Cantidad}.");

            // Actualizar saldo. Con "AGOTADO" se cierra: el lote sale del kardex y
            // del candado sin borrarlo (no se borran registros).
            var saldoNuevo = saldoAnterior - dto.Cantidad;
            // The subtraction runs in SQL and is guarded by CantidadActual >= @Cant. The CASE sees
            // the pre-update balance, so CantidadActual - @Cant there is the new balance. Order
            // matters: BLOQUEADO stays even at zero, then a lot reaching 0 becomes AGOTADO even if
            // it was CADUCADO, then CADUCADO stays, and anything else becomes ACTIVO. Example: a
            // CADUCADO lot with 4 ends AGOTADO after drawing 4, or stays CADUCADO with 3 after
            // drawing 1.
            const string sqlUpd = """
                UPDATE Lotes
                SET CantidadActual = CantidadActual - @Cant,
                    Estado = CASE WHEN Estado = 'BLOQUEADO' THEN Estado
                                  WHEN CantidadActual - @Cant <= 0 THEN 'AGOTADO'
                                  WHEN Estado = 'CADUCADO' THEN Estado
                                  ELSE 'ACTIVO' END
                WHERE IdLote = @Id AND CantidadActual >= @Cant
                """;
            using (var cmd = new SqlCommand(sqlUpd, cnn, tx))
            {
                cmd.Parameters.AddWithValue("@Cant", dto.Cantidad);
                cmd.Parameters.AddWithValue("@Id",   dto.IdLote);
                // Zero rows affected means the guard failed, and it gets the same message as the
                // check above.
                if (cmd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException($"Saldo insuficiente en el lote. Disponible: {saldoAnterior}, solicitado: {dto.Cantidad}.");
            }

            // The authoriser is passed along. InsertarMovimientoLote writes it only when it is
            // above zero and the column exists.
            InsertarMovimientoLote(tx, dto.IdLote, idArt, "SALIDA", dto.Cantidad,
                                    saldoAnterior, saldoNuevo, dto.TipoDocumento,
                                    dto.IdDocumento, dto.Usuario, dto.Observaciones,
                                    dto.IdUsuarioAutoriza);
        }

        // ─── PEPS: salida rebanando lotes (firma vieja, sin caducado) ──
        public async Task<decimal> RegistrarSalidaPepsAsync(
            int idArticulo, decimal cantidad, string tipoDocumento,
            int? idDocumento, string? usuario)
        {
            // A request of zero or less returns 0 without touching the database.
            if (cantidad <= 0) return 0;
            var restante = cantidad;
            // The candidates come from ObtenerLotesActivosAsync: lots that are not AGOTADO or
            // BLOQUEADO, in any warehouse, ordered by expiry and then by number. This loop does
            // not skip CADUCADO lots. SQL Server sorts NULL expiry dates first in ascending order,
            // so lots without expiry are drawn first.
            var lotes    = await ObtenerLotesActivosAsync(idArticulo);
            foreach (var lote in lotes)
            {
                if (restante <= 0) break;
                if (lote.CantidadActual <= 0) continue;
                // Example: asking for 10 from lots holding 6 and 8 takes 6 and then 4, which
                // leaves the second lot at 4.
                var tomar = Math.Min(restante, lote.CantidadActual);
                // Each slice runs RegistrarSalidaLoteAsync with its own connection and
                // transaction. Slices already taken stay committed if a later one throws.
                await RegistrarSalidaLoteAsync(new SalidaLoteDto
                {
                    IdLote        = lote.IdLote,
                    Cantidad      = tomar,
                    TipoDocumento = tipoDocumento,
                    IdDocumento   = idDocumento,
                    Usuario       = usuario,
                    Observaciones = "PEPS (caducidad más antigua)"
                });
                restante -= tomar;
            }
            // A shortfall does not throw. For example, asking for 10 against a single lot of 6
            // returns 6.
            return cantidad - restante; // cantidad cubierta
        }

        // ─── PEPS dentro de una transacción ──────────────────────
        public decimal RegistrarSalidaPeps(SqlConnection cnn, SqlTransaction tx,
            int idArticulo, decimal cantidad, string tipoDocumento,
            int? idDocumento, string? usuario, string? almacen = null)
        {
            // Sin autorizante y sin tomas de caducidad: la venta, la merma y la
            // firma vieja siguen como hasta hoy.
            return RegistrarSalidaPeps(cnn, tx, idArticulo, cantidad, tipoDocumento,
                                        idDocumento, usuario, almacen,
                                        default(TipoSalidaLote), 0m, null).Cubierto;
        }

        // La salida por lote diferido rebajaba PRIMERO los lotes
        // CADUCADO. Ahora el Core manda: primero lo VIGENTE y los que vencen hoy,
        // y un caducado sale SOLO con autorizante y con su razón — que queda en
        // el kardex y en la auditoría, no en la memoria del que capturó.
        public ResultadoSalidaPeps RegistrarSalidaPeps(SqlConnection cnn, SqlTransaction tx,
            int idArticulo, decimal cantidad, string tipoDocumento,
            int? idDocumento, string? usuario, string? almacen,
            TipoSalidaLote tipoSalida, decimal caducadoAutorizado, int? idUsuarioAutoriza)
        {
            // A request of zero or less returns zeros, no first lot and the message, before any
            // lot is read or locked.
            if (cantidad <= 0)
                return new ResultadoSalidaPeps(0m, 0m, 0m, null, "No se pide nada.");

            // This read takes UPDLOCK on every candidate lot of the article, or of the article in
            // the given warehouse, for the rest of the caller's transaction. The balances the plan
            // is built on therefore cannot change before the draws below.
            var lotes = ObtenerLotesActivos(cnn, tx, idArticulo, almacen);

            // LoteCaducado.Planear decides which lots to draw and how much from each, judged
            // against the system clock. The order of plan.Tomas is the order of the draws. This
            // method carries the plan out, and the only further check is RegistrarSalidaLote's own
            // balance test.
            var plan = LoteCaducado.Planear(
                lotes.Select(l => new LoteParaSalida(l.IdLote, l.NumeroLote,
                    l.FechaCaducidad, l.Estado, l.CantidadActual)),
                cantidad, IxriZo.Configuracion.HorarioSistema.Ahora(),
                tipoSalida, caducadoAutorizado);

            // Only when ExigeVigente holds for this exit type is a draw from an expired lot marked
            // as authorised and given the authoriser. For other types, an expired take gets the
            // plain PEPS note and no authoriser.
            var exigeVigente = LoteCaducado.ExigeVigente(tipoSalida);
            foreach (var toma in plan.Tomas)
            {
                // El por qué del caducado baja POR ESTA fila.
                var autorizoCaducado = exigeVigente && toma.Caducado;
                // Each take is its own RegistrarSalidaLote call with its own movement row. If one
                // throws, earlier takes remain in the transaction for the caller to roll back.
                // After the loop, PrimerLote in the result is the lot of the first take, or null
                // when the plan drew nothing.
                RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
                {
                    IdLote            = toma.IdLote,
                    Cantidad          = toma.Cantidad,
                    TipoDocumento     = tipoDocumento,
                    IdDocumento       = idDocumento,
                    Usuario           = usuario,
                    Observaciones     = autorizoCaducado
                        ? "PEPS · lote vencido con autorización"
                        : "PEPS (caducidad más antigua)",
                    IdUsuarioAutoriza = autorizoCaducado ? idUsuarioAutoriza : null
                });
            }

            // El motivo se calcula, no se captura.
            return new ResultadoSalidaPeps(plan.Cubierto, plan.DeCaducados,
                plan.CaducadoSinTomar, plan.Tomas.Count > 0 ? plan.Tomas[0].IdLote : null,
                plan.Motivo);
        }

        // ─── Obtener datos de un lote (mensaje legible en ventas) ────
        public (string NumeroLote, DateTime? FechaCaducidad, string Estado, string NombreArticulo)?
            LeerLoteBasico(SqlConnection cnn, SqlTransaction? tx, int idLote)
        {
            // tx is nullable, so this works on a connection with or without an open local
            // transaction. SqlClient requires a command to carry the connection's pending
            // transaction when one exists. Returns null when the lot id matches no row.
            const string sql = """
                SELECT l.NumeroLote, l.FechaCaducidad, l.Estado, ISNULL(a.Nombre,'') AS NombreArticulo
                FROM Lotes l
                LEFT JOIN Articulos a ON a.IdArticulo = l.IdArticulo
                WHERE l.IdLote = @Id
                """;
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.AddWithValue("@Id", idLote);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // A NULL FechaCaducidad becomes null in the tuple, and the article name arrives as ''
            // when the article row is missing.
            return (r.GetString(0),
                    r.IsDBNull(1) ? null : r.GetDateTime(1),
                    r.GetString(2),
                    r.GetString(3));
        }

        // ─── Obtener todos los lotes activos de un artículo (PEPS) ───
        // Versión para salida PEPS dentro de transacción. El almacén es OPCIONAL
        // y solo filtra cuando se pasa: sin él el comportamiento queda idéntico
        // al de hasta hoy (lotes en cualquier almacén), así que la firma vieja
        // sigue funcionando igual.
        public List<Lote> ObtenerLotesActivos(SqlConnection cnn, SqlTransaction tx, int idArticulo, string? almacen = null)
        {
            // A null, empty or whitespace warehouse means no warehouse filter.
            var filtroAlmacen = !string.IsNullOrWhiteSpace(almacen);
            // LeerLote reads this column list by index. The warehouse condition, when used, is
            // appended before ORDER BY. It compares trimmed, upper-cased text the same way the
            // entry lookup does, so ' bodega ' finds lots stored as 'BODEGA'.
            var sqlTodos = """
                SELECT l.IdLote, l.IdArticulo, ISNULL(a.Clave,'') AS ClaveArticulo,
                       ISNULL(a.Nombre,'') AS NombreArticulo,
                       l.NumeroLote, l.FechaEntrada, l.FechaCaducidad,
                       l.CantidadInicial, l.CantidadActual, l.Almacen,
                       l.IdProveedor, ISNULL(p.Nombre,'') AS NombreProveedor,
                       l.Estado, ISNULL(l.Observaciones,'') AS Observaciones,
                       l.FechaAlta, ISNULL(l.UsuarioAlta,'') AS UsuarioAlta
                FROM Lotes l WITH (UPDLOCK, ROWLOCK)
                LEFT JOIN Articulos  a ON a.IdArticulo  = l.IdArticulo
                LEFT JOIN Proveedores p ON p.IdProveedor = l.IdProveedor
                WHERE l.Estado NOT IN ('AGOTADO','BLOQUEADO') AND l.IdArticulo = @Id
                """ +
                (filtroAlmacen ? " AND UPPER(LTRIM(RTRIM(l.Almacen))) = UPPER(LTRIM(RTRIM(@Alm)))" : "") +
                " ORDER BY l.FechaCaducidad, l.NumeroLote";
            using var cmd = new SqlCommand(sqlTodos, cnn, tx);
            cmd.Parameters.AddWithValue("@Id", idArticulo);
            // The parameter is trimmed here and again in SQL. Only the comparison is affected,
            // never the stored value.
            if (filtroAlmacen) cmd.Parameters.AddWithValue("@Alm", almacen!.Trim());
            var lista = new List<Lote>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) lista.Add(LeerLote(r));
            return lista;
        }

        /// <summary>
        /// Without idArticulo it returns the active lots of every article. There is no locking hint
        /// because it runs on its own connection outside any transaction.
        /// </summary>
        public async Task<List<Lote>> ObtenerLotesActivosAsync(int? idArticulo = null)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var sql = $"""
                    SELECT l.IdLote, l.IdArticulo, ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           l.NumeroLote, l.FechaEntrada, l.FechaCaducidad,
                           l.CantidadInicial, l.CantidadActual, l.Almacen,
                           l.IdProveedor, ISNULL(p.Nombre,'') AS NombreProveedor,
                           l.Estado, ISNULL(l.Observaciones,'') AS Observaciones,
                           l.FechaAlta, ISNULL(l.UsuarioAlta,'') AS UsuarioAlta
                    FROM Lotes l
                    LEFT JOIN Articulos  a ON a.IdArticulo  = l.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = l.IdProveedor
                    WHERE l.Estado NOT IN ('AGOTADO','BLOQUEADO') {(idArticulo.HasValue ? "AND l.IdArticulo = @Id" : "")}
                    ORDER BY l.FechaCaducidad, l.NumeroLote
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                if (idArticulo.HasValue) cmd.Parameters.AddWithValue("@Id", idArticulo.Value);
                var lista = new List<Lote>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerLote(r));
                return lista;
            });
        }

        public async Task<LecturaLotes<Lote>> ObtenerTodosLotesAsync(CandadoLotes candado, int? idArticulo = null,
            string? estadoFiltro = null)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // candado.Para returns a SQL fragment and a reason for having no figures. Any
                // reason other than Ninguno returns an empty list with that reason, without
                // running the SELECT.
                var (predicado, sinLotes) = candado.Para(cnn);
                if (sinLotes != MotivoSinCifras.Ninguno)
                    return new LecturaLotes<Lote>(new List<Lote>(), sinLotes);
                var filtros = new List<string>();
                if (idArticulo.HasValue) filtros.Add("l.IdArticulo = @Id");
                if (!string.IsNullOrWhiteSpace(estadoFiltro) && estadoFiltro != "TODOS")
                    filtros.Add("l.Estado = @Estado");
                // The predicate is appended right after the WHERE text with nothing in between, so
                // it has to start with its own AND. 'WHERE 1=1' gives it a clause to join when no
                // other filter was added.
                var where = filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) : "";
                // El candado se incorpora al MISMO SELECT — no se filtra en memoria
                // después.
                if (predicado.Length > 0)
                    where = (where.Length > 0 ? where : "WHERE 1=1") + predicado;
                using var cmd = new SqlCommand($"""
                    SELECT l.IdLote, l.IdArticulo, ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           l.NumeroLote, l.FechaEntrada, l.FechaCaducidad,
                           l.CantidadInicial, l.CantidadActual, l.Almacen,
                           l.IdProveedor, ISNULL(p.Nombre,'') AS NombreProveedor,
                           l.Estado, ISNULL(l.Observaciones,'') AS Observaciones,
                           l.FechaAlta, ISNULL(l.UsuarioAlta,'') AS UsuarioAlta
                    FROM Lotes l
                    LEFT JOIN Articulos   a ON a.IdArticulo  = l.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = l.IdProveedor
                    {where}
                    ORDER BY l.FechaCaducidad, l.NumeroLote
                    """, cnn);
                // Parameters are added under the same conditions that added their placeholders, so
                // the two lists stay in step.
                if (idArticulo.HasValue) cmd.Parameters.AddWithValue("@Id", idArticulo.Value);
                if (!string.IsNullOrWhiteSpace(estadoFiltro) && estadoFiltro != "TODOS")
                    cmd.Parameters.AddWithValue("@Estado", estadoFiltro);
                var lista = new List<Lote>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerLote(r));
                return new LecturaLotes<Lote>(lista, MotivoSinCifras.Ninguno);
            });
        }

        /// <summary>
        /// A missing lot gives no row, ExecuteScalar returns null and the result becomes 0. So 0
        /// does not tell an empty lot from a missing one.
        /// </summary>
        public async Task<decimal> ObtenerSaldoLoteAsync(int idLote)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT ISNULL(CantidadActual,0) FROM Lotes WHERE IdLote = @Id", cnn);
                cmd.Parameters.AddWithValue("@Id", idLote);
                return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
            });
        }

        // ─── Alertas de caducidad (lotes con vencimiento próximo) ─
        public async Task<List<Lote>> ObtenerLotesPorCaducarAsync(int diasRango)
        {
            // Lists lots whose expiry falls on or before now plus diasRango days. There is no
            // lower bound, so lots already past are included. With diasRango 30, a lot that
            // expired last week and one due in 20 days are listed, but not one due in 45. The
            // state condition is built by LoteCaducado.CondicionEstadoEnCaducidadSql with the
            // alias l, and ObtenerAlertasCaducidadAsync uses the same condition.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // El saldo en CERO no es una alerta: lotes ya caducados y con saldo
                // 0.00 salían aquí creyéndose por vencer.
                // Misma excepción que el semáforo: ni en cero ni fuera del estado
                // que cuenta para caducidad.
                var sql = $"""
                    SELECT l.IdLote, l.IdArticulo, ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           l.NumeroLote, l.FechaEntrada, l.FechaCaducidad,
                           l.CantidadInicial, l.CantidadActual, l.Almacen,
                           l.IdProveedor, ISNULL(p.Nombre,'') AS NombreProveedor,
                           l.Estado, ISNULL(l.Observaciones,'') AS Observaciones,
                           l.FechaAlta, ISNULL(l.UsuarioAlta,'') AS UsuarioAlta
                    FROM Lotes l
                    LEFT JOIN Articulos   a ON a.IdArticulo  = l.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = l.IdProveedor
                    WHERE l.FechaCaducidad IS NOT NULL
                      AND l.FechaCaducidad <= DATEADD(day, @Dias, {IxriZo.Configuracion.HorarioSistema.SqlAhora()})
                      AND l.CantidadActual > 0
                      AND {LoteCaducado.CondicionEstadoEnCaducidadSql("l")}
                    ORDER BY l.FechaCaducidad
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Dias", diasRango);
                var lista = new List<Lote>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerLote(r));
                return lista;
            });
        }

        // ─── Kardex de un lote ────────────────────────────────────
        public async Task<List<MovimientoLote>> ObtenerKardexLoteAsync(int idLote)
        {
            // Newest movements come first by Fecha. The ordinals read below follow this SELECT
            // list in order.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sql = """
                    SELECT ml.IdMovLote, ml.IdLote, ml.IdArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           ml.TipoMovimiento, ml.Cantidad,
                           ml.SaldoAnterior, ml.SaldoActual,
                           ISNULL(ml.TipoDocumento,'') AS TipoDocumento,
                           ml.IdDocumento, ml.Fecha,
                           ISNULL(ml.Usuario,'') AS Usuario,
                           ISNULL(ml.Observaciones,'') AS Observaciones
                    FROM MovimientosLote ml
                    LEFT JOIN Articulos a ON a.IdArticulo = ml.IdArticulo
                    WHERE ml.IdLote = @Id
                    ORDER BY ml.Fecha DESC
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Id", idLote);
                var lista = new List<MovimientoLote>();
                using var r = cmd.ExecuteReader();
                // TipoDocumento, Usuario and Observaciones come back through ISNULL as '', so
                // GetString never meets NULL there. IdDocumento is the one field kept nullable.
                while (r.Read()) lista.Add(new MovimientoLote
                {
                    IdMovLote        = r.GetInt32(0),
                    IdLote           = r.GetInt32(1),
                    IdArticulo       = r.GetInt32(2),
                    NombreArticulo   = r.GetString(3),
                    TipoMovimiento   = r.GetString(4),
                    Cantidad         = r.GetDecimal(5),
                    SaldoAnterior    = r.GetDecimal(6),
                    SaldoActual      = r.GetDecimal(7),
                    TipoDocumento    = r.GetString(8),
                    IdDocumento      = r.IsDBNull(9) ? null : r.GetInt32(9),
                    Fecha            = r.GetDateTime(10),
                    Usuario          = r.GetString(11),
                    Observaciones    = r.GetString(12)
                });
                return lista;
            });
        }

        // ─── Bloquear / desbloquear lote ──────────────────────────
        // Con autorización y registrada. Ya NO es un toggle directo.
        // Devuelve null si quedó, o el motivo por el que no se puede.
        // La RAZÓN viaja: sin ella un lote amanece BLOQUEADO y la primera
        // pregunta es "¿por qué?". Queda en la auditoría.
        public Task<string?> BloquearLoteAsync(int idLote, int? idAutoriza, string motivo)
            => Task.Run(() => CambiarBloqueo(idLote, idAutoriza, motivo, bloquear: true));

        /// <summary>
        /// Both wrappers run CambiarBloqueo on a pool thread. A null result means the change was
        /// saved, and a string is the reason it was not. Database errors still come out of the task
        /// as exceptions.
        /// </summary>
        public Task<string?> DesbloquearLoteAsync(int idLote, int? idAutoriza, string motivo)
            => Task.Run(() => CambiarBloqueo(idLote, idAutoriza, motivo, bloquear: false));

        /// <summary>
        /// Checks the reason before opening any connection. Then, in one transaction, it locks and
        /// reads the lot, checks the transition, writes the new state and writes the audit entry.
        /// The state change and its audit row commit together or not at all.
        /// </summary>
        private static string? CambiarBloqueo(int idLote, int? idAutoriza, string motivo, bool bloquear)
        {
            // A reason that BloqueoLote.ValidarMotivo rejects returns its message without touching
            // the database.
            var falta = BloqueoLote.ValidarMotivo(motivo);
            if (falta != null) return falta;

            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                string estadoActual, numeroLote, clave, nombre, almacen;
                decimal saldo;
                using (var lee = new SqlCommand("""
                    SELECT ISNULL(l.Estado,'ACTIVO'), l.NumeroLote, ISNULL(a.Clave,''), ISNULL(a.Nombre,''),
                           ISNULL(l.Almacen,''), l.CantidadActual
                    FROM Lotes l WITH (UPDLOCK, ROWLOCK)
                    LEFT JOIN Articulos a ON a.IdArticulo = l.IdArticulo
                    WHERE l.IdLote = @Id
                    """, cnn, tx))
                {
                    lee.Parameters.AddWithValue("@Id", idLote);
                    using var r = lee.ExecuteReader();
                    // The reader is closed before Rollback because it is still open on this
                    // connection at that point.
                    if (!r.Read()) { r.Close(); tx.Rollback(); return "El lote ya no existe. Vuelva a consultar el catálogo."; }
                    estadoActual = r.GetString(0);
                    numeroLote   = r.GetString(1);
                    clave        = r.GetString(2);
                    nombre       = r.GetString(3);
                    almacen      = r.GetString(4);
                    // Convert.ToDecimal over GetValue accepts whatever numeric type the
                    // CantidadActual column has.
                    saldo        = Convert.ToDecimal(r.GetValue(5));
                }

                // BloqueoLote decides whether the current state allows the change. A non-null
                // answer rolls back, nothing is written, and the answer is returned as the
                // message.
                var falta2 = bloquear
                    ? BloqueoLote.ValidarBloqueo(estadoActual)
                    : BloqueoLote.ValidarDesbloqueo(estadoActual);
                if (falta2 != null) { tx.Rollback(); return falta2; }

                // Al desbloquear NO se regresa siempre a ACTIVO: un lote que tenía
                // caducidad vencida volvería a estar blanco y el candado no lo vería.
                // El estado anterior se lee del EVENTO del bloqueo: un lote ya
                // caducado sigue caducado.
                var estadoNuevo = bloquear
                    ? "BLOQUEADO"
                    : BloqueoLote.EstadoAlDesbloquear(saldo, EstadoAntesDelBloqueo(cnn, tx, idLote));

                // When blocking, the state is BLOQUEADO. When unblocking, it comes from
                // BloqueoLote.EstadoAlDesbloquear, which receives the balance and whatever
                // EstadoAntesDelBloqueo derives from the latest LoteBloqueado audit entry.
                using (var upd = new SqlCommand("UPDATE Lotes SET Estado = @Estado WHERE IdLote = @Id", cnn, tx))
                {
                    upd.Parameters.AddWithValue("@Estado", estadoNuevo);
                    upd.Parameters.AddWithValue("@Id", idLote);
                    upd.ExecuteNonQuery();
                }

                // The audit text names a supervisor by user id when one authorised, and otherwise
                // the session's own permission.
                var quien = idAutoriza is { } a ? $"el supervisor (usuario {a})" : "la sesión con su permiso";
                // The entry is written inside the same transaction. BloqueoLote.Detalle receives
                // estadoActual, and that Detalle text is what a later unblock passes to
                // BloqueoLote.EstadoAnteriorDelBloqueo. The Lote entity type and the
                // invariant-culture id must stay as they are, because EstadoAntesDelBloqueo
                // searches by exactly those values.
                AuditLogService.LogEnTrx(cnn, tx, "Inventario",
                    bloquear ? "LoteBloqueado" : "LoteDesbloqueado",
                    BloqueoLote.Detalle(estadoActual, estadoNuevo, numeroLote, clave, nombre, almacen, saldo, quien, motivo),
                    entidadTipo: "Lote", entidadId: idLote.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    severidad: "Warning", origen: "FrmLotes");

                tx.Commit();
                return null;
            }
            catch
            {
                // Errors from Rollback itself are swallowed, so the exception that is rethrown is
                // the original one.
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // El estado que tenía el lote ANTES de su último bloqueo, leído de su
        // historial — NO de la fecha.
        private static string? EstadoAntesDelBloqueo(SqlConnection cnn, SqlTransaction tx, int idLote)
        {
            // Takes the newest LoteBloqueado entry for this lot by Fecha. EntidadId is compared as
            // text formatted with the invariant culture, the same way CambiarBloqueo writes it.
            // The query runs on the open transaction, so it sees this transaction's own writes.
            using var cmd = new SqlCommand("""
                SELECT TOP (1) Detalle FROM dbo.AuditLog
                WHERE Accion = @Accion AND EntidadTipo = @Entidad AND EntidadId = @Id
                ORDER BY Fecha DESC
                """, cnn, tx);
            cmd.Parameters.AddWithValue("@Accion", "LoteBloqueado");
            cmd.Parameters.AddWithValue("@Entidad", "Lote");
            cmd.Parameters.AddWithValue("@Id", idLote.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // With no matching entry, ExecuteScalar returns null, and 'as string' passes null on
            // to BloqueoLote.EstadoAnteriorDelBloqueo.
            return BloqueoLote.EstadoAnteriorDelBloqueo(cmd.ExecuteScalar() as string);
        }

        // ─── Serie: registrar entrada ─────────────────────────────
        public async Task RegistrarEntradaSerieAsync(
            int idArticulo, List<string> series,
            int? idCompra = null, int? idProveedor = null)
        {
            // Uses one connection and no transaction, so each number is checked and inserted on
            // its own, and a failure midway keeps those already inserted. Blank entries and
            // numbers already registered for the article are skipped silently. Repeats within the
            // list are skipped too, because the second one sees the first one's insert. For
            // example, ["A1", " A1 ", ""] inserts A1 once.
            await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The user comes from the logged-in session, or '' when no one is logged in.
                var user = Program.UsuarioActual?.Usuario ?? "";
                foreach (var ns in series)
                {
                    var nsTrim = ns.Trim();
                    if (string.IsNullOrEmpty(nsTrim)) continue;

                    // Verificar que no exista ya
                    const string chk = """
                        SELECT COUNT(1) FROM NumerosSerie
                        WHERE IdArticulo=@Art AND NumeroSerie=@NS
                        """;
                    using var cmdChk = new SqlCommand(chk, cnn);
                    cmdChk.Parameters.AddWithValue("@Art", idArticulo);
                    cmdChk.Parameters.AddWithValue("@NS",  nsTrim);
                    // The check is by article and number, so the same number may exist under a
                    // different article.
                    if (Convert.ToInt32(cmdChk.ExecuteScalar()) > 0) continue;

                    const string ins = """
                        INSERT INTO NumerosSerie
                            (IdArticulo, NumeroSerie, Estado, FechaEntrada,
                             IdCompra, IdProveedor, UsuarioAlta)
                        VALUES (@Art, @NS, 'DISPONIBLE', @Hoy, @Compra, @Prov, @Usr)
                        """;
                    using var cmd = new SqlCommand(ins, cnn);
                    cmd.Parameters.AddWithValue("@Art",    idArticulo);
                    cmd.Parameters.AddWithValue("@NS",     nsTrim);
                    // The entry date is the system date with the time part dropped.
                    cmd.Parameters.AddWithValue("@Hoy",    IxriZo.Configuracion.HorarioSistema.Ahora().Date);
                    cmd.Parameters.AddWithValue("@Compra", (object?)idCompra ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Prov",   (object?)idProveedor ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Usr",    user);
                    cmd.ExecuteNonQuery();
                }
            });
        }

        // ─── Serie: asignar a venta ───────────────────────────────
        public async Task<string> AsignarSerieVentaAsync(int idArticulo, int idVenta, string numeroSerie)
        {
            // The UPDATE only applies while Estado is 'DISPONIBLE'. A number that is already sold,
            // does not exist, or belongs to another article affects zero rows and throws. On
            // success the trimmed number is returned.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var ns = numeroSerie.Trim();
                var sql = $"""
                    UPDATE NumerosSerie SET
                        Estado='VENDIDO', FechaSalida={IxriZo.Configuracion.HorarioSistema.SqlAhora()}, IdVenta=@Venta
                    WHERE IdArticulo=@Art AND NumeroSerie=@NS AND Estado='DISPONIBLE'
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Art",   idArticulo);
                cmd.Parameters.AddWithValue("@NS",    ns);
                cmd.Parameters.AddWithValue("@Venta", idVenta);
                var rows = cmd.ExecuteNonQuery();
                if (rows == 0)
                    throw new InvalidOperationException($"La serie '{ns}' no está disponible o no existe para este artículo.");
                return ns;
            });
        }

        // ─── Serie: buscar por número ─────────────────────────────
        public async Task<NumeroSerie?> BuscarSerieAsync(string numeroSerie)
        {
            // Looks up by number alone across all articles. If the number exists under several
            // articles, the first row returned is used. Returns null when there is no match.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                const string sql = """
                    SELECT ns.IdSerie, ns.IdArticulo,
                           ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           ns.NumeroSerie, ns.Estado,
                           ns.FechaEntrada, ns.IdCompra, ns.IdProveedor,
                           ISNULL(p.Nombre,'') AS NombreProveedor,
                           ns.FechaSalida, ns.IdVenta, ns.IdCliente,
                           ISNULL(c.Nombre,'') AS NombreCliente,
                           ns.FechaInicioGarantia, ns.FechaFinGarantia,
                           ISNULL(ns.Observaciones,'') AS Observaciones, ns.FechaAlta,
                           ISNULL(ns.UsuarioAlta,'') AS UsuarioAlta
                    FROM NumerosSerie ns
                    LEFT JOIN Articulos   a ON a.IdArticulo  = ns.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = ns.IdProveedor
                    LEFT JOIN Clientes    c ON c.IdCliente   = ns.IdCliente
                    WHERE ns.NumeroSerie = @NS
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@NS", numeroSerie.Trim());
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return null;
                return LeerNumeroSerie(r);
            });
        }

        // ─── Serie: obtener disponibles por artículo ──────────────
        public async Task<List<NumeroSerie>> ObtenerSeriesDisponiblesAsync(int idArticulo)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Selects '' as NombreCliente instead of joining Clientes. This keeps the 19
                // columns in the positions LeerNumeroSerie reads, and available series have no
                // sale to take a client from.
                const string sql = """
                    SELECT ns.IdSerie, ns.IdArticulo,
                           ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           ns.NumeroSerie, ns.Estado,
                           ns.FechaEntrada, ns.IdCompra, ns.IdProveedor,
                           ISNULL(p.Nombre,'') AS NombreProveedor,
                           ns.FechaSalida, ns.IdVenta, ns.IdCliente,
                           '' AS NombreCliente,
                           ns.FechaInicioGarantia, ns.FechaFinGarantia,
                           ISNULL(ns.Observaciones,'') AS Observaciones, ns.FechaAlta,
                           ISNULL(ns.UsuarioAlta,'') AS UsuarioAlta
                    FROM NumerosSerie ns
                    LEFT JOIN Articulos   a ON a.IdArticulo  = ns.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = ns.IdProveedor
                    WHERE ns.IdArticulo = @Art AND ns.Estado = 'DISPONIBLE'
                    ORDER BY ns.FechaEntrada, ns.NumeroSerie
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Art", idArticulo);
                var lista = new List<NumeroSerie>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerNumeroSerie(r));
                return lista;
            });
        }

        public async Task<List<NumeroSerie>> ObtenerTodasSeriesAsync(
            int? idArticulo = null, string? estadoFiltro = null)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Each filter adds its condition here and its parameter below under the same test,
                // so placeholder and parameter appear together.
                var filtros = new List<string>();
                if (idArticulo.HasValue)
                    filtros.Add("ns.IdArticulo = @Art");
                if (!string.IsNullOrWhiteSpace(estadoFiltro) && estadoFiltro != "TODOS")
                    filtros.Add("ns.Estado = @Estado");
                var where = filtros.Count > 0 ? "WHERE " + string.Join(" AND ", filtros) : "";
                var sql = $"""
                    SELECT ns.IdSerie, ns.IdArticulo,
                           ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           ns.NumeroSerie, ns.Estado,
                           ns.FechaEntrada, ns.IdCompra, ns.IdProveedor,
                           ISNULL(p.Nombre,'') AS NombreProveedor,
                           ns.FechaSalida, ns.IdVenta, ns.IdCliente,
                           ISNULL(c.Nombre,'') AS NombreCliente,
                           ns.FechaInicioGarantia, ns.FechaFinGarantia,
                           ISNULL(ns.Observaciones,'') AS Observaciones, ns.FechaAlta,
                           ISNULL(ns.UsuarioAlta,'') AS UsuarioAlta
                    FROM NumerosSerie ns
                    LEFT JOIN Articulos   a ON a.IdArticulo  = ns.IdArticulo
                    LEFT JOIN Proveedores p ON p.IdProveedor = ns.IdProveedor
                    LEFT JOIN Clientes    c ON c.IdCliente   = ns.IdCliente
                    {where}
                    ORDER BY ns.NumeroSerie
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                if (idArticulo.HasValue) cmd.Parameters.AddWithValue("@Art", idArticulo.Value);
                if (!string.IsNullOrWhiteSpace(estadoFiltro) && estadoFiltro != "TODOS")
                    cmd.Parameters.AddWithValue("@Estado", estadoFiltro);
                var lista = new List<NumeroSerie>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerNumeroSerie(r));
                return lista;
            });
        }

        // ─── Vista: Lotes próximos a caducar ─────────────────────
        // Ya no devuelve la lista pelada. Con candado, la lectura lleva
        // el motivo por el que no hay cifras.
        public async Task<LecturaLotes<AlertaCaducidad>> ObtenerAlertasCaducidadAsync(
            CandadoLotes candado, int diasRango = 30)
        {
            // Unlike ObtenerLotesPorCaducarAsync, this reader goes through the candado. A reason
            // other than Ninguno returns an empty list with that reason and runs no query.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var (predicado, sinLotes) = candado.Para(cnn);
                if (sinLotes != MotivoSinCifras.Ninguno)
                    return new LecturaLotes<AlertaCaducidad>(new List<AlertaCaducidad>(), sinLotes);
                // Mismo "saldo en cero no es alerta" y misma condición de estado
                // que ObtenerLotesPorCaducarAsync.
                var sql = $"""
                    SELECT l.IdLote, l.IdArticulo, ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo,
                           l.NumeroLote, l.FechaCaducidad,
                           DATEDIFF(day, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, l.FechaCaducidad) AS DiasRestantes,
                           l.CantidadActual, l.Almacen
                    FROM Lotes l
                    LEFT JOIN Articulos a ON a.IdArticulo = l.IdArticulo
                    WHERE l.FechaCaducidad IS NOT NULL
                      AND l.CantidadActual > 0
                      AND {LoteCaducado.CondicionEstadoEnCaducidadSql("l")}
                      AND DATEDIFF(day, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, l.FechaCaducidad) <= @Dias{predicado}
                    ORDER BY l.FechaCaducidad
                    """;
                // DATEDIFF(day, ...) counts date boundaries crossed. A lot expiring early tomorrow
                // counts 1 even if it is less than 24 hours away, and expired lots give negative
                // values, which still pass <= @Dias. The candado predicate is appended at the end
                // of the WHERE, so it starts with its own AND.
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Dias", diasRango);
                var lista = new List<AlertaCaducidad>();
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // dias is read once and used both for DiasRestantes and for the
                    // classification. The arguments 7 and 30 passed to Clasificar are fixed here;
                    // they are not read from ConfiguracionCaducidad, from the article
                    // configuration, or from diasRango.
                    var dias = r.GetInt32(6);
                    lista.Add(new AlertaCaducidad {
                        IdLote = r.GetInt32(0), IdArticulo = r.GetInt32(1),
                        ClaveArticulo = r.GetString(2), NombreArticulo = r.GetString(3),
                        NumeroLote = r.GetString(4),
                        FechaCaducidad = r.IsDBNull(5) ? null : r.GetDateTime(5),
                        DiasRestantes = dias,
                        CantidadActual = r.GetDecimal(7), Almacen = r.GetString(8),
                        // Una sola definición de semáforo.
                        Semaforo = Lote.SemaforoDe(LoteCaducado.Clasificar(dias, 7, 30))
                    });
                }
                return new LecturaLotes<AlertaCaducidad>(lista, MotivoSinCifras.Ninguno);
            });
        }

        // ─── Vista: Series con garantía próxima a vencer ──────────
        public async Task<List<AlertaGarantia>> ObtenerGarantiasProximasAsync(int diasRango = 30)
        {
            // Only series in state VENDIDO with an end-of-warranty date are listed. Day counting
            // uses the same DATEDIFF rule, so warranties that have already ended appear with
            // negative days.
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var sql = $"""
                    SELECT ns.IdSerie, ns.IdArticulo, ISNULL(a.Nombre,'') AS NombreArticulo,
                           ns.NumeroSerie, ns.IdCliente, ISNULL(c.Nombre,'') AS NombreCliente,
                           ns.FechaFinGarantia,
                           DATEDIFF(day, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, ns.FechaFinGarantia) AS DiasRestantes
                    FROM NumerosSerie ns
                    LEFT JOIN Articulos a ON a.IdArticulo = ns.IdArticulo
                    LEFT JOIN Clientes  c ON c.IdCliente  = ns.IdCliente
                    WHERE ns.FechaFinGarantia IS NOT NULL
                      AND ns.Estado = 'VENDIDO'
                      AND DATEDIFF(day, {IxriZo.Configuracion.HorarioSistema.SqlAhora()}, ns.FechaFinGarantia) <= @Dias
                    ORDER BY ns.FechaFinGarantia
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@Dias", diasRango);
                var lista = new List<AlertaGarantia>();
                using var r = cmd.ExecuteReader();
                // The client stays nullable, and its name arrives as '' when there is no client
                // row.
                while (r.Read()) lista.Add(new AlertaGarantia {
                    IdSerie = r.GetInt32(0), IdArticulo = r.GetInt32(1),
                    NombreArticulo = r.GetString(2), NumeroSerieVal = r.GetString(3),
                    IdCliente = r.IsDBNull(4) ? null : r.GetInt32(4),
                    NombreCliente = r.GetString(5), FechaFinGarantia = r.GetDateTime(6),
                    DiasRestantes = r.GetInt32(7)
                });
                return lista;
            });
        }

        // ─── Artículos con configuración de trazabilidad ─────────
        public async Task<List<TrazabilidadConfig>> ObtenerArticulosConConfigAsync(string? busqueda = null)
        {
            return await Task.Run(() =>
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // When a search term is given, it matches the article key or name through a LIKE
                // pattern built by TextoBusqueda.ParametroLikeContiene. 'WHERE 1=1' lets the
                // optional filter start with AND.
                var filtro = string.IsNullOrWhiteSpace(busqueda) ? "" : "AND (a.Clave LIKE @B OR a.Nombre LIKE @B)";
                var sql = $"""
                    SELECT tc.IdConfig, tc.IdArticulo, tc.TipoControl, tc.Activo,
                           tc.DiasAlertaProximo, tc.DiasAlertaCritico,
                           tc.ControlSaldo, tc.MesesGarantia,
                           tc.RequerirSerieEntrada, tc.RequerirSerieSalida, tc.ControlGarantia,
                           tc.FechaAlta, tc.UsuarioAlta,
                           ISNULL(a.Clave,'') AS ClaveArticulo,
                           ISNULL(a.Nombre,'') AS NombreArticulo
                    FROM TrazabilidadConfig tc
                    LEFT JOIN Articulos a ON a.IdArticulo = tc.IdArticulo
                    WHERE 1=1 {filtro}
                    ORDER BY a.Nombre
                    """;
                using var cmd = new SqlCommand(sql, cnn);
                if (!string.IsNullOrWhiteSpace(busqueda))
                    cmd.Parameters.AddWithValue("@B", TextoBusqueda.ParametroLikeContiene(busqueda));
                var lista = new List<TrazabilidadConfig>();
                using var r = cmd.ExecuteReader();
                while (r.Read()) lista.Add(LeerConfig(r));
                return lista;
            });
        }

        // ─── Helpers ─────────────────────────────────────────────
        /// <summary>
        /// Ajuste de lote: escribe un movimiento de saldo ABSOLUTO (el saldo del
        /// lote no cambia).
        /// </summary>
        internal static void RegistrarAjusteLote(SqlTransaction tx, int idLote, int idArticulo,
            decimal saldo, string tipoDoc, int? idDoc, string? usuario, string? observaciones)
        {
            // The movement has Cantidad 0 and the same value for both balances. For example,
            // setting a count of 12 writes AJUSTE 0, 12, 12. This method does not update Lotes.
            InsertarMovimientoLote(tx, idLote, idArticulo, "AJUSTE",
                0m, saldo, saldo, tipoDoc, idDoc, usuario, observaciones);
        }

        private static void InsertarMovimientoLote(
            SqlTransaction tx, int idLote, int idArticulo, string tipo,
            decimal cantidad, decimal saldoAnt, decimal saldoAct,
            string? tipoDoc, int? idDoc, string? usuario, string? observaciones,
            int? idUsuarioAutoriza = null)
        {
            // The column probe runs only for an authoriser id above zero. A null, zero or negative
            // id skips the probe and writes no authoriser.
            var conAutorizante = idUsuarioAutoriza is > 0 && MovimientosLoteTieneAutorizante(tx.Connection, tx);
            // {0}, {1} and {2} are string.Format slots: the optional column name, the SQL
            // expression for the current time from HorarioSistema.SqlAhora(), and the optional
            // @Aut value. The SQL has no other braces, so Format leaves the rest unchanged.
            const string sql = """
                INSERT INTO MovimientosLote
                    (IdLote, IdArticulo, TipoMovimiento, Cantidad,
                     SaldoAnterior, SaldoActual, TipoDocumento, IdDocumento,
                     Fecha, Usuario, Observaciones{0})
                VALUES (@L,@A,@Tipo,@Cant,@SAnt,@SAct,@TDoc,@IDoc,{1},@Usr,@Obs{2})
                """;
            // Sin la columna el movimiento se escribe como hasta hoy — el
            // despliegue que agrega la columna deja de ahí para adelante el
            // autorizante.
            using var cmd = new SqlCommand(
                string.Format(sql,
                    conAutorizante ? ", IdUsuarioAutoriza" : string.Empty,
                    IxriZo.Configuracion.HorarioSistema.SqlAhora(),
                    conAutorizante ? ",@Aut" : string.Empty),
                tx.Connection, tx);
            // The command uses tx.Connection with tx, so the movement is part of the caller's
            // transaction and is rolled back together with the lot change.
            cmd.Parameters.AddWithValue("@L",    idLote);
            cmd.Parameters.AddWithValue("@A",    idArticulo);
            cmd.Parameters.AddWithValue("@Tipo", tipo);
            cmd.Parameters.AddWithValue("@Cant", cantidad);
            cmd.Parameters.AddWithValue("@SAnt", saldoAnt);
            cmd.Parameters.AddWithValue("@SAct", saldoAct);
            cmd.Parameters.AddWithValue("@TDoc", (object?)tipoDoc ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IDoc", (object?)idDoc ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Usr",  (object?)usuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Obs",  (object?)observaciones ?? DBNull.Value);
            if (conAutorizante) cmd.Parameters.AddWithValue("@Aut", idUsuarioAutoriza!.Value);
            cmd.ExecuteNonQuery();
        }

        // Cache por base: la columna se pregunta UNA vez por base y se
        // recuerda SOLO cuando la columna está; mientras el despliegue no la
        // agregue, el movimiento se escribe como hasta hoy y se vuelve a
        // preguntar, que la consulta es barata.
        internal static bool MovimientosLoteTieneAutorizante(SqlConnection cnn, SqlTransaction tx)
        {
            // Same pattern as LotesTienenColumnasDeTela: the server|database key, true cached once
            // found, and false asked again on the next call.
            var llave = $"{cnn.DataSource}|{cnn.Database}";
            if (_autorizantePorBase.TryGetValue(llave, out var ya) && ya) return true;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.MovimientosLote','IdUsuarioAutoriza') IS NULL THEN 0 ELSE 1 END;",
                    cnn, tx);
                var v = cmd.ExecuteScalar();
                var ok = v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
                if (ok) _autorizantePorBase[llave] = true;
                return ok;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[TrazabilidadService] columna del autorizante: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Only true is ever stored in either dictionary, so a key that is present always means the
        /// column exists. An empty dictionary just means the database has not answered yes yet.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool>
            _telaPorBase = new(), _autorizantePorBase = new();

        private static TrazabilidadConfig LeerConfig(SqlDataReader r)
        {
            // Mapeo string→enum: LOTE → Lote, CADUCIDAD → Caducidad,
            // SERIE → Serie, cualquier otro (incluidos valores antiguos) → Ninguno.
            var raw = r.GetString(2).ToUpperInvariant();
            // ToUpperInvariant makes the match case-insensitive, so 'lote' in the table reads as
            // Lote.
            TipoControlTrazabilidad tipo = raw switch
            {
                "LOTE"      => TipoControlTrazabilidad.Lote,
                "CADUCIDAD" => TipoControlTrazabilidad.Caducidad,
                "SERIE"     => TipoControlTrazabilidad.Serie,
                _           => TipoControlTrazabilidad.Ninguno
            };
            // The ordinals follow the SELECT shared by ObtenerConfigAsync and
            // ObtenerArticulosConConfigAsync. ClaveArticulo and NombreArticulo arrive through
            // ISNULL, and UsuarioAlta is mapped to '' when NULL.
            return new TrazabilidadConfig
            {
                IdConfig             = r.GetInt32(0),
                IdArticulo           = r.GetInt32(1),
                TipoControl          = tipo,
                Activo               = r.GetBoolean(3),
                DiasAlertaProximo    = r.GetInt32(4),
                DiasAlertaCritico    = r.GetInt32(5),
                ControlSaldo         = r.GetBoolean(6),
                MesesGarantiaDefault = r.GetInt32(7),
                RequerirSerieEntrada = r.GetBoolean(8),
                RequerirSerieSalida  = r.GetBoolean(9),
                ControlGarantia      = r.GetBoolean(10),
                FechaAlta            = r.GetDateTime(11),
                UsuarioAlta          = r.IsDBNull(12) ? "" : r.GetString(12),
                ClaveArticulo        = r.GetString(13),
                NombreArticulo       = r.GetString(14)
            };
        }

        // Columnas SELECT (índice fijo): 0 IdLote, 1 IdArticulo, 2 ClaveArticulo,
        // 3 NombreArticulo, 4 NumeroLote, 5 FechaEntrada, 6 FechaCaducidad,
        // 7 CantidadInicial, 8 CantidadActual, 9 Almacen,
        // 10 IdProveedor, 11 NombreProveedor, 12 Estado, 13 Observaciones,
        // 14 FechaAlta, 15 UsuarioAlta.
        private static Lote LeerLote(SqlDataReader r) => new()
        {
            IdLote           = r.GetInt32(0),
            IdArticulo       = r.GetInt32(1),
            ClaveArticulo    = r.GetString(2),
            NombreArticulo   = r.GetString(3),
            NumeroLote       = r.GetString(4),
            FechaEntrada     = r.GetDateTime(5),
            FechaCaducidad   = r.IsDBNull(6) ? null : r.GetDateTime(6),
            CantidadInicial  = r.GetDecimal(7),
            CantidadActual   = r.GetDecimal(8),
            Almacen          = r.GetString(9),
            IdProveedor      = r.IsDBNull(10) ? null : r.GetInt32(10),
            NombreProveedor  = r.GetString(11),
            Estado           = r.GetString(12),
            Observaciones    = r.GetString(13),
            FechaAlta        = r.GetDateTime(14),
            UsuarioAlta      = r.GetString(15)
        };

        // Al elegir una columna hay que elegirla COMPLETA — cualquier columna
        // nueva en medio mueve a todos los lectores de atrás.
        private static NumeroSerie LeerNumeroSerie(SqlDataReader r) => new()
        {
            IdSerie             = r.GetInt32(0),
            IdArticulo          = r.GetInt32(1),
            ClaveArticulo       = r.GetString(2),
            NombreArticulo      = r.GetString(3),
            NumeroSerieVal      = r.GetString(4),
            Estado              = r.GetString(5),
            FechaEntrada        = r.IsDBNull(6)  ? null : r.GetDateTime(6),
            IdCompra            = r.IsDBNull(7)  ? null : r.GetInt32(7),
            IdProveedor         = r.IsDBNull(8)  ? null : r.GetInt32(8),
            NombreProveedor     = r.GetString(9),
            FechaSalida         = r.IsDBNull(10) ? null : r.GetDateTime(10),
            IdVenta             = r.IsDBNull(11) ? null : r.GetInt32(11),
            IdCliente           = r.IsDBNull(12) ? null : r.GetInt32(12),
            NombreCliente       = r.GetString(13),
            FechaInicioGarantia = r.IsDBNull(14) ? null : r.GetDateTime(14),
            FechaFinGarantia    = r.IsDBNull(15) ? null : r.GetDateTime(15),
            Observaciones       = r.GetString(16),
            FechaAlta           = r.GetDateTime(17),
            UsuarioAlta         = r.GetString(18)
        };

        /// <summary>
        /// Cubierto, DeCaducados, CaducadoSinTomar and Motivo are copied from the LoteCaducado
        /// plan, and PrimerLote is the lot of the first take. The short RegistrarSalidaPeps
        /// overload returns only Cubierto.
        /// </summary>
        public sealed record ResultadoSalidaPeps(
            decimal Cubierto, decimal DeCaducados, decimal CaducadoSinTomar,
            int? PrimerLote, string Motivo);

        /// <summary>
        /// Pairs the rows with a MotivoSinCifras. In the two candado readers here, a SinLotes other
        /// than Ninguno always comes with an empty list.
        /// </summary>
        public sealed record LecturaLotes<T>(List<T> Filas, MotivoSinCifras SinLotes);
    }
}
