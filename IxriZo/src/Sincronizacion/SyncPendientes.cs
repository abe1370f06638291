using IxriZo.Core.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Cuanto transferiria la sincronia hoy, tabla por tabla, <b>sin copiar ni cambiar nada</b>.
///
/// <para>Cada tabla reporta su <see cref="Estado"/> y no un numero solo: un numero a secas no distingue
/// «hoy no hay cambios» de «sin marca» o de «su seguimiento se caduco».</para>
///
/// <para><b>Solo de lectura.</b> <c>CHANGETABLE(CHANGES …)</c> no avanza ninguna marca, y nada escribe
/// en ninguna base.</para>
/// </summary>
public static class SyncPendientes
{
    /// <summary>
    /// These are the direction names under which each table's watermark is stored; they must match
    /// what the real sync writes.
    /// </summary>
    private const string DirSubida = "subida";
    private const string DirBajada = "espejo";

    public enum Estado
    {
        /// <summary>No hay cambios desde la marca.</summary>
        AlCorriente,
        /// <summary>Hay renglones cambiados (<see cref="Tabla.Renglones"/>) y la sincronia real los copia.</summary>
        Cambios,
        /// <summary>No hay marca que sirva (primera vez o marca vencida): la sincronia copia la tabla completa.</summary>
        CopiaCompleta,
        /// <summary>No tiene Change Tracking.</summary>
        SinSeguimiento,
        /// <summary>Tiene marca y seguimiento, pero la marca es anterior a la version minima valida.</summary>
        RetencionVencida,
        /// <summary>La tienda no tiene la tabla.</summary>
        NoExiste,
        /// <summary>No baja por sus llaves foraneas; <see cref="Tabla.Nota"/> trae el motivo.</summary>
        NoBajaPorLlave,
    }

    public sealed record Tabla(string Nombre, Estado Estado, long Renglones, string? Nota = null);

    /// <summary>
    /// Lo que la proxima sincronia de la <b>subida</b> transferiria, tabla por tabla.
    /// <para>Cuenta lo cambiado en la tienda menos lo que escribio la propia sincronia, y planifica con
    /// <see cref="SyncSubidaLocal.Planear"/>.</para>
    /// </summary>
    /// <exception cref="InvalidOperationException">Si <paramref name="csTienda"/> y
    /// <paramref name="csCentral"/> son la misma base.</exception>
    public static List<Tabla> DeLaSubida(string csTienda, string csCentral)
    {
        if (ConexionRouter.MismaBaseDeDatos(csCentral, csTienda))
            throw new InvalidOperationException(
                "La central y la tienda son la misma base de datos: no hay nada que subir.");

        var aSubir = SyncSubidaLocal.Planear(csCentral);
        // Built for LocalSiempre regardless of the store's configured mode, so for some tables
        // only inserts are counted.
        Func<string, bool> soloAltas = SyncClases.FiltroSoloAltas(ModoSync.LocalSiempre);

        var tablas = new List<Tabla>();
        using var tienda = new SqlConnection(csTienda);
        tienda.Open();
        // Without SyncEstado there are no watermarks; the watermark counts as 0 and all available
        // changes are counted.
        bool haySeguimiento = ExisteTabla(tienda, "SyncEstado");

        foreach (string tabla in aSubir)
        {
            if (!ExisteTabla(tienda, tabla)) { tablas.Add(new(tabla, Estado.NoExiste, 0)); continue; }
            if (!ConSeguimiento(tienda, tabla))
            { tablas.Add(new(tabla, Estado.SinSeguimiento, 0, "la tienda no la tiene aprovisionada")); continue; }

            // A watermark of 0 is not treated as expired here: the upload counts changes from
            // version 0, unlike the download, which turns it into a full copy.
            long marca = haySeguimiento ? SyncMarcaAgua.AVersion(SyncDb.LeerMarca(tienda, tabla, DirSubida)) : 0;
            if (marca > 0 && marca < VersionMinimaValida(tienda, tabla))
            { tablas.Add(new(tabla, Estado.RetencionVencida, 0, $"marca {marca}")); continue; }

            // sinLoDelSync leaves out rows the sync wrote itself, so data that came down is not
            // reported as going back up.
            long total = ContarCambios(tienda, tabla, marca, sinLoDelSync: true, soloAltas: soloAltas(tabla));
            tablas.Add(new(tabla, total == 0 ? Estado.AlCorriente : Estado.Cambios, total,
                soloAltas(tabla) ? "solo altas" : null));
        }
        return tablas;
    }

