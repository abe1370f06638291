using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>Alta y edición de una mesa: número o etiqueta, su tienda y su zona DENTRO de esa tienda,
/// capacidad, forma en el plano, tipo de mesa y si está activa.</summary>
internal sealed class FrmEditarMesa : XtraForm
{
    private readonly int? _id;
    private readonly int? _idTiendaNueva;
    private readonly bool _tiendaDeLaCaja;
    private MesasTiendaService.FichaMesa? _ficha;
    private bool _conTienda;
    private bool _conTipos;
    private bool _tiposLeidos;
    private bool _cargando;

    private System.ComponentModel.IContainer? components = null;
    private TableLayoutPanel tlpCampos = null!;
    private LabelControl lblNumero = null!;
    private TextEdit txtNumero = null!;
    private LabelControl lblTienda = null!;
    private LookUpEdit lueTienda = null!;
    private LabelControl lblZona = null!;
    private ComboBoxEdit cmbZona = null!;
    private LabelControl lblCapacidad = null!;
    private SpinEdit spnCapacidad = null!;
    private LabelControl lblForma = null!;
    private ComboBoxEdit cmbForma = null!;
    private LabelControl lblTipo = null!;
    private LookUpEdit lueTipo = null!;
    private CheckEdit chkActiva = null!;
    private LabelControl lblAyuda = null!;
    private FlowLayoutPanel pnlBotones = null!;
    private SimpleButton btnCancelar = null!;
    private SimpleButton btnGuardar = null!;

    /// <param name="idTiendaNueva">Sólo de alta: la tienda que arranca marcada. Si el valor queda en
    /// blanco la tienda se elige — es obligatoria.</param>
    public FrmEditarMesa(int? id, int? idTiendaNueva) : this(id, idTiendaNueva, false) { }

    /// <summary>Al alta, la tienda que arranca marcada es la de la caja.</summary>
    public FrmEditarMesa(int? id) : this(id, null, true) { }

