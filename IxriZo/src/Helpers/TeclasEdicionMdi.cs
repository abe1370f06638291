using System.Windows.Forms;

namespace IxriZo.Helpers;

/// <summary>
/// En un MDI, ctrl+A / ctrl+C / ctrl+X / ctrl+V / ctrl+Z / ctrl+F los atrapa el Form padre y ya no llegan
/// al campo del hijo.
/// </summary>
internal static class TeclasEdicionMdi
{
    /// <summary>
    /// Exact match only: an extra modifier such as Shift makes the key not count.
    /// </summary>
    public static bool EsTeclaDeEdicion(Keys tecla) =>
        tecla == (Keys.A | Keys.Control)
        || tecla == (Keys.C | Keys.Control)
        || tecla == (Keys.X | Keys.Control)
        || tecla == (Keys.V | Keys.Control)
        || tecla == (Keys.Z | Keys.Control)
        || tecla == (Keys.F | Keys.Control);

    // Se le cede al hijo solo si es tecla de edición y el hijo MDI activo tiene el foco.
    public static bool CederAlHijo(Form contenedora, Keys tecla) =>
        EsTeclaDeEdicion(tecla) && contenedora.ActiveMdiChild is Form h && h.ContainsFocus;
}
