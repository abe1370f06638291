namespace IxriZo.Estacionamiento;

/// <summary>
/// Entrada de un vehículo al estacionamiento.
/// Se captura la placa (o se marca sin placa), modelo y color opcionales, observaciones y valores
/// declarados con su importe. Abre el boleto, imprime el ticket de entrada y muestra la tarifa vigente.
/// </summary>
public partial class FrmEntradaVehiculo : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Entrada de vehículo";
    private const string TarifaSinDato = "Tarifa vigente: —";

    private readonly EstacionamientoService _svc = new();

    // Los colores más habituales en un estacionamiento.
    private static readonly object[] ColoresVehiculo =
    {
        "", "Blanco", "Negro", "Gris", "Plata", "Rojo", "Azul", "Verde",
        "Beige", "Café", "Amarillo", "Naranja", "Vino",
    };

    public FrmEntradaVehiculo()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Los colores comunes se eligen de la lista, con opción de teclear uno raro.
        _cmbColor.Properties.Items.AddRange(ColoresVehiculo);
        _spnImporteValores.Properties.DisplayFormat.FormatString = "$#,##0.00";

        IxriZo.Ventas.TemaTouch.Estilo(btnRegistrar, IxriZo.Ventas.TemaTouch.Exito, Color.White, 12, bold: true);
        IxriZo.Ventas.TemaTouch.Estilo(btnCerrar, IxriZo.Ventas.TemaTouch.Neutro, IxriZo.Ventas.TemaTouch.Texto, 12, bold: true);
    }

    private void FrmEntradaVehiculo_Load(object? sender, EventArgs e)
    {
        MostrarTarifa();
        _txtPlaca.Focus();
    }

    private void ChkSinPlaca_CheckedChanged(object? sender, EventArgs e)
    {
        // Sin placa: el cajero solo captura color/modelo/valores.
        _txtPlaca.Enabled = !_chkSinPlaca.Checked;
    }

    private void BtnRegistrar_Click(object? sender, EventArgs e) => Registrar();
    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// This runs before the focused editor sees the key, so Insert registers instead of toggling
    /// overwrite mode, and Esc closes even while a field is being edited.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Insert y Alt+C registran la entrada; Esc cierra; Alt+S alterna la placa.
        switch (keyData)
        {
            case Keys.Insert:
                Registrar();
                return true;

            case Keys.Alt | Keys.C:
                Registrar();
                return true;

            case Keys.Escape:
                Close();
                return true;

            case Keys.Alt | Keys.S:
                _chkSinPlaca.Checked = !_chkSinPlaca.Checked;
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    // La tarifa la define administración (pantalla Tarifas); aquí solo se lee. Si no hay una
    // vigente o no puede cobrar, se advierte desde esta pantalla para corregirlo en el acto.
    private void MostrarTarifa()
    {
        try
        {
            var vigente = _svc.ObtenerTarifaVigente(Program.IdTienda);
            // With no current rate, the method returns early and the label keeps the placeholder
            // text.
            if (vigente is null)
            {
                _lblTarifa.Text = TarifaSinDato;
                Estado("No hay TARIFA VIGENTE capturada. Abra Estacionamiento → Tarifas y capture la tarifa autorizada: sin ella el boleto no se podría cobrar a la salida.");
                return;
            }

            // An empty string means the rate can charge; any other text describes the problem.
            var problemaTarifa = IxriZo.Core.Estacionamiento.EstacionamientoTarifaCalculo.ValidarTarifa(vigente.Tarifa);
            // The daily cap is shown only when it is greater than zero.
            _lblTarifa.Text = $"Tarifa vigente: {vigente.Nombre}  ·  {vigente.Tarifa.Tramos.Count} tramo(s)"
                + (vigente.Tarifa.TopeDiario > 0 ? "  ·  tope diario " + Pesos(vigente.Tarifa.TopeDiario) : "");

            // Tarifa que no puede cobrar: se advierte aquí, con calma, y no a la hora de la salida.
            if (problemaTarifa.Length > 0)
            {
                Estado("La tarifa vigente NO puede cobrar: " + problemaTarifa);
            }
        }
        catch (Exception ex)
        {
            // A lookup failure still lets entries be registered; it only warns here and in the
            // status bar.
            _lblTarifa.Text = "Tarifa vigente: no se pudo consultar.";
            Estado("No se pudo consultar la tarifa vigente. Revise la conexión con el servidor y vuelva a abrir esta pantalla.");
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmEntradaVehiculo.MostrarTarifa",
                "No se pudo consultar la tarifa vigente del estacionamiento.", ex, null);
        }
    }

    private void Registrar()
    {
        try
        {
            var boleto = _svc.AbrirBoleto(
                _txtPlaca.Text,
                _chkSinPlaca.Checked,
                _txtModelo.Text,
                _cmbColor.Text,
                _txtObs.Text,
                _txtValores.Text,
                _spnImporteValores.Value,
                IxriZo.Configuracion.ContextoCaja.IdTiendaRequerida,
                IxriZo.Configuracion.ContextoCaja.IdCajaRequerida,
                Program.UsuarioActual?.IdUsuario ?? 0);

            // Confirmación clara en pantalla: es el único rastro visible de que se registró.
            Estado($"Boleto {boleto.Folio} abierto  ·  {(boleto.SinPlaca ? "SIN PLACA" : boleto.Placas)}  ·  "
                 + $"entrada {boleto.FechaEntrada:HH:mm}.");

            // El boleto se abrió: ahora se imprime el ticket de entrada. Un fallo de impresión
            // NO revierte el boleto: se registra el incidente y se avisa al cajero.
            try
            {
                // Printing runs only after the ticket is already open. A failure here is logged
                // and reported, but the ticket is never rolled back, and the form is still cleared
                // below.
                new IxriZo.Impresion.BoletoEstacionamientoPrintService()
                    .Imprimir(
                        boleto,
                        null,
                        null,
                        Program.UsuarioActual?.NombreTienda ?? "",
                        Program.UsuarioActual?.NombreCaja ?? Program.IdCaja.GetValueOrDefault().ToString(),
                        Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? "");
            }
            catch (Exception exPrint)
            {
                var ticketImp = IxriZo.Diagnostico.ErroresUi.Registrar(
                    "FrmEntradaVehiculo.Imprimir", exPrint, "Boleto=" + boleto.Folio);
                // This message replaces the confirmation set above, so the folio stays on screen
                // for the cashier to copy by hand.
                Estado($"Boleto {boleto.Folio} abierto, pero NO SE PUDO IMPRIMIR (incidente {ticketImp}).\n"
                     + $"Anote el folio {boleto.Folio} y entrégueselo al cliente; a la salida se puede "
                     + "buscar por placa.");
            }

            // Lista para el siguiente vehículo: se limpia todo y el cursor vuelve a la placa.
            _txtPlaca.Text = "";
            _txtModelo.Text = "";
            // An index of -1 leaves the color empty, the same as the blank first item.
            _cmbColor.SelectedIndex = -1;
            _txtObs.Text = "";
            _txtValores.Text = "";
            _spnImporteValores.Value = 0;
            // Unchecking fires ChkSinPlaca_CheckedChanged, which re-enables the plate field. It
            // must run before the Focus call, or focus would go to a disabled control.
            _chkSinPlaca.Checked = false;
            _txtPlaca.Focus();
        }
        catch (InvalidOperationException ex)
        {
            // Error de negocio: mensaje claro y enfoque en la placa.
            DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message, Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // On a business error nothing is cleared, so the cashier can fix the input and retry
            // without retyping everything.
            _txtPlaca.Focus();
            _txtPlaca.SelectAll();
        }
        catch (Exception ex)
        {
            // The plate is still in the field here because clearing happens only on success, so it
            // is included as context for the incident.
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmEntradaVehiculo.Registrar",
                "No se pudo registrar la entrada del vehículo.", ex, "Placa=" + _txtPlaca.Text);
            _txtPlaca.Focus();
            _txtPlaca.SelectAll();
        }
    }

    /// <summary>
    /// The custom format uses the current culture's group and decimal separators. For example,
    /// 1234.5 prints as $1,234.50 under a culture that uses a comma and a period.
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("$#,##0.00");

    private void Estado(string texto) => _lblEstado.Text = texto;
}