    private FrmEditarMesa(int? id, int? idTiendaNueva, bool tiendaDeLaCaja)
    {
        _id = id;
        _idTiendaNueva = idTiendaNueva;
        _tiendaDeLaCaja = tiendaDeLaCaja;
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>Centro con el que la pantalla abre la ficha de una mesa NUEVA (el primer hueco libre):
    /// el formulario no conoce el lienzo; es la pantalla que lo alberga la que calcula y entrega la
    /// posición. Ignorado al editar una existente.</summary>
    [System.ComponentModel.Browsable(false),
     System.ComponentModel.DesignerSerializationVisibility(
         System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public System.Drawing.Point? PosicionNueva { get; set; }

    /// <summary>Id de la mesa tras guardar (nueva o editada): la pantalla lo usa para colocarla en el
    /// plano.</summary>
    public int? IdMesaGuardada { get; private set; }

    /// <summary>Tienda de la mesa guardada: la pantalla compara esto con la tienda del plano abierto
    /// para mostrar el aviso de «mesas de otra tienda» cuando corresponde.</summary>
    public int? IdTiendaGuardada { get; private set; }

    private void ConfigurarUi()
    {
        Text = _id == null ? "Nueva Mesa" : "Editar Mesa";
        Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
        Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        Diseno.Rotulo(lblAyuda, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        chkActiva.Checked = true;
        // Geometría compartida con el módulo de restaurante.
        foreach (FormaMesa f in new[] { FormaMesa.Rectangular, FormaMesa.Redonda, FormaMesa.Barra, FormaMesa.Cuadrada })
            cmbForma.Properties.Items.Add(new FormaItem(f));
        cmbForma.SelectedIndex = 0;
    }

    private void FrmEditarMesa_Load(object? sender, EventArgs e)
    {
        try
        {
            // Lo que trae el servidor, medido ANTES de armar el formulario.
            _conTienda = MesasTiendaService.ColumnasDisponibles();
            _conTipos = TiempoMesaService.EsquemaDisponible();
            if (_id is int idMesa)
            {
                _ficha = MesasTiendaService.LeerMesa(idMesa);
                // A null record means the table was deleted; saving would insert it again, so the
                // dialog closes as cancelled.
                if (_ficha == null)
                {
                    // Alguien la borró mientras se editaba: guardar la haría volver.
                    XtraMessageBox.Show(this, "Esa mesa ya no existe: alguien la borró mientras se editaba.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }
            }

            // Suppresses lueTienda_EditValueChanged while the fields are first filled, so the
            // zones are built once from the loaded record.
            _cargando = true;
            try
            {
                LlenarTiendas();
                LlenarZonas(TiendaCapturada(), _ficha?.IdZona, _ficha?.Zona);
                LlenarTipos(_ficha?.IdTipoMesa);
                if (_ficha != null)
                {
                    txtNumero.Text = _ficha.Numero;
                    // Stored capacities outside 1..99 are clamped, matching the spin editor's
                    // range, so the value is never rejected.
                    spnCapacidad.EditValue = (decimal)Math.Clamp(_ficha.Capacidad, 1, 99);
                    chkActiva.Checked = _ficha.Activa;
                    SeleccionarForma(_ficha.Forma);
                }
            }
            finally
            {
                _cargando = false;
            }
            lblAyuda.Text = Ayuda();
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se pudo abrir la mesa: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    // ───── TIENDA ─────

    private void LlenarTiendas()
    {
        Mostrar(lblTienda, lueTienda, _conTienda);
        if (!_conTienda) return;
        // Al ALTA la tienda que arranca marcada es la del contexto (la indicada, o la de la caja) y el
        // usuario la cambia si la mesa es de otra. Cuáles se ofrecen es regla de la capa de datos.
        int? actual = _ficha != null ? _ficha.IdTienda
                    : !_tiendaDeLaCaja ? _idTiendaNueva
                    : Program.IdTienda > 0 ? Program.IdTienda : null;
        // The data layer decides which stores are offered and which one ends selected, returned in
        // elegida.
        lueTienda.Properties.DataSource = MesasTiendaService.TiendasParaFicha(
            MesasTiendaService.Catalogo.Mesas, actual, _ficha != null, out int? elegida);
        lueTienda.EditValue = elegida;
    }

    /// <summary>La tienda capturada; null si el servidor no trae la columna o no hay ninguna para marcar.</summary>
    private int? TiendaCapturada()
    {
        if (!_conTienda) return null;
        object? v = lueTienda.EditValue;
        // The lookup reports no selection as null or DBNull; both mean no store.
        return v == null || v == DBNull.Value ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }

    private void lueTienda_EditValueChanged(object? sender, EventArgs e)
    {
        // Guard also breaks recursion: LlenarZonas and the initial lueTienda.EditValue assignment
        // would otherwise rebuild the zone list while it is being filled.
        if (_cargando) return;          // al cargar la ficha, las zonas se arman una sola vez
        // Al cambiar la tienda la lista de zonas pasa a ser la de esa tienda: se conserva lo escrito
        // (una zona que no existe allá se da de alta al guardar) y se toma la que tenga el mismo
        // nombre si la hubiera.
        (int? idZona, string nombre) = ZonaCapturada();
        _cargando = true;
        try { LlenarZonas(TiendaCapturada(), idZona, nombre); }
        catch (Exception ex) { AppLogger.Debug("[FrmEditarMesa] zonas: " + ex.Message); }
        finally { _cargando = false; }
    }

    // ───── ZONA: las de la tienda + texto libre ─────

    /// <summary>Zonas válidas para la tienda en curso. <paramref name="idZonaActual"/>/<paramref name="nombreActual"/>
    /// son la de la mesa cargada (puede estar desactivada o venir sólo por nombre).</summary>
    private void LlenarZonas(int? idTienda, int? idZonaActual, string? nombreActual)
    {
        cmbZona.Properties.Items.Clear();
        bool hayNombre = !string.IsNullOrWhiteSpace(nombreActual);
        MesasTiendaService.ZonaDeTienda? porId = null, porNombre = null;
        // Una mesa sin tienda no pertenece a ninguna zona válida: no se ofrece ninguna.
        if (!_conTienda || idTienda.HasValue)
        {
            foreach (MesasTiendaService.ZonaDeTienda z in MesasTiendaService.ZonasDeTienda(idTienda, soloActivas: true))
            {
                bool esActual = idZonaActual == z.IdZona, esMismoNombre = hayNombre && MesasPorTienda.MismoNombre(z.Nombre, nombreActual!);
                // Inactive zones are skipped unless the loaded table points to them by id or by
                // name, so editing never silently drops its current zone.
                if (!z.Activa && !esActual && !esMismoNombre) continue;       // desactivada: sólo si la mesa la usa
                cmbZona.Properties.Items.Add(z);
                if (esActual && porId == null) porId = z;          // la que dice la ficha
                if (esMismoNombre && porNombre == null) porNombre = z;     // coincidencia por nombre
            }
        }
        // La ficha manda sobre la coincidencia por nombre (dos variantes de grafía de la misma zona).
        var sel = porId ?? porNombre;
        if (sel != null)
            cmbZona.EditValue = sel;
        else
            cmbZona.EditValue = (nombreActual ?? "").Trim();   // texto libre
    }

    /// <summary>La zona capturada: el id si la elegida de la lista sigue coincidiendo; si no, el nombre
    /// escrito a mano (paso libre: al guardar se da de alta en la tienda).</summary>
    private (int? id, string nombre) ZonaCapturada()
    {
        string texto = (cmbZona.Text ?? "").Trim();
        // A chosen item only counts if its text still matches what is shown; if the user edited
        // the text after picking, the id of the old item must not be saved under a new name.
        if (cmbZona.EditValue is MesasTiendaService.ZonaDeTienda elegida
            && string.Equals(elegida.ToString(), texto, StringComparison.Ordinal))
            return (elegida.IdZona, elegida.Nombre);
        if (texto.Length == 0) return (null, "");
        // Typed text that matches an existing zone by name reuses that zone's id, so saving does
        // not create a duplicate zone in the store.
        foreach (object it in cmbZona.Properties.Items)
            if (it is MesasTiendaService.ZonaDeTienda z && MesasPorTienda.MismoNombre(z.Nombre, texto))
                return (z.IdZona, z.Nombre);
        // No match: the id is null and the name goes to the data layer, which creates the zone in
        // the store on save.
        return (null, texto);
    }

    // ───── TIPO (el cobro por tiempo) ─────

    private void LlenarTipos(int? actual)
    {
        Mostrar(lblTipo, lueTipo, _conTipos);
        if (!_conTipos) return;
        // Lo primero es la mesa libre (0 = sin tipo: no cobra).
        var items = new System.Data.DataTable();
        items.Columns.Add("Id", typeof(int));
        items.Columns.Add("Texto", typeof(string));
        // Row 0 always goes first and means no type; TipoCapturado maps 0 or below to null.
        items.Rows.Add(new object[] { 0, "(sin tipo — no cobra tiempo)" });
        try
        {
            foreach (System.Data.DataRow r in new TiempoMesaService().ObtenerTiposMesa(false).Rows)
            {
                int id = Convert.ToInt32(r["IdTipoMesa"], CultureInfo.InvariantCulture);
                bool activo = r["Activo"] != DBNull.Value && Convert.ToBoolean(r["Activo"], CultureInfo.InvariantCulture);
                // An inactive type is listed only when it is the one the table already has, so it
                // can be shown and kept but not newly assigned.
                if (!activo && id != actual) continue;                  // desactivado: sólo si es el que ya tenía
                bool cobra = r["CobraTiempo"] != DBNull.Value && Convert.ToBoolean(r["CobraTiempo"], CultureInfo.InvariantCulture);
                string texto = r["Nombre"]?.ToString() ?? "";
                if (cobra)
                    texto += $"  —  {Convert.ToDecimal(r["TarifaFraccion"], CultureInfo.InvariantCulture):N2} cada {r["MinutosFraccion"]} min";
                if (!activo) texto += " (desactivado)";
                items.Rows.Add(new object[] { id, texto });
            }
            _tiposLeidos = true;
        }
        catch (Exception ex)
        {
            // No se toca _tiposLeidos (queda en false): si al guardar sigue fallando, «Guardar» aborta en vez
            // de borrar en silencio el tipo que la mesa tenía.
            AppLogger.Debug("[FrmEditarMesa] tipos: " + ex.Message);
        }
        lueTipo.Properties.DataSource = items;
        // Any missing or non-positive type selects row 0.
        lueTipo.EditValue = actual is > 0 ? actual.Value : 0;
    }

    /// <summary>El tipo a guardar: null = sin tipo (mesa libre). Si los tipos no cargaron, se CONSERVA el de la
    /// ficha (devolver null ahí se guardaría como mesa libre y perdería el cobro sin que el cajero lo viera).</summary>
    private int? TipoCapturado()
    {
        // When the types table could not be read, the stored type is kept rather than reading the
        // combo, whose only row is 0 and would turn the table into one that does not charge for
        // time.
        if (!_conTipos || !_tiposLeidos) return _ficha?.IdTipoMesa;
        object? v = lueTipo.EditValue;
        int id = v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        return id <= 0 ? null : id;
    }

    // ───── FORMA (geometría única del plano, compartida con el módulo de restaurante) ─────

    private void SeleccionarForma(int valor)
    {
        FormaMesa actual = MesaGeometria.Desde(valor);
        // If the stored shape is not among the items, the previous selection, the first item,
        // remains.
        for (int i = 0; i < cmbForma.Properties.Items.Count; i++)
            if (cmbForma.Properties.Items[i] is FormaItem it && it.Forma == actual)
            {
                cmbForma.SelectedIndex = i;
                return;
            }
    }

    /// <summary>Una línea (etiqueta y campo) desaparece por completo contra un servidor sin las columnas
    /// que necesita.</summary>
    private static void Mostrar(Control etiqueta, Control campo, bool visible)
    {
        etiqueta.Visible = visible;
        campo.Visible = visible;
    }

    private string Ayuda() => _conTienda
        ? "El número o la etiqueta (ej. 1, T1) va una sola vez en cada tienda. La zona es una de las de la tienda: si se escribe una que no tiene, se da de alta en ella al guardar. Una mesa sin tienda no se ve en ningún plano, y una con la cuenta abierta o con reservaciones pendientes no se cambia de tienda ni se desactiva."
        : "El número o la etiqueta (ej. 1, T1) no se repite. La zona se elige de la lista o se escribe.";

    // ───── GUARDAR ─────

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        string numero = (txtNumero.Text ?? "").Trim();
        if (numero.Length == 0)
        {
            XtraMessageBox.Show(this, "El número o la etiqueta de la mesa es obligatorio.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtNumero.Focus();
            return;
        }
        int? idTienda = null;
        if (_conTienda)
        {
            idTienda = TiendaCapturada();
            // Null, zero or negative all fail here, since a table without a store appears on no
            // floor plan.
            if (idTienda is not > 0)
            {
                XtraMessageBox.Show(this, "Elija la tienda de la mesa: una mesa sin tienda no se ve en ningún plano.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lueTienda.Focus();
                return;
            }
        }
        (int? idZona, string zona) = ZonaCapturada();

        var c = new MesasTiendaService.FichaMesa
        {
            IdMesa = _id,
            Numero = numero,
            IdTienda = idTienda,
            IdZona = idZona,
            Zona = zona,
            Capacidad = Math.Clamp(Convert.ToInt32(spnCapacidad.Value), 1, 99),
            Forma = (cmbForma.SelectedItem as FormaItem)?.Forma is FormaMesa f ? (int)f : (int)FormaMesa.Rectangular,
            IdTipoMesa = TipoCapturado(),
            Activa = chkActiva.Checked,
            // Una mesa nueva arranca en el centro que entrega la pantalla.
            PosX = _id == null ? PosicionNueva?.X : null,
            PosY = _id == null ? PosicionNueva?.Y : null
        };
        try
        {
            IdMesaGuardada = MesasTiendaService.GuardarMesa(c);
            // Set only after a successful save, so the caller reads these only when the result is
            // OK.
            IdTiendaGuardada = idTienda;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (InvalidOperationException ex)      // reglas de la capa de datos (mesa con cuenta, etc.)
        {
            XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show(this, "No se guardó la mesa: " + ex.Message, Text,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpCampos = new TableLayoutPanel();
        lblNumero = new LabelControl();
        txtNumero = new TextEdit();
        lblTienda = new LabelControl();
        lueTienda = new LookUpEdit();
        lblZona = new LabelControl();
        cmbZona = new ComboBoxEdit();
        lblCapacidad = new LabelControl();
        spnCapacidad = new SpinEdit();
        lblForma = new LabelControl();
        cmbForma = new ComboBoxEdit();
        lblTipo = new LabelControl();
        lueTipo = new LookUpEdit();
        chkActiva = new CheckEdit();
        lblAyuda = new LabelControl();
        pnlBotones = new FlowLayoutPanel();
        btnCancelar = new SimpleButton();
        btnGuardar = new SimpleButton();
        ((System.ComponentModel.ISupportInitialize)txtNumero.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueTienda.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbZona.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)spnCapacidad.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)cmbForma.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lueTipo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkActiva.Properties).BeginInit();
        tlpCampos.SuspendLayout();
        pnlBotones.SuspendLayout();
        SuspendLayout();

        // tlpCampos
        tlpCampos.ColumnCount = 2;
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tlpCampos.Controls.Add(lblNumero, 0, 0);
        tlpCampos.Controls.Add(txtNumero, 1, 0);
        tlpCampos.Controls.Add(lblTienda, 0, 1);
        tlpCampos.Controls.Add(lueTienda, 1, 1);
        tlpCampos.Controls.Add(lblZona, 0, 2);
        tlpCampos.Controls.Add(cmbZona, 1, 2);
        tlpCampos.Controls.Add(lblCapacidad, 0, 3);
        tlpCampos.Controls.Add(spnCapacidad, 1, 3);
        tlpCampos.Controls.Add(lblForma, 0, 4);
        tlpCampos.Controls.Add(cmbForma, 1, 4);
        tlpCampos.Controls.Add(lblTipo, 0, 5);
        tlpCampos.Controls.Add(lueTipo, 1, 5);
        tlpCampos.Controls.Add(chkActiva, 1, 6);
        tlpCampos.Controls.Add(lblAyuda, 0, 7);
        tlpCampos.SetColumnSpan(lblAyuda, 2);
        tlpCampos.Dock = DockStyle.Fill;
        tlpCampos.Location = new System.Drawing.Point(0, 0);
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new Padding(12, 12, 12, 4);
        tlpCampos.RowCount = 8;
        for (int i = 0; i < 7; i++)
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tlpCampos.Size = new System.Drawing.Size(460, 322);
        tlpCampos.TabIndex = 0;

        // lblNumero
        lblNumero.Anchor = AnchorStyles.Left;
        lblNumero.Location = new System.Drawing.Point(15, 18);
        lblNumero.Margin = new Padding(3, 6, 8, 6);
        lblNumero.Name = "lblNumero";
        lblNumero.Text = "Número o etiqueta:";

        // txtNumero
        txtNumero.Anchor = AnchorStyles.Left;
        txtNumero.Location = new System.Drawing.Point(126, 15);
        txtNumero.Name = "txtNumero";
        txtNumero.Properties.MaxLength = 10;
        txtNumero.Size = new System.Drawing.Size(140, 20);
        txtNumero.TabIndex = 1;

        // lblTienda
        lblTienda.Anchor = AnchorStyles.Left;
        lblTienda.Location = new System.Drawing.Point(15, 44);
        lblTienda.Margin = new Padding(3, 6, 8, 6);
        lblTienda.Name = "lblTienda";
        lblTienda.Text = "Tienda:";

        // lueTienda
        lueTienda.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lueTienda.Location = new System.Drawing.Point(126, 41);
        lueTienda.Name = "lueTienda";
        lueTienda.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        lueTienda.Properties.Columns.AddRange(new[] { new LookUpColumnInfo("Nombre", "Tienda") });
        lueTienda.Properties.DisplayMember = "Nombre";
        lueTienda.Properties.NullText = "(elija la tienda de la mesa)";
        lueTienda.Properties.ShowFooter = false;
        lueTienda.Properties.ShowHeader = false;
        lueTienda.Properties.ValueMember = "IdTienda";
        lueTienda.Size = new System.Drawing.Size(319, 20);
        lueTienda.TabIndex = 2;
        lueTienda.EditValueChanged += lueTienda_EditValueChanged;

        // lblZona
        lblZona.Anchor = AnchorStyles.Left;
        lblZona.Location = new System.Drawing.Point(15, 70);
        lblZona.Margin = new Padding(3, 6, 8, 6);
        lblZona.Name = "lblZona";
        lblZona.Text = "Zona:";

        // cmbZona
        cmbZona.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cmbZona.Location = new System.Drawing.Point(126, 67);
        cmbZona.Name = "cmbZona";
        cmbZona.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        cmbZona.Properties.MaxLength = 50;
        cmbZona.Size = new System.Drawing.Size(319, 20);
        cmbZona.TabIndex = 3;

        // lblCapacidad
        lblCapacidad.Anchor = AnchorStyles.Left;
        lblCapacidad.Location = new System.Drawing.Point(15, 96);
        lblCapacidad.Margin = new Padding(3, 6, 8, 6);
        lblCapacidad.Name = "lblCapacidad";
        lblCapacidad.Text = "Capacidad:";

        // spnCapacidad
        spnCapacidad.Anchor = AnchorStyles.Left;
        spnCapacidad.EditValue = 4m;
        spnCapacidad.Location = new System.Drawing.Point(126, 93);
        spnCapacidad.Name = "spnCapacidad";
        spnCapacidad.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        spnCapacidad.Properties.IsFloatValue = false;
        spnCapacidad.Properties.MaxValue = 99m;
        spnCapacidad.Properties.MinValue = 1m;
        spnCapacidad.Size = new System.Drawing.Size(90, 20);
        spnCapacidad.TabIndex = 4;

        // lblForma
        lblForma.Anchor = AnchorStyles.Left;
        lblForma.Location = new System.Drawing.Point(15, 122);
        lblForma.Margin = new Padding(3, 6, 8, 6);
        lblForma.Name = "lblForma";
        lblForma.Text = "Forma en el plano:";

        // cmbForma
        cmbForma.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        cmbForma.Location = new System.Drawing.Point(126, 119);
        cmbForma.Name = "cmbForma";
        cmbForma.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        cmbForma.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        cmbForma.Size = new System.Drawing.Size(319, 20);
        cmbForma.TabIndex = 5;

        // lblTipo
        lblTipo.Anchor = AnchorStyles.Left;
        lblTipo.Location = new System.Drawing.Point(15, 148);
        lblTipo.Margin = new Padding(3, 6, 8, 6);
        lblTipo.Name = "lblTipo";
        lblTipo.Text = "Tipo de mesa:";

        // lueTipo
        lueTipo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        lueTipo.Location = new System.Drawing.Point(126, 145);
        lueTipo.Name = "lueTipo";
        lueTipo.Properties.Buttons.AddRange(new[] { new EditorButton(ButtonPredefines.Combo) });
        lueTipo.Properties.Columns.AddRange(new[] { new LookUpColumnInfo("Texto", "Tipo") });
        lueTipo.Properties.DisplayMember = "Texto";
        lueTipo.Properties.NullText = "(sin tipo — no cobra tiempo)";
        lueTipo.Properties.ShowFooter = false;
        lueTipo.Properties.ShowHeader = false;
        lueTipo.Properties.ValueMember = "Id";
        lueTipo.Size = new System.Drawing.Size(319, 20);
        lueTipo.TabIndex = 6;

        // chkActiva
        chkActiva.Anchor = AnchorStyles.Left;
        chkActiva.Location = new System.Drawing.Point(126, 171);
        chkActiva.Name = "chkActiva";
        chkActiva.Properties.Caption = "Activa";
        chkActiva.Size = new System.Drawing.Size(120, 20);
        chkActiva.TabIndex = 7;

        // lblAyuda
        lblAyuda.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        lblAyuda.Appearance.Options.UseTextOptions = true;
        lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAyuda.Location = new System.Drawing.Point(15, 204);
        lblAyuda.Margin = new Padding(3, 10, 3, 3);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Size = new System.Drawing.Size(430, 26);
        lblAyuda.TabIndex = 8;
        lblAyuda.Text = "El número o la etiqueta (ej. 1, T1) va una sola vez en cada tienda.";

        // pnlBotones
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnGuardar);
        pnlBotones.Dock = DockStyle.Bottom;
        pnlBotones.FlowDirection = FlowDirection.RightToLeft;
        pnlBotones.Location = new System.Drawing.Point(0, 322);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Padding = new Padding(8, 6, 8, 8);
        pnlBotones.Size = new System.Drawing.Size(460, 50);
        pnlBotones.TabIndex = 1;

        // btnCancelar
        btnCancelar.DialogResult = DialogResult.Cancel;
        btnCancelar.Location = new System.Drawing.Point(358, 9);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(90, 32);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";

        // btnGuardar
        btnGuardar.Location = new System.Drawing.Point(262, 9);
        btnGuardar.Name = "btnGuardar";
        btnGuardar.Size = new System.Drawing.Size(90, 32);
        btnGuardar.TabIndex = 0;
        btnGuardar.Text = "Guardar";
        btnGuardar.Click += btnGuardar_Click;

        // FrmEditarMesa
        AcceptButton = btnGuardar;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(460, 372);
        Controls.Add(tlpCampos);
        Controls.Add(pnlBotones);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmEditarMesa";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Mesa";
        Load += FrmEditarMesa_Load;
        ((System.ComponentModel.ISupportInitialize)txtNumero.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueTienda.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbZona.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)spnCapacidad.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)cmbForma.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)lueTipo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkActiva.Properties).EndInit();
        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
    }

    private sealed class FormaItem
    {
        public FormaMesa Forma { get; }
        public FormaItem(FormaMesa f) => Forma = f;
        public override string ToString() => MesaGeometria.Nombre(Forma);
    }
}
