using System;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Cobranza;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    public static class DiasCreditoRepo
    {
        // Clave del parámetro de configuración que guarda los días de crédito globales de la caja.
        public const string ClaveGlobal = "CLI_DIAS_CREDITO";

        // Fragmento de SQL que entrega los días de crédito calculados en el motor: el valor del
        // control del cliente o, si no tiene, el global (30 cuando el global es negativo).
        public static string ExpresionSql(string aliasControl, int global)
        {
            // The fallback is written into the SQL as a literal. A global of 15 gives
            // "ISNULL(c.DiasCredito, 15)" and a global of -1 gives 30. The alias is spliced in as
            // text.
            return $"ISNULL({aliasControl}.DiasCredito, {(global >= 0 ? global : 30)})";
        }

        // El valor global de la caja, leído de su configuración. Un valor ausente, inválido o
        // negativo, o un error al leerlo, se toman como 0.
        public static int GlobalDeLaCaja(ConfigService? cfg = null)
        {
            try
            {
                var raw = (cfg ?? new ConfigService()).Get(ClaveGlobal) ?? string.Empty;
                // Negative or unparsable text becomes 0, so a value read here never triggers the
                // 30 in ExpresionSql.
                return int.TryParse(raw.Trim(), out var g) && g >= 0 ? g : 0;
            }
            catch { return 0; }
        }

        // Con `trx` la lectura se hace dentro de la transacción del llamante; sin ella se abre
        // y se cierra una conexión propia.
        public static PlanDiasCredito Resolver(int idCliente, int? global, SqlTransaction? trx = null)
        {
            int? cliente = null;
            try
            {
                // A non-positive id skips the lookup and leaves the client value null.
                if (idCliente > 0)
                {
                    // With trx the caller's connection is borrowed and left open. Only a
                    // connection opened here is disposed.
                    var cnn = trx?.Connection ?? SqlConnectionFactory.OpenNew("Resolver", "C:\\ixrizo-inst\\IxriZo\\Cobranza\\DiasCreditoRepo.cs");
                    try
                    {
                        // DiasCredito es una columna añadida; en una base que no la tiene el
                        // cliente cae al valor global.
                        using var tiene = new SqlCommand(
                            "SELECT CASE WHEN OBJECT_ID(N'dbo.ControlCredito','U') IS NULL OR COL_LENGTH('dbo.ControlCredito','DiasCredito') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                        if (Convert.ToInt32(tiene.ExecuteScalar() ?? 0) == 1)
                        {
                            using var cmd = new SqlCommand(
                                "SELECT TOP 1 DiasCredito FROM dbo.ControlCredito WHERE IdCliente = @id", cnn, trx);
                            cmd.Parameters.AddWithValue("@id", idCliente);
                            var raw = cmd.ExecuteScalar();
                            // No row and a NULL column both leave the client value null, and so
                            // does any error caught below.
                            if (raw != null && raw != DBNull.Value)
                                cliente = Convert.ToInt32(raw);
                        }
                    }
                    finally { if (trx == null) cnn.Dispose(); }
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[DiasCreditoRepo] {ex.Message}"); }

            // La precedencia entre el valor del cliente y el global la decide DiasCreditoCliente.
            return DiasCreditoCliente.Resolver(cliente, global);
        }
    }
}
