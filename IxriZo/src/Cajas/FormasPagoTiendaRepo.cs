using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;

namespace IxriZo.Cajas
{
    /// <summary>
    /// V520: las tablas <c>FormaPagoTienda</c> (qué formas de pago ofrece cada tienda)
    /// y <c>FormaPagoCaja</c> (qué formas de pago cobra cada caja). Leer las asignaciones,
    /// escribir las de una forma o las de una tienda, y dejar un renglón de auditoría por cambio.
    /// Sin estado de UI, para que la regla se pueda correr contra la BD de verdad en una prueba.
    ///
    /// <para><b>Tabla vacía = "se ofrece en todas".</b> Por eso, si al guardar quedan marcadas
    /// todas las tiendas, se guarda la tabla vacía.</para>
    /// </summary>
    public static class FormasPagoTiendaRepo
    {
        private const string Origen = "FormasPagoTiendaRepo";

        /// <summary>
        /// Vacía la caché de asignaciones, para que la siguiente lectura vuelva a la base.
        /// </summary>
        public static void Invalidar()
        {
            lock (_lock)
            {
                _asignaciones = null;
                _cajas = null;
            }
        }

        private static List<(int idFormaPago, int idTienda)> _asignaciones, _cajas;
        private static int _cajasDeLaTienda;
        private static long _leidoEn;
        private const int SegundosDeCache = 60;
        private static readonly object _lock = new object();

        /// <summary>El texto que lleva la acción del renglón de auditoría por tienda.</summary>
        public const string AccionTienda = "Forma de pago por tienda";

        /// <summary>El texto que lleva la acción del renglón de auditoría por caja.</summary>
        public const string AccionCaja = "Forma de pago por caja";

        public const string RecursoCandado = "IxriZo:FormasPagoPorTienda";

        public const string AvisoDeConsulta =
            "La tienda está trabajando sin conexión con la nube: esta ventana se abre en consulta. " +
            "Dónde se ofrece cada forma de pago se captura cuando la conexión se restablece, para que llegue a todas las cajas.";

        public const string AvisoSinConexionAlGuardar =
            "No se guardó: la tienda se quedó sin conexión con la nube. Lo capturado no llegaría a las demás cajas.\n\n" +
            "Vuelva a intentarlo cuando la conexión se restablezca.";

        private const string TablaTienda = "FormaPagoTienda";
        private const string ColumnaTienda = "IdTienda";
        private const string TablaCaja = "FormaPagoCaja";
        private const string ColumnaCaja = "IdCaja";

        /// <summary>
        /// Si la base ya tiene la tabla <c>FormaPagoCaja</c>.
        /// </summary>
        public static bool HayNivelDeCaja(SqlConnection cnn, SqlTransaction tx) => Existe(cnn, tx, TablaCaja);

        public static List<CajaDelCatalogo> CajasDeTienda(SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            var catalogo = CatalogoCajas.Listar(cnn, tx, false, out var fallo);
            if (fallo) throw new InvalidOperationException("No se pudo leer el catálogo de cajas.");
            return catalogo
                .Where(c => c.IdTienda == idTienda)
                .OrderBy(c => c.Numero)
                .ThenBy(c => c.IdCaja)
                .ToList();
        }

        /// <summary>
        /// El mundo de las pruebas la sustituye por la conexión de la prueba sin copiar todo
        /// este archivo.
        /// </summary>
        internal static Func<SqlConnection> AbrirConexion { get; set; } = () => SqlConnectionFactory.OpenNew();

        /// <summary>
        /// Las DOS tablas en UN viaje: las formas por tienda y las formas por caja de las cajas
        /// de la tienda pedida.
        /// </summary>
        private static readonly string SqlDeUnViaje =
            "\r\nIF OBJECT_ID(N'dbo.FormaPagoTienda', N'U') IS NOT NULL\r\n" +
            "    EXEC sys.sp_executesql N'SELECT IdFormaPago, IdTienda FROM dbo.FormaPagoTienda WHERE ISNULL(Activo,1) = 1;';\r\n" +
            "ELSE\r\n" +
            "    SELECT CAST(0 AS INT) AS IdFormaPago, CAST(0 AS INT) AS IdTienda WHERE 1 = 0;\r\n" +
            "\r\nIF @t > 0 AND OBJECT_ID(N'dbo.FormaPagoCaja', N'U') IS NOT NULL AND OBJECT_ID(N'dbo.Cajas', N'U') IS NOT NULL AND COL_LENGTH(N'dbo.Cajas', N'IdTienda') IS NOT NULL\r\n" +
            "    EXEC sys.sp_executesql\r\n" +
            "        N'SELECT p.IdFormaPago, p.IdCaja FROM dbo.FormaPagoCaja p\r\n" +
            $"          WHERE ISNULL(p.Activo,1) = 1 AND p.IdCaja IN ({CatalogoCajas.SqlIdsDeCajasDeTienda("@t")});',\r\n" +
            "        N'@t INT', @t = @t;\r\n" +
            "ELSE\r\n" +
            "    SELECT CAST(0 AS INT) AS IdFormaPago, CAST(0 AS INT) AS IdCaja WHERE 1 = 0;";

