/*
 * Resolves configuration values by key from two SQL Server tables: a base table of global values,
 * and an optional scope table whose rows can be tied to a register, a store or neither. A read
 * tries a per-key cache first, then an in-memory snapshot of all short values for the connection
 * and scope, and only then a cascade query. In that cascade a register row beats a store row, a
 * store row beats an unscoped row, and any non-NULL scope value beats the base table. The caches
 * are static and shared by every instance, partitioned by connection string, and both write
 * methods clear them before writing. SetGlobal always writes inside a client transaction and
 * enqueues replica entries when SyncConfiguracionService requires it. SetScoped uses a client
 * transaction only when queueing and otherwise runs one self-contained SQL batch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
public sealed partial class ConfigService
{
    /// <summary>
    /// Used for every connection this instance opens and as the prefix of every cache and snapshot
    /// key, so instances with different strings never share cached values.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Connection strings for which EnsureTable has already been attempted in this process; TryAdd
    /// lets only the first constructor per string run it, even when several are built concurrently.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _esquemaListo
        = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

    // Cache con expiración
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Value, long ExpirationTicks)> _cache
        = new System.Collections.Concurrent.ConcurrentDictionary<string, (string Value, long ExpirationTicks)>();

    /// <summary>
    /// Milliseconds added to Environment.TickCount64 for both per-key cache entries and snapshots;
    /// an entry is served only while the current tick count is strictly below its deadline.
    /// </summary>
    private const long CacheTtlMs = 10000; // 10 segundos

    // Instantánea de configuración, cargada UNA vez por destino de conexión y alcance
    // (tienda+caja). Sirve las lecturas Get/GetScoped/TryGetScoped en memoria para que no
    // tengan que consultar la BD en cada campo que se pinta. Cada tabla se lee en UNA
    // consulta, sin importar cuántas claves se pidan. Migrar de caja ya refleja la caja
    // nueva solo: el contexto de la caja forma parte de la llave. Los cambios propios
    // invalidan la instantánea; un cambio desde otra estación alcanza máximo el TTL de 10 s.
    private const string SqlCascadaAlcance = @"
SELECT TOP 1 Valor
FROM dbo.ConfiguracionSistemaScope
WHERE Clave = @Clave
  AND (
       (@IdCaja IS NOT NULL AND IdCaja = @IdCaja)
    OR (@IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda)
    OR (IdCaja IS NULL AND IdTienda IS NULL)
  )
ORDER BY
    CASE
        WHEN @IdCaja IS NOT NULL AND IdCaja = @IdCaja THEN 0
        WHEN @IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda THEN 1
        ELSE 2
    END,
    IdConfiguracionScope DESC";

    /// <summary>
    /// Base-table upsert; UPDLOCK with HOLDLOCK keeps the key locked from the existence check to
    /// the write, so two concurrent writers of a new key cannot both take the INSERT branch. Used
    /// by SetGlobal and by SetScoped when the scope table is absent.
    /// </summary>
    private const string SqlUpsertGlobal = @"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave)
    UPDATE dbo.ConfiguracionSistema SET Valor = @Valor WHERE Clave = @Clave;
ELSE
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@Clave, @Valor);";

    // Lugar del renglón que se encola para la réplica.
    private const byte LugarAlcance = 1;
    /// <summary>
    /// Which of the two values SetScoped enqueues depends on whether the scope table exists at
    /// write time.
    /// </summary>
    private const byte LugarBase = 2;

    /// <summary>
    /// Holds the effective values for one connection and scope, built by LeerInstantanea with one
    /// query per table; a key in neither collection resolves as an empty string in Get and as
    /// missing in TryGetScoped.
    /// </summary>
    private sealed class Instantanea
    {
        // Claves cuyo valor no pasa de LargoMaximoInstantanea caracteres.
        public required Dictionary<string, string> Valores { get; init; }
        // Claves cuyo valor es más largo; se leen caso por caso de la BD. Fuera de
        // ambas listas, un hueco de la instantánea significa clave ausente.
        public required HashSet<string> Largos { get; init; }
        /// <summary>
        /// Tick-count deadline; ObtenerInstantanea rebuilds the snapshot once
        /// Environment.TickCount64 reaches it.
        /// </summary>
        public required long Vence { get; init; }
    }

    // Umbral por debajo del cual el valor entra en la instantánea; arriba se lee bajo demanda.
    private const int LargoMaximoInstantanea = 4000;

    /// <summary>
    /// Keyed by connection, store and register without the key name, so one snapshot serves every
    /// key read in the same scope.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Instantanea> _instantaneas
        = new System.Collections.Concurrent.ConcurrentDictionary<string, Instantanea>();

    // Vacía la caché (valores e instantáneas) sin pasar por una escritura.
    internal static void InvalidarCache()
    {
        // Both dictionaries are static, so this clears cached values for every instance and every
        // connection string, not only the one being written.
        _cache.Clear();
        _instantaneas.Clear();
        // The CFDI configuration store and ConfigCaja are reset on the same call, so every
        // SetGlobal, SetScoped and Set also resets them.
        IxriZo.CFDI.CfdiConfigStore.InvalidarCache();
        IxriZo.Configuracion.ConfigCaja.OlvidarCaidas();
    }

    /// <summary>
    /// Binds to the connection string ConexionRouter.CadenaActiva returns at construction; an
    /// existing instance keeps that string.
    /// </summary>
    public ConfigService() : this(IxriZo.Sincronizacion.ConexionRouter.CadenaActiva())
    {
    }

    public ConfigService(string connectionString)
    {
        _connectionString = connectionString;
        if (_esquemaListo.TryAdd(connectionString, true))
        {
            // If EnsureTable throws, the marker is removed so the next constructor for the same
            // string retries, and the exception still reaches the caller.
            try { EnsureTable(); }
            catch
            {
                // Si la corrida de EnsureTable tropezó, se olvida el destino
                // para que la próxima instancia vuelva a correrla, en vez de quedar
                // con el esquema sin alterar hasta que se reinicie la app.
                _esquemaListo.TryRemove(connectionString, out _);
                throw;
            }
        }
    }

    /// <summary>
    /// Resolves at the current store and register. A blank key returns an empty string without a
    /// query, and so does a missing key, so callers cannot tell absent from empty here.
    /// </summary>
    public string Get(string clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
            return string.Empty;

        var (idTienda, idCaja) = ObtenerContextoActual();
        return GetConContexto(clave, idTienda, idCaja);
    }

    /// <summary>
    /// Same resolution as Get with explicit ids. Null, zero or negative ids act as no scope because
    /// ParametroId sends them as NULL, but they still form different cache keys (0 gives "0", null
    /// gives "").
    /// </summary>
    public string GetScoped(string clave, int? idTienda = null, int? idCaja = null)
    {
        if (string.IsNullOrWhiteSpace(clave))
            return string.Empty;

        return GetConContexto(clave, idTienda, idCaja);
    }

    /// <summary>
    /// Unlike GetScoped, tells a missing key (false) from an existing empty or NULL value (true
    /// with an empty string). It skips the per-key cache, uses the snapshot when possible and
    /// queries the database otherwise.
    /// </summary>
    public bool TryGetScoped(string clave, int? idTienda, int? idCaja, out string valor)
    {
        valor = string.Empty;
        if (string.IsNullOrWhiteSpace(clave))
            return false;

        var instantanea = ObtenerInstantanea(clave, idTienda, idCaja);
        // A snapshot answer is final unless the key is marked long; a key absent from Valores has
        // no effective value, so false is returned without a query.
        if (instantanea != null && !instantanea.Largos.Contains(clave))
        {
            if (instantanea.Valores.TryGetValue(clave, out var enMemoria))
            {
                valor = enMemoria;
                return true;
            }
            return false;
        }

        // Reached when the snapshot could not be built, when the value is long, or when the key
        // has edge whitespace or non-ASCII characters.
        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();

        if (TablaExiste(cnn, "ConfiguracionSistemaScope"))
        {
            using var cmdAlcance = new SqlCommand(SqlCascadaAlcance, cnn);
            cmdAlcance.Parameters.AddWithValue("@Clave", clave);
            cmdAlcance.Parameters.AddWithValue("@IdTienda", ParametroId(idTienda));
            cmdAlcance.Parameters.AddWithValue("@IdCaja", ParametroId(idCaja));
            object? conAlcance = cmdAlcance.ExecuteScalar();
            // A winning scope row whose Valor is NULL falls through to the base table instead of
            // counting as found.
            if (conAlcance != null && conAlcance != DBNull.Value)
            {
                valor = conAlcance.ToString() ?? string.Empty;
                return true;
            }
        }

        using var cmdBase = new SqlCommand("SELECT Valor FROM dbo.ConfiguracionSistema WHERE Clave = @Clave", cnn);
        cmdBase.Parameters.AddWithValue("@Clave", clave);
        object? global = cmdBase.ExecuteScalar();
        // ExecuteScalar gives null only when no base row exists, the one case reported as missing;
        // a base row with NULL Valor yields true with an empty string.
        if (global == null)
            return false;

        valor = global != DBNull.Value ? global.ToString() ?? string.Empty : string.Empty;
        return true;
    }

    /// <summary>
    /// Shorthand for EstaCajaMarcada with the migration marker key.
    /// </summary>
    public bool EstaCajaMigrada(int? idCaja)
    {
        return EstaCajaMarcada(idCaja, "CFG_INI_MIGRADO");
    }

    public bool EstaCajaMarcada(int? idCaja, string claveMarca)
    {
        // Without a positive register id or the scope table there can be no marker row, so false
        // is returned without reading.
        if (!idCaja.HasValue || idCaja.Value <= 0)
            return false;

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();
        if (!TablaExiste(cnn, "ConfiguracionSistemaScope"))
            return false;

        // Takes the newest row for this marker key and register; LecturaConfigCaja.MarcaDeEstaCaja
        // makes the final decision from the row's value and register.
        using var cmd = new SqlCommand("SELECT TOP 1 Valor, IdCaja FROM dbo.ConfiguracionSistemaScope WHERE Clave = @Clave AND IdCaja = @IdCaja ORDER BY IdConfiguracionScope DESC", cnn);
        cmd.Parameters.AddWithValue("@Clave", claveMarca);
        cmd.Parameters.AddWithValue("@IdCaja", idCaja.Value);

        using var rd = cmd.ExecuteReader();
        if (!rd.Read())
            return false;

        int? idCajaFila = rd.IsDBNull(1) ? null : rd.GetInt32(1);
        return LecturaConfigCaja.MarcaDeEstaCaja(idCaja, idCajaFila, rd.IsDBNull(0) ? null : rd.GetString(0));
    }

    private string GetConContexto(string clave, int? idTienda, int? idCaja)
    {
        // Combines connection string, key and both ids as written; for store 3 and no register the
        // key is "cs|IVA|3|", so every scope combination caches separately.
        string llave = $"{_connectionString}|{clave}|{idTienda}|{idCaja}";
        if (_cache.TryGetValue(llave, out var enCache) && Environment.TickCount64 < enCache.ExpirationTicks)
            return enCache.Value;

        // The snapshot returns an empty string for keys it knows are absent. So LeerDeBd runs only
        // for long values, for keys the snapshot cannot serve, or when the snapshot failed. The
        // result is cached for the TTL even when it is empty.
        string valor = DeInstantanea(clave, idTienda, idCaja) ?? LeerDeBd(clave, idTienda, idCaja);
        _cache[llave] = (valor, Environment.TickCount64 + CacheTtlMs);
        return valor;
    }

    private string? DeInstantanea(string clave, int? idTienda, int? idCaja)
    {
        var instantanea = ObtenerInstantanea(clave, idTienda, idCaja);
        if (instantanea == null)
            return null;
        // Long values are kept out of the snapshot, so null here sends GetConContexto to the
        // database cascade.
        if (instantanea.Largos.Contains(clave))
            return null;

        return instantanea.Valores.TryGetValue(clave, out var valor) ? valor : string.Empty;
    }

    /// <summary>
    /// Returns the cached snapshot for this connection and scope, rebuilding it when missing or
    /// expired. It returns null, forcing a database read, for keys it will not serve and when the
    /// rebuild throws; then the error is logged at debug level and nothing is stored.
    /// </summary>
    private Instantanea? ObtenerInstantanea(string clave, int? idTienda, int? idCaja)
    {
        // Claves con espacios en los extremos o fuera de ASCII se consultan en la BD.
        if (clave.Length != clave.Trim().Length)
            return null;
        // Any char above 127 disqualifies the key; for example 'ñ' is 241.
        foreach (char ch in clave)
        {
            if (ch > 127)
                return null;
        }

        string llave = $"{_connectionString}|{idTienda}|{idCaja}";
        if (!_instantaneas.TryGetValue(llave, out var instantanea) || Environment.TickCount64 >= instantanea.Vence)
        {
            try
            {
                instantanea = LeerInstantanea(idTienda, idCaja);
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ConfigService] instantánea: " + ex.Message, null);
                return null;
            }
            // Two threads rebuilding at once each run the queries, and the later assignment
            // replaces the earlier one.
            _instantaneas[llave] = instantanea;
        }
        return instantanea;
    }

    /// <summary>
    /// Reads the base table once and, when it exists, the scope table once ranked per key. It then
    /// merges them so each key holds the value Cascada would return. Both collections compare keys
    /// ordinally and case-insensitively.
    /// </summary>
    private Instantanea LeerInstantanea(int? idTienda, int? idCaja)
    {
        var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var largos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();

        var globales = new Dictionary<string, (string Valor, bool Largo)>(StringComparer.OrdinalIgnoreCase);
        // Values longer than LargoMaximoInstantanea come back as NULL with a flag of 1, so long
        // texts never load into memory; SQL LEN ignores trailing spaces when measuring.
        using (var cmd = new SqlCommand($@"
SELECT Clave,
       CASE WHEN LEN(Valor) > {LargoMaximoInstantanea} THEN NULL ELSE Valor END,
       CASE WHEN LEN(Valor) > {LargoMaximoInstantanea} THEN 1 ELSE 0 END
FROM dbo.ConfiguracionSistema", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
                globales[rd.GetString(0)] = (rd.IsDBNull(1) ? string.Empty : rd.GetString(1), rd.GetInt32(2) == 1);
        }

        var conAlcance = new Dictionary<string, (string? Valor, bool Largo)>(StringComparer.OrdinalIgnoreCase);
        if (TablaExiste(cnn, "ConfiguracionSistemaScope"))
        {
            // ROW_NUMBER per key ranks a register row 0, a store-only row 1 and an unscoped row 2,
            // newest IdConfiguracionScope first within a rank. Keeping rn = 1 selects the same row
            // SqlCascadaAlcance picks with TOP 1.
            using var cmd = new SqlCommand($@"
SELECT s.Clave,
       CASE WHEN LEN(s.Valor) > {LargoMaximoInstantanea} THEN NULL ELSE s.Valor END,
       CASE WHEN LEN(s.Valor) > {LargoMaximoInstantanea} THEN 1 ELSE 0 END
FROM (
    SELECT Clave, Valor,
        ROW_NUMBER() OVER (PARTITION BY Clave ORDER BY
            CASE
                WHEN @IdCaja IS NOT NULL AND IdCaja = @IdCaja THEN 0
                WHEN @IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda THEN 1
                ELSE 2
            END,
            IdConfiguracionScope DESC) AS rn
    FROM dbo.ConfiguracionSistemaScope
    WHERE (@IdCaja IS NOT NULL AND IdCaja = @IdCaja)
       OR (@IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda)
       OR (IdCaja IS NULL AND IdTienda IS NULL)
) s
WHERE s.rn = 1", cnn);
            cmd.Parameters.AddWithValue("@IdTienda", ParametroId(idTienda));
            cmd.Parameters.AddWithValue("@IdCaja", ParametroId(idCaja));
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                conAlcance[rd.GetString(0)] = (rd.IsDBNull(1) ? null : rd.GetString(1), rd.GetInt32(2) == 1);
        }

        // A long scope winner marks the key long, and a short one wins outright. A NULL winner
        // falls back to the base value, or leaves the key absent when there is no base row.
        // Example: scope winner NULL and base "16" gives "16".
        foreach (var (clave, dato) in conAlcance)
        {
            if (dato.Largo)
            {
                largos.Add(clave);
            }
            else if (dato.Valor != null)
            {
                valores[clave] = dato.Valor;
            }
            else if (globales.TryGetValue(clave, out var global))
            {
                if (global.Largo)
                    largos.Add(clave);
                else
                    valores[clave] = global.Valor;
            }
        }

        // Base keys with no scope row are added as they are; keys already in the scope map are
        // skipped even when their scope value was NULL, since the loop above already applied the
        // fallback.
        foreach (var (clave, global) in globales)
        {
            if (conAlcance.ContainsKey(clave))
                continue;

            if (global.Largo)
                largos.Add(clave);
            else
                valores[clave] = global.Valor;
        }

        return new Instantanea
        {
            Valores = valores,
            Largos = largos,
            Vence = Environment.TickCount64 + CacheTtlMs
        };
    }

    /// <summary>
    /// Opens its own connection and checks for the scope table on every call before running the
    /// cascade.
    /// </summary>
    private string LeerDeBd(string clave, int? idTienda, int? idCaja)
    {
        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();
        return Cascada(cnn, null, clave, idTienda, idCaja, TablaExiste(cnn, "ConfiguracionSistemaScope"));
    }

    /// <summary>
    /// Resolves inside the caller's connection and transaction, so it sees that transaction's
    /// uncommitted writes. The table check is inlined because TablaExiste builds its command
    /// without the transaction, which SqlClient rejects while a local transaction is pending.
    /// </summary>
    internal static string ResolverEnBase(SqlConnection cnn, SqlTransaction? trx, string clave, int? idTienda, int? idCaja)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.ConfiguracionSistemaScope','U') IS NULL THEN 0 ELSE 1 END", cnn, trx);
        bool conAlcance = Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        return Cascada(cnn, trx, clave, idTienda, idCaja, conAlcance);
    }

    /// <summary>
    /// When conAlcance is true, returns the top scope row unless none exists or its Valor is NULL,
    /// and otherwise the base value. A missing or NULL base value becomes an empty string. Example:
    /// register 7 has row "A" and its store has row "B", so "A" wins.
    /// </summary>
    private static string Cascada(SqlConnection cnn, SqlTransaction? trx, string clave, int? idTienda, int? idCaja, bool conAlcance)
    {
        if (conAlcance)
        {
            using var cmdAlcance = new SqlCommand(SqlCascadaAlcance, cnn, trx);
            cmdAlcance.Parameters.AddWithValue("@Clave", clave);
            cmdAlcance.Parameters.AddWithValue("@IdTienda", ParametroId(idTienda));
            cmdAlcance.Parameters.AddWithValue("@IdCaja", ParametroId(idCaja));
            object? valor = cmdAlcance.ExecuteScalar();
            if (valor != null && valor != DBNull.Value)
                return valor.ToString() ?? string.Empty;
        }

        using var cmdBase = new SqlCommand("SELECT Valor FROM dbo.ConfiguracionSistema WHERE Clave = @Clave", cnn, trx);
        cmdBase.Parameters.AddWithValue("@Clave", clave);
        return cmdBase.ExecuteScalar()?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Because useContext is true, this writes at the current store and register in the scope table
    /// when the table exists, not in the base table. Only with no context does it land on an
    /// unscoped scope row.
    /// </summary>
    public void Set(string clave, string valor)
    {
        SetScoped(clave, valor, null, null, true);
    }

    /// <summary>
    /// Lists each key with its effective value for the given scope, using the same precedence as
    /// LeerInstantanea but without the length limit or caching; without the scope table it returns
    /// the base rows ordered by key.
    /// </summary>
    public IEnumerable<(string Clave, string Valor)> ListarEfectivas(int? idTienda, int? idCaja)
    {
        var lista = new List<(string, string)>();

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();

        if (TablaExiste(cnn, "ConfiguracionSistemaScope"))
        {
            var efectivas = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand(@"
SELECT s.Clave, s.Valor
FROM (
    SELECT Clave, Valor,
        ROW_NUMBER() OVER (PARTITION BY Clave ORDER BY
            CASE
                WHEN @IdCaja IS NOT NULL AND IdCaja = @IdCaja THEN 0
                WHEN @IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda THEN 1
                WHEN IdCaja IS NULL AND IdTienda IS NULL THEN 2
                ELSE 3
            END,
            IdConfiguracionScope DESC) AS rn
    FROM dbo.ConfiguracionSistemaScope
    WHERE (@IdCaja   IS NOT NULL AND IdCaja = @IdCaja)
       OR (@IdTienda IS NOT NULL AND IdCaja IS NULL AND IdTienda = @IdTienda)
       OR (IdCaja IS NULL AND IdTienda IS NULL)
) s
WHERE s.rn = 1
ORDER BY s.Clave", cnn))
            {
                cmd.Parameters.AddWithValue("@IdTienda", ParametroId(idTienda));
                cmd.Parameters.AddWithValue("@IdCaja", ParametroId(idCaja));
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    efectivas[rd.GetString(0)] = rd.IsDBNull(1) ? null : rd.GetString(1);
            }

            var globales = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("SELECT Clave, Valor FROM dbo.ConfiguracionSistema", cnn))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                    globales[rd.GetString(0)] = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
            }

            // A NULL scope winner takes the base value, or an empty string when the key has no
            // base row; such keys are still listed.
            foreach (var (clave, valor) in efectivas)
                lista.Add((clave, valor ?? (globales.TryGetValue(clave, out var global) ? global : string.Empty)));

            foreach (var (clave, valor) in globales)
            {
                if (!efectivas.ContainsKey(clave))
                    lista.Add((clave, valor));
            }

            // Sorted after the merge because base-only keys were appended after the scope keys;
            // the comparer matches the dictionaries' case-insensitive ordinal rule.
            lista.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Item1, b.Item1));
            return lista;
        }

        using (var cmd = new SqlCommand("SELECT Clave, Valor FROM dbo.ConfiguracionSistema ORDER BY Clave", cnn))
        using (var rd = cmd.ExecuteReader())
        {
            while (rd.Read())
                lista.Add((rd.GetString(0), rd.IsDBNull(1) ? string.Empty : rd.GetString(1)));
        }
        return lista;
    }

    /// <summary>
    /// Reads only the base table, ignoring scope rows and all caches.
    /// </summary>
    public string GetGlobal(string clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
            return string.Empty;

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();
        using var cmd = new SqlCommand("SELECT Valor FROM dbo.ConfiguracionSistema WHERE Clave = @Clave", cnn);
        cmd.Parameters.AddWithValue("@Clave", clave);
        return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Makes the value global by upserting the base row and deleting every scope row for the key,
    /// so no store or register override remains afterwards.
    /// </summary>
    public void SetGlobal(string clave, string valor)
    {
        if (string.IsNullOrWhiteSpace(clave))
            throw new ArgumentException("La clave es obligatoria.", nameof(clave));

        InvalidarCache();
        // Replica tables are ensured before the connection and transaction open.
        bool encolar = SyncConfiguracionService.DebeEncolar(_connectionString);
        if (encolar)
            SyncConfiguracionService.AsegurarTablasReplica(_connectionString);

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();
        // Checked before BeginTransaction because TablaExiste's command carries no transaction.
        bool conAlcance = TablaExiste(cnn, "ConfiguracionSistemaScope");

        using var trx = cnn.BeginTransaction();
        try
        {
            var entradas = new List<SyncConfiguracionService.Entrada>();
            // Entries are built before any write so they capture prior values: one entry for the
            // base row with the new value, plus one per existing scope row with a null value and
            // its old value.
            if (encolar)
            {
                var (existia, anterior) = SyncConfiguracionService.LeerLugar(cnn, trx, LugarBase, clave, null, null);
                entradas.Add(new SyncConfiguracionService.Entrada(LugarBase, clave, null, null, valor ?? string.Empty, false, existia, anterior, false,
                    SubidaConfig.TextoCambio(clave, existia, anterior, false, valor ?? string.Empty, "global (tabla base)",
                        SubidaConfig.EsSecreto(clave, false, new string[] { anterior, valor })),
                    "ConfigService.SetGlobal"));

                if (conAlcance)
                {
                    foreach (var (idTienda, idCaja, anteriorAlcance) in SyncConfiguracionService.RenglonesDeClave(cnn, trx, clave))
                    {
                        entradas.Add(new SyncConfiguracionService.Entrada(LugarAlcance, clave, idTienda, idCaja, null, true, true, anteriorAlcance, false, null, "ConfigService.SetGlobal"));
                    }
                }
            }

            using (var cmd = new SqlCommand(SqlUpsertGlobal, cnn, trx))
            {
                cmd.Parameters.AddWithValue("@Clave", clave);
                cmd.Parameters.AddWithValue("@Valor", valor ?? string.Empty);
                cmd.ExecuteNonQuery();
            }

            if (conAlcance)
            {
                using var cmd = new SqlCommand("DELETE FROM dbo.ConfiguracionSistemaScope WHERE Clave = @Clave", cnn, trx);
                cmd.Parameters.AddWithValue("@Clave", clave);
                cmd.ExecuteNonQuery();
            }

            // Entries are enqueued in the same transaction as the data changes, so a failure rolls
            // back both together; a rollback error is swallowed so the original exception is
            // rethrown.
            foreach (var entrada in entradas)
                SyncConfiguracionService.Encolar(cnn, trx, entrada);

            trx.Commit();
        }
        catch
        {
            try { trx.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Writes one row at the given scope, or at the current context when useContext is true. Ids
    /// that are null or not positive mean no store or no register, so both missing writes an
    /// unscoped scope row.
    /// </summary>
    public void SetScoped(string clave, string valor, int? idTienda, int? idCaja, bool useContext = false)
    {
        if (string.IsNullOrWhiteSpace(clave))
            throw new ArgumentException("La clave es obligatoria.", nameof(clave));

        if (useContext)
            (idTienda, idCaja) = ObtenerContextoActual();

        InvalidarCache();
        bool encolar = SyncConfiguracionService.DebeEncolar(_connectionString);
        if (encolar)
            SyncConfiguracionService.AsegurarTablasReplica(_connectionString);

        // Normalized ids for the queued path; the unqueued path passes the raw ids through
        // ParametroId, which applies the same rule.
        int? tienda = idTienda.HasValue && idTienda.Value > 0 ? idTienda.Value : null;
        int? caja = idCaja.HasValue && idCaja.Value > 0 ? idCaja.Value : null;

        using var cnn = new SqlConnection(_connectionString);
        cnn.Open();

        if (encolar)
        {
            bool conAlcance = TablaExiste(cnn, "ConfiguracionSistemaScope");
            // Without the scope table the write goes to the base table and the ids are dropped.
            byte lugar = conAlcance ? LugarAlcance : LugarBase;

            using var trx = cnn.BeginTransaction();
            try
            {
                var (existia, anterior) = SyncConfiguracionService.LeerLugar(cnn, trx, lugar, clave, tienda, caja);

                // Scope rows match on ISNULL(...,0), so a NULL id and 0 name the same slot, and
                // UPDLOCK with HOLDLOCK keeps check and write together. The modification date
                // expression from HorarioSistema.SqlAhora is spliced into the SQL text.
                string sql = conAlcance
                    ? @"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)
           WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0))
    UPDATE dbo.ConfiguracionSistemaScope SET Valor = @Valor, FechaModificacion = " + HorarioSistema.SqlAhora() + @"
     WHERE Clave = @Clave AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0) AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0);
ELSE
    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja) VALUES (@Clave, @Valor, @IdTienda, @IdCaja);"
                    : SqlUpsertGlobal;

                using (var cmd = new SqlCommand(sql, cnn, trx))
                {
                    cmd.Parameters.AddWithValue("@Clave", clave);
                    cmd.Parameters.AddWithValue("@Valor", valor ?? string.Empty);
                    if (conAlcance)
                    {
                        cmd.Parameters.AddWithValue("@IdTienda", ParametroId(tienda));
                        cmd.Parameters.AddWithValue("@IdCaja", ParametroId(caja));
                    }
                    cmd.ExecuteNonQuery();
                }

                string donde = conAlcance ? SubidaConfig.Lugar(tienda, caja) : "global (tabla base)";
                // The entry carries the location text from SubidaConfig.Lugar and a change
                // description built with SubidaConfig.EsSecreto, which receives the key and the
                // old and new values.
                SyncConfiguracionService.Encolar(cnn, trx, new SyncConfiguracionService.Entrada(
                    lugar, clave, conAlcance ? tienda : null, conAlcance ? caja : null, valor ?? string.Empty, false, existia, anterior, false,
                    SubidaConfig.TextoCambio(clave, existia, anterior, false, valor ?? string.Empty, donde,
                        SubidaConfig.EsSecreto(clave, false, new string[] { anterior, valor })),
                    "ConfigService.SetScoped"));

                trx.Commit();
                return;
            }
            catch
            {
                try { trx.Rollback(); } catch { }
                throw;
            }
        }

        // Without queueing, the same upsert runs as one batch with its own server-side
        // transaction, so no client transaction or entry is involved.
        if (TablaExiste(cnn, "ConfiguracionSistemaScope"))
        {
            using var cmd = new SqlCommand(@"
BEGIN TRANSACTION;
IF EXISTS (
    SELECT 1
    FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK)
    WHERE Clave = @Clave
      AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0)
      AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)
)
BEGIN
    UPDATE dbo.ConfiguracionSistemaScope
    SET Valor = @Valor,
        FechaModificacion = " + HorarioSistema.SqlAhora() + @"
    WHERE Clave = @Clave
      AND ISNULL(IdTienda, 0) = ISNULL(@IdTienda, 0)
      AND ISNULL(IdCaja, 0) = ISNULL(@IdCaja, 0)
END
ELSE
BEGIN
    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja)
    VALUES (@Clave, @Valor, @IdTienda, @IdCaja)
END
COMMIT TRANSACTION;", cnn);
            cmd.Parameters.AddWithValue("@Clave", clave);
            cmd.Parameters.AddWithValue("@Valor", valor ?? string.Empty);
            cmd.Parameters.AddWithValue("@IdTienda", ParametroId(idTienda));
            cmd.Parameters.AddWithValue("@IdCaja", ParametroId(idCaja));
            cmd.ExecuteNonQuery();
            return;
        }

        // Fallback with no scope table: upserts the base row and ignores any ids.
        using (var cmd = new SqlCommand(@"
BEGIN TRANSACTION;
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave)
BEGIN
    UPDATE dbo.ConfiguracionSistema
    SET Valor = @Valor
    WHERE Clave = @Clave
END
ELSE
BEGIN
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor)
    VALUES (@Clave, @Valor)
END
COMMIT TRANSACTION;", cnn))
        {
            cmd.Parameters.AddWithValue("@Clave", clave);
            cmd.Parameters.AddWithValue("@Valor", valor ?? string.Empty);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Looks up dbo.&lt;name&gt; as a user table through OBJECT_ID; the command has no transaction,
    /// so callers run it before opening one.
    /// </summary>
    private static bool TablaExiste(SqlConnection connection, string nombreTabla)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", connection);
        cmd.Parameters.AddWithValue("@obj", "dbo." + nombreTabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Maps null, zero and negative ids to DBNull so SQL treats them as no scope; for example, 0
    /// becomes NULL and 5 stays 5.
    /// </summary>
    private static object ParametroId(int? id)
    {
        return id.HasValue && id.Value > 0 ? (object)id.Value : DBNull.Value;
    }

    /// <summary>
    /// Exposes the same store and register that Get and Set use.
    /// </summary>
    public static (int?, int?) ContextoScope()
    {
        return ObtenerContextoActual();
    }

    /// <summary>
    /// Prefers the register and store from AppConfig's INI context, turning non-positive values
    /// into null. Otherwise it returns no scope when there is no current user, and with a user it
    /// reads Program.IdTienda and Program.IdCaja by the same rule.
    /// </summary>
    private static (int?, int?) ObtenerContextoActual()
    {
        if (AppConfig.TryGetContextoCajaIni(out int idCajaIni, out int idTiendaIni, out _, out _))
        {
            int? tiendaIni = idTiendaIni > 0 ? idTiendaIni : null;
            int? cajaIni = idCajaIni > 0 ? idCajaIni : null;
            return (tiendaIni, cajaIni);
        }

        if (Program.UsuarioActual == null)
            return (null, null);

        int? idTienda = Program.IdTienda > 0 ? Program.IdTienda : null;
        int? idCaja = Program.IdCaja.HasValue && Program.IdCaja.Value > 0 ? Program.IdCaja.Value : null;
        return (idTienda, idCaja);
    }
}
}
