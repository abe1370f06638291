using System.Runtime.CompilerServices;

namespace IxriZo.Diagnostico;

/// <summary>
/// Ruta del archivo fuente de quien llama, relativa a la raíz "src" del proyecto
/// (la ruta absoluta de la máquina de compilación no le dice nada a quien lee la bitácora).
/// </summary>
public static class RutaArchivoFuente
{
    /// <summary>Ejemplo: "C:\build\IxriZo\src\CFDI\Factura.cs" da "CFDI\Factura.cs".</summary>
    public static string Relativa([CallerFilePath] string archivo = "")
    {
        if (string.IsNullOrEmpty(archivo)) return "";
        string normal = archivo.Replace('\\', '/');
        int i = normal.LastIndexOf("/src/", StringComparison.OrdinalIgnoreCase);
        return i < 0 ? System.IO.Path.GetFileName(archivo) : archivo.Substring(i + 5);
    }
}
