/*
 * Shows the store's tables as buttons, each colored and labeled by whether it has an open comanda.
 * A top bar holds buttons for orders without a table, the kitchen screen, delivery-platform orders
 * and a configuration menu. The Load event and a 30-second timer both call Cargar and
 * AvisarPlataformas. Cargar rereads the tables and uses the saved operating mode to decide whether
 * they are shown and which warning appears. Clicking a table runs AbrirMesa, which reuses the live
 * comanda or opens a new one after getting the register and the waiter, shows FrmComanda modally,
 * then reloads the tables.
 */
using System.Data;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;

namespace IxriZo.Restaurante;

/// <summary>
/// El salón: las mesas de la tienda (libres u ocupadas) para abrir o seguir su comanda, los pedidos
/// sin mesa, la cocina y la configuración del restaurante.
/// </summary>
public sealed class FrmMesas : XtraForm
{
    /// <summary>Clave del modo de operación de la caja (la escribe <see cref="FrmModoOperacion"/>).</summary>
    private const string CFG_MODO = "REST_MODO_OPERACION";

    private readonly ComandaService _service = new();
    private readonly FlowLayoutPanel flowMesas = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10) };
    private readonly FlowLayoutPanel pnlBarra = new() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(6) };
    private readonly LabelControl lblAviso = new() { Dock = DockStyle.Top, AutoSizeMode = LabelAutoSizeMode.None, Height = 24, Visible = false };
    /// <summary>
    /// The interval is in milliseconds, so the salon refreshes every 30 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    // La bandeja de plataformas: el botón lleva la cuenta y el aviso anuncia lo nuevo.
    private readonly SimpleButton _btnPlataformas;
    private readonly FrmAvisoOrdenPlataforma _aviso = new();
    /// <summary>
    /// AvisarPlataformas keeps these values between ticks. They hold the highest order id already
    /// announced and the last cancellation count seen. The first one is also where the order list
    /// opens from the notice.
    /// </summary>
    private int _ultimaAvisada, _cancelacionesAvisadas;

    public FrmMesas()
    {
        Text = "Restaurante · Mesas";
        ClientSize = new Size(1000, 650);
        WindowState = FormWindowState.Maximized;

        // Boton appends each button to the top bar in creation order.
        Boton("Actualizar", (_, _) => Cargar());
        Boton("Pedidos sin mesa", (_, _) => Abrir(new FrmPedidosSinMesa()));
        Boton("Cocina (KDS)", (_, _) => new FrmKDS().Show());
        _btnPlataformas = Boton("Órdenes de plataforma", (_, _) => new FrmOrdenesPlataforma().Show());
        _aviso.VerOrdenes += (_, _) => new FrmOrdenesPlataforma { IdOrdenInicial = _ultimaAvisada }.Show();
        // This button gets no handler here; its Click is wired below to drop the menu just under
        // it.
        var btnConfig = Boton("Configuración ▾", null);
        var menu = new ContextMenuStrip();
        foreach (var (texto, crear) in Configuraciones)
            menu.Items.Add(texto, null, (_, _) => { Abrir(crear()); Cargar(); });
        btnConfig.Click += (_, _) => menu.Show(btnConfig, new Point(0, btnConfig.Height));

        // The fill panel goes in first, so the later top-docked bar and warning are laid out above
        // it, with the bar at the very top.
        Controls.Add(flowMesas);
        Controls.Add(lblAviso);
        Controls.Add(pnlBarra);
        _timer.Tick += (_, _) => { Cargar(); AvisarPlataformas(); };
        // The first load happens on Load, so the salon shows before the first tick, and the timer
        // starts only after that.
        Load += (_, _) => { Cargar(); AvisarPlataformas(); _timer.Start(); };
        // The timer is disposed on close so Tick stops calling into a closed form. The notice form
        // created here is disposed with it.
        FormClosed += (_, _) => { _timer.Dispose(); _aviso.Dispose(); };
    }

    /// <summary>Las pantallas de configuración del restaurante que se abren desde el salón.</summary>
    private static readonly (string Texto, Func<Form> Crear)[] Configuraciones =
    {
        ("Mesas", () => new MesasFrm()),
        ("Zonas", () => new ZonasFrm()),
        ("Tipos de mesa", () => new TiposMesaFrm()),
        ("Plano de mesas", () => new MapaMesasEditorFrm()),
        ("Listas de precio por mesa", () => new FrmAsignarListaMesa()),
        ("Modo de operación", () => new FrmModoOperacion()),
        ("Meseros", () => new MeserosFrm()),
        ("Meseros y usuarios", () => new FrmMeserosUsuarios()),
        ("Tienda para meseros", () => new FrmTiendaParaMeseros()),
        ("Puntos de impresión", () => new PuntosImpresionFrm()),
        ("Paquetes y kits", () => new KitsFrm()),
        ("Nuevo modificador", () => new FrmEditarModificador(null)),
        ("Editar modificador", () => ConModificador(id => new FrmEditarModificador(id))),
        ("Modificador a artículos", () => ConModificador(id => new FrmAsignarModificadorArticulos(id))),
        ("Modificador a categorías", () => ConModificador(id => new FrmAsignarModificadorCategorias(id))),
        ("Observaciones rápidas", () => new FrmObservacionesRapidas()),
        ("Tiempos de preparación", () => new FrmTiemposPreparacion()),
        ("Tiempos de ordenado", () => new FrmTiemposOrdenado()),
        ("Nuevo motivo de ajuste", () => new FrmEditarMotivoAjuste(null)),
        ("Plataformas de reparto", () => new FrmCatalogosPlataformas()),
        ("Catálogos de reparto", () => new FrmCatalogosReparto()),
        ("Pausar plataformas", () => new FrmPausaPlataformas()),
        ("Propinas", () => new FrmPropinaConfig()),
        ("Reservaciones", () => new ReservacionesFrm()),
        ("Habitaciones", () => new FrmHabitaciones()),
        ("Estancias de habitación", () => new FrmEstanciasHabitacion()),
        ("Monederos", () => new FrmMonederos()),
        ("Registrar merma", () => new FrmRegistrarMerma()),
        ("Reporte de mermas", () => new FrmReporteMermas()),
        ("Acciones de comanda", () => new FrmReporteAccionesComanda()),
        ("Pagos de caja", () => new FrmPagosCaja()),
    };

    /// <summary>El modo de operación guardado para esta caja.</summary>
    public static ModoOperacionRestaurante LeerModo()
        => ModoOperacion.Desde(new ConfigService().Get(CFG_MODO));

    private SimpleButton Boton(string texto, EventHandler click)
    {
        // Width is at least 110 and grows by 9 per character; for example, "Órdenes de plataforma"
        // has 21 characters and gets 189.
        var b = new SimpleButton { Text = texto, Height = 34, Width = Math.Max(110, texto.Length * 9) };
        if (click != null) b.Click += click;
        pnlBarra.Controls.Add(b);
        return b;
    }

    private void Abrir(Form frm)
    {
        // A null form, as ConModificador returns when nothing is picked, does nothing. Otherwise
        // the form is disposed once its modal dialog closes.
        if (frm == null) return;
        using (frm) frm.ShowDialog(this);
    }

    /// <summary>La pantalla del modificador que se elija de la lista; null si no se elige ninguno.</summary>
    private static Form ConModificador(Func<int, Form> crear)
    {
        // Reads the modifier list, lets the user pick one from a lookup in an input box, and
        // builds the screen with the chosen id. A read failure shows a warning and returns null.
        var lista = new DataTable();
        try
        {
            using var cn = new Microsoft.Data.SqlClient.SqlConnection(Sincronizacion.ConexionRouter.CadenaActiva());
            // SqlDataAdapter.Fill opens the closed connection itself and closes it again
            // afterwards.
            new Microsoft.Data.SqlClient.SqlDataAdapter("SELECT IdModificador, Nombre FROM dbo.Modificadores ORDER BY Nombre", cn).Fill(lista);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudieron leer los modificadores: " + ex.Message, "Modificadores",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        var editor = new LookUpEdit();
        editor.Properties.DataSource = lista;
        editor.Properties.DisplayMember = "Nombre";
        editor.Properties.ValueMember = "IdModificador";
        var id = XtraInputBox.Show(new XtraInputBoxArgs { Caption = "Modificadores", Prompt = "Modificador:", Editor = editor });
        // If nothing is selected, the result is null or DBNull and no screen is built.
        return id == null || id == DBNull.Value ? null : crear(Convert.ToInt32(id));
    }

    /// <summary>
    /// Las órdenes de plataforma por atender en el botón del salón; una orden nueva o una
    /// cancelación de la plataforma se anuncia con el aviso flotante.
    /// </summary>
    private void AvisarPlataformas()
    {
        var r = new OrdenesPlataformaService().Resumen(Program.IdTienda);
        // If there is no summary, the button text and the stored counters stay as they were.
        if (r == null) return;
        // The button count adds orders waiting to be accepted and cancellations to handle; for
        // example, 2 and 1 show "(3)".
        int pendientes = r.Recibidas + r.CancelacionesPorAtender;
        _btnPlataformas.Text = "Órdenes de plataforma" + (pendientes > 0 ? $" ({pendientes})" : "");
        bool nueva = r.UltimaRecibida > _ultimaAvisada, cancelacion = r.CancelacionesPorAtender > _cancelacionesAvisadas;
        // The mark never moves backwards, so an order id that was already announced does not
        // trigger the notice again.
        _ultimaAvisada = Math.Max(_ultimaAvisada, r.UltimaRecibida);
        // The count is stored as it comes, so a drop followed by a rise announces again; for
        // example, 2, then 1, then 2 fires on the second 2.
        _cancelacionesAvisadas = r.CancelacionesPorAtender;
        if (!nueva && !cancelacion) return;
        // When there is a cancellation, its title wins over the new-order title, and the notice is
        // drawn in the form's screen working area.
        _aviso.Mostrar(cancelacion ? "La plataforma canceló una orden" : "Orden nueva de plataforma",
            $"Por aceptar: {r.Recibidas} · cancelaciones por atender: {r.CancelacionesPorAtender} · " +
            $"la más antigua espera {r.SegundosMaxEspera / 60} min", cancelacion, Screen.FromControl(this).WorkingArea);
    }

    /// <summary>Vuelve a leer las mesas y las pinta según el modo de la caja.</summary>
    private void Cargar()
    {
        DataTable dt;
        // If the read fails, the error is logged, the warning strip shows it, and the current
        // buttons stay in place.
        try { dt = _service.ObtenerMesas(Program.IdTienda); }
        catch (Exception ex)
        {
            Helpers.AppLogger.Warn("[FrmMesas] " + ex.Message);
            lblAviso.Text = "No se pudieron leer las mesas: " + ex.Message;
            lblAviso.Visible = true;
            return;
        }
        // A row with a non-null IdComanda counts as occupied. That count and the saved mode decide
        // the view.
        int ocupadas = dt.Rows.Cast<DataRow>().Count(r => r["IdComanda"] != DBNull.Value);
        var vista = ModoOperacion.Resolver(LeerModo(), ocupadas);
        lblAviso.Text = vista.Aviso;
        lblAviso.Visible = vista.Aviso.Length > 0;

        // Layout is suspended while the buttons are cleared and rebuilt, so the panel lays them
        // out once.
        flowMesas.SuspendLayout();
        flowMesas.Controls.Clear();
        // When the mode hides the tables, the panel stays empty and only the warning explains why.
        if (vista.MuestraMesas)
            foreach (DataRow r in dt.Rows)
                flowMesas.Controls.Add(BotonMesa(r));
        flowMesas.ResumeLayout();
    }

    private SimpleButton BotonMesa(DataRow r)
    {
        int idMesa = Convert.ToInt32(r["IdMesa"]);
        string numero = Convert.ToString(r["Numero"]) ?? "";
        // A null IdComanda becomes 0, meaning the table is free. This value sets the button's
        // text, its color and what AbrirMesa does.
        int idComanda = r["IdComanda"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdComanda"]);
        string texto = "Mesa " + numero;
        if (idComanda > 0)
            texto += $"\n{Convert.ToDecimal(r["ImporteCuenta"]):C2}\n{Convert.ToString(r["NombreMesero"])}";
        else
            texto += "\nLibre";
        var b = new SimpleButton { Text = texto, Size = new Size(130, 100), Margin = new Padding(6) };
        b.Appearance.BackColor = idComanda > 0 ? Color.Moccasin : Color.Honeydew;
        b.Appearance.Options.UseBackColor = true;
        // The click uses the values read at this refresh. AbrirMesa checks again for a live
        // comanda when this value is 0.
        b.Click += (_, _) => AbrirMesa(idMesa, numero, idComanda);
        return b;
    }

    /// <summary>Abre la comanda viva de la mesa, o una nueva si está libre.</summary>
    private void AbrirMesa(int idMesa, string numero, int idComanda)
    {
        try
        {
            // A table shown as free may have received a comanda since the last refresh, so the
            // service is asked before opening a new one.
            if (idComanda <= 0) idComanda = _service.ObtenerComandaVivaDeMesa(idMesa);
            IdentidadMesero.Mesero mesero = null;
            if (idComanda <= 0)
            {
                // A new comanda first needs an effective register; if there is none, the method
                // leaves without opening anything.
                var caja = ContextoCaja.EfectivoOAvisar(this);
                if (caja == null) return;
                // Canceling the waiter prompt also leaves without creating a comanda.
                mesero = IdentidadMesero.Atribuir(this, "¿Quién atiende la mesa " + numero + "?");
                if (mesero == null) return;
                idComanda = _service.AbrirComanda(idMesa, mesero.IdMesero, 1, caja.IdTienda.Value, caja.IdCaja.Value);
            }
            using (var frm = new FrmComanda(mesa: idMesa, idComanda: idComanda, encabezado: "Mesa " + numero))
            {
                // The waiter is passed along only when the comanda was just opened here, so
                // FrmComanda does not ask again.
                if (mesero != null) frm.MeseroIdentificado = mesero;
                frm.ShowDialog(this);
            }
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, ex.Message, "Mesa " + numero, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Runs after the dialog closes or after an error. The early returns when there is no
        // register or no waiter skip it.
        Cargar();
    }
}
