using IxriZo.Articulos;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace IxriZo.Restaurante
{
    public sealed class TiempoMesaService
    {
        // =========================
        // ESQUEMA
        // =========================
        public const string CFG_ACTIVO = "REST_COBRO_TIEMPO";

        /// <summary>
        /// true = las tablas existen. Solo se cachea una respuesta firme; si el servidor no responde,
        /// el módulo queda inactivo para ESTA operación pero NO queda marcado hasta que se pueda
        /// preguntar.
        /// </summary>
        private static bool? _esquemaListo;

        private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();

        /// <summary>
        /// Honesto: responde si el esquema existe de verdad, no que asumimos que sí.
        /// Se distingue: «no existen» ≠ «no hay ninguna mesa con tiempos activo».
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            // After the first firm answer, the cache is shared by every instance for the life of
            // the process. Tables created later are not seen until restart.
            if (_esquemaListo.HasValue)
            {
                return _esquemaListo.Value
                    ? ResultadoSonda.Si
                    : ResultadoSonda.No;
            }

            var sonda = SondaEsquema.Preguntar(
                "TiempoMesaService",
                "SELECT CASE WHEN OBJECT_ID(N'dbo.ComandaTiempos', N'U') IS NULL          OR OBJECT_ID(N'dbo.TiposMesa', N'U') IS NULL THEN 0 ELSE 1 END",
                Abrir);

            // El caché solo guarda respuestas reales. Si el server no respondió, quedaría
            // marcado como "no existe" para toda la sesión y nunca se reintentaría.
            if (sonda.Estado != EstadoEsquema.SinRespuesta)
                _esquemaListo = sonda.Disponible;

            return sonda;
        }

        /// <summary>
        /// Solo true cuando la sonda confirmó que el esquema existe.
        /// NO usar para decidir si se cobra la mesa: un no-así se disfraza de "sin tiempos".
        /// </summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        public static bool ModuloActivo()
        {
            try
            {
                var c = new ConfigService();
                string v = (c.Get(CFG_ACTIVO) ?? "").Trim();
                // The module is on for "1", "true" or "si", in any letter case, and only when the
                // tables exist. Any exception counts as off.
                return (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                        v.Equals("si", StringComparison.OrdinalIgnoreCase)) && EsquemaDisponible();
            }
            catch { return false; }
        }

        /// <summary>
        /// Hora del SERVIDOR. El reloj de las mesas se arranca y se para en SQL Server, así que el
        /// cálculo también debe medirse ahí: si se usara DateTime.Now de la PC, una caja con el reloj
        /// desfasado cobraría de más o de menos.
        /// </summary>
        public DateTime AhoraServidor()
        {
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand("SELECT " + HorarioSistema.SqlAhora(), cnn);
                // This falls back to the local clock if the server cannot be reached, so the time
                // returned may come from either source.
                return Convert.ToDateTime(cmd.ExecuteScalar());
            }
            catch { return HorarioSistema.Ahora(); }
        }

        // =========================
        // TIPOS DE MESA (catálogo)
        // =========================
        public DataTable ObtenerTiposMesa(bool soloActivos = false)
        {
            var dt = new DataTable();
            // When the tables do not exist this returns an empty table rather than throwing.
            if (!EsquemaDisponible()) return dt;

            using var cnn = Abrir();
            const string sql = @"
                SELECT t.IdTipoMesa, t.Nombre, t.CobraTiempo, t.TarifaFraccion, t.MinutosFraccion,
                       t.MinutosMinimo, t.ToleranciaMinutos, t.MinutosMaximo, t.ModoRedondeo,
                       t.IdArticuloServicio, t.Color, t.Activo,
                       (SELECT COUNT(*) FROM dbo.Mesas m WHERE m.IdTipoMesa = t.IdTipoMesa) AS Mesas
                FROM   dbo.TiposMesa t
                WHERE  (@soloAct = 0 OR t.Activo = 1)
                ORDER  BY t.Nombre";
            using var da = new SqlDataAdapter(sql, cnn);
            da.SelectCommand.Parameters.AddWithValue("@soloAct", soloActivos ? 1 : 0);
            da.Fill(dt);
            return dt;
        }

        public int GuardarTipoMesa(int idTipoMesa, string nombre, bool cobraTiempo,
            decimal tarifaFraccion, int minutosFraccion, int minutosMinimo, int toleranciaMinutos,
            int minutosMaximo, ModoRedondeoTiempo modo, int? idArticuloServicio, string color, bool activo)
        {
            if (string.IsNullOrWhiteSpace(nombre))
                throw new InvalidOperationException("El tipo de mesa necesita un nombre.");
            // These checks apply only to types that charge time. A type that does not charge time
            // may be saved with a fraction or rate of zero.
            if (cobraTiempo && minutosFraccion <= 0)
                throw new InvalidOperationException("La fracción de tiempo debe ser de al menos 1 minuto.");
            if (cobraTiempo && tarifaFraccion <= 0)
                throw new InvalidOperationException("Un tipo de mesa que cobra tiempo necesita una tarifa mayor a cero.");

            // Un tipo de mesa que cobra tiempo POR FUERZA debe llevar artículo de servicio:
            // sin él, el reloj corre pero no hay renglón con que cobrarlo en la cuenta.
            if (cobraTiempo && (idArticuloServicio is null || idArticuloServicio.Value <= 0))
                throw new InvalidOperationException(
                    "Elija el artículo con el que se cobrará el tiempo. Sin él, el reloj corre pero no hay renglón que cobrar en la cuenta.");

            // Zero is allowed for minimum, tolerance and cap.
            if (minutosMinimo < 0 || toleranciaMinutos < 0 || minutosMaximo < 0)
                throw new InvalidOperationException("Mínimo, tolerancia y tope no pueden ser negativos.");

            using var cnn = Abrir();

            // An id greater than zero updates that row and echoes the id back. An id of zero or
            // less inserts a new row and returns the new identity.
            string sqlUp = idTipoMesa > 0
                ? @"
                UPDATE dbo.TiposMesa
                   SET Nombre = @nom, CobraTiempo = @cobra, TarifaFraccion = @tar,
                       MinutosFraccion = @frac, MinutosMinimo = @min, ToleranciaMinutos = @tol,
                       MinutosMaximo = @max, ModoRedondeo = @modo,
                       IdArticuloServicio = @art, Color = @col, Activo = @act
                 WHERE IdTipoMesa = @id;
                SELECT @id;"
                : @"
                INSERT INTO dbo.TiposMesa
                    (Nombre, CobraTiempo, TarifaFraccion, MinutosFraccion, MinutosMinimo,
                     ToleranciaMinutos, MinutosMaximo, ModoRedondeo, IdArticuloServicio, Color, Activo)
                VALUES (@nom, @cobra, @tar, @frac, @min, @tol, @max, @modo, @art, @col, @act);
                SELECT CAST(SCOPE_IDENTITY() AS INT);";

            using var cmd = new SqlCommand(sqlUp, cnn);
            cmd.Parameters.AddWithValue("@id", idTipoMesa);
            cmd.Parameters.AddWithValue("@nom", nombre.Trim());
            cmd.Parameters.AddWithValue("@cobra", cobraTiempo);
            cmd.Parameters.AddWithValue("@tar", tarifaFraccion);
            cmd.Parameters.AddWithValue("@frac", minutosFraccion);
            cmd.Parameters.AddWithValue("@min", minutosMinimo);
            cmd.Parameters.AddWithValue("@tol", toleranciaMinutos);
            cmd.Parameters.AddWithValue("@max", minutosMaximo);
            cmd.Parameters.AddWithValue("@modo", (byte)modo);
            // An item id of zero or less is stored as null.
            cmd.Parameters.AddWithValue("@art", (idArticuloServicio.HasValue && idArticuloServicio.Value > 0)
                ? (object)idArticuloServicio.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@col", color ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@act", activo);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void DesactivarTipoMesa(int idTipoMesa)
        {
            using var cnn = Abrir();
            using var cmd = new SqlCommand("UPDATE dbo.TiposMesa SET Activo = 0 WHERE IdTipoMesa = @id", cnn);
            cmd.Parameters.AddWithValue("@id", idTipoMesa);
            cmd.ExecuteNonQuery();
        }

        /// <summary>El artículo con que se cobra el tiempo debe ser NO inventariable: el servicio se
        /// da siempre y no consume existencias.</summary>
        public static bool ArticuloEsInventariable(int idArticulo)
        {
            if (idArticulo <= 0) return false;
            try { return ArticuloCache.Obtener(idArticulo).ManejaInventario; }
            catch { return true; }   // sin dato → se asume inventariable
        }

        /// <summary>Saca el artículo de inventario (ManejaInventario = 0). Devuelve false si no se
        /// pudo, para que el llamador avise en vez de fingir que ya quedó.</summary>
        public static bool MarcarArticuloNoInventariable(int idArticulo)
        {
            if (idArticulo <= 0) return false;
            try
            {
                using var cnn = Abrir();
                // El nombre de la columna varía por instalación: se prueban los conocidos.
                foreach (var col in new[] { "ManejaInventario", "maneja_inventario", "ControlInventario" })
                {
                    using var chk = new SqlCommand(
                        "SELECT CASE WHEN COL_LENGTH('dbo.Articulos', @c) IS NULL THEN 0 ELSE 1 END", cnn);
                    chk.Parameters.AddWithValue("@c", col);
                    // COL_LENGTH returns null for a column that does not exist, which the query
                    // turns into 0.
                    if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) != 1) continue;

                    using var up = new SqlCommand(
                        $"UPDATE dbo.Articulos SET [{col}] = 0 WHERE IdArticulo = @id", cnn);
                    up.Parameters.AddWithValue("@id", idArticulo);
                    up.ExecuteNonQuery();
                    // The cache entry is dropped so later reads see the item as no longer
                    // inventoried.
                    ArticuloCache.Invalidar(idArticulo);
                    return true;
                }
                // None of the known column names exist, so nothing was changed.
                return false;
            }
            catch (Exception ex) { AppLogger.Debug("[TiempoMesaService] no inventariable: " + ex.Message); return false; }
        }

        public void AsignarTipoAMesa(int idMesa, int? idTipoMesa)
        {
            // Without the schema this does nothing, silently.
            if (!EsquemaDisponible()) return;
            using var cnn = Abrir();
            using var cmd = new SqlCommand("UPDATE dbo.Mesas SET IdTipoMesa = @t WHERE IdMesa = @m", cnn);
            // A type id of zero or less clears the table's type.
            cmd.Parameters.AddWithValue("@t", (idTipoMesa.HasValue && idTipoMesa.Value > 0)
                ? (object)idTipoMesa.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@m", idMesa);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Tipo de mesa de una mesa, con su tarifa ya armada. null si la mesa no tiene tipo,
        /// si el tipo está inactivo o si el módulo no está instalado.
        /// </summary>
        public TarifaMesaInfo ObtenerTarifaDeMesa(int idMesa)
        {
            if (!EsquemaDisponible() || idMesa <= 0) return null;
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand(@"
                    SELECT t.IdTipoMesa, t.Nombre, t.CobraTiempo, t.TarifaFraccion, t.MinutosFraccion,
                           t.MinutosMinimo, t.ToleranciaMinutos, t.MinutosMaximo, t.ModoRedondeo,
                           t.IdArticuloServicio
                    FROM   dbo.Mesas m
                    INNER JOIN dbo.TiposMesa t ON t.IdTipoMesa = m.IdTipoMesa
                    WHERE  m.IdMesa = @m AND t.Activo = 1", cnn);
                cmd.Parameters.AddWithValue("@m", idMesa);
                using var dr = cmd.ExecuteReader();
                // A table with no type, or with an inactive type, gives no row here.
                if (!dr.Read()) return null;
                return LeerTarifa(dr);
            }
            catch { return null; }
        }

        private static TarifaMesaInfo LeerTarifa(SqlDataReader dr) => new TarifaMesaInfo
        {
            IdTipoMesa      = dr.GetInt32(0),
            Nombre          = dr.IsDBNull(1) ? "" : dr.GetString(1),
            CobraTiempo     = !dr.IsDBNull(2) && dr.GetBoolean(2),
            Tarifa          = new TarifaTiempo(
                dr.IsDBNull(3) ? 0m     : dr.GetDecimal(3),
                dr.IsDBNull(4) ? 60     : dr.GetInt32(4),
                dr.IsDBNull(5) ? 0      : dr.GetInt32(5),
                dr.IsDBNull(6) ? 0      : dr.GetInt32(6),
                dr.IsDBNull(7) ? 0      : dr.GetInt32(7),
                dr.IsDBNull(8) ? (ModoRedondeoTiempo)1 : (ModoRedondeoTiempo)dr.GetByte(8)),
            IdArticuloServicio = dr.IsDBNull(9) ? (int?)null : dr.GetInt32(9),
        };

        // =========================
        // ABRIR / CERRAR PERIODOS
        // =========================

        /// <summary>
        /// Arranca el reloj de la mesa de la comanda. Devuelve el IdComandaTiempo.
        ///
        /// El tipo de mesa manda TODO el cobro del tiempo: artículo de servicio, tarifa por fracción,
        /// fracción, mínimo, tolerancia, tope y modo de redondeo.
        ///
        /// La tarifa se copia porque el tipo puede cambiar a mitad de la visita: el ticket y el
        /// tiempo de juego necesitan las condiciones con las que se cobró, no las de hoy.
        ///
        /// El artículo de servicio ES OBLIGATORIO: si el tipo de mesa no lo trae, el reloj no arranca (excepción).
        /// </summary>
        public int IniciarTiempo(int idComanda, int idMesa, int idUsuario)
        {
            if (!EsquemaDisponible())
                throw new InvalidOperationException("Esta caja todavía no tiene el módulo de cobro por tiempo (falta actualizar la base).");

            // ObtenerTarifaDeMesa also returns null for an inactive type or a read error, so every
            // one of those cases ends in this same message.
            var tm = ObtenerTarifaDeMesa(idMesa)
                ?? throw new InvalidOperationException("Esta mesa no tiene asignado un tipo de mesa con cobro por tiempo.");
            if (!tm.CobraTiempo)
                throw new InvalidOperationException($"El tipo de mesa «{tm.Nombre}» no cobra tiempo. Actívelo en el catálogo de tipos de mesa.");
            if (tm.IdArticuloServicio is null || tm.IdArticuloServicio <= 0)
                throw new InvalidOperationException($"El tipo de mesa «{tm.Nombre}» no tiene artículo de servicio configurado; el tiempo no se podría cobrar. Configúrelo en el catálogo de tipos de mesa.");

            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // No puede haber dos períodos abiertos en la misma mesa. Se bloquea el período
                // abierto de la mesa en ESTA transacción para que dos intentos simultáneos no
                // lleguen a insertar dos relojes distintos.
                using (var chk = new SqlCommand(@"
                    SELECT TOP 1 IdComandaTiempo FROM dbo.ComandaTiempos WITH (UPDLOCK, HOLDLOCK)
                    WHERE IdMesa = @m AND FechaFin IS NULL AND Activo = 1", cnn, tx))
                {
                    chk.Parameters.AddWithValue("@m", idMesa);
                    // ExecuteScalar returns null when no row matches. The DBNull check covers a
                    // row whose value is null.
                    if (chk.ExecuteScalar() is not null and not DBNull)
                        throw new InvalidOperationException("Esta mesa ya tiene el reloj corriendo. Deténgalo antes de volver a iniciarlo.");
                }

                using var cmd = new SqlCommand($@"
                    INSERT INTO dbo.ComandaTiempos
                        (IdComanda, IdMesa, IdTipoMesa, FechaInicio, NombreTipo,
                         TarifaFraccion, MinutosFraccion, MinutosMinimo, ToleranciaMinutos,
                         MinutosMaximo, ModoRedondeo, IdArticuloServicio, IdUsuarioInicio)
                    VALUES
                        (@com, @mesa, @tipo, {HorarioSistema.SqlAhora()}, @nom,
                         @tar, @frac, @min, @tol, @max, @modo, @art, @usr);
                    SELECT CAST(SCOPE_IDENTITY() AS INT);", cnn, tx);
                cmd.Parameters.AddWithValue("@com",  idComanda);
                cmd.Parameters.AddWithValue("@mesa", idMesa);
                cmd.Parameters.AddWithValue("@tipo", tm.IdTipoMesa);
                cmd.Parameters.AddWithValue("@nom",  tm.Nombre ?? "");
                // The rate, fraction, minimum, tolerance, cap, mode and item are copied into the
                // period. Later edits to the table type do not change what this period charges.
                cmd.Parameters.AddWithValue("@tar",  tm.Tarifa.TarifaFraccion);
                cmd.Parameters.AddWithValue("@frac", tm.Tarifa.MinutosFraccion);
                cmd.Parameters.AddWithValue("@min",  tm.Tarifa.MinutosMinimo);
                cmd.Parameters.AddWithValue("@tol",  tm.Tarifa.ToleranciaMinutos);
                cmd.Parameters.AddWithValue("@max",  tm.Tarifa.MinutosMaximo);
                cmd.Parameters.AddWithValue("@modo", (byte)tm.Tarifa.Modo);
                cmd.Parameters.AddWithValue("@art",  tm.IdArticuloServicio.Value);
                cmd.Parameters.AddWithValue("@usr",  idUsuario > 0 ? idUsuario : (object)DBNull.Value);

                int idPeriodo = Convert.ToInt32(cmd.ExecuteScalar());
                // The commit releases the lock taken by the check above.
                tx.Commit();
                return idPeriodo;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Para el reloj de un período, calcula cuánto se cobra y agrega el renglón de tiempo a la
        /// comanda, todo en una sola transacción.
        /// </summary>
        public CobroTiempo DetenerTiempo(int idComandaTiempo, int idUsuario)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                var r = DetenerPeriodoEnTx(cnn, tx, idComandaTiempo, idUsuario);
                tx.Commit();
                return r;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Para TODOS los periodos abiertos de una comanda dentro de una transacción ya abierta.
        /// Devuelve cuántos se pararon.
        /// </summary>
        public int DetenerTodosDeComandaEnTx(SqlConnection cnn, SqlTransaction tx, int idComanda, int idUsuario)
        {
            // When the schema is missing this returns 0 rather than throwing, so a register
            // without the module can still close its orders.
            if (!EsquemaDisponible()) return 0;

            var ids = new List<int>();
            // Every open period of the order is locked first and its ids are read into a list. The
            // reader is closed before the stops run, because each stop runs further commands on
            // the same connection.
            using (var sel = new SqlCommand(@"
                SELECT IdComandaTiempo FROM dbo.ComandaTiempos WITH (UPDLOCK, HOLDLOCK)
                WHERE IdComanda = @c AND FechaFin IS NULL AND Activo = 1
                ORDER BY IdComandaTiempo", cnn, tx))
            {
                sel.Parameters.AddWithValue("@c", idComanda);
                using var dr = sel.ExecuteReader();
                while (dr.Read()) ids.Add(dr.GetInt32(0));
            }

            // Each stop runs inside the caller's transaction. If any one of them fails, the
            // caller's rollback undoes all of them together with the lines they added.
            foreach (int id in ids)
                DetenerPeriodoEnTx(cnn, tx, id, idUsuario);

            return ids.Count;
        }

        /// <summary>
        /// Para un período y calcula cuánto se cobra, dentro de una transacción ya abierta.
        /// Lo usan tanto <see cref="DetenerTiempo"/> como <see cref="DetenerTodosDeComandaEnTx"/>,
        /// para que parar el reloj y agregar el artículo sean una sola operación atómica.
        /// </summary>
        private CobroTiempo DetenerPeriodoEnTx(SqlConnection cnn, SqlTransaction tx, int idComandaTiempo, int idUsuario)
        {
            // Se bloquea y se lee el período en UN solo SELECT, y se calcula con esos valores.
            int idComanda;
            DateTime inicio;
            DateTime? fin;
            int? idDetalleExistente, idArticulo;
            TarifaTiempo tarifa;
            bool activo;
            // UPDLOCK with HOLDLOCK keeps the row locked until the transaction ends. Two registers
            // stopping the same period therefore run one after the other, and the second one sees
            // the order line the first one wrote.
            using (var cmd = new SqlCommand(@"
                SELECT IdComanda, IdMesa, FechaInicio, FechaFin, IdDetalleComanda, IdArticuloServicio,
                       TarifaFraccion, MinutosFraccion, MinutosMinimo, ToleranciaMinutos,
                       MinutosMaximo, ModoRedondeo, Activo
                FROM   dbo.ComandaTiempos WITH (UPDLOCK, HOLDLOCK)
                WHERE  IdComandaTiempo = @id", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idComandaTiempo);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) throw new InvalidOperationException("No se encontró el periodo de tiempo.");
                idComanda         = dr.GetInt32(0);
                inicio            = dr.GetDateTime(2);
                fin               = dr.IsDBNull(3) ? (DateTime?)null : dr.GetDateTime(3);
                /* IdDetalleComanda */ idDetalleExistente = dr.IsDBNull(4) ? (int?)null : dr.GetInt32(4);
                /* IdArticuloServicio */ idArticulo = dr.IsDBNull(5) ? (int?)null : dr.GetInt32(5);
                activo            = dr.IsDBNull(12) || Convert.ToBoolean(dr.GetValue(12));
                // When a column is null, the defaults are a rate of 0, a 60-minute fraction, 0
                // minimum, 0 tolerance, 0 cap and rounding mode 1. The same defaults are used in
                // LeerTarifa and LeerPeriodo; keep all three the same or preview and charge will
                // disagree.
                tarifa            = new TarifaTiempo(
                    dr.IsDBNull(6)  ? 0m  : dr.GetDecimal(6),
                    dr.IsDBNull(7)  ? 60  : dr.GetInt32(7),
                    dr.IsDBNull(8)  ? 0   : dr.GetInt32(8),
                    dr.IsDBNull(9)  ? 0   : dr.GetInt32(9),
                    dr.IsDBNull(10) ? 0   : dr.GetInt32(10),
                    dr.IsDBNull(11) ? (ModoRedondeoTiempo)1 : (ModoRedondeoTiempo)dr.GetByte(11));
            }
            // A period already stopped and already added to the order returns an empty charge, so
            // stopping it again adds no second line. A period with an end time but no order line
            // still falls through and is charged against its stored end.
            if (!activo)   // cancelado: no se cobra
                return new CobroTiempo(0, 0, 0m, 0m, false, false, "");
            if (fin.HasValue && idDetalleExistente.HasValue)   // ya estaba parado y cobrado
                return new CobroTiempo(0, 0, 0m, 0m, false, false, "");

            // Hora del SERVIDOR, leída dentro de esta misma transacción.
            DateTime ahora = LeerAhoraServidor(cnn, tx);
            // If the period already had an end time, that end time is kept and only the charge is
            // calculated. Otherwise the server clock read in this transaction closes it, so the
            // start and end come from the same clock.
            DateTime fechaFin = fin ?? ahora;

            var calc = TiempoMesaCalculo.Calcular(inicio, fechaFin, tarifa);

            // El artículo NO lo elige el operador al cobrar: lo manda el tipo de mesa, que ya se
            // guardó al iniciar el tiempo. Si el reloj ya estaba cobrado no se vuelve a agregar.
            int? idDetalle = idDetalleExistente;
            // The line is added only once, only when the calculation says there is something to
            // charge, and only with the service item copied into the period at start. A zero
            // charge, for example inside the tolerance, still closes the period but adds no line.
            if (idDetalle is null && calc.HayCobro && idArticulo is not null && idArticulo.Value > 0)
            {
                string concepto = TiempoMesaCalculo.Describir(inicio, fechaFin, calc, tarifa);
                // The description is cut to 300 characters before it goes on the order line.
                if (concepto.Length > 300) concepto = concepto.Substring(0, 300);

                // Mismo camino que el resto de artículos de la comanda.
                var comandas = new ComandaService();
                // The quantity is the number of fractions and the unit price is the rate per
                // fraction. For example, 3 fractions at a rate of 50 give a line worth 150. The
                // rate comes from the copy stored in the period, not from the current table type.
                idDetalle = comandas.AgregarArticuloEnTx(cnn, tx, idComanda, idArticulo.Value,
                    calc.Fracciones, tarifa.TarifaFraccion, 0m, 0m, concepto,
                    null, null, null, true, false, null, null, null);
            }

            // The period is updated in the same transaction as the order line, so a failure after
            // adding the line also undoes the line.
            using (var up = new SqlCommand(@"
                UPDATE dbo.ComandaTiempos
                   SET FechaFin = @fin, MinutosTranscurridos = @mt, MinutosCobrados = @mc,
                       Fracciones = @fr, Importe = @imp, IdDetalleComanda = @det,
                       IdUsuarioFin = @usr,
                       Observaciones = CASE WHEN @obs = '' THEN Observaciones ELSE @obs END
                 WHERE IdComandaTiempo = @id", cnn, tx))
            {
                up.Parameters.AddWithValue("@fin",  fechaFin);
                up.Parameters.AddWithValue("@mt",   calc.MinutosTranscurridos);
                up.Parameters.AddWithValue("@mc",   calc.MinutosCobrados);
                up.Parameters.AddWithValue("@fr",   calc.Fracciones);
                up.Parameters.AddWithValue("@imp",  calc.Importe);
                up.Parameters.AddWithValue("@det",  (object?)idDetalle ?? DBNull.Value);
                up.Parameters.AddWithValue("@usr",  idUsuario > 0 ? idUsuario : (object)DBNull.Value);
                up.Parameters.AddWithValue("@obs",  calc.MotivoSinCobro ?? "");
                up.Parameters.AddWithValue("@id",   idComandaTiempo);
                up.ExecuteNonQuery();
            }
            return calc;
        }

        /// <summary>Reloj del SERVIDOR, leído dentro de la transacción.</summary>
        private static DateTime LeerAhoraServidor(SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand("SELECT " + HorarioSistema.SqlAhora(), cnn, tx);
            return Convert.ToDateTime(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Cancela un período sin cobrarlo (ej. cambio de mesa o error del mesero).
        /// Además de apagar el reloj, deja el renglón de tiempo en status 5 (CANCELADO) y recalcula
        /// los totales de la comanda, porque el tiempo no se cobra.
        /// </summary>
        public void CancelarPeriodo(int idComandaTiempo, string motivo, int idUsuario)
        {
            using var cnn = Abrir();
            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                int? idDetalle = null;
                // The period row is locked before it is changed. A stop running at the same time
                // cannot add a line between this read and the cancellation.
                using (var sel = new SqlCommand("SELECT IdDetalleComanda FROM dbo.ComandaTiempos WITH (UPDLOCK, HOLDLOCK) WHERE IdComandaTiempo = @id", cnn, tx))
                {
                    sel.Parameters.AddWithValue("@id", idComandaTiempo);
                    object o = sel.ExecuteScalar();
                    if (o is not null && o is not DBNull) idDetalle = Convert.ToInt32(o);
                }

                using (var up = new SqlCommand($@"
                    UPDATE dbo.ComandaTiempos
                       SET Activo = 0, FechaFin = ISNULL(FechaFin, {HorarioSistema.SqlAhora()}), IdUsuarioFin = @usr,
                           Observaciones = LEFT(@obs, 300)
                     WHERE IdComandaTiempo = @id", cnn, tx))
                {
                    up.Parameters.AddWithValue("@usr", idUsuario > 0 ? idUsuario : (object)DBNull.Value);
                    up.Parameters.AddWithValue("@obs", "CANCELADO: " + motivo);
                    up.Parameters.AddWithValue("@id", idComandaTiempo);
                    up.ExecuteNonQuery();
                }

                // Si el tiempo ya se había agregado como renglón, se cancela ese renglón y se
                // recalculan los totales de la comanda.
                if (idDetalle.HasValue)
                {
                    using (var up = new SqlCommand("UPDATE dbo.DetalleComandas SET Status = 5 WHERE IdDetalleComanda = @d", cnn, tx))
                    {
                        up.Parameters.AddWithValue("@d", idDetalle.Value);
                        up.ExecuteNonQuery();

                        using var tot = new SqlCommand(@"
                        UPDATE mc
                           SET Subtotal = ISNULL(x.Sub,0), IVA = ISNULL(x.Iva,0), Total = ISNULL(x.Tot,0)
                        FROM dbo.MaestroComandas mc
                        OUTER APPLY (
                            SELECT SUM(d.Subtotal) Sub, SUM(d.IVA) Iva, SUM(d.Total) Tot
                            FROM   dbo.DetalleComandas d
                            WHERE  d.IdComanda = mc.IdComanda AND d.Status <> 5) x
                        WHERE mc.IdComanda = (SELECT IdComanda FROM dbo.ComandaTiempos WHERE IdComandaTiempo = @id)", cnn, tx);
                        tot.Parameters.AddWithValue("@id", idComandaTiempo);
                        tot.ExecuteNonQuery();
                    }
                }

                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Todos los períodos de tiempo activos de una comanda, abiertos y cerrados: primero los
        /// abiertos y luego por fecha de inicio. Se lee de la tabla, no de un reloj en memoria.
        /// </summary>
        public List<PeriodoTiempo> ObtenerPeriodos(int idComanda)
        {
            var res = new List<PeriodoTiempo>();
            // With no schema, a non-positive id, or a read error, the list comes back empty.
            if (!EsquemaDisponible() || idComanda <= 0) return res;
            try
            {
                using var cnn = Abrir();
                using var cmd = new SqlCommand(@"
                    SELECT IdComandaTiempo, IdComanda, IdMesa, IdTipoMesa, NombreTipo,
                           FechaInicio, FechaFin, TarifaFraccion, MinutosFraccion, MinutosMinimo,
                           ToleranciaMinutos, MinutosMaximo, ModoRedondeo, IdArticuloServicio,
                           IdDetalleComanda, Importe, MinutosCobrados
                    FROM   dbo.ComandaTiempos
                    WHERE  IdComanda = @c AND Activo = 1
                    ORDER  BY CASE WHEN FechaFin IS NULL THEN 0 ELSE 1 END, FechaInicio", cnn);
                cmd.Parameters.AddWithValue("@c", idComanda);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) res.Add(LeerPeriodo(dr));
            }
            catch (Exception ex) { AppLogger.Debug("[TiempoMesaService] ObtenerPeriodos: " + ex.Message); }
            return res;
        }

        /// <summary>
        /// El primer período abierto de una comanda, o null si no tiene ninguno.
        /// </summary>
        public PeriodoTiempo ObtenerAbiertoDeComanda(int idComanda)
        {
            foreach (var p in ObtenerPeriodos(idComanda))
                if (p.Abierto) return p;
            return null;
        }

        /// <summary>
        /// Lectura directa de dbo.ComandaTiempos para reconstruir el marcador del mapa.
        /// No usa el reloj en memoria porque otra caja pudo arrancar o detener un tiempo.
        /// </summary>
        public DataTable ObtenerAbiertosPorMesa(int idTiendaCaja)
        {
            var dt = new DataTable();
            if (!EsquemaDisponible()) return dt;
            try
            {
                using var cnn = Abrir();
                using var da = new SqlDataAdapter($@"
                    SELECT ct.IdMesa, ct.IdComandaTiempo, ct.FechaInicio, ct.NombreTipo,
                           ct.TarifaFraccion, ct.MinutosFraccion, ct.MinutosMinimo,
                           ct.ToleranciaMinutos, ct.MinutosMaximo, ct.ModoRedondeo
                    FROM   dbo.ComandaTiempos ct
                    INNER  JOIN dbo.MaestroComandas mc ON mc.IdComanda = ct.IdComanda
                    WHERE  ct.FechaFin IS NULL AND ct.Activo = 1 AND ct.IdMesa IS NOT NULL
                      AND  {TiendaRestaurante.PredicadoComandaSql("mc", "@idTiendaCaja")}", cnn);
                da.SelectCommand.Parameters.AddWithValue("@idTiendaCaja", idTiendaCaja);
                da.Fill(dt);
            }
            catch { }
            return dt;
        }

        /// <summary>Cuánto se cobraría ahora mismo por un período abierto, con el reloj vivo.</summary>
        public static CobroTiempo Previsualizar(PeriodoTiempo p, DateTime ahora) =>
            TiempoMesaCalculo.Calcular(p.FechaInicio, p.FechaFin ?? ahora, p.Tarifa);

        private static PeriodoTiempo LeerPeriodo(SqlDataReader dr) => new PeriodoTiempo
        {
            IdComandaTiempo    = dr.GetInt32(0),
            IdComanda          = dr.GetInt32(1),
            IdMesa             = dr.IsDBNull(2)  ? (int?)null : dr.GetInt32(2),
            IdTipoMesa         = dr.IsDBNull(3)  ? (int?)null : dr.GetInt32(3),
            NombreTipo         = dr.IsDBNull(4)  ? "" : dr.GetString(4),
            FechaInicio        = dr.GetDateTime(5),
            FechaFin           = dr.IsDBNull(6)  ? (DateTime?)null : dr.GetDateTime(6),
            Tarifa             = new TarifaTiempo(
                dr.IsDBNull(7)  ? 0m : dr.GetDecimal(7),
                dr.IsDBNull(8)  ? 60 : dr.GetInt32(8),
                dr.IsDBNull(9)  ? 0  : dr.GetInt32(9),
                dr.IsDBNull(10) ? 0  : dr.GetInt32(10),
                dr.IsDBNull(11) ? 0  : dr.GetInt32(11),
                dr.IsDBNull(12) ? (ModoRedondeoTiempo)1 : (ModoRedondeoTiempo)dr.GetByte(12)),
            IdArticuloServicio = dr.IsDBNull(13) ? (int?)null : dr.GetInt32(13),
            IdDetalleComanda   = dr.IsDBNull(14) ? (int?)null : dr.GetInt32(14),
            Importe            = dr.IsDBNull(15) ? 0m : dr.GetDecimal(15),
            MinutosCobrados    = dr.IsDBNull(16) ? 0 : dr.GetInt32(16),
        };
    }
}
