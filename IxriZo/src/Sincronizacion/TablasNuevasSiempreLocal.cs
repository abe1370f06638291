using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Un aprovisionamiento <b>en caliente</b> para las tablas de la subida de una tienda siempre local que todavía no tienen
/// seguimiento de cambios: identidad en la banda de la tienda y Change Tracking.
/// <para>
/// Solo se aprovisionan las tablas vacías; las que ya tienen renglones se reportan en el log y se dejan al consolidador.
/// Cualquier error se registra y no interrumpe al llamador.
/// </para></summary>
public static class TablasNuevasSiempreLocal
{
    public static int Aprovisionar(SqlConnection cnn)
    {
        // A null connection does nothing and reports zero tables, the same as any failure below.
        if (cnn == null) return 0;
        try { return AprovisionarInterno(cnn); }
        catch (Exception ex)
        {
            // No puede tumbar nada de lo que corre al costado: el consolidador las revisa en el siguiente barrido.
            AppLogger.Warn($"[{nameof(TablasNuevasSiempreLocal)}] no se pudieron revisar las tablas nuevas de la subida; el consolidador las aprovisiona en el siguiente barrido: {ex.Message}");
            return 0;
        }
    }

    private static int AprovisionarInterno(SqlConnection cnn)
    {
        // Tope barato: en una base sin tracking la respuesta es no y no se mira nada más.
        using (var hay = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.change_tracking_tables) THEN 1 ELSE 0 END", cnn))
        {
            // Without any tracked table the database can't be an always-local store already set
            // up, so nothing more is queried.
            if (Convert.ToInt32(hay.ExecuteScalar()) == 0) return 0;
        }

        // A connection string is needed because the helpers below take one instead of the open
        // connection.
        var cs = CadenaDe(cnn);
        if (cs == null)
        {
            AppLogger.Warn($"[{nameof(TablasNuevasSiempreLocal)}] no se encontró la cadena de la base {cnn.Database}; " +
                           "sus tablas nuevas se aprovisionan en el siguiente barrido del consolidador.");
            return 0;
        }
        // Solo aplica a las tiendas en «siempre local».
        if (SyncModoTienda.DeLaBase(cs) != ModoSync.LocalSiempre) return 0;

        var subida = SyncTablas.DeLaSubidaSiempreLocal(
            SyncEsquema.ResolverConClases(SyncTablas.SinAristasDiferidas(SyncDescubrimiento.Descubrir(cs))));

        var porBanda = new List<string>();   // vacías y sin seguimiento de cambios: se aprovisionan aquí
        // Tracking only records changes made after it is switched on, so rows already present
        // would never be uploaded; such tables are left to the consolidator.
        var lustrosas = new List<string>();  // ya tienen renglones: no se trackean aquí porque esos renglones no subirían nunca
        foreach (var tabla in subida)
        {
            using (var cmd = new SqlCommand(@"
SELECT CASE WHEN OBJECT_ID(@t, 'U') IS NULL THEN -1
            WHEN EXISTS (SELECT 1 FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t)) THEN 1
            ELSE 0 END", cnn))
            {
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                // -1 means the table doesn't exist and 1 means it is already tracked; a null
                // result counts as missing.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? -1) != 0) continue; // inexistente o ya trackeada
                using (var vacia = new SqlCommand(
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.[" + tabla.Replace("]", "]]") + "]) THEN 1 ELSE 0 END", cnn))
                    (Convert.ToInt32(vacia.ExecuteScalar()) == 1 ? lustrosas : porBanda).Add(tabla);
            }
        }
        foreach (var tabla in lustrosas)
            AppLogger.Warn($"[{nameof(TablasNuevasSiempreLocal)}] la tabla {tabla} ya tiene renglones y todavía no tiene " +
                           "seguimiento de cambios: no se enciende aquí (esos renglones no subirían nunca). " +
                           "El consolidador la revisa al barrer.");
        // Identity and tracking are only set up on empty tables, so an empty list ends here before
        // asking which store this is.
        if (porBanda.Count == 0) return 0;

