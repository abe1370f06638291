#nullable enable
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace IxriZo.Sincronizacion
{
    /// <summary>Cola de cambios de configuración guardados contra la réplica local mientras no hay
    /// Azure (<c>dbo.ConfiguracionColaSubida</c>). <c>Encolar</c> apunta el cambio dentro de la misma
    /// transacción del guardado; <see cref="Drenar"/> lo lleva a Azure cuando hay conexión y registra
    /// en la bitácora un conflicto con lo que Azure tenga; <see cref="ReaplicarPendientes"/> vuelve a
    /// poner en la réplica lo que sigue en la cola.</summary>
    public static partial class SyncConfiguracionService
    {
        // Estado del último drenado:
        private const int EstadoNinguno = 0;          // todavía no se ha drenado en este arranque
        private const int EstadoLlegoALosRenglones = 1;   // la cola se leyó y Azure la puede recibir
        private const int EstadoFallaAntes = 2;       // la cola no se pudo leer ni preparar: se regresa a Azure sin esperarla
        private const int EstadoSinLlave = 3;         // Azure no tiene la llave natural de configuración (V652): lo pendiente espera

        private static int _estadoUltimoDrenado = EstadoNinguno;

        /// <summary>Renglones de la cola que ya fueron avisados como DETENIDOS: el aviso se da una
        /// sola vez mientras la aplicación sigue arriba.</summary>
        private static readonly ConcurrentDictionary<long, bool> _detenidosAvisados = new();

        private static readonly ConcurrentDictionary<string, bool> _tablasListas = new(StringComparer.Ordinal);

        /// <summary>El último aviso de que el drenado no pudo salir, para que el diagnóstico lo muestre.</summary>
        private static string? _ultimoAvisoSinEsperar;
        internal static string? UltimoAvisoSinEsperar => Volatile.Read(ref _ultimoAvisoSinEsperar);

        private static bool _avisoSinLlave;

        // Pruebas: la cadena local sustituye a la detección del modo local y el modo se puede fijar.
        internal static string? CadenaLocalParaPruebas { get; set; }
        internal static bool? ModoLocalParaPruebas { get; set; }

        /// <summary>¿Hay renglones vivos en la cola que impidan regresar a Azure? Solo se mira cuando el
        /// último drenado llegó a los renglones. La cola vive en la réplica, así que la cuenta se lee de
        /// <paramref name="csLocal"/>. Sin la tabla no hay renglones; con un error se responde <c>true</c>.</summary>
        public static bool BloqueaRegreso(string csLocal, string csAzure)
        {
            // When the last drain did not reach the rows (none yet, a failure before them, or no
            // natural key in Azure), this method does not hold back the return to Azure.
            if (Volatile.Read(ref _estadoUltimoDrenado) != EstadoLlegoALosRenglones)
            {
                return false;
            }

            try
            {
                int n;
                using (var cnn = new SqlConnection(csLocal))
                {
                    cnn.Open();
                    using var cmd = new SqlCommand(
                        "\r\nSELECT CASE WHEN OBJECT_ID(N'dbo.ConfiguracionColaSubida', N'U') IS NULL THEN 0\r\n" +
                        "            ELSE (SELECT COUNT(*) FROM dbo.ConfiguracionColaSubida WHERE Intentos < @tope) END",
                        cnn);
                    // El renglón detenido ya no detiene nada.
                    cmd.Parameters.Add("@tope", SqlDbType.Int).Value = 5;
                    n = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                if (n == 0)
                {
                    return false;
                }

                // Only live rows are counted here. The final decision also depends on whether
                // Azure has the natural key.
                return SubidaConfig.ColaBloqueaRegreso(AzureTieneLlaveNatural(csAzure), n);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[SyncConfiguracion] ¿la cola detiene el regreso?: {ex.Message}");
                // On an error the answer is that the queue blocks, so a change that cannot be
                // counted is never left behind.
                return true;
            }
        }

        /// <summary>Apunta el estado del drenado. El aviso de falla se da solo al entrar en ella: a un
        /// defecto que repite cada minuto no le ganamos nada llenando la bitácora.</summary>
        private static void MarcarEstado(int estado, string? motivoFalla = null)
        {
            // Exchange returns the previous state, so the warning fires only on the change into
            // EstadoFallaAntes. For example, two failures in a row produce one warning, while a
            // failure, then a success, then a failure produce two.
            int anterior = Interlocked.Exchange(ref _estadoUltimoDrenado, estado);

            if (estado != EstadoFallaAntes || anterior == EstadoFallaAntes)
            {
                return;
            }

            string aviso = "La cola de configuración no se pudo leer o preparar; la tienda regresa a Azure sin esperarla: " + motivoFalla;
            Volatile.Write(ref _ultimoAvisoSinEsperar, aviso);
            AppLogger.Warn("[SyncConfiguracion] " + aviso);
        }

        /// <summary>¿La cadena usada para guardar apunta a la réplica local (la misma base)?</summary>
        internal static bool DebeEncolar(string? cadenaUsada)
        {
            if (string.IsNullOrWhiteSpace(cadenaUsada))
            {
                return false;
            }

            if (CadenaLocalParaPruebas is string local)
            {
                // The test string stands in for local mode detection. With it set, only the
                // database comparison counts.
                return ConexionRouter.MismaBaseDeDatos(cadenaUsada, local);
            }

            return ConexionRouter.EnModoLocal && ConexionRouter.CadenaLocalConfigurada() is string loc && ConexionRouter.MismaBaseDeDatos(cadenaUsada, loc);
        }

        internal static void AsegurarTablasReplica(string cadenaUsada)
        {
            // Si venimos encolando a la réplica, allá deben existir sus tablas.
            AsegurarTablas(CadenaLocalParaPruebas ?? ConexionRouter.CadenaLocalConfigurada() ?? cadenaUsada);
        }

        /// <summary>Lee el valor vigente de una clave, en la tabla base o en la de ámbito (tienda/caja).</summary>
        internal static (bool Existe, string? Valor) LeerLugar(SqlConnection cnn, SqlTransaction trx, byte tabla, string clave, int? idTienda, int? idCaja)
        {
            // Tabla 2 reads the base table. Any other value is read as a scope row with its store
            // and register.
            using var cmd = new SqlCommand(tabla == 2 ? SubidaConfig.SqlLeerBase() : SubidaConfig.SqlLeerScope(), cnn, trx);
            cmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = clave;
            if (tabla != 2)
            {
                cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
                cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
            }

            using var dr = cmd.ExecuteReader();
            if (!dr.Read())
            {
                return (false, null);
            }

            // A row that exists with a null value returns (true, null), which is different from a
            // missing row.
            return (true, dr.IsDBNull(0) ? null : dr.GetString(0));
        }

        internal static List<(int? IdTienda, int? IdCaja, string? Valor)> RenglonesDeClave(SqlConnection cnn, SqlTransaction trx, string clave)
        {
            var renglones = new List<(int? IdTienda, int? IdCaja, string? Valor)>();
            // These locks keep every row of the key held until the caller's transaction ends.
            using var cmd = new SqlCommand("SELECT IdTienda, IdCaja, Valor FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave", cnn, trx);
            cmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = clave;
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                renglones.Add((dr.IsDBNull(0) ? null : Convert.ToInt32(dr.GetValue(0), CultureInfo.InvariantCulture),
                               dr.IsDBNull(1) ? null : Convert.ToInt32(dr.GetValue(1), CultureInfo.InvariantCulture),
                               dr.IsDBNull(2) ? null : dr.GetString(2)));
            }
            return renglones;
        }

        // ====================================================================
        // ESCRITURA: dentro de la misma transacción que escribe en local.
        // ====================================================================
        /// <summary>Un cambio guardado contra la réplica local, listo para poner en la cola.
        /// `null` en Tienda/Caja = base para todas. <c>EsSecreto</c> evita dejar el valor en claro
        /// en la bitácora.</summary>
        internal sealed record Entrada(
            byte Tabla, string Clave, int? IdTienda, int? IdCaja, string? Valor, bool EsBaja,
            bool ExistiaAntes, string? ValorAnterior, bool EsSecreto, string TextoAuditoria, string Origen);

        /// <summary>Pone un renglón en la cola dentro de la MISMA transacción del guardado.</summary>
        internal static void Encolar(SqlConnection cnn, SqlTransaction trx, Entrada e)
        {
            ArgumentNullException.ThrowIfNull(cnn);
            ArgumentNullException.ThrowIfNull(trx);

            int? idUsuario = Program.UsuarioActual?.IdUsuario;
            string? nombre = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario;
            // A store Id of zero or less is saved as no origin, and so is a register Id of zero or
            // less.
            int? idTienda = Program.IdTienda > 0 ? Program.IdTienda : null;
            int? idCaja = Program.IdCaja is int c && c > 0 ? Program.IdCaja : null;

            using var cmd = new SqlCommand(
                "\r\nINSERT INTO dbo.ConfiguracionColaSubida\r\n" +
                "    (Tabla, Clave, IdTienda, IdCaja, Valor, EsBaja, ValorAnterior, ExistiaAntes, EsSecreto,\r\n" +
                "     IdUsuario, NombreUsuario, IdTiendaOrigen, IdCajaOrigen, Origen, TextoAuditoria)\r\n" +
                "VALUES\r\n" +
                "    (@Tabla, @Clave, @IdTienda, @IdCaja, @Valor, @EsBaja, @ValorAnterior, @ExistiaAntes, @EsSecreto,\r\n" +
                "     @IdUsuario, @NombreUsuario, @IdTiendaOrigen, @IdCajaOrigen, @Origen, @TextoAuditoria);",
                cnn, trx);
            cmd.Parameters.Add("@Tabla", SqlDbType.TinyInt).Value = e.Tabla;
            cmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = e.Clave;
            cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)e.IdTienda ?? DBNull.Value;
            cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)e.IdCaja ?? DBNull.Value;
            cmd.Parameters.Add("@Valor", SqlDbType.NVarChar, -1).Value = (object?)e.Valor ?? DBNull.Value;
            cmd.Parameters.Add("@EsBaja", SqlDbType.Bit).Value = e.EsBaja;
            cmd.Parameters.Add("@ValorAnterior", SqlDbType.NVarChar, -1).Value = (object?)e.ValorAnterior ?? DBNull.Value;
            cmd.Parameters.Add("@ExistiaAntes", SqlDbType.Bit).Value = e.ExistiaAntes;
            // The secret flag is recomputed from the key and both values, not taken from the
            // caller's flag alone.
            cmd.Parameters.Add("@EsSecreto", SqlDbType.Bit).Value =
                SubidaConfig.EsSecreto(e.Clave, e.EsSecreto, e.Valor, e.ValorAnterior);
            // El nombre llega ya por su camino: para cuando la cola se drene, quizá nadie esté logueado.
            cmd.Parameters.Add("@IdUsuario", SqlDbType.Int).Value = (object?)idUsuario ?? DBNull.Value;
            cmd.Parameters.Add("@NombreUsuario", SqlDbType.NVarChar, 150).Value = (object?)Recortar(nombre, 150) ?? DBNull.Value;
            cmd.Parameters.Add("@IdTiendaOrigen", SqlDbType.Int).Value = (object?)idTienda ?? DBNull.Value;
            cmd.Parameters.Add("@IdCajaOrigen", SqlDbType.Int).Value = (object?)idCaja ?? DBNull.Value;
            cmd.Parameters.Add("@Origen", SqlDbType.NVarChar, 120).Value = (object?)Recortar(e.Origen, 120) ?? DBNull.Value;
            cmd.Parameters.Add("@TextoAuditoria", SqlDbType.NVarChar, -1).Value = (object?)e.TextoAuditoria ?? DBNull.Value;
            cmd.ExecuteNonQuery();
        }

        // ====================================================================
        // DRENADO
        // ====================================================================
        /// <summary>Lleva la cola a Azure en cuanto hay comunicación. Un renglón que falla se queda en
        /// la cola con su intento contado; los que vienen detrás con la misma llave esperan.</summary>
        /// <returns>(renglones completos, motivo de los que se quedaron).</returns>
        public static (int Completos, string? Resultado) Drenar(string csLocal, string csAzure)
        {
            try
            {
                // If both strings point to the same database, draining would apply each row onto
                // itself. This is treated as a failure before the rows.
                if (ConexionRouter.MismaBaseDeDatos(csLocal, csAzure))
                {
                    MarcarEstado(EstadoFallaAntes, "la base local es la misma que Azure");
                    return (0, "la base local es la misma que Azure: no se drena la cola de configuración");
                }

                List<Renglon> cola;
                bool tablaAzureSinLlave;
                try
                {
                    // The local tables are ensured before reading the queue. Azure's tables are
                    // only ensured once Azure is known to have the natural key.
                    AsegurarTablas(csLocal);
                    cola = LeerCola(csLocal);
                    if (cola.Count == 0)
                    {
                        MarcarEstado(EstadoLlegoALosRenglones);   // cola vacía: se puede regresar a Azure
                        return (0, null);
                    }

                    // Sin la llave natural en Azure no hay dónde aplicar la cola: los renglones esperan (V652).
                    tablaAzureSinLlave = !AzureTieneLlaveNatural(csAzure);
                    if (!tablaAzureSinLlave)
                    {
                        AsegurarTablas(csAzure);
                    }
                }
                catch (Exception ex)
                {
                    MarcarEstado(EstadoFallaAntes, ex.Message);
                    try
                    {
                        // The log entry records 0 rows and the message. A failure in logging is
                        // swallowed so it cannot hide the original error.
                        SyncDb.RegistrarLog(csLocal, "ConfiguracionColaSubida", "subida", 0, 0L, "antes de los renglones: " + ex.Message);
                    }
                    catch
                    {
                        // El aviso no debe tapar lo verdaderamente importante
                    }

                    return (0, "la cola de configuración no se pudo leer o preparar: " + ex.Message);
                }

                // The state is marked before the early return, so BloqueaRegreso sees
                // EstadoSinLlave and does not block while the key is missing.
                MarcarEstado(tablaAzureSinLlave ? EstadoSinLlave : EstadoLlegoALosRenglones);

                if (tablaAzureSinLlave)
                {
                    string avisoSinUdl = $"Azure todavía no tiene la llave natural de la configuración (V652, índice " +
                        $"UX_ConfiguracionSistemaScope_LlaveNatural): {cola.Count.ToString(CultureInfo.InvariantCulture)} " +
                        "cambio(s) de configuración guardados sin conexión esperan en la cola.";
                    // The no-key warning is given once, until a pass gets past this check and
                    // clears the flag.
                    if (!_avisoSinLlave)
                    {
                        _avisoSinLlave = true;
                        AppLogger.Warn("[SyncConfiguracion] " + avisoSinUdl);
                        try
                        {
                            SyncDb.RegistrarLog(csLocal, "ConfiguracionColaSubida", "subida", 0, 0L, avisoSinUdl);
                        }
                        catch
                        {
                            // El aviso no debe tapar lo verdaderamente importante
                        }
                    }

                    return (0, avisoSinUdl);
                }

                _avisoSinLlave = false;

                // The test override wins over the router. This value decides who wins a conflict
                // for the whole pass.
                bool enModoLocal = ModoLocalParaPruebas ?? ConexionRouter.EnModoLocal;

                int completos = 0;
                var problemas = new List<string>();
                var claves = new HashSet<string>(StringComparer.Ordinal);

                foreach (var r in cola)
                {
                    // El renglón detenido ya no se vuelve a aplicar:
                    if (SubidaConfig.EstaDetenido(r.Intentos))
                    {
                        // TryAdd allows one warning per stopped row for as long as the process
                        // runs.
                        if (_detenidosAvisados.TryAdd(r.IdCola, true))
                        {
                            AppLogger.Warn($"[SyncConfiguracion] el cambio de {r.Clave} " +
                                $"(cola {r.IdCola.ToString(CultureInfo.InvariantCulture)}) está DETENIDO tras " +
                                $"{r.Intentos.ToString(CultureInfo.InvariantCulture)} intentos y no se volverá a aplicar; " +
                                $"queda en dbo.ConfiguracionColaSubida con su motivo: {r.UltimoError}");
                        }

                        continue;
                    }
                    // Once a row fails, every later row with the same key is skipped for the rest
                    // of this pass. This keeps a newer change from landing before an older one.
                    // The order comes from LeerCola, which sorts by IdCola.
                    if (claves.Contains(r.Llave))
                    {
                        // Un renglón anterior de la misma llave ya falló en esta pasada: se respeta el orden.
                        continue;
                    }

                    try
                    {
                        AplicarRenglon(csLocal, csAzure, r, enModoLocal);
                        completos++;
                    }
                    catch (Exception ex)
                    {
                        // The key is recorded before the failure is noted, so even if AnotarFalla
                        // cannot write, the rows behind this one still wait.
                        claves.Add(r.Llave);
                        problemas.Add($"{r.Clave}: {ex.Message}");
                        // Se cuenta el intento: tras el tope el renglón queda detenido y deja de atorar la cola.
                        int intentos = AnotarFalla(csLocal, r.IdCola, ex.Message, r.Intentos);
                        AppLogger.Warn($"[SyncConfiguracion] el cambio de {r.Clave} (cola {r.IdCola.ToString(CultureInfo.InvariantCulture)}) se queda en la cola: {ex.Message}");

                        // A row can stop on this very failure. The count returned by AnotarFalla,
                        // not the count read at the start, decides whether the row is reported as
                        // stopped.
                        if (SubidaConfig.EstaDetenido(intentos) && _detenidosAvisados.TryAdd(r.IdCola, true))
                        {
                            AppLogger.Warn($"[SyncConfiguracion] el cambio de {r.Clave} " +
                                $"(cola {r.IdCola.ToString(CultureInfo.InvariantCulture)}) queda DETENIDO tras " +
                                $"{intentos.ToString(CultureInfo.InvariantCulture)} intentos: " +
                                $"no se volverá a aplicar ni detiene el regreso a Azure; queda en " +
                                $"dbo.ConfiguracionColaSubida con su motivo.");
                        }
                    }
                }

                string? resultado = problemas.Count == 0
                    ? null
                    : problemas.Count.ToString(CultureInfo.InvariantCulture) + " cambio(s) de configuración se quedan en la cola: " + string.Join(" · ", problemas.Take(5));

                // Nothing is written to the log when the pass neither completed nor left behind
                // any row, for example when every row was already stopped.
                if (completos > 0 || resultado != null)
                {
                    try
                    {
                        SyncDb.RegistrarLog(csLocal, "ConfiguracionColaSubida", "subida", completos, 0L, resultado);
                    }
                    catch
                    {
                        // El aviso no debe tapar lo verdaderamente importante
                    }
                }

                return (completos, resultado);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[SyncConfiguracion] drenado de la cola de configuración: {ex.Message}");
                return (0, $"drenado de la cola de configuración: {ex.Message}");
            }
        }

        /// <summary>Vuelve a aplicar en la réplica local los renglones vivos de la cola y devuelve cuántos.</summary>
        public static int ReaplicarPendientes(string csLocal)
        {
            try
            {
                AsegurarTablas(csLocal);
                var cola = LeerCola(csLocal);
                if (cola.Count == 0)
                {
                    return 0;
                }

                using var cnn = new SqlConnection(csLocal);
                cnn.Open();
                // All rows are merged in one transaction. If any merge throws, the commit is never
                // reached, disposing the transaction rolls everything back, and the method returns
                // 0.
                var trx = cnn.BeginTransaction();
                try
                {
                    foreach (var r in cola)
                    {
                        // Los detenidos no se reaplican.
                        if (SubidaConfig.EstaDetenido(r.Intentos))
                        {
                            continue;
                        }

                        // Rows with an unknown table are left out here, the same way the count
                        // below leaves them out.
                        if (r.Tabla == 1 || r.Tabla == 2)
                        {
                            AplicarMerge(cnn, trx, r);
                        }
                    }

                    trx.Commit();
                    // Solo los que sí pasaron (ver el filtro de arriba).
                    return cola.Count(r => !SubidaConfig.EstaDetenido(r.Intentos) && (r.Tabla == 1 || r.Tabla == 2));
                }
                finally
                {
                    trx.Dispose();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[SyncConfiguracion] reaplicar lo pendiente en la réplica: {ex.Message}");
                return 0;
            }
        }

        /// <summary>Cuántos cambios de configuración esperan en la cola (para el menú y el diagnóstico).</summary>
        public static int Pendientes(string csLocal)
        {
            using var cnn = new SqlConnection(csLocal);
            cnn.Open();
            // Unlike BloqueaRegreso, this count includes stopped rows. Errors are not caught here
            // and reach the caller.
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.ConfiguracionColaSubida', N'U') IS NULL THEN 0 ELSE (SELECT COUNT(*) FROM dbo.ConfiguracionColaSubida) END", cnn);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>¿Azure tiene el índice único de la llave natural de <c>ConfiguracionSistemaScope</c>?
        /// Mientras falte, el drenado no tiene por dónde llevar la cola (V652).</summary>
        private static bool AzureTieneLlaveNatural(string csAzure)
        {
            using var cnn = new SqlConnection(csAzure);
            cnn.Open();
            using var cmd = new SqlCommand(
                "\r\nSELECT COUNT(*) FROM sys.indexes\r\n" +
                " WHERE name = @n AND object_id = OBJECT_ID(N'dbo.ConfiguracionSistemaScope');", cnn);
            cmd.Parameters.Add("@n", SqlDbType.NVarChar, 128).Value = "UX_ConfiguracionSistemaScope_LlaveNatural";
            // Exactly one index with that name on the table counts as present.
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }

        private static List<Renglon> LeerCola(string csLocal)
        {
            var lista = new List<Renglon>();
            using var cnn = new SqlConnection(csLocal);
            cnn.Open();
            using var cmd = new SqlCommand(
                "\r\nSELECT IdCola, Marca, Tabla, Clave, IdTienda, IdCaja, Valor, EsBaja, ValorAnterior, ExistiaAntes, EsSecreto,\r\n" +
                "       IdUsuario, NombreUsuario, IdTiendaOrigen, IdCajaOrigen, Origen, TextoAuditoria, Fecha, Intentos, UltimoError\r\n" +
                "  FROM dbo.ConfiguracionColaSubida\r\n" +
                " ORDER BY IdCola;", cnn);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                lista.Add(new Renglon
                {
                    IdCola = dr.GetInt64(0),
                    Marca = dr.GetGuid(1),
                    Tabla = dr.GetByte(2),
                    Clave = dr.GetString(3),
                    IdTienda = Entero(4),
                    IdCaja = Entero(5),
                    Valor = Texto(6),
                    EsBaja = dr.GetBoolean(7),
                    ValorAnterior = Texto(8),
                    ExistiaAntes = dr.GetBoolean(9),
                    EsSecreto = dr.GetBoolean(10),
                    IdUsuario = Entero(11),
                    NombreUsuario = Texto(12),
                    IdTiendaOrigen = Entero(13),
                    IdCajaOrigen = Entero(14),
                    Origen = Texto(15),
                    TextoAuditoria = Texto(16),
                    Fecha = dr.GetDateTime(17),
                    Intentos = dr.GetInt32(18),
                    UltimoError = Texto(19)
                });
            }
            return lista;

            int? Entero(int i) => dr.IsDBNull(i) ? null : Convert.ToInt32(dr.GetValue(i), CultureInfo.InvariantCulture);
            string? Texto(int i) => dr.IsDBNull(i) ? null : dr.GetString(i);
        }

        private sealed class Renglon
        {
            public long IdCola;
            public Guid Marca;
            public byte Tabla;
            public string Clave = string.Empty;
            public int? IdTienda;
            public int? IdCaja;
            public string? Valor;
            public bool EsBaja;
            public string? ValorAnterior;
            public bool ExistiaAntes;
            public bool EsSecreto;
            public int? IdUsuario;
            public string? NombreUsuario;
            public int? IdTiendaOrigen;
            public int? IdCajaOrigen;
            public string? Origen;
            public string? TextoAuditoria;
            public DateTime Fecha;
            public int Intentos;
            public string? UltimoError;
            /// <summary>
            /// The key ignores case in Clave and folds null store or register into 0, so null and 0
            /// count as the same place. For example, Tabla 1, Clave "iva", IdTienda null and IdCaja
            /// 3 give "1|IVA|0|3".
            /// </summary>
            public string Llave => $"{Tabla}|{Clave.ToUpperInvariant()}|{IdTienda.GetValueOrDefault()}|{IdCaja.GetValueOrDefault()}";
        }

        /// <summary>Lleva un renglón a Azure y lo borra de la cola. Si Azure cambió la clave entretanto y
        /// no estamos en modo local, gana Azure: se registra el conflicto y la réplica se queda con el
        /// valor de Azure. Cada renglón se aplica una sola vez gracias a su Marca en
        /// <c>ConfiguracionColaAplicada</c>.</summary>
        private static void AplicarRenglon(string csLocal, string csAzure, Renglon r, bool enModoLocal)
        {
            if (r.Tabla != 1 && r.Tabla != 2)
            {
                throw new InvalidOperationException("renglón de cola con tabla desconocida (" + r.Tabla.ToString(CultureInfo.InvariantCulture) + ")");
            }

            int? idAzure = null;
            Renglon? deAzure = null;

            using (var cnnAz = new SqlConnection(csAzure))
            {
                cnnAz.Open();

                // Sin lock timeout un Azure atorado dejaría colgado el drenado.
                using (var ajustes = new SqlCommand("SET XACT_ABORT ON; SET LOCK_TIMEOUT 5000;", cnnAz))
                {
                    ajustes.ExecuteNonQuery();
                }

                using var trxAz = cnnAz.BeginTransaction();
                try
                {
                    // ¿Azure ya recibió este renglón? Entonces no se vuelve a aplicar.
                    bool yaEstaEnAzure;
                    // The UPDLOCK and HOLDLOCK on this lookup hold the Marca range until commit,
                    // so two drains of the same row wait on each other instead of both applying
                    // it. The Marca insert further down runs in this same transaction, and that is
                    // what makes each row land in Azure only once.
                    using (var marca = new SqlCommand("SELECT COUNT(*) FROM dbo.ConfiguracionColaAplicada WITH (UPDLOCK, HOLDLOCK) WHERE Marca = @Marca", cnnAz, trxAz))
                    {
                        marca.Parameters.Add("@Marca", SqlDbType.UniqueIdentifier).Value = r.Marca;
                        yaEstaEnAzure = Convert.ToInt32(marca.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
                    }

                    // When the Marca is already in Azure, an earlier pass committed in Azure but
                    // did not finish the local delete. This pass skips the apply and goes straight
                    // to matching the Id and deleting the row locally. deAzure stays null in that
                    // case, so the row's own EsBaja decides below.
                    if (!yaEstaEnAzure)
                    {
                        // El estado de Azure se lee al aplicar: otro valor pudo llegar mientras el renglón esperaba.
                        var (existeEnAzure, valorEnAzure) = LeerLugar(cnnAz, trxAz, r.Tabla, r.Clave, r.IdTienda, r.IdCaja);

                        bool conflicto = SubidaConfig.HayConflicto(
                            r.ExistiaAntes, r.ValorAnterior, existeEnAzure, valorEnAzure, r.EsBaja, r.Valor);

                        string dondeR = r.Tabla == 2 ? "global (tabla base)" : SubidaConfig.Lugar(r.IdTienda, r.IdCaja);
                        // Recortar only returns null for null input, and the input here is never
                        // null.
                        string origenR = Recortar("Sin conexión" + (string.IsNullOrWhiteSpace(r.Origen) ? string.Empty : ": " + r.Origen), 120)!;

                        // If there is a conflict outside local mode, Azure's value wins. If there
                        // is a conflict in local mode, the row is applied and the conflict is only
                        // written to the audit log further down. With no conflict, the row is
                        // simply applied.
                        if (conflicto && !enModoLocal)
                        {
                            // Gana Azure: el cambio no se aplica y la réplica se empata con el valor de Azure.
                            bool secretoR = SubidaConfig.EsSecreto(r.Clave, r.EsSecreto, r.Valor, r.ValorAnterior, valorEnAzure);

                            string textoR = SubidaConfig.TextoAzureGana(r.ExistiaAntes, r.ValorAnterior, existeEnAzure, valorEnAzure, r.EsBaja, r.Valor, secretoR)
                                + " · " + r.Clave + " · " + dondeR;

                            Rastro(cnnAz, trxAz, r, HorarioSistema.Ahora(), "Configuración sin conexión no aplicada", textoR, "Warning", origenR);

                            // La fecha que se copia a la réplica es la de la fila viva en Azure; si no la hay, la de ahora.
                            DateTime fechaFila = HorarioSistema.Ahora();
                            if (r.Tabla == 1 && existeEnAzure)
                            {
                                using var fechaCmd = new SqlCommand(
                                    "\r\nSELECT TOP 1 FechaModificacion FROM dbo.ConfiguracionSistemaScope\r\n" +
                                    " WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)\r\n" +
                                    " ORDER BY IdConfiguracionScope DESC;", cnnAz, trxAz);
                                fechaCmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = r.Clave;
                                fechaCmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)r.IdTienda ?? DBNull.Value;
                                fechaCmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)r.IdCaja ?? DBNull.Value;
                                if (fechaCmd.ExecuteScalar() is DateTime fechaViva)
                                {
                                    fechaFila = fechaViva;
                                }
                            }

                            // This is the replica's copy of Azure's state. When the key does not
                            // exist in Azure, EsBaja is true, so the local merge removes it as
                            // well.
                            deAzure = new Renglon
                            {
                                Tabla = r.Tabla,
                                Clave = r.Clave,
                                IdTienda = r.IdTienda,
                                IdCaja = r.IdCaja,
                                Valor = valorEnAzure,
                                EsBaja = !existeEnAzure,
                                Fecha = fechaFila
                            };
                        }
                        else
                        {
                            AplicarMerge(cnnAz, trxAz, r);

                            // El rastro de cualquier cambio encolado queda en la bitácora de Azure.
                            if (!string.IsNullOrWhiteSpace(r.TextoAuditoria))
                            {
                                Rastro(cnnAz, trxAz, r, r.Fecha, "Configuración cambiada", r.TextoAuditoria, "Info", origenR);
                            }
                        }

                        if (conflicto && enModoLocal)
                        {
                            bool secretoR = SubidaConfig.EsSecreto(r.Clave, r.EsSecreto, r.Valor, r.ValorAnterior, valorEnAzure);

                            // En modo local gana la tienda: el valor de Azure que se reemplazó queda en la bitácora.
                            string textoR = SubidaConfig.TextoConflicto(existeEnAzure, valorEnAzure, r.EsBaja, r.Valor, secretoR)
                                + " · " + r.Clave + " · " + dondeR;

                            Rastro(cnnAz, trxAz, r, HorarioSistema.Ahora(), "Configuración reemplazada al reconectar", textoR, "Warning", origenR);
                        }

                        // Se aplique o se ignore, el renglón ya se usó.
                        using (var ap = new SqlCommand(
                            "\r\nINSERT INTO dbo.ConfiguracionColaAplicada (Marca, Clave, IdTiendaOrigen, IdCajaOrigen, Conflicto)\r\n" +
                            "VALUES (@Marca, @Clave, @IdTiendaOrigen, @IdCajaOrigen, @Conflicto);", cnnAz, trxAz))
                        {
                            ap.Parameters.Add("@Marca", SqlDbType.UniqueIdentifier).Value = r.Marca;
                            ap.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = r.Clave;
                            ap.Parameters.Add("@IdTiendaOrigen", SqlDbType.Int).Value = (object?)r.IdTiendaOrigen ?? DBNull.Value;
                            ap.Parameters.Add("@IdCajaOrigen", SqlDbType.Int).Value = (object?)r.IdCajaOrigen ?? DBNull.Value;
                            ap.Parameters.Add("@Conflicto", SqlDbType.Bit).Value = conflicto;
                            ap.ExecuteNonQuery();
                        }
                    }

                    if (r.Tabla == 1)
                    {
                        // Solo si Azure quedó con fila viva su Id sirve para empatar el de la réplica.
                        if (!(deAzure != null ? deAzure.EsBaja : r.EsBaja))   // = si quedó fila viva
                        {
                            using var idCmd = new SqlCommand(
                                "\r\nSELECT TOP 1 IdConfiguracionScope FROM dbo.ConfiguracionSistemaScope\r\n" +
                                " WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)\r\n" +
                                " ORDER BY IdConfiguracionScope DESC;", cnnAz, trxAz);
                            idCmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = r.Clave;
                            idCmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)r.IdTienda ?? DBNull.Value;
                            idCmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)r.IdCaja ?? DBNull.Value;
                            object? resultado = idCmd.ExecuteScalar();
                            idAzure = (resultado != null && resultado != DBNull.Value)
                                ? Convert.ToInt32(resultado, CultureInfo.InvariantCulture) : (int?)null;
                        }
                    }

                    // Azure commits first and the replica changes in a separate transaction. If
                    // the local step fails after this point, the row stays queued, but the Marca
                    // already recorded in Azure stops it from being applied a second time.
                    trxAz.Commit();
                }
                catch
                {
                    // A failed rollback is swallowed so that the rethrow carries the original
                    // exception.
                    try { trxAz.Rollback(); }
                    catch
                    {
                        // El error original es el que importa
                    }
                    throw;
                }
            }

            // Ahora sí, la réplica se alinea con Azure.
            using (var cnnLo = new SqlConnection(csLocal))
            {
                cnnLo.Open();
                using var trxLo = cnnLo.BeginTransaction();
                // The order matters here. The merge from Azure's value has to come first so that
                // EmpatarId finds the row. The queue delete commits together with both, so a
                // failure leaves the row queued for the next pass.
                if (deAzure != null)
                {
                    AplicarMerge(cnnLo, trxLo, deAzure);
                }
                if (idAzure != null)
                {
                    EmpatarId(cnnLo, trxLo, r, idAzure.Value);
                }
                using (var del = new SqlCommand("DELETE FROM dbo.ConfiguracionColaSubida WHERE IdCola = @IdCola", cnnLo, trxLo))
                {
                    del.Parameters.Add("@IdCola", SqlDbType.BigInt).Value = r.IdCola;
                    del.ExecuteNonQuery();
                }
                trxLo.Commit();
            }
        }

        private static void AplicarMerge(SqlConnection cnn, SqlTransaction trx, Renglon r)
        {
            bool esBase = r.Tabla == 2;
            using var cmd = new SqlCommand(esBase ? SubidaConfig.SqlMergeBase() : SubidaConfig.SqlMergeScope(), cnn, trx);
            cmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = r.Clave;
            cmd.Parameters.Add("@Valor", SqlDbType.NVarChar, -1).Value = (object?)r.Valor ?? DBNull.Value;
            cmd.Parameters.Add("@EsBaja", SqlDbType.Bit).Value = r.EsBaja;
            if (!esBase)
            {
                cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)r.IdTienda ?? DBNull.Value;
                cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)r.IdCaja ?? DBNull.Value;
                // Only scope rows carry a date. Base rows pass no date.
                cmd.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = r.Fecha;
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>En el mismo destino donde entró el cambio, dentro de la misma transacción que el
        /// cambio en Azure: si el rastro falla, el cambio completo aborta.</summary>
        private static void Rastro(SqlConnection cnn, SqlTransaction trx, Renglon r, DateTime fecha, string accion, string detalle, string severidad, string origen)
        {
            using var cmd = new SqlCommand(
                "\r\nINSERT INTO dbo.AuditLog\r\n" +
                "    (Fecha, IdUsuario, NombreUsuario, IdTienda, IdCaja, Categoria, Accion, EntidadTipo, EntidadId, Severidad, Detalle, Origen)\r\n" +
                "VALUES\r\n" +
                "    (@Fecha, @IdUsuario, @Usuario, @IdTienda, @IdCaja, @Categoria, @Accion, N'Configuracion', @EntidadId, @Severidad, @Detalle, @Origen);",
                cnn, trx);

            cmd.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = fecha;
            cmd.Parameters.Add("@IdUsuario", SqlDbType.Int).Value = (object?)r.IdUsuario ?? DBNull.Value;
            cmd.Parameters.Add("@Usuario", SqlDbType.NVarChar, 150).Value = (object?)r.NombreUsuario ?? DBNull.Value;
            cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)r.IdTiendaOrigen ?? DBNull.Value;
            cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)r.IdCajaOrigen ?? DBNull.Value;
            cmd.Parameters.Add("@Categoria", SqlDbType.NVarChar, 50).Value = "Config";
            cmd.Parameters.Add("@Accion", SqlDbType.NVarChar, 120).Value = accion;
            cmd.Parameters.Add("@EntidadId", SqlDbType.NVarChar, 60).Value = (object?)Recortar(r.Clave, 60) ?? DBNull.Value;
            cmd.Parameters.Add("@Severidad", SqlDbType.NVarChar, 20).Value = severidad;
            cmd.Parameters.Add("@Detalle", SqlDbType.NVarChar, -1).Value = detalle;
            cmd.Parameters.Add("@Origen", SqlDbType.NVarChar, 120).Value = (object?)origen ?? DBNull.Value;

            cmd.ExecuteNonQuery();
        }

        /// <summary>Deja la fila local con el mismo Id que tiene en Azure (la réplica nace con sus
        /// propios Ids). Lo que ocupaba ese Id en la réplica se reinserta con un Id nuevo.</summary>
        private static void EmpatarId(SqlConnection cnn, SqlTransaction trx, Renglon r, int idAzure)
        {
            // This only runs when the replica has a row for this key whose Id differs from the
            // Azure Id. Whatever row holds @IdAzure locally is deleted and reinserted, which gives
            // it a new identity value. Every local row for the key is then deleted, and the newest
            // one's value and date are reinserted under @IdAzure with IDENTITY_INSERT. When @idL
            // is null or already equals @IdAzure, nothing changes.
            using var cmd = new SqlCommand(
                "\r\nSET NOCOUNT ON;\r\n" +
                "DECLARE @idL INT, @valL NVARCHAR(MAX), @fecL DATETIME;\r\n" +
                "SELECT TOP 1 @idL = IdConfiguracionScope, @valL = Valor, @fecL = FechaModificacion\r\n" +
                "  FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)\r\n" +
                " WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)\r\n" +
                " ORDER BY IdConfiguracionScope DESC;\r\n" +
                "\r\n" +
                "IF @idL IS NOT NULL AND @idL <> @IdAzure\r\n" +
                "BEGIN\r\n" +
                "    DECLARE @otro TABLE (Clave NVARCHAR(150), Valor NVARCHAR(MAX), IdTienda INT, IdCaja INT, FechaModificacion DATETIME);\r\n" +
                "    DELETE FROM dbo.ConfiguracionSistemaScope\r\n" +
                "    OUTPUT deleted.Clave, deleted.Valor, deleted.IdTienda, deleted.IdCaja, deleted.FechaModificacion INTO @otro\r\n" +
                "     WHERE IdConfiguracionScope = @IdAzure;\r\n" +
                "    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja, FechaModificacion)\r\n" +
                "    SELECT Clave, Valor, IdTienda, IdCaja, FechaModificacion FROM @otro;\r\n" +
                "\r\n" +
                "    DELETE FROM dbo.ConfiguracionSistemaScope\r\n" +
                "     WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0);\r\n" +
                "    SET IDENTITY_INSERT dbo.ConfiguracionSistemaScope ON;\r\n" +
                "    INSERT INTO dbo.ConfiguracionSistemaScope (IdConfiguracionScope, Clave, Valor, IdTienda, IdCaja, FechaModificacion)\r\n" +
                "    VALUES (@IdAzure, @Clave, @valL, @IdTienda, @IdCaja, @fecL);\r\n" +
                "    SET IDENTITY_INSERT dbo.ConfiguracionSistemaScope OFF;\r\n" +
                "END",
                cnn, trx);
            cmd.Parameters.Add("@Clave", SqlDbType.NVarChar, 150).Value = r.Clave;
            cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object?)r.IdTienda ?? DBNull.Value;
            cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object?)r.IdCaja ?? DBNull.Value;
            cmd.Parameters.Add("@IdAzure", SqlDbType.Int).Value = idAzure;
            cmd.ExecuteNonQuery();
        }

        /// <summary>Devuelve los intentos ya acumulados (si no se puede apuntar, los leídos más uno).
        /// Eso es lo que decide si ESTA falla lo detiene.</summary>
        private static int AnotarFalla(string csLocal, long idCola, string mensaje, int intentosPrevios)
        {
            try
            {
                using var cnn = new SqlConnection(csLocal);
                cnn.Open();
                using var cmd = new SqlCommand(
                    "UPDATE dbo.ConfiguracionColaSubida SET Intentos = Intentos + 1, UltimoError = @e OUTPUT inserted.Intentos WHERE IdCola = @id", cnn);
                // The message is cut to 400 characters to fit the parameter size.
                cmd.Parameters.Add("@e", SqlDbType.NVarChar, 400).Value = Recortar(mensaje, 400)!;
                cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = idCola;
                object? intentos = cmd.ExecuteScalar();
                // OUTPUT returns nothing when the row no longer exists. The fallback of the
                // previous count plus one still lets this failure decide whether the row stops.
                return intentos == null || intentos == DBNull.Value
                    ? intentosPrevios + 1
                    : Convert.ToInt32(intentos, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[SyncConfiguracion] anotar la falla: {ex.Message}");
                // If the count cannot be written, the same estimate is used, so the stop decision
                // for this pass still happens even though the database keeps the old count.
                return intentosPrevios + 1;
            }
        }

        /// <summary>Quita los espacios de los extremos y recorta al largo de la columna.</summary>
        private static string? Recortar(string? s, int largo)
        {
            if (s == null)
            {
                return null;
            }

            string t = s.Trim();
            // For example, "  abc  " with a length of 2 becomes "ab", because the spaces are
            // trimmed before the cut.
            return t.Length <= largo ? t : t.Substring(0, largo);
        }
    }
}
