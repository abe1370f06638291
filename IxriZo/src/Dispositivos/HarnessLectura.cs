using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Dispositivos
{
    /// <summary>
    /// Prueba de lectura de una báscula serial: pide el peso con el comando de su modelo
    /// (<see cref="ModeloBascula"/>) las veces indicadas y deja el último peso en <see cref="Kilos"/>
    /// (0 si no hubo peso) y lo ocurrido en <see cref="Mensaje"/>.
    /// </summary>
    public sealed class HarnessLectura
    {
        private readonly SerialOPOSDevice _dispositivo;
        private int _modelo;
        private int _timeoutMs = 2000;
        private bool _reconocerGramaje;

        public HarnessLectura(SerialOPOSDevice dispositivo) => _dispositivo = dispositivo;

        public decimal Kilos { get; private set; }
        public string Mensaje { get; private set; } = string.Empty;

        /// <summary>
        /// <paramref name="reconocerGramaje"/>: una lectura sin punto decimal se toma en gramos y se pasa a kilos.
        /// </summary>
        public void Configurar(int modelo, int timeoutMs, bool reconocerGramaje)
        {
            _modelo = modelo; _timeoutMs = timeoutMs; _reconocerGramaje = reconocerGramaje;
        }

        /// <summary>Hace <paramref name="lecturas"/> lecturas; tras cada una avisa (número de lectura, texto recibido).</summary>
        public void Probar(int lecturas, Action<int, string> progreso)
        {
            Kilos = 0;
            byte[] comando = { _modelo == (int)ModeloBascula.Magellan ? (byte)'W' : (byte)'P' };
            for (int i = 1; i <= lecturas; i++)
            {
                string crudo;
                try { crudo = _dispositivo.Leer(comando, _timeoutMs); }
                catch (Exception ex) { Mensaje = "No se pudo leer el puerto " + _dispositivo.CommPort + ": " + ex.Message; return; }
                progreso?.Invoke(i, crudo);
                Kilos = Interpretar(crudo);
                Mensaje = crudo.Length == 0 ? "Sin respuesta en " + _timeoutMs + " ms." : "Recibido: " + crudo.Trim();
            }
        }

        private decimal Interpretar(string crudo)
        {
            var m = Regex.Match(crudo, @"\d+[.,]\d+");
            bool conDecimales = m.Success;
            if (!m.Success) m = Regex.Match(crudo, @"\d+");
            if (!m.Success || !decimal.TryParse(m.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var valor))
                return 0;
            return _reconocerGramaje && !conDecimales ? valor / 1000m : valor;
        }
    }
}
