using DevExpress.XtraEditors;

namespace IxriZo.Diagnostico;

/// <summary>
/// El aviso de error de las pantallas: deja el bloque en la <see cref="Telemetria"/> con un
/// folio de incidente y le dice al usuario qué no se logró, por qué en palabras llanas y el
/// folio para soporte.
/// </summary>
public static class ErroresUi
{
    private const string MotivoInterno = "Ocurrió un error interno del programa.";

    /// <summary>Registra el error sin mostrar nada; devuelve el folio del incidente.</summary>
    public static string Registrar(string origen, Exception ex, string contexto = null)
    {
        string folio = NuevoFolio();
        Telemetria.RegistrarError(origen, ex,
            "Folio " + folio + (string.IsNullOrWhiteSpace(contexto) ? string.Empty : " · " + contexto));
        return folio;
    }

    /// <summary>Registra el error y lo muestra: el mensaje, el motivo legible y el folio.</summary>
    public static string Mostrar(IWin32Window owner, string origen, string mensaje, Exception ex, string contexto = null)
    {
        string folio = Registrar(origen, ex, contexto);
        Avisar(owner, mensaje + Environment.NewLine + Environment.NewLine + MotivoLegible(ex)
            + Environment.NewLine + Environment.NewLine + "Folio de incidente: " + folio);
        return folio;
    }

    /// <summary>Como <see cref="Mostrar"/>, con el detalle de la cadena de excepciones para soporte.</summary>
    public static string MostrarCompleto(IWin32Window owner, string origen, string mensaje, Exception ex, string contexto = null)
    {
        string folio = Registrar(origen, ex, contexto);
        var detalle = new System.Text.StringBuilder();
        for (var e = ex; e != null; e = e.InnerException)
            detalle.AppendLine("• " + e.GetType().Name + ": " + e.Message);
        Avisar(owner, mensaje + Environment.NewLine + Environment.NewLine + MotivoLegible(ex)
            + Environment.NewLine + Environment.NewLine + "Detalle:" + Environment.NewLine + detalle
            + Environment.NewLine + "Folio de incidente: " + folio);
        return folio;
    }

    /// <summary>
    /// Por qué falló, en una oración para el usuario: la falta de conexión o el tiempo agotado
    /// con su propio texto; un error de programación con <paramref name="porOmision"/>; lo demás
    /// con su mensaje.
    /// </summary>
    public static string MotivoLegible(Exception ex, string porOmision = null)
    {
        if (ex == null) return porOmision ?? MotivoInterno;
        if (EsSinConexion(ex))
            return "No hay conexión con la base de datos: revise la red y que el servidor esté encendido.";
        if (ex is TimeoutException || (ex is Microsoft.Data.SqlClient.SqlException sql && sql.Number == -2))
            return "La base de datos tardó demasiado en responder.";
        if (ex is NullReferenceException || ex is InvalidCastException || ex is IndexOutOfRangeException
            || ex is KeyNotFoundException || ex is ArgumentOutOfRangeException || ex is NotImplementedException
            || string.IsNullOrWhiteSpace(ex.Message))
            return porOmision ?? MotivoInterno;
        string m = ex.Message.Trim();
        return m.EndsWith(".") ? m : m + ".";
    }

    /// <summary>Si el error, o alguno de los que lo causaron, es de red o de servidor inalcanzable.</summary>
    public static bool EsSinConexion(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is Microsoft.Data.SqlClient.SqlException sql && sql.Number == -2) continue;
            if (IxriZo.Sincronizacion.ConexionRouter.EsErrorDeRed(e)) return true;
        }
        return false;
    }

    private static void Avisar(IWin32Window owner, string texto)
    {
        try
        {
            XtraMessageBox.Show(owner, texto, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[ErroresUi] " + ex.Message); }
    }

    // Folio corto y único para dictarlo por teléfono: fecha-hora y 4 caracteres al azar.
    private static string NuevoFolio()
        => DateTime.Now.ToString("yyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
}
