/*
 * Builds the event handlers and formatters that the system configuration form wires to its
 * controls: an OPOS device test, a preset for the cash drawer command, a serial scanner or scale
 * test, and a text builder for points methods. Each factory captures the controls it is given, not
 * their values, so every handler reads what is on screen when it fires. The drawer preset also
 * reads the form's _suppressCajonPrefill flag and _cmbCajonTipoComando combo. The serial test
 * hands the port work to LeerPruebaSerial on a pool thread, and the OPOS test hands it to
 * ProbarDispositivoOpos.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriZo.Contabilidad;
using IxriZo.Core;
using IxriZo.Core.Contabilidad;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        // --- Pestañas disponibles ---
        private enum Pestana
        {
            PuntoVenta, Generales, PoliticasClientes, Puntos, Movimientos, DocumentosPrecios,
            TicketsYFormatos, FormatosImpresion, OpcionesDocumento, CodigosConPeso, Rollos,
            Restaurante, Caja, Compras, Terminales, PlataformasReparto, Hibrido, Dispositivos,
            Lavanderia, Catalogos
        }

        /// <summary>
        /// A blank name box falls back to nombreDef, and a blank ProgId box is passed as null
        /// rather than as an empty string.
        /// </summary>
        private EventHandler CrearPruebaOpos(string codigo, string nombreDef, TextEdit txtOposNombre, TextEdit txtOposProgId)
        {
            return async (sender, e) =>
                await ProbarDispositivoOpos(
                    codigo,
                    string.IsNullOrWhiteSpace(txtOposNombre.Text) ? nombreDef : txtOposNombre.Text.Trim(),
                    string.IsNullOrWhiteSpace(txtOposProgId.Text) ? null : txtOposProgId.Text.Trim());
        }

        private EventHandler CrearPrellenadoCajon(TextEdit txtCmd)
        {
            return (sender, e) =>
            {
                // While _suppressCajonPrefill is set, changing the type leaves whatever command
                // the user already has.
                if (_suppressCajonPrefill || txtCmd == null)
                {
                    return;
                }
                string tipo = _cmbCajonTipoComando.Text;
                // The comparison is exact and case-sensitive, and any type other than these two
                // leaves the command text untouched.
                if (tipo == "ESC/POS")
                {
                    txtCmd.Text = "27,112,0,25,250";
                }
                else if (tipo == "Star")
                {
                    txtCmd.Text = "27,7,10,10";
                }
            };
        }

        private EventHandler CrearPruebaSerial(ComboBoxEdit cPuerto, ComboBoxEdit cBaud, ComboBoxEdit cPar, ComboBoxEdit cDatos,
            ComboBoxEdit cStop, ComboBoxEdit cHs, SpinEdit cTout, TextEdit cParam, bool esBascula, SimpleButton btnProbar)
        {
            return async (sender, e) =>
            {
                string puerto = cPuerto?.Text?.Trim() ?? string.Empty;
                // A blank port stops the test before any setting is parsed or any control is
                // disabled.
                if (string.IsNullOrWhiteSpace(puerto))
                {
                    XtraMessageBox.Show("Seleccione un puerto COM antes de probar.", "Probar dispositivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Each setting falls back to a default when its text does not parse: baud "abc" or
                // "0" gives 9600. Parity, stop bits and handshake parse case-insensitively, so
                // "even" gives Parity.Even.
                int baud = int.TryParse(cBaud?.Text, out int valorBaud) && valorBaud > 0 ? valorBaud : 9600;
                Parity par = Enum.TryParse(cPar?.Text, true, out Parity valorParidad) ? valorParidad : Parity.None;
                int datos = int.TryParse(cDatos?.Text, out int valorDatos) ? valorDatos : 8;
                StopBits paro = Enum.TryParse(cStop?.Text, true, out StopBits valorParo) ? valorParo : StopBits.One;
                Handshake hs = Enum.TryParse(cHs?.Text, true, out Handshake valorHs) ? valorHs : Handshake.None;
                // The SpinEdit value is a decimal, and the cast drops any fraction. With no
                // spinner the timeout is 6000.
                int tout = cTout != null ? (int)cTout.Value : 6000;
                string comando = cParam?.Text?.Trim() ?? string.Empty;
                // Only the scanner gets this notice, because its test waits for a physical scan
                // once the box is closed.
                if (!esBascula)
                {
                    XtraMessageBox.Show("Al cerrar este aviso tiene ~6 segundos para escanear un código de prueba.", "Probar escáner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The button is disabled before the await so a second click cannot start another
                // read while this one runs.
                btnProbar.Enabled = false;
                Cursor = Cursors.WaitCursor;
                try
                {
                    // The read runs off the UI thread so the form stays responsive, and the result
                    // box shows after the await returns. The finally restores the cursor and
                    // button whether the read returns or throws.
                    string resultado = await Task.Run(() => LeerPruebaSerial(puerto, baud, par, datos, paro, hs, tout, esBascula, comando));
                    XtraMessageBox.Show(resultado, esBascula ? "Prueba de báscula" : "Prueba de escáner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    Cursor = Cursors.Default;
                    btnProbar.Enabled = true;
                }
            };
        }

        /// <summary>
        /// The returned formatter turns a (number, method) pair into text. Only Pasivo entries get
        /// a redemption suffix, and only when canjes has that number. For example, (3, Pasivo) with
        /// canjes[3] = 50 gives "3: name al &lt;EscribirCanje(50)&gt; %", while (3, Pasivo) without
        /// an entry gives "3: name".
        /// </summary>
        private static Func<(int, MetodoPuntos), string> CrearDescripcionMetodoPuntos(Dictionary<int, decimal> canjes)
        {
            string Canje(int ej)
            {
                if (!canjes.TryGetValue(ej, out decimal porcentaje))
                {
                    return "";
                }
                return " al " + ContabilidadPuntosConfig.EscribirCanje(porcentaje) + " %";
            }

            return f => $"{f.Item1}: {ContabilidadPuntosConfig.Nombre(f.Item2)}" + (f.Item2 == MetodoPuntos.Pasivo ? Canje(f.Item1) : "");
        }
    }
}
