using System;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Control OPOS del escáner: abre, reclama y habilita el dispositivo, se suscribe a
    ///     DataEvent y avisa cada código leído con <see cref="CodigoLeido"/>.
    /// </summary>
    internal sealed class OposScannerDevice : OposControlObject
    {
        public const string ProgIdDefault = "OPOS.Scanner";

        private OposConnectionPoint _conexion;

        /// <summary>Código leído (ScanDataLabel, o ScanData si el driver no decodifica).</summary>
        public event Action<string> CodigoLeido;

        public OposScannerDevice(string progId = null)
            : base(string.IsNullOrWhiteSpace(progId) ? ProgIdDefault : progId)
        {
        }

        public void Iniciar(string nombreLogico)
        {
            AbrirReclamarHabilitar(nombreLogico);
            _conexion = new OposConnectionPoint();
            if (!_conexion.Conectar(_co, new OposScannerEventSink(AlLeer), OposScannerEventSink.Iid))
                throw new InvalidOperationException("El escáner OPOS no publica sus eventos (DataEvent).");
            Set("DecodeData", true);
            Set("DataEventEnabled", true);
        }

        private void AlLeer()
        {
            string codigo = Convert.ToString(Get("ScanDataLabel"));
            if (string.IsNullOrEmpty(codigo)) codigo = Convert.ToString(Get("ScanData"));
            // OPOS apaga DataEventEnabled al entregar cada evento: se vuelve a encender para el siguiente.
            try { Set("DataEventEnabled", true); } catch (Exception ex) { AppLogger.Debug("[OPOS] Scanner DataEventEnabled: " + ex.Message); }
            if (!string.IsNullOrEmpty(codigo)) CodigoLeido?.Invoke(codigo.Trim());
        }

        public override void Dispose()
        {
            _conexion?.Dispose();
            _conexion = null;
            base.Dispose();
        }
    }
}
