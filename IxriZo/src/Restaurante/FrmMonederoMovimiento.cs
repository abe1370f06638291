/*
 * Shows one wallet's balance and movement history and runs three operations on it: recharge,
 * transfer to another card, and manual adjustment. Each button handler gathers its inputs through
 * modal prompts, checks permission, cash-drawer state and the session user where needed, calls
 * MonederoService once, and then reloads the balance label and grid through Cargar. The wallet id
 * is fixed when the form is built, and data is first loaded on the form's Load event. A service
 * failure is shown to the user and stops the operation. A failure while reloading afterwards is
 * only logged, because the service call has already returned.
 */
namespace IxriZo.Restaurante;

using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

/// <summary>
/// Movimientos de un monedero: saldo actual e historial, recargas, transferencias
/// a otra tarjeta y ajustes manuales.
/// </summary>
public sealed class FrmMonederoMovimiento : XtraForm
{
    /// <summary>
    /// Id of the wallet that every query and operation on this form targets. It is set once in the
    /// constructor and never changes.
    /// </summary>
    private readonly int _idMonedero;

    private System.ComponentModel.IContainer? components = null;
    private LabelControl _lblSaldo = null!;
    private System.Windows.Forms.FlowLayoutPanel flpAcciones = null!;
    private SimpleButton btnRecargar = null!;
    private SimpleButton btnTransferir = null!;
    private SimpleButton btnAjustar = null!;
    private LabelControl lblHist = null!;
    private GridControl _grid = null!;
    private GridView _view = null!;
    private System.Windows.Forms.FlowLayoutPanel flpPie = null!;
    private SimpleButton btnCerrar = null!;

    public FrmMonederoMovimiento(int idMonedero)
    {
        // The controls must exist before ConfigurarUi styles them, so InitializeComponent runs
        // first. Data is not loaded here but in the Load handler.
        InitializeComponent();
        _idMonedero = idMonedero;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        IxriZo.Helpers.Diseno.Rotulo(_lblSaldo, IxriZo.Helpers.Diseno.Tipo.Titulo3);
        IxriZo.Helpers.Diseno.Rotulo(lblHist, IxriZo.Helpers.Diseno.Tipo.CuerpoFuerte);
        IxriZo.Helpers.Diseno.Boton(btnRecargar, IxriZo.Helpers.EstiloBoton.Relleno, IxriZo.Helpers.Diseno.Paleta.Verde);
        IxriZo.Helpers.Diseno.Boton(btnTransferir, IxriZo.Helpers.EstiloBoton.Tinte, IxriZo.Helpers.Diseno.Paleta.Azul);
        IxriZo.Helpers.Diseno.Boton(btnAjustar, IxriZo.Helpers.EstiloBoton.Tinte, IxriZo.Helpers.Diseno.Paleta.Naranja);
        IxriZo.Helpers.Diseno.Boton(btnCerrar, IxriZo.Helpers.EstiloBoton.Neutro);
    }

    private void FrmMonederoMovimiento_Load(object? sender, EventArgs e) => Cargar();
    private void btnRecargar_Click(object? sender, EventArgs e) => Recargar();
    private void btnTransferir_Click(object? sender, EventArgs e) => Transferir();
    private void btnAjustar_Click(object? sender, EventArgs e) => Ajustar();

    /// <summary>
    /// Fills the balance label and rebinds the grid from the service. The currency format is
    /// applied only to columns that the returned data actually has, so a result without one of
    /// these columns does not throw.
    /// </summary>
    private void Cargar()
    {
        _lblSaldo.Text = $"Saldo actual: {IxriZo.Clientes.MonederoService.ObtenerSaldo(_idMonedero):C2}";
        _grid.DataSource = IxriZo.Clientes.MonederoService.ObtenerMovimientos(_idMonedero);
        if (_view.Columns["Importe"] is not null) _view.Columns["Importe"].DisplayFormat.FormatString = "C2";
        if (_view.Columns["SaldoAnterior"] is not null) _view.Columns["SaldoAnterior"].DisplayFormat.FormatString = "C2";
        if (_view.Columns["SaldoNuevo"] is not null) _view.Columns["SaldoNuevo"].DisplayFormat.FormatString = "C2";
    }

