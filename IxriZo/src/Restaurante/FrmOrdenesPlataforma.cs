/*
 * Shows a store's pending delivery-platform orders in a grid with a read-only detail pane, and
 * lets the user accept, reject, resolve a platform cancellation, or link an order's channel to a
 * delivery platform. RecargarAsync reads the tray for Program.IdTienda on a worker thread at load,
 * on each 10-second timer tick and after most actions. Pintar then rebuilds the DataTable,
 * restores the focused order and asks CargarDetalleSeleccionado for the detail. That detail read
 * is keyed by a signature of the focused row, held in _firmaMostrada and _firmaEnCurso, so an
 * unchanged row is not re-read and a late result for a row no longer focused is dropped. Action
 * handlers re-read the order through _svc right before acting and usually end with a forced reload
 * that clears the signature, while _hayBandeja, set once at load from the schema check, turns all
 * of this off when the tables are missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Inventario;
using IxriZo.Core.Plataformas;
using IxriZo.Helpers;
using IxriZo.Reportes;
using IxriZo.Security;

namespace IxriZo.Restaurante;

/// <summary>
/// La bandeja de las órdenes que Deliverect manda de Rappi, DiDi Food y Uber Eats: las que
/// faltan por aceptar o rechazar y las cancelaciones de la plataforma por atender. Muestra
/// las de la tienda de la sesión y se vuelve a consultar sola cada 10 s.
/// </summary>
public sealed class FrmOrdenesPlataforma : XtraForm
{
    /// <summary>
    /// Orden que se quiere dejar enfocada al abrir. Nulo = se conserva la fila enfocada.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int? IdOrdenInicial { get; set; }

    /// <summary>
    /// Backs the grid; Pintar clears and refills it on every reload, so row data here lasts only
    /// until the next refresh.
    /// </summary>
    private readonly DataTable _dt = new();
    /// <summary>
    /// Created in the Load handler and used for the synchronous reads and writes of the action
    /// handlers, which return doing nothing while it is still null. Background reads build their
    /// own instance instead of using this one.
    /// </summary>
    private OrdenesPlataformaService? _svc;
    /// <summary>
    /// The last detail read for the focused row; ActualizarBotones and the channel-link button
    /// decide from it, and it only changes when a detail read for a new signature finishes.
    /// </summary>
    private OrdenesPlataformaService.DetalleOrden? _detalle;
    /// <summary>
    /// Signature whose detail is on screen; clearing it, as RecargarForzandoAsync does, makes the
    /// next CargarDetalleSeleccionado read again even for the same row.
    /// </summary>
    private string _firmaMostrada = string.Empty;
    /// <summary>
    /// Signature being read right now, so a second call for the same row while that read runs
    /// returns at once instead of starting another read.
    /// </summary>
    private string _firmaEnCurso = string.Empty;
    /// <summary>
    /// False when the schema check at load fails; reloads, detail reads and the refresh button then
    /// all stay off.
    /// </summary>
    private bool _hayBandeja;
    /// <summary>
    /// Together with _repetirConsulta this makes RecargarAsync run one query at a time: requests
    /// that arrive during a query collapse into one extra query after it finishes.
    /// </summary>
    private bool _consultando;
    private bool _repetirConsulta;
    /// <summary>
    /// True while Pintar clears and refills the rows; the grid raises focus events for rows being
    /// thrown away, and CargarDetalleSeleccionado ignores them while this is set.
    /// </summary>
    private bool _pintando;

    public FrmOrdenesPlataforma()
    {
        // ConfigurarUi must come after this call, since it styles and binds the controls created
        // here.
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Styles the controls, defines the DataTable columns, binds them to the grid, then captions
    /// and sizes the visible columns. The column order matters because Pintar adds row values by
    /// position in exactly this order.
    /// </summary>
    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);

        Diseno.Boton(btnAceptar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnRechazar, EstiloBoton.Destructivo);
        Diseno.Boton(btnAtenderCancelacion, EstiloBoton.Tinte, Diseno.Paleta.Rojo);
        Diseno.Boton(btnLigarCanal, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        Diseno.Boton(btnActualizar, EstiloBoton.Neutro);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);

        memoDetalle.Properties.Appearance.Font = Diseno.Tipo.Cuerpo;
        memoDetalle.Properties.Appearance.Options.UseFont = true;

        btnAceptar.ToolTip = "Abre la comanda a nombre del mesero de plataformas, al precio de la orden, y la manda a cocina.";
        btnRechazar.ToolTip = "No se prepara: la orden se cierra con el motivo que se escriba.";
        btnAtenderCancelacion.ToolTip = "La plataforma canceló una orden ya aceptada: se cancela su comanda (lo terminado sale como merma).";
        btnLigarCanal.ToolTip = "Liga el canal de Deliverect de esta orden a una plataforma de delivery, para saber con qué lista se cobra.";

        _dt.Columns.Add("IdOrdenPlataforma", typeof(int));
        _dt.Columns.Add("Estado", typeof(string));
        _dt.Columns.Add("Plataforma", typeof(string));
        _dt.Columns.Add("Folio", typeof(string));
        _dt.Columns.Add("Cliente", typeof(string));
        _dt.Columns.Add("Total", typeof(decimal));
        _dt.Columns.Add("Espera", typeof(string));
        _dt.Columns.Add("Comanda", typeof(string));
        // Cancelada and Segundos keep raw values only for viewOrdenes_RowCellStyle to color rows,
        // and IdOrdenPlataforma is the key used to find and restore the focused order; all three
        // are hidden below.
        _dt.Columns.Add("Cancelada", typeof(bool));
        _dt.Columns.Add("Segundos", typeof(int));
        gridOrdenes.DataSource = _dt;

        // Creates one grid column per DataTable column, which is why Columna looks them up by
        // field name.
        viewOrdenes.PopulateColumns();
        Columna("Estado", "Qué falta", 150);
        Columna("Plataforma", "Plataforma", 90);
        Columna("Folio", "Orden", 70);
        Columna("Cliente", "Cliente", 120);
        Columna("Total", "Total", 80);
        Columna("Espera", "Espera", 80);
        Columna("Comanda", "Comanda", 90);
        foreach (var campo in new[] { "IdOrdenPlataforma", "Cancelada", "Segundos" })
            if (viewOrdenes.Columns[campo] is { } col) col.Visible = false;
        if (viewOrdenes.Columns["Total"] is { } total)
        {
            // Shows Total as currency, e.g. 1234.5 as $1,234.50, while the cell value stays a
            // decimal.
            total.DisplayFormat.FormatType = FormatType.Numeric;
            total.DisplayFormat.FormatString = "$#,##0.00";
        }
        // CargarDetalleSeleccionado is handed to GridViewHelper.ReforzarSeleccion as its callback,
        // on top of the FocusedRowChanged handler; repeated calls for the same row are absorbed by
        // the signature check.
        GridViewHelper.ReforzarSeleccion(viewOrdenes, CargarDetalleSeleccionado);
        // With _detalle null and _hayBandeja still false, every action button and Actualizar start
        // disabled.
        ActualizarBotones();
    }

    /// <summary>
    /// Does nothing when PopulateColumns produced no column with that field name.
    /// </summary>
    private void Columna(string campo, string titulo, int ancho)
    {
        if (viewOrdenes.Columns[campo] is not { } col) return;
        col.Caption = titulo;
        col.Width = ancho;
    }

    /// <summary>Espera a partir de la cual una orden sin atender se pinta de ámbar: 2 min 30 s.</summary>
    private static readonly int SegundosAlerta = 2 * 60 + 30;

    /// <summary>
    /// Creates the service and runs the schema check. When the schema is missing, the status label
    /// explains it and the timer is never started, so the form stays empty.
    /// </summary>
    private async void FrmOrdenesPlataforma_Load(object? sender, EventArgs e)
    {
        _svc = new OrdenesPlataformaService();
        _hayBandeja = OrdenesPlataformaService.EsquemaDisponible();
        if (!_hayBandeja)
        {
            lblEstado.Text = "Esta base todavía no tiene la bandeja de órdenes de plataforma: falta aplicar la actualización de IxriZo (Administración → Verificar/Reparar tablas).";
            ActualizarBotones();
            return;
        }
        // The timer starts only after the first load completes, and only if the form was not
        // closed during the await.
        await RecargarAsync();
        if (!IsDisposed) tmrActualizar.Start();
    }

    /// <summary>
    /// Stopping the timer keeps ticks from reloading a closed form; RecargarAsync also checks
    /// IsDisposed for a tick that was already queued.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        tmrActualizar.Stop();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Timer reloads are not forced, so the detail pane is re-read only when the focused row's
    /// signature changed.
    /// </summary>
    private async void tmrActualizar_Tick(object? sender, EventArgs e) => await RecargarAsync();

    /// <summary>
    /// Forces a re-read of the detail even when the focused row looks the same.
    /// </summary>
    private async void btnActualizar_Click(object? sender, EventArgs e) => await RecargarForzandoAsync();

    /// <summary>Recarga y, aunque el detalle de la orden no haya cambiado, vuelve a leerlo.</summary>
    private async Task RecargarForzandoAsync()
    {
        // If a query is already running, the cleared signature still takes effect, because the
        // queued rerun repaints and calls CargarDetalleSeleccionado.
        _firmaMostrada = string.Empty;
        await RecargarAsync();
    }

    /// <summary>
    /// Reads the tray off the UI thread and repaints. A call that arrives while _consultando is set
    /// only raises _repetirConsulta and returns, and the running query then runs one more; five
    /// ticks and clicks during a slow query therefore cause one extra query, not five.
    /// </summary>
    private async Task RecargarAsync()
    {
        if (!_hayBandeja || IsDisposed) return;
        if (_consultando)
        {
            _repetirConsulta = true;
            return;
        }
        _consultando = true;
        try
        {
            // The store id is captured on the UI thread before the worker starts, and the worker
            // builds its own service instance rather than using _svc.
            var idTienda = Program.IdTienda;
            var (lista, fallo) = await Task.Run(() =>
            {
                var svc = new OrdenesPlataformaService();
                // Failure comes back through the out flag, which is passed to Pintar to show the
                // error status.
                var lee = svc.PorAtender(idTienda, out var hubo);
                return (lee, hubo);
            });
            // The form may have closed during the await; painting then would touch disposed
            // controls.
            if (IsDisposed) return;
            Pintar(lista, fallo);
        }
        finally
        {
            // Cleared in finally so an exception from the read or from Pintar does not block every
            // later reload.
            _consultando = false;
        }
        // The rerun happens after the flag is cleared, so it is an ordinary call and may itself
        // queue one more.
        if (_repetirConsulta && !IsDisposed)
        {
            _repetirConsulta = false;
            await RecargarAsync();
        }
    }

    /// <summary>
    /// Rebuilds the grid from the list, restores focus, loads the detail and writes the status
    /// line.
    /// </summary>
    private void Pintar(IReadOnlyList<OrdenesPlataformaService.OrdenPorAtender> lista, bool fallo)
    {
        // La orden pedida al abrir, o la que ya estaba enfocada, sigue enfocada al repintar.
        int? mantener = IdOrdenInicial ?? IdSeleccionado();
        // IdOrdenInicial is used on the first paint only; later reloads keep whichever row the
        // user has focused.
        IdOrdenInicial = null;

        // The data update batches the row changes into one grid refresh, and _pintando stays set
        // until after EndDataUpdate so the focus events from the clear and refill start no detail
        // reads.
        _pintando = true;
        viewOrdenes.BeginDataUpdate();
        try
        {
            _dt.Rows.Clear();
            foreach (var o in lista)
            {
                // Falls back to the channel number: an unlinked order from channel 7 shows as
                // "Canal 7", and an order with no channel as "Sin canal".
                var plataforma = o.Plataforma.Length > 0
                    ? o.Plataforma
                    : o.Canal.HasValue ? "Canal " + o.Canal.Value.ToString(CultureInfo.InvariantCulture) : "Sin canal";
                // Values follow the DataTable column order; Espera is preformatted text while
                // Segundos keeps the raw number for coloring.
                _dt.Rows.Add(
                    o.IdOrdenPlataforma,
                    o.CanceladaPorPlataforma ? "La plataforma la canceló" : "Aceptar o rechazar",
                    plataforma,
                    o.FolioCanal,
                    o.Cliente,
                    o.TotalOrden,
                    Espera(o.SegundosEsperando),
                    o.FolioComanda ?? string.Empty,
                    o.CanceladaPorPlataforma,
                    o.SegundosEsperando);
            }
        }
        finally
        {
            viewOrdenes.EndDataUpdate();
            _pintando = false;
        }

        // If the kept order left the tray, LocateByValue returns a negative handle and focus stays
        // where the grid put it.
        if (mantener is { } keep)
        {
            var hand = viewOrdenes.LocateByValue("IdOrdenPlataforma", keep);
            if (hand >= 0) viewOrdenes.FocusedRowHandle = hand;
        }
        // Called explicitly because focus landing on the handle it already had raises no
        // FocusedRowChanged; a duplicate call is stopped by the signature check.
        CargarDetalleSeleccionado();

        // Example: three orders, one of them cancelled by the platform, give "2 órdenes por
        // aceptar o rechazar · 1 cancelación por atender".
        var porAtender = lista.Count(o => !o.CanceladaPorPlataforma);
        var cancelaciones = lista.Count(o => o.CanceladaPorPlataforma);
        var ahora = FormatoFechaDocumento.FechaHora(HorarioSistema.Ahora());
        Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, fallo ? ColorSemantico.Malo : Diseno.Paleta.TextoSecundario);
        // On failure the grid still shows what the list held, and this message replaces the
        // counts.
        if (fallo)
        {
            lblEstado.Text = $"No se pudo leer la bandeja ({ahora}). Se vuelve a intentar sola cada 10 segundos; si no se compone, revise la conexión.";
            return;
        }
        if (lista.Count == 0)
        {
            lblEstado.Text = "No hay órdenes que atender. Actualizado: " + ahora + ".";
            return;
        }
        lblEstado.Text =
            $"{Contar(porAtender, "orden por aceptar o rechazar", "órdenes por aceptar o rechazar")} · " +
            $"{Contar(cancelaciones, "cancelación por atender", "cancelaciones por atender")}. " +
            $"Actualizado: {ahora}. " +
            "Una orden que nadie atiende a tiempo vence y ya no se puede aceptar.";
    }

    /// <summary>
    /// Null when no data row is focused (a negative handle, which includes an empty grid) or the
    /// cell holds no int.
    /// </summary>
    private int? IdSeleccionado()
    {
        var handle = viewOrdenes.FocusedRowHandle;
        if (handle < 0) return null;
        return viewOrdenes.GetRowCellValue(handle, "IdOrdenPlataforma") is int id ? id : null;
    }

    /// <summary>Firma de lo que hay pintado sobre la fila enfocada: si no cambia, el detalle de la derecha ya está al día.</summary>
    private string FirmaSeleccionada()
    {
        // Example: order 42 waiting to be accepted gives "42|Aceptar o rechazar|"; if the platform
        // cancels it, the Estado text and so the signature change, which triggers a fresh detail
        // read. A change only to Total or Espera leaves the signature alone.
        var handle = viewOrdenes.FocusedRowHandle;
        if (handle < 0) return string.Empty;
        return string.Join('|',
            viewOrdenes.GetRowCellValue(handle, "IdOrdenPlataforma"),
            viewOrdenes.GetRowCellValue(handle, "Estado"),
            viewOrdenes.GetRowCellValue(handle, "Comanda"));
    }

    /// <summary>
    /// Runs on every focus move, including the ones Pintar causes, which CargarDetalleSeleccionado
    /// filters with _pintando.
    /// </summary>
    private void viewOrdenes_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e) => CargarDetalleSeleccionado();

    private void viewOrdenes_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Negative handles are grid rows with no order data behind them.
        if (e.RowHandle < 0) return;
        // Una cancelación de la plataforma sin atender pide atención: se pinta de rojo.
        if (viewOrdenes.GetRowCellValue(e.RowHandle, "Cancelada") is bool cancelada && cancelada)
        {
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Malo);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
            // Returning here gives red priority over amber for a cancelled order that has also
            // waited long.
            return;
        }
        // Mucho rato sin atender: ámbar.
        if (viewOrdenes.GetRowCellValue(e.RowHandle, "Segundos") is int s && s >= SegundosAlerta)
        {
            // With SegundosAlerta at 150, an order waiting 150 s turns amber and one at 149 s does
            // not.
            var (fondo, texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
            e.Appearance.BackColor = fondo;
            e.Appearance.ForeColor = texto;
        }
    }

    /// <summary>
    /// Loads the focused order's detail on a worker and shows it in the pane, skipping the read
    /// when the signature is already shown or being read, and discarding a result whose row is no
    /// longer focused.
    /// </summary>
    private async void CargarDetalleSeleccionado()
    {
        // Skips calls during a repaint, without a tray, or after the form closed.
        if (_pintando || !_hayBandeja || IsDisposed) return;
        var firma = FirmaSeleccionada();
        // With no order focused, the detail and buttons are cleared; the hint text appears only
        // when the grid has rows to pick from.
        if (IdSeleccionado() is not int idOrden)
        {
            _detalle = null;
            _firmaMostrada = string.Empty;
            memoDetalle.Text = _dt.Rows.Count == 0 ? string.Empty : "Elija una orden de la lista para ver lo que pide.";
            ActualizarBotones();
            return;
        }
        // El detalle sale de la base: no se vuelve a leer si la fila no cambió o ya se está leyendo.
        if (firma == _firmaMostrada || firma == _firmaEnCurso) return;
        // Recording the signature before the await lets a duplicate call for the same row, e.g.
        // from FocusedRowChanged and from Pintar's explicit call, return instead of reading twice.
        _firmaEnCurso = firma;
        var idTienda = Program.IdTienda;
        OrdenesPlataformaService.DetalleOrden? leido = null;
        string? error = null;
        try
        {
            // Runs with its own service instance and the store id captured on the UI thread.
            leido = await Task.Run(() => new OrdenesPlataformaService().Leer(idOrden, idTienda));
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLogger.Warn($"[FrmOrdenesPlataforma] no se pudo leer la orden {idOrden}: {ex.Message}");
        }
        finally
        {
            // Cleared only if no newer read has taken the slot meanwhile, so that newer read is
            // still recognized as in progress.
            if (_firmaEnCurso == firma) _firmaEnCurso = string.Empty;
        }
        // Si mientras se leía se eligió otra orden, este resultado ya no toca nada.
        if (IsDisposed || FirmaSeleccionada() != firma) return;
        _detalle = leido;
        // After an error the shown signature stays empty, so the next reload tries the read again;
        // a null result, the order gone from the tray, counts as shown.
        _firmaMostrada = error == null ? firma : string.Empty;
        memoDetalle.Text = error != null
            ? "No se pudo leer la orden: " + error
            : leido == null ? "La orden ya no está en la bandeja." : ArmarDetalle(leido);
        // Buttons follow the new _detalle, not the grid row.
        ActualizarBotones();
    }

    private void ActualizarBotones()
    {
        // Example: a received order that is not cancelled but has Aceptable false enables
        // Rechazar, and Ligar canal when its channel is unlinked, but not Aceptar; an accepted
        // order the platform cancelled enables only Atender cancelación besides Actualizar.
        var d = _detalle;
        var abierta = d is { Estado: EstadoBandeja.Recibida, CanceladaPorPlataforma: false };
        btnAceptar.Enabled = abierta && d!.Aceptable;
        btnRechazar.Enabled = abierta;
        btnAtenderCancelacion.Enabled = d is { Estado: EstadoBandeja.Aceptada, CanceladaPorPlataforma: true };
        // Linking is offered only for an open order that has a channel not yet tied to a delivery
        // platform.
        btnLigarCanal.Enabled = abierta && d!.Canal != null && d.Plataforma == null;
        btnActualizar.Enabled = _hayBandeja;
    }

    // ----------------------------------------------------------------- acciones

    private async void btnAceptar_Click(object? sender, EventArgs e)
    {
        // Checks run in order: focused order, cash context, open cash register, permission, then a
        // fresh read; each failure stops the click.
        if (_svc is not { } svc || IdSeleccionado() is not int idOrden) return;
        if (Contexto() is not { } caja) return;
        if (!CajaService.RequiereCajaAbierta(this, caja.IdTienda, caja.IdCaja)) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_REST_ORDENES_PLATAFORMA", "Aceptar una orden de plataforma")) return;

        // The order is read again synchronously instead of trusting _detalle, which may be up to
        // one refresh old; a missing order just refreshes the tray.
        var d = LeerParaActuar(idOrden, caja);
        if (d == null)
        {
            await RecargarForzandoAsync();
            return;
        }
        // The state rule decides from the freshly read state, cancel flag and Aceptable.
        var transicion = EstadoOrdenPlataforma.Aceptar(d.Estado, d.CanceladaPorPlataforma, d.Aceptable);
        if (!transicion.Procede)
        {
            // Junta lo de la orden y lo del plan (si el problema es de la lista, el plan es quien lo sabe).
            var texto = new List<string> { transicion.Motivo };
            texto.AddRange(d.Impedimentos);
            if (d.Plan != null) texto.AddRange(d.Plan.Impedimentos);
            // Empty reasons are dropped and duplicates shown once, so the same problem reported by
            // the order and by its plan appears a single time.
            Advertir("Esta orden no se puede aceptar:\n\n• " + string.Join("\n• ", texto.Where(s => s.Length > 0).Distinct()));
            await RecargarForzandoAsync();
            return;
        }
        var plan = d.Plan!;
        // La existencia se revisa justo antes de aceptar: cambia a cada rato.
        var faltantes = svc.FaltantesParaAceptar(plan, caja.IdAlmacen, out var sinConfirmar);
        // A shortage blocks acceptance outright, with no override; only a stock check that could
        // not be done (sinConfirmar) can be overridden by the user below.
        if (faltantes.Count > 0)
        {
            // Se dice qué falta de cada cosa y se sugiere rechazarla con ese detalle.
            Advertir(ExistenciaSalida.Aviso(faltantes, "aceptar esta orden") + "\n\nSi no se va a preparar, recházela diciendo qué falta.");
            return;
        }
        if (sinConfirmar && !Confirmar("No se pudo revisar la existencia de lo que pide la orden.\n\n¿Aceptarla de todos modos?"))
            return;
        // Shows the channel folio, or the channel's order id when that folio is empty.
        var folio = d.FolioCanal.Length > 0 ? d.FolioCanal : d.IdOrdenCanal;
        if (!Confirmar($"¿Aceptar la orden de {d.Plataforma!.Plataforma} #{folio} por {Pesos(plan.TotalComanda)}?\n\n" +
                       "Se abre su comanda a nombre del mesero de plataformas, al precio de la orden, y se manda a cocina."))
            return;

        // The accept call runs on the UI thread, so only the wait cursor signals progress; it is
        // turned off on both the error path and the normal path.
        UseWaitCursor = true;
        OrdenesPlataformaService.ResultadoAtencion resultado;
        try
        {
            resultado = svc.Aceptar(idOrden, caja);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            MostrarError("No se aceptó la orden (no quedó ni comanda ni orden aceptada)", ex);
            await RecargarForzandoAsync();
            return;
        }
        UseWaitCursor = false;
        // A refusal from the service, as opposed to an exception, is shown as a warning and the
        // tray reloaded.
        if (!resultado.Procede)
        {
            Advertir(resultado.Motivo);
            await RecargarForzandoAsync();
            return;
        }

        var mensaje = new StringBuilder($"Orden aceptada: comanda {resultado.FolioComanda} por {Pesos(resultado.TotalComanda)}, ya en cocina.");
        // Printing is attempted only when the result carries a comanda id, and any lines it
        // returns are appended to the success message.
        if (resultado.IdComanda is int idComanda)
        {
            try
            {
                var impresa = new ComandaPrintService().ImprimirComanda(idComanda, true, false, resultado.Enviados, null);
                if (impresa.Count > 0) mensaje.Append("\n\n").Append(string.Join("\n", impresa));
            }
            catch (Exception exImp)
            {
                // La orden ya quedó aceptada: si falla la impresión solo se avisa cómo reimprimirla.
                AppLogger.Warn($"[FrmOrdenesPlataforma] la comanda {resultado.FolioComanda} quedó aceptada y no se imprimió: {exImp.Message}");
                mensaje.Append($"\n\nNo se pudo imprimir en cocina: {exImp.Message}\n").Append(
                    $"La orden SÍ quedó aceptada: reimprima la comanda {resultado.FolioComanda} desde su captura.");
            }
        }
        // Service warnings are appended as bullets after the print outcome.
        if (resultado.Avisos is { Count: > 0 } avisos)
            mensaje.Append("\n\nAvisos:\n• ").Append(string.Join("\n• ", avisos));
        XtraMessageBox.Show(this, mensaje.ToString(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        await RecargarForzandoAsync();
    }

    private async void btnRechazar_Click(object? sender, EventArgs e)
    {
        // Unlike accepting, rejecting checks permission and asks for the reason and confirmation
        // before fetching the cash context, and it does not re-read the order first; the service
        // result decides whether the rejection still applies.
        if (_svc is not { } svc || IdSeleccionado() is not int idOrden) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_REST_ORDENES_PLATAFORMA", "Rechazar una orden de plataforma")) return;
        var motivo = PedirMotivo();
        if (motivo == null) return;
        if (!Confirmar("¿Rechazar la orden?\n\nMotivo: " + motivo + "\n\nNo se abre comanda y la orden ya no se podrá aceptar.")) return;
        if (Contexto() is not { } caja) return;
        try
        {
            var resultado = svc.Rechazar(idOrden, motivo, caja);
            if (!resultado.Procede) Advertir(resultado.Motivo);
        }
        catch (Exception ex)
        {
            MostrarError("No se rechazó la orden", ex);
        }
        // Runs whether the rejection succeeded, was refused or threw.
        await RecargarForzandoAsync();
    }

    /// <summary>
    /// Pide el motivo del rechazo: sin motivo no se puede explicar después qué pasó con
    /// la orden. Nulo si se canceló o no se escribió nada.
    /// </summary>
    private string? PedirMotivo()
    {
        // Caps the reason at 400 characters in the editor.
        var edit = new MemoEdit();
        edit.Properties.MaxLength = 400;
        var args = new XtraInputBoxArgs
        {
            Caption = "Rechazar la orden",
            Prompt = "¿Por qué se rechaza? Queda en la bitácora de la orden.",
            Editor = edit,
            DefaultResponse = string.Empty,
        };
        var valor = XtraInputBox.Show(args);
        // Null means the box was cancelled.
        if (valor == null) return null;
        // Whitespace-only input trims to empty and is rejected with a warning, returning null just
        // like a cancel.
        var texto = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
        if (texto.Length == 0)
        {
            Advertir("Escriba por qué se rechaza: una orden rechazada sin motivo no se puede explicar después.");
            return null;
        }
        return texto;
    }

    private async void btnAtenderCancelacion_Click(object? sender, EventArgs e)
    {
        // Reads the order fresh, checks that it is accepted and cancelled by the platform, then
        // takes one of three paths by the state of its comanda.
        if (_svc is not { } svc || IdSeleccionado() is not int idOrden) return;
        if (Contexto() is not { } caja) return;
        var d = LeerParaActuar(idOrden, caja);
        if (d == null)
        {
            await RecargarForzandoAsync();
            return;
        }
        if (d.Estado != EstadoBandeja.Aceptada || !d.CanceladaPorPlataforma)
        {
            Advertir("Esta orden no tiene una cancelación de la plataforma por atender.");
            await RecargarForzandoAsync();
            return;
        }
        OrdenesPlataformaService.ResultadoAtencion resultado;
        try
        {
            // Permission and confirmation are asked inside each branch because the two paths that
            // change data need different permissions; declining returns without reloading.
            if (d.ComandaCancelada)
            {
                // La comanda ya está cancelada: no hay nada más que cancelar, solo marcar la orden.
                if (!RoleGuard.RequirePermission(this, "FUNC_REST_ORDENES_PLATAFORMA", "Atender la cancelación de una orden de plataforma")) return;
                if (!Confirmar($"La comanda {d.FolioComanda} ya está cancelada. ¿Marcar la orden como cancelada?")) return;
                resultado = svc.MarcarCancelada(idOrden, caja);
            }
            else if (d.ComandaCobrada)
            {
                // La cancelación la hace la CAJA, no la cocina: aquí solo se le recuerda cómo.
                Advertir($"La comanda {d.FolioComanda} de esta orden ya se cobró.\n\n" +
                         "Cancele la VENTA desde el punto de venta y vuelva aquí: con la venta cancelada, la orden se marca como cancelada.");
                // This path changes nothing and returns without reloading.
                return;
            }
            else
            {
                // Cancelling a live comanda needs FUNC_REST_CANCELAR_COMANDA rather than the tray
                // permission used in the first branch.
                if (!RoleGuard.RequirePermission(this, "FUNC_REST_CANCELAR_COMANDA", "Cancelar la comanda completa")) return;
                if (!Confirmar("La plataforma canceló la orden. Se cancela la comanda " + d.FolioComanda +
                               ": lo que la cocina ya terminó o se entregó sale como merma.\n\n¿Continuar?")) return;
                resultado = svc.CancelarComandaDeOrden(idOrden, caja);
            }
        }
        catch (Exception ex)
        {
            MostrarError("No se atendió la cancelación (no se cambió nada)", ex);
            await RecargarForzandoAsync();
            return;
        }
        // Success shows the service's message, with its warnings as bullets when there are any.
        if (resultado.Procede)
            XtraMessageBox.Show(this, resultado.Avisos is { Count: > 0 }
                    ? $"{resultado.Motivo}\n\n• " + string.Join("\n• ", resultado.Avisos)
                    : resultado.Motivo,
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            Advertir(resultado.Motivo);
        await RecargarForzandoAsync();
    }

    private async void btnLigarCanal_Click(object? sender, EventArgs e)
    {
        // Uses the cached _detalle rather than a fresh read; the button is enabled only while that
        // detail shows an open order with an unlinked channel.
        if (_svc is not { } svc || _detalle is not { } d || d.Canal is not int canal) return;
        if (!RoleGuard.RequirePermission(this, "FUNC_REST_PLATAFORMAS", "Ligar un canal de Deliverect a una plataforma de delivery")) return;
        var idPlataforma = ElegirPlataforma(canal);
        // Zero covers every case without a choice in ElegirPlataforma: read error, no active
        // platforms, or a cancelled box.
        if (idPlataforma <= 0) return;
        try
        {
            // The current user's id, possibly null, is passed along with the link.
            svc.LigarCanal(canal, idPlataforma, RoleGuard.UsuarioEvaluado?.IdUsuario);
        }
        catch (Exception ex)
        {
            MostrarError("No se ligó el canal", ex);
            return;
        }
        // Only a successful link reloads the tray.
        await RecargarForzandoAsync();
    }

    /// <summary>
    /// Returns the chosen IdPlataforma, or 0 when nothing was chosen.
    /// </summary>
    private int ElegirPlataforma(int canal)
    {
        DataTable dt;
        try
        {
            // The active platforms are read fresh on each call.
            dt = new ComandaService().ObtenerPlataformas(true);
        }
        catch (Exception ex)
        {
            MostrarError("No se pudieron leer las plataformas de delivery", ex);
            return 0;
        }
        if (dt.Rows.Count == 0)
        {
            // No hay dónde elegir: se manda al cajero a darla de alta donde todavía se puede
            // hacer, y no se abre la lista vacía.
            Advertir("No hay plataformas de delivery activas. Dé de alta la plataforma en ⚙ Configuración → «Para llevar, domicilio y plataformas…» y vuelva a ligar el canal.");
            return 0;
        }
        var cmb = new LookUpEdit();
        cmb.Properties.DataSource = dt;
        cmb.Properties.DisplayMember = "Nombre";
        cmb.Properties.ValueMember = "IdPlataforma";
        cmb.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Plataforma"));
        cmb.Properties.ShowHeader = false;
        // The first platform is preselected and also used as the default response.
        cmb.EditValue = dt.Rows[0]["IdPlataforma"];
        var argsEleccion = new XtraInputBoxArgs
        {
            Caption = "Ligar el canal",
            Prompt = "¿De qué plataforma son las órdenes del canal " + canal.ToString(CultureInfo.InvariantCulture) + " de Deliverect?",
            Editor = cmb,
            DefaultResponse = cmb.EditValue,
        };
        var elegido = XtraInputBox.Show(argsEleccion);
        // The box returns the lookup's value member, an IdPlataforma, converted here to int.
        return elegido == null ? 0 : Convert.ToInt32(elegido, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// El mesero de plataformas y la caja en la que se está trabajando. Nulo si no hay
    /// caja; el aviso ya se dio.
    /// </summary>
    private OrdenesPlataformaService.ContextoCaja? Contexto()
    {
        // EfectivoOAvisar shows its own warning when there is no cash context, so callers just
        // stop on null.
        var r = ContextoCaja.EfectivoOAvisar(this);
        if (r == null) return null;
        var usuario = RoleGuard.UsuarioEvaluado;
        // Uses the full name, falls back to the login name when the full name is blank, and gives
        // empty text when no user is evaluated.
        var nombre = usuario == null ? string.Empty
            : string.IsNullOrWhiteSpace(usuario.NombreCompleto) ? usuario.Usuario : usuario.NombreCompleto;
        return new OrdenesPlataformaService.ContextoCaja(
            r.IdTienda!.Value, r.IdCaja!.Value, r.IdAlmacen!.Value, usuario?.IdUsuario, nombre ?? string.Empty);
    }

    /// <summary>
    /// Synchronous read through _svc that the actions use right before acting. A missing order and
    /// a read error both show a message and return null, and the callers then force a reload.
    /// </summary>
    private OrdenesPlataformaService.DetalleOrden? LeerParaActuar(int id, OrdenesPlataformaService.ContextoCaja caja)
    {
        try
        {
            var d = _svc!.Leer(id, caja.IdTienda);
            if (d == null) Advertir("La orden ya no está en la bandeja.");
            return d;
        }
        catch (Exception ex)
        {
            MostrarError("No se pudo leer la orden", ex);
            return null;
        }
    }

    // ----------------------------------------------------------------- formato

    internal static string Espera(int segundos)
    {
        // Negative waits become 0. Examples: 45 gives "45 s", 125 gives "2 min 05 s" with the
        // seconds padded to two digits, and 3600 gives "60 min 00 s" since there is no hours unit.
        var s = Math.Max(0, segundos);
        return s < 60 ? s.ToString(CultureInfo.InvariantCulture) + " s"
            : (s / 60).ToString(CultureInfo.InvariantCulture) + " min " + (s % 60).ToString("00", CultureInfo.InvariantCulture) + " s";
    }

    internal static string Local(DateTime utc)
    {
        // The UTC value is relabeled Unspecified and shifted by the system's current offset; with
        // an offset of -6 h, 18:00 UTC shows as 12:00. The current offset is used for every date.
        var dtUtc = DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
        return FormatoFechaDocumento.FechaHora(dtUtc + HorarioSistema.AhoraOffset().Offset);
    }

    /// <summary>
    /// Builds the detail pane's text: header, delivery type and notes, channel link, then
    /// cancellation guidance, plan lines and totals, off-comanda charges, unrecognized items, price
    /// differences, blockers, warnings, recorded reason and log, each later section set off by a
    /// blank line and printed only when it has content.
    /// </summary>
    private static string ArmarDetalle(OrdenesPlataformaService.DetalleOrden d)
    {
        var sb = new StringBuilder();
        var o = d.Lectura.Orden;
        var plataforma = d.Plataforma != null && d.Plataforma.Plataforma.Length > 0
            ? d.Plataforma.Plataforma : "Plataforma sin ligar";
        var folio = d.FolioCanal.Length > 0 ? d.FolioCanal : d.IdOrdenCanal;
        // Header example: platform, folio 1234, customer and phone give "<platform> #1234 ·
        // <customer> · <phone>"; with neither folio nor channel order id the "#" part is left out.
        var encabezado = new List<string> { folio.Length > 0 ? plataforma + " #" + folio : plataforma };
        if (o != null && o.Cliente.Trim().Length > 0) encabezado.Add(o.Cliente.Trim());
        if (o != null && o.Telefono.Trim().Length > 0) encabezado.Add(o.Telefono.Trim());
        sb.AppendLine(string.Join(" · ", encabezado));

        var trae = new List<string>();
        // Four Tipo values add a delivery text; any other value, or a null order, adds none.
        switch (o?.Tipo)
        {
            case TipoOrdenPlataforma.Pickup: trae.Add("Pasan por ella"); break;
            case TipoOrdenPlataforma.Delivery: trae.Add("A domicilio"); break;
            case TipoOrdenPlataforma.DineIn: trae.Add("Para comer aquí"); break;
            case TipoOrdenPlataforma.CurbsidePickup: trae.Add("Se entrega en el auto"); break;
        }
        if (o?.RecogerUtc is { } recoger) trae.Add("la recogen: " + Local(recoger));
        if (o?.EsPrueba == true) trae.Add("ORDEN DE PRUEBA");
        if (trae.Count > 0) sb.AppendLine(string.Join(" · ", trae));

        if (o != null && o.Nota.Trim().Length > 0)
            sb.AppendLine("Nota del cliente: " + o.Nota.Trim());

        // De qué canal llega y a qué plataforma de delivery está ligado.
        sb.AppendLine(d.Canal is int canal
            ? "Canal " + canal.ToString(CultureInfo.InvariantCulture) + " de Deliverect → " +
              (d.Plataforma != null ? d.Plataforma.Plataforma : "sin ligar a una plataforma de delivery")
            : "La orden no dice de qué canal de Deliverect viene.");

        if (d.CanceladaPorPlataforma)
        {
            sb.AppendLine();
            sb.AppendLine("LA PLATAFORMA CANCELÓ ESTA ORDEN");
            // Guidance follows the state: not accepted means there is no comanda; otherwise it
            // depends on whether the comanda is already cancelled, already charged or still open,
            // matching the three paths of btnAtenderCancelacion_Click.
            sb.AppendLine(d.Estado != EstadoBandeja.Aceptada
                ? "No tiene comanda: no hay nada que cancelar en la caja."
                : d.ComandaCancelada
                    ? "Su comanda o su venta ya están canceladas: solo falta marcar la orden como cancelada (Atender cancelación)."
                    : d.ComandaCobrada
                        ? "La comanda " + d.FolioComanda + " ya se cobró: cancele la VENTA en el punto de venta y después marque aquí la orden como cancelada."
                        : "Hay que cancelar la comanda " + d.FolioComanda + " (Atender cancelación): lo que la cocina ya terminó o se entregó sale como merma.");
        }

        var plan = d.Plan;
        if (plan != null)
        {
            sb.AppendLine();
            // The heading says the lines will go to the comanda only while the order is still
            // Recibida; otherwise they describe what was ordered.
            sb.AppendLine(d.Estado == EstadoBandeja.Recibida
                ? "LO QUE VA A LA COMANDA (al precio de la orden, con impuestos)"
                : "LO QUE PIDIÓ LA ORDEN (al precio de la orden, con impuestos)");
            foreach (var r in plan.Renglones)
            {
                // Example: quantity 2 at 85.00 with Importe 170 gives "2 × <item> — $85.00 c/u =
                // $170.00".
                sb.Append($"  {Cantidad(r.Cantidad)} × {r.Descripcion} — {Pesos(r.PrecioUnitario)} c/u = {Pesos(r.Importe)}");
                if (r.Descuento > 0) sb.Append($" (ya con {Pesos(r.Descuento)} de descuento)");
                sb.AppendLine();
                // Las notas del renglón que van a la comanda de cocina.
                var cocina = OrdenesPlataformaService.NotasParaComanda(r);
                if (cocina.Length > 0) sb.AppendLine("      " + cocina);
            }
            sb.AppendLine($"  Total de la comanda: {Pesos(plan.TotalComanda)}");
            if (plan.DescuentoRestaurante > 0) sb.AppendLine($"  Descuento que paga el restaurante (ya restado): {Pesos(plan.DescuentoRestaurante)}");
            if (plan.DescuentoPlataforma > 0) sb.AppendLine($"  Descuento que paga la plataforma (no toca la comanda): {Pesos(plan.DescuentoPlataforma)}");
            if (plan.TotalCobrado > 0) sb.AppendLine($"  La plataforma dice que cobró al cliente: {Pesos(plan.TotalCobrado)} (informativo)");

            var cargos = new List<string>();
            // Skips only zero amounts, so a negative charge still appears with a minus sign.
            void Cargo(string nombre, decimal importe) { if (importe != 0) cargos.Add($"{nombre} {Pesos(importe)}"); }
            Cargo("Envío", plan.Cargos.Envio);
            Cargo("Servicio", plan.Cargos.Servicio);
            Cargo("Bolsa", plan.Cargos.Bolsa);
            Cargo("Pedido mínimo", plan.Cargos.PedidoMinimo);
            Cargo("Propina", plan.Cargos.Propina);
            Cargo("Propina del repartidor", plan.Cargos.PropinaRepartidor);
            if (cargos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("FUERA DE LA COMANDA (cargos de la plataforma; se concilian con su liquidación)");
                sb.AppendLine("  " + string.Join(" · ", cargos));
            }
            if (plan.NoReconocidos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("LO QUE NO ES UN ARTÍCULO DE IXRIZO");
                foreach (var n in plan.NoReconocidos)
                    sb.AppendLine($"  • {n.Nombre} (código «{n.Plu}», {Pesos(n.PrecioUnitario)}): {n.Motivo}");
            }
            // ConSigno marks a price above the list with a plus, e.g. a Diferencia of 5 shows
            // "(+$5.00)"; an item missing from the list gets its own wording.
            if (plan.Diferencias.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("PRECIOS DISTINTOS DE LA LISTA DE LA PLATAFORMA (se cobra el de la orden)");
                foreach (var dif in plan.Diferencias)
                    sb.AppendLine(dif.PrecioLista is { } lista
                        ? $"  • {dif.Descripcion}: la orden {Pesos(dif.PrecioOrden)}, la lista {Pesos(lista)} ({ConSigno(dif.Diferencia.GetValueOrDefault())})"
                        : $"  • {dif.Descripcion}: la orden {Pesos(dif.PrecioOrden)}; no está en la lista de la plataforma");
            }
        }

        // Lo que está mal, y todo junto: sin esto el mesero descubre un motivo por clic,
        // al darle a Aceptar, en vez de verlo de una sola vez mientras lee la orden.
        if (d.Estado == EstadoBandeja.Recibida && !d.CanceladaPorPlataforma)
        {
            // Blockers are shown only for an open order not cancelled by the platform; order and
            // plan blockers are merged with duplicates removed, like the list btnAceptar_Click
            // shows when acceptance is refused.
            var impedimentos = d.Impedimentos.Concat(plan?.Impedimentos ?? Array.Empty<string>()).Distinct().ToList();
            if (impedimentos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("TODAVÍA NO SE PUEDE ACEPTAR");
                foreach (var m in impedimentos) sb.AppendLine("  • " + m);
            }
        }
        if (plan is { Avisos.Count: > 0 })
        {
            sb.AppendLine();
            sb.AppendLine("AVISOS");
            foreach (var a in plan.Avisos) sb.AppendLine("  • " + a);
        }
        if (d.Motivo is { Length: > 0 } motivo)
        {
            sb.AppendLine();
            sb.AppendLine("Motivo registrado: " + motivo);
        }

        if (d.Bitacora.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("BITÁCORA");
            foreach (var b in d.Bitacora)
                sb.AppendLine($"  {Local(b.FechaUtc)} · {b.Evento}{(b.Detalle.Length > 0 ? " · " + b.Detalle : string.Empty)}{(b.Usuario.Length > 0 ? " (" + b.Usuario + ")" : string.Empty)}");
        }
        // Drops the trailing newline that AppendLine leaves after the last section.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Only exactly 1 uses the singular; 0 gives "0" followed by the plural.
    /// </summary>
    private static string Contar(int n, string singular, string plural)
        => n == 1 ? "1 " + singular : n.ToString(CultureInfo.InvariantCulture) + " " + plural;

    /// <summary>
    /// Invariant culture fixes comma thousands and dot decimals whatever the Windows settings:
    /// -1234.5 gives "-$1,234.50".
    /// </summary>
    private static string Pesos(decimal importe)
        => (importe < 0 ? "-$" : "$") + Math.Abs(importe).ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero and negatives get no plus sign: 5 gives "+$5.00" and -5 gives "-$5.00".
    /// </summary>
    private static string ConSigno(decimal importe)
        => importe > 0 ? "+" + Pesos(importe) : Pesos(importe);

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2 gives "2", 1.50 gives "1.5" and 0.3333
    /// gives "0.333".
    /// </summary>
    private static string Cantidad(decimal cantidad)
        => cantidad.ToString("0.###", CultureInfo.InvariantCulture);

    private void Advertir(string texto) => XtraMessageBox.Show(this, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Errors are logged with the same text before being shown.
    /// </summary>
    private void MostrarError(string que, Exception ex)
    {
        AppLogger.Warn($"[FrmOrdenesPlataforma] {que}: {ex.Message}");
        XtraMessageBox.Show(this, que + ":\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// The default button is No, so pressing Enter declines.
    /// </summary>
    private bool Confirmar(string texto)
        => XtraMessageBox.Show(this, texto, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    // ----------------------------------------------------------------- diseño

    private IContainer? components;
    private LabelControl lblTitulo = null!;
    private LabelControl lblEstado = null!;
    private TableLayoutPanel tlpCuerpo = null!;
    private GridControl gridOrdenes = null!;
    private GridView viewOrdenes = null!;
    private MemoEdit memoDetalle = null!;
    private FlowLayoutPanel pnlBotones = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnAceptar = null!;
    private SimpleButton btnRechazar = null!;
    private SimpleButton btnAtenderCancelacion = null!;
    private SimpleButton btnLigarCanal = null!;
    private SimpleButton btnActualizar = null!;
    private System.Windows.Forms.Timer tmrActualizar = null!;

    /// <summary>
    /// Disposing components also disposes the timer, which was created in that container.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout: title and status on top, grid and detail side by side at 48 and 52
    /// percent, and buttons at the bottom flowing right to left so Cerrar sits at the right edge.
    /// Docking runs in reverse of the order controls are added, so the bottom panel and top labels
    /// take their space before the body fills the rest; the timer ticks every 10000 ms, and Esc
    /// closes the form through btnCerrar.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        lblTitulo = new LabelControl();
        lblEstado = new LabelControl();
        tlpCuerpo = new TableLayoutPanel();
        gridOrdenes = new GridControl();
        viewOrdenes = new GridView();
        memoDetalle = new MemoEdit();
        pnlBotones = new FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnAceptar = new SimpleButton();
        btnRechazar = new SimpleButton();
        btnAtenderCancelacion = new SimpleButton();
        btnLigarCanal = new SimpleButton();
        btnActualizar = new SimpleButton();
        tmrActualizar = new System.Windows.Forms.Timer(components);
        tlpCuerpo.SuspendLayout();
        ((ISupportInitialize)gridOrdenes).BeginInit();
        ((ISupportInitialize)viewOrdenes).BeginInit();
        ((ISupportInitialize)memoDetalle.Properties).BeginInit();
        pnlBotones.SuspendLayout();
        SuspendLayout();
        //
        // lblTitulo
        //
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = DockStyle.Top;
        lblTitulo.Location = new Point(0, 0);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Padding = new Padding(12, 12, 12, 2);
        lblTitulo.Size = new Size(980, 38);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "Órdenes de plataformas (Rappi, DiDi Food y Uber Eats por Deliverect)";
        //
        // lblEstado
        //
        lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblEstado.Dock = DockStyle.Top;
        lblEstado.Location = new Point(0, 38);
        lblEstado.Name = "lblEstado";
        lblEstado.Padding = new Padding(12, 0, 12, 8);
        lblEstado.Size = new Size(980, 24);
        lblEstado.TabIndex = 1;
        lblEstado.Text = "Leyendo la bandeja…";
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 2;
        tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
        tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
        tlpCuerpo.Controls.Add(gridOrdenes, 0, 0);
        tlpCuerpo.Controls.Add(memoDetalle, 1, 0);
        tlpCuerpo.Dock = DockStyle.Fill;
        tlpCuerpo.Location = new Point(0, 62);
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new Padding(8, 0, 8, 0);
        tlpCuerpo.RowCount = 1;
        tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpCuerpo.Size = new Size(980, 502);
        tlpCuerpo.TabIndex = 2;
        //
        // gridOrdenes
        //
        gridOrdenes.Dock = DockStyle.Fill;
        gridOrdenes.Location = new Point(11, 3);
        gridOrdenes.MainView = viewOrdenes;
        gridOrdenes.Name = "gridOrdenes";
        gridOrdenes.Size = new Size(455, 496);
        gridOrdenes.TabIndex = 0;
        gridOrdenes.ViewCollection.AddRange(new BaseView[] { viewOrdenes });
        //
        // viewOrdenes
        //
        viewOrdenes.GridControl = gridOrdenes;
        viewOrdenes.Name = "viewOrdenes";
        viewOrdenes.OptionsBehavior.Editable = false;
        viewOrdenes.OptionsSelection.EnableAppearanceFocusedCell = false;
        viewOrdenes.OptionsView.ShowGroupPanel = false;
        viewOrdenes.OptionsView.ShowIndicator = false;
        viewOrdenes.FocusedRowChanged += viewOrdenes_FocusedRowChanged;
        viewOrdenes.RowCellStyle += viewOrdenes_RowCellStyle;
        //
        // memoDetalle
        //
        memoDetalle.Dock = DockStyle.Fill;
        memoDetalle.Location = new Point(472, 3);
        memoDetalle.Name = "memoDetalle";
        memoDetalle.Properties.ReadOnly = true;
        memoDetalle.Properties.ScrollBars = ScrollBars.Vertical;
        memoDetalle.Size = new Size(497, 496);
        memoDetalle.TabIndex = 1;
        //
        // pnlBotones
        //
        pnlBotones.AutoSize = true;
        pnlBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        pnlBotones.Controls.Add(btnCerrar);
        pnlBotones.Controls.Add(btnAceptar);
        pnlBotones.Controls.Add(btnRechazar);
        pnlBotones.Controls.Add(btnAtenderCancelacion);
        pnlBotones.Controls.Add(btnLigarCanal);
        pnlBotones.Controls.Add(btnActualizar);
        pnlBotones.Dock = DockStyle.Bottom;
        pnlBotones.FlowDirection = FlowDirection.RightToLeft;
        pnlBotones.Location = new Point(0, 564);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Padding = new Padding(8, 6, 8, 8);
        pnlBotones.Size = new Size(980, 60);
        pnlBotones.TabIndex = 3;
        //
        // btnCerrar
        //
        btnCerrar.DialogResult = DialogResult.Cancel;
        btnCerrar.Location = new Point(866, 9);
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new Size(100, 40);
        btnCerrar.TabIndex = 5;
        btnCerrar.Text = "Cerrar";
        //
        // btnAceptar
        //
        btnAceptar.Location = new Point(710, 9);
        btnAceptar.Name = "btnAceptar";
        btnAceptar.Size = new Size(150, 40);
        btnAceptar.TabIndex = 0;
        btnAceptar.Text = "Aceptar orden";
        btnAceptar.Click += btnAceptar_Click;
        //
        // btnRechazar
        //
        btnRechazar.Location = new Point(574, 9);
        btnRechazar.Name = "btnRechazar";
        btnRechazar.Size = new Size(130, 40);
        btnRechazar.TabIndex = 1;
        btnRechazar.Text = "Rechazar…";
        btnRechazar.Click += btnRechazar_Click;
        //
        // btnAtenderCancelacion
        //
        btnAtenderCancelacion.Location = new Point(378, 9);
        btnAtenderCancelacion.Name = "btnAtenderCancelacion";
        btnAtenderCancelacion.Size = new Size(190, 40);
        btnAtenderCancelacion.TabIndex = 2;
        btnAtenderCancelacion.Text = "Atender cancelación…";
        btnAtenderCancelacion.Click += btnAtenderCancelacion_Click;
        //
        // btnLigarCanal
        //
        btnLigarCanal.Location = new Point(202, 9);
        btnLigarCanal.Name = "btnLigarCanal";
        btnLigarCanal.Size = new Size(170, 40);
        btnLigarCanal.TabIndex = 3;
        btnLigarCanal.Text = "Ligar canal…";
        btnLigarCanal.Click += btnLigarCanal_Click;
        //
        // btnActualizar
        //
        btnActualizar.Location = new Point(86, 9);
        btnActualizar.Name = "btnActualizar";
        btnActualizar.Size = new Size(110, 40);
        btnActualizar.TabIndex = 4;
        btnActualizar.Text = "Actualizar";
        btnActualizar.Click += btnActualizar_Click;
        //
        // tmrActualizar
        //
        tmrActualizar.Interval = 10000;
        tmrActualizar.Tick += tmrActualizar_Tick;
        //
        // FrmOrdenesPlataforma
        //
        CancelButton = btnCerrar;
        ClientSize = new Size(980, 624);
        Controls.Add(tlpCuerpo);
        Controls.Add(lblEstado);
        Controls.Add(lblTitulo);
        Controls.Add(pnlBotones);
        MinimizeBox = false;
        MinimumSize = new Size(520, 380);
        Name = "FrmOrdenesPlataforma";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Órdenes de plataformas";
        Load += FrmOrdenesPlataforma_Load;
        tlpCuerpo.ResumeLayout(false);
        ((ISupportInitialize)gridOrdenes).EndInit();
        ((ISupportInitialize)viewOrdenes).EndInit();
        ((ISupportInitialize)memoDetalle.Properties).EndInit();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
