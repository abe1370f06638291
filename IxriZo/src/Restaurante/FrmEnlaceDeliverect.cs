/*
 * Manages the outgoing Deliverect link for each store, and the mapping from Deliverect channel
 * numbers to delivery platforms. Load checks the database schema first. If the tables exist, it
 * creates the service, fills the store and platform lookups and calls Recargar. Recargar rebuilds
 * both bound DataTables from the service, restores the focused rows and sets the status line.
 * Every action handler returns while the service is missing, asks for confirmation where needed,
 * calls the service and then calls Recargar. ActualizarBotones recomputes which controls are
 * enabled from the service state and the focused rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Configuracion;
using IxriZo.Core.Plataformas;
using IxriZo.Helpers;
using IxriZo.Security;
using ContextoCaja = IxriZo.Configuracion.ContextoCaja;

namespace IxriZo.Restaurante;

/// <summary>
/// Enlace de salida con Deliverect: generar el código de cada sucursal, darlo de baja cuando
/// cambien los datos del local, publicar la carta y ligar el canal que Deliverect manda en cada
/// orden con la plataforma de delivery.
/// </summary>
public sealed partial class FrmEnlaceDeliverect : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Stays null until Load succeeds and is reset to null if loading throws. Every handler returns
    /// early while it is null, and ActualizarBotones disables every action.
    /// </summary>
    private EnlacesPlataformaService? _svc;

    /// <summary>
    /// Bound to gridEnlaces. Recargar clears and refills it, so the grid shows exactly the last
    /// read.
    /// </summary>
    private readonly DataTable _dtEnlaces = new();
    private readonly DataTable _dtCanales = new();
    /// <summary>
    /// Holds the last records read by Recargar. Grid rows carry only an id, and handlers look the
    /// full record up here by that id.
    /// </summary>
    private IReadOnlyList<EnlacesPlataformaService.Enlace> _enlaces = Array.Empty<EnlacesPlataformaService.Enlace>();
    private IReadOnlyList<EnlacesPlataformaService.Canal> _canales = Array.Empty<EnlacesPlataformaService.Canal>();

    public FrmEnlaceDeliverect()
    {
        InitializeComponent();
        // Must run after InitializeComponent because it styles and binds the controls created
        // there.
        ConfigurarUi();
    }

    /// <summary>
    /// Also called from the constructor before any data exists. PopulateColumns builds one grid
    /// column per DataTable column; Columna then sets captions and widths, and the id columns are
    /// hidden. The closing ActualizarBotones runs with _svc null, so every action starts disabled.
    /// </summary>
    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblAyuda, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblEnlaces, Diseno.Tipo.Titulo3);
        Diseno.Rotulo(lblCanales, Diseno.Tipo.Titulo3);
        Diseno.Rotulo(lblTienda, Diseno.Tipo.CuerpoFuerte);
        Diseno.Rotulo(lblCanal, Diseno.Tipo.CuerpoFuerte);
        Diseno.Rotulo(lblPlataforma, Diseno.Tipo.CuerpoFuerte);
        Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);

        Diseno.Boton(btnGenerar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnCopiar, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        Diseno.Boton(btnDarDeBaja, EstiloBoton.Destructivo);
        Diseno.Boton(btnPublicarCarta, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        Diseno.Boton(btnLigar, EstiloBoton.Tinte, Diseno.Paleta.Verde);
        Diseno.Boton(btnDesligar, EstiloBoton.Destructivo);
        Diseno.Boton(btnCerrar, EstiloBoton.Neutro);

        btnGenerar.ToolTip = "Un código NUEVO para la sucursal elegida. No da de baja el que ya tenga.";
        btnCopiar.ToolTip = "Copia el código del enlace elegido, sin espacios, para pegarlo en Deliverect.";
        btnDarDeBaja.ToolTip = "Las órdenes que Deliverect mande a este enlace se rechazarán.";
        btnPublicarCarta.ToolTip =
            "Arma la carta de la sucursal —platillos, modificadores, kits y el precio de cada plataforma— y la manda a Deliverect.";
        btnLigar.ToolTip = "Liga el número de canal con la plataforma elegida; si ya estaba ligado, lo cambia.";
        btnDesligar.ToolTip = "Las órdenes nuevas de ese canal no se podrán aceptar hasta volver a ligarlo.";

        // The column order here must match the argument order of the Rows.Add calls in Recargar.
        _dtEnlaces.Columns.Add("IdEnlace", typeof(int));
        _dtEnlaces.Columns.Add("Sucursal", typeof(string));
        _dtEnlaces.Columns.Add("Codigo", typeof(string));
        _dtEnlaces.Columns.Add("Estado", typeof(string));
        _dtEnlaces.Columns.Add("Alta", typeof(string));
        _dtEnlaces.Columns.Add("Carta", typeof(string));
        gridEnlaces.DataSource = _dtEnlaces;
        viewEnlaces.PopulateColumns();
        Columna(viewEnlaces, "Sucursal", "Sucursal", 160);
        Columna(viewEnlaces, "Codigo", "Código", 130);
        Columna(viewEnlaces, "Estado", "Estado", 330);
        Columna(viewEnlaces, "Alta", "Se generó", 160);
        Columna(viewEnlaces, "Carta", "Carta en Deliverect", 300);
        // The hidden id column still holds its value, which IdSeleccionado reads.
        GridColumn? colEnlace = viewEnlaces.Columns["IdEnlace"];
        if (colEnlace != null) colEnlace.Visible = false;

        _dtCanales.Columns.Add("IdCanal", typeof(int));
        _dtCanales.Columns.Add("Canal", typeof(int));
        _dtCanales.Columns.Add("Nombre", typeof(string));
        _dtCanales.Columns.Add("Plataforma", typeof(string));
        _dtCanales.Columns.Add("Ligado", typeof(string));
        gridCanales.DataSource = _dtCanales;
        viewCanales.PopulateColumns();
        Columna(viewCanales, "Canal", "Canal de Deliverect", 130);
        Columna(viewCanales, "Nombre", "Como lo llama Deliverect", 180);
        Columna(viewCanales, "Plataforma", "Plataforma de delivery", 240);
        Columna(viewCanales, "Ligado", "Se ligó", 160);
        GridColumn? colCanal = viewCanales.Columns["IdCanal"];
        if (colCanal != null) colCanal.Visible = false;

        lkpTienda.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Sucursal"));
        lkpTienda.Properties.DisplayMember = "Nombre";
        // EditValue becomes the int store id, which btnGenerar_Click tests with a pattern match.
        lkpTienda.Properties.ValueMember = "Id";
        lkpPlataforma.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Plataforma"));
        lkpPlataforma.Properties.DisplayMember = "Nombre";
        // EditValue becomes the int IdPlataforma, which btnLigar_Click requires and which
        // viewCanales_FocusedRowChanged writes back.
        lkpPlataforma.Properties.ValueMember = "IdPlataforma";

        lblEstado.Text = "Leyendo el enlace…";
        ActualizarBotones();
    }

    /// <summary>
    /// Silently skips a field that has no column.
    /// </summary>
    private static void Columna(GridView view, string campo, string titulo, int ancho)
    {
        GridColumn? col = view.Columns[campo];
        if (col == null) return;
        col.Caption = titulo;
        col.Width = ancho;
    }

    private void FrmEnlaceDeliverect_Load(object? sender, EventArgs e)
    {
        // If the tables are missing, only the status text changes and _svc stays null, so the form
        // remains read-only.
        ResultadoSonda esquema = EnlacesPlataformaService.SondearEsquema();
        if (!esquema.Disponible)
        {
            lblEstado.Text = SondaEsquema.Texto(esquema, "Esta base todavía no tiene las tablas del enlace con Deliverect: " +
                "falta aplicar la actualización de IxriZo (Administración → Verificar/Reparar tablas).");
            return;
        }
        try
        {
            _svc = new EnlacesPlataformaService();
            CargarCatalogos();
            Recargar();
        }
        catch (Exception ex)
        {
            // Discards the half-built state so no handler uses it; ActualizarBotones then disables
            // the actions again.
            _svc = null;
            ActualizarBotones();
            lblEstado.Text = "No se pudo leer el enlace con Deliverect. Cierre esta ventana y vuelva a intentarlo.";
            MostrarError("No se pudo leer el enlace con Deliverect", ex);
        }
    }

    /// <summary>
    /// A blank store name is shown as "Tienda" plus its id; for example, id 3 becomes "Tienda 3".
    /// When the stores come back empty, the lookup has no default value.
    /// </summary>
    private void CargarCatalogos()
    {
        DataTable tiendas = new();
        tiendas.Columns.Add("Id", typeof(int));
        tiendas.Columns.Add("Nombre", typeof(string));
        bool estaTiendaCaja = false;
        foreach ((int id, string nombre) in IxriZo.Inventario.NivelesService.ObtenerTiendas())
        {
            tiendas.Rows.Add(id, string.IsNullOrWhiteSpace(nombre)
                ? "Tienda " + id.ToString(CultureInfo.InvariantCulture)
                : nombre);
            // Records whether the register's own store is in the list, so it can be preselected
            // instead of the first row.
            estaTiendaCaja = estaTiendaCaja || id == Program.IdTienda;
        }
        lkpTienda.Properties.DataSource = tiendas;
        if (tiendas.Rows.Count > 0)
            lkpTienda.EditValue = estaTiendaCaja ? Program.IdTienda : tiendas.Rows[0]["Id"];

        // Only active platforms can be chosen. The channel grid can still show a deactivated one
        // with "(desactivada)" appended.
        lkpPlataforma.Properties.DataSource = new ComandaService().ObtenerPlataformas(soloActivos: true);
    }

    /// <summary>
    /// Returns while _svc is null. Clearing the rows loses the grid focus, so the focused ids are
    /// captured first and reapplied after the refill.
    /// </summary>
    private void Recargar()
    {
        if (_svc == null) return;
        int? enlaceId = IdSeleccionado(viewEnlaces, "IdEnlace");
        int? canalId = IdSeleccionado(viewCanales, "IdCanal");

        _enlaces = _svc.Enlaces();
        // Publication states are keyed by IdEnlace. Inactive links get an empty Carta cell whether
        // or not a state exists.
        IReadOnlyDictionary<int, CartaPlataformaService.EstadoCarta> carta = new CartaPlataformaService().EstadoPorEnlace();
        _dtEnlaces.Rows.Clear();
        foreach (EnlacesPlataformaService.Enlace en in _enlaces)
            _dtEnlaces.Rows.Add(en.IdEnlace, en.Tienda, en.Codigo.Presentar(), EstadoDe(en), FrmOrdenesPlataforma.Local(en.AltaUtc),
                en.Activo ? CartaDe(carta.TryGetValue(en.IdEnlace, out CartaPlataformaService.EstadoCarta? c) ? c : null) : string.Empty);

        _canales = _svc.Canales();
        // Keyed by channel number. Channels without a published name show a placeholder.
        IReadOnlyDictionary<int, string> nombres = _svc.NombresDeCanales();
        _dtCanales.Rows.Clear();
        foreach (EnlacesPlataformaService.Canal ca in _canales)
            _dtCanales.Rows.Add(ca.IdCanal, ca.NumeroCanal,
                nombres.TryGetValue(ca.NumeroCanal, out string? nom) ? nom : "(Deliverect no lo ha publicado)",
                ca.PlataformaActiva ? ca.Plataforma : ca.Plataforma + " (desactivada)",
                FrmOrdenesPlataforma.Local(ca.LigadoUtc));

        Reenfocar(viewEnlaces, "IdEnlace", enlaceId);
        Reenfocar(viewCanales, "IdCanal", canalId);

        // If any channel has sent orders without a mapping, the first one is loaded into the
        // spinner and the platform is cleared, so the user only has to pick the platform. For
        // example, [5] gives the singular message, and [5, 8] lists "5, 8".
        IReadOnlyList<int> sinLigar = _svc.CanalesSinLigar();
        if (sinLigar.Count > 0)
        {
            spnCanal.EditValue = (decimal)sinLigar[0];
            lkpPlataforma.EditValue = null;
            Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, ColorSemantico.Alerta);
            lblEstado.Text = sinLigar.Count == 1
                ? "Ya llegaron órdenes del canal " + sinLigar[0].ToString(CultureInfo.InvariantCulture) +
                  " sin estar ligado a una plataforma: esas órdenes no se pueden aceptar hasta ligarlo."
                : "Ya llegaron órdenes de los canales " + string.Join(", ", sinLigar.Select(n => n.ToString(CultureInfo.InvariantCulture))) +
                  " sin estar ligados a una plataforma: esas órdenes no se pueden aceptar hasta ligarlos.";
        }
        else
        {
            Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
            // With no unmapped channels, the message depends on whether at least one link is
            // active.
            lblEstado.Text = _enlaces.Any(x => x.Activo)
                ? "Todos los canales que han mandado órdenes están ligados."
                : "Ninguna sucursal tiene todavía un código activo: genere el de la sucursal que va a recibir las órdenes.";
        }

        ActualizarBotones();
    }

    /// <summary>
    /// Returns one of three states: deactivated (with its date when known), active but not yet
    /// registered by Deliverect, or registered (with the external name when present and the
    /// registration time).
    /// </summary>
    private static string EstadoDe(EnlacesPlataformaService.Enlace en)
    {
        if (!en.Activo)
            return en.BajaUtc is DateTime baja ? "Dado de baja el " + FrmOrdenesPlataforma.Local(baja) : "Dado de baja";
        if (en.EnlazadoUtc is not DateTime alta)
            return "Activo · esperando que Deliverect lo registre";

        string como = string.IsNullOrEmpty(en.NombreExterno) ? string.Empty : " como «" + en.NombreExterno + "»";
        return "Activo · Deliverect lo registró" + como + " el " + FrmOrdenesPlataforma.Local(alta);
    }

    /// <summary>
    /// Dice si la carta ya salió y cuándo.
    /// </summary>
    private static string CartaDe(CartaPlataformaService.EstadoCarta? c)
    {
        // The cases are checked in order. Never generated gives "Sin publicar", or the request
        // time if Deliverect asked. A stored error wins over the sent time. A sent menu gives
        // "Publicada". Anything else is waiting to be sent. A count of 1 reads "1 platillo"; other
        // counts read, for example, "4 platillos".
        if (c?.GeneradaUtc is not DateTime generada)
        {
            if (c?.SolicitadaUtc is not DateTime pedida) return "Sin publicar";
            return "Deliverect la pidió el " + FrmOrdenesPlataforma.Local(pedida) + "; la arma la caja receptora";
        }

        string cuantos = c.Platillos == 1 ? "1 platillo" : c.Platillos.ToString(CultureInfo.InvariantCulture) + " platillos";
        if (!string.IsNullOrEmpty(c.Error))
            return $"No llegó ({cuantos}, {FrmOrdenesPlataforma.Local(generada)}): {c.Error}";
        if (c.EnviadaUtc is DateTime enviada)
            return "Publicada el " + FrmOrdenesPlataforma.Local(enviada) + " con " + cuantos;

        return $"Por mandar ({cuantos}, armada el {FrmOrdenesPlataforma.Local(generada)})";
    }

    /// <summary>
    /// Null when no row is focused, or when the focused id is no longer in _enlaces.
    /// </summary>
    private EnlacesPlataformaService.Enlace? EnlaceElegido()
    {
        if (IdSeleccionado(viewEnlaces, "IdEnlace") is not int id) return null;
        return _enlaces.FirstOrDefault(x => x.IdEnlace == id);
    }

    private static int? IdSeleccionado(GridView view, string campo)
    {
        // A negative handle means no data row is focused; a cell that is not an int also yields
        // null.
        int fila = view.FocusedRowHandle;
        return fila < 0 || view.GetRowCellValue(fila, campo) is not int id ? null : id;
    }

    private static void Reenfocar(GridView view, string campo, int? id)
    {
        // Does nothing for a null id or an id that is no longer in the grid, so the focus stays
        // wherever the refill left it.
        if (id is not int valor) return;
        int fila = view.LocateByValue(campo, valor);
        if (fila >= 0) view.FocusedRowHandle = fila;
    }

    /// <summary>
    /// Copy and deactivate need an active focused link. Publishing also needs EnlazadoUtc, meaning
    /// Deliverect has registered the code. Unmapping needs a focused channel row. Generating and
    /// mapping only need the service.
    /// </summary>
    private void ActualizarBotones()
    {
        bool listo = _svc != null;
        EnlacesPlataformaService.Enlace? elegido = EnlaceElegido();
        spnCanal.Enabled = lkpPlataforma.Enabled = lkpTienda.Enabled = listo;
        btnGenerar.Enabled = listo;
        btnCopiar.Enabled = listo && elegido is { Activo: true };
        btnDarDeBaja.Enabled = listo && elegido is { Activo: true };
        btnPublicarCarta.Enabled = listo && elegido is { Activo: true, EnlazadoUtc: not null };
        btnLigar.Enabled = listo;
        btnDesligar.Enabled = listo && IdSeleccionado(viewCanales, "IdCanal").HasValue;
    }

    private void viewEnlaces_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => ActualizarBotones();

    /// <summary>
    /// Copies the focused channel's number and platform into the editors, so Ligar starts from the
    /// current mapping.
    /// </summary>
    private void viewCanales_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
    {
        if (IdSeleccionado(viewCanales, "IdCanal") is int id)
        {
            EnlacesPlataformaService.Canal? c = _canales.FirstOrDefault(x => x.IdCanal == id);
            if (c != null)
            {
                spnCanal.EditValue = (decimal)c.NumeroCanal;
                lkpPlataforma.EditValue = c.IdPlataforma;
            }
        }
        ActualizarBotones();
    }

    private void btnGenerar_Click(object sender, EventArgs e)
    {
        if (_svc == null) return;

        // A missing or non-positive lookup value counts as no store chosen.
        int idTienda = lkpTienda.EditValue is int t && t > 0 ? t : 0;
        if (idTienda == 0)
        {
            Advertir("Elija la sucursal que se va a enlazar.");
            return;
        }
        string nombreTienda = lkpTienda.Text;

        // Generating a code never deactivates the existing one, so the user is warned that
        // Deliverect keeps using the old link.
        EnlacesPlataformaService.Enlace? actual = _enlaces.FirstOrDefault(x => x.Activo && x.IdTienda == idTienda);
        if (actual != null && !Confirmar(
            $"La sucursal {nombreTienda} ya tiene el código {actual.Codigo.Presentar()} activo.\n\n" +
            "Generar otro NO lo da de baja: Deliverect sigue mandando las órdenes al enlace con que se registró. " +
            "¿Generar un código nuevo?"))
            return;

        EnlacesPlataformaService.Enlace nuevo;
        try { nuevo = _svc.GenerarEnlace(idTienda, RoleGuard.UsuarioEvaluado?.IdUsuario); }
        catch (Exception ex) { MostrarError("No se generó el código", ex); return; }

        // The copy result only decides whether the final message tells the user the code is ready
        // to paste.
        bool copiado = Copiar(nuevo.Codigo);
        Recargar();
        // Recargar has restored the previous focus; this moves the focus to the new link.
        Reenfocar(viewEnlaces, "IdEnlace", nuevo.IdEnlace);
        XtraMessageBox.Show(this,
            $"Código de {nombreTienda}: {nuevo.Codigo.Presentar()}\n\n" +
            $"Tecléelo en Deliverect sin espacios ({nuevo.Codigo}) como identificador del POS de esa ubicación." +
            (copiado ? "\n\nYa quedó copiado: se puede pegar." : string.Empty),
            Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void btnCopiar_Click(object sender, EventArgs e)
    {
        EnlacesPlataformaService.Enlace? elegido = EnlaceElegido();
        if (elegido is not { Activo: true }) return;
        Diseno.Rotulo(lblEstado, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        // Copies the raw Codigo rather than the Presentar form shown in the grid, matching the
        // "sin espacios" tooltip.
        lblEstado.Text = Copiar(elegido.Codigo)
            ? "Código copiado: " + elegido.Codigo + ". Péguelo en Deliverect."
            : "No se pudo copiar; tecléelo en Deliverect: " + elegido.Codigo + ".";
    }

    private void btnDarDeBaja_Click(object sender, EventArgs e)
    {
        // Acts only on an active focused link. The confirmation stresses that orders to this link
        // are rejected from then on.
        if (_svc == null || EnlaceElegido() is not { Activo: true } en) return;
        if (!Confirmar($"¿Dar de baja el código {en.Codigo.Presentar()} de {en.Tienda}?\n\n" +
            "Desde ese momento las órdenes que Deliverect mande a este enlace se rechazan y la plataforma " +
            "las da por perdidas. Hágalo solo cuando esa ubicación ya esté registrada en Deliverect con otro código."))
            return;
        try { _svc.DarDeBaja(en.IdEnlace, RoleGuard.UsuarioEvaluado?.IdUsuario); }
        catch (Exception ex) { MostrarError("No se dio de baja el código", ex); return; }
        Recargar();
    }

    /// <summary>
    /// Publishing needs the link to be registered by Deliverect and needs a current register
    /// context. The menu is built for this store and register, and an empty menu is refused. The
    /// user confirms the dish and price-level counts, and then the result's Motivo is shown: as
    /// information if Procede is true, as a warning otherwise.
    /// </summary>
    private void btnPublicarCarta_Click(object sender, EventArgs e)
    {
        if (_svc == null || EnlaceElegido() is not { Activo: true } en) return;
        if (en.EnlazadoUtc is not DateTime enlazado)
        {
            Advertir("Deliverect todavía no registra este código: tecléelo en Deliverect antes de publicar la carta.");
            return;
        }

        // Igual que toda la caja: la caja que está sentada en la máquina. Este menú no puede
        // mandar una carta con los precios y la disponibilidad de otra.
        ResultadoContextoCaja? caja = ContextoCaja.EfectivoOAvisar(this);
        // EfectivoOAvisar returns null after handling the notice itself, so the handler simply
        // stops.
        if (caja == null) return;
        int idCaja = caja.IdCaja!.Value;

        CartaPlataformaService carta = new();
        MenuArmado armado;
        try
        {
            Cursor = Cursors.WaitCursor;
            armado = carta.Armar(en.IdTienda, idCaja);
        }
        catch (Exception ex) { MostrarError("No se pudo armar la carta", ex); return; }
        finally { Cursor = Cursors.Default; }

        // A menu with no dishes is never sent, because Deliverect would replace the existing menu
        // with an empty one.
        if (armado.Platillos == 0)
        {
            Advertir("No hay ningún platillo que publicar para " + en.Tienda + ": marque los artículos como platillo y deles precio " +
                "en la lista de la sucursal. No se manda una carta vacía porque Deliverect borraría la que ya tiene." +
                Resumen(armado));
            return;
        }

        if (!Confirmar($"¿Publicar en Deliverect la carta de {en.Tienda} con {armado.Platillos.ToString(CultureInfo.InvariantCulture)} " +
            $"platillos y {armado.Niveles.Count.ToString(CultureInfo.InvariantCulture)} niveles de precio (uno por plataforma con lista)?\n\n" +
            "Deliverect REEMPLAZA la carta de esa ubicación: lo que no venga aquí se borra de ella." +
            Resumen(armado)))
            return;

        CartaPlataformaService.ResultadoPublicacion resultado;
        try { resultado = carta.Publicar(en.IdTienda, idCaja, RoleGuard.UsuarioEvaluado?.IdUsuario, "Caja"); }
        catch (Exception ex) { MostrarError("No se publicó la carta", ex); return; }

        Recargar();
        XtraMessageBox.Show(this, resultado.Motivo, Text, MessageBoxButtons.OK, resultado.Procede ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Lists at most 12 omitted items and 8 notices. For example, 15 omitted items show 12 bullets
    /// plus "… y 3 más". It returns an empty string when there is nothing to list, so callers can
    /// always append it.
    /// </summary>
    private static string Resumen(MenuArmado carta)
    {
        List<string> partes = new();
        if (carta.Omitidos.Count > 0)
            partes.Add("Se dejan fuera:\n" + string.Join("\n", carta.Omitidos.Take(12).Select(o => "• " + o)) +
                (carta.Omitidos.Count > 12 ? "\n… y " + (carta.Omitidos.Count - 12).ToString(CultureInfo.InvariantCulture) + " más" : string.Empty));
        if (carta.Avisos.Count > 0)
            partes.Add("Avisos:\n" + string.Join("\n", carta.Avisos.Take(8).Select(o => "• " + o)) +
                (carta.Avisos.Count > 8 ? "\n… y " + (carta.Avisos.Count - 8).ToString(CultureInfo.InvariantCulture) + " más" : string.Empty));
        return partes.Count == 0 ? string.Empty : "\n\n" + string.Join("\n\n", partes);
    }

    /// <summary>
    /// A clipboard failure is logged at debug level and reported as false instead of throwing.
    /// </summary>
    private static bool Copiar(string codigo)
    {
        try { Clipboard.SetText(codigo); return true; }
        catch (Exception ex) { AppLogger.Debug("[FrmEnlaceDeliverect] portapapeles: " + ex.Message); return false; }
    }

    private void btnLigar_Click(object sender, EventArgs e)
    {
        if (_svc == null) return;
        // The spinner's range already starts at 1. The check still guards the value before it
        // reaches the service.
        int canal = Convert.ToInt32(spnCanal.Value, CultureInfo.InvariantCulture);
        if (canal <= 0)
        {
            Advertir("Escriba el número de canal de Deliverect (un entero mayor que cero).");
            return;
        }
        if (lkpPlataforma.EditValue is not int idPlataforma || idPlataforma <= 0)
        {
            Advertir("Elija la plataforma de delivery. Si no aparece, dela de alta en ⚙ Configuración → «Para llevar, domicilio y plataformas…».");
            return;
        }

        string nombrePlataforma = lkpPlataforma.Text;
        string numero = canal.ToString(CultureInfo.InvariantCulture);
        // Looks the channel up by its number, not by the focused row, so typing a number that is
        // already mapped is detected.
        EnlacesPlataformaService.Canal? existente = _canales.FirstOrDefault(c => c.NumeroCanal == canal);
        // Mapping a channel to the platform it already has only updates the status line, with no
        // service call.
        if (existente != null && existente.IdPlataforma == idPlataforma)
        {
            lblEstado.Text = $"El canal {numero} ya está ligado a {nombrePlataforma}.";
            return;
        }
        // Remapping a mapped channel needs confirmation. Orders already accepted keep the platform
        // they had.
        if (existente != null && !Confirmar($"El canal {numero} está ligado a {existente.Plataforma}. ¿Ligarlo a {nombrePlataforma}?\n\n" +
            "Las órdenes ya aceptadas conservan la plataforma con que se aceptaron."))
            return;

        try { _svc.LigarCanal(canal, idPlataforma, RoleGuard.UsuarioEvaluado?.IdUsuario); }
        catch (Exception ex) { MostrarError("No se ligó el canal", ex); return; }

        Recargar();
    }

    /// <summary>
    /// Unmaps the focused grid row, not the number in the spinner.
    /// </summary>
    private void btnDesligar_Click(object sender, EventArgs e)
    {
        if (_svc == null || IdSeleccionado(viewCanales, "IdCanal") is not int idCanal) return;
        EnlacesPlataformaService.Canal? c = _canales.FirstOrDefault(x => x.IdCanal == idCanal);
        if (c == null) return;
        if (!Confirmar($"¿Quitar la liga del canal {c.NumeroCanal.ToString(CultureInfo.InvariantCulture)} con {c.Plataforma}?\n\n" +
            "Las órdenes nuevas de ese canal no se podrán aceptar hasta volver a ligarlo."))
            return;

        try { _svc.DesligarCanal(idCanal); }
        catch (Exception ex) { MostrarError("No se quitó la liga", ex); return; }

        Recargar();
    }

    private void Advertir(string texto)
        => XtraMessageBox.Show(this, texto, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// The error is logged as a warning and also shown to the user with its message.
    /// </summary>
    private void MostrarError(string que, Exception ex)
    {
        AppLogger.Warn($"[FrmEnlaceDeliverect] {que}: {ex.Message}");
        XtraMessageBox.Show(this, que + ":\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// The default button is No, so pressing Enter never confirms one of these actions.
    /// </summary>
    private bool Confirmar(string texto)
        => XtraMessageBox.Show(this, texto, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
}
