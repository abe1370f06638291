/*
 * Runs a yes/no check against the database and turns the outcome into a ResultadoSonda: yes, no,
 * or no answer with the exception attached. The SQL-text overload wraps its query in a delegate
 * and hands it to the delegate overload, so both share one open/run/catch path. Texto and Avisar
 * then read that result. They report an unreachable database separately from a missing object, so
 * the user is not told something is absent when it could not be checked.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Sincronizacion;

namespace IxriZo.Helpers;

internal static class SondaEsquema
{
    public const string TextoSinRespuesta =
        "No se pudo consultar la base de datos. Revise la red de la tienda o que el servidor esté encendido, y vuelva a intentarlo.";

    /// <summary>
    /// Opens through the supplied delegate when one is given, otherwise through
    /// SqlConnectionFactory.OpenNew, and disposes the connection once the question returns. An
    /// exception from either opening or the question is logged and returned as SinRespuesta with
    /// the exception, not rethrown.
    /// </summary>
    public static ResultadoSonda Preguntar(string origen, Func<SqlConnection, bool> pregunta, Func<SqlConnection>? abrir = null)
    {
        try
        {
            using var cnn = abrir != null ? abrir() : SqlConnectionFactory.OpenNew();
            return pregunta(cnn) ? ResultadoSonda.Si : ResultadoSonda.No;
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[SondaEsquema] {origen}: no se pudo preguntar por el esquema ({ex.Message})");
            return new ResultadoSonda(EstadoEsquema.SinRespuesta, ex);
        }
    }

    /// <summary>
    /// Only a scalar that converts to the integer 1 counts as yes. Null, DBNull, 0 or any other
    /// number gives No. A non-numeric value makes Convert.ToInt32 throw, which the delegate
    /// overload turns into SinRespuesta.
    /// </summary>
    public static ResultadoSonda Preguntar(string origen, string sqlUnoCero,
                                           Func<SqlConnection>? abrir = null, int? timeoutSegundos = null) =>
        Preguntar(origen, cnn =>
        {
            using var cmd = new SqlCommand(sqlUnoCero, cnn);
            // Without a value the command keeps the timeout it gets from the connection.
            if (timeoutSegundos.HasValue) cmd.CommandTimeout = timeoutSegundos.Value;
            var o = cmd.ExecuteScalar();
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }, abrir);

    public static string Texto(ResultadoSonda r, string textoFalta)
        => r.Estado == EstadoEsquema.SinRespuesta ? TextoSinRespuesta : textoFalta;

    public static void Avisar(IWin32Window? owner, ResultadoSonda r, string origen,
                              string textoFalta, string titulo,
                              MessageBoxIcon icono = MessageBoxIcon.Information)
    {
        // Nothing is shown when r.Disponible is true.
        if (r.Disponible) return;
        if (r.Estado == EstadoEsquema.SinRespuesta)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(owner, origen,
                                   "No se pudo consultar la base de datos.", r.Error ?? new InvalidOperationException(origen));
            return;
        }
        DevExpress.XtraEditors.XtraMessageBox.Show(owner, textoFalta, titulo, MessageBoxButtons.OK, icono);
    }
}
