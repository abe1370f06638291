using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Bajada de catálogos <c>central → tienda</c>, por lotes y con marca de agua sobre
/// <c>RowVer</c>. No se sube nada.
///
/// <para>El identificador que baja es el de la central y se respeta con
/// <c>IDENTITY_INSERT</c> cuando la PK del destino es IDENTITY.</para>
///
/// <para>Una tienda nueva arranca con la marca de agua en cero, así que el
/// primer ciclo trae el catálogo completo y de ahí en adelante solo el
/// incremento.</para>
/// </summary>
public static class SyncCatalogosService
{
    /// <summary>Bajada de todos los catálogos, en orden de dependencia.</summary>
    public static List<ResultadoTabla> SincronizarBajada(string csOrigen, string csDestino,
        int lote = 2000, Action<string>? progreso = null)
    {
        var resultados = new List<ResultadoTabla>();

        // COMPUERTA. La bajada trae el catálogo COMPLETO con IDENTITY_INSERT, y eso
        // es fatal si las semillas de la tienda no están fuera de rango.
        bool semillas;
        try
        {
            // An exception counts as seeds not guaranteed, so the download is postponed instead of
            // risking identity collisions.
            semillas = SyncProvision.AsegurarSemillasFuera(csDestino);
        }
        catch (Exception ex)
        {
            semillas = false;
            AppLogger.Warn($"[SyncCatalogos] compuerta de semillas: {ex.Message}");
        }

        if (!semillas)
        {
            // Cada tabla regresa en la lista como error.
            foreach (var c in SyncTablas.Catalogos)
                resultados.Add(new ResultadoTabla { Tabla = c.Tabla, Error = "semillas sin garantizar: bajada pospuesta (ver bitácora)" });
            // Nothing is downloaded and nothing is logged to SyncDb here, only the per-table
            // errors.
            return resultados;
        }

        foreach (var cat in SyncTablas.Catalogos)
        {
            var r = new ResultadoTabla { Tabla = cat.Tabla };
            var sw = Stopwatch.StartNew();
            try
            {
                progreso?.Invoke($"Sincronizando {cat.Tabla}…");
                r.Filas = SincronizarTabla(csOrigen, csDestino, cat, lote);
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                AppLogger.Warn($"[SyncCatalogos.{cat.Tabla}] {ex.Message}");
            }

            sw.Stop();
            r.DuracionMs = sw.ElapsedMilliseconds;
            resultados.Add(r);
            // Empty successful passes are not logged, which keeps the log to real changes.
            if (r.Filas > 0 || r.Error != null)
                SyncDb.RegistrarLog(csDestino, r.Tabla, "bajada", r.Filas, r.DuracionMs, r.Error);
        }

        return resultados;
    }

