using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Core.Inventario;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Control de telas por rollo. Cada rollo es un <b>lote</b> con sus metros
    /// reales; <see cref="TrazabilidadService"/> hace los movimientos en la
    /// misma transacción del documento. Aquí solo se le <b>pone medida al lote</b>.
    ///
    /// <para>Conecta con:
    /// <list type="bullet">
    /// <item><b>Compras/Inventario</b> — da de alta cada rollo como un lote con
    /// sus metros reales.</item>
    /// <item><b>Almacén</b> — lo que sobra del corte puede quedar marcado como
    /// retazo; la pérdida se registra como merma.</item>
    /// <item><b>Ventas</b> — un ítem cuyo artículo es "por rollo" se corta de un
    /// rollo y el inventario baja al vender.</item>
    /// </list>
    /// </para>
    /// </summary>
    public static class RolloService
    {
        public const string ClaveModuloActivo = "INV_CONTROL_ROLLO";
        public const string ClaveUmbralRetazo = "INV_ROLLO_UMBRAL_RETAZO";
        public const string ClaveRemanenteUtil = "INV_ROLLO_REMANENTE_MINIMO";
        public const string ClaveExigeTono = "INV_ROLLO_EXIGE_TONO";
        public const string ClaveMultiRollo = "INV_ROLLO_MULTI";
        public const string ClaveMaxCortes = "INV_ROLLO_MAX_CORTES";

        /// <summary>Si el módulo está activo según la configuración. Si no se puede
        /// leer la clave, es falso.</summary>
        public static bool ModuloActivo()
        {
            // An unreadable configuration counts as "off", so a configuration failure never turns
            // the module on.
            try { return EsVerdadero(new ConfigService().Get(ClaveModuloActivo)); }
            catch (Exception ex) { AppLogger.Debug("[RolloService] " + ex.Message); return false; }
        }

        // ---------- Esquema y artículo ----------

        /// <summary>
        /// Si la instalación tiene las columnas de tela en <c>dbo.Lotes</c>.
        /// Distingue <b>migrado</b> de <b>ilegible</b> con <see cref="SondaEsquema"/>.
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            // The probe checks only the Tono column as the marker that the fabric columns were
            // added to Lotes.
            return SondaEsquema.Preguntar(
                nameof(RolloService),
                "SELECT CASE WHEN COL_LENGTH('dbo.Lotes','Tono') IS NULL THEN 0 ELSE 1 END;");
        }

        /// <summary>Si la instalación tiene las columnas de tela.</summary>
        public static bool EsquemaDisponible() => SondearEsquema().Disponible;

        /// <summary>Si el artículo se vende por rollo. Falso si el artículo no
        /// existe, si el módulo está apagado y si falla la lectura:
        /// una venta normal nunca se detiene por esto.</summary>
        public static bool EsArticuloPorRollo(int idArticulo)
        {
            // This is checked before the cache lookup, so with the module off no article is ever
            // loaded.
            if (idArticulo <= 0 || !ModuloActivo()) return false;
            try
            {
                return EsArticuloPorRollo(ArticuloCache.Obtener(idArticulo), moduloActivo: true);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[RolloService.EsArticuloPorRollo] " + ex.Message);
                return false;
            }
        }

        /// <summary>Igual, pero sobre el snapshot ya cargado. Para no pegarle a la BD
        /// dos veces por la misma línea.</summary>
        public static bool EsArticuloPorRollo(ArticuloSnapshot snap)
            => snap != null && snap.IdArticulo > 0 && ModuloActivo() && EsArticuloPorRollo(snap, moduloActivo: true);

        /// <summary>
        /// La misma decisión sobre el snapshot, sin tocar la configuración.
        /// Para quien ya resolvió el módulo y no debe volver a leer la configuración.
        /// </summary>
        public static bool EsArticuloPorRollo(ArticuloSnapshot snap, bool moduloActivo)
            => moduloActivo && snap != null && snap.IdArticulo > 0 && snap.EsTelaPorRollo;

        // ---------- Corregir almacén ----------

        /// <summary>Resultado de una corrección de almacén. Ok ⇔ Error vacío.</summary>
        public readonly struct CorreccionAplicada
        {
            /// <summary>
            /// El plan ya decidido. <b>Posiblemente rechazado</b>: si
            /// <see cref="PlanCorreccionAlmacen.Rechazado"/> es verdadero nada se movió y
            /// <see cref="PlanCorreccionAlmacen.MotivoRechazo"/> lo dice. El llamador NO debe
            /// repetir esta decisión — ya está tomada.
            /// </summary>
            public PlanCorreccionAlmacen Plan { get; }
            public int Movidas { get; }
            public string Error { get; }
            /// <summary>
            /// Error is never null because the constructor replaces null with an empty string, so
            /// Ok can safely test its length.
            /// </summary>
            public bool Ok => Error.Length == 0;

            public CorreccionAplicada(PlanCorreccionAlmacen plan, int movidas, string error)
            { Plan = plan; Movidas = movidas; Error = error ?? string.Empty; }
        }

        /// <summary>
        /// Corrige el almacén de los lotes dados — y de sus <b>gemelos</b>, si es
        /// necesario. Abre su propia conexión y su propia transacción; la decisión
        /// la toma <see cref="CorreccionAlmacenPieza"/>.
        /// </summary>
        public static CorreccionAplicada CorregirAlmacen(IReadOnlyList<int> idLotes, int idAlmacenDestino, string motivo, string usuario)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(CorregirAlmacen));
                using var tx = cnn.BeginTransaction();
                var aplicada = CorregirAlmacenEnTrx(cnn, tx, idLotes, idAlmacenDestino, motivo, usuario);
                // The commit happens only when the in-transaction step reports Ok. A rejected plan
                // or an error message rolls back every lot moved so far.
                if (aplicada.Ok) tx.Commit(); else tx.Rollback();
                return aplicada;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[RolloService.CorregirAlmacen] " + ex.Message);
                return new CorreccionAplicada(default, 0,
                    "No se pudo corregir el almacén: " + ex.Message);
            }
        }

        /// <summary>La corrección DENTRO de una transacción que ya está abierta.</summary>
        /// <remarks>
        /// Planea con <see cref="CorreccionAlmacenPieza.Planear"/> sobre las piezas
        /// marcadas y los lotes del mismo artículo que ya están en el destino.
        /// </remarks>
        public static CorreccionAplicada CorregirAlmacenEnTrx(
            SqlConnection cnn, SqlTransaction tx,
            IReadOnlyList<int> idLotes, int idAlmacenDestino, string motivo, string usuario)
        {
            // Ids that are zero or negative and repeated ids are dropped first. For example, {5,
            // 0, 5, 7} becomes {5, 7}, so the IN list and the moved count never hold the same lot
            // twice.
            var marcados = (idLotes ?? Array.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            // With nothing to move, the plan still comes from Planear with null inputs, so callers
            // always get a plan object even when the result is an error.
            if (marcados.Count == 0)
                return new CorreccionAplicada(
                    CorreccionAlmacenPieza.Planear(null, idAlmacenDestino, null, null, motivo),
                    0, "No hay piezas marcadas.");

            // Destino como NOMBRE: la columna Almacen guarda el nombre.
            string nombreDestino = string.Empty;
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Almacenes WHERE IdAlmacen = @id;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@id", idAlmacenDestino);
                nombreDestino = (cmd.ExecuteScalar() as string ?? string.Empty).Trim();
            }

            // On an older schema without IdAlmacen, every query below falls back to the name only:
            // it reads NULL for the id, matches by name and updates only the name.
            bool lotesConId = TrazabilidadService.LotesTienenColumnasDeTela(cnn, tx);
            // The list is built only from ints that passed the filter above, so it holds digits
            // and commas and nothing else.
            string ids = string.Join(",", marcados);

            // 1) Las piezas, tal como están ahora y bloqueadas hasta que esta transacción
            //    decida.
            var piezas = new List<PiezaParaCorregir>();
            var saldoPorLote = new Dictionary<int, decimal>();
            // UPDLOCK with HOLDLOCK keeps these rows locked until commit or rollback, so another
            // correction or sale cannot move or cut them between the planning and the update.
            using (var cmd = new SqlCommand($@"
SELECT l.IdLote, l.IdArticulo, ISNULL(l.NumeroLote,''), ISNULL(l.Almacen,''),
       {(lotesConId ? "l.IdAlmacen" : "CAST(NULL AS INT)")}, l.CantidadActual
  FROM dbo.Lotes l WITH (UPDLOCK, HOLDLOCK)
 WHERE l.IdLote IN ({ids});", cnn, tx))
            using (var dr = cmd.ExecuteReader())
                while (dr.Read())
                {
                    piezas.Add(new PiezaParaCorregir(
                        dr.GetInt32(0), dr.GetInt32(1), dr.GetString(2), dr.GetString(3),
                        dr.IsDBNull(4) ? (int?)null : dr.GetInt32(4)));
                    // The balance is kept per lot so that the adjustment record below can carry
                    // the metres the piece holds. A lot missing from this map is recorded with 0.
                    saldoPorLote[dr.GetInt32(0)] = dr.GetDecimal(5);
                }

            // 2) Los números que los mismos artículos ya tienen en el destino, leídos
            //    dentro de la misma transacción.
            var irreales = new List<(int IdLote, string Clave)>();
            if (piezas.Count > 0)
            {
                string articulos = string.Join(",", piezas.Select(p => p.IdArticulo).Distinct());
                // Lots are matched in the destination by trimmed name or, when the column exists,
                // by id, so rows saved with only one of the two are still found.
                string clausulaDestino = lotesConId ? " OR l.IdAlmacen = @dest" : string.Empty;
                using var cmd = new SqlCommand($@"
SELECT l.IdArticulo, ISNULL(l.NumeroLote,'')
  FROM dbo.Lotes l
 WHERE l.IdArticulo IN ({articulos}) AND l.IdLote NOT IN ({ids})
   AND (LTRIM(RTRIM(ISNULL(l.Almacen,''))) = @nombre{clausulaDestino});", cnn, tx);
                cmd.Parameters.AddWithValue("@nombre", nombreDestino);
                if (lotesConId) cmd.Parameters.AddWithValue("@dest", idAlmacenDestino);
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) irreales.Add((dr.GetInt32(0), dr.GetString(1)));
            }

            var plan = CorreccionAlmacenPieza.Planear(piezas, idAlmacenDestino, nombreDestino, irreales, motivo);
            // A rejected plan returns before any UPDATE. The outer method rolls back because Error
            // is not empty.
            if (plan.Rechazado) return new CorreccionAplicada(plan, 0, plan.MotivoRechazo);

            int movidas = 0;
            // Only the decisions that Planear marked to move are applied. This can include twin
            // lots that were not in the original list.
            foreach (var d in plan.Decisiones.Where(x => x.SeMueve))
            {
                using (var cmdMover = new SqlCommand(lotesConId
                    ? "UPDATE dbo.Lotes SET Almacen = @nombre, IdAlmacen = @dest WHERE IdLote = @id;"
                    : "UPDATE dbo.Lotes SET Almacen = @nombre WHERE IdLote = @id;", cnn, tx))
                {
                    cmdMover.Parameters.AddWithValue("@nombre", nombreDestino);
                    if (lotesConId) cmdMover.Parameters.AddWithValue("@dest", idAlmacenDestino);
                    cmdMover.Parameters.AddWithValue("@id", d.IdLote);
                    // The rows actually updated are added up, so Movidas can be lower than the
                    // number of decisions if a lot disappeared.
                    movidas += cmdMover.ExecuteNonQuery();
                }

                // Every move leaves an "ALMACEN" adjustment that records the old warehouse name
                // ("sin almacén" when empty), the new name and the plan's reason.
                TrazabilidadService.RegistrarAjusteLote(tx, d.IdLote, d.IdArticulo,
                    saldoPorLote.TryGetValue(d.IdLote, out var s) ? s : 0,
                    "ALMACEN", idAlmacenDestino, usuario,
                    $"Almacén corregido: «{(d.AlmacenActual.Length == 0 ? "sin almacén" : d.AlmacenActual)}» → " +
                    $"«{nombreDestino}». {plan.Motivo}");
            }
            return new CorreccionAplicada(plan, movidas, string.Empty);
        }

        // ---------- Opciones ----------

        /// <summary>Opciones resueltas: la global <b>y</b> la del artículo, porque
        /// un artículo puede tener su propia configuración de corte.</summary>
        public static OpcionesCorte ObtenerOpciones(int idArticulo)
        {
            // Global values come first. Unreadable or non-positive values are 0 and false, and the
            // article's row overrides them only where it is not NULL.
            decimal umbral = LeerDecimal(ClaveUmbralRetazo);
            decimal remanente = LeerDecimal(ClaveRemanenteUtil);
            bool exigeTono = EsVerdadero(LeerTexto(ClaveExigeTono));
            bool multiRollo = EsVerdadero(LeerTexto(ClaveMultiRollo));
            // There is no per-article max-cuts column, so this value always comes from the global
            // key. Truncating it turns 3.9 into 3.
            int maxCortes = (int)LeerDecimal(ClaveMaxCortes);

            if (idArticulo > 0)
            {
                try
                {
                    using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerOpciones));
                    // Sonda: se pregunta solo si las columnas existen.
                    using var cmd = new SqlCommand(@"
IF COL_LENGTH('dbo.TrazabilidadConfig','UmbralRetazo') IS NOT NULL
    SELECT UmbralRetazo, RemanenteMinimoUtil, ExigeMismoTono, PermiteCorteMultiRollo
      FROM dbo.TrazabilidadConfig WHERE IdArticulo = @id;", cnn);
                    cmd.Parameters.AddWithValue("@id", idArticulo);
                    using var dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        if (!dr.IsDBNull(0)) umbral = dr.GetDecimal(0);
                        if (!dr.IsDBNull(1)) remanente = dr.GetDecimal(1);
                        if (!dr.IsDBNull(2)) exigeTono = dr.GetBoolean(2);
                        if (!dr.IsDBNull(3)) multiRollo = dr.GetBoolean(3);
                    }
                }
                catch (Exception ex) { AppLogger.Debug("[RolloService.Opciones] " + ex.Message); }
            }
            // The last constructor argument is always false here.
            return new OpcionesCorte(umbral, exigeTono, multiRollo, remanente, maxCortes, false);
        }

        // ---------- Lectura ----------

        /// <summary>Rollos (piezas) con existencia de un artículo, en un almacén
        /// si se indica. Los ordena del más corto al más largo.</summary>
        public static List<Lote> ObtenerRollos(int idArticulo, int? idAlmacen = null)
        {
            var lista = new List<Lote>();
            if (idArticulo <= 0) return lista;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerRollos));
                return ObtenerRollos(cnn, null, idArticulo, idAlmacen);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[RolloService.ObtenerRollos] " + ex.Message);
                return lista;
            }
        }

        /// <summary>Lee rollos dentro de la conexión/transacción del llamador.
        /// La venta la usa antes de descontar.</summary>
        public static List<Lote> ObtenerRollos(SqlConnection cnn, SqlTransaction tx, int idArticulo, int? idAlmacen = null)
        {
            var lista = new List<Lote>();
            if (idArticulo <= 0) return lista;

            // Tono is used as the marker for the extended columns. Without it, empty tone, zero
            // width and a null warehouse id are selected so the column positions stay the same.
            bool conId = ColumnaExiste(cnn, "dbo.Lotes", "Tono", tx);
            string sel = conId ? "l.Tono, l.Ancho, l.IdAlmacen" : "CAST('' AS NVARCHAR(60)) AS Tono, CAST(0 AS DECIMAL(18,3)) AS Ancho, CAST(NULL AS INT) AS IdAlmacen";

            // When filtering by warehouse, a lot with a null IdAlmacen still matches by the
            // warehouse's name, so rows saved before the id column existed are not lost.
            string whereAlmacen = idAlmacen.HasValue
                ? (conId
                    ? " AND (l.IdAlmacen = @alm OR (l.IdAlmacen IS NULL AND l.Almacen = (SELECT TOP 1 Nombre FROM dbo.Almacenes WHERE IdAlmacen = @alm)))"
                    : " AND l.Almacen = (SELECT TOP 1 Nombre FROM dbo.Almacenes WHERE IdAlmacen = @alm)")
                : string.Empty;

            using var cmd = new SqlCommand($@"
SELECT l.IdLote, l.IdArticulo, l.NumeroLote, l.FechaEntrada, l.FechaCaducidad,
       l.CantidadInicial, l.CantidadActual, l.Almacen, l.IdProveedor, l.Estado,
       ISNULL(l.Observaciones,'') AS Observaciones, {sel}
  FROM dbo.Lotes l
 WHERE l.IdArticulo = @art
   AND l.CantidadActual > 0
   AND ISNULL(l.Estado,'ACTIVO') NOT IN ('BLOQUEADO','AGOTADO'){whereAlmacen}
 ORDER BY l.CantidadActual, l.FechaEntrada, l.IdLote;", cnn, tx);
            cmd.Parameters.AddWithValue("@art", idArticulo);
            if (idAlmacen.HasValue) cmd.Parameters.AddWithValue("@alm", idAlmacen.Value);

            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                lista.Add(new Lote
                {
                    IdLote = dr.GetInt32(0), IdArticulo = dr.GetInt32(1),
                    NumeroLote = dr.GetString(2), FechaEntrada = dr.GetDateTime(3),
                    FechaCaducidad = dr.IsDBNull(4) ? (DateTime?)null : dr.GetDateTime(4),
                    CantidadInicial = dr.GetDecimal(5), CantidadActual = dr.GetDecimal(6),
                    Almacen = dr.IsDBNull(7) ? "" : dr.GetString(7),
                    IdProveedor = dr.IsDBNull(8) ? (int?)null : dr.GetInt32(8),
                    Estado = dr.IsDBNull(9) ? "ACTIVO" : dr.GetString(9),
                    Observaciones = dr.GetString(10),
                    Tono = dr.IsDBNull(11) ? "" : dr.GetString(11),
                    Ancho = dr.IsDBNull(12) ? 0m : dr.GetDecimal(12),
                    IdAlmacen = dr.IsDBNull(13) ? (int?)null : dr.GetInt32(13)
                });
            return lista;
        }

        /// <summary>La forma mínima que pide el núcleo puro.</summary>
        public static List<RolloDisponible> ADisponibles(IEnumerable<Lote> rollos)
            => (rollos ?? Enumerable.Empty<Lote>())
               .Select(l => new RolloDisponible(l.IdLote, l.NumeroLote, l.CantidadActual,
                                                l.CantidadInicial, l.Tono, l.Ancho, l.FechaEntrada))
               .ToList();

        /// <summary>Planea un corte sin tocar nada: sobre el stock actual y las
        /// opciones del artículo.</summary>
        public static PlanCorte PlanearCorte(int idArticulo, decimal metros, int? idAlmacen = null, int idRolloPreferido = 0)
        {
            // Stock is read outside any transaction, so the plan may be stale. DescontarRollo
            // checks each cut again.
            var rollos = ObtenerRollos(idArticulo, idAlmacen);
            return RolloCorteCalculo.Planear(metros, ADisponibles(rollos), ObtenerOpciones(idArticulo), idRolloPreferido);
        }

        // ---------- Descuento: lo llama la venta ----------

        /// <summary>El resultado de un corte: qué rollo, cuántos metros, cuánto
        /// queda y si lo que queda es retazo.</summary>
        public readonly struct CorteAplicado
        {
            public int IdLote { get; }
            public string NumeroRollo { get; }
            public decimal Metros { get; }
            public decimal Remanente { get; }
            public bool QuedaRetazo { get; }
            public CorteAplicado(int idLote, string numero, decimal metros, decimal remanente, bool retazo)
            { IdLote = idLote; NumeroRollo = numero ?? string.Empty; Metros = metros; Remanente = remanente; QuedaRetazo = retazo; }
        }

        /// <summary>
        /// Descuenta los metros de un rollo y registra el movimiento como salida.
        /// Si lo que queda es retazo, marca el rollo como tal.
        /// </summary>
        /// <remarks>
        /// Usa <see cref="TrazabilidadService.RegistrarSalidaLote"/> en la misma
        /// transacción del documento.
        /// </remarks>
        public static CorteAplicado DescontarRollo(SqlConnection cnn, SqlTransaction tx, int idLote, decimal metros,
                                                   string tipoDocumento, int? idDocumento, string usuario)
        {
            // Metres are rounded before the zero check, so a request that rounds to zero is
            // rejected as "nothing to cut".
            metros = RolloCorteCalculo.Redondear(metros);
            if (idLote <= 0 || metros <= 0m)
                throw new InvalidOperationException("No hay rollo ni metros que descontar.");

            // La existencia se LEE AQUÍ, dentro de la transacción: el stock pudo
            // moverse desde que se calculó el plan.
            var rollo = ObtenerRollo(cnn, tx, idLote);
            if (rollo == null) throw new InvalidOperationException($"El rollo #{idLote} no existe en esta base.");
            // Cutting more metres than the roll holds is rejected here, before any movement is
            // written. For example, asking for 5.00 m from a roll with 3.50 m throws and leaves
            // the transaction as it was.
            if (rollo.CantidadActual < metros)
                throw new InvalidOperationException(
                    $"No se pueden cortar {metros:N2} m del rollo {rollo.NumeroLote}: le quedan " +
                    $"{rollo.CantidadActual:N2} m. Otra caja pudo cortar de esa pieza antes; vuelva a " +
                    "elegir el rollo.");

            // The remainder is rounded again so that a subtraction like 12.345 − 2.1 leaves no
            // extra decimal places; the retazo test and the returned Remanente both see the
            // rounded value.
            decimal remanente = RolloCorteCalculo.Redondear(rollo.CantidadActual - metros);

            var opciones = ObtenerOpciones(rollo.IdArticulo);
            bool esRetazo = RolloCorteCalculo.EsRetazo(remanente, opciones.UmbralRetazo);

            new TrazabilidadService().RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
            {
                IdLote = idLote, Cantidad = metros,
                TipoDocumento = tipoDocumento, IdDocumento = idDocumento,
                Usuario = usuario,
                Observaciones = $"Corte de {metros:N2} m del rollo {rollo.NumeroLote}" +
                                (remanente <= 0m ? " (rollo agotado)"
                                 : esRetazo ? $" (queda retazo de {remanente:N2} m)" : string.Empty)
            });

            // A roll cut down to exactly zero is not marked as a retazo, even when zero passes the
            // threshold test, because nothing is left on the shelf. Only a positive remainder
            // changes Estado.
            if (esRetazo && remanente > 0m) MarcarRetazo(cnn, tx, idLote);

            // QuedaRetazo uses the same condition as the marking above, so the caller is told
            // "retazo" only when the roll was actually marked.
            return new CorteAplicado(idLote, rollo.NumeroLote, metros, remanente, esRetazo && remanente > 0m);
        }

        /// <summary>
        /// Descuenta un plan completo, corte por corte.
        /// </summary>
        public static void AplicarCorte(SqlConnection cnn, SqlTransaction tx, PlanCorte plan,
                                        string tipoDocumento, int? idDocumento, string usuario)
        {
            // Each cut reads and checks its own roll, so a shortage on any roll throws partway
            // through the plan. The caller's transaction must roll back to undo the cuts that were
            // already applied.
            foreach (var corte in plan.Cortes)
                DescontarRollo(cnn, tx, corte.IdLote, corte.Metros, tipoDocumento, idDocumento, usuario);
        }

        // ---------- Retazo y merma ----------

        /// <summary>Marca el rollo activo como retazo.</summary>
        private static void MarcarRetazo(SqlConnection cnn, SqlTransaction tx, int idLote)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.Lotes SET Estado = 'RETAZO' " +
                    " WHERE IdLote = @id AND ISNULL(Estado,'ACTIVO') = 'ACTIVO';", cnn, tx);
                cmd.Parameters.AddWithValue("@id", idLote);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[RolloService.MarcarRetazo] " + ex.Message); }
        }

        /// <summary>
        /// Registra la merma de un metraje del rollo como una salida de tipo
        /// MERMA, con quien la autoriza.
        /// </summary>
        public static PlanMerma RegistrarMerma(int idLote, decimal metros, string motivo,
                                               string usuario, int? idUsuarioAutoriza = null)
        {
            // The roll is read without a transaction, and the merma plan is validated against that
            // reading before the transaction opens.
            var rollo = ObtenerRollo(idLote);
            if (rollo == null)
                return new PlanMerma(idLote, 0m, 0m, false, false, "El rollo no existe o ya no está disponible.");

            var plan = RolloCorteCalculo.PlanearMerma(
                new RolloDisponible(rollo.IdLote, rollo.NumeroLote, rollo.CantidadActual,
                                    rollo.CantidadInicial, rollo.Tono, rollo.Ancho, rollo.FechaEntrada),
                metros, motivo);
            // A refused plan returns without opening a connection, and nothing is written.
            if (!plan.Aceptado) return plan;

            using var cnn = SqlConnectionFactory.OpenNew(nameof(RegistrarMerma));
            using var tx = cnn.BeginTransaction();
            try
            {
                var trazabilidad = new TrazabilidadService();
                trazabilidad.RegistrarSalidaLote(cnn, tx, new SalidaLoteDto
                {
                    IdLote = idLote, Cantidad = plan.Metros,
                    TipoDocumento = "MERMA", IdDocumento = null,
                    Usuario = usuario, Observaciones = plan.Motivo
                });

                // Quién autorizó la pérdida queda asentado en el movimiento, no solo
                // como texto en Observaciones.
                bool conAutoriza = ColumnaExiste(cnn, "dbo.MovimientosLote", "IdUsuarioAutoriza", tx);
                using (var cmd = new SqlCommand($@"
UPDATE TOP (1) m
   SET m.TipoMovimiento = 'MERMA'{(conAutoriza ? ", m.IdUsuarioAutoriza = @aut" : string.Empty)}
  FROM dbo.MovimientosLote m
 WHERE m.IdLote = @id AND m.TipoDocumento = 'MERMA' AND m.TipoMovimiento = 'SALIDA';", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@id", idLote);
                    // When no authorizer is given, NULL is stored instead of a missing parameter.
                    cmd.Parameters.AddWithValue("@aut", (object)idUsuarioAutoriza ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
                return plan;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                AppLogger.Debug("[RolloService.RegistrarMerma] " + ex.Message);
                // On failure the plan is refused, no metres are applied, and the roll's current
                // balance is carried in the result.
                return new PlanMerma(idLote, 0m, rollo.CantidadActual, false, false,
                                     "No se pudo registrar la merma: " + ex.Message);
            }
        }

        // ---------- Alta de rollos ----------

        /// <summary>
        /// Da de alta varios rollos en <b>una sola transacción</b>: un lote por
        /// <see cref="AltaRolloDto"/>.
        /// </summary>
        public static int AltaRollos(int idArticulo, IReadOnlyList<AltaRolloDto> rollos,
                                     string almacen, int? idAlmacen,
                                     int? idProveedor, int? idDocumento, string usuario,
                                     out string error)
        {
            error = string.Empty;
            if (idArticulo <= 0) { error = "Falta el artículo."; return 0; }
            if (rollos == null || rollos.Count == 0) { error = "No hay rollos que dar de alta."; return 0; }

            // Rolls with zero or negative metres, or with a blank number, are dropped silently
            // here. The capture is rejected only if none are left.
            var validos = rollos.Where(r => r.Metros > 0m && !string.IsNullOrWhiteSpace(r.NumeroRollo)).ToList();
            if (validos.Count == 0)
                { error = "Cada rollo necesita número y metraje: un rollo sin metros no es un rollo, y sin número no se puede volver a encontrar en el anaquel."; return 0; }
            // Duplicates are found after trimming and ignoring case, so "R-01" and " r-01" count
            // as the same number. One duplicate rejects the whole capture.
            var repetido = validos.GroupBy(r => r.NumeroRollo.Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (repetido != null)
                { error = "El número de rollo \"" + repetido.Key + "\" viene repetido en la captura."; return 0; }

            using var cnn = SqlConnectionFactory.OpenNew(nameof(AltaRollos));
            using var tx = cnn.BeginTransaction();
            try
            {
                var hechos = AltaRollosEnTrx(cnn, tx, idArticulo, validos, almacen, idAlmacen, idProveedor,
                                             "COMPRA", idDocumento, usuario);
                tx.Commit();
                return hechos;
            }
            catch (Exception ex)
            {
                tx.Rollback();
                AppLogger.Debug("[RolloService.AltaRollos] " + ex.Message);
                // A violation of the unique index on article + number + warehouse is turned into a
                // readable message. Either way, the rollback removes every roll from this capture.
                error = ex.Message.Contains("UX_Lotes_ArtLoteAlm", StringComparison.OrdinalIgnoreCase)
                    ? "Ya existe un rollo con ese número para este artículo en ese almacén."
                    : "No se pudieron dar de alta los rollos: " + ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// Adds rolls inside the caller's transaction. Invalid rows are skipped again here, because
        /// this method can be called directly.
        /// </summary>
        public static int AltaRollosEnTrx(
            SqlConnection cnn, SqlTransaction tx, int idArticulo, IReadOnlyList<AltaRolloDto> rollos,
            string almacen, int? idAlmacen, int? idProveedor,
            string tipoDocumento, int? idDocumento, string usuario)
        {
            var trazabilidad = new TrazabilidadService();
            int hechos = 0;
            foreach (var rollo in rollos)
            {
                if (rollo.Metros <= 0m || string.IsNullOrWhiteSpace(rollo.NumeroRollo)) continue;

                int id = trazabilidad.RegistrarEntradaLote(cnn, tx, new EntradaLoteDto
                {
                    IdArticulo = idArticulo,
                    NumeroLote = rollo.NumeroRollo.Trim(),
                    FechaEntrada = HorarioSistema.Ahora().Date,
                    Cantidad = RolloCorteCalculo.Redondear(rollo.Metros),
                    Almacen = almacen ?? string.Empty, IdAlmacen = idAlmacen,
                    IdProveedor = idProveedor, TipoDocumento = string.IsNullOrWhiteSpace(tipoDocumento) ? "COMPRA" : tipoDocumento,
                    IdDocumento = idDocumento,
                    Usuario = usuario ?? string.Empty,
                    Tono = (rollo.Tono ?? string.Empty).Trim(),
                    Ancho = rollo.Ancho, EsPiezaUnica = true,
                    Observaciones = "Alta de rollo " + rollo.NumeroRollo.Trim()
                                    + (rollo.Ancho > 0m ? $" · ancho {rollo.Ancho:0.##} m" : string.Empty)
                                    + (string.IsNullOrWhiteSpace(rollo.Tono) ? string.Empty : " · tono " + rollo.Tono.Trim())
                                    + (string.IsNullOrWhiteSpace(rollo.Observaciones) ? string.Empty : " · " + rollo.Observaciones.Trim())
                });
                // A failed insert throws so that the caller's transaction rolls back the whole
                // batch instead of keeping only some of the rolls.
                if (id <= 0) throw new InvalidOperationException("No se pudo dar de alta el rollo " + rollo.NumeroRollo + ".");
                hechos++;
            }
            return hechos;
        }

        public static Lote ObtenerRollo(int idLote)
        {
            if (idLote <= 0) return null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ObtenerRollo));
                return ObtenerRollo(cnn, null, idLote);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[RolloService.ObtenerRollo] " + ex.Message);
                return null;
            }
        }

        /// <summary>Lee un rollo completo dentro de la conexión/transacción del
        /// llamador.</summary>
        public static Lote ObtenerRollo(SqlConnection cnn, SqlTransaction tx, int idLote)
        {
            if (idLote <= 0) return null;
            // Unlike the list query, NULL Tono or Ancho becomes '' or 0 in SQL, so the reader can
            // use GetString and GetDecimal directly.
            string sel = ColumnaExiste(cnn, "dbo.Lotes", "Tono", tx)
                ? "ISNULL(l.Tono,''), ISNULL(l.Ancho,0), l.IdAlmacen"
                : "CAST('' AS NVARCHAR(60)), CAST(0 AS DECIMAL(18,3)), CAST(NULL AS INT)";

            using var cmd = new SqlCommand($@"
SELECT l.IdLote, l.IdArticulo, l.NumeroLote, l.CantidadInicial, l.CantidadActual,
       ISNULL(l.Almacen,''), ISNULL(l.Estado,'ACTIVO'), l.FechaEntrada, {sel},
       ISNULL(a.Clave,''), ISNULL(a.Nombre,'')
  FROM dbo.Lotes l
  LEFT JOIN dbo.Articulos a ON a.IdArticulo = l.IdArticulo
 WHERE l.IdLote = @id;", cnn, tx);
            cmd.Parameters.AddWithValue("@id", idLote);
            using var dr = cmd.ExecuteReader();
            // When no row is found the result is null, and callers treat null as "roll does not
            // exist".
            if (!dr.Read()) return null;
            return new Lote
            {
                IdLote = dr.GetInt32(0), IdArticulo = dr.GetInt32(1),
                NumeroLote = dr.GetString(2),
                CantidadInicial = dr.GetDecimal(3), CantidadActual = dr.GetDecimal(4),
                Almacen = dr.GetString(5), Estado = dr.GetString(6),
                FechaEntrada = dr.GetDateTime(7),
                Tono = dr.GetString(8), Ancho = dr.GetDecimal(9),
                IdAlmacen = dr.IsDBNull(10) ? (int?)null : dr.GetInt32(10),
                ClaveArticulo = dr.GetString(11), NombreArticulo = dr.GetString(12)
            };
        }

        /// <summary>Sugiere el próximo número de rollo para un artículo, siguiendo
        /// los números que ya tiene en la base.</summary>
        public static NumeroSugerido SugerirNumero(int idArticulo, string prefijo)
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(SugerirNumero));
                return SugerirNumero(cnn, null, idArticulo, prefijo);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[RolloService.SugerirNumero] " + ex.Message);
                // If the database cannot be read, the suggestion is built with no existing
                // numbers.
                return CapturaRollos.Siguiente(prefijo, null);
            }
        }

        /// <summary>Igual, pero con los números ya capturados y aún no guardados
        /// <b>además</b> de los de la base.</summary>
        public static NumeroSugerido SugerirNumero(int idArticulo, string prefijo, IEnumerable<string> ademas)
        {
            List<string> numerosDeBase;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(SugerirNumero));
                numerosDeBase = NumerosDelArticulo(cnn, null, idArticulo);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[RolloService.SugerirNumero] " + ex.Message);
                numerosDeBase = new List<string>();
            }

            // Numbers captured on screen are added to the numbers already in the database, so a
            // batch does not suggest the same number twice.
            return CapturaRollos.Siguiente(prefijo, numerosDeBase.Concat(ademas ?? Array.Empty<string>()));
        }

        /// <summary>Siguiente número para un artículo <b>dentro de una transacción
        /// que el llamador ya abrió</b>, para ver también las filas sin confirmar.</summary>
        public static NumeroSugerido SugerirNumero(SqlConnection cnn, SqlTransaction tx, int idArticulo, string prefijo)
            => CapturaRollos.Siguiente(prefijo, NumerosDelArticulo(cnn, tx, idArticulo));

        /// <summary>Los <c>NumeroLote</c> que el artículo ya tiene en la base
        /// (todos sus lotes, en cualquier almacén).</summary>
        public static List<string> NumerosDelArticulo(SqlConnection cnn, SqlTransaction tx, int idArticulo)
        {
            var numeros = new List<string>();
            if (idArticulo <= 0) return numeros;
            // Every lot of the article is read, in any warehouse and any state, so a used-up
            // roll's number still counts.
            using var cmd = new SqlCommand("SELECT NumeroLote FROM dbo.Lotes WHERE IdArticulo = @art;", cnn, tx);
            cmd.Parameters.AddWithValue("@art", idArticulo);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
                if (!dr.IsDBNull(0)) numeros.Add(dr.GetString(0));
            return numeros;
        }

        /// <summary>Nombre del almacén por id (para guardar el lote con su nombre,
        /// porque la tabla Lotes conserva el texto en la columna Almacen).</summary>
        public static string NombreAlmacen(int? idAlmacen)
        {
            if (!idAlmacen.HasValue || idAlmacen.Value <= 0) return string.Empty;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(NombreAlmacen));
                using var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(Nombre,'') FROM dbo.Almacenes WHERE IdAlmacen = @id;", cnn);
                cmd.Parameters.AddWithValue("@id", idAlmacen.Value);
                var v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? string.Empty : Convert.ToString(v).Trim();
            }
            catch (Exception ex) { AppLogger.Debug("[RolloService.NombreAlmacen] " + ex.Message); return string.Empty; }
        }

        /// <summary>
        /// Resuelve el IdLote a partir de lo que quedó capturado en una línea del
        /// pedido (el artículo + el número de rollo + el almacén). Sirve para
        /// líneas que traían el IdLote en cero.
        /// </summary>
        public static int ResolverIdLote(int idArticulo, string numeroLote, string almacen)
        {
            if (idArticulo <= 0 || string.IsNullOrWhiteSpace(numeroLote)) return 0;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew(nameof(ResolverIdLote));
                using var cmd = new SqlCommand(@"
SELECT TOP 1 IdLote FROM dbo.Lotes
 WHERE IdArticulo = @art AND LTRIM(RTRIM(NumeroLote)) = @num
   AND (@alm = N'' OR LTRIM(RTRIM(Almacen)) = @alm)
 ORDER BY CASE WHEN LTRIM(RTRIM(Almacen)) = @alm THEN 0 ELSE 1 END, IdLote DESC;", cnn);
                cmd.Parameters.AddWithValue("@art", idArticulo);
                cmd.Parameters.AddWithValue("@num", numeroLote.Trim());
                cmd.Parameters.AddWithValue("@alm", (almacen ?? string.Empty).Trim());
                var v = cmd.ExecuteScalar();
                if (v != null && v != DBNull.Value) return Convert.ToInt32(v);

                // Sin coincidencia en ese almacén, se toma el rollo con ese número
                // en cualquier almacén.
                using var cmdCualquiera = new SqlCommand(@"
SELECT TOP 1 IdLote FROM dbo.Lotes
 WHERE IdArticulo = @art AND LTRIM(RTRIM(NumeroLote)) = @num
 ORDER BY IdLote DESC;", cnn);
                cmdCualquiera.Parameters.AddWithValue("@art", idArticulo);
                cmdCualquiera.Parameters.AddWithValue("@num", numeroLote.Trim());
                var v2 = cmdCualquiera.ExecuteScalar();
                return v2 == null || v2 == DBNull.Value ? 0 : Convert.ToInt32(v2);
            }
            catch (Exception ex) { AppLogger.Debug("[RolloService.ResolverIdLote] " + ex.Message); return 0; }
        }

        // ---------- helpers ----------

        /// <summary>
        /// Si una columna existe: este módulo opera sobre un esquema que quizá no
        /// está aplicado del todo y antes de cada lectura se pregunta.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna, SqlTransaction tx = null)
        {
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END;", cnn, tx);
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                var v = cmd.ExecuteScalar();
                // Any failure counts as "the column does not exist", so reads fall back to the
                // reduced column set.
                return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
            }
            catch (Exception ex) { AppLogger.Debug("[RolloService.ColumnaExiste] " + ex.Message); return false; }
        }

        private static string LeerTexto(string clave)
        {
            try { return (new ConfigService().Get(clave) ?? string.Empty).Trim(); }
            catch (Exception ex) { AppLogger.Debug("[RolloService.Config] " + ex.Message); return string.Empty; }
        }

        /// <summary>Decimal de configuración. Lo que no se entiende o no es positivo
        /// es <b>cero</b>. Se lee con cultura invariante.</summary>
        private static decimal LeerDecimal(string clave)
        {
            string v = LeerTexto(clave);
            if (v.Length == 0) return 0m;
            // Values are read with the invariant culture, so "0.5" means half and "0,5" is not
            // read as half. Negative or unreadable values become 0.
            return decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0m ? d : 0m;
        }

        private static bool EsVerdadero(string v)
        {
            v = (v ?? string.Empty).Trim();
            // Only TRUE, 1, SI or SÍ count as true, ignoring case. Anything else, including an
            // empty value, is false.
            return v.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || v == "1"
                || v.Equals("SI", StringComparison.OrdinalIgnoreCase)
                || v.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
        }
    }
}
