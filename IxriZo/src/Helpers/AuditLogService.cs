using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Helper centralizado para registrar eventos en la bitácora (dbo.AuditLog).
    /// </summary>
    public static class AuditLogService
    {
        /// <summary>
        /// Inserta una fila en AuditLog. La hora del evento se toma del servidor SQL:
        /// así la bitácora y las ventas comparten el mismo reloj y no dependen de la hora del equipo.
        /// Errores se silencian para no romper el flujo del llamante.
        /// </summary>
        public static void Log(string categoria,
                               string accion,
                               string detalle = null,
                               string entidadTipo = null,
                               string entidadId = null,
                               string severidad = "Info",
                               string origen = null)
        {
            // Any failure here, including opening the connection or reading the server clock, is
            // swallowed, so a caller never learns that the event was lost.
            try
            {
                // A separate connection with no transaction, so this row is committed even if the
                // caller's own work later rolls back.
                using var cnn = SqlConnectionFactory.OpenNew("Log");

                using var cmd = new SqlCommand(SqlInsertar, cnn);
                // Sin transacción de negocio: la hora de la bitácora la pone la base, no este equipo.
                Parametrizar(cmd, HorarioSistema.AhoraServidor(cnn, null),
                    categoria, accion, detalle, entidadTipo, entidadId, severidad, origen);

                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Bitácora no debe tumbar la operación principal
            }
        }

        /// <summary>
        /// Igual que <see cref="Log"/>, pero la escribe sobre la conexión y la transacción que ya
        /// se están usando. Existe para que un evento de la bitácora quede dentro de la MISMA unidad
        /// atómica que su acción: si la acción se revierte, no queda el evento huérfano.
        /// Los errores se propagan al llamante.
        /// </summary>
        public static void LogEnTrx(SqlConnection cnn, SqlTransaction trx,
                                    string categoria, string accion,
                                    string detalle, string entidadTipo, string entidadId,
                                    string severidad, string origen)
        {
            // Both are required: a null transaction would write the row outside the caller's unit,
            // which is the situation this method exists to avoid.
            ArgumentNullException.ThrowIfNull(cnn);
            ArgumentNullException.ThrowIfNull(trx);

            // The command must carry the caller's transaction, or SQL Server rejects it on a
            // connection that has a pending transaction.
            using var cmd = new SqlCommand(SqlInsertar, cnn, trx);
            // Mismo reloj que la venta.
            Parametrizar(cmd, HorarioSistema.AhoraServidor(cnn, trx),
                categoria, accion, detalle, entidadTipo, entidadId, severidad, origen);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Shared by both entry points so that the column list and parameter names stay in step
        /// with Parametrizar.
        /// </summary>
        private const string SqlInsertar = @"
INSERT INTO dbo.AuditLog
    (Fecha, IdUsuario, NombreUsuario, IdTienda, IdCaja, Categoria, Accion,
     EntidadTipo, EntidadId, Severidad, Detalle, Origen)
VALUES
    (@Fecha, @IdUsuario, @Usuario, @IdTienda, @IdCaja, @Categoria, @Accion,
     @EntidadTipo, @EntidadId, @Severidad, @Detalle, @Origen);";

        private static void Parametrizar(SqlCommand cmd, DateTime fecha,
            string categoria, string accion, string detalle, string entidadTipo,
            string entidadId, string severidad, string origen)
        {
            // With no logged-in user, the user id and name are written as NULL, which lets
            // pre-login events still be recorded.
            int? idUsuario = Program.UsuarioActual?.IdUsuario;
            // Prefers the full name and falls back to the login name when the full name is empty
            // or whitespace.
            string usuario = (string.IsNullOrWhiteSpace(Program.UsuarioActual?.NombreCompleto)
                ? Program.UsuarioActual?.Usuario
                : Program.UsuarioActual.NombreCompleto);
            // A store id of zero or less is treated as unset and stored as NULL rather than as a
            // real id.
            int? idTienda = Program.IdTienda > 0 ? Program.IdTienda : (int?)null;
            // Same rule for the register: null, zero or negative all become NULL.
            int? idCaja = (Program.IdCaja.HasValue && Program.IdCaja.Value > 0)
                ? Program.IdCaja.Value : (int?)null;

            cmd.Parameters.AddWithValue("@Fecha", fecha);
            cmd.Parameters.AddWithValue("@IdUsuario", (object)idUsuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Usuario", (object)usuario ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdTienda", (object)idTienda ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@IdCaja", (object)idCaja ?? DBNull.Value);
            // Category and action fall back to an empty string instead of NULL, so they are never
            // written as NULL.
            cmd.Parameters.AddWithValue("@Categoria", categoria ?? "");
            cmd.Parameters.AddWithValue("@Accion", accion ?? "");
            cmd.Parameters.AddWithValue("@EntidadTipo", (object)entidadTipo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@EntidadId", (object)entidadId ?? DBNull.Value);
            // A null severity is stored as "Info", the same value as the parameter's default.
            cmd.Parameters.AddWithValue("@Severidad", severidad ?? "Info");
            cmd.Parameters.AddWithValue("@Detalle", (object)detalle ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Origen", (object)origen ?? DBNull.Value);
        }

        // ---- Atajos para eventos comunes ----

        /// <summary>Cancelación/anulación de venta ("quién anula qué").</summary>
        public static void CancelacionVenta(int idVenta, string motivo)
            => Log(Categoria.Venta, "Cancelar", motivo, "Venta", idVenta.ToString(),
                   Severidad.Warning, "VentasFrm.Cancelar");

        /// <summary>Reasignación de cliente en una venta o cuenta por cobrar ya hecha.</summary>
        public static void ReasignacionCliente(string tipoDocumento, int idDocumento,
            int idClienteAnterior, int idClienteNuevo, string detalle)
            => Log(Categoria.Venta, "ReasignarCliente",
                   $"{tipoDocumento} {idDocumento}: cliente {idClienteAnterior} → {idClienteNuevo}. {detalle}",
                   tipoDocumento, idDocumento.ToString(), Severidad.Warning,
                   "ReasignacionClienteService");

        /// <summary>Reasignación de forma de pago.</summary>
        public static void ReasignacionPago(int idPago, int formaAnt, int formaNueva, string motivo)
            => Log(Categoria.Caja, "Reasignar",
                   $"Pago {idPago}: {formaAnt}→{formaNueva}. {motivo}",
                   "Pago", idPago.ToString(), Severidad.Warning,
                   "CajaInsights.ReasignarFormaPago");

        /// <summary>Cierre automático de sesión de caja.</summary>
        public static void CorteAutomatico(string folio, decimal total, bool preliminar)
            => Log(Categoria.Caja, "CorteAutomatico",
                   $"Folio {folio} · Total {total:C} · Preliminar={preliminar}",
                   "CorteCaja", folio,
                   preliminar ? Severidad.Warning : Severidad.Info,
                   "CajaCierreAutomaticoService");

        /// <summary>Cambio relevante de configuración de la tienda.</summary>
        public static void CambioConfig(string clave, string valorAnterior, string valorNuevo)
            => Log(Categoria.Config, "Set", $"{clave}: '{valorAnterior}' → '{valorNuevo}'",
                   "Config", clave, Severidad.Info, "FrmConfigurarSistema");

        /// <summary>Login fallido.</summary>
        public static void LoginFallido(string usuarioIntento, string motivo)
            => Log(Categoria.Seguridad, "LoginFallido", $"Intento '{usuarioIntento}': {motivo}",
                   "Usuario", usuarioIntento, Severidad.Warning, "IxriZoLogin");

        /// <summary>Login correcto: marca el inicio de la sesión del usuario.</summary>
        public static void LoginExitoso(int idUsuario, string usuario)
            => Log(Categoria.Seguridad, "LoginExitoso", $"Usuario '{usuario}' (Id={idUsuario}) autenticado correctamente",
                   "Usuario", usuario, Severidad.Info, "IxriZoLogin");

        /// <summary>
        /// Free-text values written to the Categoria column; a renamed constant separates old rows
        /// from new ones in queries.
        /// </summary>
        public static class Categoria
        {
            public const string Venta = "Venta";
            public const string Caja = "Caja";
            public const string Config = "Config";
            public const string Seguridad = "Seguridad";
            public const string CFDI = "CFDI";
            public const string Inventario = "Inventario";
            public const string Compras = "Compras";
            public const string Clientes = "Clientes";
            public const string Nomina = "Nomina";
        }

        /// <summary>
        /// Severity strings as stored; the shortcuts pick Warning for changes that reverse or
        /// reassign finished documents.
        /// </summary>
        public static class Severidad
        {
            public const string Info = "Info";
            public const string Warning = "Warning";
            public const string Critical = "Critical";
        }
    }
}
