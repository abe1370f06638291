using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Lectura y guardado de la impresora asignada por tipo de documento y caja
/// (<c>ConfigImpresoras</c>).
///
/// <para>El resultado NO se memoriza: la tabla se lee en cada llamada, así el operador
/// cambia la impresora de la caja sin reiniciar.</para>
/// </summary>
internal static class DestinoImpresoraRepo
{
    /// <summary>
    /// Columna opcional «preguntar al imprimir». Si la base no la tiene, se lee como <c>false</c>.
    /// </summary>
    internal const string ColumnaPreguntar = "PreguntarAlImprimir";

    /// <summary>
    /// Todas las filas de <c>ConfigImpresoras</c>, o <c>null</c> si no se pudieron leer.
    /// </summary>
    public static List<FilaImpresora>? LeerFilas()
    {
        // Callers can tell the cases apart: a read failure returns null, while a missing table
        // returns an empty list.
        try
        {
            ConfiguracionSchemaHelper.AsegurarTablas();
            using var cnn = SqlConnectionFactory.OpenNew(nameof(LeerFilas));
            return LeerFilas(cnn, trx: null);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(
                $"[DestinoImpresoraRepo] no se pudo leer la configuración de impresoras: {ex.Message}");
            return null;
        }
    }

    /// <summary>Tabla para la caja indicada, o <c>null</c> si no se pudo leer.</summary>
    public static TablaImpresoras? Tabla(int? idCaja)
    {
        var filas = LeerFilas();
        // A null from LeerFilas is passed on as null instead of an empty table, so callers can
        // tell "could not read" from "nothing configured".
        return filas is null ? null : new TablaImpresoras(filas, idCaja);
    }

