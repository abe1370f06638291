using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Lee el modo de sincronia con el que trabaja esta tienda, de la base de la propia tienda.
/// </summary>
internal static class SyncModoTienda
{
    /// <summary>Para poder avisar del valor desconocido solo una vez por proceso y no en cada lectura.</summary>
    private static int _avisado;

    /// <summary>
    /// El modo de la tienda de <paramref name="cadenaTienda"/>, leido de su configuracion.
    ///
    /// <para>Un valor que no se reconoce se lee igual con <see cref="SyncModo.Leer"/>, pero avisa, solo una
    /// vez por proceso.</para>
    /// </summary>
    public static ModoSync Actual(string cadenaTienda)
    {
        // A missing key and a null value both end up as an empty string before being classified.
        string valor = ConfigCaja.GetDe(cadenaTienda, "SYNC_MODO", string.Empty) ?? string.Empty;
        // The Exchange sets the flag atomically, so with several threads the warning is logged at
        // most once per process. An unknown value is still read by SyncModo.Leer and is not
        // rejected.
        if (!SyncModo.EsValorConocido(valor)
            && Interlocked.Exchange(ref _avisado, 1) == 0)
        {
            AppLogger.Warn($"[SyncModoTienda] SYNC_MODO=«{valor.Trim()}» no es un modo conocido " +
                "(AZURE, HIBRIDO, LOCAL_SIEMPRE): la tienda sincroniza como siempre.");
        }
        return SyncModo.Leer(valor);
    }

    /// <summary>
    /// El modo escrito en la base de la tienda, leido con alcance general (sin tienda ni caja).
    /// </summary>
    public static ModoSync DeLaBase(string cadenaTienda)
    {
        var svc = new ConfigService(cadenaTienda);
        // With no value at general scope, the mode is what SyncModo.Leer returns for an empty
        // string.
        return SyncModo.Leer(
            svc.TryGetScoped("SYNC_MODO", null, null, out var valor) ? valor : string.Empty);
    }

    /// <summary>Lee todas las filas de <c>ConfiguracionSistemaScope</c> del modo de sincronia que traen
    /// alcance de tienda o de caja. No usa <c>ConfigService</c>, que resuelve el mas especifico por
    /// clave.</summary>
    public static List<(int? IdTienda, int? IdCaja, string Valor)> FilasConAlcance(string cadenaTienda)
    {
        var filas = new List<(int? IdTienda, int? IdCaja, string Valor)>();
        using var cnn = new SqlConnection(cadenaTienda);
        cnn.Open();
        // The SELECT is compiled only when the table exists, so a store without the table gets an
        // empty list rather than an error for an unknown object. Inside the literal, '''' stands
        // for an empty string, so NULL values come back as empty and GetString never sees DBNull.
        using var cmd = new SqlCommand(
            // Si la tabla no existe no se devuelve ningun renglon; con sp_executesql las columnas solo
            // se resuelven al correr.
            "\r\n" +
            "IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL\r\n" +
            "    EXEC sp_executesql N'SELECT IdTienda, IdCaja, ISNULL(Valor, N'''') FROM dbo.ConfiguracionSistemaScope\r\n" +
            "                         WHERE Clave = @c AND (IdTienda IS NOT NULL OR IdCaja IS NOT NULL) ORDER BY IdTienda, IdCaja',\r\n" +
            "                       N'@c NVARCHAR(150)', @c = @clave;",
            cnn);
        cmd.Parameters.Add("@clave", System.Data.SqlDbType.NVarChar, 150).Value = "SYNC_MODO";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            filas.Add((rd.IsDBNull(0) ? null : rd.GetInt32(0),
                rd.IsDBNull(1) ? null : rd.GetInt32(1),
                rd.GetString(2)));
        return filas;
    }

    /// <summary>Escribe el modo «siempre local» en la base de la tienda y lo verifica volviendolo a
    /// leer.</summary>
    /// <exception cref="InvalidOperationException">Si tras escribir no queda lo que se mando.</exception>
    public static void ActivarEnLaBase(string cadenaTienda)
    {
        var svc = new ConfigService(cadenaTienda);
        svc.SetScoped("SYNC_MODO", "LOCAL_SIEMPRE", null, null, useContext: false);
        // The cache is cleared before reading back so the check sees the value just written, not a
        // cached older one.
        ConfigService.InvalidarCache();
        // The read uses the same general scope as the write. A store- or register-scoped row can
        // still apply to a given register even when this check passes.
        if (DeLaBase(cadenaTienda) != ModoSync.LocalSiempre)
            throw new InvalidOperationException(
                "Se escribió «siempre local» en la base de la tienda y al volver a leerlo " +
                "dice otra cosa: revise la configuración de la tienda.");
    }
}
