/*
 * Builds, loads, checks and saves the laundry settings tab and the restaurant options of the
 * system configuration form, and holds helpers for lazily built tabs. The laundry side runs as a
 * cycle: CrearTabLavanderia creates the editors in form fields, CargarLavanderia fills them from
 * _configService, ValidarLavanderia checks the advance-payment method, and GuardarLavanderia
 * passes each value to Capturar under its LAV_ key. Restaurant editors are generated from the
 * OpcionesRestaurante catalog and recorded as (option, editor) pairs in _opcionesRest, so that
 * list must be built before loading or saving walks it. Both database lookups log a failed query
 * at debug level and return whatever rows they already have.
 */
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraTab;
using DevExpress.XtraLayout;
using DevExpress.XtraLayout.Utils;
using IxriZo.Core;

namespace IxriZo.Configuracion;

public partial class FrmConfigurarSistema : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Lavandería — qué se pone en los papeles que imprime el módulo, las fechas
    /// y el texto de contrato.
    /// </summary>
    private DevExpress.XtraTab.XtraTabPage CrearTabLavanderia()
    {
        var pagina = new DevExpress.XtraTab.XtraTabPage { Text = "Lavandería" };

        // CrearLayoutTab returns the layout control that hosts the editors and, through the out
        // parameter, its root group; the groups created below only take effect once they are added
        // to that root group.
        var root = CrearLayoutTab(pagina, out var rootGroup);

        var grpRecibo = new LayoutControlGroup { Text = "Recibo de recepción (el papel con el que el cliente vuelve por su ropa)" };
        var grpTicket = new LayoutControlGroup { Text = "Ticket de venta de la orden (al cobrar y al reimprimir)" };
        var grpContrato = new LayoutControlGroup { Text = "Texto de contrato (condiciones del servicio)" };
        var grpTiempos = new LayoutControlGroup { Text = "Fechas y plazos" };
        var grpAnticipos = new LayoutControlGroup { Text = "Cobro, anticipos, aviso e insumos" };

        // The order of these Add calls sets the top-to-bottom order of the sections on the page.
        rootGroup.Add(grpRecibo);
        rootGroup.Add(grpTicket);
        rootGroup.Add(grpContrato);
        rootGroup.Add(grpTiempos);
        rootGroup.Add(grpAnticipos);

        // ── Recibo de recepción ──
        _chkLavReciboFechas = new CheckEdit { Text = "Fechas: RECIBIDO y ENTREGA prometida" };
        _chkLavReciboUbicacion = new CheckEdit { Text = "Ubicación y quién recibió  (el folio con su código de barras sale siempre: es con lo que el cliente regresa)" };
        _chkLavReciboEstado = new CheckEdit { Text = "Estado de las prendas al recibir  (defectos y observaciones)" };
        _chkLavReciboContrato = new CheckEdit { Text = "Texto de contrato" };
        _chkLavReciboFirma = new CheckEdit { Text = "Renglón para la FIRMA del cliente  (acepta el contrato y el estado en que dejó la ropa)" };

        // ── Ticket de venta ──
        _chkLavTicketFolio = new CheckEdit { Text = "Folio de la orden, ubicación y quién recibió" };
        _chkLavTicketFechas = new CheckEdit { Text = "Fechas: recepción, entrega prometida y entrega real" };
        _chkLavTicketEstado = new CheckEdit { Text = "Estado de las prendas al recibir" };
        _chkLavTicketContrato = new CheckEdit { Text = "Texto de contrato" };

        // ── Contrato ──
        _txtLavContrato = new MemoEdit();
        // The editor caps the contract at 4000 characters; GuardarLavanderia also trims it, so a
        // text made only of spaces is stored empty.
        _txtLavContrato.Properties.MaxLength = 4000;
        var lblContrato = new LabelControl
        {
            Text = "Marcas que se sustituyen al imprimir:  {DIAS_ABANDONO}  (días para ropa abandonada)   {FOLIO}  (folio de la orden).  Vacío = no se imprime nada, aunque la casilla esté marcada.",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };

        // ── Fechas y límites ──
        _chkLavPromesaPorServicio = new CheckEdit { Text = "La fecha prometida sale de los «Días promesa» de cada servicio  (el que más tarda; se puede cambiar a mano al recibir)" };

        _spnLavDiasPromesa = new SpinEdit();
        // Whole days only, from 0 to 365; this is the fallback for a service that has no days of
        // its own.
        _spnLavDiasPromesa.Properties.IsFloatValue = false;
        _spnLavDiasPromesa.Properties.MinValue = 0;
        _spnLavDiasPromesa.Properties.MaxValue = 365;

        _spnLavDiasAbandono = new SpinEdit();
        _spnLavDiasAbandono.Properties.IsFloatValue = false;
        // Abandonment needs at least one day and allows up to 3650, unlike the promise days, which
        // may be 0.
        _spnLavDiasAbandono.Properties.MinValue = 1;
        _spnLavDiasAbandono.Properties.MaxValue = 3650;

        var lblCopias = new LabelControl
        {
            Text = "Copias del recibo: se capturan en Configurar impresoras → renglón «Recibo de lavandería» → Copias, el mismo lugar donde se capturan las de todos los documentos (una segunda casilla aquí se contradiría con esa).",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };

        // ── Anticipos ──
        // El dinero del anticipo ENTRA AL CAJÓN el día que se recibe la ropa; si al
        // cobrar ese mismo anticipo se aplicara con FORMA EFECTIVO, el corte de ese día
        // lo contaría otra vez y la caja saldría larga. Por eso esta forma debe ser de
        // las que dicen «Es aplicación de anticipo»: que no reingresa.
        _lkpLavFormaAnticipo = new LookUpEdit();
        // The NullText shows whenever EditValue is null, which is what CargarLavanderia sets when
        // no method id is stored.
        _lkpLavFormaAnticipo.Properties.NullText = "(sin configurar — no se admiten anticipos)";
        _lkpLavFormaAnticipo.Properties.DisplayMember = "Nombre";
        // With IdFormaPago as ValueMember, EditValue holds the integer id that
        // FormaAnticipoCapturada converts. These member names must match the columns of the table
        // built by FormasPagoParaAnticipo.
        _lkpLavFormaAnticipo.Properties.ValueMember = "IdFormaPago";
        _lkpLavFormaAnticipo.Properties.ShowHeader = false;
        _lkpLavFormaAnticipo.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Forma de pago"));

        var lblAnticipo = new LabelControl
        {
            Text = "El anticipo entra al cajón el día que se recibe; al cobrar se aplica con ESTA forma, que NO puede ser de efectivo —el corte volvería a contar ese dinero y la caja saldría larga—. Solo se ofrecen las formas marcadas como «Es aplicación de anticipo» en Catálogos → Formas de pago (la misma regla de los pedidos): con esa casilla la contabilidad sabe que esa forma cancela el anticipo. Cree una forma aparte («Anticipo lavandería») y márquela.",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };

        // ── Aviso al cliente ──
        // Lo que dice el WhatsApp de «su pedido está listo», para que el negocio lo
        // escriba como quiera.
        _txtLavMensajeListo = new MemoEdit();
        // The WhatsApp template is capped at 1000 characters in the editor.
        _txtLavMensajeListo.Properties.MaxLength = 1000;
        var lblMsg = new LabelControl
        {
            Text = "Marcas: {cliente}  {folio}  {saldo}   ·   {saldo} no imprime nada si la orden ya está pagada.",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };

        // ── Insumos ──
        _chkLavInsumos = new CheckEdit
        {
            Text = "Descontar los INSUMOS del almacén al cobrar  (detergente, suavizante, bolsas y ganchos, según la receta del servicio)"
        };

        // Every editor and label must be a child of the layout control before the groups below can
        // place it; AddItem only positions controls already registered here.
        root.Controls.AddRange(new Control[]
        {
            _chkLavReciboFechas, _chkLavReciboUbicacion, _chkLavReciboEstado, _chkLavReciboContrato, _chkLavReciboFirma,
            _chkLavTicketFolio, _chkLavTicketFechas, _chkLavTicketEstado, _chkLavTicketContrato,
            _txtLavContrato, lblContrato,
            _chkLavPromesaPorServicio, _spnLavDiasPromesa, _spnLavDiasAbandono, lblCopias,
            _lkpLavFormaAnticipo, lblAnticipo,
            _txtLavMensajeListo, lblMsg,
            _chkLavInsumos
        });

        foreach (var chk in new[] { _chkLavReciboFechas, _chkLavReciboUbicacion, _chkLavReciboEstado, _chkLavReciboContrato, _chkLavReciboFirma })
        {
            // Each checkbox carries its own caption, so the layout item gets an empty label and
            // hides it to avoid a blank gap beside the box.
            grpRecibo.AddItem(string.Empty, chk).TextVisible = false;
        }

        foreach (var chk in new[] { _chkLavTicketFolio, _chkLavTicketFechas, _chkLavTicketEstado, _chkLavTicketContrato })
        {
            grpTicket.AddItem(string.Empty, chk).TextVisible = false;
        }

        var contratoItem = grpContrato.AddItem(string.Empty, _txtLavContrato);
        contratoItem.TextVisible = false;
        // A custom constraint with a minimum height of 120 keeps the contract memo from collapsing
        // to a single line; the width of 0 leaves the width to the layout.
        contratoItem.SizeConstraintsType = SizeConstraintsType.Custom;
        contratoItem.MinSize = new System.Drawing.Size(0, 120);

        grpContrato.AddItem(string.Empty, lblContrato).TextVisible = false;

        grpTiempos.AddItem(string.Empty, _chkLavPromesaPorServicio).TextVisible = false;
        // Spin editors keep a visible item caption because, unlike checkboxes, they have no text
        // of their own.
        grpTiempos.AddItem("Días de entrega por omisión  (servicio sin días capturados)", _spnLavDiasPromesa);
        grpTiempos.AddItem("Días para considerar la ropa ABANDONADA", _spnLavDiasAbandono);
        grpTiempos.AddItem(string.Empty, lblCopias).TextVisible = false;

        grpAnticipos.AddItem("Forma con la que se aplican los ANTICIPOS al cobrar", _lkpLavFormaAnticipo);
        grpAnticipos.AddItem(string.Empty, lblAnticipo).TextVisible = false;
        var msgItem = grpAnticipos.AddItem("Mensaje de «su pedido está listo» (WhatsApp)", _txtLavMensajeListo);
        // Same treatment as the contract memo, with a smaller 60-pixel minimum height for the
        // short message.
        msgItem.SizeConstraintsType = SizeConstraintsType.Custom;
        msgItem.MinSize = new System.Drawing.Size(0, 60);
        grpAnticipos.AddItem(string.Empty, lblMsg).TextVisible = false;
        grpAnticipos.AddItem(string.Empty, _chkLavInsumos).TextVisible = false;

        return pagina;
    }

    private void CargarLavanderia()
    {
        // Leer receives a key-to-value getter, so PapelLavanderia decides the default for each
        // missing key; this method only copies the resulting values into the editors.
        var o = IxriZo.Core.Lavanderia.PapelLavanderia.Leer(k => _configService.Get(k));

        _chkLavReciboFechas.Checked = o.ReciboFechas;
        _chkLavReciboUbicacion.Checked = o.ReciboUbicacion;
        _chkLavReciboEstado.Checked = o.ReciboEstado;
        _chkLavReciboContrato.Checked = o.ReciboContrato;
        _chkLavReciboFirma.Checked = o.ReciboFirma;

        _chkLavTicketFolio.Checked = o.TicketFolio;
        _chkLavTicketFechas.Checked = o.TicketFechas;
        _chkLavTicketEstado.Checked = o.TicketEstado;
        _chkLavTicketContrato.Checked = o.TicketContrato;

        _txtLavContrato.Text = o.TextoContrato;

        _chkLavPromesaPorServicio.Checked = o.PromesaPorServicio;
        _spnLavDiasPromesa.Value = o.DiasPromesa;
        _spnLavDiasAbandono.Value = o.DiasAbandono;

        // Anything that is not a positive integer becomes 0, meaning no method. For example "7"
        // gives 7, while "", "abc" and "-3" all give 0.
        int idAnticipo = int.TryParse(_configService.Get("LAV_FORMA_ANTICIPO"), out var fa) && fa > 0 ? fa : 0;
        // The list is built with the stored id so that a stored method which lacks the advance
        // flag is still offered. It is assigned before EditValue so the lookup can find the
        // matching row.
        _lkpLavFormaAnticipo.Properties.DataSource = FormasPagoParaAnticipo(idAnticipo);
        // Null is used instead of 0 so that the "sin configurar" NullText shows when no method is
        // stored.
        _lkpLavFormaAnticipo.EditValue = idAnticipo > 0 ? idAnticipo : null;

        var msg = _configService.Get("LAV_MSG_LISTO");
        // A blank stored message shows the built-in template. GuardarLavanderia stores empty when
        // the text equals that same literal, so the two strings must stay identical.
        _txtLavMensajeListo.Text = string.IsNullOrWhiteSpace(msg)
            ? "Hola {cliente}, su pedido {folio} ya está listo para recoger. {saldo}¡Gracias!"
            : msg;

        // The stored value is read as a checkbox with false as the default, so supply deduction
        // stays off until it is saved as on.
        _chkLavInsumos.Checked = IxriZo.Core.Lavanderia.PapelLavanderia.Casilla(
            _configService.Get("LAV_DESCUENTA_INSUMOS"), false);
    }

    private bool ValidarLavanderia()
    {
        // When no method is chosen (id 0), both checks are skipped and validation passes.
        var id = FormaAnticipoCapturada();
        // The flag check runs first, so a method that fails both rules shows only this first
        // warning.
        if (id > 0 && !IxriZo.Cajas.FormasPagoFlags.EsAplicacionAnticipo(id))
        {
            XtraMessageBox.Show(
                "Lavandería: la forma con la que se aplican los ANTICIPOS no tiene la casilla «Es aplicación de anticipo».\n\n" +
                "Sin esa casilla la contabilidad no sabe que esa forma cancela el anticipo del cliente y la venta no se puede contabilizar. Márquela en Catálogos → Formas de pago, o elija otra forma que la tenga. No se guardó nada.",
                "Falta la casilla de anticipo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returning false after the warning is the signal that the settings must not be saved;
            // the message itself tells the user nothing was stored.
            return false;
        }

        // The cash check repeats the condition id > 0 because the flag check above may have
        // passed.
        if (id > 0 && IxriZo.Cajas.CajaService.EsFormaPagoEfectivo(id))
        {
            XtraMessageBox.Show(
                "Lavandería: la forma con la que se aplican los ANTICIPOS es de EFECTIVO y no puede usarse.\n\n" +
                "El dinero del anticipo ya entró al cajón el día que se recibió la ropa; si al cobrar se aplicara como efectivo, el corte de ese día lo contaría otra vez y la caja aparecería larga.\n\n" +
                "Cree una forma aparte —por ejemplo «Anticipo lavandería»— y elíjala. No se guardó nada.",
                "No puede ser efectivo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    private void GuardarLavanderia()
    {
        // Each checkbox goes through the same AGuardar helper that is also used for the integer
        // days, under the keys whose values Leer reads back in CargarLavanderia.
        Capturar("LAV_RECIBO_FECHAS", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavReciboFechas.Checked));
        Capturar("LAV_RECIBO_UBICACION", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavReciboUbicacion.Checked));
        Capturar("LAV_RECIBO_ESTADO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavReciboEstado.Checked));
        Capturar("LAV_RECIBO_CONTRATO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavReciboContrato.Checked));
        Capturar("LAV_RECIBO_FIRMA", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavReciboFirma.Checked));

        Capturar("LAV_TICKET_FOLIO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavTicketFolio.Checked));
        Capturar("LAV_TICKET_FECHAS", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavTicketFechas.Checked));
        Capturar("LAV_TICKET_ESTADO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavTicketEstado.Checked));
        Capturar("LAV_TICKET_CONTRATO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavTicketContrato.Checked));

        // A null text becomes empty and surrounding spaces are trimmed before storing. Per the
        // label, an empty contract prints nothing even if its checkboxes are ticked.
        Capturar("LAV_TEXTO_CONTRATO", (_txtLavContrato.Text ?? string.Empty).Trim());

        Capturar("LAV_PROMESA_POR_SERVICIO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavPromesaPorServicio.Checked));
        // The spin Value is a decimal, so it is cast to int; IsFloatValue false already keeps the
        // editor to whole numbers.
        Capturar("LAV_DIAS_PROMESA", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar((int)_spnLavDiasPromesa.Value));
        Capturar("LAV_DIAS_ABANDONO", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar((int)_spnLavDiasAbandono.Value));

        int idAnticipo = FormaAnticipoCapturada();
        // 0 se guarda VACÍO: un 0 en la tabla se leería como «configurada»
        Capturar("LAV_FORMA_ANTICIPO", idAnticipo > 0 ? idAnticipo.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty);

        // El mensaje por omisión no se guarda: queda vacío.
        var msg = (_txtLavMensajeListo.Text ?? string.Empty).Trim();
        // The comparison is exact and case-sensitive. Changing even one character, such as "Hola"
        // to "hola", stores the whole text; an unchanged template stores empty and keeps following
        // the built-in default.
        Capturar("LAV_MSG_LISTO", msg == "Hola {cliente}, su pedido {folio} ya está listo para recoger. {saldo}¡Gracias!".Trim() ? string.Empty : msg);

        // Saved the same way as the other checkboxes, so Casilla can read it back on load.
        Capturar("LAV_DESCUENTA_INSUMOS", IxriZo.Core.Lavanderia.PapelLavanderia.AGuardar(_chkLavInsumos.Checked));
    }

    /// <summary>Id de la forma de pago elegida para aplicar los anticipos; 0 si no hay.</summary>
    private int FormaAnticipoCapturada()
    {
        // Both null and DBNull mean no selection and give 0; any other value is converted to int
        // with the invariant culture.
        return _lkpLavFormaAnticipo.EditValue == null || _lkpLavFormaAnticipo.EditValue == DBNull.Value
            ? 0
            : Convert.ToInt32(_lkpLavFormaAnticipo.EditValue, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Las formas de pago que pueden usarse para los anticipos: solo las marcadas como
    /// «Es aplicación de anticipo» —si no, la venta sale sin contabilizar—.
    ///
    /// Si la forma ya guardada NO tiene esa casilla se AGREGA marcada al pie: la
    /// configuración no se vacía sola porque un catálogo cambió; el cajero decide.
    /// </summary>
    private static System.Data.DataTable FormasPagoParaAnticipo(int configurada)
    {
        var dt = new System.Data.DataTable();
        // These column names are the ValueMember and DisplayMember set on the advance-method
        // lookup.
        dt.Columns.Add("IdFormaPago", typeof(int));
        dt.Columns.Add("Nombre", typeof(string));

        try
        {
            using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
            // Active methods only, where a NULL Activo counts as active, ordered by name.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT IdFormaPago, Nombre FROM dbo.FormasPago WHERE ISNULL(Activo,1)=1 ORDER BY Nombre", cn);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int id = Convert.ToInt32(rd.GetValue(0));
                string nombre = Convert.ToString(rd.GetValue(1)) ?? string.Empty;

                // The flag is checked once for each row. Rows without the flag are dropped, unless
                // the row is the stored method: that row keeps its place in the name order and
                // gets a warning suffix, so the stored choice does not silently disappear.
                if (IxriZo.Cajas.FormasPagoFlags.EsAplicacionAnticipo(id))
                {
                    dt.Rows.Add(id, nombre);
                }
                else if (id == configurada)
                {
                    dt.Rows.Add(id, nombre + " (sin la casilla «aplicación de anticipo»: elija otra o márquela)");
                }
            }
        }
        catch (Exception ex)
        {
            // On a connection or query failure the table keeps the rows read so far, possibly
            // none, and the lookup then falls back to its NullText.
            IxriZo.Helpers.AppLogger.Debug("[Configuración] formas para anticipo: " + ex.Message);
        }

        return dt;
    }

    /// <summary>
    /// Reordena, dentro de la pestaña «Módulos», los campos de cada módulo por
    /// RENGLONES.
    /// </summary>
    private void ReacomodarModulosPorRenglones()
    {
        // The tab is found by its trimmed caption "Módulos", ignoring case. Nothing happens if the
        // tab is absent or has no controls yet.
        var pagina = _tabControl.TabPages.Cast<DevExpress.XtraTab.XtraTabPage>()
            .FirstOrDefault(p => string.Equals(p.Text?.Trim(), "Módulos", StringComparison.OrdinalIgnoreCase));
        if (pagina == null || pagina.Controls.Count == 0) return;

        // The instance is created only for what its constructor does to the page; no reference to
        // it is kept.
        new ReflujoPorRenglones(pagina);
    }

    private void AgregarOpcionesRestaurante(DevExpress.XtraLayout.LayoutControl layout, DevExpress.XtraLayout.LayoutControlGroup root)
    {
        // One group is created per name from Grupos(), and options are matched by their Grupo. An
        // option whose group is not in that list gets no editor, and so is neither loaded nor
        // saved.
        foreach (var grupo in IxriZo.Core.Restaurante.OpcionesRestaurante.Grupos())
        {
            var g = new DevExpress.XtraLayout.LayoutControlGroup { Text = grupo };
            root.Add(g);

            foreach (var op in IxriZo.Core.Restaurante.OpcionesRestaurante.Todas.Where(o => o.Grupo == grupo))
            {
                DevExpress.XtraEditors.BaseEdit edit;

                // The option type picks the editor: a checkbox, a spin editor for numbers, a
                // station lookup, or a text box for any other type.
                switch (op.Tipo)
                {
                    case IxriZo.Core.Restaurante.TipoOpcionRestaurante.Casilla:
                        edit = new DevExpress.XtraEditors.CheckEdit { Text = op.Texto };
                        break;

                    case IxriZo.Core.Restaurante.TipoOpcionRestaurante.Entero:
                    case IxriZo.Core.Restaurante.TipoOpcionRestaurante.Decimal:
                        var spn = new DevExpress.XtraEditors.SpinEdit();
                        // Integer and decimal options share a spin editor with the option's own
                        // limits; only decimals allow fractions and use the n2 mask, so 12.5
                        // displays as 12.50.
                        spn.Properties.IsFloatValue = op.Tipo == IxriZo.Core.Restaurante.TipoOpcionRestaurante.Decimal;
                        spn.Properties.MinValue = op.Minimo;
                        spn.Properties.MaxValue = op.Maximo;
                        if (op.Tipo == IxriZo.Core.Restaurante.TipoOpcionRestaurante.Decimal) spn.Properties.EditMask = "n2";
                        edit = spn;
                        break;

                    case IxriZo.Core.Restaurante.TipoOpcionRestaurante.PuntoImpresion:
                        var lkp = new DevExpress.XtraEditors.LookUpEdit();
                        lkp.Properties.ValueMember = "Id";
                        lkp.Properties.DisplayMember = "Nombre";
                        lkp.Properties.ShowHeader = false;
                        lkp.Properties.ShowFooter = false;
                        // No data source is set here: CargarOpcionesRestaurante fills it with
                        // EstacionesParaElegir, and a null value displays as "Todas".
                        lkp.Properties.NullText = "Todas";
                        lkp.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Nombre", "Estación"));
                        edit = lkp;
                        break;

                    default:
                        // Any other type falls back to a plain text editor capped at 400
                        // characters.
                        edit = new DevExpress.XtraEditors.TextEdit();
                        ((DevExpress.XtraEditors.TextEdit)edit).Properties.MaxLength = 400;
                        break;
                }

                // The editor name is built from the option key, so each generated editor has a
                // name traceable to its setting.
                edit.Name = "opRest_" + op.Clave;
                layout.Controls.Add(edit);

                // Checkboxes show their text on the box itself, so their item caption is empty and
                // hidden; every other editor shows op.Texto beside it.
                var item = g.AddItem(op.Tipo == IxriZo.Core.Restaurante.TipoOpcionRestaurante.Casilla ? string.Empty : op.Texto, edit);
                if (op.Tipo == IxriZo.Core.Restaurante.TipoOpcionRestaurante.Casilla)
                {
                    item.TextVisible = false;
                }

                // Only editors recorded here are later loaded by CargarOpcionesRestaurante and
                // saved by GuardarOpcionesRestaurante.
                _opcionesRest.Add((op, edit));
            }
        }
    }

    private void CargarOpcionesRestaurante()
    {
        foreach (var (op, edit) in _opcionesRest)
        {
            // Each option is read separately by its key; the switch below decides how to interpret
            // the stored string.
            var v = _configService.Get(op.Clave);

            switch (edit)
            {
                case DevExpress.XtraEditors.CheckEdit chk:
                    chk.Checked = IxriZo.Core.Restaurante.OpcionesRestaurante.LeerCasilla(v, op.PorOmision);
                    break;

                case DevExpress.XtraEditors.SpinEdit spn:
                    // LeerNumero receives the whole option, so the option's own data is available
                    // when the stored string is turned into a number.
                    spn.EditValue = IxriZo.Core.Restaurante.OpcionesRestaurante.LeerNumero(v, op);
                    break;

                case DevExpress.XtraEditors.LookUpEdit lkp when op.Tipo == IxriZo.Core.Restaurante.TipoOpcionRestaurante.PuntoImpresion:
                    // Si la estación guardada ya no existe (dada de baja) NO debe desaparecer del campo:
                    // se la deja elegible para no perder la opción en silencio al volver a guardar.
                    var guardada = (int)IxriZo.Core.Restaurante.OpcionesRestaurante.LeerNumero(v, op);
                    // The list is built with the saved id before EditValue is set, so the lookup
                    // can display it even when that station is gone.
                    lkp.Properties.DataSource = EstacionesParaElegir(guardada);
                    lkp.EditValue = guardada;
                    break;

                default:
                    // Text options fall back to the option's default when the stored value is
                    // blank.
                    edit.EditValue = string.IsNullOrWhiteSpace(v) ? op.PorOmision : v;
                    break;
            }
        }
    }

    /// <summary>
    /// Estaciones de PuntosImpresion para el combo: la «Todas» (0) y las activas.
    /// Si la `guardada` ya no aparece en la tabla, se añade como dada de baja para no perderla.
    /// </summary>
    private static System.Data.DataTable EstacionesParaElegir(int guardada)
    {
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Nombre", typeof(string));
        // The "Todas" row with id 0 is added before the query, so it is present even when the
        // database read fails.
        dt.Rows.Add(0, "Todas");

        try
        {
            using (var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
            using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT IdPuntoImpresion, ISNULL(Nombre, N'') FROM dbo.PuntosImpresion WHERE Activo = 1 ORDER BY Nombre", cn))
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read())
                {
                    dt.Rows.Add(Convert.ToInt32(rd.GetValue(0)), Convert.ToString(rd.GetValue(1)) ?? "");
                }
            }
        }
        catch (Exception ex)
        {
            IxriZo.Helpers.AppLogger.Debug("[Configuración] estaciones del monitor: " + ex.Message);
        }

        // A positive saved id not found in the table is appended as a retired station. For
        // example, with saved id 5 and only stations 2 and 3 active, a final row "Estación 5
        // (...)" is added; a saved id of 0 never needs this row because "Todas" already exists.
        if (guardada > 0 && !dt.AsEnumerable().Any(r => r.Field<int>("Id") == guardada))
        {
            dt.Rows.Add(guardada, $"Estación {guardada} (dada de baja: el monitor abre en «Todas»)");
        }

        return dt;
    }

    private void GuardarOpcionesRestaurante()
    {
        foreach (var (op, edit) in _opcionesRest)
        {
            // Checkboxes are saved from their Checked value; every other editor passes its
            // EditValue, which may be null, and AGuardar turns it into the stored string for that
            // option.
            object? editValue = edit is DevExpress.XtraEditors.CheckEdit chk ? chk.Checked : edit.EditValue;
            Capturar(op.Clave, IxriZo.Core.Restaurante.OpcionesRestaurante.AGuardar(op, editValue));
        }
    }

    /// <summary>
    /// Da de alta una pestaña perezosa: la página se agrega vacía y se guarda con qué
    /// construirla cuando haga falta.
    /// </summary>
    private void Registrar(Pestana id, string titulo, Func<DevExpress.XtraTab.XtraTabPage> crear)
    {
        // The page starts empty; its content is built later by the crear delegate.
        var pagina = new DevExpress.XtraTab.XtraTabPage { Text = titulo };
        // The id-to-entry map keeps the delegate and the page together, and the page-to-id map
        // lets code that only has a page find its id.
        _perezosas[id] = new PestanaPerezosa { Id = id, Pagina = pagina, Crear = crear };
        _pestanaDePagina[pagina] = id;
        // Adding the empty page right away puts the tab in the strip, in registration order,
        // before its content is built.
        _tabControl.TabPages.Add(pagina);
    }

    /// <summary>
    /// Si la pestaña toca en esta pasada: durante una carga, si está entre las que se
    /// cargan; fuera de ella, si ya se construyó.
    /// </summary>
    private bool Toca(Pestana p)
        => _pestanasEnCarga?.Contains(p) ?? _perezosas[p].Construida;
}
