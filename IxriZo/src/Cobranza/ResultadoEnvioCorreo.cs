using System.Net.Mail;
using Microsoft.Data.SqlClient;

namespace IxriZo.Cobranza
{
    /// <summary>Resultado del envio de estado de cuenta a un cliente.</summary>
    public sealed class ResultadoEnvioCorreo
    {
        public int    IdCliente    { get; set; }
        public string NombreCliente{ get; set; } = "";
        public string TipoCliente  { get; set; } = "";
        public string Email        { get; set; } = "";
        /// <summary>
        /// When false, Error holds the reason; the other fields still identify the client so
        /// failures can be listed.
        /// </summary>
        public bool   Enviado      { get; set; }
        public string Error        { get; set; } = "";
    }
}
