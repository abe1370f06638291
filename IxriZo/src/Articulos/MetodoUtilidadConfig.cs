using IxriZo.Configuracion;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using static IxriZo.Core.Compras.MargenBase;

namespace IxriZo.Articulos;

/// <summary>Dónde se lee y se guarda el <see cref="BaseMargen">método de utilidad</see> de la empresa (M8-0303).
/// <para>
/// Una sola clave de configuración —<c>PRECIOS_METODO_UTILIDAD</c>— para toda la empresa.
/// </para>
/// <para>
/// NO cambia ningún precio: solo dice sobre qué base se captura y se enseña el porcentaje de utilidad.
/// </para></summary>
public static class MetodoUtilidadConfig
{
    private static bool _leido;
    private static BaseMargen? _elegido;
    private static DateTime _leidoUtc;

    /// <summary>
    /// With no decision or a failed read, this falls back to Precio.
    /// </summary>
    public static BaseMargen Metodo => Elegido ?? BaseMargen.SobreVenta;

    /// <summary>La decisión que tomó la <b>empresa</b>, o <c>null</c> si ninguna se ha tomado todavía.
    /// A diferencia de <see cref="Metodo"/> (que siempre devuelve un método), este sí dice si hay una
    /// decisión o solo el valor por omisión. Lo leído se conserva un minuto.</summary>
    public static BaseMargen? Elegido
    {
        get
        {
            lock (_lock)
            {
                // A null result is cached too, so "no decision" also waits out the minute before
                // the next read.
                if (_leido && DateTime.UtcNow - _leidoUtc < Vigencia) return _elegido;
                BaseMargen? v = null;
                // A read or parse failure is only logged and counts as "no decision" until the
                // cache runs out.
                try { v = DesdeConfig(new ConfigService().GetGlobal("PRECIOS_METODO_UTILIDAD")); }
                catch (Exception ex) { AppLogger.Debug("[MetodoUtilidadConfig] " + ex.Message); }
                _elegido  = v;
                _leido    = true;
                _leidoUtc = DateTime.UtcNow;
                return v;
            }
        }
    }

    /// <summary>El método con que se leen las columnas de utilidad de los informes de artículos: el que
    /// eligió la empresa, o <paramref name="historico"/> si no hay decisión.</summary>
    public static BaseMargen ParaReporte(BaseMargen historico) => Elegido ?? historico;

    /// <summary>Olvida la vigencia: la próxima lectura va a la base. Se llama después de Guardar.</summary>
    public static void Refrescar()
    {
        // Clearing _leido makes the next Elegido read from the database whatever the age of the
        // cache.
        lock (_lock) { _leido = false; _elegido = null; }
    }

    /// <summary>Escribe el método en <c>ConfiguracionSistema</c> para toda la empresa.
    ///<para>
    /// Lo lee, lo compara, lo escribe y borra los scopes por sucursal de la clave, todo dentro de la misma
    /// transacción, y registra el cambio en <c>AuditLog</c>. Devuelve si el método cambió.
    ///</para></summary>
    public static bool Guardar(BaseMargen nuevo, string origen)
    {
        var svc = new ConfigService();
        using var conn = SqlConnectionFactory.OpenNew("Guardar");
        using var trx  = conn.BeginTransaction();
        try
        {
            string? previo;
            using (var cmd = new SqlCommand(
                "SELECT Valor FROM dbo.ConfiguracionSistema WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave", conn, trx))
            {
                cmd.Parameters.Add("@Clave", System.Data.SqlDbType.NVarChar, 150).Value = "PRECIOS_METODO_UTILIDAD";
                previo = cmd.ExecuteScalar() as string;
            }
            var antes   = DesdeConfig(previo);
            var valor   = AConfig(nuevo);
            // A rewrite also happens when the method is the same but the stored text differs from
            // AConfig's form, e.g. extra spaces.
            var cambia  = antes != nuevo || !string.Equals(previo?.Trim(), valor, StringComparison.Ordinal);

            if (cambia)
            {
                using (var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistema WHERE Clave = @Clave)
    UPDATE dbo.ConfiguracionSistema SET Valor = @Valor WHERE Clave = @Clave;
ELSE
    INSERT INTO dbo.ConfiguracionSistema (Clave, Valor) VALUES (@Clave, @Valor);
IF OBJECT_ID(N'dbo.ConfiguracionSistemaScope', N'U') IS NOT NULL
    EXEC sp_executesql N'DELETE FROM dbo.ConfiguracionSistemaScope WHERE Clave = @Clave', N'@Clave NVARCHAR(150)', @Clave = @Clave;", conn, trx))
                {
                    cmd.Parameters.Add("@Clave", System.Data.SqlDbType.NVarChar, 150).Value = "PRECIOS_METODO_UTILIDAD";
                    cmd.Parameters.Add("@Valor", System.Data.SqlDbType.NVarChar, -1).Value = valor;
                    cmd.ExecuteNonQuery();
                }
                // Que el cambio quede en el log, dentro de la misma transacción.
                if (antes != nuevo)
                    AuditLogService.LogEnTrx(conn!, trx, "Config", "Configuración cambiada",
                        $"{"PRECIOS_METODO_UTILIDAD"}: «{(antes.HasValue ? NombreLargo(antes.Value) : "sin elegir")}» → " +
                        $"«{NombreLargo(nuevo)}», para toda la empresa. No cambia ningún precio: solo cómo " +
                        "se captura y se enseña el porcentaje de utilidad.",
                        entidadTipo: "Configuracion", entidadId: "PRECIOS_METODO_UTILIDAD", severidad: "Info",
                        origen: origen.Length > 120 ? origen[..120] : origen);
            }
            trx.Commit();
            // Que las demás pantallas vean el método nuevo sin reabrirse.
            if (cambia) ConfigService.InvalidarCache();
            Refrescar();
            // True only when the method changed, not when only the text was normalized.
            return antes != nuevo;
        }
        catch { try { trx.Rollback(); } catch { } throw; }
    }

    private static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(1);
    private static readonly object _lock = new();
}
