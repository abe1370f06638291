using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IxriZo.Dispositivos
{
    /// <summary>
    /// Báscula por puerto serial presentada como un dispositivo: se configura (CommPort/BaudRate/DataBits),
    /// se le fija la ventana de lectura y entrega la respuesta cruda a un comando de peso.
    /// </summary>
    public sealed class SerialOPOSDevice : IDisposable
    {
        private SerialPort _puerto;

        public string CommPort { get; private set; }
        public int BaudRate { get; private set; } = 9600;
        public int DataBits { get; private set; } = 8;
        /// <summary>Milisegundos entre revisiones del puerto.</summary>
        public int AnchoLectura { get; private set; } = Bascula.AnchoLecturaDefault;
        /// <summary>Revisiones seguidas sin bytes nuevos para dar por completa una lectura sin terminador.</summary>
        public int Estabilidad { get; private set; } = Bascula.EstabilidadDefault;

        public void Configurar(string commPort, int baudRate, int dataBits)
        {
            CommPort = commPort; BaudRate = baudRate; DataBits = dataBits;
        }

        public void AplicarVentana(int anchoLectura, int estabilidad)
        {
            AnchoLectura = anchoLectura; Estabilidad = estabilidad;
        }

        /// <summary>
        /// Manda <paramref name="comando"/> y devuelve el texto que responda la báscula: hasta CR/LF, o hasta
        /// que deje de llegar algo durante <see cref="Estabilidad"/> revisiones, o hasta <paramref name="timeoutMs"/>.
        /// Si el puerto no abre, lanza la excepción del puerto.
        /// </summary>
        public string Leer(byte[] comando, int timeoutMs)
        {
            if (_puerto == null)
            {
                _puerto = new SerialPort(CommPort, BaudRate, Parity.None, DataBits, StopBits.One) { ReadTimeout = timeoutMs, WriteTimeout = 500 };
                _puerto.Open();
            }
            _puerto.DiscardInBuffer();
            if (comando != null && comando.Length > 0) _puerto.Write(comando, 0, comando.Length);

            var sb = new StringBuilder();
            var cron = Stopwatch.StartNew();
            int sinCrecer = 0;
            while (cron.ElapsedMilliseconds < timeoutMs)
            {
                int disp = _puerto.BytesToRead;
                if (disp > 0)
                {
                    var buf = new byte[disp];
                    int n = _puerto.Read(buf, 0, disp);
                    sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                    sinCrecer = 0;
                    if (sb.ToString().IndexOfAny(new[] { '\r', '\n' }) >= 0) break;
                    continue;
                }
                if (sb.Length > 0 && ++sinCrecer >= Estabilidad) break;
                Thread.Sleep(AnchoLectura);
            }
            return sb.ToString();
        }

        public void Dispose()
        {
            _puerto?.Dispose();
            _puerto = null;
        }
    }
}
