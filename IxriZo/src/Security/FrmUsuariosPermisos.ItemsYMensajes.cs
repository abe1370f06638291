/*
 * Holds a cell-reading helper and item records for the user and permissions form, and turns
 * exceptions from its operations into user messages. DeError asks EsBloqueoOEspera whether any
 * exception in the inner chain is a SqlException with one of three lock or wait error numbers. If
 * so, it returns a retry message naming what was being modified; otherwise it returns the outer
 * exception's message.
 */
using System;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;

namespace IxriZo.Security
{
    /// <summary>
    /// Pantalla de gestión de usuarios y permisos.
    /// </summary>
    public partial class FrmUsuariosPermisos : XtraForm
    {
        /// <summary>Columnas de la tabla de usuarios que la pantalla ya maneja.</summary>
        internal static readonly string[] ColumnasYaCubiertas =
        {
            "Usuario", "Nombre", "Password", "PasswordHash", "PasswordSalt", "PasswordAlgo",
            "PasswordUpdatedAt", "PasswordResetRequired", "PinRestaurante", "Activo", "IdTienda",
            "IdCaja", "IdVendedor", "EsRepartidor", "IdFranquiciatario", "EsMesero",
            "MeseroTodasTiendas", "IdRol", "FechaCreacion"
        };

        /// <summary>
        /// A null cell becomes an empty string, so callers can display or compare it without null
        /// checks.
        /// </summary>
        private string VistaDato(int i, GridColumn c) => viewHistorial.GetRowCellValue(i, c)?.ToString() ?? string.Empty;

        private sealed record PuestoItem(int IdRol, string Nombre);

        private sealed record FranquiciaItem(int IdFranquiciatario, string Nombre);

        private sealed record OpcionItem(int Id, string Nombre);
    }

    /// <summary>Utilidades para traducir excepciones de bloqueo de SQL Server (espera o deadlock).</summary>
    internal static class MensajesPermisos
    {
        internal static bool EsBloqueoOEspera(Exception ex)
        {
            // Walks the whole InnerException chain, so a SqlException wrapped by other layers
            // still counts.
            for (Exception? e = ex; e != null; e = e.InnerException)
                if (e is Microsoft.Data.SqlClient.SqlException sql
                    && (sql.Number == -2 || sql.Number == 1205 || sql.Number == 1222))
                    return true;
            return false;
        }

        internal static string DeError(Exception ex, string queSeModifica) =>
            EsBloqueoOEspera(ex)
                ? $"Otra terminal está modificando {queSeModifica} en este momento. Intente de nuevo en unos segundos."
                : $"No fue posible completar la operación: {ex.Message}";
    }
}
