using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Core.Sincronizacion;

namespace IxriZo.Sincronizacion;

/// <summary>
/// La vigía de los <b>catálogos que la tienda hospeda</b>, el espejo de <see cref="SyncVigiaVentas"/> para el otro
/// sentido. En el modelo <b>siempre local</b> la tienda es dueña de sus catálogos, así que cualquier cambio que la vigía
/// registre en ellos hay que mirarlo.
/// <para>
/// Cada catálogo con Change Tracking se lee entre dos versiones y se desglosa en altas, bajas y cambios, con las columnas
/// que se movieron.
/// </para></summary>
public static class SyncVigiaCatalogos
{
    /// <summary>
    /// Los catálogos que la tienda hospeda y escribe, por orden alfabético. La definición vive en
    /// <see cref="SyncClases"/>.
    /// </summary>
    public static IReadOnlyList<string> Catalogos() => SyncClases.Mapa
        .Where(kv => kv.Value == ClaseSync.CatalogoLocal).Select(kv => kv.Key)
        .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Los catálogos que esta base <b>realmente tiene</b>: la intersección de la lista con las tablas de la conexión.
    /// </summary>
    internal static List<string> CatalogosEn(SqlConnection cnn)
    {
        var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the dbo schema counts, so a catalog of the same name in another schema never enters
        // the intersection.
        using (var cmd = new SqlCommand("SELECT name FROM sys.tables WHERE schema_id = SCHEMA_ID('dbo')", cnn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) existentes.Add(r.GetString(0));
        // The order of Catalogos() is kept, so results always come out alphabetical whatever order
        // sys.tables returns.
        return Catalogos().Where(existentes.Contains).ToList();
    }

    /// <summary>
    /// Enciende el Change Tracking de cada catálogo, <b>con la columna de columnas cambiadas</b>. Las que ya lo tienen con
    /// el flag no se tocan; las que lo tienen sin él se apagan y se vuelven a encender con el flag.
    /// </summary>
    public static Aprovisionamiento Aprovisionar(string csTienda)
    {
        ExigirSiempreLocal(csTienda, "encender la vigía de los catálogos");
        // The database-level Change Tracking must exist before any ALTER TABLE ENABLE below; an
        // empty list asks for no table of its own here.
        SyncProvision.AsegurarChangeTrackingOrigen(csTienda, Array.Empty<string>(), retencionDias: 30);
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();

        // Maps each tracked dbo table to whether it keeps the per-column mask; a missing key means
        // the table has no tracking at all.
        var trackeadas = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new SqlCommand(@"
SELECT o.name, ct.is_track_columns_updated_on
FROM sys.change_tracking_tables ct JOIN sys.objects o ON o.object_id = ct.object_id
WHERE o.schema_id = SCHEMA_ID('dbo')", cnn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) trackeadas[r.GetString(0)] = r.GetBoolean(1);

        var resultado = new Aprovisionamiento();
        foreach (var tabla in CatalogosEn(cnn))
        {
            bool yaTrackeada = trackeadas.TryGetValue(tabla, out bool conColumnas);
            if (yaTrackeada && conColumnas)
            {
                resultado.YaVigiladas.Add(tabla); // ya vigilada con detalle: no se vuelve a tocar
                continue;
            }
            // Closing brackets are doubled so a name containing ']' still stays inside one quoted
            // identifier.
            string t = "dbo.[" + tabla.Replace("]", "]]") + "]";
            // Se apaga y se vuelve a encender en una sola transacción: si falla, el CT original sigue en pie.
            string sql = "SET XACT_ABORT ON; SET LOCK_TIMEOUT 10000; BEGIN TRAN;\n" +
                         (yaTrackeada ? $"ALTER TABLE {t} DISABLE CHANGE_TRACKING;\n" : "") +
                         $"ALTER TABLE {t} ENABLE CHANGE_TRACKING WITH (TRACK_COLUMNS_UPDATED = ON);\nCOMMIT;";
            // A failure on one table is recorded and the loop goes on, so one bad catalog doesn't
            // stop the rest.
            try
            {
                using var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 120 };
                cmd.ExecuteNonQuery();
                resultado.Encendidas.Add(tabla);
            }
            catch (SqlException ex)
            {
                // Tables without a primary key get a short reason instead of the raw server text;
                // any other error keeps its message.
                resultado.Fallas.Add((tabla, ex.Number == 4997 || ex.Message.Contains("primary key", StringComparison.OrdinalIgnoreCase)
                    ? "sin llave primaria: Change Tracking la necesita"
                    : ex.Message));
                AppLogger.Warn($"[{nameof(SyncVigiaCatalogos)}.{tabla}] no se encendió la vigía: {ex.Message}");
            }
        }
        // The version is read after every table is switched on, so a first Leer from this value
        // starts where the tracking does.
        resultado.Desde = VersionActual(cnn);
        return resultado;
    }

    /// <summary>
    /// Lo que cambió en los catálogos desde el cursor, tabla por tabla y desglosado por columna. Las tablas sin el flag
    /// van a <see cref="Lectura.SinVigia"/> y las que ya no conservan el cursor a <see cref="Lectura.Vencidas"/>.
    /// </summary>
    public static Lectura Leer(string csTienda, long desde)
    {
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();
        // The upper bound is fixed once for the whole read, so every table is measured over the
        // same window.
        long hasta = VersionActual(cnn);
        var l = new Lectura { Desde = desde, Hasta = hasta };

        var conColumnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var validez = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // The minimum valid version is per table; ISNULL turns a null into 0, which never marks a
        // table as expired.
        using (var cmd = new SqlCommand(@"
SELECT o.name, ct.is_track_columns_updated_on, ISNULL(CHANGE_TRACKING_MIN_VALID_VERSION(o.object_id), 0)
FROM sys.change_tracking_tables ct JOIN sys.objects o ON o.object_id = ct.object_id
WHERE o.schema_id = SCHEMA_ID('dbo')", cnn))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) { if (r.GetBoolean(1)) conColumnas.Add(r.GetString(0)); validez[r.GetString(0)] = Convert.ToInt64(r.GetValue(2)); }

        foreach (var tabla in CatalogosEn(cnn))
        {
            // Tables tracked without the column flag can't be broken down by column, so they are
            // reported instead of read.
            if (!conColumnas.Contains(tabla)) { l.SinVigia.Add(tabla); continue; }
            // If cleanup has already removed versions after the cursor, the counts would come out
            // short; the table is flagged as expired instead. Example: desde 120 and a minimum of
            // 150 means the changes from 121 to 149 are gone.
            if (validez.TryGetValue(tabla, out long minValida) && minValida > desde) { l.Vencidas.Add(tabla); continue; }
            try
            {
                using var cmd = new SqlCommand(SyncCatalogoSql.SqlVigia(tabla, SyncClases.ColumnasQueEscribeLaTienda(tabla)), cnn) { CommandTimeout = 300 };
                cmd.Parameters.AddWithValue("@desde", desde);
                cmd.Parameters.AddWithValue("@hasta", hasta);
                using var r = cmd.ExecuteReader();
                // The first result set is expected to be a single row with the four counts in this
                // order; a second, optional set lists the moved columns.
                r.Read();
                int altas = r.GetInt32(0), bajas = r.GetInt32(1), cambios = r.GetInt32(2), sinDetalle = r.GetInt32(3);
                var columnas = new List<string>();
                if (r.NextResult()) while (r.Read()) columnas.Add(r.GetString(0));
                // A table appears only when something changed; sinDetalle is not added to that
                // check.
                if (altas + bajas + cambios > 0) l.ConCambios.Add(new CambiosTabla { Tabla = tabla, Altas = altas, Bajas = bajas, Cambios = cambios, CambiosSinDetalle = sinDetalle, Columnas = columnas });
            }
            catch (SqlException ex) { l.Fallas.Add((tabla, ex.Message)); }
        }
        return l;
    }

    /// <summary>
    /// Exige que la base sea una tienda en el modelo <b>siempre local</b>; si no, lanza
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    internal static void ExigirSiempreLocal(string csTienda, string que)
    {
        var modo = SyncModoTienda.DeLaBase(csTienda);
        if (modo != ModoSync.LocalSiempre)
            throw new InvalidOperationException($"No se puede {que}: esta base no es una tienda en «siempre local». " +
                "En el híbrido la réplica sube las altas de sus catálogos y nada de esto aplica.");
    }

    /// <summary>
    /// Pone en cero la marca de espejo de <b>todos</b> los catálogos de una tienda siempre local, para que el siguiente
    /// despacho baje cada catálogo completo. Devuelve cuántos catálogos se reiniciaron.
    /// </summary>
    public static int ReiniciarBajadaDeCatalogos(string csTienda)
    {
        ExigirSiempreLocal(csTienda, "reconciliar los catálogos de la central");
        using var cnn = new SqlConnection(csTienda);
        cnn.Open();
        var catalogos = CatalogosEn(cnn);
        foreach (var tabla in catalogos)
            SyncDb.GuardarMarca(cnn, null, tabla, "espejo", SyncMarcaAgua.Cero, 0);
        return catalogos.Count;
    }

    private static long VersionActual(SqlConnection cnn)
    {
        using var cmd = new SqlCommand("SELECT ISNULL(CHANGE_TRACKING_CURRENT_VERSION(), 0)", cnn);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>El resultado de una lectura de la vigía entre <see cref="Desde"/> y <see cref="Hasta"/>.</summary>
    public sealed class Lectura
    {
        public long Desde { get; internal set; }
        /// <summary>
        /// Hasta is the version to use as the next call's desde.
        /// </summary>
        public long Hasta { get; init; }
        public List<CambiosTabla> ConCambios { get; } = new();
        public List<string> Vencidas { get; } = new();
        public List<string> SinVigia { get; } = new();
        public List<(string Tabla, string Error)> Fallas { get; } = new();
        /// <summary>
        /// True only when nothing needs attention: no changes, no expired tables, no untracked
        /// tables and no failures.
        /// </summary>
        public bool EnCero => ConCambios.Count == 0 && Vencidas.Count == 0 && SinVigia.Count == 0 && Fallas.Count == 0;
    }

    public sealed class CambiosTabla
    {
        public string Tabla { get; init; } = "";
        public int Altas { get; init; }
        public int Bajas { get; init; }
        public int Cambios { get; init; }
        /// <summary>
        /// Counted apart from Cambios and not included in Total.
        /// </summary>
        public int CambiosSinDetalle { get; init; }
        public int Total => Altas + Bajas + Cambios;
        public IReadOnlyList<string> Columnas { get; init; } = Array.Empty<string>();
    }

    /// <summary>El resultado de encender la vigía: las tablas encendidas, las que ya estaban vigiladas y las que fallaron.</summary>
    public sealed class Aprovisionamiento
    {
        public long Desde { get; internal set; }
        public List<string> Encendidas { get; } = new();
        public List<string> YaVigiladas { get; } = new();
        public List<(string Tabla, string Error)> Fallas { get; } = new();
    }
}
