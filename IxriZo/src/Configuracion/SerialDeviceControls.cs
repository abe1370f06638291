using DevExpress.XtraEditors;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Controles de un dispositivo serial en la pestaña Dispositivos: el código (BASCULA, CAJON, ...)
    /// arma las llaves <c>DEV_{codigo}_*</c>. Los que el dispositivo no tiene quedan en null.
    /// </summary>
    internal sealed class SerialDeviceControls
    {
        public SerialDeviceControls(string deviceCode, string extraKey, string extraDefaultValue,
            CheckEdit habilitado, ComboBoxEdit puerto, ComboBoxEdit baudRate, ComboBoxEdit paridad,
            ComboBoxEdit bitsDatos, ComboBoxEdit bitsParo, ComboBoxEdit handshake,
            SpinEdit timeoutLectura, SpinEdit timeoutEscritura, TextEdit parametroExtra)
        {
            DeviceCode = deviceCode; ExtraKey = extraKey; ExtraDefaultValue = extraDefaultValue;
            Habilitado = habilitado; Puerto = puerto; BaudRate = baudRate; Paridad = paridad;
            BitsDatos = bitsDatos; BitsParo = bitsParo; Handshake = handshake;
            TimeoutLectura = timeoutLectura; TimeoutEscritura = timeoutEscritura; ParametroExtra = parametroExtra;
        }

        public string DeviceCode { get; }
        /// <summary>Sufijo de la llave del parámetro específico (COMANDO_LECTURA, SUFIJO, ...).</summary>
        public string ExtraKey { get; }
        public string ExtraDefaultValue { get; }
        public CheckEdit Habilitado { get; }
        public ComboBoxEdit Puerto { get; }
        public ComboBoxEdit BaudRate { get; }
        public ComboBoxEdit Paridad { get; }
        public ComboBoxEdit BitsDatos { get; }
        public ComboBoxEdit BitsParo { get; }
        public ComboBoxEdit Handshake { get; }
        public SpinEdit TimeoutLectura { get; }
        public SpinEdit TimeoutEscritura { get; }
        public TextEdit ParametroExtra { get; }
        public ToggleSwitch ToggleOpos { get; set; }
        public TextEdit OposNombre { get; set; }
        public TextEdit OposProgId { get; set; }
    }
}
