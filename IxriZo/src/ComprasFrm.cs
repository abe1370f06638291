using System;
using System.Data;
using System.Linq;

namespace IxriZo
{
    /// <summary>
    /// Formulario de Compras.
    ///
    /// Este formulario reutiliza todo el “Punto de venta” (FrmDocumentoVentaBase) para poder capturar compras con el mismo
    /// comportamiento (lector de código de barras arriba + grid con carga de renglones + totales), pero guardando los
    /// datos en las tablas correctas de COMPRAS:
    ///
    /// - Encabezado: dbo.Compras
    /// - Renglones:  dbo.DetalleCompras
    ///
    /// Este form NO guarda en dbo.Ventas / dbo.DetalleVentas: por eso se sobreescribe GuardarCompra().
    /// </summary>
    public class ComprasFrm : FrmDocumentoVentaBase
    {
        private System.ComponentModel.IContainer components;

        private DevExpress.XtraEditors.TextEdit _txtFleteCompra;
        private DevExpress.XtraEditors.TextEdit _txtPedimento;
        private DevExpress.XtraEditors.TextEdit _txtIvaImportacion;
        private DevExpress.XtraEditors.TextEdit _txtImpuestosImportacion;

        /// <summary>¿El proveedor elegido es extranjero? Solo entonces se capturan el pedimento y el IVA de importación.</summary>
        private bool _proveedorExtranjero;

        private DevExpress.XtraEditors.TextEdit _txtReferenciaProveedor;
        private DevExpress.XtraEditors.TextEdit _txtUuidCfdi;
        private readonly System.Collections.Generic.Dictionary<int, decimal> _costoPropuestoCache = new();

        /// <summary>
        /// Indica si el costo capturado en los renglones incluye impuestos, según la configuración de compras.
        /// </summary>
        protected override bool PrecioCapturadoIncluyeImpuesto(int idArticulo) =>
            IxriZo.Compras.CostoCompraConfig.CapturadoConImpuesto();

        // Moneda y tipo de cambio de la compra, capturados en el panel.
        private IxriZo.Compras.MonedaCompraUi? _monedaCompra;

        /// <summary>
        /// Captura en la moneda del proveedor mientras se guarda la compra: aquí quedan el TOTAL en moneda y los
        /// renglones y pagos originales, para restaurarlos después de llevarlos a pesos.
        /// </summary>
        private CapturaEnMoneda? _capturaEnMoneda;

        /// <summary>
        /// Holds what is needed to undo the conversion to pesos: the exchange rate used, the total
        /// in the supplier's currency, and the original detail and payment tables.
        /// </summary>
        private sealed record CapturaEnMoneda(
            IxriZo.Core.Compras.MonedaProveedor.TipoCambioCompra Tc,
            decimal TotalMoneda,
            System.Data.DataTable Detalle,
            System.Data.DataTable Pagos);

        /// <summary>
        /// Unit prices go through PrecioAPesos, while the per-line amounts below go through APesos.
        /// Keep each column in the right list.
        /// </summary>
        private static readonly string[] ColumnasPrecioRenglon = { "PrecioUnitario", "PrecioEfectivoLinea" };
        /// <summary>
        /// These columns are all converted to pesos. A new money column added to the detail table
        /// must be listed here too, or it will be saved in the supplier's currency.
        /// </summary>
        private static readonly string[] ColumnasImporteRenglon =
            { "Descuento", "DescVolumenLinea", "DescRegaloPrevio", "DescPropioLinea", "MontoObjetivo", "Impuesto", "IEPS", "Total" };

        /// <summary>El reparto del flete y de los impuestos de importación de la compra que se está guardando.</summary>
        private System.Nullable<IxriZo.Core.Compras.ProrrateoCompra.Plan> _planFlete;

        // Las etiquetas de totales del panel de la compra

        private DevExpress.XtraEditors.LabelControl? _lblDespSubtotal, _lblDespIva, _lblDespIeps, _lblDespDescuento, _lblDespTotal;
        private DevExpress.XtraEditors.TextEdit _txtDescProvMonto;
        private DevExpress.XtraEditors.TextEdit _txtDescProvPct;

        private readonly System.Collections.Generic.List<IxriZo.Compras.CreditoCompraUi.Eleccion> _creditosDevolucionCompra = new();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            Name = "ComprasFrm";
            ResumeLayout(false);
        }

        protected override string SerieFolio => "CP";

        protected override bool EsCompra => true;

        protected override string PermisoParaAbrir => "FUNC_COMPRAS_CREAR";

        protected override string NombreParaPermiso => "Registro de compras";

        protected override bool ExigeCajaAbierta => IxriZo.Compras.CompraCajaConfig.DescuentaCaja();

        protected override string MensajeCajaCerrada =>
            "La caja está CERRADA.\n\nEn esta caja lo que se paga en las compras SALE DEL CAJÓN (" +
            IxriZo.Core.Compras.CasillaComprasCaja.RutaConCasilla +
            "), así que para registrar una compra hay que habilitar la caja primero.\n\n" +
            "Si las compras se pagan desde la oficina o el banco, apague esa casilla.";

