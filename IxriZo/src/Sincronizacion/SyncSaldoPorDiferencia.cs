using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// La regla de <c>tipoControlMovimiento</c> aplicada al proceso de sincronización: el saldo
    /// del maestro no se copia, sino que se le suma la diferencia entre lo que los renglones del
    /// libro pesan en destino después del lote y lo que pesaban antes.
    /// </summary>
    internal sealed class SyncSaldoPorDiferencia
    {
        private readonly SyncSaldosDiferencia.LibroConSaldo _libro;
        private readonly string _pkLibro;
        private readonly string _pkMaestro;
        private readonly string _tipoLlave;
        private readonly string _efecto;   // el componente que cuenta en este esquema

        private SyncSaldoPorDiferencia(SyncSaldosDiferencia.LibroConSaldo libro,
            string pkLibro, string pkMaestro, string tipoLlave, string efecto)
        {
            _libro = libro;
            _pkLibro = pkLibro;
            _pkMaestro = pkMaestro;
            _tipoLlave = tipoLlave;
            _efecto = efecto;
        }

        internal static SyncSaldoPorDiferencia Preparar(SqlConnection cnnDestino, string tabla,
            string pkDestino, out string aviso)
        {
            aviso = null;
            var libro = SyncSaldosDiferencia.DelLibro(tabla);
            if (libro == null) return null;

            // Si el libro no lleva la columna de la que depende su regla, aquí no se calcula.
            string efecto = SyncSaldosDiferencia.Efecto(libro, "l", SyncDb.Columnas(cnnDestino, libro.Libro));
            string pkMaestro = SyncDb.PkSimple(cnnDestino, libro.Maestro);
            bool maestroConSaldo = SyncDb.Columnas(cnnDestino, libro.Maestro)
                .Contains(libro.ColSaldo, StringComparer.OrdinalIgnoreCase);
            // The lookup asks only for pkDestino, so index zero is its SQL type name. Only int and
            // bigint pass, because CopiarLlaves and the bases dictionary carry keys as long.
            string tipoLlave = SyncDb.TiposSql(cnnDestino, tabla, new[] { pkDestino })[0];

            if (efecto == null)
                aviso = $"{libro.Maestro}.{libro.ColSaldo} NO se ajustó: a {libro.Libro} le falta una columna que la regla necesita en esta base.";
            else if (pkMaestro == null || !maestroConSaldo)
                aviso = $"{libro.Maestro}.{libro.ColSaldo} NO se ajustó: la tabla {libro.Maestro} no tiene esa columna o una llave simple en esta base.";
            else if (tipoLlave != "int" && tipoLlave != "bigint")
                aviso = $"{libro.Maestro}.{libro.ColSaldo} NO se ajustó: la llave de {libro.Libro} es {tipoLlave}, no un entero.";

            // Any warning means no instance is returned, so a caller that gets null together with
            // a warning skips the adjustment and can report why. A null from DelLibro comes with
            // no warning, because the table simply has no book.
            if (aviso != null) return null;
            return new SyncSaldoPorDiferencia(libro, pkDestino, pkMaestro, tipoLlave, efecto);
        }

        /// <summary>Antes del lote: apunta qué renglones son, cuánto pesaban y en cuánto queda cada maestro.</summary>
        internal void Antes(SqlConnection cnn, SqlTransaction tx, DataTable lote, string columnaLlave)
        {
            // Order matters: the key temp table must exist and hold the batch keys before
            // SumarAntes runs, because the "before" weights are taken only for the rows whose keys
            // are in #sd_llaves. This has to run before the batch is written, or the difference
            // seen later would be zero.
            Ejecutar(cnn, tx, SyncSaldosDiferencia.CrearTemporalLlaves(_tipoLlave));
            CopiarLlaves(cnn, tx, lote, columnaLlave, _tipoLlave, "#sd_llaves");
            Ejecutar(cnn, tx, SyncSaldosDiferencia.SumarAntes(_libro, _pkLibro, _efecto));
        }

        /// <summary>Al terminar: la diferencia entre lo que en destino pesan esos renglones ahora y lo que pesaban.</summary>
        internal int Despues(SqlConnection cnn, SqlTransaction tx)
        {
            using var cmd = new SqlCommand(
                SyncSaldosDiferencia.AplicarDiferencia(_libro, _pkLibro, _pkMaestro, _efecto), cnn, tx)
            { CommandTimeout = 120 };
            // ExecuteScalar returns null when the statement yields no row; that case counts as
            // zero adjusted masters rather than failing.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// El punto de partida de las altas de un maestro que lleva libro: el valor sale del origen,
        /// de la suma de sus renglones en la regla de esta base.
        /// </summary>
        internal static string PonerBaseEnLote(SqlConnection cnnOrigen, string maestro, string pkOrigen,
            DataTable lote, string columnaLlave)
        {
            var problemas = new List<string>();
            foreach (var libro in SyncSaldosDiferencia.DelMaestro(maestro))
            {
                // An empty batch, or a batch that does not carry the balance column, has nothing
                // to set, so no query is sent to the origin for that book.
                if (lote.Rows.Count == 0 || !lote.Columns.Contains(libro.ColSaldo)) continue;

                var bases = LeerBases(cnnOrigen, libro, pkOrigen, lote, columnaLlave, out var aviso);
                if (bases == null) { if (aviso != null) problemas.Add(aviso); continue; }

                var columna = lote.Columns[libro.ColSaldo];
                foreach (DataRow fila in lote.Rows)
                {
                    decimal valor;
                    // The dictionary is keyed by long, so the batch key is widened the same way
                    // CopiarLlaves does. Rows whose master got no base keep the value they came
                    // with.
                    if (bases.TryGetValue(Convert.ToInt64(fila[columnaLlave]), out valor))
                        fila[columna] = Convert.ChangeType(valor, columna.DataType,
                            System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return problemas.Count > 0 ? string.Join(" ", problemas) : null;
        }

        // Lee en el origen la base de cada maestro del lote: la suma de sus renglones en esta regla,
        // o el saldo del maestro tal cual si el origen no tiene el libro.
        private static Dictionary<long, decimal> LeerBases(SqlConnection cnnOrigen,
            SyncSaldosDiferencia.LibroConSaldo libro, string pkMaestroOrigen, DataTable lote,
            string columnaLlave, out string aviso)
        {
            aviso = null;
            var colsLibro = SyncDb.Columnas(cnnOrigen, libro.Libro);
            // When the origin has no book table, its column list is empty and "0" is used as a
            // non-empty marker. When the book exists but lacks a column the rule needs, Efecto
            // gives null, which becomes "" and takes the warning path below.
            var efecto = colsLibro.Count > 0
                ? (SyncSaldosDiferencia.Efecto(libro, "l", colsLibro) ?? "")
                : "0";
            if (efecto.Length == 0)
            {
                aviso = $"{libro.Maestro}.{libro.ColSaldo} de las altas viajó por valor: a {libro.Libro} del origen le falta una " +
                        "columna que la regla necesita, y sus renglones podrían contarse dos veces.";
                return null;
            }

            string tipoLlave = SyncDb.TiposSql(cnnOrigen, libro.Maestro, new[] { pkMaestroOrigen })[0];
            var bases = new Dictionary<long, decimal>();

            // The drop runs both before and after, so a #sd_llaves left on this session by an
            // earlier call cannot make the create fail. The finally block clears it even if the
            // read throws.
            Ejecutar(cnnOrigen, null, "IF OBJECT_ID(N'tempdb..#sd_llaves') IS NOT NULL DROP TABLE #sd_llaves;");
            try
            {
                Ejecutar(cnnOrigen, null, SyncSaldosDiferencia.CrearTemporalLlaves(tipoLlave));
                CopiarLlaves(cnnOrigen, null, lote, columnaLlave, tipoLlave, "#sd_llaves");

                // Sin el libro en el origen, la base es el saldo que ya trae el maestro.
                using var cmd = new SqlCommand(colsLibro.Count == 0
                    ? $"SELECT m.[{pkMaestroOrigen}] AS Id, ISNULL(m.[{libro.ColSaldo}], 0) AS Base " +
                      $"FROM dbo.[{libro.Maestro}] m JOIN #sd_llaves k " +
                      $"ON k.Id = m.[{pkMaestroOrigen}];"
                    : SyncSaldosDiferencia.BaseDelMaestro(libro, pkMaestroOrigen, efecto),
                    cnnOrigen) { CommandTimeout = 120 };
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    bases[Convert.ToInt64(r.GetValue(0))] = Convert.ToDecimal(r.GetValue(1));
            }
            finally
            {
                Ejecutar(cnnOrigen, null, "IF OBJECT_ID(N'tempdb..#sd_llaves') IS NOT NULL DROP TABLE #sd_llaves;");
            }
            return bases;
        }

        // ---- base del lote: los que destino todavía no tiene ----

        /// <summary>
        /// El punto de partida de los maestros NUEVOS en destino: su saldo se pone con la base que
        /// sus movimientos ya pesan en el origen, en vez de quedarse en el valor por omisión.
        /// </summary>
        internal sealed class MaestroNuevo
        {
            private readonly SyncSaldosDiferencia.LibroConSaldo _libro;
            private readonly string _pkOrigen;
            private readonly string _pkDestino;
            private readonly string _tipoLlave;

            private MaestroNuevo(SyncSaldosDiferencia.LibroConSaldo libro, string pkOrigen,
                string pkDestino, string tipoLlave)
            {
                _libro = libro;
                _pkOrigen = pkOrigen;
                _pkDestino = pkDestino;
                _tipoLlave = tipoLlave;
            }

            /// <summary>Null si el maestro no lleva la columna marcada, o no existe en destino.</summary>
            internal static MaestroNuevo Preparar(SqlConnection cnnDestino, string tabla, string pkOrigen,
                string pkDestino, IReadOnlyCollection<string> noBajan, out string aviso)
            {
                aviso = null;
                var libro = SyncSaldosDiferencia.DelMaestro(tabla).FirstOrDefault();
                // This only acts when the balance column is in the list the caller passes as
                // noBajan; otherwise the master's own value is left to travel with the row.
                if (libro == null || noBajan == null ||
                    !noBajan.Contains(libro.ColSaldo, StringComparer.OrdinalIgnoreCase)) return null;

                bool maestroConSaldo = SyncDb.Columnas(cnnDestino, tabla)
                    .Contains(libro.ColSaldo, StringComparer.OrdinalIgnoreCase);
                string tipoLlave = SyncDb.TiposSql(cnnDestino, tabla, new[] { pkDestino })[0];
                // With a non-integer key, the base cannot be keyed as long, so new masters keep
                // the column default and a warning says why.
                if (!maestroConSaldo || (tipoLlave != "int" && tipoLlave != "bigint"))
                {
                    aviso = tabla + "." + libro.ColSaldo + " de los que llegan nuevos se queda en su valor por omisión: en esta base " +
                            (maestroConSaldo ? "la llave es " + tipoLlave + ", no un entero." : "no existe esa columna.");
                    return null;
                }
                return new MaestroNuevo(libro, pkOrigen, pkDestino, tipoLlave);
            }

            internal Dictionary<long, decimal> LeerBases(SqlConnection cnnOrigen, DataTable lote, out string aviso)
                => SyncSaldoPorDiferencia.LeerBases(cnnOrigen, _libro, _pkOrigen, lote, _pkDestino, out aviso);

            /// <summary>
            /// Aparta las bases de los maestros que todavía no existen en destino y deja en la sesión
            /// la lista de ellos.
            /// </summary>
            internal void Apartar(SqlConnection cnn, SqlTransaction tx, Dictionary<long, decimal> bases)
            {
                Ejecutar(cnn, tx, SyncSaldosDiferencia.CrearTemporalNuevos(_tipoLlave));
                var tabla = new DataTable();
                tabla.Columns.Add("Id", _tipoLlave == "bigint" ? typeof(long) : typeof(int));
                tabla.Columns.Add("Base", typeof(decimal));
                foreach (var kv in bases)
                    tabla.Rows.Add(_tipoLlave == "bigint" ? (object)kv.Key : checked((int)kv.Key), kv.Value);
                using var bulk = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, tx)
                { DestinationTableName = "#sd_nuevos", BulkCopyTimeout = 120 };
                bulk.ColumnMappings.Add("Id", "Id");
                bulk.ColumnMappings.Add("Base", "Base");
                bulk.WriteToServer(tabla);
                // After the bulk copy, masters that destino already has are removed, so #sd_nuevos
                // lists only the new ones that Poner will seed.
                Ejecutar(cnn, tx, SyncSaldosDiferencia.QuitarLosQueYaEstan(_libro, _pkDestino));
            }

            /// <summary>Antes del lote del maestro, leyendo la lista que dejó Apartar.</summary>
            internal void Poner(SqlConnection cnn, SqlTransaction tx)
                => Ejecutar(cnn, tx, SyncSaldosDiferencia.PonerBase(_libro, _pkDestino));
        }

        // ---- temporales de llaves ----

        private static void CopiarLlaves(SqlConnection cnn, SqlTransaction tx, DataTable lote,
            string columnaLlave, string tipo, string temporal)
        {
            var tabla = new DataTable();
            bool big = tipo == "bigint";
            tabla.Columns.Add("Id", big ? typeof(long) : typeof(int));
            var vistos = new HashSet<long>();
            foreach (DataRow r in lote.Rows)
            {
                var v = r[columnaLlave];
                if (v == DBNull.Value) continue;
                long n = Convert.ToInt64(v);
                // Null keys are skipped and duplicates are sent once, so each master is weighed
                // once. checked stops a key outside the int range from being silently truncated.
                if (vistos.Add(n)) tabla.Rows.Add(big ? (object)n : checked((int)n));
            }
            // With no keys, the bulk copy is skipped and the temp table stays empty, so the later
            // statements match no rows.
            if (tabla.Rows.Count == 0) return;

            using var bulk = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, tx)
            { DestinationTableName = temporal, BulkCopyTimeout = 120 };
            bulk.ColumnMappings.Add("Id", "Id");
            bulk.WriteToServer(tabla);
        }

        private static void Ejecutar(SqlConnection cnn, SqlTransaction tx, string sql)
        {
            using var cmd = new SqlCommand(sql, cnn, tx) { CommandTimeout = 120 };
            cmd.ExecuteNonQuery();
        }
    }
}
