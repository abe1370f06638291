/*
 * Holds SMTP sending settings and has no logic of its own; the defaults are port 587 with Ssl
 * true, and the host, credentials and sender name start empty.
 */
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Cobranza
{
    /// <summary>Configuracion para el envio de correos.</summary>
    public sealed class ConfigCorreo
    {
        public string Smtp           { get; set; } = "";
        public int    Puerto         { get; set; } = 587;
        public string Usuario        { get; set; } = "";
        public string Password       { get; set; } = "";
        public bool   Ssl            { get; set; } = true;
        public string NombreRemitente{ get; set; } = "";
    }
}
