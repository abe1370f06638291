using System;
using System.Collections.Generic;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Control OPOS de la impresora de tickets (POSPrinter): imprime renglones de texto en la
    ///     estación de recibo, el código de barras del folio, el QR, el avance final y el corte.
    /// </summary>
    internal sealed class OposPosPrinterDevice : OposControlObject
    {
        public const string ProgIdDefault = "OPOS.POSPrinter";

        // Constantes de la especificación OPOS.
        private const int PTR_S_RECEIPT = 2;
        private const int PTR_BCS_Code128 = 110;
        private const int PTR_BCS_QRCODE = 204;
        private const int PTR_BC_CENTER = -2;
        private const int PTR_BC_TEXT_NONE = -11;
        private const int PTR_BC_TEXT_BELOW = -13;

        public OposPosPrinterDevice(string progId = null)
            : base(string.IsNullOrWhiteSpace(progId) ? ProgIdDefault : progId)
        {
        }

        public void Iniciar(string nombreLogico) => AbrirReclamarHabilitar(nombreLogico);

        /// <summary>Imprime un renglón en la estación de recibo.</summary>
        public void Renglon(string texto)
        {
            int rc = Llamar("PrintNormal", PTR_S_RECEIPT, (texto ?? string.Empty) + "\n");
            VerificarResultado("PrintNormal", rc);
        }

        /// <summary>Imprime un código (de barras o QR) centrado.</summary>
        public void Codigo(string datos, int simbologia, int alto, int ancho, int texto)
        {
            int rc = Llamar("PrintBarCode", PTR_S_RECEIPT, datos, simbologia, alto, ancho, PTR_BC_CENTER, texto);
            VerificarResultado("PrintBarCode", rc);
        }

        /// <summary>Corta el papel.</summary>
        public void Cortar()
        {
            int rc = Llamar("CutPaper", 90);
            VerificarResultado("CutPaper", rc);
        }

        /// <summary>
        ///     Atajo: iniciar → imprimir el ticket → liberar. Devuelve <c>true</c> si el ticket salió.
        ///     El folio sale como código de barras y el QR con sus renglones debajo; al final se avanzan
        ///     <paramref name="lineasFormato"/> renglones y se corta.
        /// </summary>
        public static bool ImprimirTicketTexto(string nombreLogico, string progId, IReadOnlyList<string> renglones,
            string qrDatos = null, IReadOnlyList<string> lineasQr = null, string folioCodigo = null, int lineasFormato = 0)
        {
            try
            {
                using var p = new OposPosPrinterDevice(progId);
                p.Iniciar(nombreLogico);
                foreach (string r in renglones) p.Renglon(r);
                if (!string.IsNullOrWhiteSpace(folioCodigo)) p.Codigo(folioCodigo, PTR_BCS_Code128, 50, 2, PTR_BC_TEXT_BELOW);
                if (!string.IsNullOrWhiteSpace(qrDatos))
                {
                    p.Codigo(qrDatos, PTR_BCS_QRCODE, 200, 200, PTR_BC_TEXT_NONE);
                    if (lineasQr != null) foreach (string r in lineasQr) p.Renglon(r);
                }
                for (int i = 0; i < lineasFormato; i++) p.Renglon(string.Empty);
                p.Cortar();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] POSPrinter ImprimirTicketTexto: " + ex.Message);
                return false;
            }
        }

        /// <summary>Imprime una hoja de prueba. Devuelve <c>true</c> si salió.</summary>
        public static bool ImprimirPrueba(string nombreLogico, string progId) =>
            ImprimirTicketTexto(nombreLogico, progId, new[]
            {
                "IxriZo - prueba de impresora OPOS",
                IxriZo.Configuracion.HorarioSistema.Ahora().ToString("dd/MM/yyyy HH:mm"),
                "Dispositivo: " + nombreLogico
            }, lineasFormato: 3);
    }
}
