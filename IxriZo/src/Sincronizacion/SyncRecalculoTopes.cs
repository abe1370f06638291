using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using System.Data;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Recalcula los contadores vivos de los topes de promociones y asienta las
/// aperturas en una conexión de la ronda de sincronización.
///
/// <para>El cálculo corre con <c>SET DEADLOCK_PRIORITY LOW</c>: si choca con otra
/// operación, cede este recálculo.</para>
/// </summary>
internal static class SyncRecalculoTopes
{
    /// <summary>
    /// Every column in SyncTopesSql.ColumnasLibro must exist in this table, or the run does
    /// nothing.
    /// </summary>
    private const string TablaLibro = "PromocionesConsumo";

    /// <summary>
    /// Recolecta de un lote de consumos recién aplicado los topes cuyo contador
    /// conviene recalcular.
    /// </summary>
    internal static void Recolectar(DataTable lote, HashSet<(char Tipo, int Id)> topes)
    {
        // Column names are matched without regard to case, and a batch missing either column adds
        // nothing.
        string? cTipo = Columna(lote, "Tipo");
        string? cId = Columna(lote, "IdPromocion");
        if (cTipo == null || cId == null) return;
        foreach (DataRow r in lote.Rows)
        {
            if (r[cTipo] == DBNull.Value || r[cId] == DBNull.Value) continue;
            string tipo = Convert.ToString(r[cTipo]) ?? string.Empty;
            if (tipo.Length == 0) continue;
            // Only the first character of Tipo is kept, in upper case, so "cupon" becomes 'C'. A
            // row whose id does not convert is skipped.
            try { topes.Add((char.ToUpperInvariant(tipo[0]), Convert.ToInt32(r[cId]))); }
            catch { /* fila mal formada */ }
        }
    }

    /// <summary>
    /// Central: recálculo de los topes de la lista y asiento de aperturas con la
    /// hora del sistema.
    /// </summary>
    public static Resultado RecalcularEnCentral(SqlConnection cnnCentral, IReadOnlyCollection<(char Tipo, int Id)> topes)
        => Correr(cnnCentral, topes, enCentral: true, global: false);

    /// <summary>
    /// Tienda: solo recálculo de los topes recién consumidos, sin asiento de aperturas.
    /// </summary>
    public static Resultado RecalcularEnTienda(SqlConnection cnnTienda, IReadOnlyCollection<(char Tipo, int Id)> topes)
        => Correr(cnnTienda, topes, enCentral: false, global: false);

    /// <summary>
    /// Barrido global de asiento de aperturas: recorre todos los contadores candidatos.
    /// </summary>
    public static Resultado AsegurarAperturas(SqlConnection cnnCentral)
        => Correr(cnnCentral, Array.Empty<(char, int)>(), enCentral: true, global: true);