        /// <summary>
        /// Returns two result sets in order: store rows first, then register rows. Each branch of
        /// the SQL always yields a result set, even an empty one when a table is missing, so
        /// NextResult only fails on a cut-off read.
        /// </summary>
        internal static (List<(int idFormaPago, int idTienda)> Asignaciones, List<(int idFormaPago, int idCaja)> Cajas)
            LeerDeUnViaje(SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            var asignaciones = new List<(int, int)>();
            var cajas = new List<(int, int)>();
            using var cmd = new SqlCommand(SqlDeUnViaje, cnn, tx) { CommandTimeout = 15 };
            cmd.Parameters.Add("@t", SqlDbType.Int).Value = idTienda;
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) asignaciones.Add((rd.GetInt32(0), rd.GetInt32(1)));
            if (!rd.NextResult())
                throw new InvalidOperationException("La lectura de las formas de pago por tienda y por caja llegó incompleta.");
            while (rd.Read()) cajas.Add((rd.GetInt32(0), rd.GetInt32(1)));
            return (asignaciones, cajas);
        }

        public static List<(int idFormaPago, int idTienda)> Leer(out bool falloConsulta)
        {
            falloConsulta = false;
            try
            {
                // Una conexión NUEVA, no la del punto común.
                using (var cnn = AbrirConexion())
                    return Leer(cnn, null);
            }
            catch (Exception ex)
            {
                falloConsulta = true;
                AppLogger.Debug("[FormasPagoTiendaRepo] " + ex.Message);
                return new List<(int, int)>();
            }
        }

