/*
 * SQL Server store for the provider's messages per terminal, in dbo.EmidaMensajes. Every method
 * opens its own connection and first checks that the table exists; without it, reads return empty
 * or zero and writes do nothing. Guardar inserts each new text once, keyed by its hash, and prunes
 * rows older than three months in one transaction. The UI side lists the messages newest first,
 * counts the unread ones and marks them all read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using IxriZo.Configuracion;
using IxriZo.Core.Recargas;
using Microsoft.Data.SqlClient;

namespace IxriZo.Recargas;

/// <summary>
/// Lee y marca como leídos los mensajes que el proveedor manda a la terminal.
/// Los guarda <see cref="EmidaMensajeService"/>, que es el que consulta getActiveMessage cada 15 min.
/// </summary>
public sealed class EmidaMensajesRepository
{
    private readonly string _connectionString;

    public EmidaMensajesRepository(string? connectionString = null)
    {
        // A null or blank argument falls back to the router's active connection string.
        _connectionString = string.IsNullOrWhiteSpace(connectionString)
            ? Sincronizacion.ConexionRouter.CadenaActiva()
            : connectionString;
    }

    public sealed record Mensaje(int Id, DateTime Fecha, string Texto, bool Leido);

    public bool TablaDisponible()
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        return Existe(cn);
    }

    /// <summary>
    /// Guarda los mensajes cuya huella aún no esté guardada y borra los de más de 3 meses,
    /// salvo los que acaban de recibirse.
    /// </summary>
    public int Guardar(string terminalId, IEnumerable<string> mensajes)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        if (!Existe(cn))
            return 0;

        int guardados = 0;
        // The inserts and the prune commit together. If any command throws, Commit is skipped, and
        // disposing the uncommitted transaction in finally rolls it back.
        var tx = cn.BeginTransaction();
        try
        {
            foreach (string texto in mensajes ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(texto))
                    continue;

                // UPDLOCK with HOLDLOCK keeps the existence check locked until commit, so two
                // callers with the same hash cannot both insert. ExecuteNonQuery returns 1 for a
                // new row or 0 for a duplicate, which is summed into the result.
                string sql = @"
INSERT INTO dbo.EmidaMensajes (TerminalId, Huella, Texto, FechaRecibido, Leido)
SELECT @t, @h, @x, " + HorarioSistema.SqlAhora() + @", 0
 WHERE NOT EXISTS (SELECT 1 FROM dbo.EmidaMensajes WITH (UPDLOCK, HOLDLOCK) WHERE TerminalId = @t AND Huella = @h);";
                using var cmd = new SqlCommand(sql, cn, tx);
                cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = terminalId ?? string.Empty;
                cmd.Parameters.Add("@h", SqlDbType.Char, 64).Value = MensajesEmida.Huella(texto);
                cmd.Parameters.Add("@x", SqlDbType.NVarChar, -1).Value = texto;
                guardados += cmd.ExecuteNonQuery();
            }

            // The hashes of the current batch are kept out of the prune. A message received more
            // than three months ago that the provider still sends would otherwise be deleted and
            // then reinserted as unread on the next poll.
            var huellas = (mensajes ?? Array.Empty<string>())
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Select(MensajesEmida.Huella).Distinct().ToList();

            using (var del = new SqlCommand())
            {
                del.Connection = cn;
                del.Transaction = tx;
                del.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = terminalId ?? string.Empty;
                var nombres = new List<string>(huellas.Count);
                // One parameter per hash, @h0, @h1, …, referenced in the NOT IN list.
                for (int i = 0; i < huellas.Count; i++)
                {
                    nombres.Add("@h" + i.ToString(CultureInfo.InvariantCulture));
                    del.Parameters.Add(nombres[i], SqlDbType.Char, 64).Value = huellas[i];
                }

                // The interpolated 3 and the SqlAhora expression become literal SQL text. With no
                // hashes the NOT IN clause is left out, since an empty IN list is invalid SQL.
                del.CommandText = $@"
DELETE FROM dbo.EmidaMensajes
 WHERE TerminalId = @t AND FechaRecibido < DATEADD(MONTH, -{3}, {HorarioSistema.SqlAhora()})" +
                    (nombres.Count > 0
                        ? "\n   AND Huella NOT IN (" + string.Join(", ", nombres) + ")"
                        : string.Empty) + ";";
                del.ExecuteNonQuery();
            }

            tx.Commit();
            return guardados;
        }
        finally
        {
            tx.Dispose();
        }
    }

    public List<Mensaje> Listar(string terminalId)
    {
        var lista = new List<Mensaje>();
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        if (!Existe(cn))
            return lista;

        // The Id breaks ties between messages stored in the same instant.
        const string sql = @"
SELECT IdEmidaMensaje, FechaRecibido, Texto, Leido
  FROM dbo.EmidaMensajes
 WHERE TerminalId = @t
 ORDER BY FechaRecibido DESC, IdEmidaMensaje DESC;";
        using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = terminalId ?? string.Empty;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            lista.Add(new Mensaje(rd.GetInt32(0), rd.GetDateTime(1), rd.GetString(2), rd.GetBoolean(3)));
        return lista;
    }

    public int NoLeidos(string terminalId)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        if (!Existe(cn))
            return 0;

        using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.EmidaMensajes WHERE TerminalId = @t AND Leido = 0;", cn);
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = terminalId ?? string.Empty;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public int MarcarLeidos(string terminalId)
    {
        using var cn = new SqlConnection(_connectionString);
        cn.Open();
        if (!Existe(cn))
            return 0;

        using var cmd = new SqlCommand("UPDATE dbo.EmidaMensajes SET Leido = 1 WHERE TerminalId = @t AND Leido = 0;", cn);
        cmd.Parameters.Add("@t", SqlDbType.NVarChar, 50).Value = terminalId ?? string.Empty;
        // Returns how many messages changed from unread to read, 0 when none were pending.
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Indica si la tabla existe; sin ella, los métodos no fallan.</summary>
    private static bool Existe(SqlConnection cn)
    {
        // The 'U' type restricts the lookup to a user table of that name.
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(N'dbo.EmidaMensajes', N'U') IS NULL THEN 0 ELSE 1 END", cn);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }
}
