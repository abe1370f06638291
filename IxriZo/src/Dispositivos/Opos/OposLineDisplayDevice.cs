using System;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    /// Visor de línea OPOS (LineDisplay): muestra en sus renglones lo que se le
    /// pida, con la secuencia OPOS estándar:
    /// 1. Open + ClaimDevice + DeviceEnabled.
    /// 2. ClearText.
    /// 3. DisplayTextAt(renglón, 0, texto, DISP_DT_NORMAL) por cada renglón.
    /// 4. Release + Close al terminar.
    /// </summary>
    internal sealed class OposLineDisplayDevice : OposControlObject
    {
        public const string ProgIdDefault = "OPOS.LineDisplay";

        // DisplayTextAt: atributo normal
        private const int DISP_DT_NORMAL = 1;

        /// <summary>
        /// A blank or null ProgId selects the generic OPOS LineDisplay control.
        /// </summary>
        public OposLineDisplayDevice(string progId = null)
            : base(string.IsNullOrWhiteSpace(progId) ? ProgIdDefault : progId)
        {
        }

        public void Iniciar(string nombreLogico) => AbrirReclamarHabilitar(nombreLogico);

        /// <summary>
        /// 0 when the device does not report its width or the property cannot be read.
        /// </summary>
        public int Columnas => SafeInt("DeviceColumns"); // ancho del display en columnas

        public int Renglones => SafeInt("DeviceRows");

        public void Limpiar()
        {
            int rc = Llamar("ClearText");
            VerificarResultado("ClearText", rc);
        }

        /// <summary>Escribe texto en el renglón indicado, desde la columna 0, con atributo normal.</summary>
        public void Escribir(int renglon, string texto)
        {
            int rc = Llamar("DisplayTextAt", renglon, /* columna*/ 0, texto ?? string.Empty, DISP_DT_NORMAL);
            VerificarResultado("DisplayTextAt", rc);
        }

        /// <summary>
        /// Conexión de una sola vez para probarlo. Devuelve el ancho del aparato,
        /// -1 si el modelo no lo informa, o 0 si la prueba falló.
        /// </summary>
        public static int ProbarUnaVez(string nombreLogico, string progId,
                                       string renglon1, string renglon2)
        {
            try
            {
                using var d = new OposLineDisplayDevice(progId);
                d.Iniciar(nombreLogico);
                // The width is read before writing, so a write failure still gives 0 as a failed
                // test.
                var columnas = d.Columnas;
                d.Limpiar();
                if (!string.IsNullOrEmpty(renglon1)) d.Escribir(0, renglon1);
                if (!string.IsNullOrEmpty(renglon2)) d.Escribir(1, renglon2);
                // A working device that reports no width returns -1, which keeps it apart from a
                // failure.
                return columnas > 0 ? columnas : -1;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] LineDisplay ProbarUnaVez: " + ex.Message);
                return 0;
            }
        }
    }
}
