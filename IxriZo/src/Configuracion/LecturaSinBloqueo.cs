using Microsoft.Data.SqlClient;

namespace IxriZo.Configuracion;

/// <summary>
/// Enciende <c>READ_COMMITTED_SNAPSHOT</c> en la base de datos, para que <b>las lecturas no esperen a
/// que alguien más termine de escribir</b>.
///
/// <para>Si la base ya lo tiene encendido, o el motor es Azure SQL Database, no se toca nada. Sobre una
/// base recién creada el cambio va con <c>WITH ROLLBACK IMMEDIATE</c>; sobre una base que ya se está
/// usando va con <c>WITH NO_WAIT</c>, de modo que si hay otras conexiones abiertas el cambio se pospone
/// sin cancelar el trabajo de nadie.</para>
/// </summary>
public static class LecturaSinBloqueo
{
    public enum Resultado
    {
        /// <summary>La base ya estaba leyendo con instantánea: nada que hacer.</summary>
        YaEncendida,
        /// <summary>Se acaba de encender.</summary>
        Encendida,
        /// <summary>Había otra conexión abierta (otra caja operando): se reintenta la próxima vez.</summary>
        Ocupada,
        /// <summary>El motor es Azure SQL Database: no aplica.</summary>
        NoAplica,
        /// <summary>Fallo: la base se queda como está.</summary>
        Error
    }

    /// <summary>
    /// Enciende el aislamiento por instantánea si todavía no lo está.
    /// </summary>
    /// <param name="cnnBase">Conexión ya abierta a la base en cuestión.</param>
    /// <param name="recienCreada">
    /// Si la base se acaba de crear: nadie más puede tenerla abierta y se usa <c>WITH ROLLBACK IMMEDIATE</c>.
    /// En otro caso se usa <c>WITH NO_WAIT</c> y, si la base está en uso, el cambio se pospone.
    /// </param>
    public static (Resultado Resultado, string Mensaje) Asegurar(SqlConnection cnnBase, bool recienCreada)
    {
        // The connection must already be open and pointing at the target database, since both
        // statements use DB_NAME() and CURRENT.
        try
        {
            using (var cmdEstado = new SqlCommand(
                @"SELECT CAST(SERVERPROPERTY('EngineEdition') AS int),
       (SELECT is_read_committed_snapshot_on FROM sys.databases WHERE name = DB_NAME()), DB_NAME()",
                cnnBase)
            { CommandTimeout = 15 })
            using (var rdr = cmdEstado.ExecuteReader())
            {
                // The query always returns exactly one row, so the result of Read() is not
                // checked.
                rdr.Read();
                int engine = rdr.IsDBNull(0) ? 0 : rdr.GetInt32(0);
                // A null column (database not found in sys.databases) is treated as off, and the
                // ALTER is attempted.
                bool yaEncendida = !rdr.IsDBNull(1) && rdr.GetBoolean(1);
                string nombreBase = rdr.IsDBNull(2) ? "?" : rdr.GetString(2);

                // EngineEdition 5 is Azure SQL Database, where this option cannot be changed, so
                // no ALTER is attempted.
                if (engine == 5)
                    return (Resultado.NoAplica, "«" + nombreBase + "» es " + "Azure SQL Database: ya " + "lee sin esperar a quien escribe.");
                if (yaEncendida)
                    return (Resultado.YaEncendida, "«" + nombreBase + "» ya lee sin " + "esperar a quien escribe (READ_COMMITTED_SNAPSHOT).");
            }

            // NO_WAIT: si alguien más está tocando la base en este instante, el cambio se posterga
            // (no se avanza con prisa cancelando a los demás ni se deja a medias).
            string opcionDeEspera = recienCreada ? "ROLLBACK IMMEDIATE" : "NO_WAIT";
            using (var cmdOn = new SqlCommand("ALTER DATABASE CURRENT SET READ_COMMITTED_SNAPSHOT ON " + "WITH " + opcionDeEspera + ";", cnnBase)
            { CommandTimeout = 30 }) cmdOn.ExecuteNonQuery();
            return (Resultado.Encendida, "Se encendió READ_COMMITTED_SNAPSHOT: las lecturas ya no " + "esperan a quien está escribiendo.");
        }
        catch (SqlException ex) when (!recienCreada)
        {
            return (Resultado.Ocupada, "No se pudo encender READ_COMMITTED_SNAPSHOT porque " + "hay otras conexiones abiertas a la base (otra caja operando o " + "leyendo el modo de la tienda). No se tocó nada. Se " + "volverá a intentar; para hacerlo ya, cierre IxriZo " + "en las demás cajas y corra «Verificar/Reparar " + "tablas». Detalle: " + ex.Message);
        }
        catch (Exception ex)
        {
            return (Resultado.Error, "No se pudo encender READ_COMMITTED_SNAPSHOT: " + ex.Message);
        }
    }
}
