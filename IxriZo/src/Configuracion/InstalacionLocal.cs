using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>
/// Valores del arranque LOCAL de SQL Server Express de la instalación.
///
/// Deben coincidir con los que escribe el script de instalación
/// (servidor localhost\SQLEXPRESS, usuario sa).
/// Están centralizados aquí para que, cuando SQL corre en <b>otro</b> equipo de la red, el plan B
/// no reintente contra el Express del equipo remoto ni pida las credenciales a cada rato.
///
/// Resolución (de mayor a menor prioridad): variable de entorno → entrada del INI → valor por defecto.
/// </summary>
public static class InstalacionLocal
{
    public const string InstanciaPorDefecto = "SQLEXPRESS";
    public const string ServidorPorDefecto = @"localhost\SQLEXPRESS";
    public const string UsuarioPorDefecto = "sa";
    public const string PasswordPorDefecto = "<SA_PASSWORD>";
    public const string BaseDatosPorDefecto = "IxriZo";

    private const string SecInstalacionLocal = "InstalacionLocal";

    /// <summary>
    /// Each read resolves again, so changing the environment variable or the INI takes effect
    /// without restarting.
    /// </summary>
    public static string Servidor => Resolver("IXRIZO_LOCAL_SERVIDOR", "Servidor", ServidorPorDefecto);
    public static string Usuario => Resolver("IXRIZO_LOCAL_USUARIO", "Usuario", UsuarioPorDefecto);
    public static string Password => Resolver("IXRIZO_LOCAL_PASSWORD", "Password", PasswordPorDefecto);

    private static string Resolver(string variableEntorno, string claveIni, string porDefecto)
    {
        try
        {
            string desdeEntorno = Environment.GetEnvironmentVariable(variableEntorno) ?? string.Empty;
            // An environment variable that is only whitespace counts as absent and falls through
            // to the INI.
            if (!string.IsNullOrWhiteSpace(desdeEntorno)) return desdeEntorno.Trim();

            // The INI value goes through SecretProtector.Unprotect, so it is stored in the form
            // that method accepts.
            string desdeIni = SecretProtector.Unprotect(
                AppConfig.Ini.Read(SecInstalacionLocal, claveIni, string.Empty));
            if (!string.IsNullOrWhiteSpace(desdeIni)) return desdeIni.Trim();
        }
        catch (Exception ex) { AppLogger.Debug("[InstalacionLocal.Resolver:" + claveIni + "] " + ex.Message); }
        return porDefecto;
    }

    /// <summary>
    /// ¿El servidor dado apunta a ESTE equipo? Sólo entonces tiene sentido arrancar el SQL Server Express
    /// local. Si IxriZo está conectado a un SQL Server de otro equipo de la red, el Express de este equipo
    /// es otra instancia y arrancarlo no da acceso a la base.
    /// </summary>
    public static bool EsServidorLocal(string servidor)
    {
        string s = (servidor ?? string.Empty).Trim();
        // An empty server or "." means the default local instance.
        if (s.Length == 0 || s == ".") return true;

        // Base cloud (Azure SQL): jamás es la instancia local.
        if (s.IndexOf("database.windows.net", StringComparison.OrdinalIgnoreCase) >= 0) return false;

        // Quitar instancia (\NOMBRE) y puerto (,1433), y separar prefijo tcp:.
        string host = s;
        // Cutting at the first '\\' or ',' keeps only the host: "tcp:PC1,1433" and
        // "PC1\\SQLEXPRESS" both become "PC1".
        int corte = host.IndexOfAny(new[] { '\\', ',' });
        if (corte >= 0) host = host[..corte];
        host = host.Trim();
        if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) host = host[4..].Trim();

        if (host.Length == 0 || host == ".") return true;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(host, "(local)", StringComparison.OrdinalIgnoreCase)) return true;
        // Only these literal loopback forms are recognised; this machine's other IP addresses
        // return false.
        if (host == "127.0.0.1" || host == "::1") return true;

        try
        {
            // The machine name is compared without domain, so a fully qualified name of this
            // machine returns false.
            if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch (Exception ex) { AppLogger.Debug("[InstalacionLocal.EsServidorLocal] " + ex.Message); }
        return false;
    }
}
