using System;
using System.IO.Ports;
using System.Text;
using IxriZo.Core.Dispositivos;
using IxriZo.Dispositivos;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema
    {
        /// <summary>La prueba de báscula toma una lectura sin punto decimal como gramos.</summary>
        private const bool ReconocimientoGramajePorModelo = true;

        private static bool EsParidadValida(object valor) => Enum.TryParse(valor?.ToString(), true, out Parity _);
        private static Parity LeerParidad(object valor) => (Parity)Enum.Parse(typeof(Parity), valor.ToString(), true);
        private static bool EsHandshakeValido(object valor) => Enum.TryParse(valor?.ToString(), true, out Handshake _);
        private static Handshake LeerHandshake(object valor) => (Handshake)Enum.Parse(typeof(Handshake), valor.ToString(), true);

        /// <summary>Los bytes ASCII de un texto.</summary>
        private static byte[] Bytes(string texto) => Encoding.ASCII.GetBytes(texto);

        /// <summary>
        /// Sufijo del escáner: ENTER/CR, LF, CRLF o TAB por nombre; si no, bytes en decimal o hexadecimal
        /// (27,13 · 1B 0D); si tampoco, el texto tal cual.
        /// </summary>
        private static byte[] ParseSufijoEscaner(string texto)
        {
            switch (texto.Trim().ToUpperInvariant())
            {
                case "ENTER": case "CR": return Bytes("\r");
                case "LF": return Bytes("\n");
                case "CRLF": return Bytes("\r\n");
                case "TAB": return Bytes("\t");
            }
            var leida = SecuenciaEscape.Leer(texto);
            return !leida.Invalida && leida.Hay ? leida.Bytes.ToArray() : Bytes(texto);
        }

        /// <summary>
        /// Al elegir el modelo de la báscula precarga los parámetros seriales y el comando de lectura
        /// que ese modelo usa. «Personalizado» no toca nada; tampoco mientras se carga lo guardado.
        /// </summary>
        private void AplicarModeloBascula()
        {
            if (_suppressBasculaModelo || !_serialDevices.TryGetValue("BASCULA", out var b)) return;
            string modelo = _cmbBasculaModelo.Text;
            bool magellan = string.Equals(modelo, ModeloBascula.Magellan.NombreDisplay, StringComparison.OrdinalIgnoreCase);
            if (!magellan && !string.Equals(modelo, ModeloBascula.Torrey.NombreDisplay, StringComparison.OrdinalIgnoreCase)) return;
            b.BaudRate.Text = "9600";
            b.Paridad.Text = magellan ? "Odd" : "None";
            b.BitsDatos.Text = magellan ? "7" : "8";
            b.BitsParo.Text = "One";
            b.Handshake.Text = "None";
            if (b.ParametroExtra != null) b.ParametroExtra.Text = magellan ? "W" : "P";
        }
    }
}
