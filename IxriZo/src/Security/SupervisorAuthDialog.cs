using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Security;

/// <summary>
/// Diálogo de autorización de supervisor.
/// Cuando el empleado en curso no tiene el permiso que requiere una operación,
/// se piden usuario y contraseña de un supervisor que sí tenga el permiso correspondiente.
/// </summary>
public static class SupervisorAuthDialog
{
    /// <summary>
    /// Use AutorizarConUsuario instead when the supervisor's id must be logged.
    /// </summary>
    public static bool Autorizar(System.Windows.Forms.IWin32Window owner, string permiso, string descripcion)
    {
        return AutorizarConUsuario(owner, permiso, descripcion) != null;
    }
    /// <summary>
    /// Igual que Autorizar pero devuelve el Id del usuario supervisor autenticado
    /// </summary>
    public static int? AutorizarConUsuario(System.Windows.Forms.IWin32Window owner, string permiso, string descripcion, string? encabezado = null)
    {
        // The check receives the dialog's own connection, so the supervisor is evaluated with
        // deny-wins against the database and no cached or session state.
        using var frm = new FrmSupervisorAuth(descripcion, "PERMISO", permiso,
            (id, cnn) => RoleGuard.UsuarioTienePermiso(id, permiso, cnn),
            encabezado);
        // Any dialog result other than OK, including close, counts as refusal.
        if (frm.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK) return null;
        return frm.IdUsuarioAutorizante;
    }

}