        /// <summary>Importes del panel: NO son dinero obligatorio (se dejan en blanco) pero, si se captura uno, debe leerse.</summary>
        private static bool LeerImporte(string? texto, out decimal valor)
        {
            // The out value starts at zero, so callers that ignore a failed parse still read 0.
            valor = 0m;
            var t = (texto ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                // A blank box counts as valid and as zero, so every field in the panel is
                // optional.
                return true; // vacío = 0, no es un error
            }
            // The styles accept thousands separators, a leading or trailing sign and a currency
            // symbol. For example, "$1,234.50" and "500-" both parse.
            var estilo = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite |
                         System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign |
                         System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands |
                         System.Globalization.NumberStyles.AllowCurrencySymbol;
            // Primero con la cultura actual y, si no se lee, con la invariante y sin el signo $.
            return decimal.TryParse(t, estilo, System.Globalization.CultureInfo.CurrentCulture, out valor)
                   || decimal.TryParse(t.Replace("$", string.Empty), estilo, System.Globalization.CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>Qué está mal en un importe del panel (null = está bien o vacío). Se usa para SEÑALAR la caja en rojo y
        /// para avisar, no para amontonar varios diálogos.</summary>
        private static string? MotivoImporte(string? texto, bool permiteNegativo, decimal? tope = null)
        {
            // A value that can't be read is reported before the sign and cap checks, so the user
            // sees only one reason at a time.
            if (!LeerImporte(texto, out var valor))
            {
                return "«" + (texto ?? string.Empty).Trim() + "» no es un importe.";
            }
            if (!permiteNegativo && valor < 0)
            {
                return "No puede ser negativo.";
            }
            // The cap is inclusive. With a cap of 100, the value 100 passes and 100.01 is
            // rejected.
            return tope.HasValue && valor > tope.Value ? $"No puede pasar de {tope.Value:0.##}." : null;
        }

        /// <summary>Pinta o limpia el mensaje rojo DEBAJO de la caja del panel, para que el capturista vea DÓNDE y por
        /// qué.</summary>
        private static void MarcarImporte(DevExpress.XtraEditors.TextEdit? edit, bool permiteNegativo, decimal? tope = null)
        {
            if (edit == null)
            {
                return;
            }
            edit.ErrorText = MotivoImporte(edit.Text, permiteNegativo, tope) ?? string.Empty;
        }

        /// <summary>
        /// Valida TODOS los importes del panel (flete, descuento, IVA e impuestos de importación) ANTES de guardar, y pinta
        /// en rojo la caja de cada uno que no se entienda. Devuelve true si todo se lee o está vacío.
        /// </summary>
        private bool ImportesDelPanelLegibles()
        {
            // For a domestic supplier the import boxes are passed as null. Their text then reads
            // as blank, so they can never block saving.
            var campos = new (DevExpress.XtraEditors.TextEdit? Edit, string Nombre, bool PermiteNegativo, decimal? Tope)[]
            {
                (_txtFleteCompra, "Flete y gastos", true, null),
                (_proveedorExtranjero ? _txtIvaImportacion : null, "IVA de importación", false, null),
                (_proveedorExtranjero ? _txtImpuestosImportacion : null, "Impuestos de importación al costo", false, null),
                (_txtDescProvMonto, "Descuento del proveedor ($)", false, null),
                (_txtDescProvPct, "Descuento del proveedor (%)", false, 100m)
            };
            foreach (var c in campos)
            {
                // The loop stops at the first field that can't be read. Only that box is marked
                // and focused, which means one dialog per attempt.
                var motivo = MotivoImporte(c.Edit?.Text, c.PermiteNegativo, c.Tope);
                if (motivo != null)
                {
                    MarcarImporte(c.Edit, c.PermiteNegativo, c.Tope);
                    DevExpress.XtraEditors.XtraMessageBox.Show(this,
                        c.Nombre + ": " + motivo + "\n\nCorríjalo o déjelo en blanco para guardar la compra.",
                        "Revise la compra", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    c.Edit?.Focus();
                    return false;
                }
            }
            return true;
        }

        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> _controlesImportacion = new();

        /// <summary>UUID capturado, o null si el campo va vacío o no tiene la forma de un UUID.</summary>
        private string? UuidCapturado()
        {
            var revision = IxriZo.Core.Compras.UuidCfdi.RevisarCapturado(_txtUuidCfdi?.Text);
            // A UUID with the wrong shape reads as null here. RevisarUuidCapturado is what stops
            // the save in that case.
            return revision.Procede ? revision.Uuid : null;
        }

        /// <summary>
        /// Revisa el UUID capturado ANTES de guardar: la FORMA (36 caracteres en grupos de 8-4-4-4-12) y, como el folio
        /// fiscal es único, que no esté ya en otro documento vivo. Devuelve true si procede seguir guardando.
        /// </summary>
        private bool RevisarUuidCapturado()
        {
            var revision = IxriZo.Core.Compras.UuidCfdi.RevisarCapturado(_txtUuidCfdi?.Text);
            if (!revision.Procede)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, revision.Motivo, "Folio fiscal (UUID)",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // Focus can fail while the form is closing or the control is hidden. A failure
                // here must not hide the warning already shown.
                try { _txtUuidCfdi?.Focus(); } catch { }
                return false;
            }
            // Duplicado SOLO si el documento dueño del UUID sigue vivo.
            var duplicado = revision.Uuid == null
                ? null
                : IxriZo.Compras.CfdiXml.CfdiRecibidosService.DocumentoVivoConUuid(revision.Uuid);
            // A blank UUID passes the shape check with a null Uuid, so the duplicate lookup is
            // skipped.
            var mensajeDuplicado = duplicado?.Motivo(revision.Uuid!);
            if (mensajeDuplicado != null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(this, mensajeDuplicado, "Folio fiscal (UUID)",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                try { _txtUuidCfdi?.Focus(); } catch { }
                return false;
            }
            return true;
        }

        /// <summary>El flete de la compra, capturado en el panel. Nada o en blanco = ninguno.</summary>
        private decimal FleteCapturado()
        {
            // A value that can't be read is treated as no freight. ImportesDelPanelLegibles is
            // what actually rejects it before saving.
            return LeerImporte(_txtFleteCompra?.Text, out var flete) ? flete : 0m;
        }

        /// <summary>El IVA de la aduana, capturado en el panel. Solo vale para un proveedor extranjero.</summary>
        private decimal IvaImportacionCapturado()
        {
            // The flag is checked first, so text left over in a hidden box never counts for a
            // domestic supplier.
            return _proveedorExtranjero && LeerImporte(_txtIvaImportacion?.Text, out var iva) ? iva : 0m;
        }

        /// <summary>Los otros impuestos de importación del panel, sin IVA. Solo vale para un proveedor extranjero.</summary>
        private decimal ImpuestosImportacionCapturados()
        {
            return _proveedorExtranjero && LeerImporte(_txtImpuestosImportacion?.Text, out var impuestos)
                ? impuestos
                : 0m;
        }

        /// <summary>El pedimento capturado, normalizado, o null si no se capturó ninguno.</summary>
        private string? PedimentoCapturado()
        {
            // Normalization has to succeed and produce a non-empty value; otherwise no Pedimento
            // column is written.
            return _proveedorExtranjero
                   && IxriZo.Core.Compras.PedimentoImportacion.Normalizar(_txtPedimento?.Text, out var pedimento, out _)
                   && pedimento.Length > 0
                ? pedimento
                : null;
        }

        /// <summary>
        /// Revisa los datos de la importación de un proveedor extranjero antes de guardar y avisa qué corregir.
        /// </summary>
        private bool ImportacionValida()
        {
            if (!_proveedorExtranjero)
            {
                return true;
            }
            // The document-tax check comes first. While the document tax rate is still active, the
            // pedimento rules are not evaluated.
            var motivo = ImpuestosDelDocumentoPrendidos()
                ? "La factura de un proveedor extranjero no lleva IVA ni IEPS mexicanos: se pagan en la aduana. Vuelva a elegir al proveedor para que la tasa del documento quede en 0, y capture el IVA de importación con su pedimento."
                : IxriZo.Core.Compras.PedimentoImportacion.Validar(
                    _txtPedimento?.Text, IvaImportacionCapturado(), ImpuestosImportacionCapturados(), _proveedorExtranjero);
            if (motivo == null)
            {
                return true;
            }
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                motivo + "\n\nCorríjalo o deje en blanco los campos de la importación para guardar la compra.",
                "Revise la importación", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            _txtPedimento?.Focus();
            return false;
        }

        /// <summary>
        /// Muestra u oculta los campos de importación según si el proveedor es o no extranjero —
        /// el pedimento y el IVA de importación no aplican al comprarle a un proveedor nacional.
        /// Con un proveedor NACIONAL además se limpian sus valores.
        /// </summary>
        private void MostrarImportacion(bool extranjero)
        {
            _proveedorExtranjero = extranjero;
            // The tax rule is switched before the controls change visibility, so the totals match
            // the supplier type.
            ApagarImpuestosPorRegla(extranjero);
            foreach (var c in _controlesImportacion)
            {
                c.Visible = extranjero;
            }
            // Values are cleared only for a domestic supplier. For a foreign one, whatever was
            // typed in the boxes is kept.
            if (!extranjero)
            {
                foreach (var edit in new[] { _txtPedimento, _txtIvaImportacion, _txtImpuestosImportacion })
                {
                    if (edit != null)
                    {
                        edit.Text = string.Empty;
                        edit.ErrorText = string.Empty; // también el aviso de un valor mal capturado
                    }
                }
            }
        }

        /// <summary>
        /// El descuento del proveedor, en pesos — si se capturó uno. NO se recorta a ningún total aquí: el tope se
        /// pone dentro de <see cref="IxriZo.Core.Compras.DescuentoProveedor.Repartir"/>.
        /// </summary>
        private decimal MontoDescuentoProveedor
        {
            get
            {
                // Unreadable, zero or negative amounts all mean no supplier discount.
                if (!LeerImporte(_txtDescProvMonto?.Text, out var monto) || monto <= 0)
                {
                    return 0m;
                }
                // Mientras la captura está llevada a pesos, el monto tecleado en la moneda del proveedor se convierte
                // con el tipo de cambio de la compra.
                if (_capturaEnMoneda is { } tc)
                {
                    return IxriZo.Core.Compras.MonedaProveedor.APesos(monto, tc.Tc.TipoCambio);
                }
                return monto;
            }
        }

        /// <summary>El total de la compra incluye el impuesto de los renglones: el descuento es sobre el NETO a pagar.</summary>
        private IxriZo.Core.Compras.DescuentoProveedor.Reparto RepartoMontoProveedor(
            System.Collections.Generic.List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> lineas)
        {
            // The tax-included mode is only requested when there is a discount to spread, so a
            // zero discount never changes how lines are handled.
            return IxriZo.Core.Compras.DescuentoProveedor.Repartir(lineas, decimal.Zero, MontoDescuentoProveedor,
                montoIncluyeImpuesto: MontoDescuentoProveedor > decimal.Zero
                                 && IxriZo.Compras.DescuentoCompraConfig.IncluyeImpuesto);
        }

        /// <summary>
        /// El descuento del proveedor ya repartido entre los renglones: es DE la compra y se guarda en DetalleCompras, así
        /// que Compras.Descuento y las pólizas cuadran con el Total real.
        /// </summary>
        protected override System.Collections.Generic.List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> LineasDelDocumentoParaTotales(
            System.Collections.Generic.List<IxriZo.Core.Ventas.VentaCalculo.LineaInput> lineas)
        {
            // The base totals are computed from lines that already carry the supplier discount, so
            // the screen total matches what is saved.
            return RepartoMontoProveedor(lineas).Lineas.ToList();
        }

        /// <summary>Por CUÁNTO se multiplica cada renglón para quedarse con su costo descontado (0,95 con 5 % de descuento).</summary>
        private decimal[] FactorDescuentoPorFila()
        {
            // The result has one entry per detail row. Rows beyond the split, and rows with price
            // 0, keep a factor of 1.
            var reparto = RepartoMontoProveedor(LineasFiscalesDelDocumento());
            var filas = new decimal[dtDetalle.Rows.Count];
            for (var i = 0; i < filas.Length; i++)
            {
                filas[i] = 1m;
                if (i < reparto.Lineas.Count && reparto.Lineas[i] is { PrecioUnitario: > 0 } linea)
                {
                    // Example: a price of 10 discounted to 9.50 gives 9.50 / 10 = 0.95.
                    // Multiplying the captured price by 0.95 gives the discounted cost.
                    filas[i] = IxriZo.Core.Compras.DescuentoProveedor.PrecioUnitarioDescontado(linea)
                               / linea.PrecioUnitario;
                }
            }
            return filas;
        }

        public ComprasFrm()
        {
            this.InitializeComponent();
            // MostrarPagos is set before the grid and panel are built, so the base form already
            // has the payments area when the panel is attached.
            MostrarPagos = true;
            this.Text = "Registro de Compras";
            OcultarOpcionesNoAplicables();
            ConfigurarGridCompras();
            ConstruirPanelCompra();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The base load can close the form, for example when a permission or cash-drawer check
            // fails. Nothing else is touched after that.
            if (IsDisposed || Disposing)
            {
                return;
            }
            // Renaming labels is cosmetic. A failure here is logged and the form still opens.
            try
            {
                RotularColumnasDeCosto();
                AjustarVocabularioCompra();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComprasFrm] vocabulario: " + ex.Message);
            }
        }

        /// <summary>Lee un control privado del formulario base por su nombre.</summary>
        private T? CampoBase<T>(string nombre) where T : class
        {
            // This goes by the private field name in FrmDocumentoVentaBase. If that field is
            // renamed, it returns null without any error and the label keeps its sales text.
            return typeof(FrmDocumentoVentaBase)
                .GetField(nombre, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(this) as T;
        }

        /// <summary>Cambia los textos del punto de venta por los de una compra y oculta lo que no aplica.</summary>
        private void AjustarVocabularioCompra()
        {
            var pestana = CampoBase<DevExpress.XtraTab.XtraTabPage>("xtraTabPagePuntoDeVenta");
            if (pestana != null)
            {
                pestana.Text = "Captura de la compra";
            }
            foreach (var nombre in new[] { "lblCambio", "lblCambioPago" })
            {
                var lbl = CampoBase<DevExpress.XtraEditors.LabelControl>(nombre);
                if (lbl != null)
                {
                    lbl.Text = "Pagado de más:";
                }
            }
            var lblCajero = CampoBase<DevExpress.XtraEditors.LabelControl>("lblCajero");
            if (lblCajero != null)
            {
                lblCajero.Text = "Capturó:";
            }
            var lblDocumento = CampoBase<DevExpress.XtraEditors.LabelControl>("lblDocumento");
            if (lblDocumento != null)
            {
                lblDocumento.Text = "Nuestro folio:";
            }
            foreach (var nombre in new[] { "lblVendedor", "txtVendedor", "lblDescuentoGeneral", "txtDescuentoGeneral" })
            {
                var control = CampoBase<System.Windows.Forms.Control>(nombre);
                if (control != null)
                {
                    control.Visible = false;
                }
            }
            foreach (var nombre in new[] { "bbF10AbreCajon", "bbF2Retiros", "bbF3Reimpresiones" })
            {
                var boton = CampoBase<DevExpress.XtraBars.BarButtonItem>(nombre);
                if (boton != null)
                {
                    boton.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
                    boton.Enabled = false;
                }
            }
            var btnCobrar = CampoBase<DevExpress.XtraBars.BarButtonItem>("bbInsertCobrar");
            if (btnCobrar != null)
            {
                btnCobrar.Caption = "Pagar y guardar";
                btnCobrar.Hint = "Capturar cómo se le paga al proveedor y guardar la compra (Insert)";
            }
            var btnProveedor = CampoBase<DevExpress.XtraBars.BarButtonItem>("bbF6AltaClientes");
            if (btnProveedor != null)
            {
                btnProveedor.Caption = "Proveedor (F6)";
                btnProveedor.Hint = "Buscar o dar de alta el proveedor de la compra";
            }
        }

        private void OcultarOpcionesNoAplicables()
        {
            // The quotation lookup is hidden only if the base field exists under this exact name.
            if (typeof(FrmDocumentoVentaBase)
                    .GetField("bbF9LocalizaCotizacion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(this) is DevExpress.XtraBars.BarButtonItem btn)
            {
                btn.Visibility = DevExpress.XtraBars.BarItemVisibility.Never;
            }
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            bool manejado;
            switch (keyData)
            {
                case System.Windows.Forms.Keys.Escape:
                    manejado = CerrarDocumento();
                    break;
                case System.Windows.Forms.Keys.F1:
                    manejado = EjecutarBotonBarra("barButtonItem1");
                    break;
                case System.Windows.Forms.Keys.F5:
                    manejado = EjecutarBotonBarra("bbF5Cobranza");
                    break;
                case System.Windows.Forms.Keys.F6:
                    manejado = EjecutarBotonBarra("bbF6AltaClientes");
                    break;
                case System.Windows.Forms.Keys.F8:
                    manejado = EjecutarBotonBarra("bbF8CantidadPrevia");
                    break;
                case System.Windows.Forms.Keys.F10:
                // Drawer, withdrawals and reprints are swallowed by returning true, so the base
                // form never runs them for a purchase.
                case System.Windows.Forms.Keys.F2:
                case System.Windows.Forms.Keys.F3:
                    // Cajón, retiros y reimpresiones no aplican a una compra.
                    manejado = true;
                    break;
                case System.Windows.Forms.Keys.F12:
                    manejado = EjecutarBotonBarra("bbF12AltaArticulo");
                    break;
                case System.Windows.Forms.Keys.PageUp:
                    manejado = EjecutarBotonBarra("bbAvPagPrimero");
                    break;
                case System.Windows.Forms.Keys.PageDown:
                    manejado = EjecutarBotonBarra("bbRetPagUltimo");
                    break;
                default:
                    manejado = false;
                    break;
            }
            // Keys not handled here, or whose button is not found, fall through to the base form.
            return manejado || base.ProcessCmdKey(ref msg, keyData);
        }

        protected override decimal CostoUnitarioPropuesto(int idArticulo)
        {
            // Articles that are not saved yet, with an id of 0 or less, get no proposed cost, and
            // nothing is cached for them.
            if (idArticulo <= 0)
            {
                return 0m;
            }
            // The cache holds prices already in the currency being captured. It is cleared when
            // the supplier or currency changes and after each saved purchase; otherwise stale
            // values would be proposed.
            if (_costoPropuestoCache.TryGetValue(idArticulo, out var cached))
            {
                return cached;
            }
            // With no supplier chosen, 0 is sent, so the lookup does not filter by supplier.
            var precioPesos = IxriZo.Compras.CostoProveedorService.CostoPropuesto(
                _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : 0,
                idArticulo,
                Program.IdAlmacen.GetValueOrDefault());
            // El costo anterior se guarda en PESOS, así que se lleva a la moneda en que se está capturando ESTA compra;
            // sin tipo de cambio no hay costo que proponer.
            var precio = PrecioUnitarioEnUnidadesDeCaptura(idArticulo, precioPesos);
            if (_monedaCompra is { EsPesos: false } moneda)
            {
                // For a foreign currency with no exchange rate yet, 0 is cached. It stays until
                // the currency changes, which clears the cache.
                precio = moneda.Factor is { } factor
                    ? IxriZo.Core.Compras.MonedaProveedor.PrecioAMoneda(precio, factor)
                    : 0m;
            }
            _costoPropuestoCache[idArticulo] = precio;
            return precio;
        }

        /// <summary>
        /// Lleva a pesos, con el tipo de cambio de la compra, los precios e importes de los renglones y los pagos. Los
        /// originales quedan en <see cref="_capturaEnMoneda"/> para restaurarlos con <see cref="RestaurarCaptura"/>.
        /// </summary>
        private void LlevarCapturaAPesos(IxriZo.Core.Compras.MonedaProveedor.TipoCambioCompra tc)
        {
            // The total is read before the tables are swapped, so it is still in the supplier's
            // currency and becomes TotalMoneda.
            var totalMoneda = CalcularTotalesDocumento().Item5;
            var tipoCambio = tc.TipoCambio;
            // The tables are copied so the originals stay untouched for RestaurarCaptura.
            var detalle = dtDetalle.Copy();
            foreach (DataRow fila in detalle.Rows)
            {
                // Deleted rows are skipped because their values can't be read or written.
                if (fila.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                foreach (var columna in ColumnasPrecioRenglon)
                {
                    // Null cells stay null. Converting them would throw.
                    if (detalle.Columns.Contains(columna) && fila[columna] != DBNull.Value)
                    {
                        fila[columna] = IxriZo.Core.Compras.MonedaProveedor.PrecioAPesos(Convert.ToDecimal(fila[columna]), tipoCambio);
                    }
                }
                foreach (var columna in ColumnasImporteRenglon)
                {
                    if (detalle.Columns.Contains(columna) && fila[columna] != DBNull.Value)
                    {
                        fila[columna] = IxriZo.Core.Compras.MonedaProveedor.APesos(Convert.ToDecimal(fila[columna]), tipoCambio);
                    }
                }
            }
            var pagos = dtPagos.Copy();
            if (pagos.Columns.Contains("Monto"))
            {
                foreach (DataRow fila in pagos.Rows)
                {
                    if (fila.RowState != DataRowState.Deleted && fila["Monto"] != DBNull.Value)
                    {
                        fila["Monto"] = IxriZo.Core.Compras.MonedaProveedor.APesos(Convert.ToDecimal(fila["Monto"]), tipoCambio);
                    }
                }
            }
            // The stash keeps references to the original tables. The converted copies only replace
            // them from here until RestaurarCaptura.
            _capturaEnMoneda = new CapturaEnMoneda(tc, totalMoneda, dtDetalle, dtPagos);
            dtDetalle = detalle;
            dtPagos = pagos;
        }

        /// <summary>Regresa los renglones y pagos capturados en la moneda del proveedor.</summary>
        private void RestaurarCaptura()
        {
            // Calling this with nothing stashed does nothing, so it can run both after a commit
            // and from the error handler.
            var captura = _capturaEnMoneda;
            if (captura == null)
            {
                return;
            }
            dtDetalle = captura.Detalle;
            dtPagos = captura.Pagos;
            _capturaEnMoneda = null;
        }

        /// <summary>Reparte el flete y los impuestos de importación entre los renglones, o nada si no hay qué repartir.</summary>
        private IxriZo.Core.Compras.ProrrateoCompra.Plan? PlanearFleteCompra()
        {
            // Freight and import taxes are spread together. Freight can be negative (a bonus), so
            // two amounts can add up to exactly 0 and nothing is spread.
            var monto = FleteCapturado() + ImpuestosImportacionCapturados();
            if (monto == 0m)
            {
                return null;
            }
            var lineas = new System.Collections.Generic.List<IxriZo.Core.Compras.ProrrateoCompra.Linea>();
            for (var i = 0; i < dtDetalle.Rows.Count; i++)
            {
                var fila = dtDetalle.Rows[i];
                var cantidad = Convert.ToDecimal(fila["Cantidad"]);
                var precio = fila.Table.Columns.Contains("PrecioUnitario") ? Convert.ToDecimal(fila["PrecioUnitario"]) : 0m;
                // The amount of each row is its net unit price times its quantity. The row index
                // is kept so the plan can be matched back to dtDetalle.
                lineas.Add(new IxriZo.Core.Compras.ProrrateoCompra.Linea(i, cantidad, PrecioUnitarioNetoLinea(fila, precio) * cantidad));
            }
            return IxriZo.Core.Compras.ProrrateoCompra.Repartir(lineas, monto, CriterioProrrateoConfig());
        }

        /// <summary>Reparte las piezas bonificadas entre los renglones, si la bonificación está activa y hay alguna.</summary>
        private IxriZo.Core.Compras.BonificacionCompra.Plan? PlanearBonificacion(System.Collections.Generic.Dictionary<int, decimal> extraPorFila)
        {
            if (!IxriZo.Compras.BonificacionCompraConfig.Activa)
            {
                return null;
            }
            var lineas = new System.Collections.Generic.List<IxriZo.Core.Compras.BonificacionCompra.Linea>();
            // This array comes from the same dtDetalle, so its length is the same as the row count
            // used in this loop.
            var factores = FactorDescuentoPorFila();
            for (var i = 0; i < dtDetalle.Rows.Count; i++)
            {
                var fila = dtDetalle.Rows[i];
                var idArticulo = fila.Table.Columns.Contains("ArticuloId") && fila["ArticuloId"] != DBNull.Value
                    ? Convert.ToInt32(fila["ArticuloId"])
                    : 0;
                var cantidad = Convert.ToDecimal(fila["Cantidad"]);
                var precio = fila.Table.Columns.Contains("PrecioUnitario") ? Convert.ToDecimal(fila["PrecioUnitario"]) : 0m;
                // The bonus is based on the discounted net cost plus the freight share, the same
                // cost that GuardarCompra sends to the average-cost update.
                var costo = PrecioUnitarioNetoLinea(fila, precio * factores[i]);
                if (extraPorFila.TryGetValue(i, out var extra))
                {
                    costo += extra;
                }
                lineas.Add(new IxriZo.Core.Compras.BonificacionCompra.Linea(i, idArticulo, cantidad, costo));
            }
            // Warnings from the bonus split are only logged. The purchase is still saved.
            var plan = IxriZo.Core.Compras.BonificacionCompra.Repartir(lineas, true);
            foreach (var aviso in plan.Avisos)
            {
                IxriZo.Helpers.AppLogger.Warn("[Compra] bonificación: " + aviso);
            }
            // A plan with nothing to spread becomes null, so callers only check HasValue.
            return plan.Hay ? plan : null;
        }

        private static IxriZo.Core.Compras.CriterioProrrateo CriterioProrrateoConfig()
        {
            try
            {
                // A missing or unreadable setting falls back to spreading by amount.
                return IxriZo.Core.Compras.ProrrateoCompra.LeerCriterio(
                    new IxriZo.Configuracion.ConfigService().Get("COMPRAS_PRORRATEO_CRITERIO"));
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[Compra] criterio de prorrateo: " + ex.Message);
                return IxriZo.Core.Compras.CriterioProrrateo.PorImporte;
            }
        }

        /// <summary>Si hay renglones sin guardar, pregunta antes de cerrar el formulario.</summary>
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Si hay renglones capturados y NO guardados, no se cierra en silencio: se pregunta primero, para que el
            // capturista confirme que desea descartarlos.
            if (!e.Cancel && e.CloseReason != System.Windows.Forms.CloseReason.WindowsShutDown
                && dtDetalle != null && dtDetalle.Rows.Count > 0 && !ConfirmarDescartarCompra())
            {
                // Setting Cancel keeps the form open with the lines untouched.
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Confirma descartar los renglones capturados y, de ser así, limpia el formulario. Compartido por «Esc» y por la X
        /// de la ventana para que los dos caminos pregunten igual.
        /// </summary>
        private bool ConfirmarDescartarCompra()
        {
            // The cell being edited is committed first, so the row count in the message includes
            // it.
            try { GridDetalleView?.PostEditor(); } catch { }
            if (DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "Hay " + dtDetalle.Rows.Count + " renglón(es) capturados en esta compra que NO se han guardado.\n\n" +
                    "¿Cerrar y descartarlos?",
                    "Compra sin guardar",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            {
                return false;
            }
            // The panel is cleared only after the user confirms. Cancelling keeps everything.
            LimpiarFormularioVenta();
            LimpiarPanelCompra();
            return true;
        }

        protected override void AbrirCobranza()
        {
            using var frm = new IxriZo.Proveedores.FrmPagosProveedor(_clienteIdSeleccionado);
            frm.ShowDialog(this);
        }

        protected override void AbrirMovimientosAlmacen()
        {
            IxriZo.Inventario.FrmMovimientoInventario.Mostrar(this, null);
        }

        protected override void AsignarClienteSeleccionado(int proveedorId)
        {
            // En Compras, lo elegido en f6 es un PROVEEDOR (Proveedores), no un cliente.
            if (proveedorId <= 0)
            {
                return;
            }

            _clienteIdSeleccionado = proveedorId;
            // Proposed costs depend on the supplier, so cached ones from another supplier must go.
            _costoPropuestoCache.Clear();

            var nombreProveedor = "PROVEEDOR GENERAL";
            var extranjero = false;
            try
            {
                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();

                // Nombre, RFC y país de residencia fiscal del proveedor: de ellos depende si es extranjero.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
IF COL_LENGTH('dbo.Proveedores', 'PaisResidenciaFiscal') IS NOT NULL
    EXEC sp_executesql N'SELECT TOP 1 ISNULL(Nombre, N''''), RFC, PaisResidenciaFiscal FROM dbo.Proveedores WHERE IdProveedor = @id',
                       N'@id INT', @id = @id;
ELSE
    SELECT TOP 1 ISNULL(Nombre, N''), RFC, CAST(NULL AS NVARCHAR(3)) FROM dbo.Proveedores WHERE IdProveedor = @id;", cn);
                cmd.Parameters.AddWithValue("@id", proveedorId);
                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                {
                    var nombre = rd.IsDBNull(0) ? string.Empty : rd.GetString(0).Trim();
                    if (!string.IsNullOrWhiteSpace(nombre))
                    {
                        nombreProveedor = nombre;
                    }
                    extranjero = IxriZo.Core.Contabilidad.DiotCalculo.EsExtranjero(
                        rd.IsDBNull(1) ? null : rd.GetValue(1)?.ToString(),
                        rd.IsDBNull(2) ? null : rd.GetValue(2)?.ToString());
                }
            }
            catch (Exception ex)
            {
                // con el id basta para seguir
                IxriZo.Helpers.AppLogger.Debug("[Compra] proveedor elegido: " + ex.Message);
            }

            // The import fields are switched on every supplier change, including their cleanup for
            // a domestic supplier.
            MostrarImportacion(extranjero);
            SetTextEdit("txtClienteNombre", nombreProveedor);
            FocusArticulo();
        }

        /// <summary>
        /// Muestra el buscador de PROVEEDORES (no de clientes) cuando se escribe en "Proveedor" o se presiona
        /// F6 en la ventana de Compras.
        /// </summary>
        protected override void MostrarBuscadorClientes()
        {
            if (IxriZo.Proveedores.FrmBuscarProveedor.Elegir(this, out var provId, out var nombre))
            {
                AsignarClienteSeleccionado(provId);
                if (!string.IsNullOrWhiteSpace(nombre))
                {
                    SetTextEdit("txtClienteNombre", nombre);
                }
            }
            // Sin el folio de la factura del proveedor, el foco va a ese campo.
            if (_clienteIdSeleccionado > 0 && string.IsNullOrWhiteSpace(_txtReferenciaProveedor?.Text))
            {
                _txtReferenciaProveedor?.Focus();
                return;
            }
            FocusArticulo();
        }

        /// <summary>
        /// El folio de la compra del PROVEEDOR (lo impreso en su factura), como lo dejó el capturista en el panel. Es opcional:
        /// en blanco se guarda Compras.Referencia en NULL, igual que el UUID.
        /// </summary>
        private string? ReferenciaProveedorCapturada()
        {
            return IxriZo.Core.Compras.ReferenciaCompra.ParaGuardar(_txtReferenciaProveedor?.Text);
        }

        /// <summary>Revisa si la configuración exige el folio de la factura del proveedor; si falta, lleva el foco ahí.</summary>
        private bool ExigirReferenciaDeCompra()
        {
            // When the setting does not require the number, or it was typed, saving continues.
            if (IxriZo.Compras.ReferenciaCompraUi.RevisarExigencia(this, ReferenciaProveedorCapturada()))
            {
                return true;
            }
            try { _txtReferenciaProveedor?.Focus(); } catch { }
            return false;
        }

        /// <summary>
        /// El folio de la compra del proveedor antes de guardar: si ya existe esa misma factura del mismo proveedor,
        /// avisa y pide confirmar. Devuelve true si se sigue guardando.
        /// </summary>
        private bool ConfirmarSiEsCompraDuplicada()
        {
            // Before saving, totals are still in the captured currency.
            var (_, _, _, _, totalAPagar) = CalcularTotalesDocumento();
            // Los importes ya guardados están en pesos: el total capturado en otra moneda se convierte antes de comparar.
            var factorCaptura = FactorCapturaAPesos();
            // This returns 1 for pesos or when no exchange rate is set, so there is no conversion
            // then.
            if (factorCaptura != 1m)
            {
                totalAPagar = IxriZo.Core.Compras.MonedaProveedor.APesos(totalAPagar, factorCaptura);
            }
            return IxriZo.Compras.ReferenciaCompraUi.ConfirmarSiNoEstaCapturada(
                this, _clienteIdSeleccionado, ReferenciaProveedorCapturada(),
                IxriZo.Configuracion.HorarioSistema.Ahora(), totalAPagar);
        }

        /// <summary>
        /// El folio de la compra, leído dentro de la transacción.
        /// </summary>
        private static string? FolioDeCompraEnTrx(Microsoft.Data.SqlClient.SqlTransaction trx, int idCompra)
        {
            try
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT Folio FROM dbo.Compras WHERE IdCompra = @id", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@id", idCompra);
                // Any error yields null. It is only used as a fallback reference for supplier
                // movements.
                return IxriZo.Core.Compras.ReferenciaCompra.ParaGuardar(cmd.ExecuteScalar()?.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Valida la compra y la guarda en una sola transacción: encabezado y renglones, cargo y pagos al proveedor,
        /// créditos por devolución, caja, costos, movimientos de inventario, lotes y libro de controlados.
        /// </summary>
        protected override void GuardarCompra()
        {
            // The checks run in order and each can stop the save by itself. All of them run before
            // anything is converted or opened, so a rejection leaves the screen as it was.
            if (dtDetalle.Rows.Count == 0)
            {
                return;
            }
            if (!RenglonesCompletos())
            {
                return;
            }
            if (!ImportesDelPanelLegibles())
            {
                return;
            }
            if (!ImportacionValida())
            {
                return;
            }
            if (_monedaCompra != null && !_monedaCompra.Validar(this))
            {
                return;
            }
            if (!PermitirCompraSinProveedor() && _clienteIdSeleccionado <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Seleccione un proveedor para registrar la compra.", "Validación",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                MostrarBuscadorClientes();
                return;
            }
            if (!ExigirReferenciaDeCompra())
            {
                return;
            }
            if (!RevisarUuidCapturado())
            {
                return;
            }
            if (!ConfirmarSiEsCompraDuplicada())
            {
                return;
            }
            // The payment check runs before the credit check, because it can rewrite the Monto of
            // credit rows to the approved amount.
            if (!FormasDePagoDeCompraValidas())
            {
                return;
            }
            if (!CreditoConProveedor())
            {
                return;
            }

            try
            {
                // Una compra en otra moneda se guarda en pesos con el tipo de cambio resuelto.
                var tipoCambio = _monedaCompra?.Resolver();
                if (tipoCambio != null && tipoCambio.Resuelto
                    && !IxriZo.Core.Compras.MonedaProveedor.EsPesos(tipoCambio.Moneda))
                {
                    // Everything below reads dtDetalle and dtPagos in pesos. On any exception the
                    // catch puts the original tables back.
                    LlevarCapturaAPesos(tipoCambio);
                }

                using var cn = IxriZo.Helpers.SqlConnectionFactory.OpenNew();
                // If an exception happens before Commit, disposing the transaction rolls back
                // every insert below.
                using var trx = cn.BeginTransaction();
                if (!TablaExiste("Compras", trx))
                {
                    throw new InvalidOperationException("No existe la tabla 'Compras'. Ejecute 'Crear Base de datos' y luego 'Crear todas las tablas'.");
                }

                // Computed after the switch to pesos, so every amount saved is in pesos.
                var (subtotalDocumento, descuento, iva, ieps, totalAPagar) = CalcularTotalesDocumento();
                // The subtotal is net of discount and never goes below zero.
                var subtotal = Math.Max(0m, subtotalDocumento - descuento);
                var impuestos = iva + ieps;
                var total = totalAPagar;
                var pagos = ObtenerPagosCompraAplicados();
                var pagado = pagos.Sum(p => p.Monto);
                var creditosDevolucion = _creditosDevolucionCompra.Sum(x => x.Monto);
                // Example: total 1,000 with 400 paid and a 200 return credit gives porPagar 600
                // and saldoPendiente 400. The purchase counts as on credit because porPagar is
                // above 0.
                var porPagar = Math.Max(0m, total - pagado);
                var saldoPendiente = Math.Max(0m, porPagar - creditosDevolucion);
                // The header keeps only the first payment row's form of payment, or 1 when there
                // is none.
                var idFormaPago = dtPagos.Rows.Count > 0 && dtPagos.Rows[0]["IdFormaPago"] != DBNull.Value
                    ? Convert.ToInt32(dtPagos.Rows[0]["IdFormaPago"])
                    : 1;
                // Supplier movements need an id, so 1 stands in when none was chosen. Lots and
                // supplier costs get 0 (idProveedorDeclarado) instead, which they store as no
                // supplier.
                var idProveedor = _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : 1;
                var idProveedorDeclarado = _clienteIdSeleccionado > 0 ? _clienteIdSeleccionado : 0;
                var aCredito = porPagar > 0m;
                // The plan has to exist before InsertarCompra, which reads its criterion for the
                // CriterioProrrateo column.
                _planFlete = PlanearFleteCompra();

                var idCompra = InsertarCompra(trx, idProveedor, idFormaPago, subtotal, impuestos, total, saldoPendiente, ieps, descuento, out var folio);

                var uuid = UuidCapturado();
                if (uuid != null)
                {
                    // The UUID is checked again inside the transaction. If it is taken, the throw
                    // rolls back the header as well.
                    var ocupado = IxriZo.Compras.CfdiXml.CfdiRecibidosService.RegistrarEnTx(
                        trx, uuid, null, Program.UsuarioActual?.IdUsuario ?? 1, idCompra, null);
                    if (ocupado.HasValue)
                    {
                        throw new InvalidOperationException(ocupado.Value.Motivo(uuid));
                    }
                }

                InsertarDetalleCompraSiExiste(trx, idCompra);

                // Supplier movements always get a reference: our own folio when the supplier's
                // number was left blank.
                var referencia = ReferenciaProveedorCapturada() ?? FolioDeCompraEnTrx(trx, idCompra);
                var idUsuario = Program.UsuarioActual?.IdUsuario;
                var nombreUsuario = Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario;

                // Cargo al proveedor por el total de la compra.
                var planCargo = IxriZo.Core.Compras.CargoCompraPlan.Planear(
                    aCredito, total, pagos.Select(x => x.Monto).ToList(), IxriZo.Compras.ContadoEstadoCuentaConfig.Activa);
                // Only set for a foreign-currency capture. The movement then also records the
                // currency, rate and total in that currency.
                var capturaMoneda = _capturaEnMoneda;
                var enMoneda = capturaMoneda != null
                    ? IxriZo.Core.Compras.MonedaProveedor.EnMoneda.De(capturaMoneda.Tc.Moneda, capturaMoneda.Tc.TipoCambio, capturaMoneda.TotalMoneda)
                    : null;
                IxriZo.Proveedores.MovimientosProveedoresService.RegistrarMovimiento(
                    idProveedor, IxriZo.Core.Compras.CargoCompraPlan.ConceptoDelCargo(planCargo), total, idCompra, null,
                    referencia, "Cargo por compra", idUsuario, null, trx, null, null, true, null, enMoneda, null, null,
                    null, null, null);

                // Un abono por cada pago capturado.
                foreach (var pago in pagos)
                {
                    IxriZo.Proveedores.MovimientosProveedoresService.RegistrarPago(
                        idProveedor, pago.Monto, pago.IdFormaPago, idCompra, referencia, "Pago de compra", idUsuario,
                        nombreUsuario, 1m, "MXN", IxriZo.Core.Compras.CargoCompraPlan.ConceptoDelAbono(planCargo), trx,
                        null, true, null, null, null);
                }

                foreach (var credito in _creditosDevolucionCompra)
                {
                    // Each return credit is applied inside the same transaction, against the
                    // approved amount chosen in FormasDePagoDeCompraValidas.
                    IxriZo.Compras.CreditoCompraUi.AplicarEnTx(trx.Connection, trx, idCompra, idProveedor, credito, "ComprasFrmEntry.GuardarCompra");
                }

                var resultadoCaja = IxriZo.Cajas.CajaService.AplicarCompraEnCaja(
                    Program.IdTienda, Program.IdCaja, idCompra,
                    pagos.Select(p => new IxriZo.Cajas.CajaService.PagoCompraCaja
                    {
                        IdFormaPago = p.IdFormaPago,
                        NombreForma = p.FormaPago,
                        Monto = p.Monto
                    }),
                    trx);

                var repreciar = new System.Collections.Generic.List<(int, decimal, decimal)>();
                // Composite articles are only collected when the setting asks for them. A null
                // list tells ActualizarCostoPorCompra to skip them.
                var repreciarCompuestos = IxriZo.Compras.RepreciarConfig.IncluyeCompuestos
                    ? new System.Collections.Generic.List<(int, decimal, decimal)>()
                    : null;

                // Costo extra unitario por renglón que le toca del flete y los impuestos de importación.
                var extraPorFila = new System.Collections.Generic.Dictionary<int, decimal>();
                if (_planFlete.HasValue)
                {
                    var plan = _planFlete.Value;
                    // A plan that cannot be applied leaves every row without extra cost. Its
                    // reason, if any, is only logged.
                    if (plan.Aplica)
                    {
                        foreach (var reparto in plan.Repartos)
                        {
                            extraPorFila[reparto.Indice] = reparto.CostoExtraUnitario;
                        }
                    }
                    else if (plan.Motivo.Length > 0)
                    {
                        IxriZo.Helpers.AppLogger.Warn("[Compra] flete NO repartido: " + plan.Motivo);
                    }
                }

                // Built after the freight shares so that diluted bonus costs already include them.
                var bonificacion = PlanearBonificacion(extraPorFila);
                var nombreAlmacen = IxriZo.Trazabilidad.RolloService.NombreAlmacen(Program.IdAlmacen);
                var piezas = PiezasRecibidasDelDetalle();
                // Computed again here, from dtDetalle in pesos. The array is indexed by row
                // position, the same as indice.
                var factores = FactorDescuentoPorFila();
                var indice = -1;
                foreach (DataRow row in dtDetalle.Rows)
                {
                    indice++;
                    var idArticulo = Convert.ToInt32(row["ArticuloId"]);
                    var cantidad = Convert.ToDecimal(row["Cantidad"]);
                    var precio = row.Table.Columns.Contains("PrecioUnitario") ? Convert.ToDecimal(row["PrecioUnitario"]) : 0m;
                    var idAlmacen = IxriZo.Configuracion.ContextoCaja.IdAlmacenRequerido;
                    var costoNeto = PrecioUnitarioNetoLinea(row, precio * factores[indice]);
                    var costo = costoNeto;
                    if (extraPorFila.TryGetValue(indice, out var extra))
                    {
                        costo += extra;
                    }
                    if (bonificacion.HasValue)
                    {
                        foreach (var linea in bonificacion.Value.Lineas)
                        {
                            // For a diluted line, the cost from the bonus plan replaces the cost
                            // with freight.
                            if (linea.Indice == indice && linea.Diluido)
                            {
                                costo = linea.CostoUnitario;
                                break;
                            }
                        }
                    }
                    // A cost of zero or less leaves the average cost alone and is not offered for
                    // repricing. The stock entry below is still recorded.
                    if (costo > 0m)
                    {
                        // The previous cost is read before the update, so the repricing dialog can
                        // compare old and new.
                        var costoAnterior = IxriZo.Inventario.CostosService.CostoPromedioActual(idArticulo, idAlmacen, trx);
                        IxriZo.Inventario.CostosService.ActualizarCostoPorCompra(idArticulo, idAlmacen, cantidad, costo, trx, repreciarCompuestos);
                        repreciar.Add((idArticulo, costoAnterior, costo));
                    }

                    IxriZo.Inventario.InventarioService.RegistrarMovimiento(
                        'E', idArticulo, idAlmacen, cantidad, idCompra, "Compra", Program.UsuarioActual?.IdUsuario ?? 1,
                        "Entrada por compra", trx, null, null, ReferenciaProveedorCapturada(), null, null, null);

                    // Only rows with a lot and a positive quantity create a lot entry.
                    RegistrarPiezaDeLinea(cn, trx, row, idArticulo, cantidad, idAlmacen, nombreAlmacen, idCompra, idProveedorDeclarado);

                    IxriZo.Farmacia.LibroControlCofepris.RegistrarSiControlado(
                        trx, "ENTRADA", idArticulo, cantidad, "COMPRA", idCompra, Program.UsuarioActual?.Usuario ?? string.Empty,
                        "Entrada por compra", null, "", null, "", "", "", "", null, "");

                    // The supplier cost saved is the discounted net cost, without the freight
                    // share or bonus dilution, so the next proposed cost does not carry freight.
                    IxriZo.Compras.CostoProveedorService.RegistrarCostoDeCompra(trx, idProveedorDeclarado, idArticulo, costoNeto);
                }

                trx.Commit();
                // Average costs have just changed, so proposed costs are fetched again.
                _costoPropuestoCache.Clear();

                // Kept before RestaurarCaptura clears the field, for the currency line in the
                // message.
                var capturaGuardada = _capturaEnMoneda;
                // Puts back the supplier-currency tables before clearing. The summary below reads
                // those restored rows.
                RestaurarCaptura();
                var resumen = ResumenCompraGuardada(folio, total, saldoPendiente);
                var enSuMoneda = capturaGuardada == null
                    ? ""
                    : "\nEn su moneda: " + IxriZo.Core.Compras.MonedaProveedor.Leyenda(
                          capturaGuardada.Tc.Moneda, capturaGuardada.TotalMoneda, capturaGuardada.Tc.TipoCambio, total) +
                      " (tipo de cambio: " + IxriZo.Core.Compras.MonedaProveedor.FuenteLegible(capturaGuardada.Tc.Fuente) + ").";
                var mensaje = resumen + enSuMoneda;

                LimpiarFormularioVenta();
                LimpiarPanelCompra();

                // The cash-drawer warning is appended only when the drawer service has one.
                var avisoCaja = IxriZo.Compras.CompraCajaAviso.Mensaje(resultadoCaja);
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    mensaje + (avisoCaja.Length == 0 ? string.Empty : "\n\n" + avisoCaja),
                    "Compra guardada", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);

                // Labels are offered after the form is cleared. The list was read before the save,
                // so it still holds the pieces.
                IxriZo.Trazabilidad.EtiquetasRolloUi.OfrecerImprimir(this, piezas, nombreAlmacen);

                var compuestos = new System.Collections.Generic.HashSet<int>();
                if (repreciarCompuestos != null)
                {
                    // Composite articles are added to the same list and also flagged by id, so the
                    // dialog can tell them apart.
                    foreach (var compuesto in repreciarCompuestos)
                    {
                        repreciar.Add(compuesto);
                        compuestos.Add(compuesto.Item1);
                    }
                }
                IxriZo.Compras.FrmRepreciarTrasCompra.OfrecerSiHayQue(
                    this, repreciar, Program.IdTienda, Program.IdAlmacen.GetValueOrDefault(), compuestos);
            }
            catch (Exception ex)
            {
                // Restores the captured values so the screen keeps what the user typed. Nothing
                // was committed.
                RestaurarCaptura();
                IxriZo.Diagnostico.ErroresUi.MostrarCompleto(this, "ComprasFrm.GuardarCompra",
                    "No se guardó la compra. No se registró nada: ni la entrada al almacén ni el cargo al proveedor; lo capturado sigue en pantalla.",
                    ex, null);
            }
        }

        /// <summary>El texto que confirma la compra guardada: folio, proveedor, factura, renglones, total y saldo a crédito.</summary>
        private string ResumenCompraGuardada(string folio, decimal total, decimal saldoPendiente)
        {
            // Invariant culture keeps the dot as decimal separator, e.g. 1,234.50.
            var cultura = System.Globalization.CultureInfo.InvariantCulture;
            var renglones = 0;
            var unidades = 0m;
            foreach (DataRow fila in dtDetalle.Rows)
            {
                // Deleted rows are not counted as lines or units.
                if (fila.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                renglones++;
                if (fila["Cantidad"] != DBNull.Value)
                {
                    unidades += Convert.ToDecimal(fila["Cantidad"]);
                }
            }
            var proveedor = GetTextEditValue("txtClienteNombre");
            var referencia = ReferenciaProveedorCapturada();
            var sb = new System.Text.StringBuilder();
            sb.Append($"Compra {folio} guardada.\n\n");
            sb.Append($"Proveedor: {(proveedor.Length > 0 ? proveedor : "—")}\n");
            sb.Append($"Factura / nota del proveedor: {referencia ?? "(no se capturó)"}\n");
            sb.Append($"{renglones} renglón(es), {unidades.ToString("#,##0.####", cultura)} unidad(es) — total ${total.ToString("#,##0.00", cultura)}");
            if (saldoPendiente > 0m)
            {
                sb.Append($"\nQueda a crédito: ${saldoPendiente.ToString("#,##0.00", cultura)} en la cuenta del proveedor.");
            }
            return sb.ToString();
        }

        /// <summary>Registra el lote (o rollo) de un renglón que lo trae capturado.</summary>
        private static void RegistrarPiezaDeLinea(
            Microsoft.Data.SqlClient.SqlConnection cnn,
            Microsoft.Data.SqlClient.SqlTransaction trx,
            DataRow row,
            int idArticulo,
            decimal cantidad,
            int idAlmacen,
            string? nombreAlmacen,
            int idCompra,
            int idProveedorDeclarado)
        {
            if (!row.Table.Columns.Contains("Lote"))
            {
                return;
            }
            var lote = row["Lote"] == DBNull.Value ? string.Empty : (row["Lote"]?.ToString() ?? string.Empty).Trim();
            // A blank lot or a quantity of 0 or less creates no lot entry.
            if (lote.Length == 0 || cantidad <= 0m)
            {
                return;
            }
            var esRollo = row.Table.Columns.Contains("EsRollo") && row["EsRollo"] != DBNull.Value && Convert.ToBoolean(row["EsRollo"]);
            // A null tone becomes empty, and a missing or null width becomes 0. The rollo note
            // leaves out whichever of the two is empty.
            var tono = !row.Table.Columns.Contains("LoteTono") || row["LoteTono"] == DBNull.Value
                ? string.Empty
                : row["LoteTono"]?.ToString() ?? string.Empty;
            var ancho = row.Table.Columns.Contains("LoteAncho") && row["LoteAncho"] != DBNull.Value
                ? Convert.ToDecimal(row["LoteAncho"])
                : 0m;

            var entrada = new IxriZo.Trazabilidad.EntradaLoteDto
            {
                IdArticulo = idArticulo,
                NumeroLote = lote,
                Cantidad = cantidad,
                Almacen = nombreAlmacen ?? string.Empty,
                IdAlmacen = idAlmacen <= 0 ? null : idAlmacen,
                IdProveedor = idProveedorDeclarado <= 0 ? null : idProveedorDeclarado,
                TipoDocumento = "COMPRA",
                IdDocumento = idCompra,
                Usuario = Program.UsuarioActual?.Usuario ?? string.Empty,
                Tono = tono,
                Ancho = ancho,
                EsPiezaUnica = esRollo,
                Observaciones = esRollo
                    ? "Alta de rollo " + lote
                      + (ancho > 0m ? $" · ancho {ancho:0.##} m" : string.Empty)
                      + (string.IsNullOrWhiteSpace(tono) ? string.Empty : " · tono " + tono.Trim())
                    : string.Empty
            };
            new IxriZo.Trazabilidad.TrazabilidadService().RegistrarEntradaLote(cnn, trx, entrada);
        }

        /// <summary>Las piezas con lote capturado, para ofrecer imprimir sus etiquetas.</summary>
        private System.Collections.Generic.List<IxriZo.Trazabilidad.PiezaRecibida> PiezasRecibidasDelDetalle()
        {
            var piezas = new System.Collections.Generic.List<IxriZo.Trazabilidad.PiezaRecibida>();
            if (!dtDetalle.Columns.Contains("Lote"))
            {
                return piezas;
            }
            foreach (DataRow fila in dtDetalle.Rows)
            {
                // Rows with no article are left out of the labels.
                if (fila["ArticuloId"] == DBNull.Value)
                {
                    continue;
                }
                var lote = fila["Lote"] == DBNull.Value ? string.Empty : (fila["Lote"]?.ToString() ?? string.Empty).Trim();
                if (lote.Length == 0)
                {
                    continue;
                }
                var idArticulo = Convert.ToInt32(fila["ArticuloId"]);
                var cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                var sku = dtDetalle.Columns.Contains("SKU") ? fila["SKU"]?.ToString() ?? string.Empty : string.Empty;
                var descripcion = dtDetalle.Columns.Contains("Descripcion") ? fila["Descripcion"]?.ToString() ?? string.Empty : string.Empty;
                piezas.Add(new IxriZo.Trazabilidad.PiezaRecibida(idArticulo, sku, descripcion, lote, cantidad));
            }
            return piezas;
        }

        /// <summary>
        /// Rechaza, ANTES de tocar nada, un renglón sin costo o sin cantidad: lleva al capturista a la casilla que falta
        /// y le dice qué capturar.
        /// </summary>
        private bool RenglonesCompletos()
        {
            for (var i = 0; i < dtDetalle.Rows.Count; i++)
            {
                var fila = dtDetalle.Rows[i];
                if (fila.RowState == System.Data.DataRowState.Deleted)
                {
                    continue;
                }
                var cantidad = fila["Cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Cantidad"]);
                var costo = fila["PrecioUnitario"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["PrecioUnitario"]);
                // Quantity is checked before cost, so a row missing both is reported as missing
                // quantity.
                var faltante = cantidad <= 0 ? "no tiene CANTIDAD" : costo <= 0 ? "no tiene COSTO" : null;
                if (faltante == null)
                {
                    continue;
                }
                var nombre = dtDetalle.Columns.Contains("Descripcion") ? (fila["Descripcion"]?.ToString() ?? string.Empty).Trim() : string.Empty;
                // En vez de solo avisar, lleva al operador A la casilla que falta.
                var gv = GridDetalleView;
                if (gv != null)
                {
                    // A row handle below 0 means the row is not visible in the view, so only the
                    // message is shown.
                    var handle = gv.GetRowHandle(i);
                    if (handle >= 0)
                    {
                        gv.FocusedRowHandle = handle;
                        // The cost cell gets focus only when the quantity is valid. Otherwise the
                        // quantity cell is focused.
                        gv.FocusedColumn = gv.Columns[costo <= 0 && cantidad > 0 ? "PrecioUnitario" : "Cantidad"];
                    }
                }
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    $"El renglón {i + 1}{(nombre.Length > 0 ? " — " + nombre : string.Empty)} {faltante}.\n\n" +
                    (costo <= 0 && cantidad > 0
                        ? "Capture el costo que dice la factura del proveedor: sin él la mercancía entraría a $0 y hundiría el costo promedio del artículo."
                        : "Capture cuántas piezas llegaron, o quite el renglón (Supr)."),
                    "Revise la compra",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inserta el encabezado de la compra y regresa su IdCompra; el folio interno de la compra sale en
        /// <paramref name="folio"/>.
        /// </summary>
        private int InsertarCompra(
            Microsoft.Data.SqlClient.SqlTransaction trx,
            int idProveedor,
            int idFormaPago,
            decimal subtotal,
            decimal iva,
            decimal total,
            decimal saldoPendiente,
            decimal ieps,
            decimal descuento,
            out string folio)
        {
            var idCaja = IxriZo.Configuracion.ContextoCaja.IdCajaRequerida;

            // Folio de la serie de compras de la caja; si no se puede generar, uno con la serie y la fecha y hora.
            try
            {
                // If the folio service throws or returns blank, the fallback below takes over, so
                // the header never goes without a folio.
                folio = new IxriZo.Servicios.FolioService().GenerarFolioEnTx(trx.Connection, trx, "C", idCaja);
            }
            catch (Exception exFolio)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComprasFrm] Folio: " + exFolio.Message);
                folio = string.Empty;
            }
            if (string.IsNullOrWhiteSpace(folio))
            {
                // The fallback is the series followed by the date and time down to the second,
                // e.g. CP plus yyyyMMddHHmmss.
                folio = $"{SerieFolio}{IxriZo.Configuracion.HorarioSistema.Ahora():yyyyMMddHHmmss}";
            }

            // Encabezado (COMPRAS)
            // Inserción dinámica: solo usamos las columnas que EXISTEN (por solidez y compatibilidad con distintas estructuras).
            var cols = ObtenerColumnasTabla("Compras", trx);
            var insertCols = new System.Collections.Generic.List<string>();
            var insertVals = new System.Collections.Generic.List<string>();
            var cmd = new Microsoft.Data.SqlClient.SqlCommand
            {
                Connection = trx.Connection,
                Transaction = trx
            };

            // Columns missing from the table are skipped quietly. The parameter name is the column
            // name, so each column can be added only once.
            void AddCol(string col, object? value)
            {
                if (!cols.Contains(col))
                {
                    return;
                }
                var p = "@" + col;
                insertCols.Add("[" + col + "]");
                insertVals.Add(p);
                cmd.Parameters.AddWithValue(p, value ?? DBNull.Value);
            }

            try
            {
                AddCol("Folio", folio);
                // Se usa un DateTime (en lugar de string) para evitar problemas de conversion por cultura.
                AddCol("Fecha", IxriZo.Configuracion.HorarioSistema.Ahora().Date);
                AddCol("Hora", IxriZo.Configuracion.HorarioSistema.Ahora().TimeOfDay);
                AddCol("IdProveedor", idProveedor);
                AddCol("IdFormaPago", idFormaPago);
                AddCol("IdUsuario", Program.UsuarioActual?.IdUsuario ?? 1);
                AddCol("IdTienda", Program.IdTienda);
                AddCol("Subtotal", subtotal);
                AddCol("Descuento", descuento);
                AddCol("IVA", iva);
                AddCol("Ieps", ieps);
                AddCol("Total", total);
                AddCol("SaldoPendiente", total);
                AddCol("Estatus", IxriZo.Core.Compras.EstatusCompra.De(saldoPendiente, false));
                // Vencimiento de la compra al proveedor, solo si queda saldo a crédito.
                var vencimiento = saldoPendiente > 0
                    ? IxriZo.CuentasPorPagar.VencimientoCompra.Para(idProveedor,
                        IxriZo.Configuracion.HorarioSistema.Ahora().Date, trx)
                    : (DateTime?)null;
                if (vencimiento.HasValue)
                {
                    AddCol("FechaVencimiento", vencimiento.Value);
                }
                AddCol("FechaRecepcion", IxriZo.Configuracion.HorarioSistema.Ahora());
                // Folio de la factura del proveedor.
                AddCol("Referencia", ReferenciaProveedorCapturada() ?? (object)DBNull.Value);
                // Folio fiscal (UUID) de la factura del proveedor — opcional; en blanco no se escribe.
                var uuid = UuidCapturado();
                if (uuid != null)
                {
                    AddCol("UUID_CFDI", uuid);
                }
                // Flete, datos de importación y el criterio con que se repartieron entre los renglones.
                var flete = FleteCapturado();
                var impuestosImportacion = ImpuestosImportacionCapturados();
                var pedimento = PedimentoCapturado();
                if (pedimento != null)
                {
                    AddCol("Pedimento", pedimento);
                }
                var ivaImportacion = IvaImportacionCapturado();
                if (ivaImportacion != 0m)
                {
                    AddCol("IvaImportacion", ivaImportacion);
                }
                if (impuestosImportacion != 0m)
                {
                    AddCol("ImpuestosImportacion", impuestosImportacion);
                }
                // The criterion is saved whenever there is freight or import tax. It uses the
                // criterion the plan applied, or the configured one if the plan did not apply.
                if (flete != 0m || impuestosImportacion != 0m)
                {
                    if (flete != 0m)
                    {
                        AddCol("Flete", flete);
                    }
                    AddCol("CriterioProrrateo",
                        (_planFlete is { Aplica: true } p ? p.CriterioUsado : CriterioProrrateoConfig()) == IxriZo.Core.Compras.CriterioProrrateo.PorCantidad
                        ? "CANTIDAD" : "IMPORTE");
                }
                // La moneda real de la compra, su tipo de cambio y el total en esa moneda.
                if (_capturaEnMoneda is { } moneda)
                {
                    AddCol("Moneda", moneda.Tc.Moneda);
                    AddCol("TipoCambio", moneda.Tc.TipoCambio);
                    AddCol("TotalMoneda", moneda.TotalMoneda);
                    AddCol("FuenteTipoCambio", IxriZo.Core.Compras.MonedaProveedor.Texto(moneda.Tc.Fuente));
                }
                // No hay columnas seguras para insertar -> mejor un error controlado que seguir con INSERT inválido.
                if (insertCols.Count == 0)
                {
                    throw new InvalidOperationException("No hay columnas válidas para insertar la compra.");
                }

                cmd.CommandText =
                    $"INSERT INTO Compras ({string.Join(", ", insertCols)}) " +
                    $"VALUES ({string.Join(", ", insertVals)}); " +
                    "SELECT CAST(SCOPE_IDENTITY() AS INT);";

                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            finally
            {
                cmd?.Dispose();
            }
        }

        /// <summary>
        /// Inserta renglones en DetalleCompras (si existe), usando únicamente columnas existentes + totales reales por renglón.
        /// </summary>
        private void InsertarDetalleCompraSiExiste(
            Microsoft.Data.SqlClient.SqlTransaction trx,
            int idCompra)
        {
            // Without the table, the header is saved with no lines.
            if (!TablaExiste("DetalleCompras", trx))
            {
                return;
            }

            var cols = ObtenerColumnasTabla("DetalleCompras", trx);
            var linea = 1;

            // El descuento del proveedor se guarda RENGLÓN POR RENGLÓN: la suma de los renglones es el descuento de la compra,
            // así cuadran Compras.Descuento, las pólizas y el Total del encabezado.
            var reparto = RepartoMontoProveedor(LineasFiscalesDelDocumento());
            var calculo = IxriZo.Core.Compras.TotalNetoLinea.Calcular(reparto.Lineas);
            var indice = -1;
            foreach (DataRow row in dtDetalle.Rows)
            {
                indice++;
                decimal? iepsRenglon = null;
                // El desglose corre sobre la MISMA lista: el índice del renglón es su fila.
                var lineaCosteada = indice >= 0 && indice < calculo.Lineas.Count && !calculo.Lineas[indice].SinCostear;
                if (lineaCosteada)
                {
                    _ = calculo.Lineas[indice].Iva;
                    iepsRenglon = calculo.Lineas[indice].Ieps;
                }
                var factorDesc = indice < reparto.DescuentoPorLinea.Count ? reparto.DescuentoPorLinea[indice] : 0m;
                // Con descuento del proveedor o captura en otra moneda, los importes salen del desglose; si no, del renglón.
                var hayDescuento = lineaCosteada && (factorDesc != 0m || _capturaEnMoneda != null);
                var subtotalLinea = hayDescuento
                    ? calculo.Lineas[indice].Base
                    : Convert.ToDecimal(row["Total"]) - Convert.ToDecimal(row["Impuesto"]);
                var impuestoLinea = hayDescuento
                    ? calculo.Lineas[indice].Iva + calculo.Lineas[indice].Ieps
                    : Convert.ToDecimal(row["Impuesto"]);
                var totalLinea = hayDescuento ? calculo.Lineas[indice].Neto : Convert.ToDecimal(row["Total"]);

                var mapa = new System.Collections.Generic.Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["IdCompra"] = idCompra,
                    ["Linea"] = linea,

                    ["IdArticulo"] = Convert.ToInt32(row["ArticuloId"]),
                    ["Cantidad"] = Convert.ToDecimal(row["Cantidad"]),
                    ["PrecioUnitario"] = Convert.ToDecimal(row["PrecioUnitario"]),
                    // El descuento del renglón más su parte del descuento del proveedor.
                    ["Descuento"] = Convert.ToDecimal(row["Descuento"]) + Math.Round(factorDesc, 2, MidpointRounding.AwayFromZero),
                    ["Subtotal"] = subtotalLinea,
                    ["IVA"] = impuestoLinea,
                    ["Ieps"] = iepsRenglon ?? 0m,
                    ["Total"] = totalLinea,

                    ["IdAlmacen"] = IxriZo.Configuracion.ContextoCaja.IdAlmacenRequerido
                };

                var insertCols = new System.Collections.Generic.List<string>();
                var insertVals = new System.Collections.Generic.List<string>();
                var cmd = new Microsoft.Data.SqlClient.SqlCommand
                {
                    Connection = trx.Connection,
                    Transaction = trx
                };

                try
                {
                    foreach (var kv in mapa)
                    {
                        if (!cols.Contains(kv.Key))
                        {
                            continue;
                        }

                        var p = "@" + kv.Key;
                        insertCols.Add("[" + kv.Key + "]");
                        insertVals.Add(p);
                        cmd.Parameters.AddWithValue(p, kv.Value ?? DBNull.Value);
                    }

                    // When a row matches no columns, nothing is inserted, but the line number
                    // still moves forward.
                    if (insertCols.Count > 0)
                    {
                        cmd.CommandText =
                            $"INSERT INTO DetalleCompras ({string.Join(", ", insertCols)}) " +
                            $"VALUES ({string.Join(", ", insertVals)})";
                        cmd.ExecuteNonQuery();
                    }
                    linea++;
                }
                finally
                {
                    cmd?.Dispose();
                }
            }
        }


        private bool CerrarDocumento()
        {
            // Returns true even when the user cancels, so Esc is always consumed.
            if (dtDetalle.Rows.Count > 0 && !ConfirmarDescartarCompra())
            {
                return true;
            }
            Close();
            return true;
        }

        private static bool PermitirCompraSinProveedor()
        {
            var valor = new IxriZo.Configuracion.ConfigService().Get("COMPRAS_PERMITIR_SIN_PROVEEDOR").Trim();
            // A blank setting allows a purchase with no supplier. Any value other than TRUE, 1 or
            // SI (any case) forbids it.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return true; // default: permitir
            }
            return valor.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("1", StringComparison.OrdinalIgnoreCase)
                || valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }

        private bool EjecutarBotonBarra(string fieldName)
        {
            if (typeof(FrmDocumentoVentaBase).GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(this) is DevExpress.XtraBars.BarButtonItem btn)
            {
                // Returns false only when the base field is not found, so the key goes on to the
                // base form.
                btn.PerformClick();
                return true;
            }
            return false;
        }

        private static bool TablaExiste(string tabla, Microsoft.Data.SqlClient.SqlTransaction trx)
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(@obj, 'U') IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@obj", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static bool ColumnaExiste(string tabla, string columna, Microsoft.Data.SqlClient.SqlTransaction trx)
        {
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@tabla, @columna) IS NULL THEN 0 ELSE 1 END", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tabla", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@columna", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        private static System.Collections.Generic.HashSet<string> ObtenerColumnasTabla(string tabla, Microsoft.Data.SqlClient.SqlTransaction trx)
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@tb, 'U')", trx.Connection, trx);
            cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // The set ignores case, so AddCol("Ieps") matches a column named IEPS.
                set.Add(rd.GetString(0));
            }

            return set;
        }

        private bool CreditoConProveedor()
        {
            // Lo que no se paga ahora queda a crédito con el proveedor.
            var (_, _, _, _, totalAPagar) = CalcularTotalesDocumento();
            var pagado = ObtenerPagosCompraAplicados().Sum(p => p.Monto);
            // Credit is the part still unpaid, floored at zero. It is only blocked when there is
            // no supplier.
            var motivo = IxriZo.Core.Compras.FormaPagoProveedor.MotivoCreditoSinProveedor(
                Math.Max(0m, totalAPagar - pagado), _clienteIdSeleccionado > 0);
            if (motivo == null)
            {
                return true;
            }

            DevExpress.XtraEditors.XtraMessageBox.Show(this, motivo,
                "Compra a crédito sin proveedor", System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            MostrarBuscadorClientes();
            return false;
        }

        /// <summary>
        /// Revisa las formas de pago de la COMPRA: una forma que no sirve para pagarle al proveedor se rechaza, y por cada
        /// renglón de crédito por devolución se elige el crédito a aplicar. Al final revisa que los créditos quepan en la compra.
        /// </summary>
        private bool FormasDePagoDeCompraValidas()
        {
            // Credits chosen in an earlier attempt are dropped, so each save asks for them again.
            _creditosDevolucionCompra.Clear();
            var totalAPagar = CalcularTotalesDocumento().Item5;
            var aAbonar = ObtenerPagosCompraAplicados().Sum(x => x.Monto);
            foreach (DataRow row in dtPagos.Rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                if (row["IdFormaPago"] != DBNull.Value)
                {
                    int idFormaPago = Convert.ToInt32(row["IdFormaPago"]);
                    if (idFormaPago > 0)
                    {
                        if (IxriZo.Compras.CreditoCompraUi.EsCreditoDevolucion(idFormaPago))
                        {
                            // Lo que falta por cubrir después de los pagos y de los créditos ya elegidos.
                            var importeSolicitado = IxriZo.Core.Compras.CreditoProveedorPlan.Redondear(
                                Math.Max(0m, totalAPagar - aAbonar - _creditosDevolucionCompra.Sum(x => x.Monto)));
                            var aviso = _creditosDevolucionCompra.Count == 0
                                ? string.Empty
                                : " Los renglones de crédito ya aprobados quedaron con el importe que aprobó su ventana, " +
                                  "que puede ser menor que el capturado.";
                            var elegido = IxriZo.Compras.CreditoCompraUi.Elegir(this, _clienteIdSeleccionado, GetTextEditValue("txtClienteNombre"),
                                importeSolicitado, null, row["Monto"] == DBNull.Value ? null : Convert.ToDecimal(row["Monto"]),
                                _monedaCompra?.MonedaElegida,
                                "La compra NO se guardó. Lo capturado sigue en pantalla: resuelva lo anterior y " +
                                "presione «Guardar» otra vez, o cambie la forma de pago de ese renglón." + aviso,
                                out var cancelado);
                            // Null means no credit was chosen. Only an explicit cancel shows its
                            // own message, and either way the save stops.
                            if (elegido == null)
                            {
                                if (cancelado)
                                {
                                    DevExpress.XtraEditors.XtraMessageBox.Show(this,
                                        "La compra NO se guardó: se canceló la ventana del crédito de la devolución.\n\n" +
                                        "Lo capturado sigue en pantalla. Presione «Guardar» otra vez para volver a " +
                                        "abrir esa ventana y capturar el importe del crédito, o cambie la forma de " +
                                        "pago de ese renglón." + aviso,
                                        "Crédito de devolución", System.Windows.Forms.MessageBoxButtons.OK,
                                        System.Windows.Forms.MessageBoxIcon.Warning);
                                }
                                return false;
                            }
                            _creditosDevolucionCompra.Add(elegido.Value);
                            // The row now holds the approved amount, which may be lower than what
                            // was typed. The totals and the cap check below use it.
                            row["Monto"] = elegido.Value.Monto; // al importe REAL del crédito
                        }
                        else
                        {
                            var motivo = IxriZo.Core.Compras.FormaPagoProveedor.MotivoNoSirveParaLaCompra(
                                IxriZo.Cajas.FormasPagoFlags.NombreDe(idFormaPago, row["FormaPago"]?.ToString()),
                                IxriZo.Cajas.FormasPagoFlags.CasillasProveedor(idFormaPago));
                            if (motivo != null)
                            {
                                DevExpress.XtraEditors.XtraMessageBox.Show(this, motivo,
                                    "Forma de pago de la compra", System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Warning);
                                return false;
                            }
                        }
                    }
                }
            }
            var motivoTopeCredito = IxriZo.Core.Compras.CreditoProveedorPlan.MotivoCreditoNoCabeEnLaCompra(
                totalAPagar, aAbonar,
                _creditosDevolucionCompra.Sum(x => x.Monto));
            if (motivoTopeCredito != null)
            {
                // Los créditos ya elegidos se descartan: se vuelven a elegir al guardar otra vez.
                _creditosDevolucionCompra.Clear();
                DevExpress.XtraEditors.XtraMessageBox.Show(this, motivoTopeCredito,
                    "Forma de pago de la compra", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Pagos de la compra con monto &gt; 0, sin el crédito de proveedor ni el crédito por devolución (no se pagan en
        /// ese momento). El monto capturado se usa como está.
        /// </summary>
        private System.Collections.Generic.List<IxriZo.Inventario.PagoCompraSeleccionado> ObtenerPagosCompraAplicados()
        {
            var result = new System.Collections.Generic.List<IxriZo.Inventario.PagoCompraSeleccionado>();
            foreach (DataRow row in dtPagos.Rows)
            {
                var idForma = row["IdFormaPago"] == DBNull.Value ? 0 : Convert.ToInt32(row["IdFormaPago"]);
                if (idForma <= 0)
                {
                    continue;
                }
                // Supplier credit and return credits are not money paid now, so they don't reduce
                // porPagar as payments.
                if (IxriZo.Cajas.FormasPagoFlags.EsCreditoProveedores(idForma) || IxriZo.Compras.CreditoCompraUi.EsCreditoDevolucion(idForma))
                {
                    continue;
                }
                var monto = row["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Monto"]);
                // Zero or negative amounts are left out, so they never reach the drawer or the
                // supplier account.
                if (monto <= 0)
                {
                    continue;
                }

                var montoAplicado = monto;
                result.Add(new IxriZo.Inventario.PagoCompraSeleccionado
                {
                    IdFormaPago = idForma,
                    FormaPago = row["FormaPago"]?.ToString() ?? string.Empty,
                    Monto = montoAplicado
                });
            }

            return result;
        }

        private void SetTextEdit(string fieldName, string value)
        {
            if (typeof(FrmDocumentoVentaBase)
                    .GetField(fieldName, System.Reflection.BindingFlags.Instance |
                                         System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(this) is DevExpress.XtraEditors.TextEdit edit)
            {
                edit.Text = value;
            }
        }

        private string GetTextEditValue(string fieldName)
        {
            if (typeof(FrmDocumentoVentaBase)
                    .GetField(fieldName, System.Reflection.BindingFlags.Instance |
                                         System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(this) is DevExpress.XtraEditors.TextEdit edit)
            {
                return (edit.Text ?? string.Empty).Trim();
            }

            return string.Empty;
        }

        private void FocusArticulo()
        {
            if (typeof(FrmDocumentoVentaBase)
                    .GetField("txtArticuloCodigo", System.Reflection.BindingFlags.Instance |
                                                   System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(this) is DevExpress.XtraEditors.TextEdit edit)
            {
                edit.Focus();
            }
        }

        /// <summary>
        /// Configura el grid de compras después de construirse (InitializeComponent):
        /// títulos en español, columnas de descuento e impuesto ocultas, costo total, cantidad y unidad auxiliares,
        /// y la columna "Total" con impuestos.
        /// </summary>
        private void ConfigurarGridCompras()
        {
            var view = GridDetalleView;
            void Cap(string field, string caption)
            {
                var c = view.Columns[field];
                if (c != null)
                {
                    c.Caption = caption;
                }
            }
            void Hide(string field)
            {
                var c = view.Columns[field];
                if (c != null)
                {
                    c.Visible = false;
                }
            }

            // The local helpers are only called after this check, so a null view never reaches
            // them.
            if (view == null)
            {
                return;
            }

            Cap("SKU", "Clave");
            Cap("Descripcion", "Nombre");
            Cap("Cantidad", "Cantidad");

            // Descuento e impuesto: columnas INTERNAS (el IVA/IEPS se muestra por renglón en «Total con impuestos»).
            Hide("Descuento");
            Hide("Impuesto");
            Hide("Unidad");

            if (view.Columns["CostoTotal"] == null)
            {
                var costoTotal = view.Columns.AddField("CostoTotal");
                costoTotal.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
                // Computed from the captured quantity and price only. It ignores discounts and
                // taxes, which is what the "Importe" caption shows.
                costoTotal.UnboundExpression = "[Cantidad] * [PrecioUnitario]";
                costoTotal.OptionsColumn.AllowEdit = false;
                costoTotal.OptionsColumn.ReadOnly = true;
                costoTotal.Caption = "Costo Total";
                costoTotal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                costoTotal.DisplayFormat.FormatString = "N2";
                costoTotal.VisibleIndex = view.Columns.Count;
            }

            // Cantidad auxiliar = Cantidad × factor de conversión; calculada, no capturada.
            if (view.Columns["CantAux"] == null)
            {
                var cantAux = view.Columns.AddField("CantAux");
                cantAux.UnboundType = DevExpress.Data.UnboundColumnType.Decimal;
                cantAux.OptionsColumn.AllowEdit = false;
                cantAux.Caption = "Cant. Auxiliar";
                cantAux.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                cantAux.DisplayFormat.FormatString = "N4";
                cantAux.VisibleIndex = view.Columns.Count;
            }

            // Unidad auxiliar = unidad secundaria del artículo.
            if (view.Columns["UniAux"] == null)
            {
                var uniAux = view.Columns.AddField("UniAux");
                uniAux.UnboundType = DevExpress.Data.UnboundColumnType.String;
                uniAux.OptionsColumn.AllowEdit = false;
                uniAux.Caption = "Unidad Aux.";
                uniAux.VisibleIndex = view.Columns.Count;
            }

            // Columna "Total" del grid ORIGINAL: se reutiliza con los títulos y estilos en español.
            var colTotal = view.Columns["Total"];
            if (colTotal != null)
            {
                colTotal.Caption = "Total con impuestos";
                colTotal.Visible = true;
                colTotal.OptionsColumn.AllowEdit = false;
                colTotal.OptionsColumn.ReadOnly = true;
                colTotal.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                colTotal.DisplayFormat.FormatString = "N2";
                colTotal.ToolTip = "Lo que cobra el proveedor por este renglón: después del descuento del proveedor en % y con IVA e IEPS. El descuento en pesos es del documento y no se reparte aquí.";

                // Colocar visualmente justo después de Costo Total
                var colCostoTotal = view.Columns["CostoTotal"];
                if (colCostoTotal != null)
                {
                    // Placed right after Costo Total. This needs CostoTotal to already have its
                    // visible index, which is why it is added first.
                    colTotal.VisibleIndex = colCostoTotal.VisibleIndex + 1;
                }
            }

            // Removed before being added, so running this more than once never fires the handler
            // twice.
            view.CustomUnboundColumnData -= GridCompras_CustomUnbound;
            view.CustomUnboundColumnData += GridCompras_CustomUnbound;
        }

        /// <summary>
        /// Construye el panel de CAPTURA de la factura del proveedor alrededor del grid:
        ///   1. arriba, el folio de la factura del proveedor, el UUID, la moneda, el flete, el descuento del proveedor
        ///      y los datos de importación
        ///   2. abajo, los totales calculados de esa factura
        /// </summary>
        private void ConstruirPanelCompra()
        {
            var view = GridDetalleView;
            var cuerpo = view?.GridControl?.Parent;
            // Without a parent around the grid, nothing is built. The label fields stay null and
            // OnTotalesActualizadosDocumento does nothing.
            if (cuerpo == null)
            {
                return;
            }

            // ----- Fila de CAPTURA: el folio fiscal del proveedor y los campos financieros.
            var franjaDocumento = new System.Windows.Forms.FlowLayoutPanel
            {
                Name = "franjaDocumentoProveedor",
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new System.Windows.Forms.Padding(6, 4, 6, 2)
            };

            DevExpress.XtraEditors.LabelControl Rotulo(string texto) => new DevExpress.XtraEditors.LabelControl
            {
                Text = texto,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Margin = new System.Windows.Forms.Padding(8, 8, 3, 3)
            };
            DevExpress.XtraEditors.TextEdit Campo(int ancho) => new DevExpress.XtraEditors.TextEdit
            {
                Width = ancho,
                Margin = new System.Windows.Forms.Padding(0, 4, 8, 3)
            };

            // El folio de la factura del proveedor, el de su papel — no el nuestro. Se guarda en Compras.Referencia.
            _txtReferenciaProveedor = Campo(220);
            _txtReferenciaProveedor.Properties.MaxLength = 120;
            _txtReferenciaProveedor.Properties.NullValuePrompt = "Folio de su factura o nota";
            _txtReferenciaProveedor.Properties.NullValuePromptShowForEmptyValue = true;
            _txtReferenciaProveedor.ToolTip =
                "El folio con que el PROVEEDOR emitió su factura o nota: el que viene impreso en su papel, no el nuestro.\n\n" +
                "Con él se concilia su estado de cuenta, y el sistema avisa si esa factura ya estaba capturada.\n\n" +
                "En blanco, la compra se registra sin él.";

            _txtUuidCfdi = Campo(280);
            _txtUuidCfdi.Properties.MaxLength = 40;
            _txtUuidCfdi.Properties.NullValuePrompt = "UUID de la factura (opcional)";
            _txtUuidCfdi.Properties.NullValuePromptShowForEmptyValue = true;
            _txtUuidCfdi.ToolTip =
                "El FOLIO FISCAL (UUID) de la factura del proveedor: 36 caracteres en grupos de 8-4-4-4-12, como viene en la factura impresa o en su XML.\n\n" +
                "Con él la compra se cruza con la DIOT, las pólizas y las cuentas por pagar.\n\n" +
                "Es opcional: si la factura todavía no llega, se deja vacío. El sistema revisa que tenga la forma de " +
                "un UUID y que no esté en otra compra.";

            // Moneda y tipo de cambio, antes del primer renglón.
            _monedaCompra = new IxriZo.Compras.MonedaCompraUi(
                () => IxriZo.Configuracion.HorarioSistema.Ahora(),
                new System.Windows.Forms.Padding(8, 8, 3, 3),
                new System.Windows.Forms.Padding(0, 4, 8, 3));
            // A currency change affects proposed prices, column captions and totals, so all three
            // are refreshed.
            _monedaCompra.Cambio += (_, _) =>
            {
                _costoPropuestoCache.Clear();
                RotularMonedaCompra();
                ActualizarTotales();
            };

            _txtFleteCompra = Campo(90);
            _txtFleteCompra.ToolTip =
                "Lo que costó TRAER esta mercancía —flete, maniobras, gastos de importación—.\n\n" +
                "Se reparte entre los renglones y SUBE EL COSTO de lo que entra: 100 piezas a $10 con $500 de flete no cuestan $10, cuestan $15. " +
                "Sin capturarlo, el costo queda corto y todo margen se ve mejor de lo que es.\n\n" +
                "Una BONIFICACIÓN del proveedor se captura en negativo: baja el costo.\n\n" +
                "En blanco o en 0 no cambia nada.";
            _txtFleteCompra.EditValueChanged += (_, _) =>
                MarcarImporte(_txtFleteCompra, permiteNegativo: true);

            _txtDescProvMonto = Campo(80);
            _txtDescProvMonto.ToolTip = IxriZo.Compras.DescuentoCompraConfig.AyudaPanel();
            _txtDescProvMonto.EditValueChanged += (_, _) =>
            {
                MarcarImporte(_txtDescProvMonto, permiteNegativo: false);
                ActualizarTotales();
            };

            _txtDescProvPct = Campo(56);
            _txtDescProvPct.ToolTip = "Descuento del proveedor en PORCENTAJE: se reparte entre los renglones.";
            _txtDescProvPct.EditValueChanged += (_, _) =>
            {
                MarcarImporte(_txtDescProvPct, permiteNegativo: false, tope: 100m);
                if (DescuentoGeneralEdit != null)
                {
                    // The percentage is copied into the base form's hidden general discount box so
                    // the base totals apply it. A value that fails the check is sent as 0.
                    DescuentoGeneralEdit.Text = MotivoImporte(_txtDescProvPct.Text, false, 100m) == null
                                                && LeerImporte(_txtDescProvPct.Text, out var pct)
                        ? pct.ToString(System.Globalization.CultureInfo.CurrentCulture)
                        : "0";
                }
                ActualizarTotales();
            };

            _txtPedimento = Campo(170);
            _txtPedimento.Properties.MaxLength = 25;
            _txtPedimento.Properties.NullValuePrompt = "15 dígitos";
            _txtPedimento.Properties.NullValuePromptShowForEmptyValue = true;
            _txtPedimento.ToolTip =
                "El número del PEDIMENTO con que se importó esta mercancía: año, aduana, patente y consecutivo (15 dígitos).\n\n" +
                "Se guarda como lo imprime el pedimento: «26  47  3010  6000123».";

            _txtIvaImportacion = Campo(90);
            _txtIvaImportacion.ToolTip =
                "El IVA que se pagó en la ADUANA con el pedimento. Se acredita (ya se pagó) y la DIOT lo declara como " +
                "IVA de importación. La póliza lo asienta contra Bancos el día de la compra.";
            _txtIvaImportacion.EditValueChanged += (_, _) =>
                MarcarImporte(_txtIvaImportacion, permiteNegativo: false);

            _txtImpuestosImportacion = Campo(90);
            _txtImpuestosImportacion.ToolTip =
                "Lo que se pagó en la aduana y es COSTO de la mercancía: impuesto general de importación, derecho de " +
                "trámite aduanero, prevalidación. Se reparte entre los renglones junto con el flete y sube el costo de " +
                "lo que entra.";
            _txtImpuestosImportacion.EditValueChanged += (_, _) =>
                MarcarImporte(_txtImpuestosImportacion, permiteNegativo: false);

            // El pedimento, el IVA de importación y los impuestos de importación solo tienen sentido cuando el
            // proveedor es del extranjero; se ocultan por defecto y MostrarImportacion() los enciende.
            var lblPedimento = Rotulo("Pedimento:");
            var lblIvaImportacion = Rotulo("IVA de importación $");
            var lblImpuestosImportacion = Rotulo("Impuestos al costo $");
            _controlesImportacion.AddRange(new System.Windows.Forms.Control[]
            {
                lblPedimento, _txtPedimento, lblIvaImportacion, _txtIvaImportacion, lblImpuestosImportacion, _txtImpuestosImportacion
            });
            // Hidden at first. They are already in _controlesImportacion, so MostrarImportacion
            // can turn them on later.
            foreach (var c in _controlesImportacion)
            {
                c.Visible = _proveedorExtranjero;
            }

            franjaDocumento.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                Rotulo("Factura / nota del proveedor:"), _txtReferenciaProveedor,
                Rotulo("Folio fiscal:"), _txtUuidCfdi
            });
            franjaDocumento.Controls.AddRange(_monedaCompra.Controles);
            franjaDocumento.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                Rotulo("Flete y gastos $"), _txtFleteCompra,
                Rotulo("Descuento del proveedor $"), _txtDescProvMonto,
                Rotulo("%"), _txtDescProvPct,
                lblPedimento, _txtPedimento, lblIvaImportacion, _txtIvaImportacion, lblImpuestosImportacion, _txtImpuestosImportacion
            });

            // ----- Fila de TOTALES de la FACTURA, pegada abajo del grid.
            var franjaTotales = new System.Windows.Forms.FlowLayoutPanel
            {
                Name = "franjaTotalesCompra",
                Dock = System.Windows.Forms.DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                Padding = new System.Windows.Forms.Padding(6, 2, 6, 4)
            };

            DevExpress.XtraEditors.LabelControl Gran(string texto, bool esTotal)
            {
                var caja = new System.Windows.Forms.FlowLayoutPanel
                {
                    FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
                    AutoSize = true,
                    AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                    WrapContents = false,
                    Margin = new System.Windows.Forms.Padding(14, 0, 0, 0)
                };
                var rotulo = new DevExpress.XtraEditors.LabelControl { Text = texto };
                rotulo.Appearance.ForeColor = IxriZo.Ventas.TemaTouch.TextoTenue;
                rotulo.Appearance.Options.UseForeColor = true;
                var valor = new DevExpress.XtraEditors.LabelControl { Text = "0.00" };
                valor.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
                valor.Appearance.FontSizeDelta = esTotal ? 5 : 2;
                valor.Appearance.Options.UseFont = true;
                caja.Controls.Add(rotulo);
                caja.Controls.Add(valor);
                // The strip runs right to left, so the first box added (TOTAL) ends up on the
                // right.
                franjaTotales.Controls.Add(caja);
                return valor;
            }

            _lblDespTotal = Gran("TOTAL", esTotal: true);
            _lblDespIeps = Gran("IEPS", esTotal: false);
            _lblDespIva = Gran("IVA", esTotal: false);
            _lblDespDescuento = Gran("Descuento", esTotal: false);
            _lblDespSubtotal = Gran("Subtotal", esTotal: false);

            // Una franja que ya estuviera abajo en el cuerpo se deja al fondo del orden, y el grid ocupa el resto.
            System.Windows.Forms.Control? franjaAbajoExistente = null;
            // Only the first strip docked at the bottom is taken into account.
            foreach (System.Windows.Forms.Control c in cuerpo.Controls)
            {
                if (c.Dock == System.Windows.Forms.DockStyle.Bottom)
                {
                    franjaAbajoExistente = c;
                    break;
                }
            }
            cuerpo.Controls.Add(franjaDocumento);
            cuerpo.Controls.Add(franjaTotales);
            if (franjaAbajoExistente != null)
            {
                // The highest child index docks first, so that existing strip stays at the very
                // bottom, below the new totals strip.
                cuerpo.Controls.SetChildIndex(franjaAbajoExistente, cuerpo.Controls.Count - 1);
            }
            // The grid is brought to the front so it docks last and fills the space between the
            // two strips.
            view.GridControl.BringToFront();
        }

        /// <summary>El factor por el que se multiplica lo capturado para llevarlo a PESOS: 1 si ya es en pesos.</summary>
        private decimal FactorCapturaAPesos()
        {
            // 1 means no conversion, either because the capture is in pesos or because there is no
            // exchange rate yet.
            return _monedaCompra is { EsPesos: false } m && m.Factor.HasValue ? m.Factor.Value : 1m;
        }

        /// <summary>Actualiza la fila de TOTALES de la factura del proveedor (lo mismo que se guarda al registrar la compra).</summary>
        protected override void OnTotalesActualizadosDocumento()
        {
            // The panel may not be built yet, or may have failed to build. Then there is nothing
            // to update.
            if (_lblDespTotal == null)
            {
                return;
            }

            var (subtotal, descuento, iva, ieps, total) = CalcularTotalesDocumento();
            _lblDespSubtotal!.Text = subtotal.ToString("N2");
            _lblDespIva!.Text = iva.ToString("N2");
            _lblDespIeps!.Text = ieps.ToString("N2");
            _lblDespDescuento!.Text = descuento.ToString("N2");

            // El total ESTÁ en la moneda del proveedor y se rotula EN esa moneda, con su equivalente en pesos si ya hay
            // tipo de cambio.
            if (_monedaCompra is { EsPesos: false } moneda)
            {
                // Shows the total in the supplier's currency. The pesos figure is added only once
                // there is an exchange rate.
                _lblDespTotal!.Text = total.ToString("N2") + " " + moneda.MonedaElegida
                                      + (moneda.Factor is { } f ? "  (= $" + IxriZo.Core.Compras.MonedaProveedor.APesos(total, f).ToString("N2") + ")" : "  (falta el tipo de cambio)");
                return;
            }
            _lblDespTotal!.Text = "$" + total.ToString("N2");
        }

        private void LimpiarPanelCompra()
        {
            foreach (var edit in new[] { _txtFleteCompra, _txtDescProvMonto, _txtDescProvPct, _txtPedimento, _txtIvaImportacion, _txtImpuestosImportacion })
            {
                if (edit != null)
                {
                    edit.ErrorText = string.Empty; // también el aviso de un valor mal capturado
                }
            }
            if (_txtFleteCompra != null)
            {
                _txtFleteCompra.Text = string.Empty;
            }
            if (_txtPedimento != null)
            {
                _txtPedimento.Text = string.Empty;
            }
            if (_txtIvaImportacion != null)
            {
                _txtIvaImportacion.Text = string.Empty;
            }
            if (_txtImpuestosImportacion != null)
            {
                _txtImpuestosImportacion.Text = string.Empty;
            }
            if (_txtDescProvMonto != null)
            {
                _txtDescProvMonto.Text = string.Empty;
            }
            if (_txtDescProvPct != null)
            {
                _txtDescProvPct.Text = string.Empty;
            }
            if (_txtReferenciaProveedor != null)
            {
                _txtReferenciaProveedor.Text = string.Empty;
            }
            if (_txtUuidCfdi != null)
            {
                _txtUuidCfdi.Text = string.Empty;
            }
            _monedaCompra?.Limpiar();
            if (DescuentoGeneralEdit != null)
            {
                DescuentoGeneralEdit.Text = "0";
            }
            // The form goes back to domestic mode, which also clears and hides the import fields.
            MostrarImportacion(false);
            ActualizarTotales();
        }

        /// <summary>Vuelve a rotular las columnas de costo cuando cambia la moneda de la compra.</summary>
        private void RotularMonedaCompra()
        {
            try
            {
                RotularColumnasDeCosto();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ComprasFrm] rótulo de moneda: " + ex.Message);
            }
        }

        /// <summary>Rotula las columnas de costo según si el costo se captura con o sin impuestos, y en qué moneda.</summary>
        private void RotularColumnasDeCosto()
        {
            var view = GridDetalleView;
            if (view == null)
            {
                return;
            }

            var base2 = IxriZo.Compras.CostoCompraConfig.CapturadoConImpuesto() ? "con impuestos" : "sin impuestos";
            // La moneda en que se está capturando, si no es en pesos.
            if (_monedaCompra is { EsPesos: false } moneda)
            {
                base2 += ", en " + moneda.MonedaElegida;
            }

            var colCosto = view.Columns["PrecioUnitario"];
            if (colCosto != null)
            {
                colCosto.Caption = "Costo Unitario (" + base2 + ")";
            }
            var colTotal = view.Columns["CostoTotal"];
            if (colTotal != null)
            {
                colTotal.Caption = "Importe (" + base2 + ")";
            }
        }

        private void GridCompras_CustomUnbound(object sender, DevExpress.XtraGrid.Views.Base.CustomColumnDataEventArgs e)
        {
            if (!e.IsGetData)
            {
                return;
            }

            string fn = e.Column.FieldName;
            if (fn != "CantAux" && fn != "UniAux")
            {
                return;
            }

            // Rows are looked up by position in dtDetalle. Indexes out of range get no value.
            if (e.ListSourceRowIndex < 0 || e.ListSourceRowIndex >= dtDetalle.Rows.Count)
            {
                return;
            }

            System.Data.DataRow row = dtDetalle.Rows[e.ListSourceRowIndex];
            int idArticulo = row["ArticuloId"] == System.DBNull.Value ? 0 : Convert.ToInt32(row["ArticuloId"]);
            if (idArticulo <= 0)
            {
                // For an unsaved article, or one with no auxiliary unit, the unit is empty and the
                // quantity is null.
                e.Value = fn == "UniAux" ? (object)"" : System.DBNull.Value;
                return;
            }

            // Datos del artículo para la compra: unidad auxiliar y su factor de conversión (vía caché).
            IxriZo.Articulos.ArticuloSnapshot snap = IxriZo.Articulos.ArticuloCache.Obtener(idArticulo);

            if (!snap.ManejaUnidadAuxiliar)
            {
                e.Value = fn == "UniAux" ? (object)"" : System.DBNull.Value;
                return;
            }

            if (fn == "UniAux")
            {
                e.Value = snap.UnidadAuxiliar ?? "";
                return;
            }

            if (fn == "CantAux")
            {
                decimal cantidad = row["Cantidad"] == System.DBNull.Value ? 0m : Convert.ToDecimal(row["Cantidad"]);
                // A factor of 0 or less counts as 1. Example: 3 × 12 = 36, rounded to four
                // decimals.
                decimal factor = snap.FactorConversion > 0m ? snap.FactorConversion : 1m;
                e.Value = System.Math.Round(cantidad * factor, 4);
            }
        }
    }
}