    private static int SincronizarTabla(string csOrigen, string csDestino, SyncCatalogoDef cat, int lote)
    {
        using var cnnOrigen = new SqlConnection(csOrigen);
        using var cnnDestino = new SqlConnection(csDestino);
        cnnOrigen.Open();
        cnnDestino.Open();

        var columnasOrigen = SyncDb.Columnas(cnnOrigen, cat.Tabla);
        var columnasDestino = SyncDb.Columnas(cnnDestino, cat.Tabla);
        // A table missing on either side is skipped silently with zero rows.
        if (columnasOrigen.Count == 0 || columnasDestino.Count == 0) return 0;
        // Las columnas blob no se bajan.
        var blobsOrigen = SyncDb.ColumnasBlob(cnnOrigen, cat.Tabla);
        var blobsDestino = SyncDb.ColumnasBlob(cnnDestino, cat.Tabla);
        if (blobsOrigen.Count > 0)
            columnasOrigen = [.. columnasOrigen.Where(c => !blobsOrigen.Contains(c))];
        if (blobsDestino.Count > 0)
            columnasDestino = [.. columnasDestino.Where(c => !blobsDestino.Contains(c))];
        // If only blob columns remain, the table is also skipped with zero rows.
        if (columnasOrigen.Count == 0 || columnasDestino.Count == 0) return 0;
        if (!columnasOrigen.Contains("RowVer", StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("el ORIGEN no tiene RowVer (¿migración V320 aplicada?).");

        // La PK fluye tal cual si el catálogo es igual en ambos lados; si
        // difiere, el builder la traduce.
        var pkOrigen = SyncDb.PkSimple(cnnOrigen, cat.Tabla) ?? cat.Pk;
        var pkDestino = SyncDb.PkSimple(cnnDestino, cat.Tabla) ?? cat.Pk;
        var (columnas, aSetear) = SyncSqlBuilder.ColumnasAplicablesMapeadas(pkOrigen, pkDestino, columnasOrigen, columnasDestino);
        if (columnas.Count == 0)
            throw new InvalidOperationException($"sin columnas aplicables (PK {pkOrigen}/{pkDestino} ausente en su lado).");

        // La tienda respeta el Id de la central: IDENTITY_INSERT se enciende si
        // la PK del destino es IDENTITY.
        var pkIdentidadEnDestino = SyncDb.PkEsIdentidad(cnnDestino, cat.Tabla, pkDestino);
        // A first download means a zero watermark and no SyncEstado row; a zero watermark with an
        // existing row is an already-initialized empty table.
        var esBajadaInicial = SyncMarcaAgua.EsCero(SyncDb.LeerMarca(cnnDestino, cat.Tabla, "bajada"))
            && !ExisteMarca(cnnDestino, cat.Tabla);

        int total = 0;
        while (true)
        {
            // The watermark is re-read each pass, because AplicarLote stores the advanced
            // watermark.
            var marca = SyncDb.LeerMarca(cnnDestino, cat.Tabla, "bajada");
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(
                SyncSqlBuilder.ConstruirSelectLote(cat.Tabla, columnas, lote), cnnOrigen))
            {
                da.SelectCommand!.CommandTimeout = 120;
                da.SelectCommand.Parameters.Add("@marca", SqlDbType.Binary, 8).Value = marca;
                da.Fill(dt);
            }
            if (dt.Rows.Count == 0) break;

            // The next watermark is derived from the RowVer values of this batch.
            var nuevaMarca = SyncMarcaAgua.Avanzar(marca, dt.Rows.Cast<DataRow>().Select(r => r["RowVer"] as byte[]));

            if (!string.Equals(pkOrigen, pkDestino, StringComparison.OrdinalIgnoreCase))
                dt.Columns[pkOrigen].ColumnName = pkDestino;   // SqlBulkCopy mapea por nombre

            SyncDb.AplicarLote(cnnDestino, cat.Tabla, pkDestino, aSetear, pkIdentidadEnDestino, dt, "bajada",
                nuevaMarca, noActualizar: null);

            esBajadaInicial = false;
            total += dt.Rows.Count;
            // A short batch means the source is drained; a full batch costs one more query, which
            // may come back empty.
            if (dt.Rows.Count < lote) break;
        }

        // Tabla sin filas nuevas en su primera vuelta: la marca es 0 pero eso no
        // significa "al día" para siempre. Dejarla en 0 la condena a re-traer el
        // catálogo ENTERO en cada bajada. Se le da una fila con 0 filas; a
        // partir de ahí todo es incremental.
        if (esBajadaInicial)
            SyncDb.GuardarMarca(cnnDestino, tx: null, cat.Tabla, "bajada", SyncMarcaAgua.Cero, 0);

        return total;
    }

    private static bool ExisteMarca(SqlConnection cnnDestino, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT COUNT(1) FROM dbo.SyncEstado WHERE Tabla=@t AND Direccion='bajada'", cnnDestino);
        cmd.Parameters.AddWithValue("@t", tabla);
        // A null scalar is treated as zero rows.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    public sealed class ResultadoTabla
    {
        public string Tabla = string.Empty;
        public int Filas;
        public long DuracionMs;
        public string? Error;
    }
}
