/*
 * Shows and edits one CRM prospect in a DevExpress WinForms form. On Load it reads the prospect,
 * or builds a blank one when the id is 0, fills the three lookups and copies the record into the
 * editors. Only for a saved prospect does it also read the dependents: a header with the stage and
 * status chips, plus grids of opportunities and logged interactions. Every action that changes
 * data goes through CrmService and then RecargarTrasMover, which rereads the prospect and its
 * dependents and repaints them. A fingerprint string taken after each paint is compared with a
 * fresh one when closing and before converting, so the user is asked about unsaved edits only when
 * the editors really differ.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Crm;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Crm;

/// <summary>
/// Ficha del prospecto. Es más que un formulario de datos: es el lugar donde se ve, de un
/// vistazo, en qué va, qué se ha hablado con él y qué sigue, y desde donde se mueve por el
/// embudo.
/// </summary>
public sealed class FrmCrmProspecto : XtraForm
{
    /// <summary>
    /// Id of the prospect on screen, 0 while it has never been saved. The constructor sets it,
    /// Presentar replaces it, and Guardar overwrites it with the id returned by the save. Every
    /// dependent read and every action filters by this value.
    /// </summary>
    private int _id;
    /// <summary>
    /// Last record read from the service; the editors are painted from it. It stays null until
    /// Cargar succeeds and is set back to null when loading fails. That null makes FormClosing skip
    /// the unsaved-changes question and the duplicate check on leaving a field do nothing. Leer
    /// copies the stage, client, store and dates from here because no editor holds them.
    /// </summary>
    private ProspectoRegistro? _registro;
    /// <summary>
    /// Fingerprint of the editors taken right after each paint or save; Huella() is compared with
    /// it to tell whether the user typed something since.
    /// </summary>
    private string _huella = "";

    /// <summary>Etapas del embudo (para pintar color y nombre en las oportunidades y el historial).</summary>
    private Dictionary<int, EtapaDef> _etapas = [];
    /// <summary>
    /// Clock time read together with the dependents. DateTime.MinValue means it has not been read
    /// yet, and the interactions cell painter then asks HorarioSistema itself.
    /// </summary>
    private DateTime _ahora = DateTime.MinValue;
    /// <summary>
    /// Copied from the dependents. While it is true, the stage comes from the opportunities and
    /// btnCambiarEtapa_Click refuses to change it by hand.
    /// </summary>
    private bool _tieneOportunidades;

    /// <summary>True si el formulario principal debe refrescarse al cerrar la ficha.</summary>
    public bool HuboCambios { get; private set; }

    /// <summary>Id del prospecto abierto: 0 si esta ficha crea uno nuevo que todavía no se guarda.</summary>
    public int IdProspecto => _id;

    /// <summary>
    /// Etapa en la que entra un prospecto nuevo. Solo aplica capturando uno nuevo; un prospecto
    /// existente entra por la etapa que ya trae.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int? EtapaInicial { get; init; }

    /// <summary>
    /// Opens the form for a new prospect (id 0), which is also the constructor the designer needs.
    /// </summary>
    public FrmCrmProspecto() : this(0) { }

    /// <summary>
    /// Builds the controls and styles them, but reads no data here; reading waits for Load, so a
    /// failed read can close the form cleanly.
    /// </summary>
    public FrmCrmProspecto(int idProspecto)
    {
        _id = idProspecto;
        InitializeComponent();
        // Runs after InitializeComponent because it works on the controls created there;
        // ConfigurarUi has the same requirement.
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        ConfigurarUi();
    }

    /// <summary>
    /// Styles only: header, section titles, the duplicates strip, the two grid cell painters and
    /// the empty-grid messages. No data is touched.
    /// </summary>
    private void ConfigurarUi()
    {
        Diseno.Superficie(pnlEncabezado, null, DevExpress.XtraEditors.Controls.BorderStyles.NoBorder);
        CrmUi.Titulo(lblNombre);
        CrmUi.Subtitulo(lblContactoLinea);
        foreach (var etiqueta in new[] { lblSecNegocio, lblSecContacto, lblSecDomicilio, lblSecComercial })
            CrmUi.Seccion(etiqueta);
        CrmUi.Ayuda(lblObligatorios);

        // The duplicates strip takes the soft variant of the alert colour and starts with empty
        // text; txtContactoDuplicable_Leave fills it in and shows it.
        var (alertaFondo, alertaTrazo) = ColorSemantico.Suave(ColorSemantico.Alerta);
        CrmUi.Chip(lblDuplicados, "", alertaFondo, alertaTrazo);
        lblDuplicados.Appearance.Font = Diseno.Tipo.Cuerpo;
        lblDuplicados.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblDuplicados.Appearance.Options.UseTextOptions = true;

        // Pestañas: doble clic = abrir.
        GridDobleClic.Propio(gridViewOportunidades);
        GridDobleClic.Propio(gridViewInteracciones);

        // Color de la etapa / del seguimiento EN el renglón, con colores suaves del sistema:
        // ni fondo fuerte ni texto negro chillón.
        gridViewOportunidades.RowCellStyle += gridViewOportunidades_RowCellStyle;
        gridViewInteracciones.RowCellStyle += gridViewInteracciones_RowCellStyle;
        // The message is a lambda, so it reads _id each time it is evaluated. It gives null while
        // _id is 0 and the hint text once the first save has assigned an id.
        CrmUi.MensajeVacio(gridViewOportunidades, () => _id > 0
            ? "Todavía no tiene oportunidades. Presione «Nueva oportunidad…» para registrar qué se le quiere vender."
            : null);
        CrmUi.MensajeVacio(gridViewInteracciones, () => _id > 0
            ? "Todavía no se ha registrado nada con este prospecto. Presione «Registrar interacción…» después de cada llamada, mensaje o visita."
            : null);
    }

    /// <summary>
    /// async void because it is an event handler. Cargar runs inside CrmUi.IntentarAsync, and the
    /// form stays open only when that returns true.
    /// </summary>
    private async void FrmCrmProspecto_Load(object? sender, EventArgs e)
    {
        if (!await CrmUi.IntentarAsync(this, "Prospecto", Cargar))
        {
            // Clearing the record makes FormClosing close without asking about changes.
            // BeginInvoke queues Close to run after the Load handler has returned, instead of
            // closing from inside it.
            _registro = null;
            BeginInvoke(new Action(Close));
        }
    }

    private void Cargar()
    {
        var contexto = CrmContexto.Actual();
        // An existing prospect is read with the current user's context. A null result becomes an
        // exception, so the load fails instead of showing an empty form.
        if (_id > 0)
        {
            _registro = CrmService.LeerProspecto(_id, contexto)
                ?? throw new InvalidOperationException(
                    "Ese prospecto ya no existe o no lo puede ver: es de otro vendedor o de otra tienda.");
        }
        else
        {
            // A new prospect starts active, assigned to the current seller, in EtapaInicial or
            // stage 0 when none was given.
            _registro = new ProspectoRegistro { IdVendedor = contexto.IdVendedor, Activo = true, IdEtapa = EtapaInicial ?? 0 };
        }

        // The catalogs are filled before Pintar sets EditValue, so each lookup already holds the
        // rows for the ids it receives. Each catalog is asked for with the record's current id.
        LlenarListas(CrmService.Opciones(CrmService.Catalogo.Giros, _registro.IdGiro),
            CrmService.Opciones(CrmService.Catalogo.Origenes, _registro.IdOrigen),
            CrmService.Vendedores(_registro.IdVendedor));
        Pintar(_registro);
        // The fingerprint is taken after painting and through the same Leer path, so an untouched
        // form always compares equal to it.
        _huella = Huella();
        // Dependents exist only for a saved prospect; passing null switches the form into the
        // new-prospect layout.
        MostrarDependientes(_id > 0 ? LeerDependientes() : null);
    }

    /// <summary>Pinta los catálogos en las listas.</summary>
    internal void LlenarListas(IEnumerable<CrmOpcion> giros, IEnumerable<CrmOpcion> origenes,
        IEnumerable<CrmOpcion> vendedores)
    {
        // Each lookup receives its catalog together with the text used when nothing is chosen.
        CrmUi.Llenar(lueGiro, giros, "(sin giro)");
        CrmUi.Llenar(lueOrigen, origenes, "(elija cómo llegó)");
        CrmUi.Llenar(lueVendedor, vendedores, "(elija el vendedor)");
    }

    /// <summary>Refresca la pantalla con el registro y los dependientes ya leídos.</summary>
    internal void Presentar(ProspectoRegistro registro, DependientesFicha? dependientes)
    {
        // Same final steps as Cargar, but with data read elsewhere. _registro must be set before
        // MostrarDependientes, which checks it for null, and _id follows the record so later saves
        // update that prospect.
        _id = registro.IdProspecto;
        _registro = registro;
        Pintar(registro);
        _huella = Huella();
        MostrarDependientes(dependientes);
    }

    /// <summary>
    /// Copies only the fields that have an editor. Stage, client, store and dates stay in
    /// _registro, and Leer puts them back.
    /// </summary>
    private void Pintar(ProspectoRegistro r)
    {
        txtNombreComercial.EditValue = r.NombreComercial;
        txtRazonSocial.EditValue = r.RazonSocial;
        txtContacto.EditValue = r.ContactoPrincipal;
        txtRfc.EditValue = r.Rfc;
        txtTelefono.EditValue = r.Telefono;
        txtCorreo.EditValue = r.Correo;
        lueGiro.EditValue = r.IdGiro;
        lueOrigen.EditValue = r.IdOrigen;
        lueVendedor.EditValue = r.IdVendedor;
        txtCodigoPostal.EditValue = r.CodigoPostal;
        txtColonia.EditValue = r.Colonia;
        txtMunicipio.EditValue = r.Municipio;
        txtEstado.EditValue = r.Estado;
        spnSucursales.EditValue = r.NumSucursales;
        spnCajas.EditValue = r.NumCajas;
        chkActivo.Checked = r.Activo;
        memoNotas.EditValue = r.Notas;
    }

    private ProspectoRegistro Leer()
    {
        // Fields with no editor come from the last record read, or from a blank record when there
        // is none yet.
        var original = _registro ?? new ProspectoRegistro();
        // IdProspecto comes from _id, so a saved prospect is updated rather than created again.
        // Everything else reflects what is typed right now.
        return new ProspectoRegistro
        {
            IdProspecto = _id,
            NombreComercial = Texto(txtNombreComercial),
            RazonSocial = Texto(txtRazonSocial),
            ContactoPrincipal = Texto(txtContacto),
            Rfc = Texto(txtRfc),
            Telefono = Texto(txtTelefono),
            Correo = Texto(txtCorreo),
            IdGiro = CrmUi.Valor(lueGiro),
            IdOrigen = CrmUi.Valor(lueOrigen),
            IdVendedor = CrmUi.Valor(lueVendedor),
            CodigoPostal = Texto(txtCodigoPostal),
            Colonia = Texto(txtColonia),
            Municipio = Texto(txtMunicipio),
            Estado = Texto(txtEstado),
            NumSucursales = Entero(spnSucursales),
            NumCajas = Entero(spnCajas),
            Notas = Texto(memoNotas),
            Activo = chkActivo.Checked,
            IdEtapa = original.IdEtapa,
            IdCliente = original.IdCliente,
            IdTienda = original.IdTienda,
            FechaAlta = original.FechaAlta,
            FechaUltimaActividad = original.FechaUltimaActividad
        };
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed. For example "
    /// Abarrotes  " gives "Abarrotes" and "   " gives null, so an emptied field and a never-filled
    /// one compare alike.
    /// </summary>
    private static string? Texto(BaseEdit e) => string.IsNullOrWhiteSpace(e.Text) ? null : e.Text.Trim();
    /// <summary>
    /// An empty spin editor gives null, and otherwise the value is converted to int. The designer
    /// makes both spins integer-only, with a maximum of 9999.
    /// </summary>
    private static int? Entero(SpinEdit s) => s.EditValue is null or DBNull ? null : Convert.ToInt32(s.Value);

    /// <summary>Foto de lo capturado: al cerrar o convertir pregunta sólo si algo cambió.</summary>
    private string Huella()
    {
        // Reads through Leer, so the trimming and null rules above apply to the comparison too.
        var r = Leer();
        // Joins the editable fields with the unit-separator character so neighbouring values
        // cannot run together; "AB" then null differs from "A" then "B". string.Join writes nulls
        // as empty. Ids, stage and dates are not part of the fingerprint.
        return string.Join("\u001f", r.NombreComercial, r.RazonSocial, r.ContactoPrincipal, r.Rfc, r.Telefono,
            r.Correo, r.IdGiro, r.IdOrigen, r.IdVendedor, r.CodigoPostal, r.Colonia, r.Municipio, r.Estado,
            r.NumSucursales, r.NumCajas, r.Notas, r.Activo);
    }

    // Datos que dependen de un prospecto ya guardado (bitácora y oportunidades).

    /// <summary>
    /// Lee lo que depende del prospecto ya guardado: su etapa visible, el cliente ligado, las
    /// oportunidades y la bitácora.
    /// </summary>
    private DependientesFicha LeerDependientes()
    {
        // Requires _registro to be set and is only called when _id > 0; the ! operators rely on
        // that.
        var contexto = CrmContexto.Actual();
        // Returns the stage to show and, through the out flag, whether the prospect has
        // opportunities; that flag later decides who may move the stage.
        var etapa = CrmService.EtapaVisible(_id, _registro!.IdEtapa, out var tieneOportunidades);
        // A client name is looked up only when IdCliente is above 0. When the lookup returns null,
        // the id is shown instead; client 42 gives "#42".
        var nombreCliente = _registro.IdCliente is > 0 and var idCliente ? CrmService.NombreCliente(idCliente) ?? "#" + idCliente : null;
        // All reads are gathered into one record, and the clock is read once, so the chips and the
        // row colours all judge against the same instant.
        return new DependientesFicha(etapa, tieneOportunidades, nombreCliente, CrmService.DiasAlerta(),
            CrmService.Etapas(), CrmService.OportunidadesDe(_id, contexto), CrmService.InteraccionesDe(_id, contexto),
            HorarioSistema.Ahora());
    }

    private void MostrarDependientes(DependientesFicha? d)
    {
        // New-prospect mode applies when either the dependents or the record are missing. The
        // tabs, actions, stage label and chips that need a saved prospect are disabled or hidden.
        var conDependientes = d is not null && _registro is not null;
        tabOportunidades.PageEnabled = conDependientes;
        tabInteracciones.PageEnabled = conDependientes;
        flowAcciones.Visible = conDependientes;
        lblEtapa.Visible = conDependientes;
        flowChips.Visible = conDependientes;
        if (!conDependientes)
        {
            Text = "Prospecto nuevo";
            lblNombre.Text = "Prospecto nuevo";
            lblContactoLinea.Text = "Capture sus datos y guárdelo; después podrá registrar sus oportunidades y lo que se hable con él.";
            // A new prospect can only be typed in, so the data tab is selected and Save becomes
            // the main button.
            tabs.SelectedTabPage = tabDatos;
            CrmUi.Principal(btnGuardar);
            return;
        }

        var registro = _registro!;
        // These three fields are read later by the cell painters and by the change-stage button,
        // so they must be set before the grids are bound below.
        _etapas = d!.Etapas;
        _ahora = d.Ahora;
        _tieneOportunidades = d.TieneOportunidades;
        // Once the prospect is saved, the main action moves from Save to registering an
        // interaction.
        CrmUi.Secundaria(btnGuardar);
        CrmUi.Principal(btnRegistrarInteraccion);

        Text = "Prospecto — " + registro.NombreComercial;
        lblNombre.Text = registro.NombreComercial ?? "";
        // Contact, phone and e-mail are kept only when not blank, trimmed and joined with a dot
        // separator. With only a phone "555 1234" the line is just that number; with none of the
        // three it reads "Sin datos de contacto".
        var linea = new[] { registro.ContactoPrincipal, registro.Telefono, registro.Correo }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToArray();
        lblContactoLinea.Text = linea.Length == 0 ? "Sin datos de contacto" : string.Join("   ·   ", linea);

        var (etapaFondo, etapaTrazo) = CrmUi.ColorEtapa(d.Etapa);
        CrmUi.Chip(lblEtapa, d.Etapa?.Nombre ?? "Sin etapa", etapaFondo, etapaTrazo);
        lblEtapa.Appearance.Font = Diseno.Tipo.CuerpoFuerte;
        lblEtapa.ToolTip = d.TieneOportunidades
            ? "La etapa la dan sus oportunidades: para moverla, pase una oportunidad a otra etapa."
            : "Sin oportunidades, la etapa se cambia con «Cambiar de etapa…».";

        // Takes the earliest "Próximo seguimiento" among rows whose Seguimiento is exactly
        // "Pendiente" (ordinal, case-sensitive). Rows with no date are dropped. Min over nullable
        // dates returns null when nothing is left, and that null is what ProximoSeguimiento
        // receives.
        var (proximoTexto, proximoSenal) = PresentacionCrm.ProximoSeguimiento(d.Interacciones.AsEnumerable()
            .Where(x => string.Equals(x["Seguimiento"] as string, "Pendiente", StringComparison.Ordinal))
            .Select(x => x["Próximo seguimiento"] as DateTime?).Where(f => f.HasValue).Min(), d.Ahora);
        CrmUi.Chip(lblChipSeguimiento, proximoTexto, proximoSenal);

        // Days without activity are counted from the last activity or the creation date up to
        // Ahora. A null stage counts as open, so a prospect with no stage can still raise the
        // inactivity alert.
        var dias = SeguimientoCrm.DiasSinActividad(registro.FechaUltimaActividad, registro.FechaAlta, d.Ahora);
        var abierto = d.Etapa is null || !EtapaCrm.EsCerrada(d.Etapa);
        var (actividadTexto, actividadSenal) = PresentacionCrm.Actividad(dias, SeguimientoCrm.Alerta(dias, d.Umbral, abierto));
        CrmUi.Chip(lblChipActividad, actividadTexto, actividadSenal);

        if (d.NombreCliente is not null)
            CrmUi.Chip(lblChipCliente, "Cliente: " + d.NombreCliente, SenalCrm.Informativa);
        else
            CrmUi.Chip(lblChipCliente, "Todavía no es cliente", SenalCrm.Ninguna);
        CrmUi.Chip(lblChipAlta, "Alta: " + FormatoFechaDocumento.SoloFecha(registro.FechaAlta), SenalCrm.Ninguna);

        // Convert is offered only while no client is linked, and the manual stage change only
        // while there are no opportunities.
        btnConvertir.Visible = d.NombreCliente is null;
        btnCambiarEtapa.Visible = !d.TieneOportunidades;

        MostrarOportunidades(d.Oportunidades);
        MostrarInteracciones(d.Interacciones);
    }

    private void MostrarOportunidades(DataTable dt)
    {
        // Binding a DataTable creates the columns from its fields. That is why every column lookup
        // below tolerates null instead of assuming the column exists.
        gridOportunidades.DataSource = dt;
        GridViewHelper.AplicarPresentacionColumnas(gridViewOportunidades);
        // The id columns are hidden, not removed. IdEtapa is still read by the cell painter and
        // IdOportunidad by the selection helpers.
        foreach (var campoId in new[] { "IdOportunidad", "IdEtapa" })
        {
            var ocultar = gridViewOportunidades.Columns[campoId];
            if (ocultar is not null) ocultar.Visible = false;
        }
        Formato(gridViewOportunidades, "Monto", "$#,##0.00");
        // The quoted literal appends text to the number, so 35 shows as "35 %"; the column caption
        // is also renamed to "Probabilidad".
        Formato(gridViewOportunidades, "Probabilidad %", "0' %'", "Probabilidad");
        Formato(gridViewOportunidades, "Cierre esperado", "dd/MM/yyyy");
        Formato(gridViewOportunidades, "Cierre real", "dd/MM/yyyy");
        gridViewOportunidades.BestFitColumns();
        // The tab title shows the row count only when there is at least one row, for example
        // "Oportunidades (3)".
        tabOportunidades.Text = dt.Rows.Count == 0 ? "Oportunidades" : $"Oportunidades ({dt.Rows.Count})";
    }

    private void MostrarInteracciones(DataTable dt)
    {
        gridInteracciones.DataSource = dt;
        GridViewHelper.AplicarPresentacionColumnas(gridViewInteracciones);
        var ocultar = gridViewInteracciones.Columns["IdInteraccion"];
        if (ocultar is not null) ocultar.Visible = false;
        Formato(gridViewInteracciones, "Fecha", "dd/MM/yyyy HH:mm");
        Formato(gridViewInteracciones, "Próximo seguimiento", "dd/MM/yyyy HH:mm");
        gridViewInteracciones.BestFitColumns();
        // Pending rows are counted with the same exact "Pendiente" test used by the chip and the
        // cell painter.
        var pendientes = dt.AsEnumerable().Count(x =>
            string.Equals(x["Seguimiento"] as string, "Pendiente", StringComparison.Ordinal));
        // Examples: 0 rows give the plain title; 4 rows with none pending give "(4)"; 5 rows with
        // 1 pending give "(5 · 1 pendiente)"; 2 pending give "pendientes".
        tabInteracciones.Text = dt.Rows.Count == 0 ? "Bitácora y seguimientos"
            : pendientes == 0 ? $"Bitácora y seguimientos ({dt.Rows.Count})"
            : $"Bitácora y seguimientos ({dt.Rows.Count} · {pendientes} pendiente{(pendientes == 1 ? "" : "s")})";
    }

    private static void Formato(GridView v, string campo, string formato, string? titulo = null)
    {
        // A missing column is skipped without error.
        var c = v.Columns[campo];
        if (c is null) return;
        // The format type is picked by prefix: strings starting with "dd" are treated as dates and
        // all others as numbers. Any new date format must start with "dd" to keep working.
        c.DisplayFormat.FormatType = formato.StartsWith("dd", StringComparison.Ordinal)
            ? DevExpress.Utils.FormatType.DateTime : DevExpress.Utils.FormatType.Numeric;
        c.DisplayFormat.FormatString = formato;
        if (titulo is not null) c.Caption = titulo;
    }

    /// <summary>
    /// La celda de la etapa se pinta del color de esa etapa en el embudo: el vendedor ubica la
    /// fila por color igual que en el tablero, sin comparar textos.
    /// </summary>
    private void gridViewOportunidades_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Only the Etapa cell is coloured. A handle with no DataRow behind it is skipped.
        if (e.Column.FieldName != "Etapa") return;
        if (gridViewOportunidades.GetDataRow(e.RowHandle) is not { } fila) return;
        // A missing or non-int IdEtapa becomes 0, and an id not found in _etapas leaves etapa
        // null. ColorEtapa then gets null, the same case as a prospect with no stage.
        _etapas.TryGetValue(fila["IdEtapa"] as int? ?? 0, out var etapa);
        var (fondo, trazo) = CrmUi.ColorEtapa(etapa);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = trazo;
    }

    private void gridViewInteracciones_RowCellStyle(object? sender, RowCellStyleEventArgs e)
    {
        // Only the Seguimiento cell of rows that are still "Pendiente" is coloured.
        if (e.Column.FieldName != "Seguimiento") return;
        if (gridViewInteracciones.GetDataRow(e.RowHandle) is not { } fila) return;
        if (!string.Equals(fila["Seguimiento"] as string, "Pendiente", StringComparison.Ordinal)) return;
        // Before the dependents have been read, _ahora is still MinValue, so the current clock is
        // used instead.
        var ahora = _ahora == DateTime.MinValue ? HorarioSistema.Ahora() : _ahora;
        var (_, senal) = PresentacionCrm.ProximoSeguimiento(fila["Próximo seguimiento"] as DateTime?, ahora);
        // When the signal has no colour, the cell keeps the grid's default look.
        if (CrmUi.ColorDe(senal) is not { } color) return;
        var (fondo, trazo) = ColorSemantico.Suave(color);
        e.Appearance.BackColor = fondo;
        e.Appearance.ForeColor = trazo;
    }

    /// <summary>Tras un cambio: refresca etapa, chips y los dos grids.</summary>
    private void RecargarTrasMover()
    {
        // Runs after every change. It rereads the prospect first because a move, a link or a
        // logged interaction can change its stage, client or last activity, and LeerDependientes
        // reads those from _registro.
        CrmUi.Intentar(this, "Prospecto", () =>
        {
            // A null reread keeps the previous record. The editors are not repainted and the
            // fingerprint is not retaken, so text the user has typed but not saved survives a
            // reload.
            _registro = CrmService.LeerProspecto(_id, CrmContexto.Actual()) ?? _registro;
            MostrarDependientes(_id > 0 ? LeerDependientes() : null);
        });
    }

    // --- Guardar / validar ---------------------------------------------------

    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

    /// <summary>Valida, pregunta por dudosos y guarda. true si terminó bien.</summary>
    private bool Guardar()
    {
        // Order matters: read the editors once, clear old error marks, validate, ask about
        // duplicates, then save. Each step can stop the save and return false.
        var borrador = Leer();
        LimpiarErrores();
        // ProspectoCrm.Revisar checks the plain data form of the draft. Any finding stops the save
        // before the database is touched.
        var hallazgos = ProspectoCrm.Revisar(borrador.ADatos());
        if (hallazgos.Count > 0)
        {
            tabs.SelectedTabPage = tabDatos;
            foreach (var h in hallazgos)
            {
                var editor = EditorDe(h.Campo);
                // A field with no editor in EditorDe still appears in the message but gets no red
                // mark.
                if (editor is not null) editor.ErrorText = h.Motivo;
            }
            XtraMessageBox.Show(this, ProspectoCrm.Redactar(hallazgos), "Revise la ficha",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Focus goes to the editor of the first finding, if it has one.
            EditorDe(hallazgos[0].Campo)?.Focus();
            return false;
        }

        // Possible duplicates only ask, with No as the default button; any answer other than Yes
        // cancels the save.
        IReadOnlyList<ProspectoCrm.Coincidencia> dups = BuscarDuplicados(borrador);
        if (dups.Count > 0 && XtraMessageBox.Show(this, ProspectoCrm.Explicar(dups, 5) + "\n\n¿Lo guarda de todos modos?",
                "Podría estar repetido", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;

        if (!CrmUi.Intentar(this, "Guardar prospecto", () =>
            {
                // El id del prospecto recién creado se recuerda aquí: un segundo «Guardar»
                // actualiza el mismo prospecto en vez de crear otro.
                _id = CrmService.GuardarProspecto(borrador, CrmContexto.Actual());
                // Rereads what was stored and falls back to the draft when the reread returns
                // null.
                _registro = CrmService.LeerProspecto(_id, CrmContexto.Actual()) ?? borrador;
            })) return false;

        // Repaints the editors from the stored record and retakes the fingerprint. The reload then
        // also moves a newly created prospect into the saved layout, because _id is now above 0.
        HuboCambios = true;
        Pintar(_registro!);
        _huella = Huella();
        RecargarTrasMover();
        return true;
    }

    /// <summary>
    /// Maps a validation field to the editor that shows it. Fields not listed, including ones whose
    /// editor exists such as the giro lookup, map to null and get no mark.
    /// </summary>
    private BaseEdit? EditorDe(ProspectoCrm.Campo c) => c switch
    {
        ProspectoCrm.Campo.NombreComercial => txtNombreComercial,
        ProspectoCrm.Campo.RazonSocial => txtRazonSocial,
        ProspectoCrm.Campo.Rfc => txtRfc,
        ProspectoCrm.Campo.Contacto => txtContacto,
        ProspectoCrm.Campo.Telefono => txtTelefono,
        ProspectoCrm.Campo.Correo => txtCorreo,
        ProspectoCrm.Campo.Origen => lueOrigen,
        ProspectoCrm.Campo.Vendedor => lueVendedor,
        ProspectoCrm.Campo.CodigoPostal => txtCodigoPostal,
        ProspectoCrm.Campo.Sucursales => spnSucursales,
        ProspectoCrm.Campo.Cajas => spnCajas,
        _ => null
    };

    private void LimpiarErrores()
    {
        // Walks every value of the enum and clears the error text on each editor EditorDe returns.
        foreach (ProspectoCrm.Campo c in Enum.GetValues<ProspectoCrm.Campo>())
            if (EditorDe(c) is { } editor) editor.ErrorText = "";
    }

    /// <summary>
    /// Posibles repetidos del prospecto (RFC, teléfono o correo). Se evalúa al capturar y al
    /// guardar; el aviso solo pregunta, nunca bloquea (el vendedor decide).
    /// </summary>
    private IReadOnlyList<ProspectoCrm.Coincidencia> BuscarDuplicados(ProspectoRegistro r)
    {
        // Starts with an empty list. If the search fails inside Intentar, the empty list is
        // returned and saving goes on without a duplicate warning.
        IReadOnlyList<ProspectoCrm.Coincidencia> dups = Array.Empty<ProspectoCrm.Coincidencia>();
        CrmUi.Intentar(this, "Buscar repetidos", () =>
            dups = CrmService.Duplicados(r.Rfc, r.Telefono, r.Correo, _id > 0 ? _id : null));
        return dups;
    }

    /// <summary>
    /// Al salir del RFC, del teléfono o del correo se muestra la franja de posibles repetidos.
    /// </summary>
    private void txtContactoDuplicable_Leave(object? sender, EventArgs e)
    {
        // Does nothing before a successful load. After it, the strip is shown with the matches or
        // hidden and emptied when there are none.
        if (_registro is null) return;
        var dups = BuscarDuplicados(Leer());
        lblDuplicados.Visible = dups.Count > 0;
        lblDuplicados.Text = dups.Count > 0 ? ProspectoCrm.Explicar(dups, 5) : "";
    }

    // --- Pestaña Oportunidades -------------------------------------------------

    /// <summary>Id de la oportunidad del renglón seleccionado, o null.</summary>
    private int? IdOportunidadSeleccionada()
        => gridViewOportunidades.GetFocusedDataRow()?["IdOportunidad"] is int id ? id : null;

    /// <summary>
    /// Returns the focused opportunity's id. When there is none, it shows a message that depends on
    /// whether the grid is empty or just has no row selected, and returns null.
    /// </summary>
    private int? OportunidadElegida(string accion)
    {
        if (IdOportunidadSeleccionada() is { } id) return id;
        XtraMessageBox.Show(this, gridViewOportunidades.RowCount == 0
                ? "Este prospecto todavía no tiene oportunidades. Regístrela con «Nueva oportunidad…»."
                : "Elija primero la oportunidad en la lista.",
            accion, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    /// <summary>
    /// The new opportunity takes the seller chosen in the lookup now, falling back to the record's
    /// seller when the lookup is empty.
    /// </summary>
    private void btnNuevaOportunidad_Click(object? sender, EventArgs e)
        => EditarOportunidad(new OportunidadRegistro
        {
            IdProspecto = _id,
            IdVendedor = CrmUi.Valor(lueVendedor) ?? _registro?.IdVendedor
        });

    private void btnEditarOportunidad_Click(object? sender, EventArgs e) => EditarSeleccionada();

    private void gridViewOportunidades_DoubleClick(object? sender, EventArgs e)
    {
        // Acts only when a row is focused, so a double click on empty space does not raise the
        // "choose an opportunity" message.
        if (IdOportunidadSeleccionada() is not null) EditarSeleccionada();
    }

    /// <summary>
    /// The opportunity is read fresh from the service rather than from the grid row. A null read
    /// does nothing.
    /// </summary>
    private void EditarSeleccionada()
    {
        if (OportunidadElegida("Corregir oportunidad") is not { } id) return;
        OportunidadRegistro? o = null;
        if (!CrmUi.Intentar(this, "Oportunidad", () => o = CrmService.LeerOportunidad(id, CrmContexto.Actual()))) return;
        if (o is not null) EditarOportunidad(o);
    }

    /// <summary>
    /// Opens the modal editor; it is disposed on return by using. Only OK counts as a change and
    /// triggers the reload on the opportunities tab.
    /// </summary>
    private void EditarOportunidad(OportunidadRegistro o)
    {
        using var f = new FrmCrmOportunidad();
        f.Preparar(o, txtNombreComercial.Text);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        HuboCambios = true;
        tabs.SelectedTabPage = tabOportunidades;
        RecargarTrasMover();
    }

    /// <summary>
    /// The opportunity, all stages and the loss reasons are read in one Intentar call. A failed
    /// read, or an opportunity that comes back null, stops before the dialog opens.
    /// </summary>
    private void btnMoverOportunidad_Click(object? sender, EventArgs e)
    {
        if (OportunidadElegida("Pasar a otra etapa") is not { } id) return;
        OportunidadRegistro? o = null;
        var etapas = new Dictionary<int, EtapaDef>();
        var motivos = new List<CrmOpcion>();
        if (!CrmUi.Intentar(this, "Pasar a otra etapa", () =>
            {
                o = CrmService.LeerOportunidad(id, CrmContexto.Actual());
                etapas = CrmService.Etapas();
                motivos = CrmService.Opciones(CrmService.Catalogo.MotivosPerdida);
            }) || o is null)
            return;

        using var f = new FrmCrmMoverEtapa();
        f.Preparar($"Pasar «{o.Descripcion}» a otra etapa", etapas.Values, o.IdEtapa, motivos, true, false);
        // Cancel, or OK with no stage chosen, leaves the opportunity where it was.
        if (f.ShowDialog(this) != DialogResult.OK || f.IdEtapa is not { } destino) return;
        Mover(id, destino, f.IdMotivo, f.Nota);
    }

    /// <summary>
    /// Asks the service to move the opportunity and acts on the outcome: a missing client, a
    /// refusal or success.
    /// </summary>
    private void Mover(int idOportunidad, int destino, int? motivo, string? nota)
    {
        EtapaCrm.Movimiento? mov = null;
        if (!CrmUi.Intentar(this, "Pasar a otra etapa", () =>
                mov = CrmService.MoverOportunidad(idOportunidad, destino, motivo, nota, CrmContexto.Actual())))
            return;

        // mov is set whenever Intentar returned true. FaltaCliente offers to convert now; if the
        // conversion succeeds, the same move is tried again by calling Mover recursively. Each
        // retry asks again, so the loop ends when the user declines or the conversion fails.
        if (mov!.Resultado == EtapaCrm.Resultado.FaltaCliente)
        {
            if (XtraMessageBox.Show(this, mov.Motivo + "\n\n¿Lo convierte en cliente ahora?", "Ganar la venta",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && Convertir())
                Mover(idOportunidad, destino, motivo, nota);
            return;
        }
        // Any other refused move only shows the service's reason, and nothing is reloaded.
        if (!mov.Procede)
        {
            XtraMessageBox.Show(this, mov.Motivo, "Pasar a otra etapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        HuboCambios = true;
        RecargarTrasMover();
    }

    private void btnHistorial_Click(object? sender, EventArgs e)
    {
        if (OportunidadElegida("Historial de etapas") is not { } id) return;
        DataTable? dt = null;
        // A failed read, or a null table, shows nothing. The dialog title uses the displayed
        // Descripción of the focused row.
        if (!CrmUi.Intentar(this, "Historial de etapas", () => dt = CrmService.HistorialDe(id)) || dt is null) return;

        using var f = new FrmCrmHistorial();
        f.Mostrar(dt, gridViewOportunidades.GetFocusedRowCellDisplayText("Descripción"));
        f.ShowDialog(this);
    }

    // --- Pestaña Bitácora y seguimientos ----------------------------------------

    private void btnRegistrarInteraccion_Click(object? sender, EventArgs e)
    {
        using var f = new FrmCrmInteraccion();
        // Passes the name as currently typed, which may differ from the saved one.
        f.Preparar(_id, txtNombreComercial.Text);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        HuboCambios = true;
        tabs.SelectedTabPage = tabInteracciones;
        RecargarTrasMover();
    }

    private void btnSeguimientoHecho_Click(object? sender, EventArgs e)
    {
        // Two checks come before calling the service: the focused row needs an int IdInteraccion,
        // and its Seguimiento must be exactly "Pendiente".
        if (gridViewInteracciones.GetFocusedDataRow()?["IdInteraccion"] is not int id)
        {
            XtraMessageBox.Show(this, "Elija primero el renglón de la bitácora que tiene el seguimiento pendiente.",
                "Seguimiento", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var fila = gridViewInteracciones.GetFocusedDataRow();
        if (!string.Equals(fila?["Seguimiento"] as string, "Pendiente", StringComparison.Ordinal))
        {
            XtraMessageBox.Show(this, "Ese renglón no tiene un seguimiento pendiente.",
                "Seguimiento", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!CrmUi.Intentar(this, "Seguimiento", () => CrmService.CompletarSeguimiento(id, CrmContexto.Actual()))) return;
        HuboCambios = true;
        RecargarTrasMover();
    }

    // --- Etapa y conversión ------------------------------------------------------

    private void btnCambiarEtapa_Click(object? sender, EventArgs e)
    {
        // The flag is checked again here as well as hiding the button, since the stage of a
        // prospect with opportunities comes from those opportunities.
        if (_registro is null) return;
        if (_tieneOportunidades)
        {
            XtraMessageBox.Show(this,
                "La etapa de este prospecto la dan sus oportunidades. Para moverlo, pase la oportunidad a otra etapa en la pestaña «Oportunidades».",
                "Cambiar de etapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var etapas = new Dictionary<int, EtapaDef>();
        if (!CrmUi.Intentar(this, "Cambiar de etapa", () => etapas = CrmService.Etapas())) return;
        using var f = new FrmCrmMoverEtapa();
        // The dialog gets every stage and the current one, with no loss reasons.
        f.Preparar($"Etapa de «{_registro.NombreComercial}»", etapas.Values, _registro.IdEtapa,
            Array.Empty<CrmOpcion>(), false, true);
        if (f.ShowDialog(this) != DialogResult.OK || f.IdEtapa is not { } destino) return;

        string? motivo = null;
        // The service returns a reason text when it refuses the change and null when the move
        // happened; only null leads to the reload.
        if (!CrmUi.Intentar(this, "Cambiar de etapa", () =>
                motivo = CrmService.MoverProspectoSinOportunidad(_id, destino, CrmContexto.Actual()))) return;
        if (motivo is not null)
        {
            XtraMessageBox.Show(this, motivo, "Cambiar de etapa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        HuboCambios = true;
        RecargarTrasMover();
    }

    private void btnConvertir_Click(object? sender, EventArgs e) => Convertir();

    /// <summary>
    /// Convierte el prospecto en cliente: alta rápida prellenada y, si se confirma, lo liga a
    /// ese cliente junto con sus cotizaciones sin vender. true si quedó ligado.
    /// </summary>
    private bool Convertir()
    {
        // Needs a saved prospect. An already linked one only shows the client and returns true, so
        // a pending Mover retry can go on.
        if (_registro is null || _id <= 0) return false;
        if (_registro.IdCliente is > 0 and var idCliente)
        {
            XtraMessageBox.Show(this, "Este prospecto ya es cliente: " + (CrmService.NombreCliente(idCliente) ?? "#" + idCliente) + ".",
                "Convertir en cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        // Unsaved edits must be saved first: any answer other than Yes, or a save that fails,
        // returns false. When Guardar succeeds it rereads _registro, so the prefill below uses the
        // stored data.
        if (Huella() != _huella && (XtraMessageBox.Show(this,
                    "Hay cambios sin guardar en la ficha. ¿Los guarda antes de convertirlo?",
                    "Convertir en cliente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes
                || !Guardar()))
            return false;

        // Lo que falte para facturar se avisa ANTES de abrir el alta, para que el vendedor
        // sepa qué completar en ella.
        var faltantes = ProspectoCrm.RevisarConversion(_registro.ADatos());
        // Missing billing data only produces a warning; the conversion goes on.
        if (faltantes.Count > 0)
            XtraMessageBox.Show(this,
                "Para facturarle después le va a faltar:\n\n" + ProspectoCrm.Redactar(faltantes)
                + "\n\nPuede completarlo en la ventana del cliente que se abre ahora.",
                "Convertir en cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // The quick client form is prefilled from the saved record, not from the editors.
        using var alta = new IxriZo.Clientes.AltaRapidaClienteFrm();
        alta.Prellenar(new IxriZo.Clientes.AltaRapidaClienteFrm.DatosPrellenado(
            _registro.NombreComercial, _registro.RazonSocial, _registro.Rfc, _registro.Telefono, _registro.Correo,
            _registro.CodigoPostal, _registro.Colonia, _registro.Municipio, _registro.Estado));
        // Anything other than OK with a positive client id counts as no client created.
        if (alta.ShowDialog(this) != DialogResult.OK || alta.ClienteId <= 0) return false;
        var nombreCliente = CrmService.NombreCliente(alta.ClienteId) ?? "#" + alta.ClienteId;
        // The link still needs its own confirmation. Declining leaves the new client unlinked and
        // returns false.
        if (XtraMessageBox.Show(this, $"¿Ligar el prospecto «{_registro.NombreComercial}» al cliente «{nombreCliente}»?\n\n" +
                "Sus cotizaciones que no se han vendido pasan a nombre de ese cliente.",
                "Convertir en cliente", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;

        // Only after LigarCliente succeeds is the form marked changed and reloaded, which hides
        // Convert and updates the client chip.
        if (!CrmUi.Intentar(this, "Convertir en cliente", () =>
                CrmService.LigarCliente(_id, alta.ClienteId, CrmContexto.Actual()))) return false;
        HuboCambios = true;
        RecargarTrasMover();
        return true;
    }

    // --- Cierre ------------------------------------------------------------------

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    private void FrmCrmProspecto_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // A failed load, or editors that match the last fingerprint, close without asking.
        if (_registro is null || Huella() == _huella) return;
        var r = XtraMessageBox.Show(this, "Hay cambios sin guardar. ¿Los guarda?", "Prospecto",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Cancel keeps the form open. Yes saves and keeps it open if the save fails. No closes and
        // drops the edits.
        if (r == DialogResult.Cancel || (r == DialogResult.Yes && !Guardar()))
            e.Cancel = true;
    }

    /// <summary>
    /// Lo que la ficha lee y pinta de un prospecto ya guardado, reunido en una sola lectura.
    /// </summary>
    internal sealed record DependientesFicha(
        EtapaDef? Etapa,
        bool TieneOportunidades,
        string? NombreCliente,
        int Umbral,
        Dictionary<int, EtapaDef> Etapas,
        DataTable Oportunidades,
        DataTable Interacciones,
        DateTime Ahora);

    // --- Diseño ------------------------------------------------------------------

    private IContainer? components = null;
    /// <summary>
    /// Controls built by InitializeComponent. The code above reads and writes them directly by
    /// name.
    /// </summary>
    private System.Windows.Forms.TableLayoutPanel tlpPrincipal;
    private PanelControl pnlEncabezado;
    private System.Windows.Forms.TableLayoutPanel tlpEncabezado;
    private LabelControl lblNombre;
    private LabelControl lblEtapa;
    private LabelControl lblContactoLinea;
    private System.Windows.Forms.FlowLayoutPanel flowChips;
    private LabelControl lblChipSeguimiento;
    private LabelControl lblChipActividad;
    private LabelControl lblChipCliente;
    private LabelControl lblChipAlta;
    private System.Windows.Forms.FlowLayoutPanel flowAcciones;
    private SimpleButton btnRegistrarInteraccion;
    private SimpleButton btnNuevaOportunidad;
    private SimpleButton btnCambiarEtapa;
    private SimpleButton btnConvertir;
    private DevExpress.XtraTab.XtraTabControl tabs;
    private DevExpress.XtraTab.XtraTabPage tabOportunidades;
    private DevExpress.XtraGrid.GridControl gridOportunidades;
    private GridView gridViewOportunidades;
    private System.Windows.Forms.FlowLayoutPanel flowOportunidades;
    private SimpleButton btnEditarOportunidad;
    private SimpleButton btnMoverOportunidad;
    private SimpleButton btnHistorial;
    private DevExpress.XtraTab.XtraTabPage tabInteracciones;
    private DevExpress.XtraGrid.GridControl gridInteracciones;
    private GridView gridViewInteracciones;
    private System.Windows.Forms.FlowLayoutPanel flowInteracciones;
    private SimpleButton btnSeguimientoHecho;
    private DevExpress.XtraTab.XtraTabPage tabDatos;
    private System.Windows.Forms.TableLayoutPanel tlpDatos;
    private LabelControl lblSecNegocio;
    private LabelControl lblNombreComercial;
    private TextEdit txtNombreComercial;
    private LabelControl lblRazonSocial;
    private TextEdit txtRazonSocial;
    private LabelControl lblRfc;
    private TextEdit txtRfc;
    private LabelControl lblGiro;
    private LookUpEdit lueGiro;
    private LabelControl lblSucursales;
    private SpinEdit spnSucursales;
    private LabelControl lblCajas;
    private SpinEdit spnCajas;
    private LabelControl lblSecContacto;
    private LabelControl lblContacto;
    private TextEdit txtContacto;
    private LabelControl lblTelefono;
    private TextEdit txtTelefono;
    private LabelControl lblCorreo;
    private TextEdit txtCorreo;
    private LabelControl lblSecDomicilio;
    private LabelControl lblCodigoPostal;
    private TextEdit txtCodigoPostal;
    private LabelControl lblColonia;
    private TextEdit txtColonia;
    private LabelControl lblMunicipio;
    private TextEdit txtMunicipio;
    private LabelControl lblEstado;
    private TextEdit txtEstado;
    private LabelControl lblSecComercial;
    private LabelControl lblOrigen;
    private LookUpEdit lueOrigen;
    private LabelControl lblVendedor;
    private LookUpEdit lueVendedor;
    private CheckEdit chkActivo;
    private LabelControl lblNotas;
    private MemoEdit memoNotas;
    /// <summary>
    /// Hidden at start; only the RFC, phone and e-mail leave handler shows it.
    /// </summary>
    private LabelControl lblDuplicados;
    private LabelControl lblObligatorios;
    private System.Windows.Forms.FlowLayoutPanel flowBotones;
    private SimpleButton btnCerrar;
    private SimpleButton btnGuardar;

    /// <summary>
    /// Releases the component container, if any, then the form's own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a four-row main table: header, action buttons, tabs that take the remaining height,
    /// and the bottom buttons. The data tab is a four-column grid with label and editor pairs, and
    /// its section titles span all columns. RFC, phone and e-mail have their Leave event hooked to
    /// the duplicate check. The spin editors are integer, nullable and capped at 9999.
    /// Opportunities is the tab selected here; for a new prospect MostrarDependientes switches to
    /// the data tab. Load and FormClosing are wired at the end.
    /// </summary>
    private void InitializeComponent()
    {
        tlpPrincipal = new System.Windows.Forms.TableLayoutPanel();
        pnlEncabezado = new PanelControl();
        tlpEncabezado = new System.Windows.Forms.TableLayoutPanel();
        lblNombre = new LabelControl();
        lblEtapa = new LabelControl();
        lblContactoLinea = new LabelControl();
        flowChips = new System.Windows.Forms.FlowLayoutPanel();
        lblChipSeguimiento = new LabelControl();
        lblChipActividad = new LabelControl();
        lblChipCliente = new LabelControl();
        lblChipAlta = new LabelControl();
        flowAcciones = new System.Windows.Forms.FlowLayoutPanel();
        btnRegistrarInteraccion = new SimpleButton();
        btnNuevaOportunidad = new SimpleButton();
        btnCambiarEtapa = new SimpleButton();
        btnConvertir = new SimpleButton();
        tabs = new DevExpress.XtraTab.XtraTabControl();
        tabOportunidades = new DevExpress.XtraTab.XtraTabPage();
        gridOportunidades = new DevExpress.XtraGrid.GridControl();
        gridViewOportunidades = new GridView();
        flowOportunidades = new System.Windows.Forms.FlowLayoutPanel();
        btnEditarOportunidad = new SimpleButton();
        btnMoverOportunidad = new SimpleButton();
        btnHistorial = new SimpleButton();
        tabInteracciones = new DevExpress.XtraTab.XtraTabPage();
        gridInteracciones = new DevExpress.XtraGrid.GridControl();
        gridViewInteracciones = new GridView();
        flowInteracciones = new System.Windows.Forms.FlowLayoutPanel();
        btnSeguimientoHecho = new SimpleButton();
        tabDatos = new DevExpress.XtraTab.XtraTabPage();
        tlpDatos = new System.Windows.Forms.TableLayoutPanel();
        lblSecNegocio = new LabelControl();
        lblNombreComercial = new LabelControl();
        txtNombreComercial = new TextEdit();
        lblRazonSocial = new LabelControl();
        txtRazonSocial = new TextEdit();
        lblRfc = new LabelControl();
        txtRfc = new TextEdit();
        lblGiro = new LabelControl();
        lueGiro = new LookUpEdit();
        lblSucursales = new LabelControl();
        spnSucursales = new SpinEdit();
        lblCajas = new LabelControl();
        spnCajas = new SpinEdit();
        lblSecContacto = new LabelControl();
        lblContacto = new LabelControl();
        txtContacto = new TextEdit();
        lblTelefono = new LabelControl();
        txtTelefono = new TextEdit();
        lblCorreo = new LabelControl();
        txtCorreo = new TextEdit();
        lblSecDomicilio = new LabelControl();
        lblCodigoPostal = new LabelControl();
        txtCodigoPostal = new TextEdit();
        lblColonia = new LabelControl();
        txtColonia = new TextEdit();
        lblMunicipio = new LabelControl();
        txtMunicipio = new TextEdit();
        lblEstado = new LabelControl();
        txtEstado = new TextEdit();
        lblSecComercial = new LabelControl();
        lblOrigen = new LabelControl();
        lueOrigen = new LookUpEdit();
        lblVendedor = new LabelControl();
        lueVendedor = new LookUpEdit();
        chkActivo = new CheckEdit();
        lblNotas = new LabelControl();
        memoNotas = new MemoEdit();
        lblDuplicados = new LabelControl();
        lblObligatorios = new LabelControl();
        flowBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        btnGuardar = new SimpleButton();
        tlpPrincipal.SuspendLayout();
        ((ISupportInitialize)pnlEncabezado).BeginInit();
        pnlEncabezado.SuspendLayout();
        tlpEncabezado.SuspendLayout();
        flowChips.SuspendLayout();
        flowAcciones.SuspendLayout();
        ((ISupportInitialize)tabs).BeginInit();
        tabs.SuspendLayout();
        tabOportunidades.SuspendLayout();
        ((ISupportInitialize)gridOportunidades).BeginInit();
        ((ISupportInitialize)gridViewOportunidades).BeginInit();
        flowOportunidades.SuspendLayout();
        tabInteracciones.SuspendLayout();
        ((ISupportInitialize)gridInteracciones).BeginInit();
        ((ISupportInitialize)gridViewInteracciones).BeginInit();
        flowInteracciones.SuspendLayout();
        tabDatos.SuspendLayout();
        tlpDatos.SuspendLayout();
        ((ISupportInitialize)txtNombreComercial.Properties).BeginInit();
        ((ISupportInitialize)txtRazonSocial.Properties).BeginInit();
        ((ISupportInitialize)txtRfc.Properties).BeginInit();
        ((ISupportInitialize)lueGiro.Properties).BeginInit();
        ((ISupportInitialize)spnSucursales.Properties).BeginInit();
        ((ISupportInitialize)spnCajas.Properties).BeginInit();
        ((ISupportInitialize)txtContacto.Properties).BeginInit();
        ((ISupportInitialize)txtTelefono.Properties).BeginInit();
        ((ISupportInitialize)txtCorreo.Properties).BeginInit();
        ((ISupportInitialize)txtCodigoPostal.Properties).BeginInit();
        ((ISupportInitialize)txtColonia.Properties).BeginInit();
        ((ISupportInitialize)txtMunicipio.Properties).BeginInit();
        ((ISupportInitialize)txtEstado.Properties).BeginInit();
        ((ISupportInitialize)lueOrigen.Properties).BeginInit();
        ((ISupportInitialize)lueVendedor.Properties).BeginInit();
        ((ISupportInitialize)chkActivo.Properties).BeginInit();
        ((ISupportInitialize)memoNotas.Properties).BeginInit();
        flowBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpPrincipal
        //
        tlpPrincipal.ColumnCount = 1;
        tlpPrincipal.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPrincipal.Controls.Add(pnlEncabezado, 0, 0);
        tlpPrincipal.Controls.Add(flowAcciones, 0, 1);
        tlpPrincipal.Controls.Add(tabs, 0, 2);
        tlpPrincipal.Controls.Add(flowBotones, 0, 3);
        tlpPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpPrincipal.Name = "tlpPrincipal";
        tlpPrincipal.RowCount = 4;
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpPrincipal.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpPrincipal.Size = new System.Drawing.Size(960, 640);
        tlpPrincipal.TabIndex = 0;
        //
        // pnlEncabezado
        //
        pnlEncabezado.AutoSize = true;
        pnlEncabezado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        pnlEncabezado.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
        pnlEncabezado.Controls.Add(tlpEncabezado);
        pnlEncabezado.Dock = System.Windows.Forms.DockStyle.Fill;
        pnlEncabezado.Margin = new System.Windows.Forms.Padding(0);
        pnlEncabezado.Name = "pnlEncabezado";
        pnlEncabezado.Padding = new System.Windows.Forms.Padding(16, 12, 16, 10);
        pnlEncabezado.TabIndex = 0;
        //
        // tlpEncabezado
        //
        tlpEncabezado.AutoSize = true;
        tlpEncabezado.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpEncabezado.ColumnCount = 2;
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpEncabezado.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEncabezado.Controls.Add(lblNombre, 0, 0);
        tlpEncabezado.Controls.Add(lblEtapa, 1, 0);
        tlpEncabezado.Controls.Add(lblContactoLinea, 0, 1);
        tlpEncabezado.Controls.Add(flowChips, 0, 2);
        tlpEncabezado.SetColumnSpan(lblContactoLinea, 2);
        tlpEncabezado.SetColumnSpan(flowChips, 2);
        tlpEncabezado.Dock = System.Windows.Forms.DockStyle.Top;
        tlpEncabezado.Name = "tlpEncabezado";
        tlpEncabezado.RowCount = 3;
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEncabezado.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpEncabezado.TabIndex = 0;
        //
        // lblNombre
        //
        lblNombre.Appearance.Options.UseTextOptions = true;
        lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblNombre.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblNombre.Dock = System.Windows.Forms.DockStyle.Fill;
        lblNombre.Margin = new System.Windows.Forms.Padding(0, 0, 12, 2);
        lblNombre.Name = "lblNombre";
        lblNombre.Text = "Prospecto nuevo";
        //
        // lblEtapa
        //
        lblEtapa.Anchor = System.Windows.Forms.AnchorStyles.Right;
        lblEtapa.Margin = new System.Windows.Forms.Padding(0, 0, 0, 2);
        lblEtapa.Name = "lblEtapa";
        lblEtapa.Padding = new System.Windows.Forms.Padding(10, 4, 10, 4);
        lblEtapa.Text = "Etapa";
        //
        // lblContactoLinea
        //
        lblContactoLinea.Appearance.Options.UseTextOptions = true;
        lblContactoLinea.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblContactoLinea.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblContactoLinea.Dock = System.Windows.Forms.DockStyle.Fill;
        lblContactoLinea.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        lblContactoLinea.Name = "lblContactoLinea";
        lblContactoLinea.Text = "Capture sus datos y guárdelo para registrar sus oportunidades y lo que se hable con él.";
        //
        // flowChips
        //
        flowChips.AutoSize = true;
        flowChips.Controls.Add(lblChipSeguimiento);
        flowChips.Controls.Add(lblChipActividad);
        flowChips.Controls.Add(lblChipCliente);
        flowChips.Controls.Add(lblChipAlta);
        flowChips.Dock = System.Windows.Forms.DockStyle.Fill;
        flowChips.Margin = new System.Windows.Forms.Padding(0);
        flowChips.Name = "flowChips";
        flowChips.TabIndex = 0;
        //
        // lblChipSeguimiento
        //
        lblChipSeguimiento.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        lblChipSeguimiento.Name = "lblChipSeguimiento";
        lblChipSeguimiento.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        lblChipSeguimiento.Text = "Seguimiento";
        //
        // lblChipActividad
        //
        lblChipActividad.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        lblChipActividad.Name = "lblChipActividad";
        lblChipActividad.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        lblChipActividad.Text = "Actividad";
        //
        // lblChipCliente
        //
        lblChipCliente.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
        lblChipCliente.Name = "lblChipCliente";
        lblChipCliente.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        lblChipCliente.Text = "Cliente";
        //
        // lblChipAlta
        //
        lblChipAlta.Margin = new System.Windows.Forms.Padding(0);
        lblChipAlta.Name = "lblChipAlta";
        lblChipAlta.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        lblChipAlta.Text = "Alta";
        //
        // flowAcciones
        //
        flowAcciones.AutoSize = true;
        flowAcciones.Controls.Add(btnRegistrarInteraccion);
        flowAcciones.Controls.Add(btnNuevaOportunidad);
        flowAcciones.Controls.Add(btnCambiarEtapa);
        flowAcciones.Controls.Add(btnConvertir);
        flowAcciones.Dock = System.Windows.Forms.DockStyle.Fill;
        flowAcciones.Margin = new System.Windows.Forms.Padding(0);
        flowAcciones.Name = "flowAcciones";
        flowAcciones.Padding = new System.Windows.Forms.Padding(12, 8, 12, 4);
        flowAcciones.TabIndex = 1;
        //
        // btnRegistrarInteraccion
        //
        btnRegistrarInteraccion.Name = "btnRegistrarInteraccion";
        btnRegistrarInteraccion.Size = new System.Drawing.Size(180, 30);
        btnRegistrarInteraccion.TabIndex = 0;
        btnRegistrarInteraccion.Text = "Registrar interacción…";
        btnRegistrarInteraccion.Click += btnRegistrarInteraccion_Click;
        //
        // btnNuevaOportunidad
        //
        btnNuevaOportunidad.Name = "btnNuevaOportunidad";
        btnNuevaOportunidad.Size = new System.Drawing.Size(150, 30);
        btnNuevaOportunidad.TabIndex = 1;
        btnNuevaOportunidad.Text = "Nueva oportunidad…";
        btnNuevaOportunidad.Click += btnNuevaOportunidad_Click;
        //
        // btnCambiarEtapa
        //
        btnCambiarEtapa.Name = "btnCambiarEtapa";
        btnCambiarEtapa.Size = new System.Drawing.Size(150, 30);
        btnCambiarEtapa.TabIndex = 2;
        btnCambiarEtapa.Text = "Cambiar de etapa…";
        btnCambiarEtapa.Click += btnCambiarEtapa_Click;
        //
        // btnConvertir
        //
        btnConvertir.Name = "btnConvertir";
        btnConvertir.Size = new System.Drawing.Size(170, 30);
        btnConvertir.TabIndex = 3;
        btnConvertir.Text = "Convertir en cliente…";
        btnConvertir.Click += btnConvertir_Click;
        //
        // tabs
        //
        tabs.Dock = System.Windows.Forms.DockStyle.Fill;
        tabs.Margin = new System.Windows.Forms.Padding(12, 4, 12, 4);
        tabs.Name = "tabs";
        tabs.SelectedTabPage = tabOportunidades;
        tabs.TabIndex = 2;
        tabs.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tabOportunidades, tabInteracciones, tabDatos });
        //
        // tabOportunidades
        //
        tabOportunidades.Controls.Add(gridOportunidades);
        tabOportunidades.Controls.Add(flowOportunidades);
        tabOportunidades.Name = "tabOportunidades";
        tabOportunidades.Text = "Oportunidades";
        //
        // gridOportunidades
        //
        gridOportunidades.Dock = System.Windows.Forms.DockStyle.Fill;
        gridOportunidades.MainView = gridViewOportunidades;
        gridOportunidades.Name = "gridOportunidades";
        gridOportunidades.TabIndex = 1;
        gridOportunidades.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewOportunidades });
        //
        // gridViewOportunidades
        //
        gridViewOportunidades.GridControl = gridOportunidades;
        gridViewOportunidades.Name = "gridViewOportunidades";
        gridViewOportunidades.OptionsBehavior.Editable = false;
        gridViewOportunidades.OptionsView.ShowGroupPanel = false;
        gridViewOportunidades.OptionsView.ShowIndicator = false;
        gridViewOportunidades.DoubleClick += gridViewOportunidades_DoubleClick;
        //
        // flowOportunidades
        //
        flowOportunidades.AutoSize = true;
        flowOportunidades.Controls.Add(btnEditarOportunidad);
        flowOportunidades.Controls.Add(btnMoverOportunidad);
        flowOportunidades.Controls.Add(btnHistorial);
        flowOportunidades.Dock = System.Windows.Forms.DockStyle.Top;
        flowOportunidades.Name = "flowOportunidades";
        flowOportunidades.Padding = new System.Windows.Forms.Padding(4);
        flowOportunidades.TabIndex = 0;
        //
        // btnEditarOportunidad
        //
        btnEditarOportunidad.Name = "btnEditarOportunidad";
        btnEditarOportunidad.Size = new System.Drawing.Size(110, 28);
        btnEditarOportunidad.TabIndex = 0;
        btnEditarOportunidad.Text = "Corregir…";
        btnEditarOportunidad.Click += btnEditarOportunidad_Click;
        //
        // btnMoverOportunidad
        //
        btnMoverOportunidad.Name = "btnMoverOportunidad";
        btnMoverOportunidad.Size = new System.Drawing.Size(150, 28);
        btnMoverOportunidad.TabIndex = 1;
        btnMoverOportunidad.Text = "Pasar a otra etapa…";
        btnMoverOportunidad.Click += btnMoverOportunidad_Click;
        //
        // btnHistorial
        //
        btnHistorial.Name = "btnHistorial";
        btnHistorial.Size = new System.Drawing.Size(150, 28);
        btnHistorial.TabIndex = 2;
        btnHistorial.Text = "Historial de etapas";
        btnHistorial.Click += btnHistorial_Click;
        //
        // tabInteracciones
        //
        tabInteracciones.Controls.Add(gridInteracciones);
        tabInteracciones.Controls.Add(flowInteracciones);
        tabInteracciones.Name = "tabInteracciones";
        tabInteracciones.Text = "Bitácora y seguimientos";
        //
        // gridInteracciones
        //
        gridInteracciones.Dock = System.Windows.Forms.DockStyle.Fill;
        gridInteracciones.MainView = gridViewInteracciones;
        gridInteracciones.Name = "gridInteracciones";
        gridInteracciones.TabIndex = 1;
        gridInteracciones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewInteracciones });
        //
        // gridViewInteracciones
        //
        gridViewInteracciones.GridControl = gridInteracciones;
        gridViewInteracciones.Name = "gridViewInteracciones";
        gridViewInteracciones.OptionsBehavior.Editable = false;
        gridViewInteracciones.OptionsView.ShowGroupPanel = false;
        gridViewInteracciones.OptionsView.ShowIndicator = false;
        //
        // flowInteracciones
        //
        flowInteracciones.AutoSize = true;
        flowInteracciones.Controls.Add(btnSeguimientoHecho);
        flowInteracciones.Dock = System.Windows.Forms.DockStyle.Top;
        flowInteracciones.Name = "flowInteracciones";
        flowInteracciones.Padding = new System.Windows.Forms.Padding(4);
        flowInteracciones.TabIndex = 0;
        //
        // btnSeguimientoHecho
        //
        btnSeguimientoHecho.Name = "btnSeguimientoHecho";
        btnSeguimientoHecho.Size = new System.Drawing.Size(200, 28);
        btnSeguimientoHecho.TabIndex = 0;
        btnSeguimientoHecho.Text = "Dar el seguimiento por hecho";
        btnSeguimientoHecho.Click += btnSeguimientoHecho_Click;
        //
        // tabDatos
        //
        tabDatos.AutoScroll = true;
        tabDatos.Controls.Add(tlpDatos);
        tabDatos.Name = "tabDatos";
        tabDatos.Padding = new System.Windows.Forms.Padding(8, 4, 8, 8);
        tabDatos.Text = "Datos del prospecto";
        //
        // tlpDatos
        //
        tlpDatos.AutoSize = true;
        tlpDatos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpDatos.ColumnCount = 4;
        tlpDatos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpDatos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpDatos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpDatos.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        tlpDatos.Controls.Add(lblSecNegocio, 0, 0);
        tlpDatos.Controls.Add(lblNombreComercial, 0, 1);
        tlpDatos.Controls.Add(txtNombreComercial, 1, 1);
        tlpDatos.Controls.Add(lblRazonSocial, 2, 1);
        tlpDatos.Controls.Add(txtRazonSocial, 3, 1);
        tlpDatos.Controls.Add(lblRfc, 0, 2);
        tlpDatos.Controls.Add(txtRfc, 1, 2);
        tlpDatos.Controls.Add(lblGiro, 2, 2);
        tlpDatos.Controls.Add(lueGiro, 3, 2);
        tlpDatos.Controls.Add(lblSucursales, 0, 3);
        tlpDatos.Controls.Add(spnSucursales, 1, 3);
        tlpDatos.Controls.Add(lblCajas, 2, 3);
        tlpDatos.Controls.Add(spnCajas, 3, 3);
        tlpDatos.Controls.Add(lblSecContacto, 0, 4);
        tlpDatos.Controls.Add(lblContacto, 0, 5);
        tlpDatos.Controls.Add(txtContacto, 1, 5);
        tlpDatos.Controls.Add(lblTelefono, 2, 5);
        tlpDatos.Controls.Add(txtTelefono, 3, 5);
        tlpDatos.Controls.Add(lblCorreo, 0, 6);
        tlpDatos.Controls.Add(txtCorreo, 1, 6);
        tlpDatos.Controls.Add(lblSecDomicilio, 0, 7);
        tlpDatos.Controls.Add(lblCodigoPostal, 0, 8);
        tlpDatos.Controls.Add(txtCodigoPostal, 1, 8);
        tlpDatos.Controls.Add(lblColonia, 2, 8);
        tlpDatos.Controls.Add(txtColonia, 3, 8);
        tlpDatos.Controls.Add(lblMunicipio, 0, 9);
        tlpDatos.Controls.Add(txtMunicipio, 1, 9);
        tlpDatos.Controls.Add(lblEstado, 2, 9);
        tlpDatos.Controls.Add(txtEstado, 3, 9);
        tlpDatos.Controls.Add(lblSecComercial, 0, 10);
        tlpDatos.Controls.Add(lblOrigen, 0, 11);
        tlpDatos.Controls.Add(lueOrigen, 1, 11);
        tlpDatos.Controls.Add(lblVendedor, 2, 11);
        tlpDatos.Controls.Add(lueVendedor, 3, 11);
        tlpDatos.Controls.Add(chkActivo, 1, 12);
        tlpDatos.Controls.Add(lblNotas, 0, 13);
        tlpDatos.Controls.Add(memoNotas, 1, 13);
        tlpDatos.Controls.Add(lblDuplicados, 0, 14);
        tlpDatos.Controls.Add(lblObligatorios, 0, 15);
        tlpDatos.SetColumnSpan(lblSecNegocio, 4);
        tlpDatos.SetColumnSpan(lblSecContacto, 4);
        tlpDatos.SetColumnSpan(lblSecDomicilio, 4);
        tlpDatos.SetColumnSpan(lblSecComercial, 4);
        tlpDatos.SetColumnSpan(chkActivo, 3);
        tlpDatos.SetColumnSpan(memoNotas, 3);
        tlpDatos.SetColumnSpan(lblDuplicados, 4);
        tlpDatos.SetColumnSpan(lblObligatorios, 4);
        tlpDatos.Dock = System.Windows.Forms.DockStyle.Top;
        tlpDatos.Name = "tlpDatos";
        tlpDatos.RowCount = 16;
        for (var renglon = 0; renglon < 16; renglon++)
            tlpDatos.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpDatos.TabIndex = 0;
        //
        // Secciones
        //
        lblSecNegocio.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
        lblSecNegocio.Name = "lblSecNegocio";
        lblSecNegocio.Text = "Negocio";
        lblSecContacto.Margin = new System.Windows.Forms.Padding(3, 10, 3, 2);
        lblSecContacto.Name = "lblSecContacto";
        lblSecContacto.Text = "Contacto";
        lblSecDomicilio.Margin = new System.Windows.Forms.Padding(3, 10, 3, 2);
        lblSecDomicilio.Name = "lblSecDomicilio";
        lblSecDomicilio.Text = "Domicilio";
        lblSecComercial.Margin = new System.Windows.Forms.Padding(3, 10, 3, 2);
        lblSecComercial.Name = "lblSecComercial";
        lblSecComercial.Text = "Atención comercial";
        //
        // Etiquetas de los campos
        //
        lblNombreComercial.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblNombreComercial.Name = "lblNombreComercial";
        lblNombreComercial.Text = "Nombre comercial *";
        lblRazonSocial.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRazonSocial.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblRazonSocial.Name = "lblRazonSocial";
        lblRazonSocial.Text = "Razón social";
        lblRfc.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRfc.Name = "lblRfc";
        lblRfc.Text = "RFC";
        lblGiro.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblGiro.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblGiro.Name = "lblGiro";
        lblGiro.Text = "Giro";
        lblSucursales.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblSucursales.Name = "lblSucursales";
        lblSucursales.Text = "Número de sucursales";
        lblCajas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCajas.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblCajas.Name = "lblCajas";
        lblCajas.Text = "Número de cajas";
        lblContacto.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblContacto.Name = "lblContacto";
        lblContacto.Text = "Persona de contacto *";
        lblTelefono.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblTelefono.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblTelefono.Name = "lblTelefono";
        lblTelefono.Text = "Teléfono";
        lblCorreo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCorreo.Name = "lblCorreo";
        lblCorreo.Text = "Correo";
        lblCodigoPostal.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblCodigoPostal.Name = "lblCodigoPostal";
        lblCodigoPostal.Text = "Código postal";
        lblColonia.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblColonia.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblColonia.Name = "lblColonia";
        lblColonia.Text = "Colonia";
        lblMunicipio.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblMunicipio.Name = "lblMunicipio";
        lblMunicipio.Text = "Municipio";
        lblEstado.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblEstado.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblEstado.Name = "lblEstado";
        lblEstado.Text = "Estado";
        lblOrigen.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblOrigen.Name = "lblOrigen";
        lblOrigen.Text = "Cómo llegó *";
        lblVendedor.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblVendedor.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
        lblVendedor.Name = "lblVendedor";
        lblVendedor.Text = "Vendedor *";
        lblNotas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblNotas.Name = "lblNotas";
        lblNotas.Text = "Notas";
        //
        // txtNombreComercial
        //
        txtNombreComercial.Dock = System.Windows.Forms.DockStyle.Fill;
        txtNombreComercial.Name = "txtNombreComercial";
        txtNombreComercial.Properties.MaxLength = 150;
        txtNombreComercial.TabIndex = 1;
        //
        // txtRazonSocial
        //
        txtRazonSocial.Dock = System.Windows.Forms.DockStyle.Fill;
        txtRazonSocial.Name = "txtRazonSocial";
        txtRazonSocial.Properties.MaxLength = 200;
        txtRazonSocial.TabIndex = 2;
        //
        // txtRfc
        //
        txtRfc.Dock = System.Windows.Forms.DockStyle.Fill;
        txtRfc.Name = "txtRfc";
        txtRfc.Properties.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
        txtRfc.Properties.MaxLength = 13;
        txtRfc.TabIndex = 3;
        txtRfc.Leave += txtContactoDuplicable_Leave;
        //
        // lueGiro
        //
        lueGiro.Dock = System.Windows.Forms.DockStyle.Fill;
        lueGiro.Name = "lueGiro";
        lueGiro.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lueGiro.TabIndex = 4;
        //
        // spnSucursales
        //
        spnSucursales.Dock = System.Windows.Forms.DockStyle.Fill;
        spnSucursales.Name = "spnSucursales";
        spnSucursales.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
        spnSucursales.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        spnSucursales.Properties.IsFloatValue = false;
        spnSucursales.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
        spnSucursales.Properties.NullText = "";
        spnSucursales.TabIndex = 5;
        //
        // spnCajas
        //
        spnCajas.Dock = System.Windows.Forms.DockStyle.Fill;
        spnCajas.Name = "spnCajas";
        spnCajas.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
        spnCajas.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        spnCajas.Properties.IsFloatValue = false;
        spnCajas.Properties.MaxValue = new decimal(new int[] { 9999, 0, 0, 0 });
        spnCajas.Properties.NullText = "";
        spnCajas.TabIndex = 6;
        //
        // txtContacto
        //
        txtContacto.Dock = System.Windows.Forms.DockStyle.Fill;
        txtContacto.Name = "txtContacto";
        txtContacto.Properties.MaxLength = 150;
        txtContacto.TabIndex = 7;
        //
        // txtTelefono
        //
        txtTelefono.Dock = System.Windows.Forms.DockStyle.Fill;
        txtTelefono.Name = "txtTelefono";
        txtTelefono.Properties.MaxLength = 30;
        txtTelefono.TabIndex = 8;
        txtTelefono.Leave += txtContactoDuplicable_Leave;
        //
        // txtCorreo
        //
        txtCorreo.Dock = System.Windows.Forms.DockStyle.Fill;
        txtCorreo.Name = "txtCorreo";
        txtCorreo.Properties.MaxLength = 150;
        txtCorreo.TabIndex = 9;
        txtCorreo.Leave += txtContactoDuplicable_Leave;
        //
        // txtCodigoPostal
        //
        txtCodigoPostal.Dock = System.Windows.Forms.DockStyle.Fill;
        txtCodigoPostal.Name = "txtCodigoPostal";
        txtCodigoPostal.Properties.MaxLength = 5;
        txtCodigoPostal.TabIndex = 10;
        //
        // txtColonia
        //
        txtColonia.Dock = System.Windows.Forms.DockStyle.Fill;
        txtColonia.Name = "txtColonia";
        txtColonia.Properties.MaxLength = 150;
        txtColonia.TabIndex = 11;
        //
        // txtMunicipio
        //
        txtMunicipio.Dock = System.Windows.Forms.DockStyle.Fill;
        txtMunicipio.Name = "txtMunicipio";
        txtMunicipio.Properties.MaxLength = 150;
        txtMunicipio.TabIndex = 12;
        //
        // txtEstado
        //
        txtEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        txtEstado.Name = "txtEstado";
        txtEstado.Properties.MaxLength = 100;
        txtEstado.TabIndex = 13;
        //
        // lueOrigen
        //
        lueOrigen.Dock = System.Windows.Forms.DockStyle.Fill;
        lueOrigen.Name = "lueOrigen";
        lueOrigen.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lueOrigen.TabIndex = 14;
        //
        // lueVendedor
        //
        lueVendedor.Dock = System.Windows.Forms.DockStyle.Fill;
        lueVendedor.Name = "lueVendedor";
        lueVendedor.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
        {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
        });
        lueVendedor.TabIndex = 15;
        //
        // chkActivo
        //
        chkActivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        chkActivo.Name = "chkActivo";
        chkActivo.Properties.Caption = "Activo (desmarcado deja de enseñarse en la lista y en el embudo)";
        chkActivo.Size = new System.Drawing.Size(400, 20);
        chkActivo.TabIndex = 16;
        //
        // memoNotas
        //
        memoNotas.Dock = System.Windows.Forms.DockStyle.Fill;
        memoNotas.Name = "memoNotas";
        memoNotas.Size = new System.Drawing.Size(400, 48);
        memoNotas.TabIndex = 17;
        //
        // lblDuplicados
        //
        lblDuplicados.Appearance.Options.UseTextOptions = true;
        lblDuplicados.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblDuplicados.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblDuplicados.Dock = System.Windows.Forms.DockStyle.Fill;
        lblDuplicados.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        lblDuplicados.Name = "lblDuplicados";
        lblDuplicados.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        lblDuplicados.TabIndex = 18;
        lblDuplicados.Visible = false;
        //
        // lblObligatorios
        //
        lblObligatorios.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        lblObligatorios.Name = "lblObligatorios";
        lblObligatorios.Text = "Los datos marcados con * son obligatorios.";
        //
        // flowBotones
        //
        flowBotones.AutoSize = true;
        flowBotones.Controls.Add(btnCerrar);
        flowBotones.Controls.Add(btnGuardar);
        flowBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        flowBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flowBotones.Margin = new System.Windows.Forms.Padding(0);
        flowBotones.Name = "flowBotones";
        flowBotones.Padding = new System.Windows.Forms.Padding(12, 4, 12, 10);
        flowBotones.TabIndex = 3;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(100, 30);
        btnCerrar.TabIndex = 1;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += btnCerrar_Click;
        //
        // btnGuardar
        //
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(120, 30);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;
        //
        // FrmCrmProspecto
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(960, 640);
        Controls.Add(tlpPrincipal);
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(720, 540);
        Name = "FrmCrmProspecto";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Prospecto";
        FormClosing += FrmCrmProspecto_FormClosing;
        Load += FrmCrmProspecto_Load;
        tlpPrincipal.ResumeLayout(false);
        tlpPrincipal.PerformLayout();
        tlpEncabezado.ResumeLayout(false);
        tlpEncabezado.PerformLayout();
        flowChips.ResumeLayout(false);
        flowChips.PerformLayout();
        ((ISupportInitialize)pnlEncabezado).EndInit();
        pnlEncabezado.ResumeLayout(false);
        pnlEncabezado.PerformLayout();
        flowAcciones.ResumeLayout(false);
        ((ISupportInitialize)txtNombreComercial.Properties).EndInit();
        ((ISupportInitialize)txtRazonSocial.Properties).EndInit();
        ((ISupportInitialize)txtRfc.Properties).EndInit();
        ((ISupportInitialize)lueGiro.Properties).EndInit();
        ((ISupportInitialize)spnSucursales.Properties).EndInit();
        ((ISupportInitialize)spnCajas.Properties).EndInit();
        ((ISupportInitialize)txtContacto.Properties).EndInit();
        ((ISupportInitialize)txtTelefono.Properties).EndInit();
        ((ISupportInitialize)txtCorreo.Properties).EndInit();
        ((ISupportInitialize)txtCodigoPostal.Properties).EndInit();
        ((ISupportInitialize)txtColonia.Properties).EndInit();
        ((ISupportInitialize)txtMunicipio.Properties).EndInit();
        ((ISupportInitialize)txtEstado.Properties).EndInit();
        ((ISupportInitialize)lueOrigen.Properties).EndInit();
        ((ISupportInitialize)lueVendedor.Properties).EndInit();
        ((ISupportInitialize)chkActivo.Properties).EndInit();
        ((ISupportInitialize)memoNotas.Properties).EndInit();
        tlpDatos.ResumeLayout(false);
        tlpDatos.PerformLayout();
        tabDatos.ResumeLayout(false);
        tabDatos.PerformLayout();
        ((ISupportInitialize)tabs).EndInit();
        tabs.ResumeLayout(false);
        tabOportunidades.ResumeLayout(false);
        tabOportunidades.PerformLayout();
        ((ISupportInitialize)gridOportunidades).EndInit();
        ((ISupportInitialize)gridViewOportunidades).EndInit();
        flowOportunidades.ResumeLayout(false);
        tabInteracciones.ResumeLayout(false);
        tabInteracciones.PerformLayout();
        ((ISupportInitialize)gridInteracciones).EndInit();
        ((ISupportInitialize)gridViewInteracciones).EndInit();
        flowInteracciones.ResumeLayout(false);
        flowBotones.ResumeLayout(false);
        ResumeLayout(false);
    }
}