        // ¿De qué tienda es esta base? Sus tablas con identidad propia traen valores de SU banda; decide la mayoría.
        // Si no se puede saber, se deja para el siguiente barrido.
        var tienda = TiendaDeLaBase(cnn, out string votos);
        if (tienda == null)
        {
            AppLogger.Warn($"[{nameof(TablasNuevasSiempreLocal)}] no se pudo saber de qué tienda es la base {cnn.Database} por sus bandas " +
                           $"({votos}); {string.Join(", ", porBanda)} se aprovisiona(n) en el siguiente barrido del consolidador.");
            return 0;
        }
        // Bands go first so the first row inserted after tracking starts already takes an id from
        // this store's range.
        SyncProvision.AsegurarBandasIdentidadLocal(cs, tienda.Value, porBanda);

        SyncProvision.AsegurarChangeTrackingOrigen(cs, porBanda, retencionDias: 30);
        AppLogger.Info($"[{nameof(TablasNuevasSiempreLocal)}] tienda {tienda}: banda y seguimiento de cambios en {string.Join(", ", porBanda)}.");
        return porBanda.Count;
    }

    /// <summary>
    /// La tienda de la base por mayoría entre sus tablas trackeadas con identidad <c>int</c> o <c>bigint</c> cuyo valor
    /// actual cae en una banda; <paramref name="votos"/> describe el conteo.
    /// </summary>
    internal static int? TiendaDeLaBase(SqlConnection cnn, out string votos)
    {
        var votantes = new List<int>();
        using (var cmd = new SqlCommand(@"
SELECT ty.name, CAST(IDENT_CURRENT(QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name)) AS BIGINT)
FROM sys.change_tracking_tables ct
JOIN sys.tables t ON t.object_id = ct.object_id
JOIN sys.identity_columns ic ON ic.object_id = t.object_id
JOIN sys.types ty ON ty.user_type_id = ic.user_type_id
WHERE ty.name IN (N'int', N'bigint');", cnn))
        using (var lector = cmd.ExecuteReader())
            while (lector.Read())
            {
                // IDENT_CURRENT can come back null, for example when the name can't be resolved;
                // such a table gets no vote.
                if (lector.IsDBNull(1)) continue;
                // The type is passed on because int and bigint tables are measured against
                // different bands.
                var tienda = SyncBandas.TiendaDe(lector.GetInt64(1), string.Equals(lector.GetString(0), "bigint", StringComparison.OrdinalIgnoreCase));
                if (tienda.HasValue) votantes.Add(tienda.Value);
            }
        votos = votantes.Count == 0
            ? "ninguna tabla con identidad en una banda"
            : string.Join(", ", votantes.GroupBy(t => t).OrderByDescending(g => g.Count()).Select(g => $"tienda {g.Key}: {g.Count()} tabla(s)"));
        // Returns null when no winner comes out of the vote, and the caller then skips
        // provisioning.
        return SyncBandas.TiendaPorMayoria(votantes);
    }

    /// <summary>
    /// La cadena de conexión conocida (la del enrutador en el híbrido y la de la configuración) cuyo servidor y base
    /// coinciden con los de <paramref name="cnn"/>; <c>null</c> si ninguna coincide.
    /// </summary>
    private static string? CadenaDe(SqlConnection cnn)
    {
        var candidatas = new List<string>();
        // Each source is asked separately, so if the router fails the configured string can still
        // match.
        try { if (ConexionRouter.HibridoActivo) candidatas.Add(ConexionRouter.CadenaActiva()); }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(TablasNuevasSiempreLocal)}] enrutador: {ex.Message}"); }
        try { candidatas.Add(AppConfig.GetConnectionString()); }
        catch (Exception ex) { AppLogger.Debug($"[{nameof(TablasNuevasSiempreLocal)}] configuración: {ex.Message}"); }
        foreach (var cs in candidatas.Where(c => !string.IsNullOrWhiteSpace(c)))
        {
            SqlConnectionStringBuilder b;
            try { b = new SqlConnectionStringBuilder(cs); }
            catch (ArgumentException) { continue; } // texto que no es cadena de conexión
            // Server and database are compared trimmed and case-insensitive; the credentials and
            // other options are not compared.
            if (string.Equals(b.DataSource?.Trim(), cnn.DataSource?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(b.InitialCatalog?.Trim(), cnn.Database?.Trim(), StringComparison.OrdinalIgnoreCase))
                return cs;
        }
        return null;
    }
}
