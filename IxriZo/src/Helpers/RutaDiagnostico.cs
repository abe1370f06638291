namespace IxriZo.Helpers;

using System;
using System.IO;

/// <summary>
/// Dónde dejar lo que solo le sirve a soporte cuando un equipo ya no pudo
/// decirlo (minivolcados, capturas del escritorio, paquetes de soporte).
/// </summary>
/// <remarks>
/// <para>La preferida es <c>%APPDATA%\IxriZo</c>. Si no se puede escribir ahí,
/// se prueba la carpeta del ejecutable y, a falta de ella, la carpeta de
/// archivos temporales.</para>
/// </remarks>
internal static class RutaDiagnostico
{
    /// <summary>
    /// Dónde conviene dejar el archivo. <c>esPreferida</c> sirve para saber si
    /// hubo que huir de la carpeta normal y para decirlo en el aviso.
    /// </summary>
    public static string Resolver(string sub, out bool esPreferida)
    {
        // Set before each attempt so the out value is always assigned.
        esPreferida = true;
        string principal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IxriZo", sub);
        if (EsEscribible(principal)) return principal;

        esPreferida = false;
        string junto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sub);
        if (EsEscribible(junto)) return junto;

        // The temp folder is returned without a write test, as the last resort.
        return Path.Combine(Path.GetTempPath(), "IxriZo", sub);
    }

    /// <summary>
    /// Primera de <see cref="RaicesJuntoAlExe"/> (empezando por la carpeta del
    /// ejecutable) donde se pueda escribir <paramref name="sub"/>, o null si no
    /// se puede en ninguna.
    /// </summary>
    public static string ResolverJuntoAlExePrimero(string sub)
    {
        foreach (var raiz in RaicesJuntoAlExe())
        {
            string dir = Path.Combine(raiz, sub);
            if (EsEscribible(dir)) return dir;
        }
        // Callers must handle null when no root is writable.
        return null;
    }

    /// <summary>
    /// Creates the folder as a side effect even when the write test then fails.
    /// </summary>
    public static bool EsEscribible(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // The process id in the file name keeps concurrent instances from colliding on the
            // probe file.
            string prueba = Path.Combine(dir,
                $".escritura-{Environment.ProcessId}");
            File.WriteAllText(prueba, "");
            File.Delete(prueba);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// <paramref name="patron"/> como lo entiende <see cref="Directory.GetFiles(string,string)"/>
    /// (comodín propio, <c>*</c> y <c>?</c>, no expresiones regulares).
    /// </summary>
    public static void PurgarViejos(string dir, string patron, int dias)
    {
        try
        {
            // Local time on both sides of the comparison; with dias at 0 or less, anything not
            // written in the future is deleted.
            var viejo = DateTime.Now.AddDays(-dias);
            foreach (var f in Directory.GetFiles(dir, patron))
            {
                try
                {
                    // Each file is handled separately, so one locked file does not stop the rest
                    // of the purge.
                    if (File.GetLastWriteTime(f) < viejo) File.Delete(f);
                }
                catch { /* el archivo puede seguir abierto un rato */ }
            }
        }
        catch { }
    }

    /// <summary>
    /// Replaceable at run time so the list of roots can be swapped without touching the file
    /// system.
    /// </summary>
    internal static Func<System.Collections.Generic.IReadOnlyList<string>>
        RaicesJuntoAlExe = () => new[]
        {
            AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxriZo"),
            Path.Combine(Path.GetTempPath(), "IxriZo"),
        };
}
