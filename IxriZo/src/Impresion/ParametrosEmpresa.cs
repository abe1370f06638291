using System.Linq;
using DevExpress.XtraReports.UI;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Impresion;

/// <summary>
/// Inyección de los datos FISCALES del EMISOR de los comprobantes impresos.
///
/// Los datos del emisor —la empresa que expide— son idénticos en todos los documentos,
/// así que se publican como parámetros desde un único origen:
/// <see cref="EmpresaIdentidad"/>. Si no se puede leer, los campos salen vacíos y la
/// impresión sigue.
/// </summary>
internal static class ParametrosEmpresa
{
    /// <summary>Razón social del emisor.</summary>
    public const string RazonSocial = "EmpresaRazonSocial";

    /// <summary>RFC del emisor.</summary>
    public const string RFC = "EmpresaRFC";

    /// <summary>Domicilio principal del emisor.</summary>
    public const string Direccion = "EmpresaDireccion";

    /// <summary>Telefono de contacto del emisor.</summary>
    public const string Telefono = "EmpresaTelefono";

    /// <summary>Correo de contacto del emisor.</summary>
    public const string Correo = "EmpresaCorreo";

    /// <summary>Régimen fiscal SAT del emisor.</summary>
    public const string RegimenFiscal = "EmpresaRegimenFiscal";

    /// <summary>Lugar de expedición SAT (código postal) del emisor.</summary>
    public const string LugarExpedicion = "EmpresaLugarExpedicion";

    /// <summary>
    /// Carga la identidad fiscal del emisor desde BD y la publica como parámetros del
    /// reporte. La ausencia de la identidad fiscal no debe tumbar la impresión, así que
    /// cualquier fallo se registra y se sigue.
    /// </summary>
    public static void Aplicar(XtraReport? report)
    {
        if (report == null) return;

        EmpresaIdentidad? empresa = null;
        // The identity is built inside the try. If building it fails, empresa stays null and the
        // fields are still published, empty.
        try { empresa = new EmpresaIdentidad(); }
        catch (System.Exception ex)
        {
            AppLogger.Error("[ParametrosEmpresa] No se pudo leer la identidad de la empresa; el impreso sale sin esos datos.", ex);
        }
        // This overload is always called, even with null, so the seven parameters are always
        // declared.
        Aplicar(report, empresa);
    }

    /// <summary>
    /// Publica los datos fiscales ya cargados por el llamador, sin volver a consultar BD.
    /// </summary>
    public static void Aplicar(XtraReport? report, EmpresaIdentidad? empresa)
    {
        // A null empresa is valid: each field goes out as an empty string.
        if (report == null) return;
        Fijar(report, RazonSocial, empresa?.RazonSocial);
        Fijar(report, RFC, empresa?.RFC);
        Fijar(report, Direccion, empresa?.Direccion);
        Fijar(report, Telefono, empresa?.Telefono);
        Fijar(report, Correo, empresa?.Correo);
        Fijar(report, RegimenFiscal, empresa?.RegimenFiscal);
        Fijar(report, LugarExpedicion, empresa?.LugarExpedicion);
    }

    // Si el reporte no declara el parámetro, se agrega oculto. Un fallo se registra y la
    // impresión continúa.
    private static void Fijar(XtraReport report, string nombre, string? valor)
    {
        try
        {
            var parametro = report.Parameters
                .Cast<DevExpress.XtraReports.Parameters.Parameter>()
                .FirstOrDefault(x => string.Equals(x.Name, nombre, System.StringComparison.OrdinalIgnoreCase));
            if (parametro == null)
            {
                // These fields are always string, regardless of the value, unlike
                // ParametrosDocumento.
                parametro = new DevExpress.XtraReports.Parameters.Parameter { Name = nombre, Type = typeof(string) };
                report.Parameters.Add(parametro);
            }
            // It is also hidden if the format declared it visible, so the print never stops to ask
            // for the issuer's data.
            parametro.Visible = false;
            // Null becomes an empty string before the parameter guard checks it.
            parametro.Value = ReportParamGuard.ValorSeguro(parametro, valor ?? string.Empty);
        }
        catch (System.Exception ex)
        {
            AppLogger.Error($"[ParametrosEmpresa] No se pudo fijar el parámetro '{nombre}'.", ex);
        }
    }

    /// <summary>Parámetros que un reporte debe declarar para aceptar estos datos del emisor.
    /// Se exponen para que el formato y este código no diverjan por los nombres.</summary>
    public static readonly string[] Nombres =
    {
        RazonSocial, RFC, Direccion, Telefono, Correo, RegimenFiscal, LugarExpedicion,
    };
}