    /// <summary>
    /// Core de lectura. Las columnas opcionales se sondean antes: si faltan, la SQL lleva en
    /// su lugar un valor constante del mismo tipo, para que la lectura no aborte en una base
    /// sin migrar. Con <paramref name="candado"/> las filas se leen con
    /// <c>UPDLOCK, HOLDLOCK</c>.
    /// </summary>
    internal static List<FilaImpresora> LeerFilas(
        SqlConnection cnn, SqlTransaction? trx, bool candado = false)
    {
        var salida = new List<FilaImpresora>();
        var col = Sondear(cnn, trx);
        // When the table is missing, an empty list is returned rather than an error. Only the
        // public overload turns exceptions into null.
        if (!col.Tabla) return salida;

        // Each missing optional column becomes a constant of the same type. IdCaja becomes a NULL
        // INT, the copy count becomes 1 and the ask flag becomes 0, so the reader below does not
        // need to branch on the schema.
        var sql =
            $"SELECT IdConfigImpresora, {(col.IdCaja ? "IdCaja" : "CAST(NULL AS INT)")} AS IdCaja, " +
            "TipoDocumento, Impresora, " +
            $"{(col.Copias ? "ISNULL(NumeroCopias, 1)" : "1")} AS NumeroCopias, " +
            $"{(col.Preguntar ? "CAST(ISNULL(PreguntarAlImprimir, 0) AS BIT)" : "CAST(0 AS BIT)")} AS Preguntar FROM dbo.ConfigImpresoras" +
            (candado ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty);
#pragma warning disable CA2100 // Ningún fragmento variable lleva dato del usuario.
        using var cmd = new SqlCommand(sql, cnn, trx);
#pragma warning restore CA2100
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            salida.Add(new FilaImpresora(
                Convert.ToInt32(rd["IdConfigImpresora"]),
                rd["IdCaja"] != DBNull.Value ? (int?)Convert.ToInt32(rd["IdCaja"]) : null,
                Convert.ToString(rd["TipoDocumento"]) ?? string.Empty,
                // Sin recortar: se entrega el texto tal como está en la tabla.
                rd["Impresora"] != DBNull.Value ? Convert.ToString(rd["Impresora"]) ?? string.Empty : string.Empty,
                rd["NumeroCopias"] == DBNull.Value ? 1 : Convert.ToInt32(rd["NumeroCopias"]),
                rd["Preguntar"] != DBNull.Value && Convert.ToBoolean(rd["Preguntar"])));
        }
        return salida;
    }

    /// <summary>
    /// Qué existe: la tabla y cada columna opcional, en una sola consulta
    /// (<c>COL_LENGTH</c> devuelve <c>NULL</c> si la columna falta).
    /// </summary>
    internal static Columnas Sondear(SqlConnection cnn, SqlTransaction? trx)
    {
        using var cmd = new SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(N'dbo.ConfigImpresoras', N'U') IS NULL THEN 0 ELSE 1 END, " +
            "COL_LENGTH('dbo.ConfigImpresoras', 'IdCaja'), " +
            "COL_LENGTH('dbo.ConfigImpresoras', 'NumeroCopias'), " +
            "COL_LENGTH('dbo.ConfigImpresoras', 'PreguntarAlImprimir')", cnn, trx);
        using var rd = cmd.ExecuteReader();
        // This query always returns one row. An empty result is treated as "nothing exists" so
        // callers never see a partial answer.
        if (!rd.Read()) return new Columnas(false, false, false, false);
        return new Columnas(
            Convert.ToInt32(rd[0]) == 1,
            rd[1] != DBNull.Value,
            rd[2] != DBNull.Value,
            rd[3] != DBNull.Value);
    }

    /// <summary>Presencia de la tabla y de las tres columnas opcionales.</summary>
    internal readonly record struct Columnas(
        bool Tabla, bool IdCaja, bool Copias, bool Preguntar);

    /// <summary>Un cambio de la grilla, tal como lo entrega la vista.</summary>
    /// <param name="Preguntar">Si la caja pregunta la impresora al imprimir.</param>
    /// <param name="Copias">Número de copias; se normaliza al guardar.</param>
    internal sealed record CambioImpresora(
        string Clave, int? IdCaja, string Impresora, int Copias, bool Preguntar)
    {
        /// <summary>
        /// Sin impresora, con una copia como máximo y sin preguntar: una fila existente se
        /// borra y no se inserta ninguna nueva.
        /// </summary>
        public bool EsVacio => string.IsNullOrWhiteSpace(Impresora) && Copias <= 1 && !Preguntar;
    }

    /// <summary>Cuántas filas cambiaron (INSERT + UPDATE + DELETE).</summary>
    /// <remarks>Todo el guardado corre en una sola transacción.</remarks>
    public static int Guardar(IReadOnlyCollection<CambioImpresora> cambios)
    {
        ConfiguracionSchemaHelper.AsegurarTablas();
        using var cnn = SqlConnectionFactory.OpenNew(nameof(Guardar));
        // Every insert, update and delete below shares this transaction, so a failure on any
        // change leaves the table untouched.
        using var trx = cnn.BeginTransaction();
        try
        {
            var n = Guardar(cnn, trx, cambios);
            trx.Commit();
            return n;
        }
        catch
        {
            // A rollback failure is only logged. The bare throw then rethrows the original
            // exception, which is what the caller needs to see.
            try { trx.Rollback(); }
            catch (Exception exRb) { AppLogger.Debug($"[DestinoImpresoraRepo] rollback: {exRb.Message}"); }
            throw;
        }
    }

    /// <summary>Core del guardado, sobre la transacción de quien lo invoca.</summary>
    /// <remarks>
    /// Falla con <c>InvalidOperationException</c> si falta la tabla, o si un cambio necesita
    /// la columna de caja o la de «preguntar al imprimir» y la base no la tiene.
    /// </remarks>
    internal static int Guardar(
        SqlConnection cnn, SqlTransaction trx, IReadOnlyCollection<CambioImpresora> cambios)
    {
        // The schema is checked inside the transaction, so the SQL built below matches the columns
        // that exist at write time.
        var col = Sondear(cnn, trx);
        if (!col.Tabla) throw new InvalidOperationException("La tabla de impresoras no existe en esta base.");
        // These checks run before any row is written. A batch that needs a missing column is
        // rejected as a whole instead of being saved in part.
        if (!col.IdCaja && cambios.Any(c => c.IdCaja.HasValue))
            throw new InvalidOperationException(
                "Esta base no guarda impresoras por caja: guarde con «Todas las cajas».");
        if (!col.Preguntar && cambios.Any(c => c.Preguntar))
            throw new InvalidOperationException(
                "Esta base todavía no tiene la casilla «Preguntar al imprimir» (V577): aplique las migraciones pendientes.");

        // UPDLOCK with HOLDLOCK keeps the rows and key range locked until commit. This stops a
        // concurrent save from inserting the same type and register pair between this read and the
        // inserts below.
        var filas = LeerFilas(cnn, trx, candado: true);
        var n = 0;
        foreach (var c in cambios)
        {
            var clave = (c.Clave ?? string.Empty).Trim();
            // Changes with a blank key are skipped silently and add nothing to the returned count.
            if (clave.Length == 0) continue;

            // If duplicate rows exist for the same register and type, only the one with the
            // highest Id is updated or deleted. The older duplicates are left as they are.
            var fila = filas
                .Where(f => f.IdCaja == c.IdCaja && DestinoImpresora.ClaveExacta(f.Clave) == DestinoImpresora.ClaveExacta(clave))
                .OrderByDescending(f => f.Id)
                .FirstOrDefault();
            var nombre = (c.Impresora ?? string.Empty).Trim();
            // The copy count is normalized once here and used for both the insert and the update
            // paths.
            var copias = DestinoImpresora.CopiasValidas(c.Copias);

            if (fila is null)
            {
                // An empty change with no existing row needs no action. Nothing is inserted, so
                // clearing a row that was never set is harmless.
                if (c.EsVacio) continue;
                var sqlIns = new StringBuilder("INSERT INTO dbo.ConfigImpresoras (");
                // Column list and VALUES list are built from the same probe flags. Both lists must
                // gain or lose a column together, or the insert fails.
                if (col.IdCaja) sqlIns.Append("IdCaja, ");
                sqlIns.Append("TipoDocumento, Impresora");
                if (col.Copias) sqlIns.Append(", NumeroCopias");
                if (col.Preguntar) sqlIns.Append(", PreguntarAlImprimir");
                sqlIns.Append(", FechaModificacion) VALUES (");
                if (col.IdCaja) sqlIns.Append("@IdCaja, ");
                sqlIns.Append("@Tipo, @Impresora");
                if (col.Copias) sqlIns.Append(", @Copias");
                if (col.Preguntar) sqlIns.Append(", @Preguntar");
                // The timestamp is written as an SQL expression rather than a parameter, so the
                // server's clock sets it.
                sqlIns.Append(", ").Append(HorarioSistema.SqlAhora());
                sqlIns.Append(')');
#pragma warning disable CA2100 // Fragmentos constantes según las columnas sondeadas.
                using var ins = new SqlCommand(sqlIns.ToString(), cnn, trx);
#pragma warning restore CA2100
                // A null register is stored as NULL, which is the row that applies to every
                // register.
                if (col.IdCaja) ins.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = (object?)c.IdCaja ?? DBNull.Value;
                ins.Parameters.Add("@Tipo", System.Data.SqlDbType.NVarChar, 50).Value = clave;
                ins.Parameters.Add("@Impresora", System.Data.SqlDbType.NVarChar, 250).Value = nombre;
                if (col.Copias) ins.Parameters.Add("@Copias", System.Data.SqlDbType.Int).Value = copias;
                if (col.Preguntar) ins.Parameters.Add("@Preguntar", System.Data.SqlDbType.Bit).Value = c.Preguntar;
                n += ins.ExecuteNonQuery();
                continue;
            }

            // An empty change deletes the row rather than storing a blank printer. This keeps it
            // from overriding a more general row.
            if (c.EsVacio)
            {
                using var del = new SqlCommand(
                    "DELETE FROM dbo.ConfigImpresoras WHERE IdConfigImpresora = @Id", cnn, trx);
                del.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = fila.Id;
                n += del.ExecuteNonQuery();
                continue;
            }
            // The update never changes the register or the type. The row was matched on both, so
            // those values already agree.
            var sql = new StringBuilder("UPDATE dbo.ConfigImpresoras SET Impresora = @Impresora");
            if (col.Copias) sql.Append(", NumeroCopias = @Copias");
            if (col.Preguntar) sql.Append(", PreguntarAlImprimir = @Preguntar");
            sql.Append(", FechaModificacion = ").Append(HorarioSistema.SqlAhora());
            sql.Append(" WHERE IdConfigImpresora = @Id");
#pragma warning disable CA2100 // Ídem arriba.
            using var upd = new SqlCommand(sql.ToString(), cnn, trx);
#pragma warning restore CA2100
            upd.Parameters.Add("@Impresora", System.Data.SqlDbType.NVarChar, 250).Value = nombre;
            if (col.Copias) upd.Parameters.Add("@Copias", System.Data.SqlDbType.Int).Value = copias;
            if (col.Preguntar) upd.Parameters.Add("@Preguntar", System.Data.SqlDbType.Bit).Value = c.Preguntar;
            upd.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = fila.Id;
            n += upd.ExecuteNonQuery();
        }
        // Returns rows affected, not changes processed. Skipped changes count 0, and each executed
        // statement adds what the server reports.
        return n;
    }
}
