using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Verificación de la base DESPUÉS de aplicar los scripts, antes de arrancar la aplicación:
    /// comprueba que existan los datos y columnas sin los que el puesto no puede funcionar.
    /// </summary>
    public static class VerificacionBaseFuncional
    {
        /// <returns>Lista de problemas (vacía = base en regla).</returns>
        public static List<string> Verificar(SqlConnection cnn)
        {
            var problemas = new List<string>();
            // Each check counts as passing only when its query returns a positive number; a NULL
            // result counts as 0.
            void Req(string problemaSiFalta, string sqlDevuelveConteo)
            {
                try
                {
                    using var cmd = new SqlCommand(sqlDevuelveConteo, cnn) { CommandTimeout = 30 };
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) <= 0)
                        problemas.Add(problemaSiFalta);
                }
                catch (Exception ex) { problemas.Add(problemaSiFalta + " (no verificable: " + ex.Message + ")"); }
            }

            // Login: sin admin nadie entra.
            Req("No existe el usuario 'admin' (no se podría iniciar sesión)",
                "SELECT COUNT(*) FROM dbo.Usuarios WHERE Usuario='admin'");

            // Usuario activo con el puesto de administrador; la consulta se arma según las
            // columnas que tenga la base (Usuarios.Activo, Roles.Clave).
            string condAdminConClave = IxriZo.Security.Roles.SqlEsAdmin("r", true).Replace("'", "''");
            string condAdminSinClave = IxriZo.Security.Roles.SqlEsAdmin("r", false).Replace("'", "''");
            // The query is built dynamically so that it still compiles when the Activo or Clave
            // columns are missing; without those columns, users count as active and the role test
            // omits Clave.
            Req("No hay ningún usuario activo con el puesto Admin (nadie podría administrar usuarios ni permisos)",
                "DECLARE @n INT = 0;\r\n" +
                "DECLARE @s NVARCHAR(MAX) = N'SELECT @n = COUNT(*) FROM dbo.UsuariosRoles ur\r\n" +
                "    INNER JOIN dbo.Roles r ON r.IdRol = ur.IdRol\r\n" +
                "    INNER JOIN dbo.Usuarios u ON u.IdUsuario = ur.IdUsuario\r\n" +
                "    WHERE ' + CASE WHEN COL_LENGTH('dbo.Usuarios', 'Activo') IS NULL THEN N'1 = 1' ELSE N'ISNULL(u.Activo, 1) = 1' END\r\n" +
                $"          + N' AND ' + CASE WHEN COL_LENGTH('dbo.Roles', 'Clave') IS NULL THEN N'{condAdminSinClave}' ELSE N'{condAdminConClave}' END + N';';\r\n" +
                "EXEC sp_executesql @s, N'@n INT OUTPUT', @n = @n OUTPUT;\r\n" +
                "SELECT @n;");

            // El menú son los ítems VISIBLES: si no hay ninguno, la aplicación no puede navegar.
            Req("No hay ítems de menú (VistasPersonalizadas): la app no navegaría",
                "SELECT COUNT(*) FROM dbo.VistasPersonalizadas WHERE ISNULL(activo,1)=1");

            // Los puestos: sin tienda/caja/almacén no hay qué cobrar; sin forma de pago no hay
            // venta.
            Req("No hay Tienda", "SELECT COUNT(*) FROM dbo.Tiendas");
            Req("No hay Caja", "SELECT COUNT(*) FROM dbo.Cajas");
            Req("No hay Almacén", "SELECT COUNT(*) FROM dbo.Almacenes");
            Req("No hay Formas de pago (no se podría cobrar)", "SELECT COUNT(*) FROM dbo.FormasPago");
            Req("No hay Unidades", "SELECT COUNT(*) FROM dbo.Unidades");
            Req("No hay Roles", "SELECT COUNT(*) FROM dbo.Roles");

            // Columnas de las que depende el código: se comprueba la columna y no el script
            // que la crea.
            Req("Falta la columna Ventas.IdCaja (migración no aplicada)",
                "SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdCaja') IS NULL THEN 0 ELSE 1 END");
            Req("Falta DetalleVentas.CantidadAuxiliar (reimpresiones)",
                "SELECT CASE WHEN COL_LENGTH('dbo.DetalleVentas','CantidadAuxiliar') IS NULL THEN 0 ELSE 1 END");
            Req("Falta CorteCaja.FolioVentaInicial (cortes de caja)",
                "SELECT CASE WHEN COL_LENGTH('dbo.CorteCaja','FolioVentaInicial') IS NULL THEN 0 ELSE 1 END");

            return problemas;
        }
    }
}
