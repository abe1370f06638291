/*
 * Records in dbo.ColumnasVistaCenso which fields each view key has shown, with source header and
 * type. Encolar drops fields already noted in this process and marks the rest in a shared per-key
 * set. It then hands them to Escritor on a background Task, and a failed write unmarks them so a
 * later call retries. EscribirAhora, the default writer, truncates and dedupes the rows, then
 * upserts them in batches of PorLote over one connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Consultas
{
    public static class CensoVistas
    {
        private const int PorLote = 400;

        public static void Encolar(string? clave, string? titulo, IEnumerable<(string Campo, string? Origen, string? Tipo)>? columnas)
        {
            if (string.IsNullOrWhiteSpace(clave) || columnas == null) return;

            // Se dedupean por clave+campo contra lo ya anotado y entre sí ANTES de encolar.
            HashSet<string> ya = _anotadas.GetOrAdd(
                clave, _ => new HashSet<string>(StringComparer.Ordinal));
            List<(string Campo, string? Origen, string? Tipo)> nuevas;
            // Concurrent callers share the set for a key, so checking and marking happen under one
            // lock. Marking before the write stops a second caller from queuing the same fields.
            // Example: A, B, A with B already noted gives nuevas = [A], keeping the first A.
            lock (ya)
            {
                nuevas = columnas
                    .Where(c => !string.IsNullOrWhiteSpace(c.Campo) && !ya.Contains(c.Campo))
                    .GroupBy(c => c.Campo, StringComparer.Ordinal)
                    .Select(g => g.First())
                    .ToList();
                foreach (var c in nuevas) ya.Add(c.Campo);
            }
            if (nuevas.Count == 0) return;

            Task.Run(() =>
            {
                try { Escritor!(clave, titulo, nuevas); }
                catch (Exception ex)
                {
                    // The fields are unmarked so a later Encolar for this key sends them again;
                    // the exception is logged, not rethrown.
                    lock (ya) foreach (var c in nuevas) ya.Remove(c.Campo);
                    AppLogger.Warn($"[CensoVistas] {clave}: {ex.Message}");
                }
            });
        }

        // Un `HashSet<string>` por clave de vista: los campos ya anotados en este proceso.
        private static readonly ConcurrentDictionary<string, HashSet<string>> _anotadas =
            new ConcurrentDictionary<string, HashSet<string>>(StringComparer.Ordinal);

        /// <summary>
        /// The writer Encolar runs off the caller's thread; it defaults to EscribirAhora and can be
        /// reassigned inside the assembly.
        /// </summary>
        internal static Action<string, string?, IReadOnlyList<(string Campo, string? Origen, string? Tipo)>>? Escritor = EscribirAhora;

        internal static void EscribirAhora(string clave, string? titulo, IEnumerable<(string Campo, string? Origen, string? Tipo)> columnas)
        {
            // The 200, 200 and 60 limits match the parameter and table-variable sizes. Deduping
            // after truncation keeps the first of two names that differ only past character 200.
            List<(string Campo, string? Origen, string? Tipo)> filas = columnas
                .Select(c => (Campo: Corta(c.Campo, 200)!, Origen: Corta(c.Origen, 200), Tipo: Corta(c.Tipo, 60)))
                .Where(c => !string.IsNullOrWhiteSpace(c.Campo))
                .GroupBy(c => c.Campo, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
            if (filas.Count == 0) return;

            // Una conexión para todos los lotes: el escritor corre en un Task aparte
            // y no hace falta abrir una por lote.
            using SqlConnection cnn = SqlConnectionFactory.OpenNew();
            // 1,000 rows give batches starting at 0, 400 and 800, holding 400, 400 and 200 rows,
            // each its own command and transaction.
            for (int desde = 0; desde < filas.Count; desde += PorLote)
            {
                List<(string Campo, string? Origen, string? Tipo)> lote = filas.Skip(desde).Take(PorLote).ToList();
                StringBuilder valores = new StringBuilder();
                using SqlCommand cmd = new SqlCommand { Connection = cnn };
                for (int i = 0; i < lote.Count; i++)
                {
                    if (i > 0) valores.Append(", ");
                    // n is the row's index across all batches (desde + i), so the ordered insert
                    // keeps input order; parameter names restart at @f0 in every batch.
                    valores.Append($"({desde + i}, @f{i}, @o{i}, @y{i})");
                    cmd.Parameters.Add(new SqlParameter($"@f{i}", SqlDbType.NVarChar, 200) { Value = lote[i].Campo });
                    cmd.Parameters.Add(new SqlParameter($"@o{i}", SqlDbType.NVarChar, 200) { Value = (object?)lote[i].Origen ?? DBNull.Value });
                    cmd.Parameters.Add(new SqlParameter($"@y{i}", SqlDbType.NVarChar, 60) { Value = (object?)lote[i].Tipo ?? DBNull.Value });
                }
                // XACT_ABORT: ante un error a mitad de lote la transacción no queda abierta;
                // el SET asegura el ROLLBACK.
                cmd.CommandText = $@"
SET XACT_ABORT ON;
DECLARE @lote TABLE (n INT NOT NULL, Campo NVARCHAR(200) NOT NULL, Orig NVARCHAR(200) NULL, Tipo NVARCHAR(60) NULL);
INSERT INTO @lote (n, Campo, Orig, Tipo) VALUES {valores};
BEGIN TRAN;
UPDATE d SET TituloPantalla = @t, EncabezadoOriginal = o.Orig, Tipo = o.Tipo, UltimaVez = {HorarioSistema.SqlAhora()}
FROM dbo.ColumnasVistaCenso d WITH (UPDLOCK, HOLDLOCK)
JOIN @lote o ON d.Clave = @c AND d.Campo = o.Campo;
INSERT INTO dbo.ColumnasVistaCenso (Clave, Campo, TituloPantalla, EncabezadoOriginal, Tipo, UltimaVez)
SELECT @c, o.Campo, @t, o.Orig, o.Tipo, {HorarioSistema.SqlAhora()}
FROM @lote o
WHERE NOT EXISTS (SELECT 1 FROM dbo.ColumnasVistaCenso d WITH (UPDLOCK, HOLDLOCK) WHERE d.Clave = @c AND d.Campo = o.Campo)
ORDER BY o.n;
COMMIT;";
                cmd.Parameters.Add(new SqlParameter("@c", SqlDbType.NVarChar, 200) { Value = clave });
                cmd.Parameters.Add(new SqlParameter("@t", SqlDbType.NVarChar, 200) { Value = (object?)Corta(titulo, 200) ?? DBNull.Value });
                // Existing Clave+Campo rows are updated first and only the rest inserted. UPDLOCK
                // with HOLDLOCK hold the checked rows and ranges until COMMIT, so two writers
                // cannot both insert the same pair.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keeps null as null and cuts to the first n characters, e.g. "abcdef" with 3 gives "abc".
        /// </summary>
        private static string? Corta(string? s, int n) => s is null ? null : s.Length > n ? s.Substring(0, n) : s;
    }
}
