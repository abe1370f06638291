using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IxriZo.Dispositivos
{
    /// <summary>Lectura cruda de un puerto serial y su presentación en pantalla (pruebas de dispositivos).</summary>
    public static class ValoresDeDispositivo
    {
        /// <summary>
        /// Lee del puerto abierto hasta recibir <paramref name="sufijo"/> (incluido) o hasta que pasen
        /// <paramref name="timeoutMs"/> ms. Al vencer el tiempo devuelve lo que haya llegado, sin error.
        /// </summary>
        public static byte[] LeerHastaSufijo(SerialPort puerto, byte[] sufijo, int timeoutMs)
        {
            var leidos = new List<byte>();
            var cron = Stopwatch.StartNew();
            while (cron.ElapsedMilliseconds < timeoutMs)
            {
                if (puerto.BytesToRead == 0) { Thread.Sleep(10); continue; }
                leidos.Add((byte)puerto.ReadByte());
                if (TerminaCon(leidos, sufijo)) break;
            }
            return leidos.ToArray();
        }

        private static bool TerminaCon(List<byte> datos, byte[] sufijo)
        {
            if (sufijo == null || sufijo.Length == 0 || datos.Count < sufijo.Length) return false;
            for (int i = 0; i < sufijo.Length; i++)
                if (datos[datos.Count - sufijo.Length + i] != sufijo[i]) return false;
            return true;
        }

        /// <summary>Los bytes leídos como lista, para contarlos y listarlos en el aviso.</summary>
        public static List<byte> ListaBytesDeConsola(byte[] datos) => new List<byte>(datos ?? new byte[0]);

        /// <summary>Texto legible: los caracteres imprimibles tal cual y los de control como &lt;CR&gt;, &lt;LF&gt;, &lt;TAB&gt; o &lt;n&gt;.</summary>
        public static string TextoVisibleDeBytes(byte[] datos)
        {
            var sb = new StringBuilder();
            foreach (var b in datos)
            {
                if (b >= 32 && b < 127) sb.Append((char)b);
                else if (b == 13) sb.Append("<CR>");
                else if (b == 10) sb.Append("<LF>");
                else if (b == 9) sb.Append("<TAB>");
                else sb.Append('<').Append(b).Append('>');
            }
            return sb.ToString();
        }
    }
}