    /// <summary>
    /// Lo que una sincronia de la <b>bajada</b> transferiria ahora mismo, tabla por tabla.
    /// <para>Planifica con <see cref="SyncBajadaLocal.Planear"/> y separa las tablas que no bajan por
    /// sus llaves foraneas. Los cambios se cuentan en la central desde la marca de la tienda.</para>
    /// </summary>
    /// <exception cref="InvalidOperationException">Si <paramref name="csCentral"/> y
    /// <paramref name="csTienda"/> son la misma base.</exception>
    public static List<Tabla> DeLaBajada(string csCentral, string csTienda, IEnumerable<string> conBanda)
    {
        if (ConexionRouter.MismaBaseDeDatos(csCentral, csTienda))
            throw new InvalidOperationException(
                "La central y la tienda son la misma base de datos: no hay nada que bajar.");

        // The download is planned against the store's foreign keys; tables whose keys prevent them
        // from coming down are listed at the end and are not counted.
        var llaves = SyncBajadaLlaves.Resolver(
            SyncBajadaLocal.Planear(csCentral, conBanda).Item1,
            SyncDescubrimiento.LlavesForaneas(csTienda));

        var tablas = new List<Tabla>();
        using var central = new SqlConnection(csCentral);
        using var tienda = new SqlConnection(csTienda);
        central.Open();
        tienda.Open();
        bool haySeguimiento = ExisteTabla(tienda, "SyncEstado");

        foreach (string tabla in llaves.Bajan)
        {
            if (!ExisteTabla(tienda, tabla))
            { tablas.Add(new(tabla, Estado.NoExiste, 0, "la tienda no tiene esta tabla")); continue; }
            // Change Tracking is checked on the central database because that is where the changes
            // are counted for the download.
            if (!ConSeguimiento(central, tabla))
            { tablas.Add(new(tabla, Estado.SinSeguimiento, 0, "la central no tiene Change Tracking en esta tabla")); continue; }

            long marca = haySeguimiento ? SyncMarcaAgua.AVersion(SyncDb.LeerMarca(tienda, tabla, DirBajada)) : 0;
            if (marca == 0 || marca < VersionMinimaValida(central, tabla))
            {
                // The full copy is estimated from sys.partitions, which is cheap but approximate,
                // rather than from COUNT(*).
                tablas.Add(new(tabla, Estado.CopiaCompleta, Renglones(central, tabla),
                    marca == 0 ? "primera vez" : "marca vencida"));
                continue;
            }

            long total = ContarCambios(central, tabla, marca, sinLoDelSync: false, soloAltas: false);
            tablas.Add(new(tabla, total == 0 ? Estado.AlCorriente : Estado.Cambios, total));
        }

        foreach (var (nombre, motivo) in llaves.NoBajan)
            tablas.Add(new(nombre, Estado.NoBajaPorLlave, 0, motivo));

        return tablas;
    }

    /// <summary>
    /// Doubling ] keeps a table name with brackets inside a valid quoted identifier, both in
    /// OBJECT_ID and when concatenated into CHANGETABLE.
    /// </summary>
    private static string Nombre(string tabla) => "dbo.[" + tabla.Replace("]", "]]") + "]";

    private static bool ExisteTabla(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t, N'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", Nombre(tabla));
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    private static bool ConSeguimiento(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT COUNT(1) FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t, N'U')", cnn);
        cmd.Parameters.AddWithValue("@t", Nombre(tabla));
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private static long VersionMinimaValida(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(@t, N'U')), 0)", cnn);
        cmd.Parameters.AddWithValue("@t", Nombre(tabla));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static long Renglones(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(SUM(rows), 0) FROM sys.partitions WHERE object_id = OBJECT_ID(@t, N'U') AND index_id IN (0, 1)", cnn);
        cmd.Parameters.AddWithValue("@t", Nombre(tabla));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private static long ContarCambios(SqlConnection cnn, string tabla, long marca, bool sinLoDelSync, bool soloAltas)
    {
        var filtros = new List<string>();
        if (sinLoDelSync)
            filtros.Add("(ct.SYS_CHANGE_CONTEXT IS NULL OR ct.SYS_CHANGE_CONTEXT <> CAST('MAPISYNC' AS varbinary(128)))");
        if (soloAltas)
            filtros.Add("ct.SYS_CHANGE_OPERATION = 'I'");
        string where = filtros.Count == 0 ? "" : " WHERE " + string.Join(" AND ", filtros);

        // The table name goes straight into the SQL text because CHANGETABLE does not accept it as
        // a parameter; it is only safe through Nombre. The timeout is raised because a large
        // backlog of changes can be slow to count.
        using var cmd = new SqlCommand(
            "SELECT COUNT_BIG(*) FROM CHANGETABLE(CHANGES " + Nombre(tabla) + ", @m) AS ct" + where, cnn)
        {
            CommandTimeout = 300
        };
        cmd.Parameters.AddWithValue("@m", marca);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }
}