        /// <summary>
        /// Las asignaciones activas de <c>FormaPagoTienda</c> bajo la conexión del llamador;
        /// vacía si la tabla no existe.
        /// </summary>
        public static List<(int idFormaPago, int idTienda)> Leer(SqlConnection cnn, SqlTransaction tx)
        {
            var filas = new List<(int, int)>();
            if (!Existe(cnn, tx, TablaTienda)) return filas;
            using var cmd = new SqlCommand(
                "SELECT IdFormaPago, IdTienda FROM dbo.FormaPagoTienda WHERE ISNULL(Activo,1) = 1", cnn, tx)
            { CommandTimeout = 15 };
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) filas.Add((rd.GetInt32(0), rd.GetInt32(1)));
            return filas;
        }

        /// <summary>
        /// Los pares activos (forma de pago, caja) de las cajas de UNA tienda, leídos en el mismo
        /// viaje que las asignaciones por tienda. Vacía si no hay tienda.
        /// </summary>
        public static List<(int idFormaPago, int idCaja)> LeerCajasDeTienda(
            SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            // A non-positive store id skips the database entirely. The SQL would return no
            // register rows in that case anyway.
            if (idTienda <= 0) return new List<(int, int)>();
            return LeerDeUnViaje(cnn, tx, idTienda).Cajas;
        }

        /// <summary>
        /// Las cajas del catálogo que tienen activa una forma de pago, agrupadas por tienda.
        /// </summary>
        public static Dictionary<int, List<CajaDelCatalogo>> CajasDeForma(
            SqlConnection cnn, SqlTransaction tx, int idFormaPago)
        {
            var porTienda = new Dictionary<int, List<CajaDelCatalogo>>();
            // Non-positive ids and a missing table both give an empty result instead of an error.
            // Registers without a store are left out.
            if (idFormaPago <= 0 || !Existe(cnn, tx, TablaCaja)) return porTienda;
            var conPar = new HashSet<int>();
            using (var cmd = new SqlCommand(
                "SELECT IdCaja FROM dbo.FormaPagoCaja WHERE IdFormaPago = @f AND ISNULL(Activo,1) = 1", cnn, tx))
            {
                cmd.Parameters.Add("@f", SqlDbType.Int).Value = idFormaPago;
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) conPar.Add(rd.GetInt32(0));
            }
            if (conPar.Count == 0) return porTienda;
            var catalogo = CatalogoCajas.Listar(cnn, tx, false, out var fallo);
            if (fallo) throw new InvalidOperationException("No se pudo leer el catálogo de cajas.");
            foreach (var caja in catalogo
                .Where(c => c.IdTienda > 0 && conPar.Contains(c.IdCaja))
                .OrderBy(c => c.Numero).ThenBy(c => c.IdCaja))
            {
                // IdTienda is known to be non-null here because the filter above only keeps values
                // greater than zero.
                if (!porTienda.TryGetValue(caja.IdTienda!.Value, out var lista))
                    porTienda[caja.IdTienda.Value] = lista = new List<CajaDelCatalogo>();
                lista.Add(caja);
            }
            return porTienda;
        }

        /// <summary>
        /// En qué tiendas se ofrece una forma de pago (renglones activos). Vacío si la tabla no
        /// existe o si la lectura falla.
        /// </summary>
        public static HashSet<int> TiendasDe(int idFormaPago)
        {
            var ids = new HashSet<int>();
            if (idFormaPago <= 0) return ids;
            // Una conexión NUEVA, no la del punto común.
            try
            {
                using (var cnn = AbrirConexion())
                {
                    if (!Existe(cnn, null, TablaTienda)) return ids;
                    using (var cmd = new SqlCommand(
                        "SELECT IdTienda FROM dbo.FormaPagoTienda WHERE IdFormaPago = @f AND ISNULL(Activo,1) = 1", cnn))
                    {
                        cmd.Parameters.AddWithValue("@f", idFormaPago);
                        using var rd = cmd.ExecuteReader();
                        while (rd.Read()) ids.Add(rd.GetInt32(0));
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[FormasPagoTiendaRepo.TiendasDe] " + ex.Message); }
            return ids;
        }

        /// <summary>
        /// El plan de formas de pago de una tienda y caja, leído bajo la conexión del llamador y sin caché.
        /// </summary>
        public static PlanFormasTienda Plan(SqlConnection cnn, SqlTransaction tx, IEnumerable<int> catalogo,
            int idTienda, int idCaja)
        {
            var (asignaciones, cajasOfrecidas) = LeerDeUnViaje(cnn, tx, idTienda);
            return FormasPagoTienda.Filtrar(catalogo, asignaciones, idTienda,
                id => FormasPagoFlags.EsEfectivo(id), cajasOfrecidas, idCaja);
        }

        /// <summary>
        /// El plan de formas de pago de una tienda y caja con las asignaciones en caché. Si la
        /// lectura falla, el plan se arma sin asignaciones.
        /// </summary>
        public static PlanFormasTienda Plan(IEnumerable<int> catalogo, int idTienda, int idCaja = 0)
        {
            var (asignaciones, cajasOfrecidas, _) = Leidas(idTienda);
            return FormasPagoTienda.Filtrar(catalogo, asignaciones, idTienda,
                id => FormasPagoFlags.EsEfectivo(id), cajasOfrecidas, idCaja);
        }

        /// <summary>
        /// Como <see cref="Plan(IEnumerable{int}, int, int)"/>, pero devuelve null si las
        /// asignaciones no se pudieron leer.
        /// </summary>
        public static PlanFormasTienda? PlanSiSeLee(IEnumerable<int> catalogo, int idTienda, int idCaja = 0)
        {
            var (asignaciones, cajasOfrecidas, seLeyo) = Leidas(idTienda);
            if (!seLeyo) return null;
            return FormasPagoTienda.Filtrar(catalogo, asignaciones, idTienda,
                id => FormasPagoFlags.EsEfectivo(id), cajasOfrecidas, idCaja);
        }

        private static (List<(int, int)>, List<(int, int)>, bool) Leidas(int idTienda)
        {
            lock (_lock)
            {
                // The cache holds one store at a time: asking for another store, or reading after
                // 60 seconds, goes back to the database. TickCount64 is used because it does not
                // jump when the wall clock is changed.
                if (_asignaciones != null && _cajas != null && _cajasDeLaTienda == idTienda &&
                    Environment.TickCount64 - _leidoEn < SegundosDeCache * 1000)
                    return (_asignaciones, _cajas, true);
            }
            // The read runs outside the lock so a slow query does not block other readers. Two
            // threads may both miss and both read; the last one to finish wins, which is harmless
            // because both wrote fresh data.
            try
            {
                // Una conexión NUEVA, no la del punto común.
                using var cnn = AbrirConexion();
                var (asignaciones, cajas) = LeerDeUnViaje(cnn, null, idTienda);
                lock (_lock)
                {
                    _asignaciones = asignaciones;
                    _cajas = cajas;
                    _cajasDeLaTienda = idTienda;
                    _leidoEn = Environment.TickCount64;
                }
                return (asignaciones, cajas, true);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FormasPagoTiendaRepo] lectura: " + ex.Message);
                // A failed read is not cached, so the next call tries the database again. The
                // false flag lets PlanSiSeLee tell "nothing assigned" apart from "could not read".
                return (new List<(int, int)>(), new List<(int, int)>(), false);
            }
        }

        /// <summary>
        /// Las formas de pago activas de <c>FormasPago</c> bajo la transacción del llamador, ordenadas
        /// por clave (o por id si la tabla no tiene columna Clave) y nombre.
        /// </summary>
        public static List<(int id, string clave, string nombre)> LeerFormasActivas(SqlConnection cnn, SqlTransaction tx)
        {
            using var cmdCol = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(N'dbo.FormasPago', N'Clave') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            // Without a Clave column, the id stands in as the key both for display and for
            // ordering.
            bool tieneClave = Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0) == 1;
            string selClave = tieneClave ? "CAST([Clave] AS NVARCHAR(50))" : "CAST(IdFormaPago AS NVARCHAR(50))";
            string orden = tieneClave ? "[Clave]" : "IdFormaPago";
            var filas = new List<(int, string, string)>();
            using var cmd = new SqlCommand(
                $"SELECT IdFormaPago, ISNULL({selClave}, N'') AS Clave, ISNULL(Nombre, N'') AS Nombre " +
                $"FROM dbo.FormasPago WHERE ISNULL(Activo, 1) = 1 ORDER BY {orden}, Nombre", cnn, tx)
            { CommandTimeout = 15 };
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) filas.Add((Convert.ToInt32(rd[0]), Convert.ToString(rd[1]) ?? "", Convert.ToString(rd[2]) ?? ""));
            return filas;
        }

        /// <summary>Todas las tiendas: las que están dadas de baja también, para que la matriz conserve
        /// lo que ya estaba guardado sobre ellas. Bajo la misma transacción que el resto de la carga.</summary>
        public static List<(int id, string nombre)> LeerTiendas(SqlConnection cnn, SqlTransaction tx)
        {
            var filas = new List<(int, string)>();
            using var cmd = new SqlCommand(
                "SELECT IdTienda, ISNULL(Nombre, N'') AS Nombre FROM dbo.Tiendas ORDER BY Nombre, IdTienda", cnn, tx)
            { CommandTimeout = 15 };
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) filas.Add((Convert.ToInt32(rd[0]), Convert.ToString(rd[1]) ?? ""));
            return filas;
        }

        /// <summary>
        /// Guarda qué tiendas ofrecen una forma de pago. <paramref name="tiendas"/> son las casillas
        /// marcadas. Cada cambio deja un renglón de auditoría, en una sola transacción.
        /// </summary>
        public static void Guardar(int idFormaPago, IEnumerable<int> tiendas)
        {
            if (idFormaPago <= 0) return;
            string nombreForma = NombreDeForma(idFormaPago);
            using var cnn = AbrirConexion();
            // The two-argument Guardar takes the lock and runs every write and audit entry inside
            // this transaction. The cache is cleared only after a commit; a failure rolls back and
            // rethrows without touching the cache.
            using var tx = cnn.BeginTransaction();
            try
            {
                Guardar(cnn, tx, idFormaPago, nombreForma, tiendas);
                tx.Commit();
            }
            catch
            {
                // A failed rollback is swallowed so the original exception is the one that reaches
                // the caller.
                try { tx.Rollback(); } catch { }
                throw;
            }
            Invalidar();
        }

        /// <summary>
        /// Escribe los renglones de <c>FormaPagoTienda</c> de una forma (V520/V534) bajo la transacción
        /// y la conexión del llamador. Devuelve las escrituras hechas.
        /// </summary>
        public static int Guardar(SqlConnection cnn, SqlTransaction tx, int idFormaPago,
            string nombreForma, IEnumerable<int> tiendas)
        {
            ArgumentNullException.ThrowIfNull(cnn); ArgumentNullException.ThrowIfNull(tx);
            if (idFormaPago <= 0) return 0;
            ExigirTabla(cnn, tx);
            // The lock is taken before reading the current rows, so two saves cannot both work
            // from the same "before" state and write conflicting rows or audit entries.
            TomarCandado(cnn, tx);
            var sucursales = LeerTiendas(cnn, tx);
            var activas = sucursales.Select(t => t.id).ToHashSet();
            var enviadas = (tiendas ?? Array.Empty<int>()).Where(t => t > 0).ToHashSet();
            var marcadas = enviadas.Where(activas.Contains).ToHashSet();
            // If ids were sent but none are known stores, saving would clear the table, which
            // reads as "offered everywhere". That is refused here instead of silently widening the
            // method.
            if (enviadas.Count > 0 && marcadas.Count == 0)
                throw new InvalidOperationException(
                    "La forma de pago «" + nombreForma + "» quedaría sin ninguna tienda que la ofrezca. " +
                    "Para dejar de usarla, desactívela en Catálogos → Formas de Pago.");
            // "Se ofrece en todas" y "en ninguna" son una sola verdad (V534): si están todas marcadas,
            // la regla guarda la tabla VACÍA.
            if (marcadas.SetEquals(activas)) marcadas.Clear();
            return Escribir(cnn, tx, idFormaPago, nombreForma, TiendasDe(cnn, tx, idFormaPago), marcadas, sucursales);
        }

        /// <summary>
        /// Guarda los cambios de una tienda sobre las tablas de tiendas y de cajas dentro de una sola
        /// transacción.
        /// </summary>
        public static void GuardarDeTienda(int idTienda, string? nombreTienda, IReadOnlyCollection<CambioFormaTienda> cambios)
        {
            using var cnn = AbrirConexion();
            using var tx = cnn.BeginTransaction();
            try
            {
                GuardarDeTienda(cnn, tx, idTienda, nombreTienda, cambios);
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
            Invalidar();
        }

        /// <summary>Guarda los cambios de la matriz sobre <c>FormaPagoTienda</c> y <c>FormaPagoCaja</c>
        /// bajo la transacción del llamador. Devuelve las escrituras hechas.</summary>
        public static int GuardarDeTienda(SqlConnection cnn, SqlTransaction tx, int idTienda,
            string? nombreTienda, IReadOnlyCollection<CambioFormaTienda> cambios)
        {
            ArgumentNullException.ThrowIfNull(cnn); ArgumentNullException.ThrowIfNull(tx);
            if (idTienda <= 0 || cambios == null || cambios.Count == 0) return 0;
            ExigirTabla(cnn, tx);
            TomarCandado(cnn, tx);
            var sucursales = LeerTiendas(cnn, tx);
            // The name passed in replaces the stored one in the audit text only; Tiendas is not
            // updated.
            if (!string.IsNullOrWhiteSpace(nombreTienda))
                sucursales = sucursales.Select(t => t.id == idTienda ? (t.id, nombreTienda.Trim()) : t).ToList();
            var tiendasActivas = sucursales.Select(t => t.id).ToList();
            List<CajaDelCatalogo>? cajasEnLaTienda = null;
            bool? hayNivelDeCaja = null;
            // FirstOrDefault on a missing id gives a default tuple with a null name, so the
            // fallback label "Tienda n" is used.
            string nombreTiendaGuardado = sucursales.FirstOrDefault(t => t.id == idTienda).nombre ?? string.Empty;
            if (string.IsNullOrWhiteSpace(nombreTiendaGuardado)) nombreTiendaGuardado = "Tienda " + idTienda;
            int escrituras = 0;
            foreach (var cambio in cambios)
            {
                if (cambio == null || cambio.IdFormaPago <= 0) continue;
                var antes = TiendasDe(cnn, tx, cambio.IdFormaPago);
                // The effective rule applies per change: an empty list counts as offered in this
                // store. The before list is read again for each change, so an earlier change in
                // the same batch for the same method is seen.
                bool ofreciasEnLaTienda = antes.Count == 0 || antes.Contains(idTienda);
                if (ofreciasEnLaTienda != cambio.SeOfreceEnTienda)
                {
                    var busquedaDelCambio = FormasPagoTienda.TiendasAlCambiar(antes, tiendasActivas, idTienda, cambio.SeOfreceEnTienda);
                    if (!busquedaDelCambio.Valido)
                        throw new InvalidOperationException(
                            "La forma de pago «" + cambio.NombreForma + "» " + busquedaDelCambio.Motivo);
                    escrituras += Escribir(cnn, tx, cambio.IdFormaPago, cambio.NombreForma, antes,
                        busquedaDelCambio.Ids.ToHashSet(), sucursales);
                }
                if (cambio.CajasMarcadas != null)
                {
                    // Table existence and the register list are looked up lazily, once per call,
                    // and only when some change carries register check marks.
                    hayNivelDeCaja ??= HayNivelDeCaja(cnn, tx);
                    cajasEnLaTienda ??= CajasDeTienda(cnn, tx, idTienda);
                    escrituras += EscribirCajas(cnn, tx, cambio, nombreTiendaGuardado, cajasEnLaTienda, hayNivelDeCaja.Value);
                }
            }
            return escrituras;
        }

        private static int EscribirCajas(SqlConnection cnn, SqlTransaction tx, CambioFormaTienda cambio,
            string tienda, IReadOnlyList<CajaDelCatalogo> cajas, bool hayNivelDeCaja)
        {
            var cajasIds = cajas.Select(c => c.IdCaja).ToList();
            var activas = cajas.Where(c => c.Activa).ToList();
            if (cajasIds.Count == 0) return 0;

            // When the method is not offered in the store, all its register pairs there are
            // switched off. That counts as zero writes because no audit entry is made.
            if (!cambio.SeOfreceEnTienda)
            {
                if (hayNivelDeCaja) DesactivarParesDeCajas(cnn, tx, cambio.IdFormaPago, cajasIds);
                return 0;
            }

            var asignacionCajas = FormasPagoTienda.CajasAlGuardar(cambio.CajasMarcadas.ToList(),
                activas.Select(c => c.IdCaja).ToList());
            if (!asignacionCajas.Valido)
                throw new InvalidOperationException(
                    "La forma de pago «" + cambio.NombreForma + "» " + asignacionCajas.Motivo);
            var despuesCajas = asignacionCajas.Ids.ToHashSet();
            // Without the register table, an empty selection ("all registers") needs no row and is
            // accepted. Any narrower selection cannot be stored, so the save fails and the
            // transaction rolls back.
            if (!hayNivelDeCaja)
            {
                if (despuesCajas.Count == 0) return 0;
                throw new InvalidOperationException(
                    "Esta base todavía no tiene la tabla de formas de pago por caja (V743). Corra Administración → Verificar y reparar tablas.");
            }

            // Only pairs for this store's registers are read, so pairs belonging to other stores'
            // registers are neither compared nor touched.
            var antesCajas = ParesDeCajas(cnn, tx, cambio.IdFormaPago, cajasIds);
            if (despuesCajas.SetEquals(antesCajas)) return 0;
            DejarPares(cnn, tx, TablaCaja, ColumnaCaja, cambio.IdFormaPago, antesCajas, despuesCajas);

            string nombreForma = string.IsNullOrWhiteSpace(cambio.NombreForma)
                ? "Forma " + cambio.IdFormaPago
                : cambio.NombreForma.Trim();
            int escrituras = 0;
            foreach (CajaDelCatalogo caja in activas)
            {
                // Here too, an empty set means every active register. Only active registers are
                // audited, but the pairs are compared over every register of the store.
                bool ofreciasEnLaCaja = antesCajas.Count == 0 || antesCajas.Contains(caja.IdCaja);
                bool seOfrece = despuesCajas.Count == 0 || despuesCajas.Contains(caja.IdCaja);
                if (ofreciasEnLaCaja == seOfrece) continue;
                AuditLogService.LogEnTrx(cnn, tx, "Config", AccionCaja,
                    $"«{nombreForma}» · {caja.Nombre} de «{tienda}»: {SeOfreceTexto(ofreciasEnLaCaja)} → {SeOfreceTexto(seOfrece)}",
                    "FormaPago", cambio.IdFormaPago.ToString(CultureInfo.InvariantCulture),
                    "Info", Origen);
                escrituras++;
            }
            return escrituras;
        }

        private static List<int> ParesDeCajas(SqlConnection cnn, SqlTransaction tx, int idFormaPago,
            IReadOnlyCollection<int> cajas)
        {
            var lista = new List<int>();
            if (cajas.Count == 0) return lista;
            using var cmd = new SqlCommand(
                "SELECT IdCaja FROM dbo.FormaPagoCaja WHERE IdFormaPago = @f AND ISNULL(Activo,1) = 1",
                cnn, tx);
            cmd.Parameters.Add("@f", SqlDbType.Int).Value = idFormaPago;
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int caja = rd.GetInt32(0);
                if (cajas.Contains(caja)) lista.Add(caja);
            }
            return lista;
        }

        private static void DesactivarParesDeCajas(SqlConnection cnn, SqlTransaction tx, int idFormaPago,
            IReadOnlyCollection<int> cajas)
        {
            foreach (int caja in cajas) Desactivar(cnn, tx, TablaCaja, ColumnaCaja, idFormaPago, caja);
        }

        private static int Escribir(SqlConnection cnn, SqlTransaction tx, int idFormaPago, string nombreForma,
            IReadOnlyCollection<int> antes,
            HashSet<int> despues, IReadOnlyList<(int id, string nombre)> catalogo)
        {
            // Compared as sets, so the order or repeats of ids in the old list do not count as a
            // change, and no audit entry is written.
            if (despues.SetEquals(antes)) return 0; // guarda de guardado: nada cambió

            DejarPares(cnn, tx, TablaTienda, ColumnaTienda, idFormaPago, antes, despues);

            string nombre = string.IsNullOrWhiteSpace(nombreForma) ? "Forma " + idFormaPago : nombreForma.Trim();
            int escrituras = 0;
            // Qué tiendas perdieron la forma de pago.
            var tiendasQuePerdieron = new List<int>();
            foreach (var (id, nom) in catalogo)
            {
                // An empty list means "offered everywhere". For example, going from empty to {3}
                // with stores 1, 2 and 3 audits stores 1 and 2 as losing the method, and store 3
                // gets no entry.
                bool ofreciaba = antes.Count == 0 || antes.Contains(id);   // vacía = la ofrecía en todas
                bool seOfrece = despues.Count == 0 || despues.Contains(id);
                if (ofreciaba == seOfrece) continue;   // no hubo cambio en esta tienda
                if (!seOfrece) tiendasQuePerdieron.Add(id);
                string tienda = string.IsNullOrWhiteSpace(nom) ? "Tienda " + id : nom.Trim();
                AuditLogService.LogEnTrx(cnn, tx, "Config", AccionTienda,
                    $"«{nombre}» · tienda «{tienda}»: {SeOfreceTexto(ofreciaba)} → {SeOfreceTexto(seOfrece)}",
                    "FormaPago", idFormaPago.ToString(CultureInfo.InvariantCulture),
                    "Info", Origen);
                escrituras++;
            }
            // Un renglón que mira a la CAJA solo tiene sentido bajo una tienda: si ésta dejó de
            // ofrecerla, se apagan también los pares de sus cajas.
            if (tiendasQuePerdieron.Count > 0 && HayNivelDeCaja(cnn, tx))
            {
                var catalogoCajas = CatalogoCajas.Listar(cnn, tx, false, out bool falloCatalogo);
                if (falloCatalogo)
                    throw new InvalidOperationException("No se pudo leer el catálogo de cajas.");
                DesactivarParesDeCajas(cnn, tx, idFormaPago, catalogoCajas
                    .Where(c => c.IdTienda is { } idTienda && tiendasQuePerdieron.Contains(idTienda))
                    .Select(c => c.IdCaja)
                    .ToList());
            }
            return escrituras;
        }

        /// <summary>
        /// Deja los pares de UNA forma exactamente como se le piden: apaga los que sobran y
        /// activa los que faltan.
        /// </summary>
        private static void DejarPares(SqlConnection cnn, SqlTransaction tx, string tabla, string columna,
            int idFormaPago, IReadOnlyCollection<int> antesActivos, IReadOnlyCollection<int> despues)
        {
            // Deactivations run before activations, each in ascending id order, so concurrent
            // saves touch rows in the same order.
            foreach (int id in antesActivos.Where(x => !despues.Contains(x)).Distinct().OrderBy(x => x))
                Desactivar(cnn, tx, tabla, columna, idFormaPago, id);
            foreach (int id in despues.Where(x => !antesActivos.Contains(x)).Distinct().OrderBy(x => x))
                Activar(cnn, tx, tabla, columna, idFormaPago, id);
        }

        private static void Desactivar(SqlConnection cnn, SqlTransaction tx, string tabla, string columna,
            int idFormaPago, int id)
        {
            using var cmd = new SqlCommand(
                $"UPDATE dbo.{tabla} SET Activo = 0 WHERE IdFormaPago = @f AND {columna} = @k AND ISNULL(Activo,1) = 1",
                cnn, tx);
            cmd.Parameters.Add("@f", SqlDbType.Int).Value = idFormaPago;
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = id;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reactiva el renglón existente y solo si no hay ninguno se agrega uno.
        /// </summary>
        private static void Activar(SqlConnection cnn, SqlTransaction tx, string tabla, string columna,
            int idFormaPago, int id)
        {
            // Reactivates only inactive rows, and inserts only when no row at all exists for the
            // pair, so each pair keeps at most one row and a repeat call makes no duplicate. The
            // insert leaves Activo to the table default; reads treat NULL as active through
            // ISNULL(Activo,1).
            using var cmd = new SqlCommand($@"
UPDATE dbo.{tabla} SET Activo = 1 WHERE IdFormaPago = @f AND {columna} = @k AND ISNULL(Activo,1) = 0;
IF NOT EXISTS (SELECT 1 FROM dbo.{tabla} WHERE IdFormaPago = @f AND {columna} = @k)
    INSERT INTO dbo.{tabla} (IdFormaPago, {columna}) VALUES (@f, @k);", cnn, tx);
            cmd.Parameters.Add("@f", SqlDbType.Int).Value = idFormaPago;
            cmd.Parameters.Add("@k", SqlDbType.Int).Value = id;
            cmd.ExecuteNonQuery();
        }

        private static void TomarCandado(SqlConnection cnn, SqlTransaction tx)
        {
            // The lock belongs to the transaction, so it is released on commit or rollback and
            // needs no explicit release. sp_getapplock returns a negative code on timeout,
            // deadlock or error; a null scalar becomes -999 so it also counts as failure.
            const string sql = @"DECLARE @r INT; EXEC @r = sys.sp_getapplock
                    @Resource = @recurso, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = @espera;
                    SELECT @r;";
            using var cmd = new SqlCommand(sql, cnn, tx);
            cmd.Parameters.Add("@recurso", SqlDbType.NVarChar, 255).Value = RecursoCandado;
            cmd.Parameters.Add("@espera", SqlDbType.Int).Value = EsperaCandadoMs;
            int r = Convert.ToInt32(cmd.ExecuteScalar() ?? -999);
            if (r < 0)
                throw new InvalidOperationException(
                    "Otra persona está guardando en qué tiendas o cajas se ofrecen las formas de pago. " +
                    "Intente de nuevo en un momento.");
        }

        private static string SeOfreceTexto(bool seOfrece) => seOfrece ? "se ofrece" : "no se ofrece";

        private static List<int> TiendasDe(SqlConnection cnn, SqlTransaction tx, int idFormaPago)
        {
            var ids = new List<int>();
            using var cmd = new SqlCommand(
                "SELECT IdTienda FROM dbo.FormaPagoTienda WHERE IdFormaPago = @f AND ISNULL(Activo,1) = 1", cnn, tx);
            cmd.Parameters.Add("@f", SqlDbType.Int).Value = idFormaPago;
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ids.Add(rd.GetInt32(0));
            return ids;
        }

        private static string NombreDeForma(int idFormaPago)
        {
            try
            {
                string? nombre = FormasPagoFlags.Catalogo().FirstOrDefault(f => f.Id == idFormaPago)?.Nombre;
                if (!string.IsNullOrWhiteSpace(nombre)) return nombre.Trim();
            }
            catch (Exception ex) { AppLogger.Debug("[FormasPagoTiendaRepo.NombreDeForma] " + ex.Message); }
            return "Forma " + idFormaPago;
        }

        private static void ExigirTabla(SqlConnection cnn, SqlTransaction tx)
        {
            if (!Existe(cnn, tx, TablaTienda))
                throw new InvalidOperationException(
                    "Esta base todavía no tiene la tabla de formas de pago por tienda (V520). Corra Administración → Verificar y reparar tablas.");
        }

        private static bool Existe(SqlConnection cnn, SqlTransaction tx, string tabla)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + tabla;
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        /// <summary>Milisegundos que espera el candado de guardado (normal 15000).</summary>
        internal static int EsperaCandadoMs { get; set; } = 15000;

        /// <summary>
        /// Si la tienda está trabajando sin conexión con la nube.
        /// </summary>
        internal static Func<bool> EnModoLocal { get; set; }
            = () => Sincronizacion.ConexionRouter.EnModoLocal;
    }
}