    /// <summary>
    /// Pide un importe y no deja cerrar con algo que no se puede leer como dinero.
    /// Devuelve 0 si se cancela.
    /// </summary>
    private static decimal PedirImporte(System.Windows.Forms.IWin32Window? owner, string titulo, bool permiteNegativo = false)
    {
        // NumberStyles.Number allows a leading sign, so negative text parses here. Whether a
        // negative value is accepted is decided only later, by permiteNegativo.
        const System.Globalization.NumberStyles estilo =
            System.Globalization.NumberStyles.Number; // acepta ',' y '.': depende de la configuración regional

        string sugerido = "0.00";
        while (true)
        {
            string? texto = XtraInputBox.Show(owner, "Importe:", titulo, sugerido);
            if (texto is null) return 0m; // canceló

            // Only the "$" sign is stripped, so "$1,250.00" reaches the parsers as "1,250.00".
            string limpio = texto.Trim().Replace("$", string.Empty);
            // The text is read without group separators first, with the current culture and then
            // with the invariant culture, so "12.50" is read as 12.50. Only after that is it read
            // with the current culture's group separators.
            const System.Globalization.NumberStyles sinMiles = estilo & ~System.Globalization.NumberStyles.AllowThousands;
            // Parsing stops at the first attempt that succeeds. In an en-US culture, "1,250.00"
            // fails both parses that disallow group separators, because of the comma, and the
            // third parse reads it as 1250.
            bool leido = decimal.TryParse(limpio, sinMiles, System.Globalization.CultureInfo.CurrentCulture, out decimal importe)
                      || decimal.TryParse(limpio, sinMiles, System.Globalization.CultureInfo.InvariantCulture, out importe)
                      || decimal.TryParse(limpio, estilo, System.Globalization.CultureInfo.CurrentCulture, out importe);

            // Zero is never accepted. A negative value is accepted only when permiteNegativo is
            // true, for example -25 in Ajustar, while Recargar and Transferir get the warning and
            // a new prompt.
            if (leido && (importe > 0 || (permiteNegativo && importe != 0))) return importe;

            XtraMessageBox.Show(owner,
                "«" + texto.Trim() + "» no es un importe válido" +
                (permiteNegativo ? " (distinto de cero)." : " mayor que cero."),
                titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The loop only ends by returning a valid amount or 0 on cancel, so callers treat 0 as
            // "do nothing".
            sugerido = texto; // que vea lo que capturó para corregirlo, no un "0.00" vacío
        }
    }

    /// <summary>
    /// Usuario de la sesión que origina el movimiento. Sin él no se llama al
    /// servicio.
    /// </summary>
    private bool UsuarioEnSesion(out int idUsuario)
    {
        // Checked just before each service call and after all prompts, so the user is warned only
        // when the operation would otherwise go ahead.
        if (Program.UsuarioActual?.IdUsuario is int id)
        {
            idUsuario = id;
            return true;
        }

        idUsuario = 0;
        XtraMessageBox.Show(this,
            "No hay un usuario en sesión a quién atribuirle el movimiento. Vuelva a entrar al sistema.",
            "Monedero", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Recarga. Con forma de pago el dinero entra a la caja, que debe estar
    /// abierta; sin forma es una recarga sin cobro, que pide permiso de
    /// administración del monedero y una confirmación.
    /// </summary>
    private void Recargar()
    {
        // PedirImporte returns 0 on cancel and otherwise a strictly positive amount here, so this
        // check only catches cancellation.
        decimal importe = PedirImporte(this, "Recargar monedero");
        if (importe <= 0) return;

        // Three outcomes: int.MinValue means cancelled, null means a recharge without payment, and
        // any other value is the chosen payment form id.
        int? idForma = PedirFormaPago(importe);
        if (idForma == int.MinValue) return;// canceló

        // Con forma de pago el dinero entra al cajón y necesita caja abierta.
        if (idForma.HasValue && IxriZo.Configuracion.ContextoCaja.EfectivoOAvisar(this) == null) return;

        // Sin forma es una recarga sin cobro: sólo con permiso.
        if (idForma == null
            && !IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_REST_MONEDERO_ADMIN",
                "Cargar saldo al monedero SIN cobro"))
            return;

        // Y con confirmación explícita.
        if (idForma == null && XtraMessageBox.Show(this,
                $"¿Cargar {importe:C2} al monedero SIN cobrarlo?\n\n" +
                "El saldo se podrá gastar y no entra dinero a la caja.",
                "Recarga sin cobro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The permission and the confirmation are both asked before this check, so a missing
        // session user is reported last and nothing is recorded.
        if (!UsuarioEnSesion(out int usuario)) return;

        try
        {
            // The payment form id is passed through, and the note text marks whether the recharge
            // was paid. This lets the two kinds be told apart in the history.
            IxriZo.Clientes.MonederoService.Recargar(_idMonedero, importe, usuario, null,
                idForma != null ? "Recarga cobrada" : "Recarga SIN COBRO",
                null, idForma);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMonederoMovimiento.Recargar",
                "No se registró la recarga: el saldo del monedero no cambió y no entró dinero a la caja.", ex);
            return;
        }

        // The refresh runs before the summary message, so _lblSaldo.Text in the message shows
        // whatever Cargar last set, which is the new balance when the reload succeeds.
        try { Cargar(); } catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Registrar("FrmMonederoMovimiento.Cargar", ex); }

        // El aviso dice con qué forma entró el dinero o que fue una recarga sin cobro.
        string forma = idForma == null ? string.Empty
            : IxriZo.Cajas.FormasPagoFlags.De(idForma.Value)?.Nombre ?? "la forma elegida";
        // A paid recharge gets an information icon. An unpaid one gets a warning that tells the
        // cashier to record a cash increment by hand if money was in fact received.
        XtraMessageBox.Show(this,
            idForma != null
                ? $"Recarga de {importe:C2} registrada, cobrada con {forma}: el dinero entró a la caja.\n\n{_lblSaldo.Text}"
                : $"El saldo se cargó, pero NO se registró dinero en la caja: se marcó como recarga sin cobro.\n\n" +
                  $"Si el cliente sí pagó, haga un incremento de caja por ese importe.\n\n{_lblSaldo.Text}",
            "Recargar monedero", MessageBoxButtons.OK,
            idForma != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Pregunta con qué forma de pago ingresó el efectivo. Devuelve
    /// <c>int.MinValue</c> si canceló y <c>null</c> cuando el cliente no pagó
    /// nada (recarga sin cobro, que no entra a la caja). Las formas por puntos se
    /// apartan: son canje de puntos, no dinero para el cajón.
    /// </summary>
    private int? PedirFormaPago(decimal importe)
    {
        System.Data.DataTable formas;
        // If the list cannot be loaded, the failure is logged at debug level and an empty table is
        // used. That leads to the no-forms path below, and the recharge continues without payment.
        try { formas = IxriZo.Cajas.CajaService.ObtenerFormasParaMovimiento(); }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug($"[{nameof(FrmMonederoMovimiento)}.{nameof(PedirFormaPago)}] {ex.Message}");
            formas = new System.Data.DataTable();
        }

        // The loop runs from the last row to the first so that RemoveAt does not shift rows that
        // have not been checked yet. Rows with a null id are kept.
        if (formas.Columns.Contains("IdFormaPago"))
            for (int i = formas.Rows.Count - 1; i >= 0; i--)
                if (formas.Rows[i]["IdFormaPago"] != DBNull.Value &&
                    IxriZo.Cajas.FormasPagoFlags.EsPorPuntos(Convert.ToInt32(formas.Rows[i]["IdFormaPago"])))
                    formas.Rows.RemoveAt(i);

        // Se ofrecen sólo las formas que la configuración permite ofrecer.
        IxriZo.Cajas.FormasPagoOfrecidas.Acotar(formas, "IdFormaPago");

        // The dialog is disposed by the using declaration on every return path, including the
        // early return when no forms are left.
        using var dlg = new XtraForm();
        dlg.Text = $"¿Cómo pagó los {importe:C2}?";
        dlg.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        dlg.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        dlg.MinimizeBox = dlg.MaximizeBox = false;
        dlg.ClientSize = new System.Drawing.Size(430, 170);

        var lbl = new LabelControl
        {
            Text = "Elija la forma con la que el cliente pagó. El dinero entra al cajón y sale en el corte con su propio renglón.",
            Location = new System.Drawing.Point(14, 12),
            Size = new System.Drawing.Size(400, 34),
            AutoSizeMode = LabelAutoSizeMode.Horizontal,
        };
        lbl.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;

        var lue = new LookUpEdit { Location = new System.Drawing.Point(14, 54), Size = new System.Drawing.Size(400, 24) };
        lue.Properties.DataSource = formas;
        // If the expected columns are missing, the members are set to null instead of to a column
        // that does not exist.
        lue.Properties.DisplayMember = formas.Columns.Contains("Nombre") ? "Nombre" : null;
        lue.Properties.ValueMember = formas.Columns.Contains("IdFormaPago") ? "IdFormaPago" : null;
        lue.Properties.NullText = "(elija la forma)";
        lue.EditValue = null;

        // Starts at the cancel sentinel, so closing the dialog with the window's close box also
        // yields int.MinValue through the final ShowDialog check.
        int? elegida = int.MinValue;
        var btnCobrada = new SimpleButton
        {
            Text = "Cobrada",
            Location = new System.Drawing.Point(14, 96),
            Size = new System.Drawing.Size(120, 30),
        };
        btnCobrada.Click += (_, __) =>
        {
            // A selection is required here, so "Cobrada" can never return null. Only "Sin cobro"
            // produces null.
            if (lue.EditValue is null || lue.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija la forma de pago, o use «Sin cobro» si nadie pagó por esta recarga.",
                    "Recargar monedero", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            elegida = Convert.ToInt32(lue.EditValue);
            dlg.DialogResult = System.Windows.Forms.DialogResult.OK;
        };

        var btnSinCobro = new SimpleButton
        {
            Text = "Sin cobro",
            Location = new System.Drawing.Point(146, 96),
            Size = new System.Drawing.Size(120, 30),
        };
        btnSinCobro.Click += (_, __) => { elegida = null; dlg.DialogResult = System.Windows.Forms.DialogResult.OK; };

        var btnCancelar = new SimpleButton
        {
            Text = "Cancelar",
            Location = new System.Drawing.Point(294, 96),
            Size = new System.Drawing.Size(120, 30),
        };
        btnCancelar.Click += (_, __) => { elegida = int.MinValue; dlg.DialogResult = System.Windows.Forms.DialogResult.Cancel; };

        dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, lue, btnCobrada, btnSinCobro, btnCancelar });
        // Pressing Enter goes through the same selection check as clicking "Cobrada", and Escape
        // maps to "Cancelar".
        dlg.AcceptButton = btnCobrada;
        dlg.CancelButton = btnCancelar;

        // Sin formas no se puede declarar dónde entró el dinero: se avisa y la
        // recarga sigue como SIN COBRO.
        if (formas.Rows.Count == 0)
        {
            XtraMessageBox.Show("No hay formas de pago capturadas, así que no se puede declarar por dónde entró " +
                               "el dinero. La recarga se hará SIN COBRO y no tocará la caja.\n\n" +
                               "Capture al menos una forma en Catálogos → Formas de pago.",
                "Recargar monedero", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        // Any result other than OK, for example closing the dialog from the title bar, is treated
        // as a cancel.
        return dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? elegida : int.MinValue;
    }

    /// <summary>
    /// Pasa saldo de este monedero a otra tarjeta. No entra ni sale dinero de la
    /// caja: sólo mueve responsabilidad de un saldo a otro.
    /// </summary>
    private void Transferir()
    {
        string? codigo = XtraInputBox.Show("Código de la tarjeta destino:", "Transferir saldo", "");
        // An empty or blank code cancels without a message. The code is trimmed before the lookup.
        if (string.IsNullOrWhiteSpace(codigo)) return;

        IxriZo.Clientes.MonederoRow? destino = IxriZo.Clientes.MonederoService.BuscarPorCodigo(codigo.Trim());
        if (destino is null)
        {
            XtraMessageBox.Show("No existe un monedero con ese código.",
                "Transferir saldo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Ids are compared rather than codes, so entering this card's own code under a different
        // spelling still ends here once the lookup resolves it to this wallet.
        if (destino.IdMonedero == _idMonedero)
        {
            XtraMessageBox.Show("No se puede transferir a la misma tarjeta.",
                "Transferir saldo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        decimal importe = PedirImporte(this, "Transferir a " + destino.Codigo);
        if (importe <= 0) return;

        // The default button is "No", so pressing Enter by accident does not move the balance.
        if (XtraMessageBox.Show(this,
                $"¿Pasar {importe:C2} de este monedero al {destino.Codigo}?",
                "Transferir saldo", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        if (!UsuarioEnSesion(out int usuario)) return;

        try
        {
            // The whole transfer is one service call that takes both ids, the amount and the user.
            IxriZo.Clientes.MonederoService.Transferir(_idMonedero, destino.IdMonedero, importe, usuario);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMonederoMovimiento.Transferir",
                "No se transfirió el saldo: los dos monederos quedaron como estaban.", ex);
            return;
        }

        try { Cargar(); } catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Registrar("FrmMonederoMovimiento.Cargar", ex); }
        XtraMessageBox.Show(this, $"Se pasaron {importe:C2} al {destino.Codigo}.\n\n{_lblSaldo.Text}",
            "Transferir saldo", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Ajuste a mano, en más o en menos. Pide permiso aparte y deja el motivo
    /// escrito en el movimiento.
    /// </summary>
    private void Ajustar()
    {
        // El ajuste manual queda sólo para quien administra el monedero.
        if (!IxriZo.Security.RoleGuard.RequirePermission(this,
                "FUNC_REST_MONEDERO_ADMIN",
                "Ajustar a mano el saldo del monedero"))
            return;

        decimal importe = PedirImporte(this, "Ajuste manual (negativo para restar)", permiteNegativo: true);
        // Zero only occurs on cancel, because PedirImporte rejects a zero amount.
        if (importe == 0) return;

        string motivo;
        // Cancelling this prompt abandons the whole adjustment. Blank or whitespace-only text
        // shows a warning and asks again until a non-empty reason or a cancel is given.
        while (true)
        {
            string? texto = XtraInputBox.Show(this, "Motivo del ajuste:", "Ajuste manual", "");
            if (texto is null) return;
            motivo = texto.Trim();
            if (motivo.Length > 0) break;
            XtraMessageBox.Show(this, "Escriba por qué se ajusta el saldo: queda en el historial del monedero.",
                "Ajuste manual", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // The sign chooses the verb and the absolute value is shown, so -25 reads as "Restar
        // $25.00" in an en-US culture.
        if (XtraMessageBox.Show(this,
                $"¿{(importe > 0 ? "Sumar" : "Restar")} {Math.Abs(importe):C2} al saldo del monedero?\n\n" +
                $"Motivo: {motivo}",
                "Ajuste manual", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        if (!UsuarioEnSesion(out int usuario)) return;

        try
        {
            IxriZo.Clientes.MonederoService.Ajustar(_idMonedero, importe, usuario, motivo, true);
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmMonederoMovimiento.Ajustar",
                "No se registró el ajuste: el saldo del monedero no cambió.", ex);
            return;
        }

        // Unlike Recargar and Transferir, no summary message follows. The refreshed label and grid
        // are the only feedback.
        try { Cargar(); } catch (Exception ex) { IxriZo.Diagnostico.ErroresUi.Registrar("FrmMonederoMovimiento.Cargar", ex); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Controls are added with the grid first and flpPie last. WinForms docks from the last added
    /// control back, so the footer takes the bottom, the balance label, the action buttons and the
    /// history label stack at the top, and the grid fills what is left.
    /// </summary>
    private void InitializeComponent()
    {
        _lblSaldo = new LabelControl();
        flpAcciones = new System.Windows.Forms.FlowLayoutPanel();
        btnRecargar = new SimpleButton();
        btnTransferir = new SimpleButton();
        btnAjustar = new SimpleButton();
        lblHist = new LabelControl();
        _grid = new GridControl();
        _view = new GridView();
        flpPie = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        flpAcciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
        flpPie.SuspendLayout();
        SuspendLayout();
        //
        // _lblSaldo
        //
        _lblSaldo.AutoSizeMode = LabelAutoSizeMode.None;
        _lblSaldo.Dock = System.Windows.Forms.DockStyle.Top;
        _lblSaldo.Location = new System.Drawing.Point(0, 0);
        _lblSaldo.Name = "_lblSaldo";
        _lblSaldo.Padding = new System.Windows.Forms.Padding(12, 10, 12, 4);
        _lblSaldo.Size = new System.Drawing.Size(640, 36);
        _lblSaldo.TabIndex = 0;
        //
        // flpAcciones
        //
        flpAcciones.AutoSize = true;
        flpAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpAcciones.Controls.Add(btnRecargar);
        flpAcciones.Controls.Add(btnTransferir);
        flpAcciones.Controls.Add(btnAjustar);
        flpAcciones.Dock = System.Windows.Forms.DockStyle.Top;
        flpAcciones.Location = new System.Drawing.Point(0, 36);
        flpAcciones.Name = "flpAcciones";
        flpAcciones.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
        flpAcciones.Size = new System.Drawing.Size(640, 60);
        flpAcciones.TabIndex = 1;
        //
        // btnRecargar
        //
        btnRecargar.Margin = new System.Windows.Forms.Padding(4);
        btnRecargar.Name = "btnRecargar";
        btnRecargar.Size = new System.Drawing.Size(130, 48);
        btnRecargar.TabIndex = 0;
        btnRecargar.Text = "Recargar";
        btnRecargar.Click += btnRecargar_Click;
        //
        // btnTransferir
        //
        btnTransferir.Margin = new System.Windows.Forms.Padding(4);
        btnTransferir.Name = "btnTransferir";
        btnTransferir.Size = new System.Drawing.Size(210, 48);
        btnTransferir.TabIndex = 1;
        btnTransferir.Text = "Transferir a otra tarjeta";
        btnTransferir.Click += btnTransferir_Click;
        //
        // btnAjustar
        //
        btnAjustar.Margin = new System.Windows.Forms.Padding(4);
        btnAjustar.Name = "btnAjustar";
        btnAjustar.Size = new System.Drawing.Size(160, 48);
        btnAjustar.TabIndex = 2;
        btnAjustar.Text = "Ajuste manual";
        btnAjustar.Click += btnAjustar_Click;
        //
        // lblHist
        //
        lblHist.AutoSizeMode = LabelAutoSizeMode.None;
        lblHist.Dock = System.Windows.Forms.DockStyle.Top;
        lblHist.Location = new System.Drawing.Point(0, 96);
        lblHist.Name = "lblHist";
        lblHist.Padding = new System.Windows.Forms.Padding(12, 6, 12, 4);
        lblHist.Size = new System.Drawing.Size(640, 26);
        lblHist.TabIndex = 2;
        lblHist.Text = "Historial de movimientos";
        //
        // _grid
        //
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.Location = new System.Drawing.Point(0, 122);
        _grid.MainView = _view;
        _grid.Name = "_grid";
        _grid.Size = new System.Drawing.Size(640, 278);
        _grid.TabIndex = 3;
        _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
        //
        // _view
        //
        _view.GridControl = _grid;
        _view.Name = "_view";
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        //
        // flpPie
        //
        flpPie.AutoSize = true;
        flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpPie.Controls.Add(btnCerrar);
        flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpPie.Location = new System.Drawing.Point(0, 400);
        flpPie.Name = "flpPie";
        flpPie.Padding = new System.Windows.Forms.Padding(6);
        flpPie.Size = new System.Drawing.Size(640, 60);
        flpPie.TabIndex = 4;
        //
        // btnCerrar
        //
        btnCerrar.DialogResult = System.Windows.Forms.DialogResult.OK;
        btnCerrar.Margin = new System.Windows.Forms.Padding(4);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(110, 48);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        //
        // FrmMonederoMovimiento
        //
        ClientSize = new System.Drawing.Size(640, 460);
        Controls.Add(_grid);
        Controls.Add(lblHist);
        Controls.Add(flpAcciones);
        Controls.Add(_lblSaldo);
        Controls.Add(flpPie);
        MinimumSize = new System.Drawing.Size(460, 320);
        Name = "FrmMonederoMovimiento";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Movimiento de monedero";
        Load += FrmMonederoMovimiento_Load;
        flpAcciones.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)_view).EndInit();
        flpPie.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