    private static Resultado Correr(SqlConnection cnn, IReadOnlyCollection<(char Tipo, int Id)> topes, bool enCentral, bool global)
    {
        // A global sweep ignores the list, while any other run with no caps does nothing.
        if (!global && (topes == null || topes.Count == 0)) return default;

        List<string> colsLibro = SyncDb.Columnas(cnn, TablaLibro);
        if (IxriZo.Core.Sincronizacion.SyncTopesSql.ColumnasLibro.Any(c =>
            !colsLibro.Contains(c, StringComparer.OrdinalIgnoreCase)))
            return default;

        // Only counters whose table has every required column are kept, so a database lacking some
        // promotion tables still processes the rest.
        List<SyncTopesSql.Contador> catalogo = SyncTopesSql.Contadores
            .Where(c =>
            {
                List<string> cols = SyncDb.Columnas(cnn, c.Tabla);
                return SyncTopesSql.ColumnasRequeridas(c).All(x => cols.Contains(x, StringComparer.OrdinalIgnoreCase));
            })
            .ToList();
        if (catalogo.Count == 0) return default;

        // This is a session setting, so it is set outside the transaction and put back in the
        // finally block.
        using (SqlCommand cmdPri = new SqlCommand("SET DEADLOCK_PRIORITY LOW;", cnn))
        {
            cmdPri.ExecuteNonQuery();
        }

        using SqlTransaction tx = cnn.BeginTransaction();
        try
        {
            using (SqlCommand c = new SqlCommand(SyncTopesSql.CrearTemporal(), cnn, tx))
                c.ExecuteNonQuery();

            // En la central, una sola ronda a la vez asienta las aperturas.
            if (enCentral)
            {
                using SqlCommand gl = new SqlCommand(SyncTopesSql.TomarCandadoApertura(), cnn, tx);
                gl.CommandTimeout = 60;
                // sp_getapplock returns a negative code when the lock is not granted, and a null
                // result becomes -999 so it also counts as not granted.
                int rc = Convert.ToInt32(gl.ExecuteScalar() ?? -999);
                if (rc < 0)
                    throw new InvalidOperationException($"Otra ronda está asentando la apertura de los topes de campaña (sp_getapplock = {rc}); se reintenta en la siguiente.");
            }

            if (!global)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("Tipo", typeof(string));
                dt.Columns.Add("IdPromocion", typeof(int));
                // Duplicate caps are removed, and ids of 0 or below and types with no usable
                // counter are dropped before loading the temporary table.
                foreach ((char tipo, int id) in topes.Distinct())
                {
                    if (id <= 0) continue;
                    if (!catalogo.Any(c => c.Tipo == tipo)) continue;
                    dt.Rows.Add(tipo.ToString(), id);
                }
                if (dt.Rows.Count == 0)
                {
                    // With no valid caps, rolling back also discards the temporary table.
                    tx.Rollback();
                    return default;
                }

                using SqlBulkCopy bc = new SqlBulkCopy(cnn, SqlBulkCopyOptions.Default, tx);
                bc.DestinationTableName = "#sync_topes";
                bc.WriteToServer(dt);
            }

            // Bloquear los candidatos.
            foreach (SyncTopesSql.Contador ctr in catalogo)
            {
                using SqlCommand cmd = new SqlCommand(
                    global ? SyncTopesSql.CandidatosApertura(ctr) : SyncTopesSql.Bloquear(ctr), cnn, tx);
                // A global run selects every opening candidate, and any other run locks only the
                // caps loaded into #sync_topes.
                cmd.CommandTimeout = 300;
                cmd.ExecuteNonQuery();
            }

            int aperturas = 0;
            // Openings are inserted before the recalculation so the recalculated counters already
            // include them.
            if (enCentral)
            {
                foreach (SyncTopesSql.Contador ctr in catalogo)
                {
                    using SqlCommand cmd = new SqlCommand(SyncTopesSql.InsertarAperturas(ctr, HorarioSistema.SqlAhora()), cnn, tx);
                    cmd.CommandTimeout = 300;
                    aperturas += Math.Max(cmd.ExecuteNonQuery(), 0);
                }
            }

            int ajustados = 0;
            foreach (SyncTopesSql.Contador ctr in catalogo)
            {
                using SqlCommand cmd = new SqlCommand(SyncTopesSql.Recalcular(ctr), cnn, tx);
                cmd.CommandTimeout = 300;
                ajustados += Math.Max(cmd.ExecuteNonQuery(), 0);
            }

            int sinApertura = 0;
            // Only a store counts caps still without an opening, and head office always reports 0
            // here.
            if (!enCentral)
            {
                using SqlCommand cmd = new SqlCommand(SyncTopesSql.SinApertura(), cnn, tx);
                sinApertura = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }

            using (SqlCommand c = new SqlCommand(SyncTopesSql.BorrarTemporal(), cnn, tx))
                c.ExecuteNonQuery();

            tx.Commit();
            return new Resultado(ajustados, aperturas, sinApertura);
        }
        catch
        {
            // A failed rollback is ignored so the original exception is the one that propagates.
            try { tx.Rollback(); } catch { }
            throw;
        }
        finally
        {
            // La prioridad de deadlock es de este cálculo, no de la conexión del
            // ciclo de sincronización: la conexión se usa para más cosas después.
            try
            {
                using SqlCommand cmdNor = new SqlCommand("SET DEADLOCK_PRIORITY NORMAL;", cnn);
                cmdNor.ExecuteNonQuery();
            }
            catch { /* conexión ya caída o cerrada */ }
        }
    }

    private static string? Columna(DataTable lote, string nombre)
        => lote.Columns.Cast<DataColumn>()
            .FirstOrDefault(c => string.Equals(c.ColumnName, nombre, StringComparison.OrdinalIgnoreCase))?.ColumnName;

    /// <summary>
    /// Counts of adjusted counters, inserted openings and, on a store, caps still without an
    /// opening. The default value is all zeros.
    /// </summary>
    public readonly record struct Resultado(int Ajustados, int Aperturas, int SinApertura);
}
