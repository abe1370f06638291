using DevExpress.XtraEditors;
using IxriZo.Core.Ventas;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo;

public partial class FrmDocumentoVentaBase : XtraForm, IxriZo.Recargas.IAvisoRecargas, IxriZo.Actualizacion.IDocumentoEnCurso
{
    #region Botón de recargas Emida

    private void ConfigurarBotonRecargas()
    {
        // The flag is set before any check, so the button is attempted only once per form, even
        // when top-ups are off.
        if (_botonRecargasConfigurado) return;
        _botonRecargasConfigurado = true;

        if (!PermiteRecargas) return;

        try
        {
            bool activo;
            try
            {
                // If the configuration cannot be read, top-ups are treated as disabled and no
                // button is added.
                activo = IxriZo.Recargas.RecargaService.BuildDefaultOptionsFromConfig().Habilitado;
            }
            catch { activo = false; }
            if (!activo) return;
            if (barManager1 == null || bar2 == null) return;

            var btn = new DevExpress.XtraBars.BarButtonItem(barManager1, "Recargas/Pagos (Ctrl + R)");
            btn.Caption = "Recargas/Pagos (Ctrl + R)";
            btn.Hint = "Recargas/Pagos (Ctrl + R)";
            btn.PaintStyle = DevExpress.XtraBars.BarItemPaintStyle.CaptionGlyph;
            btn.ShortcutKeyDisplayString = "Ctrl+R";
            try
            {
                btn.ImageOptions.SvgImage = IconoCelularRecargas();
                btn.ImageOptions.SvgImageSize = new System.Drawing.Size(24, 24);
            }
            catch (Exception exImg)
            {
                AppLogger.Debug("[BotonRecargas] icono: " + exImg.Message);
            }
            // The click goes through the same checks as the Ctrl+R shortcut: permission, cash
            // limit and license.
            btn.ItemClick += (_, __) => AbrirRecargasDesdeAtajo();
            bar2.ItemLinks.Add(btn);

            // El servicio de mensajes es único en el proceso: aquí solo se arranca si todavía no está corriendo.
            try
            {
                IxriZo.Recargas.EmidaMensajeService.IniciarSiNoEsta(
                    IxriZo.Recargas.RecargaService.BuildDefaultOptionsFromConfig(),
                    new IxriZo.Recargas.RecargaLoggerAdapter(new IxriZo.Recargas.Logger()));
            }
            catch (Exception exSvc)
            {
                AppLogger.Debug("[BotonRecargas] MensajeService: " + exSvc.Message);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[BotonRecargas] " + ex.Message);
        }
    }

    private void AbrirRecargasDesdeAtajo()
    {
        try
        {
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_RECARGA_VENDER"))
                return;

            // Leaves checkout first, since the ticket is about to change. A strip entry in
            // progress stops the top-up.
            SalirDelCobroPorCambioDelTicket();
            if (DetenerPorCapturaEnFranja()) return;

            if (TopeEfectivoImpideVender()) return;

            // El aviso de licencia solo corre si el ticket está vacío.
            if (dtDetalle.Rows.Count == 0
                && IxriZo.Actualizacion.LicenciaAviso.BloqueaDocumentoNuevo(this))
                return;

            using (var frm = new IxriZo.Recargas.FrmRecargas())
            {
                // Only a confirmed and successful top-up reaches the ticket; cancelling or failing
                // leaves it untouched.
                if (frm.ShowDialog(this) != DialogResult.OK || !frm.RecargaExitosa)
                    return;

                AgregarRecargaAlTicket(new DatosRecargaTicket(
                    frm.TerminalIdResultado, frm.InvoiceNoResultado, frm.MontoResultado,
                    frm.ComisionResultado, frm.CategoriaResultado, frm.TelefonoResultado,
                    frm.ProductNameResultado, frm.AutorizacionResultado, frm.TransactionIdResultado,
                    frm.OrigenResultado));

                txtArticuloCodigo.Focus();
            }
        }
        catch (Exception ex)
        {
            IxriZo.Diagnostico.ErroresUi.Registrar("FrmDocumentoVentaBase.AbrirRecargasDesdeAtajo", ex);
            XtraMessageBox.Show("Error al abrir recargas: " + ex.Message, "Recargas Emida", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Una recarga entregada que quedó pendiente de cobrar: al mostrarse la ventana se agrega al ticket,
    /// siempre que el tope de efectivo y la licencia lo permitan.
    /// </summary>
    internal void CobrarRecargaPendienteAlAbrir(IxriZo.Recargas.RecargaPorCobrar recarga)
    {
        if (recarga == null || !PermiteRecargas) return;

        bool entregada = false;
        // The top-up is added once the window is visible, because it needs the form shown to place
        // lines and show messages. The flag keeps it from being added again if Shown fires more
        // than once.
        Shown += (_, __) =>
        {
            if (entregada) return;
            entregada = true;
            // Deferred with BeginInvoke so it runs after the Shown handling has finished.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    if (TopeEfectivoImpideVender()) return;
                    if (IxriZo.Actualizacion.LicenciaAviso.BloqueaDocumentoNuevo(this)) return;
                    AgregarRecargaAlTicket(new DatosRecargaTicket(
                        recarga.TerminalId, recarga.InvoiceNo, recarga.Monto, recarga.Comision,
                        recarga.Categoria, recarga.Referencia, recarga.Producto,
                        recarga.Autorizacion, recarga.TransactionId,
                        IxriZo.Core.Recargas.OrigenCobroRecarga.EntregadaSinCobrar));
                    txtArticuloCodigo.Focus();
                }
                catch (Exception ex)
                {
                    IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmDocumentoVentaBase.CobrarRecargaPendienteAlAbrir",
                        "No se pudo agregar la recarga al ticket. Sigue en la lista de pendientes.", ex,
                        "folio " + recarga.InvoiceNo);
                }
            }));
        };
    }

    /// <summary>
    /// Agrega al ticket la partida de una recarga entregada y, si existe el artículo, su comisión en un renglón propio.
    /// </summary>
    internal void AgregarRecargaAlTicket(DatosRecargaTicket d)
    {
        _recargaInvoiceNo = d.InvoiceNo;
        _recargaTransactionId = d.TransactionId;
        _recargaTelefono = d.Referencia;
        // An unrecognised category falls back to Equipo, which also decides the reference label
        // used below.
        _recargaCategoria = IxriZo.Core.Recargas.CobroRecarga.Interpretar(d.Categoria)
            ?? IxriZo.Core.Recargas.CategoriaRecarga.Otro;
        _recargaProductName = d.Producto;
        _recargaAutorizacion = d.Autorizacion;
        _recargaMonto = d.Monto;
        _recargaComision = d.Comision;

        // Con el artículo en alta la comisión entra en su PROPIO renglón.
        bool comisionPropia = d.Comision > 0 && ExisteArticuloActivo("RECCOM");
        if (d.Comision > 0 && !comisionPropia)
            // Sin artículo de comisión, la comisión va dentro del renglón de la recarga.
            IxriZo.Helpers.AppLogger.Warn(
                $"[Recargas] La comisión de la recarga {d.InvoiceNo} se cobró dentro del renglón REC: no se " +
                $"encontró el artículo «RECCOM» (V683).");

        var texto = new System.Text.StringBuilder();
        texto.AppendLine($"Servicio: {d.Producto}");
        if (!string.IsNullOrWhiteSpace(d.Referencia))
            texto.AppendLine($"{IxriZo.Core.Recargas.CapturaRecarga.EtiquetaReferencia(_recargaCategoria)}: {d.Referencia}");
        if (!string.IsNullOrWhiteSpace(d.Autorizacion))
            texto.AppendLine($"Autorización: {d.Autorizacion}");
        if (!string.IsNullOrWhiteSpace(d.InvoiceNo))
            texto.AppendLine($"Folio Emida: {d.InvoiceNo}");
        if (!string.IsNullOrWhiteSpace(d.TransactionId))
            texto.Append($"Tx: {d.TransactionId}");

        // When the commission has no RECCOM line of its own, the REC line charges amount plus
        // commission; for example 100.00 with a 5.00 commission gives a single 105.00 line.
        var rowMonto = AgregarPartidaDeRecarga("REC", comisionPropia ? d.Monto : d.Monto + d.Comision, texto.ToString().TrimEnd());

        // A failed parse leaves invoice at 0.
        int.TryParse(d.InvoiceNo, out var invoice);
        if (rowMonto == null)
        {
            var artExiste = ExisteArticuloActivo("REC");
            IxriZo.Helpers.AppLogger.Warn($"[Recargas] La recarga {d.InvoiceNo} se entregó y NO se pudo agregar al ticket" +
                (artExiste ? "." : ": el artículo REC no se encontró."));
            XtraMessageBox.Show(this,
                "LA RECARGA SÍ SE HIZO, pero no se pudo agregar al ticket para cobrarla." + Environment.NewLine + Environment.NewLine +
                "Folio del proveedor: " + d.InvoiceNo + Environment.NewLine +
                "Importe a cobrar: " + Pesos(d.Monto + d.Comision) + Environment.NewLine + Environment.NewLine +
                (artExiste
                    ? "Causa: la partida no se pudo capturar." + Environment.NewLine + Environment.NewLine
                    : "Causa: no se encontró el artículo de servicio «REC» en el catálogo (pudo borrarse o desactivarse)." +
                      Environment.NewLine + Environment.NewLine) +
                "Queda como entregada sin cobrar. " +
                "Se cobra en: punto de venta → Reportes → " +
                "«Recargas pendientes de cobrar o aclarar» (o Ctrl+R → «Pendientes de cobrar o aclarar»)" +
                (artExiste ? "." : ", después de dar de alta el artículo."),
                "La recarga no se pudo cobrar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Nothing is recorded in _recargasDelTicket when the amount line could not be added.
            return;
        }

        // The invoice parsed above is 0 when InvoiceNo is not an integer, and such a top-up is
        // left out of RecargasPorLigar and of the unpaid warning.
        var rec = new RecargaDelTicket(d.TerminalId, invoice, d.Monto, d.Comision, d.Referencia, d.Origen)
        {
            RenglonMonto = rowMonto,
            ComisionEnRenglonMonto = d.Comision > 0 && !comisionPropia,
        };
        _recargasDelTicket.Add(rec);

        // The top-up is registered before its commission line is attempted, so it is tracked even
        // if that line fails.
        if (comisionPropia)
        {
            // Si la comisión no entra, la venta sigue y se avisa al cajero.
            rec.RenglonComision = AgregarPartidaDeRecarga("RECCOM", d.Comision, "Comisión (" + EtiquetaComisionRecarga(d.Categoria) + ")");
            if (rec.RenglonComision == null)
                XtraMessageBox.Show(this,
                    $"La recarga se agregó al ticket, pero su comisión de {Pesos(d.Comision)} no: no se encontró el " +
                    $"artículo «RECCOM». Cóbrela con el artículo libre y revise el catálogo.",
                    "La comisión no se agregó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Agrega el renglón de una recarga por la captura normal de artículos. Devuelve null si el detalle
    /// no creció o la fila nueva no está viva.
    /// </summary>
    private DataRow AgregarPartidaDeRecarga(string clave, decimal importe, string descripcion)
    {
        // Counts the rows before the search so the new line can be recognised as the last row
        // added.
        var filasAntes = dtDetalle.Rows.Count;
        _precioManualBusqueda = importe;
        _descripcionManualBusqueda = descripcion;
        _partidaDeRecargaBusqueda = true;
        txtArticuloCodigo.Text = clave;
        BuscarArticuloConVentana();
        // The manual price, description and top-up flag are cleared right after the search, so the
        // next normal item entry does not inherit them.
        _precioManualBusqueda = 0m;
        _descripcionManualBusqueda = string.Empty;
        _partidaDeRecargaBusqueda = false;
        // If the detail table did not grow, the search added nothing, and null tells the caller
        // the top-up is still unpaid.
        if (dtDetalle.Rows.Count <= filasAntes) return null;
        var row = dtDetalle.Rows[dtDetalle.Rows.Count - 1];
        return Vivo(row) ? row : null;
    }

    /// <summary>
    /// La recarga a la que pertenece el renglón tocado, y si el tocado es la partida de la comisión. Se
    /// identifica por la fila CONCRETA, no por la clave.
    /// </summary>
    private RecargaDelTicket RecargaDeRenglon(DataRow fila, out bool esComision)
    {
        esComision = false;
        if (fila == null) return null;
        foreach (var rec in _recargasDelTicket)
        {
            if (rec.Quitada) continue;
            // Rows are matched by reference, so two top-ups with the same key never get confused.
            // Removed top-ups are skipped so a reused row cannot point back to them.
            if (ReferenceEquals(rec.RenglonMonto, fila)) return rec;
            if (ReferenceEquals(rec.RenglonComision, fila)) { esComision = true; return rec; }
        }
        return null;
    }

    private bool EsRenglonDeRecargaEntregada(DataRow fila)
        => RecargaDeRenglon(fila, out _) != null;

    /// <summary>
    /// El renglón de una recarga entregada no se edita: se avisa al cajero y se bloquea la edición.
    /// </summary>
    private bool BloqueaEdicionDeRecarga(DataRow fila)
    {
        var rec = RecargaDeRenglon(fila, out var esComision);
        if (rec == null) return false;
        XtraMessageBox.Show(DuenoDeDialogo(),
            IxriZo.Core.Recargas.RenglonRecargaTicket.TextoNoEditable(rec.InvoiceNo,esComision),
            "Renglón de recarga", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Pide confirmación por cada renglón de monto de una recarga que se va a quitar; false si el cajero dice que no.
    /// </summary>
    private bool ConfirmarQuitarRenglonesDeRecarga(IEnumerable<DataRow> filas)
    {
        foreach (var f in filas ?? [])
        {
            var rec = RecargaDeRenglon(f, out var esComision);
            // Confirmation is asked only for amount lines; removing a commission line alone asks
            // nothing.
            if (rec == null || esComision) continue;
            if (XtraMessageBox.Show(DuenoDeDialogo(),
                    IxriZo.Core.Recargas.RenglonRecargaTicket.TextoQuitar(rec.InvoiceNo, rec.Referencia, rec.Monto, Pesos),
                    "Quitar la recarga del ticket",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Marca las recargas cuyo renglón YA NO está en el ticket y deja la traza de que quedan entregadas sin cobrar.
    /// </summary>
    private void MarcarRecargasQuitadas()
    {
        foreach (var rec in _recargasDelTicket)
        {
            // A top-up counts as removed only when its amount line is no longer alive. A
            // commission line removed on its own does not mark the top-up as removed;
            // RecargasPorLigar then links it with a zero commission.
            if (rec.Quitada || Vivo(rec.RenglonMonto)) continue;
            rec.Quitada = true;
            IxriZo.Helpers.AppLogger.Warn(
                $"[Recargas] Se quitó del ticket el renglón de la recarga {rec.InvoiceNo} (terminal «{rec.TerminalId}», {rec.Monto:0.00}): " +
                $"queda ENTREGADA SIN COBRAR. Usuario {Program.UsuarioActual?.Usuario}.");
        }
    }

    /// <summary>Las recargas vivas del ticket que se ligan a la venta, con la comisión que sí se cobró.</summary>
    private List<IxriZo.Core.Recargas.RecargaPorLigar> RecargasPorLigar()
    {
        var lista = new List<IxriZo.Core.Recargas.RecargaPorLigar>();
        foreach (var rec in _recargasDelTicket)
        {
            if (rec.Quitada || !Vivo(rec.RenglonMonto) || rec.InvoiceNo <= 0) continue;
            // The commission is linked only if it was actually charged, either inside the amount
            // line or on a commission line that is still alive.
            var comision = rec.ComisionEnRenglonMonto || Vivo(rec.RenglonComision) ? rec.Comision : 0m;
            lista.Add(new IxriZo.Core.Recargas.RecargaPorLigar(rec.TerminalId, rec.InvoiceNo, comision, rec.Origen));
        }
        return lista;
    }

    /// <summary>
    /// Avisa de las recargas entregadas que salen del ticket sin cobrarse.
    /// </summary>
    private void AvisarRecargaSinCobrar()
    {
        // Once the sale is charged there is nothing to warn about.
        if (_recargaCobrada) return;
        var sinCobrar = _recargasDelTicket.Where(r => !r.Quitada && r.InvoiceNo > 0).ToList();
        if (sinCobrar.Count == 0) return;
        try
        {
            IxriZo.Helpers.AppLogger.Warn("[Recargas] El ticket se descartó con recarga(s) entregada(s) y SIN COBRAR: " +
                string.Join(", ", sinCobrar.Select(r => $"{r.InvoiceNo} ({r.Monto + r.Comision:0.00})")));
            XtraMessageBox.Show(this,
                IxriZo.Core.Recargas.RenglonRecargaTicket.TextoDescartadas(
                    sinCobrar.Select(r => (r.InvoiceNo, r.Referencia, r.Monto + r.Comision)).ToList(), Pesos),
                "Recarga entregada sin cobrar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug("[Recargas] AvisarRecargaSinCobrar: " + ex.Message); }
    }

    private void DescartarRecargasDelTicket()
    {
        // The warning runs before the list is cleared, because it reads that list.
        AvisarRecargaSinCobrar();
        _recargasDelTicket.Clear();
    }

    #endregion

    #region Recargas Emida por captura manual

    /// <summary>Solo se avisa en una ventana visible que permite recargas y cuyo ticket está vacío.</summary>
    bool IxriZo.Recargas.IAvisoRecargas.PuedeAvisarRecargas =>
        PermiteRecargas && !IsDisposed && Visible && dtDetalle != null && dtDetalle.Rows.Count == 0;

    void IxriZo.Recargas.IAvisoRecargas.AvisarRecargasConfirmadas(string texto)
        => XtraMessageBox.Show(this, texto, "Recarga confirmada sin cobrar", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Celular VECTORIAL para el botón de Recargas/Pagos. Viewbox 0 0 32 32.
    /// </summary>
    private static DevExpress.Utils.Svg.SvgImage IconoCelularRecargas()
    {
        const string svg = @"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 32 32'><rect x='9' y='2.5' width='14' height='27' rx='2.6' ry='2.6' fill='#FFFFFF' stroke='#1F6FB2' stroke-width='2'/><rect x='11' y='6' width='10' height='16.5' rx='0.6' fill='#DCEAF6'/><line x1='14' y1='26' x2='18' y2='26' stroke='#1F6FB2' stroke-width='2' stroke-linecap='round'/></svg>";
        // The SVG text is encoded as UTF-8 bytes so SvgImage can read it from a stream.
        return DevExpress.Utils.Svg.SvgImage.FromStream(
            new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(svg)));
    }

    #endregion

    #region Captura de la partida en franja (opt-in, V706/V707)

    /// <summary>Hay una secuencia de captura en franja en curso.</summary>
    internal bool CapturaEnFranjaPendiente => _capturaFranja != null;

    /// <summary>Los campos de la secuencia en curso (vacíos si no hay ninguna).</summary>
    internal IReadOnlyList<CampoFranja> CamposEnFranja =>
        _capturaFranja?.Campos ?? Array.Empty<CampoFranja>();

    /// <summary>La celda que lleva ahora la franja (null si no hay) y el control que la sostiene — sólo para probar.</summary>
    internal CampoFranja? CampoActualEnFranja => _capturaFranja?.Actual;
    internal TextEdit EditorDeCampoFranja(CampoFranja campo) => Editor(campo);

    /// <summary>
    /// Fuerza el encendido de la franja y, opcionalmente, las celdas de impuestos para las pruebas.
    /// </summary>
    internal void ActivarCapturaEnFranjaParaPruebas(bool iva = false, bool ieps = false)
    {
        _pantallaFranjaParaPruebas = true;
        PrepararCapturaEnFranja(forzarEncendida: true, forzarIva: iva, forzarIeps: ieps);
    }

    /// <summary>La prueba termina: la franja queda apagada sin destruir las celdas.</summary>
    internal void ApagarCapturaEnFranjaParaPruebas()
    {
        // Only the flag is cleared; the controls stay in place for the next test.
        _capturaEnFranjaEncendida = false;
    }

    /// <summary>
    /// Construye la franja de captura: los campos OPCIONALES de impuestos y el rótulo del estado.
    /// Usa las letras de la captura manual.
    /// </summary>
    private void PrepararCapturaEnFranja(bool forzarEncendida = false, bool forzarIva = false, bool forzarIeps = false)
    {
        // Purchases never build the strip, and neither does a form without an input panel.
        if (EsCompra || panelInput == null) return;   // no aplica a compras

        bool encendida = forzarEncendida;
        if (!encendida)
        {
            try { encendida = IxriZo.Core.Ventas.CapturaPartidaFranja.LeerModo(_configService.Get("POS_CAPTURA_EN_FRANJA")); }
            catch (Exception ex) { AppLogger.Debug($"[CapturaEnFranja] {ex.Message}"); encendida = false; }
        }
        _capturaEnFranjaEncendida = encendida;
        // The strip is built only once; later calls only refresh the on/off flag.
        if (!encendida || _grupoImpuestosFranja != null) return;

        // The test overrides can only turn a tax cell on, never off.
        var iva = forzarIva || SolicitarIvaHabilitado();
        var ieps = forzarIeps || SolicitarIepsHabilitado();
        _ivaEnFranja = iva;
        _iepsEnFranja = ieps;

        // Letras de la captura manual: que las celdas de abajo se lean IGUAL que las de arriba.
        var letraRotulo = lblExist?.Appearance.Font;
        var letraCampo = txtDescuento?.Properties.Appearance.Font;

        LabelControl Rotulo(string texto)
        {
            var l = new LabelControl
            {
                Text = texto,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Margin = new Padding(0, 6, 4, 0)
            };
            if (letraRotulo != null) { l.Appearance.Font = letraRotulo; l.Appearance.Options.UseFont = true; }
            return l;
        }

        TextEdit Campo(string nombre)
        {
            var t = new TextEdit { Name = nombre, Width = txtDescuento?.Width ?? 60, Margin = new Padding(0, 3, 10, 0) };
            if (letraCampo != null) { t.Properties.Appearance.Font = letraCampo; t.Properties.Appearance.Options.UseFont = true; }
            // The tax cells are read-only and are left out of tab order, but they still handle
            // keys for the strip.
            t.Properties.ReadOnly = true;   // los impuestos no se teclean
            t.TabStop = false;
            t.KeyDown += CampoFranja_KeyDown;
            return t;
        }

        _grupoImpuestosFranja = new FlowLayoutPanel
        {
            Name = "grupoImpuestosFranja",
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false,
            Margin = new Padding(0),   // el hueco con Importe lo pone el Location
            Padding = new Padding(0),
            BackColor = Color.Transparent
        };
        _lblIvaFranja = Rotulo("IVA %:");
        _txtIvaFranja = Campo("txtIvaFranja");
        _lblIepsFranja = Rotulo("IEPS %:");
        _txtIepsFranja = Campo("txtIepsFranja");
        _grupoImpuestosFranja.Controls.AddRange([_lblIvaFranja, _txtIvaFranja, _lblIepsFranja, _txtIepsFranja]);
        _lblIvaFranja.Visible = _txtIvaFranja.Visible = iva;
        _lblIepsFranja.Visible = _txtIepsFranja.Visible = ieps;
        _grupoImpuestosFranja.Visible = iva || ieps;
        // The group's size comes from its visible children, so it shrinks when one tax is hidden.
        _grupoImpuestosFranja.Size = _grupoImpuestosFranja.GetPreferredSize(Size.Empty);

        _lblEstadoFranja = new LabelControl
        {
            Name = "lblEstadoFranja",
            AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical,
            Width = 380,
            Height = txtDescuento?.Height ?? 22,
            Margin = new Padding(0, 6, 10, 0)
        };
        if (letraRotulo != null) { _lblEstadoFranja.Appearance.Font = letraRotulo; _lblEstadoFranja.Appearance.Options.UseFont = true; }
        _lblEstadoFranja.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisCharacter;
        _lblEstadoFranja.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        _lblEstadoFranja.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
        _lblEstadoFranja.Appearance.Options.UseForeColor = true;

        // Posición inicial: impuestos a la derecha del Importe y el rótulo del estado en la MISMA tira.
        int xDerecha = txtImporteInput != null ? txtImporteInput.Right + 5 : 0;
        int yFranja = txtDescuento?.Top ?? 5;
        _grupoImpuestosFranja.Location = new Point(xDerecha, yFranja);
        // With no tax cells visible, the status label moves over to take the group's place.
        _lblEstadoFranja.Location = new Point(xDerecha + (iva || ieps ? _grupoImpuestosFranja.Width + 10 : 0), yFranja);

        panelInput.Controls.Add(_grupoImpuestosFranja);
        panelInput.Controls.Add(_lblEstadoFranja);

        // Later layout changes add FlowLayoutPanels, and each one triggers moving the strip again.
        panelInput.ControlAdded += PanelInput_ControlAddedFranja;

        // Las capturas MANUALES inician una secuencia de la franja; las celdas llenadas se vigilan.
        foreach (var c in new[] { txtCantidad, txtPrecioUnitario, txtDescuento })
            if (c != null) c.KeyDown += CampoFranja_KeyDown;
        foreach (var c in new[] { txtCantidad, txtPrecioUnitario, txtDescuento, _txtIvaFranja, _txtIepsFranja })
            if (c != null) c.EditValueChanged += CampoFranja_EditValueChanged;
        PintarEstadoFranja();
    }

    /// <summary>Cuando se agrega un FlowLayoutPanel al panel de captura, la franja se reubica justo después
    /// del renglón que contiene el Descuento.</summary>
    private void PanelInput_ControlAddedFranja(object sender, ControlEventArgs e)
    {
        if (!(e.Control is FlowLayoutPanel)) return;
        // Deferred when the handle exists, so the move runs after the panel finishes adding the
        // control.
        if (IsHandleCreated) BeginInvoke(new Action(AcomodarFranjaEnFlujo));
        else AcomodarFranjaEnFlujo();
    }

    private void AcomodarFranjaEnFlujo()
    {
        try
        {
            // The move applies only when Descuento sits in a row that is itself inside a flow
            // panel; any other layout keeps its absolute position.
            if (_grupoImpuestosFranja == null || txtDescuento?.Parent is not FlowLayoutPanel fila || fila.Parent is not FlowLayoutPanel flujo) return;
            // If the tax group was wrapped in a panel inside the same flow, that wrapper is what
            // gets moved.
            Control PadreEnFlujo(Control c) => c.Parent is FlowLayoutPanel p && ReferenceEquals(p.Parent, flujo) ? p : c;
            var g = PadreEnFlujo(_grupoImpuestosFranja);
            if (!ReferenceEquals(g.Parent, flujo)) return;
            // Places the strip right after the row holding Descuento.
            flujo.Controls.SetChildIndex(g, flujo.Controls.GetChildIndex(fila) + 1);
        }
        catch (Exception ex) { AppLogger.Debug("[CapturaEnFranja] acomodo: " + ex.Message); }
    }

    /// <summary>Las celdas de la franja que están en uso, con su nombre para mostrar.</summary>
    private IEnumerable<(string, Control)> CeldasDeCapturaEnFranja()
    {
        // With the strip off, no cells are reported, even if they were built earlier.
        if (!_capturaEnFranjaEncendida) yield break;
        if (_grupoImpuestosFranja != null && (_ivaEnFranja || _iepsEnFranja))
            yield return ("Impuestos de la partida", _grupoImpuestosFranja);
        if (_lblEstadoFranja != null)
            yield return ("Estado de la captura", _lblEstadoFranja);
    }

    #endregion
}
