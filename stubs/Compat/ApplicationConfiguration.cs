// Compat: stands in for the ApplicationConfiguration class that the .NET 6+ Windows Forms SDK
// generates at build time; net48 has no generator, so the same start-up settings live here.
using System.Windows.Forms;

/// <summary>Ajustes de arranque de Windows Forms (la clase que el SDK nuevo genera sola).</summary>
public static class ApplicationConfiguration
{
    /// <summary>Estilos visuales y el dibujo de texto GDI+ apagado, como el generado.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
