using System.Text;
using System.Text.Encodings.Web;

namespace IxriZo.Core.Recargas;

/// <summary>
/// Chat de soporte del proveedor dentro de la caja: se muestra a los operadores que capturaron las
/// credenciales de recargas y pago de servicios (siempre que el proveedor ya lo haya dado de alta).
/// </summary>
public static class ChatEmida
{
    /// <summary>Título del chat, igual en el menú y en la pestaña embebida.</summary>
    public const string Titulo = "Chat de soporte de recargas y pago de servicios";

    /// <summary>Hay chat para mostrar: recargas activadas, credenciales completas y widget configurado.</summary>
    public static bool Disponible(bool recargasHabilitadas, bool credencialesCompletas, string? widget)
        => recargasHabilitadas && credencialesCompletas && !string.IsNullOrWhiteSpace(widget);

    /// <summary>
    /// Documento HTML que carga el widget del chat del proveedor. El <paramref name="widget"/> se codifica para
    /// caber como cadena de JavaScript sin dejar que un valor raro rompa la página.
    /// </summary>
    public static string Pagina(string widget)
    {
        // Encoding escapes quotes, backslashes and angle brackets so the widget code cannot close
        // the JavaScript string or the script tag.
        string valor = JavaScriptEncoder.Default.Encode((widget ?? string.Empty).Trim());
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html lang=\"es\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<title>").Append(Titulo).Append("</title>\n");
        html.Append("<style>body{font-family:'Segoe UI',sans-serif;margin:32px;color:#1f2937;background:#ffffff}</style>\n");
        html.Append("</head>\n<body>\n");
        html.Append("<h1>").Append(Titulo).Append("</h1>\n");
        html.Append("<p>El chat del proveedor de recargas se abre en la esquina de esta página. El proveedor solo atiende asuntos de ")
            .Append("recargas y pago de servicios; tenga a la mano el folio de la operación.</p>\n");
        html.Append("<script type=\"text/javascript\">\n");
        // The configuration object must exist before the provider script loads, which is why it is
        // set first and the script is inserted afterwards.
        html.Append("var $zoho=$zoho || {};$zoho.salesiq = $zoho.salesiq || {widgetcode: \"").Append(valor).Append("\", values:{},ready:function(){}};")
            .Append("var d=document;s=d.createElement(\"script\");s.type=\"text/javascript\";")
            .Append("s.id=\"zsiqscript\";s.defer=true;s.src=\"https://salesiq.zoho.com/widget\";t=d.getElementsByTagName(\"script\")[0];")
            .Append("t.parentNode.insertBefore(s,t);d.write(\"<div id='zsiqwidget'></div>\");\n");
        html.Append("</script>\n</body>\n</html>\n");
        return html.ToString();
    }
}
