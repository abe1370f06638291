/*
 * Edits one row of dbo.FormasPago in a DevExpress form. The designer part builds the fixed fields.
 * The constructor then adds the rest of the check boxes, the bank-account lookup, the point value,
 * the payment macro and the discount to the same layout, each one placed below the previous one.
 * On Load, Inicializar fills the bank accounts and calls Ir to load the row or clear the fields.
 * It then hands Guardar and Ir to CatalogoCrudEnganche.Montar, so the crud bar drives moving and
 * saving. Guardar reads the table's real columns, runs the consistency checks between the boxes,
 * and writes only the values whose column exists. _id is the shared state: null means a new row,
 * and loading, clearing, saving and the traspaso suggestion all branch on it.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraLayout.Utils;
using IxriZo.Cajas;
using IxriZo.Core.Cajas;
using IxriZo.Core.Clientes;
using IxriZo.Helpers;
using IxriZo.Lanvevik;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace IxriZo.Edicion.Personalizadas
{
    /// <summary>
    /// One instance moves between new and edit mode through Ir. Each time the id changes, the
    /// controls are either reset by LimpiarCampos or overwritten by CargarRegistro; nothing else
    /// clears them between rows.
    /// </summary>
    public class FrmFormasdePago : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Id of the row being edited, or null while a new one is being captured. Guardar sets it
        /// after an INSERT. CargarRegistro sets it back to null when the row is not found.
        /// </summary>
        private int? _id;
        /// <summary>
        /// Released by Dispose when it is set.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraEditors.TextEdit txtForma;
        private DevExpress.XtraEditors.TextEdit txtDescripcion;
        private DevExpress.XtraEditors.CheckEdit chkCreditoClientes;
        private DevExpress.XtraEditors.CheckEdit chkAplicaRetirosIncrementos;
        private DevExpress.XtraEditors.ComboBoxEdit cmbFormaPagoSat;
        private DevExpress.XtraEditors.TextEdit txtCFormaPago;
        private DevExpress.XtraEditors.TextEdit txtFormaPagoSatDescripcion;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemForma;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemDescripcion;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceTop;
        private DevExpress.XtraLayout.LayoutControlGroup groupGeneral;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCreditoClientes;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemRetiros;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceGeneral;
        private DevExpress.XtraLayout.LayoutControlGroup groupFacturaElectronica;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemFormaPagoSat;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemCFormaPago;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemFormaPagoSatDescripcion;
        private DevExpress.XtraLayout.EmptySpaceItem emptySpaceBottom;
        /// <summary>
        /// From here down, the controls are created with the form and put into the layout by the
        /// Agregar* methods at construction, not by InitializeComponent. They are readonly: they
        /// are configured and placed, never replaced.
        /// </summary>
        private readonly DevExpress.XtraEditors.CheckEdit chkActivo = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkCreditoProveedores = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsCreditoDevolucionProveedor = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkUsaTerminalNetpay = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkImprimePagare = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsLanvevikEjad = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkPorPuntos = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.SpinEdit spnValorPuntoCanje = new DevExpress.XtraEditors.SpinEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsEfectivo = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsTarjeta = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsTransferencia = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkPermiteRetiroTraspaso = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkPermiteIngresoTraspaso = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsAplicacionAnticipo = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsMonedero = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkPideReferencia = new DevExpress.XtraEditors.CheckEdit();
        private readonly DevExpress.XtraEditors.CheckEdit chkEsCheque = new DevExpress.XtraEditors.CheckEdit();
        /// <summary>
        /// ValueMember is IdCuentaBancaria, so EditValue holds an int when an account is chosen and
        /// null otherwise. ValoresCapturados turns the null into DBNull.
        /// </summary>
        private readonly DevExpress.XtraEditors.LookUpEdit lkpCuentaBancaria = new DevExpress.XtraEditors.LookUpEdit();
        private readonly DevExpress.XtraEditors.SpinEdit spnDescuentoPct = new DevExpress.XtraEditors.SpinEdit();
        private readonly DevExpress.XtraEditors.SimpleButton btnConfigLanvevik = new DevExpress.XtraEditors.SimpleButton();
        private readonly DevExpress.XtraEditors.SimpleButton btnTiendas = new DevExpress.XtraEditors.SimpleButton();
        /// <summary>
        /// Only shows the captured combination; the value that is saved lives in _macroKeys.
        /// </summary>
        private readonly DevExpress.XtraEditors.TextEdit txtMacro = new DevExpress.XtraEditors.TextEdit();
        /// <summary>
        /// Key code plus modifier flags of the captured macro. Keys.None means no macro, which
        /// ValoresCapturados writes as DBNull.
        /// </summary>
        private Keys _macroKeys = Keys.None;

        /// <summary>
        /// With no id the form opens for a new row; with an id it opens that row for editing once
        /// Load fires.
        /// </summary>
        public FrmFormasdePago(int? id = null)
        {
            _id = id;
            // Must run first: every Agregar* method attaches to layoutControl1 and anchors on
            // designer items such as layoutControlItemForma and layoutControlItemCreditoClientes.
            InitializeComponent();
            AgregarCheckActivo();
            // AgregarChecksDeCobro returns the last item it managed to place, and the macro field
            // goes directly under it. This keeps the macro at the end of the column even when some
            // boxes could not be added.
            AgregarCampoMacro(AgregarChecksDeCobro());
            Text = _id.HasValue ? "Formas de Pago - Edición" : "Formas de Pago - Alta";
            // Choosing a SAT entry copies its code and description into the two text fields. The
            // handler also runs when code sets SelectedIndex to a different index, as
            // LimpiarCampos and CargarRegistro do.
            cmbFormaPagoSat.SelectedIndexChanged += (_, __) => SincronizarFormaPagoSat();
            // Data access and the crud hookup run on Load, not in the constructor.
            Load += (_, __) => Inicializar();
        }

        /// <summary>
        /// Runs once on Load, in this order: bank accounts, then the row through Ir, then the crud
        /// bar. Montar receives Ir and Guardar as callbacks, so later moves and saves go through
        /// those same two methods.
        /// </summary>
        private void Inicializar()
        {
            // Cuentas bancarias para asignarle una a la forma: de ella sale el pago a
            // proveedor que no dice otra, y a ella carga la póliza el cobro con esta
            // forma. Antes de Ir, para que quede marcada si la forma ya la tiene.
            try
            {
                // When the bank schema is not available, the lookup gets an empty list. It then
                // shows only its NullText choice, and IdCuentaBancaria is saved as DBNull.
                lkpCuentaBancaria.Properties.DataSource = IxriZo.Bancos.ChequeService.EsquemaDisponible()
                    ? IxriZo.Bancos.ChequeService.Cuentas(false)
                    : new List<IxriZo.Bancos.ChequeService.CuentaOpcion>();
            }
            catch (Exception ex)
            {
                // A failure here only leaves the lookup without data; the row still loads and can
                // be saved.
                AppLogger.Debug("[FrmFormasdePago] cuentas bancarias: " + ex.Message);
            }
            // Ir with null clears the fields for a new row; with an id it reads that row.
            Ir(_id);
            // ValoresCapturados is called with an empty description only for its key list. Those
            // keys plus ColumnasSinUso make up yaCubiertas, so a column added to ValoresCapturados
            // shows up here with no other change. Delete permission is checked through RoleGuard
            // with FUNC_CFG_FORMAS_PAGO when a delete is attempted, not when the form opens.
            var barraCrud = IxriZo.Edicion.CatalogoCrudEnganche.Montar(this, new[] { "FormasPago", "formas_pago" },
                idActual: () => _id, guardar: Guardar, ir: Ir,
                yaCubiertas: ValoresCapturados(string.Empty).Keys.Concat(ColumnasSinUso).ToArray(),
                puedeEliminar: () => IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_CFG_FORMAS_PAGO"));

            // Montar can return null. Without a bar there are no shortcuts to turn off while the
            // macro field has focus.
            if (barraCrud != null)
            {
                // Mientras se captura la macro, los atajos del crud no se toman: ahí las
                // teclas las guarda el campo.
                barraCrud.Barra.AtajosHabilitados = () => !txtMacro.Focused;
            }
        }

        /// <summary>
        /// Every move between rows goes through here. _id is set before loading because
        /// CargarRegistro reads it, and so does SugerirCasillasDelTraspaso when the check boxes
        /// change during the load.
        /// </summary>
        private void Ir(int? id)
        {
            _id = id;
            Text = id.HasValue ? "Formas de Pago - Edición" : "Formas de Pago - Alta";
            // The window title and the load-or-clear choice both follow the same HasValue test, so
            // they cannot disagree.
            if (id.HasValue) CargarRegistro(); else LimpiarCampos();
        }

        /// <summary>
        /// Puts every control in its new-row state; Ir calls it whenever the id is null.
        /// </summary>
        private void LimpiarCampos()
        {
            // Starts the SAT combo on its first item, or with no selection when the list is empty.
            // Sincronizar then copies that item's code and description, so a new row starts with
            // them filled in.
            cmbFormaPagoSat.SelectedIndex = ((DevExpress.XtraEditors.Controls.ComboBoxItemCollection)cmbFormaPagoSat.Properties.Items).Count > 0 ? 0 : -1;
            SincronizarFormaPagoSat();
            txtForma.Text = "(Nuevo)"; txtDescripcion.Text = string.Empty;
            // Unchecking chkEsEfectivo here raises its CheckedChanged while _id is null.
            // SugerirCasillasDelTraspaso therefore runs and sets both traspaso boxes to false,
            // which matches what this same loop sets them to.
            foreach (var chk in new[] { chkCreditoClientes, chkCreditoProveedores, chkEsCreditoDevolucionProveedor, chkUsaTerminalNetpay, chkImprimePagare, chkEsLanvevikEjad, chkAplicaRetirosIncrementos, chkEsEfectivo, chkEsTarjeta, chkEsTransferencia, chkEsAplicacionAnticipo, chkPideReferencia, chkPorPuntos, chkEsCheque, chkEsMonedero, chkPermiteRetiroTraspaso, chkPermiteIngresoTraspaso })
                chk.Checked = false;
            lkpCuentaBancaria.EditValue = null;
            // SincronizarValorPunto is called explicitly so the spin's enabled state follows
            // chkPorPuntos even when unchecking it changed nothing and raised no event.
            spnValorPuntoCanje.Value = 0m; SincronizarValorPunto();
            spnDescuentoPct.Value = 0m;
            // A new form starts active. CargarRegistro also falls back to true, but only when the
            // Activo column is missing or null.
            chkActivo.Checked = true;
            SincronizarBotonLanvevik();
            // Clearing _macroKeys together with the text keeps the next save from writing the
            // previous row's macro.
            _macroKeys = Keys.None; txtMacro.EditValue = null;
        }

        /// <summary>«Activo» gobierna si la forma se ofrece; el resto de casillas solo define qué hace. Va junto a «Forma», que
        /// es su identificador visible.</summary>
        private void AgregarCheckActivo()
        {
            // Places chkActivo to the right of the Forma field. If this fails, the error is only
            // logged and the box is not shown, but chkActivo still exists and ValoresCapturados
            // still writes its value to Activo.
            try
            {
                chkActivo.Name = "chkActivo";
                chkActivo.Properties.Caption = "Activo";
                chkActivo.ToolTip = "Apagado, la forma de pago deja de ofrecerse en el punto de venta y en los demás cobros, pero sigue en el histórico de los documentos que la usaron.";
                chkActivo.Checked = true;
                var ci = layoutControl1.AddItem(string.Empty, chkActivo);
                ci.TextVisible = false;
                ci.Move(layoutControlItemForma, InsertType.Right);
            }
            catch (Exception ex) { AppLogger.Warn("[FrmFormasdePago] no se pudo agregar la casilla «Activo»; la forma de pago no podrá darse de baja ni reactivarse desde esta pantalla.", ex); }
        }

        /// <summary>Casillas del comportamiento de cobro: sin ellas no se puede declarar si una forma de pago sale del cajón (y por
        /// tanto si cuenta en el corte), agrupa como tarjeta o transferencia, o manda a la terminal NetPay.</summary>
        private DevExpress.XtraLayout.BaseLayoutItem AgregarChecksDeCobro()
        {
            // Chain of anchors: each AgregarCasilla moves its item directly below anterior and
            // returns it, so each new box goes under the one before. When one fails, the anchor
            // comes back unchanged and the next box goes under the last one that was placed. The
            // chain starts under the designer's Crédito a clientes item.
            DevExpress.XtraLayout.BaseLayoutItem anterior = layoutControlItemCreditoClientes;
            anterior = AgregarCasilla(chkCreditoProveedores, "chkCreditoProveedores", "Crédito a proveedores", "Marcada, comprar con esta forma deja la compra A CRÉDITO: es el crédito que el proveedor NOS OTORGA, así que se le debe MÁS y la compra aparece en su estado de cuenta y en Cuentas por pagar. No se confunda con «Es el crédito que el proveedor ya nos debe», que es lo contrario.", anterior, "no se podrá marcar la forma de pago como crédito de proveedores");
            anterior = AgregarCasilla(chkEsCreditoDevolucionProveedor, "chkEsCreditoDevolucionProveedor", "Es el crédito que el proveedor ya nos debe (devoluciones)",
                "Marcada, con esta forma se GASTA el crédito que dejó una devolución de mercancía al proveedor: baja lo que se le debe contra lo que él ya nos debía, y NO sale un peso del cajón. Por eso no puede ser efectivo, ni ser al mismo tiempo «Crédito a proveedores», que es lo contrario: aquélla es el crédito que él NOS OTORGA.\n\nEl crédito de una devolución se aplica al pagarle al proveedor, no se captura como forma de pago en la compra: ahí se rechaza y se dice por qué.", anterior, "no se podrá declarar con qué forma se gasta el crédito de una devolución al proveedor");
            // A null tooltip leaves the box's ToolTip as it is.
            anterior = AgregarCasilla(chkUsaTerminalNetpay, "chkUsaTerminalNetpay", "Usa Terminal (NetPay)", null, anterior, "la forma de pago no podrá disparar el cobro con terminal bancaria");
            anterior = AgregarCasilla(chkImprimePagare, "chkImprimePagare", "Imprime pagaré", "Al cobrar a crédito con esta forma imprime un PAGARÉ: un título de crédito que el cliente debe FIRMAR.", anterior, "la forma de pago no podrá configurarse para emitir títulos");
            anterior = AgregarCasilla(chkEsLanvevikEjad, "chkEsLanvevikEjad", "Es Lanvevik Ejad (cobro con saldo)", "Al cobrar con esta forma de pago, la caja pide el número de socio y su PIN, consulta el saldo en Lanvevik Ejad y lo descuenta.", anterior, "la forma de pago no podrá configurarse para cobrar con saldo");

            // Los datos de conexión del negocio se abren desde aquí para que el usuario los
            // encuentre junto con la casilla que los usa.
            try
            {
                btnConfigLanvevik.Name = "btnConfigLanvevik";
                btnConfigLanvevik.Text = "Configurar Lanvevik Ejad…";
                btnConfigLanvevik.ToolTip = "Datos del negocio: URL, API key y tiempo de espera.";
                // The configuration dialog is modal and is disposed when the handler returns;
                // nothing from it is read back into this form.
                btnConfigLanvevik.Click += (_, _) =>
                {
                    using var frm = new IxriZo.Lanvevik.FrmLanvevikConfig();
                    frm.ShowDialog(this);
                };
                var ciLanvevik = layoutControl1.AddItem(string.Empty, btnConfigLanvevik);
                ciLanvevik.TextVisible = false;
                // The Lanvevik button sits directly below its checkbox, and the stores button below
                // that.
                ciLanvevik.Move(anterior, InsertType.Bottom);
                // The button joins the chain, so the stores button, and after it chkPorPuntos,
                // land below it.
                anterior = ciLanvevik;

                // Así se ata una forma a las tiendas que pueden ofrecerla. Sin tiendas, la forma
                // se ofrece en todas.
                btnTiendas.Name = "btnTiendas";
                btnTiendas.Text = "Tiendas donde se ofrece…";
                btnTiendas.ToolTip = "Sin ninguna marcada, esta forma de pago se ofrece en TODAS las tiendas." + Environment.NewLine + Environment.NewLine +
                    "Sirve para la sucursal que no tiene terminal bancaria: con «Tarjeta» en la pantalla, el cajero la elige y la venta queda cobrada con un dinero que no está ni en el cajón ni en la terminal.";
                // The handler reads _id when clicked, so the same button works once a new row has
                // been saved.
                btnTiendas.Click += (_, _) => AbrirTiendasDeLaForma();
                var ciTiendas = layoutControl1.AddItem(string.Empty, btnTiendas);
                ciTiendas.TextVisible = false;
                ciTiendas.Move(anterior, InsertType.Bottom);
                anterior = ciTiendas;

                // Hooked after the button exists. The call right after it sets the enabled state
                // for the box's current value.
                chkEsLanvevikEjad.CheckedChanged += (_, _) => SincronizarBotonLanvevik();
                SincronizarBotonLanvevik();
            }
            catch (Exception ex) { AppLogger.Warn("[FrmFormasdePago] no se pudo agregar «Configurar Lanvevik Ejad»; los datos del negocio no podrán capturarse desde esta pantalla.", ex); }

            // Placed after the buttons, or right after chkEsLanvevikEjad if the try block above
            // failed before moving them.
            anterior = AgregarCasilla(chkPorPuntos, "chkPorPuntos", "Por puntos (se paga con puntos de lealtad)",
                "Al cobrar con esta forma, el importe sale del saldo de PUNTOS del cliente y se descuenta del libro de puntos en el mismo cobro. No entra dinero al cajón, así que no puede ser además efectivo, tarjeta, transferencia ni crédito.", anterior, "no se podrá marcar la forma de pago como pago con puntos");

            // Cuántos pesos vale un punto al canjearlo con esta forma.
            try
            {
                spnValorPuntoCanje.Name = "spnValorPuntoCanje";
                spnValorPuntoCanje.Properties.IsFloatValue = true;
                // The spin allows 0. Guardar refuses a Por puntos form whose value is 0 or less,
                // and ValoresCapturados writes DBNull instead of 0.
                spnValorPuntoCanje.Properties.MinValue = 0;
                spnValorPuntoCanje.Properties.MaxValue = 100000;
                spnValorPuntoCanje.Properties.Increment = 0.5m;
                spnValorPuntoCanje.Properties.EditMask = "n2";
                spnValorPuntoCanje.ToolTip = "Pesos que vale UN punto al canjearlo con esta forma. Con $1.00, cien puntos pagan $100.00; con $0.50, cien puntos pagan $50.00.\n\nEs obligatorio en una forma «Por puntos»: sin él la caja no sabe cuántos puntos descontar y no deja cobrar con ella.";
                var ciValor = layoutControl1.AddItem("Valor del punto al canjear ($ por punto)", spnValorPuntoCanje);
                ciValor.Move(anterior, InsertType.Bottom);
                anterior = ciValor;
                // Keeps the spin enabled only while chkPorPuntos is checked. The call right after
                // it applies that to the current state.
                chkPorPuntos.CheckedChanged += (_, _) => SincronizarValorPunto();
                SincronizarValorPunto();
            }
            catch (Exception ex) { AppLogger.Warn("[FrmFormasdePago] no se pudo agregar «Valor del punto al canjear»; la forma por puntos no podrá capturar su conversión desde esta pantalla.", ex); }

            // Efectivo is the box read by SugerirCasillasDelTraspaso and
            // ConfirmarSiElCatalogoSeQuedaSinEfectivo, and it is checked against most of the other
            // boxes in Guardar.
            anterior = AgregarCasilla(chkEsEfectivo, "chkEsEfectivo", "Es efectivo (sale del cajón)", "Marcada, lo cobrado con esta forma es dinero FÍSICO en el cajón: entra al efectivo esperado del corte y es lo que el cajero cuenta al cerrar. Apagada, se cobra igual pero no se cuenta en el arqueo.", anterior, "no se podrá declarar qué formas de pago son efectivo y el corte no sabría qué se cuenta en el cajón");
            anterior = AgregarCasilla(chkEsTarjeta, "chkEsTarjeta", "Es tarjeta", "Agrupa lo cobrado con esta forma bajo «Tarjeta» en el corte y en los reportes de ventas por forma de pago.", anterior, "la forma de pago no podrá agruparse como tarjeta en el corte");
            anterior = AgregarCasilla(chkEsTransferencia, "chkEsTransferencia", "Es transferencia", "Agrupa lo cobrado con esta forma bajo «Transferencia» en el corte y en los reportes de ventas por forma de pago.", anterior, "la forma de pago no podrá agruparse como transferencia en el corte");
            // Un cheque SALE DEL BANCO: no es efectivo de caja ni crédito. Por eso la casilla
            // se ata a la forma misma y no se infiere del nombre ni de la clave SAT.
            anterior = AgregarCasilla(chkEsCheque, "chkEsCheque", "Es cheque (pagos a proveedores)", "Marcada, el pago a proveedor con esta forma sale del BANCO con un cheque de la chequera de su cuenta bancaria, que se emite e imprime en Bancos → Cheques. No puede ser efectivo ni crédito: el cheque es dinero que sale del banco.", anterior, "no se podrá declarar con qué forma se paga con cheque y los pagos no aparecerán por emitir en Bancos");
            // The lookup follows the same anchor rule: it returns its own item, or the anchor when
            // it could not be placed.
            anterior = AgregarCuentaBancaria(anterior);
            // Es la casilla que le dice al punto de venta que debe pedir el número de
            // movimiento al cobrar con esta forma, para casar el cobro con el estado de cuenta.
            anterior = AgregarCasilla(chkPideReferencia, "chkPideReferencia", "Pedir la referencia del cobro", "Marcada, al cobrar con esta forma el punto de venta pide el folio del movimiento — el de la transferencia, el numero del cheque, el del deposito—, lo guarda con el pago y lo imprime en el ticket debajo de esa forma. Es el dato con el que ese cobro se casa contra el estado de cuenta del banco. NO traba la venta: si falta, se avisa y se puede cobrar igual.", anterior, "el cobro con esta forma quedara sin folio y no habra con que ligarlo al deposito del banco");

            // The rule that it must not be efectivo, tarjeta, transferencia, crédito a clientes or
            // chkEsLanvevikEjad is enforced in Guardar, not here.
            anterior = AgregarCasilla(chkEsAplicacionAnticipo, "chkEsAplicacionAnticipo", "Se usa para aplicar anticipos", "Marcada, ésta es la forma con la que se descuenta del cobro el anticipo que el cliente ya había dejado. NO es un cobro: el dinero entró al cajón el día del anticipo. Márquela en UNA sola forma, y esa forma NO puede ser efectivo — contarla otra vez dejaría la caja larga por todo lo anticipado.", anterior, "no se podrá declarar con qué forma se aplican los anticipos y el cobro del pedido no podrá descontarlos");
            anterior = AgregarCasilla(chkEsMonedero, "chkEsMonedero", "Vale de devolución / monedero (pide el folio y descuenta su saldo)",
                "Marcada, al elegir esta forma en el cobro se pide el FOLIO del vale —el que trae impreso el ticket de la devolución— o el código del monedero, se enseña su saldo y se captura el monto que se aplica. Ese monto se descuenta del vale al guardar, en la misma operación: el mismo vale no se puede gastar dos veces.\n\nSirve en el punto de venta, el restaurante, la lavandería, Movimientos de clientes y Cobranza. No entra dinero al cajón, así que no puede ser además efectivo, tarjeta, transferencia, cheque, crédito, Lanvevik Ejad, puntos ni aplicación de anticipos.",
                anterior, "no se podrá declarar con qué forma se paga con vale y el cobro no pedirá el folio ni descontará su saldo");

            // «Retiros e incrementos» va después de las casillas de cobro.
            try { layoutControlItemRetiros.Move(anterior, InsertType.Bottom); anterior = layoutControlItemRetiros; } catch (Exception ex) { AppLogger.Debug("[FrmFormasdePago] orden de «Retiros»: " + ex.Message); }
            // Los traspasos entre cajas mueven el dinero de una forma que CUENTA en el corte de
            // la caja que envía y en el de la que recibe. Los dos límites quedan en la propia
            // forma de pago.
            anterior = AgregarCasilla(chkPermiteRetiroTraspaso, "chkPermiteRetiroTraspaso", "Permite enviarse a otra caja",
                "Marcada, el dinero de esta forma de pago puede ENVIARSE a otra caja (Cajas › Traspasos entre cajas): sale del cajón de la caja que envía, como un retiro, y se asienta con su folio y el turno de cada lado.\n\nUn traspaso necesita las DOS casillas en la misma forma: sin «Permite recibirse de otra caja» tampoco se ofrece. Sin ninguna de las dos, la forma no se puede traspasar. De fábrica solo están marcadas las formas de efectivo.", anterior, "la forma de pago no podrá declararse como enviable a otra caja y el traspaso no la ofrecerá");
            // The pair is checked in Guardar through TraspasoCajaReglas whenever either one is
            // checked.
            anterior = AgregarCasilla(chkPermiteIngresoTraspaso, "chkPermiteIngresoTraspaso", "Permite recibirse de otra caja",
                "Marcada, el dinero de esta forma de pago puede RECIBIRSE de otra caja: al aceptarse el traspaso entra al cajón de la caja que recibe, como un incremento.\n\nUn traspaso necesita las DOS casillas en la misma forma. Sin ninguna de las dos, la forma no se puede traspasar.", anterior, "la forma de pago no podrá declararse como recibible de otra caja y el traspaso no la ofrecerá");

            // Al marcar la de efectivo, en alta se sugieren marcadas las dos casillas del traspaso.
            chkEsEfectivo.CheckedChanged += (_, _) => SugerirCasillasDelTraspaso();

            // The constructor anchors the macro field on this item: the receive-traspaso box or,
            // after failures, the last item placed.
            return anterior;
        }

        /// <summary>La cuenta del negocio con la que se cobra y se paga con esta forma.
        ///
        /// Va en el formulario —y no en una pantalla aparte— porque la forma de pago ya dice
        /// QUÉ hace con el dinero (efectivo, tarjeta, cheque) y la cuenta es el otro lado de
        /// la misma pregunta: de dónde sale.
        ///
        /// No es un catálogo editable en esta pantalla: las cuentas se capturan en
        /// Catálogos → Cuentas bancarias. Aquí solo se asigna una, y el combo se llena al entrar.</summary>
        private DevExpress.XtraLayout.BaseLayoutItem AgregarCuentaBancaria(DevExpress.XtraLayout.BaseLayoutItem ancla)
        {
            // The data source is filled later, in Inicializar. Here only the display and value
            // members, the single visible column and the NullText are set.
            try
            {
                lkpCuentaBancaria.Name = "lkpCuentaBancaria";
                lkpCuentaBancaria.Properties.NullText = "(ninguna: se usa la cuenta con el rol BANCOS)";
                lkpCuentaBancaria.Properties.DisplayMember = nameof(IxriZo.Bancos.ChequeService.CuentaOpcion.Etiqueta);
                lkpCuentaBancaria.Properties.ValueMember = nameof(IxriZo.Bancos.ChequeService.CuentaOpcion.IdCuentaBancaria);
                lkpCuentaBancaria.Properties.ShowHeader = false;
                // Lets the user clear the choice back to null, which is saved as DBNull.
                lkpCuentaBancaria.Properties.AllowNullInput = DefaultBoolean.True;
                lkpCuentaBancaria.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo(nameof(IxriZo.Bancos.ChequeService.CuentaOpcion.Etiqueta), "Cuenta"));
                lkpCuentaBancaria.ToolTip = "La cuenta del NEGOCIO a la que pertenece esta forma: de ella sale el pago a proveedor que no dice otra, y a ella carga la póliza de ingresos el cobro por transferencia. Se capturan en Catálogos → Cuentas bancarias.";
                var ci = layoutControl1.AddItem("Cuenta bancaria:", lkpCuentaBancaria);
                ci.Move(ancla, InsertType.Bottom);
                // Returning the new item makes it the anchor for chkPideReferencia.
                return ci;
            }
            catch (Exception ex)
            {
                // Returning the anchor keeps the chain going: the next box goes under the last
                // item that was placed.
                AppLogger.Warn("[FrmFormasdePago] no se pudo agregar la cuenta bancaria; la forma usará la cuenta con el rol BANCOS.", ex);
                return ancla;
            }
        }

        /// <summary>Una casilla con su sitio en el layout. Una que falle al agregarse no
        /// deja la pantalla inservible: registra el motivo y se devuelve el ancla.</summary>
        private DevExpress.XtraLayout.BaseLayoutItem AgregarCasilla(DevExpress.XtraEditors.CheckEdit chk, string nombre, string caption, string? tooltip, DevExpress.XtraLayout.BaseLayoutItem ancla, string consecuencia)
        {
            // Every caller passes its previous result as ancla, so the return value must be the
            // item the next box goes under.
            try
            {
                chk.Name = nombre;
                chk.Properties.Caption = caption;
                if (tooltip != null) chk.ToolTip = tooltip;
                // The caption is on the check box itself, so the layout label is empty and hidden.
                var ci = layoutControl1.AddItem(string.Empty, chk);
                ci.TextVisible = false;
                ci.Move(ancla, InsertType.Bottom);
                return ci;
            }
            catch (Exception ex)
            {
                // consecuencia completes the logged sentence and tells what the screen can no
                // longer declare without this box.
                AppLogger.Warn($"[FrmFormasdePago] no se pudo agregar la casilla «{caption}»; {consecuencia}.", ex);
                return ancla;
            }
        }

        /// <summary>Abre la ventana donde se ata la forma a las tiendas que pueden ofrecerla. En alta pide guardarla primero, porque la asignación necesita su identificador.</summary>
        private void AbrirTiendasDeLaForma()
        {
            // An id of 0 or less counts as unsaved, the same as null.
            if (!_id.HasValue || _id.Value <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Guarde primero la forma de pago; después se puede decir en qué tiendas se ofrece.", "Tiendas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The stores dialog gets the id and manages the assignment itself; this form reads
                // nothing back from it.
                using var frm = new IxriZo.Cajas.FrmTiendasFormaPago(_id.Value);
                frm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No se pudo abrir: " + ex.Message, "Tiendas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Si la forma es EFECTIVO, el envío y la recepción entre cajas vienen ya marcados. Solo se SUGIERE en alta, así que no revuelve nada de una forma ya guardada. El guardado NO cambia: lo que se captura es lo que se guarda.</summary>
        private void SugerirCasillasDelTraspaso()
        {
            // Runs only for new rows. With an id it returns at once, so CargarRegistro loading
            // chkEsEfectivo from the database leaves the loaded traspaso values alone.
            if (_id.HasValue) return;
            bool efectivo = chkEsEfectivo.Checked;
            // Each box is changed only when it differs from efectivo. Example: on a new form the
            // user checks efectivo and both boxes become true; unchecking it makes both false,
            // even one the user had checked by hand.
            foreach (var chk in new[] { chkPermiteRetiroTraspaso, chkPermiteIngresoTraspaso })
                if (chk.Checked == !efectivo) chk.Checked = efectivo;
        }

        /// <summary>Lee una casilla que vive en un formulario complementario por su
        /// columna en la tabla, no por el nombre de la casilla.</summary>
        private bool CasillaDelComplemento(string columna) =>
            CatalogoCrudEnganche.De(this)?.Complemento?.Valores()
                .FirstOrDefault(x => string.Equals(x.Columna, columna, StringComparison.OrdinalIgnoreCase))
                .Valor is true;

        /// <summary>El botón de configuración solo aplica cuando la casilla de Lanvevik Ejad está marcada.</summary>
        private void SincronizarBotonLanvevik()
        {
            // Any exception from the toggle is dropped, so it cannot interrupt loading or
            // clearing.
            try { btnConfigLanvevik.Enabled = chkEsLanvevikEjad.Checked; } catch { }
        }

        /// <summary>El importe de un canje se mide en PUNTOS y el monto en pesos: sin esta conversión no hay con qué descontar. Solo aplica cuando la forma canjea puntos.</summary>
        private void SincronizarValorPunto()
        {
            // Same as the Lanvevik button: the spin is usable only while chkPorPuntos is checked,
            // and errors are dropped.
            try { spnValorPuntoCanje.Enabled = chkPorPuntos.Checked; } catch { }
        }

        /// <summary>
        /// The macro field and the discount spin are set up in one try block. If the macro part
        /// throws, the spin is never added to the layout, and the failure is logged only at Debug.
        /// ValoresCapturados still writes the spin's value.
        /// </summary>
        private void AgregarCampoMacro(DevExpress.XtraLayout.BaseLayoutItem ancla)
        {
            // El descuento se pone aquí y no en «Descuentos» porque es de COBRO: el mismo
            // articulo cuesta dos cosas distintas segun por donde se pague.
            try
            {
                // Captured keys are shown as text in this field; saving reads _macroKeys instead.
                txtMacro.Name = "txtMacro";
                txtMacro.Properties.NullValuePrompt = "Pulse la combinación (Supr = limpiar)";
                var ci = layoutControl1.AddItem("Macro de cobro", txtMacro);
                ci.Move(ancla, InsertType.Bottom);

                // KeyDown does the capture.
                txtMacro.KeyDown += TxtMacro_KeyDown;
                // Tragarse el KeyPress evita que la tecla caiga y se teclee en el campo.
                txtMacro.KeyPress += (_,  ev) => ev.Handled = true;

                // Range 0 to 100 in steps of 0.5 with two decimals. A value of 0 is saved as
                // DBNull, as ValoresCapturados shows.
                spnDescuentoPct.Name = "spnDescuentoPct";
                spnDescuentoPct.Properties.IsFloatValue = true;
                spnDescuentoPct.Properties.MinValue = 0m;
                spnDescuentoPct.Properties.MaxValue = 100m;
                spnDescuentoPct.Properties.Increment = 0.5m;
                spnDescuentoPct.Properties.EditMask = "n2";
                spnDescuentoPct.ToolTip = "Descuento que se concede al ticket por pagar con esta forma — el «5 % pagando en efectivo» del mostrador.\n\nEntra como DESCUENTO del documento: baja la base y sale en el CFDI como descuento. No es un cargo que sume.\n\nEn un cobro MIXTO manda el porcentaje MÁS BAJO de las formas usadas: efectivo más tarjeta se queda en el de la tarjeta. Es lo que dice el letrero: «pagando TODO en efectivo».\n\nEn 0 esta forma no concede nada, que es como nace.";
                // Added without Move, so the layout control picks its place.
                layoutControl1.AddItem("Descuento por pagar con esta forma (%)", spnDescuentoPct);
            }
            catch (Exception ex) { AppLogger.Debug("[FrmFormasdePago] macro: " + ex.Message); }
        }

        /// <summary>
        /// La combinación se CAPTURA; no se escribe como texto. Supr/Backspace
        /// limpian la asignación.
        /// </summary>
        private void TxtMacro_KeyDown(object? sender, KeyEventArgs e)
        {
            // Ninguna tecla se escribe en el campo: aquí se asignan.
            e.Handled = true;
            // SuppressKeyPress as well as Handled keeps the key from reaching the editor at all.
            e.SuppressKeyPress = true;

            // A press of Ctrl, Shift or Alt alone (Keys.Menu is Alt) is ignored, so the field
            // waits for the real key while the modifier is held.
            if (e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu) return;

            // Delete or Backspace clears the macro, with or without modifiers, before the modifier
            // test below could reject them.
            if (e.KeyCode is Keys.Delete or Keys.Back)
            {
                _macroKeys = Keys.None;
                txtMacro.EditValue = null;
                return;
            }

            // Una combinación necesita un modificador. Sola, sería cualquier tecla del cajón.
            if ((e.Modifiers & (Keys.Control | Keys.Alt | Keys.Shift)) == 0) return;

            // KeyData holds the key code and the modifier flags together. Example: Ctrl+F5 gives
            // Keys.F5 | Keys.Control, which is shown through KeysConverter and saved by
            // ValoresCapturados in invariant form.
            _macroKeys = e.KeyData;
            // Falls back to the enum's own text if the converter returns null.
            txtMacro.Text = new KeysConverter().ConvertToString((object)_macroKeys) ?? _macroKeys.ToString();
        }

        /// <summary>
        /// Starts from the default SAT entry, so a row with no saved SAT code shows the first item.
        /// </summary>
        private void CargarRegistro()
        {
            cmbFormaPagoSat.SelectedIndex = ((DevExpress.XtraEditors.Controls.ComboBoxItemCollection)cmbFormaPagoSat.Properties.Items).Count > 0 ? 0 : -1;
            SincronizarFormaPagoSat();

            // Reached only if called with no id. Ir does not do that, since it calls LimpiarCampos
            // instead.
            if (!_id.HasValue)
            {
                txtForma.Text = "(Nuevo)";
                return;
            }

            using var con = SqlConnectionFactory.OpenNew("CargarRegistro", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmFormasdePago.cs");
            // SELECT *, with every value read through ObtenerBool, ObtenerString or
            // ObtenerDecimalSeguro, which check the column exists first. The form therefore still
            // loads from a table that lacks some of these columns.
            string sql = @"SELECT TOP 1 * FROM dbo.FormasPago WHERE IdFormaPago = @id";
            using var cmd = new SqlCommand(sql, con);
            cmd.Parameters.AddWithValue("@id", _id.Value);

            using var dr = cmd.ExecuteReader();
            // No row for this id: the form drops to new mode, so the next save will INSERT rather
            // than update a missing row.
            if (!dr.Read())
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No se encontró el registro de forma de pago.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _id = null;
                Text = "Formas de Pago - Alta";
                LimpiarCampos();
                return;
            }

            // The Forma box shows the id. Saving identifies the row by _id, not by this text.
            txtForma.Text = Convert.ToString(_id.Value);
            // Descripcion is used when present; Nombre only when Descripcion is missing or null.
            // An empty Descripcion is kept as empty.
            txtDescripcion.Text = ObtenerString(dr, "Descripcion", ObtenerString(dr, "Nombre", ""));
            chkActivo.Checked = ObtenerBool(dr, "Activo", true);
            chkCreditoClientes.Checked = ObtenerBool(dr, "CreditoClientes", false);
            chkCreditoProveedores.Checked = ObtenerBool(dr, "CreditoProveedores", false);
            // The column EsCreditoProveedor is bound to the devolución box, not to
            // chkCreditoProveedores. ValoresCapturados writes it back the same way.
            chkEsCreditoDevolucionProveedor.Checked = ObtenerBool(dr, "EsCreditoProveedor", false);
            chkUsaTerminalNetpay.Checked = ObtenerBool(dr, "UsaTerminal", false);
            chkImprimePagare.Checked = ObtenerBool(dr, "ImprimePagare", false);
            chkEsLanvevikEjad.Checked = ObtenerBool(dr, "EsLanvevikEjad", false);
            chkPorPuntos.Checked = ObtenerBool(dr, "PorPuntos", false);
            // Missing or null reads as 0, the spin's minimum.
            spnValorPuntoCanje.Value = ObtenerDecimalSeguro(dr, "ValorPuntoCanje");
            // Needed here as well as by the event, because setting the value may happen after
            // chkPorPuntos raised its own change.
            SincronizarValorPunto();
            chkAplicaRetirosIncrementos.Checked = ObtenerBool(dr, "AplicaRetirosIncrementos", false);
            chkPermiteRetiroTraspaso.Checked = ObtenerBool(dr, "PermiteRetiroTraspaso", false);
            chkPermiteIngresoTraspaso.Checked = ObtenerBool(dr, "PermiteIngresoTraspaso", false);
            // _id is already set, so the efectivo change raised here does not touch the traspaso
            // boxes loaded just above.
            chkEsEfectivo.Checked = ObtenerBool(dr, "EsEfectivo", false);
            chkEsTarjeta.Checked = ObtenerBool(dr, "EsTarjeta", false);
            chkEsTransferencia.Checked = ObtenerBool(dr, "EsTransferencia", false);
            chkEsAplicacionAnticipo.Checked = ObtenerBool(dr, "EsAplicacionAnticipo", false);
            chkEsMonedero.Checked = ObtenerBool(dr, "EsMonedero", false);
            chkPideReferencia.Checked = ObtenerBool(dr, "PideReferencia", false);
            chkEsCheque.Checked = ObtenerBool(dr, "EsCheque", false);
            // Only an existing, non-null column gives an int. Otherwise the lookup shows its
            // NullText, which means no account.
            lkpCuentaBancaria.EditValue = TieneColumna(dr, "IdCuentaBancaria") && dr["IdCuentaBancaria"] != DBNull.Value
                ? (object)Convert.ToInt32(dr["IdCuentaBancaria"]) : null;
            SincronizarBotonLanvevik();
            // The macro is reset before parsing, so a row with no MacroTeclas does not keep the
            // previous row's combination.
            _macroKeys = Keys.None; txtMacro.EditValue = null;
            spnDescuentoPct.Value = ObtenerDecimalSeguro(dr, "DescuentoPct");
            string marcas = ObtenerString(dr, "MacroTeclas", "");
            if (!string.IsNullOrWhiteSpace(marcas))
            {
                // Parsed with the invariant converter, the reverse of how ValoresCapturados writes
                // it. Text that will not parse clears the macro instead of stopping the load.
                try { _macroKeys = new KeysConverter().ConvertFromInvariantString(marcas) is Keys k ? k : Keys.None; }
                catch { _macroKeys = Keys.None; }
                txtMacro.Text = _macroKeys != Keys.None
                    ? new KeysConverter().ConvertToString((object)_macroKeys) ?? ""
                    : "";
            }

            // Both SAT fields are first filled from the row as saved.
            string satCode = ObtenerString(dr, "c_FormaPago", "");
            string satDesc = ObtenerString(dr, "FormaPagoSATDescripcion", "");
            txtCFormaPago.Text = satCode;
            txtFormaPagoSatDescripcion.Text = satDesc;
            if (!string.IsNullOrWhiteSpace(satCode))
            {
                // The saved code is matched against the start of each combo entry. For code 03,
                // the entry beginning with 03 is chosen. Changing SelectedIndex raises
                // SelectedIndexChanged, which rewrites both text fields from that entry whenever
                // the index actually moves.
                for (int i = 0; i < ((DevExpress.XtraEditors.Controls.ComboBoxItemCollection)cmbFormaPagoSat.Properties.Items).Count; i++)
                {
                    var itemText = ((DevExpress.XtraEditors.Controls.ComboBoxItemCollection)cmbFormaPagoSat.Properties.Items)[i]?.ToString() ?? string.Empty;
                    if (itemText.StartsWith(satCode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbFormaPagoSat.SelectedIndex = i;
                        break;
                    }
                }
            }
            // With no saved description, both fields are refilled from the combo's current entry,
            // so the code can change along with it.
            if (string.IsNullOrWhiteSpace(txtFormaPagoSatDescripcion.Text))
            {
                SincronizarFormaPagoSat();
            }
        }

        /// <summary>
        /// One map from column name to value, used both by Guardar and by Inicializar for the crud
        /// bar's list of covered columns. Keys are case-insensitive like the set from
        /// ObtenerColumnasFormasPago. A key whose column is not in the table is simply left out by
        /// Guardar.
        /// </summary>
        private Dictionary<string, object?> ValoresCapturados(string descripcion)
        {
            // The description goes to both Nombre and Descripcion. ValorPuntoCanje,
            // IdCuentaBancaria, MacroTeclas and DescuentoPct use DBNull to mean empty. The checked
            // state of each box is written as a bool.
            var valores = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Nombre"] = descripcion,
                ["Descripcion"] = descripcion,
                ["CreditoClientes"] = chkCreditoClientes.Checked,
                ["CreditoProveedores"] = chkCreditoProveedores.Checked,
                ["EsCreditoProveedor"] = chkEsCreditoDevolucionProveedor.Checked,
                ["UsaTerminal"] = chkUsaTerminalNetpay.Checked,
                ["ImprimePagare"] = chkImprimePagare.Checked,
                ["EsLanvevikEjad"] = chkEsLanvevikEjad.Checked,
                ["PorPuntos"] = chkPorPuntos.Checked,
                // Solo se guarda cuando la forma canjea puntos: en el resto no aplica y se deja vacío.
                ["ValorPuntoCanje"] = chkPorPuntos.Checked && spnValorPuntoCanje.Value > 0 ? spnValorPuntoCanje.Value : (object)DBNull.Value,
                ["AplicaRetirosIncrementos"] = chkAplicaRetirosIncrementos.Checked,
                ["PermiteRetiroTraspaso"] = chkPermiteRetiroTraspaso.Checked,
                ["PermiteIngresoTraspaso"] = chkPermiteIngresoTraspaso.Checked,
                ["EsEfectivo"] = chkEsEfectivo.Checked,
                ["EsTarjeta"] = chkEsTarjeta.Checked,
                ["EsTransferencia"] = chkEsTransferencia.Checked,
                ["EsAplicacionAnticipo"] = chkEsAplicacionAnticipo.Checked,
                ["EsMonedero"] = chkEsMonedero.Checked,
                ["PideReferencia"] = chkPideReferencia.Checked,
                ["EsCheque"] = chkEsCheque.Checked,
                ["IdCuentaBancaria"] = lkpCuentaBancaria.EditValue is int idCuenta ? idCuenta : (object)DBNull.Value,
                ["c_FormaPago"] = txtCFormaPago.Text.Trim(),
                ["FormaPagoSATDescripcion"] = txtFormaPagoSatDescripcion.Text.Trim(),
                // La macro es la combinación completa (modificadores + tecla) en su
                // forma invariable.
                ["MacroTeclas"] = _macroKeys != Keys.None
                    ? new KeysConverter().ConvertToInvariantString((object)_macroKeys)
                    : DBNull.Value,
                ["DescuentoPct"] = spnDescuentoPct.Value > 0 ? spnDescuentoPct.Value : (object)System.DBNull.Value,
                ["Activo"] = chkActivo.Checked
            };

            // Returns a new dictionary on each call, so callers can filter or read it freely.
            return valores;
        }

        /// <summary>
        /// Returns the id on success and null whenever it stops. It is handed to the crud bar as
        /// the guardar callback. Order: description, column discovery, consistency checks, the cash
        /// confirmation, then UPDATE or INSERT. Each check stops at the first problem, shows why
        /// and focuses the box to change.
        /// </summary>
        private int? Guardar()
        {
            // The trimmed description is what gets saved, so leading and trailing spaces are
            // dropped.
            var descripcion = txtDescripcion.Text.Trim();
            if (string.IsNullOrWhiteSpace(descripcion))
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Debe capturar la descripción.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtDescripcion.Focus();
                return null;
            }

            // Read again on each save, so the checks and the statement follow the table as it is
            // at that moment.
            var columnas = ObtenerColumnasFormasPago();
            var valores = ValoresCapturados(descripcion);

            var paramsList = new List<string>();
            // Keeps only the values whose column exists. Example: if the table has Nombre,
            // Descripcion and Activo but no EsMonedero, EsMonedero is left out of the statement.
            foreach (var kv in valores)
            {
                if (columnas.Contains(kv.Key))
                {
                    paramsList.Add(kv.Key);
                }
            }

            // Happens when none of the captured keys names a column, for example when the column
            // query returned nothing.
            if (paramsList.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("No se encontraron columnas válidas para guardar en FormasPago.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Las reglas de estas casillas se validan aquí, y solo cuando la tabla tiene
            // las columnas que las guardan.
            if (columnas.Contains("EsLanvevikEjad") && columnas.Contains("EsEfectivo") &&
                chkEsLanvevikEjad.Checked && chkEsEfectivo.Checked)
            {
                // Checked only when both columns exist; with either one missing the pair is
                // allowed.
                DevExpress.XtraEditors.XtraMessageBox.Show("Esta forma de pago no puede ser «Es Lanvevik Ejad» y «Es efectivo» al mismo tiempo.\n\nLo que se cobra con saldo Lanvevik Ejad se descuenta en la plataforma: no entra dinero al cajón. Si queda marcada como efectivo, el corte va a exigir ese importe en el arqueo y la caja va a cerrar con faltante todos los días.\n\nDesmarque «Es efectivo» en esta forma de pago; el cobro con saldo sigue apareciendo en el corte con su propio renglón.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkEsEfectivo.Focus();
                return null;
            }
            // Checked in a fixed order: efectivo, Crédito a proveedores, chkEsLanvevikEjad,
            // cheque. Only the first clash is reported, so fixing it can bring up the next one on
            // the following save.
            if (columnas.Contains("EsCreditoProveedor") && chkEsCreditoDevolucionProveedor.Checked)
            {
                foreach (var choque in new (bool contradice, string mensaje, DevExpress.XtraEditors.CheckEdit donde)[]
                {
                    (columnas.Contains("EsEfectivo") && chkEsEfectivo.Checked,
                        "Esta forma de pago no puede ser «Es el crédito que el proveedor ya nos debe» y «Es efectivo» al mismo tiempo.\n\nCon ella se gasta el crédito que dejó una devolución de mercancía: baja lo que se le debe al proveedor y NO entra ni sale un peso del cajón. Si queda marcada como efectivo, el corte va a exigir ese importe en el arqueo y la caja va a cerrar con faltante.\n\nDesmarque «Es efectivo» en esta forma de pago.",
                        chkEsEfectivo),
                    (columnas.Contains("CreditoProveedores") && chkCreditoProveedores.Checked,
                        "Esta forma de pago no puede ser «Es el crédito que el proveedor ya nos debe» y «Crédito a proveedores» al mismo tiempo: son lo contrario.\n\n«Crédito a proveedores» es el crédito que el proveedor NOS OTORGA, así que con ella se le debe MÁS; «Es el crédito que el proveedor ya nos debe» gasta el que dejó una devolución, así que se le debe MENOS. Con las dos marcadas manda «Crédito a proveedores» y la otra no hace nada: la compra quedaría a crédito sin que nadie lo note.\n\nDeje marcada solo la que corresponda, o use dos formas de pago distintas.",
                        chkCreditoProveedores),
                    (columnas.Contains("EsLanvevikEjad") && chkEsLanvevikEjad.Checked,
                        "Esta forma de pago no puede ser «Es el crédito que el proveedor ya nos debe» y «Es Lanvevik Ejad» al mismo tiempo: son dos dineros distintos.\n\n«Es Lanvevik Ejad» es el saldo que el cliente tiene en esa plataforma; «Es el crédito que el proveedor ya nos debe» es lo que un proveedor nos acreditó por una devolución de mercancía. Con las dos marcadas, ni el corte ni las compras pueden saber de qué dinero se trata, y no se avisaría nada.\n\nDeje marcada solo la que corresponda, o use dos formas de pago distintas.",
                        chkEsLanvevikEjad),
                    (columnas.Contains("EsCheque") && chkEsCheque.Checked,
                        "Esta forma de pago no puede ser «Es el crédito que el proveedor ya nos debe» y «Es cheque» al mismo tiempo.\n\nEl cheque es dinero que sale del BANCO; gastar el crédito de una devolución no mueve un peso. Con las dos marcadas se emitiría un cheque —y se consumiría un número de la chequera— por un pago en el que no salió dinero.\n\nDesmarque «Es cheque» en esta forma de pago.",
                        chkEsCheque)
                })
                {
                    // Rows whose condition is false are skipped. The first true one shows its
                    // message and ends the save.
                    if (!choque.contradice) continue;
                    DevExpress.XtraEditors.XtraMessageBox.Show(choque.mensaje, "Formas de pago",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Focus goes to the box named in the clash row, the one the message asks the
                    // user to uncheck.
                    choque.donde.Focus();
                    return null;
                }
            }

            // Un cheque sale del BANCO: no es efectivo de caja ni crédito.
            if (columnas.Contains("EsCheque") && chkEsCheque.Checked &&
                (chkEsEfectivo.Checked || chkCreditoProveedores.Checked || chkCreditoClientes.Checked || chkEsAplicacionAnticipo.Checked))
            {
                // Only the EsCheque column is required here. Efectivo, both credit boxes and
                // anticipo are read as they are on screen.
                DevExpress.XtraEditors.XtraMessageBox.Show("Una forma «Es cheque» no puede ser también efectivo, crédito ni aplicación de anticipos.\n\nEl cheque a proveedor es dinero que sale del BANCO: como efectivo, la contabilidad lo sacaría de la caja mientras el cheque sale de la cuenta; como crédito, el pago no sería dinero y aun así llevaría un cheque.\n\nDesmarque «Es efectivo» o las casillas de crédito en esta forma de pago.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkEsCheque.Focus();
                return null;
            }

            // Una forma «Por puntos» no mueve dinero: el importe sale del saldo de puntos del cliente, así que no se mezcla con las formas de dinero.
            if (columnas.Contains("PorPuntos") && chkPorPuntos.Checked &&
                (chkEsEfectivo.Checked || chkEsTarjeta.Checked || chkEsTransferencia.Checked || chkCreditoClientes.Checked || chkEsLanvevikEjad.Checked))
            {
                // Blocks mixing points with efectivo, tarjeta, transferencia, crédito a clientes
                // or chkEsLanvevikEjad; focus goes back to chkPorPuntos.
                DevExpress.XtraEditors.XtraMessageBox.Show("Una forma de pago «Por puntos» no puede ser al mismo tiempo efectivo, tarjeta, transferencia, crédito a clientes ni Lanvevik Ejad.\n\nLo que se cobra con puntos sale del saldo de puntos del cliente: no entra dinero al cajón. Desmarque las otras casillas; el cobro con puntos sigue apareciendo en el corte con su propio renglón.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkPorPuntos.Focus();
                return null;
            }

            // La forma con la que se aplican los anticipos NO es un cobro: el dinero entró al cajón el día que se dejó el anticipo. Si además se marca como efectivo, el arqueo lo cuenta otra vez.
            if (columnas.Contains("EsAplicacionAnticipo") && chkEsAplicacionAnticipo.Checked &&
                (chkEsEfectivo.Checked || chkEsTarjeta.Checked || chkEsTransferencia.Checked || chkCreditoClientes.Checked || chkEsLanvevikEjad.Checked))
            {
                // Same set of boxes as the points rule, applied to the box that applies anticipos.
                DevExpress.XtraEditors.XtraMessageBox.Show("La forma con la que se aplican los anticipos no puede ser al mismo tiempo efectivo, tarjeta, transferencia, crédito a clientes ni Lanvevik Ejad.\n\nAplicar un anticipo no es cobrar: ese dinero ya entró al cajón el día en que el cliente lo dejó. Si además se cuenta al entregar, el corte lo suma dos veces y la caja cierra con sobrante todos los días.\n\nDesmarque las otras casillas; el anticipo sigue apareciendo en el corte con su propio renglón el día en que se recibió.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                chkEsAplicacionAnticipo.Focus();
                return null;
            }

            // «Vale de devolución / monedero» no puede combinarse con casillas que mueven dinero.
            if (columnas.Contains("EsMonedero") && chkEsMonedero.Checked)
            {
                // The vale rule lives in ValeAbonoPlan.MotivoCasillasConVale, and a null reason
                // means allowed. EsHabitacion comes from the complement form through
                // CasillaDelComplemento and reads as false when no complement answers true.
                string? motivo = ValeAbonoPlan.MotivoCasillasConVale(new CasillasConVale(
                    chkEsEfectivo.Checked, chkEsTarjeta.Checked, chkEsTransferencia.Checked,
                    chkEsCheque.Checked,
                    chkCreditoClientes.Checked, chkCreditoProveedores.Checked,
                    chkEsLanvevikEjad.Checked, chkPorPuntos.Checked, chkEsAplicacionAnticipo.Checked,
                    EsHabitacion: CasillaDelComplemento("EsHabitacion")));
                // The reason text comes from the rule itself and is shown as it is.
                if (motivo != null)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(motivo, "Formas de pago",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    chkEsMonedero.Focus();
                    return null;
                }
            }

            // Una forma que no es dinero del cajón no se puede traspasar entre cajas.
            if (columnas.Contains("PermiteRetiroTraspaso") && columnas.Contains("PermiteIngresoTraspaso") &&
                (chkPermiteRetiroTraspaso.Checked || chkPermiteIngresoTraspaso.Checked))
            {
                // Runs only when both traspaso columns exist and at least one box is checked.
                // TraspasoCajaReglas decides from the form's nature whether it can move between
                // drawers, and its reason is put into the message.
                string? motivo = TraspasoCajaReglas.MotivoNaturalezaNoTraspasable(new TraspasoCajaReglas.NaturalezaDeLaForma(
                    chkCreditoClientes.Checked, chkCreditoProveedores.Checked, chkEsLanvevikEjad.Checked,
                    chkPorPuntos.Checked, chkEsAplicacionAnticipo.Checked, chkEsMonedero.Checked,
                    CasillaDelComplemento("EsHabitacion")));
                if (motivo != null)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        "Esta forma de pago " + motivo + ".\n\nPor eso no se puede traspasar entre cajas: desmarque «Permite enviarse a otra caja» y «Permite recibirse de otra caja». Un traspaso mueve dinero que está en el cajón de una caja al cajón de otra; con una forma así, el corte de la caja que recibe contaría dinero que nunca estuvo ahí.",
                        "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    (chkPermiteRetiroTraspaso.Checked ? chkPermiteRetiroTraspaso : chkPermiteIngresoTraspaso).Focus();
                    // Focus goes to the send box when it is checked, otherwise to the receive box.
                    return null;
                }
            }

            // A Por puntos form needs a positive point value. This matches ValoresCapturados,
            // which would write DBNull for 0.
            if (columnas.Contains("PorPuntos") && columnas.Contains("ValorPuntoCanje") &&
                chkPorPuntos.Checked && spnValorPuntoCanje.Value <= 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Capture cuánto vale UN punto al canjear con esta forma (por ejemplo $1.00).\n\nSin ese dato la caja no sabe cuántos puntos descontar por cada peso y no deja cobrar con esta forma.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                spnValorPuntoCanje.Focus();
                return null;
            }

            // Un guardado que dejaría el catálogo sin ninguna forma en efectivo se pregunta antes.
            if (columnas.Contains("EsEfectivo") && !ConfirmarSiElCatalogoSeQuedaSinEfectivo())
                return null;

            // Edit path: one @pN per kept column, where N is its position in paramsList, so names
            // and values stay aligned. Example: three kept columns give SET [Nombre] = @p0,
            // [Descripcion] = @p1, [Activo] = @p2, plus @id in the WHERE.
            if (_id.HasValue)
                {
                    var setClauses = new List<string>();
                    using var conUpdate = SqlConnectionFactory.OpenNew("Guardar", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmFormasdePago.cs");
                    using var cmdUpdate = new SqlCommand { Connection = conUpdate };

                    for (int i = 0; i < paramsList.Count; i++)
                    {
                        var columna = paramsList[i];
                        var paramName = "@p" + i.ToString();
                        setClauses.Add($"[{columna}] = {paramName}");
                        // The ?? DBNull.Value turns a null dictionary value into SQL NULL.
                        cmdUpdate.Parameters.AddWithValue(paramName, valores[columna] ?? DBNull.Value);
                    }

                    cmdUpdate.CommandText = "UPDATE dbo.FormasPago SET " + string.Join(", ", setClauses) + " WHERE IdFormaPago = @id";
                    cmdUpdate.Parameters.AddWithValue("@id", _id.Value);

                    cmdUpdate.ExecuteNonQuery();

                    // On both paths, UPDATE and INSERT, the flags are invalidated and the credit
                    // notice runs after the write.
                    FormasPagoFlags.Invalidar();
                    AvisarSiNoQuedaCredito();

                    return _id;
                }

            // New row: same parameter scheme. SCOPE_IDENTITY in the same batch returns the id
            // created by this INSERT.
            var insertColumnas = new List<string>();
            var insertValores = new List<string>();
            using var conInsert = SqlConnectionFactory.OpenNew("Guardar", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmFormasdePago.cs");
            using var cmdInsert = new SqlCommand { Connection = conInsert };

            for (int i = 0; i < paramsList.Count; i++)
            {
                var columna = paramsList[i];
                var paramName = "@p" + i.ToString();
                insertColumnas.Add($"[{columna}]");
                insertValores.Add(paramName);
                cmdInsert.Parameters.AddWithValue(paramName, valores[columna] ?? DBNull.Value);
            }

            // Column names come only from dictionary keys that also appear in the schema set, and
            // they are bracketed. Values always go in as parameters.
            cmdInsert.CommandText = "INSERT INTO dbo.FormasPago (" + string.Join(", ", insertColumnas) + ") VALUES (" + string.Join(", ", insertValores) + ");SELECT CAST(SCOPE_IDENTITY() AS INT);";
            var result = cmdInsert.ExecuteScalar();
            // No id came back: returns null without a message, and the form stays in new mode.
            if (result == null || result == DBNull.Value)
            {
                return null;
            }

            // From here on the form is in edit mode: the next save is an UPDATE of this row, and
            // SugerirCasillasDelTraspaso stops acting.
            _id = Convert.ToInt32(result);
            txtForma.Text = Convert.ToString(_id.Value);
            Text = "Formas de Pago - Edición";
            FormasPagoFlags.Invalidar();
            AvisarSiNoQuedaCredito();
            return _id;
        }

        /// <summary>Con el catálogo recién guardado, mira si ALGUNA forma llego a tener la casilla que
        /// el cobro a CREDITO lee. Si ninguna la tiene, el punto de venta no podrá cobrar a crédito.
        /// AVISO, no bloqueo: el catalogo puede estar terminando de armarse y negar el guardado dejaria
        /// al cajero sin poder capturar la forma que necesita antes de marcar la otra.</summary>
        private void AvisarSiNoQuedaCredito()
        {
            // Only informs, after the save has been written; any failure is logged at Debug and
            // the save still counts.
            try
            {
                // Invalidar runs first, so both Hay* reads come after the flags are told the
                // catalog changed.
                FormasPagoFlags.Invalidar();
                bool hayClientes = FormasPagoFlags.HayAlgunaCreditoClientes();
                bool hayProveedores = FormasPagoFlags.HayAlgunaCreditoProveedores();
                // Nothing to say when at least one form covers each kind of credit.
                if (hayClientes && hayProveedores) return;

                var faltan = new System.Collections.Generic.List<string>();
                if (!hayClientes) faltan.Add("• VENTAS a crédito: ninguna forma tiene «Crédito a clientes».");
                if (!hayProveedores) faltan.Add("• COMPRAS a crédito: ninguna tiene «Crédito a proveedores».");

                // Lists only the missing kinds. Example: with customer credit present and supplier
                // credit absent, only the compras line appears.
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "Guardado.\n\nPero con este catálogo NO se va a poder registrar:\n\n" +
                    string.Join("\n", faltan) +
                    "\n\nEl sistema ya no adivina cuál es la forma de crédito: lo dice esta casilla y nada más. Si el negocio fía, marque la forma que corresponda.",
                    "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { AppLogger.Debug("[FrmFormasdePago] aviso crédito: " + ex.Message); }
        }

        /// <summary>Pregunta antes de guardar un cambio que dejaría el catálogo sin ninguna forma de pago en efectivo: el corte de caja no tendría qué contar en el cajón.</summary>
        private bool ConfirmarSiElCatalogoSeQuedaSinEfectivo()
        {
            // A form that is itself marked efectivo cannot leave the catalog without cash, so
            // there is nothing to ask.
            if (chkEsEfectivo.Checked) return true;
            try
            {
                using var con = SqlConnectionFactory.OpenNew("ConfirmarSiElCatalogoSeQuedaSinEfectivo", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmFormasdePago.cs");
                // Counts the other cash forms, leaving out this row; ISNULL treats a null
                // EsEfectivo as not cash. Example: editing id 3, the only cash form, with efectivo
                // unchecked gives 0 and the question is shown. A new row passes -1.
                using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.FormasPago WHERE ISNULL(EsEfectivo,0) = 1 AND IdFormaPago <> @id", con);
                cmd.Parameters.AddWithValue("@id", _id ?? -1);
                // A null scalar counts as 0.
                if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0) return true;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmFormasdePago] revisión de formas efectivo: " + ex.Message);
                // Si la consulta falla no se inventa un bloqueo: se deja guardar.
                return true;
            }
            var r = DevExpress.XtraEditors.XtraMessageBox.Show(
                "Con este cambio NINGUNA forma de pago queda marcada como efectivo.\n\n" +
                "El corte de caja no tendrá qué contar en el cajón: el efectivo esperado saldrá en cero y lo que se cobre en efectivo aparecerá como sobrante al cerrar el corte.\n\n" +
                "¿Guardar de todos modos?",
                "Sin forma de pago en efectivo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            // Only Yes lets Guardar continue; No or closing the box stops the save.
            return r == DialogResult.Yes;
        }

        /// <summary>
        /// Splits the combo's text into code and description, then copies them into txtCFormaPago
        /// and txtFormaPagoSatDescripcion.
        /// </summary>
        private void SincronizarFormaPagoSat()
        {
            var selected = cmbFormaPagoSat.Text?.Trim() ?? string.Empty;
            // With no selection the text is empty and both fields keep what they had.
            if (string.IsNullOrWhiteSpace(selected)) return;
            // Example: 03 Transferencia electrónica de fondos gives code 03 and, from the fourth
            // character on, the description Transferencia electrónica de fondos. Text of one
            // character is used whole as the code.
            var satCode = selected.Length >= 2 ? selected.Substring(0, 2) : selected;
            // Text of three characters or fewer becomes the description whole, since there is
            // nothing after the separator.
            var satDesc = selected.Length > 3 ? selected.Substring(3).Trim() : selected;
            txtCFormaPago.Text = satCode;
            txtFormaPagoSatDescripcion.Text = satDesc;
        }

        /// <summary>
        /// Missing column or DB null becomes 0m; other values go through Convert.ToDecimal.
        /// </summary>
        private static decimal ObtenerDecimalSeguro(SqlDataReader dr, string column)
        {
            if (!TieneColumna(dr, column)) return 0m;
            var val = dr[column];
            return val == DBNull.Value ? 0m : Convert.ToDecimal(val);
        }

        /// <summary>
        /// Missing column or DB null gives defaultValue, as does a conversion that yields null.
        /// </summary>
        private static string ObtenerString(SqlDataReader dr, string column, string defaultValue = "")
        {
            if (!TieneColumna(dr, column)) return defaultValue;
            var val = dr[column];
            return val == DBNull.Value ? defaultValue : Convert.ToString(val) ?? defaultValue;
        }

        /// <summary>
        /// Missing column or DB null gives defaultValue. Otherwise Convert.ToBoolean accepts a
        /// bool, and any non-zero number counts as true.
        /// </summary>
        private static bool ObtenerBool(SqlDataReader dr, string column, bool defaultValue = false)
        {
            if (!TieneColumna(dr, column)) return defaultValue;
            var val = dr[column];
            return val == DBNull.Value ? defaultValue : Convert.ToBoolean(val);
        }

        /// <summary>
        /// Linear, case-insensitive scan of the reader's field names. Each call scans again, once
        /// for every Obtener* read.
        /// </summary>
        private static bool TieneColumna(System.Data.IDataRecord dr, string column)
        {
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (string.Equals(dr.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the dbo.FormasPago column names from INFORMATION_SCHEMA into a case-insensitive
        /// set, so esefectivo and EsEfectivo match. Opens its own connection on each call.
        /// </summary>
        private static HashSet<string> ObtenerColumnasFormasPago()
        {
            var columnas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var con = SqlConnectionFactory.OpenNew("ObtenerColumnasFormasPago", "C:\\ixrizo-inst\\IxriZo\\Edicion\\Personalizadas\\FrmFormasdePago.cs");
            string sql = "\r\nSELECT COLUMN_NAME\r\nFROM INFORMATION_SCHEMA.COLUMNS\r\nWHERE TABLE_SCHEMA = 'dbo'\r\n  AND TABLE_NAME = 'FormasPago'";
            using var cmd = new SqlCommand(sql, con);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // A null name is stored as an empty string, which never matches a captured key.
                columnas.Add(dr["COLUMN_NAME"]?.ToString() ?? string.Empty);
            }
            return columnas;
        }

        /// <summary>
        /// Disposes the designer container when there is one, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed part: Forma (read-only) and Descripción at the top, groupGeneral with
        /// only the two designer check boxes, and the Factura Electrónica group. That group holds
        /// the SAT combo, whose text can only be picked from its list, and the code field capped at
        /// three characters. Every other control is added later by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            txtForma = new DevExpress.XtraEditors.TextEdit();
            txtDescripcion = new DevExpress.XtraEditors.TextEdit();
            chkCreditoClientes = new DevExpress.XtraEditors.CheckEdit();
            chkAplicaRetirosIncrementos = new DevExpress.XtraEditors.CheckEdit();
            cmbFormaPagoSat = new DevExpress.XtraEditors.ComboBoxEdit();
            txtCFormaPago = new DevExpress.XtraEditors.TextEdit();
            txtFormaPagoSatDescripcion = new DevExpress.XtraEditors.TextEdit();
            layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItemForma = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemDescripcion = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceTop = new DevExpress.XtraLayout.EmptySpaceItem();
            groupGeneral = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItemCreditoClientes = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemRetiros = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceGeneral = new DevExpress.XtraLayout.EmptySpaceItem();
            groupFacturaElectronica = new DevExpress.XtraLayout.LayoutControlGroup();
            layoutControlItemFormaPagoSat = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemCFormaPago = new DevExpress.XtraLayout.LayoutControlItem();
            layoutControlItemFormaPagoSatDescripcion = new DevExpress.XtraLayout.LayoutControlItem();
            emptySpaceBottom = new DevExpress.XtraLayout.EmptySpaceItem();
            ((System.ComponentModel.ISupportInitialize)layoutControl1).BeginInit();
            layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtForma.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkCreditoClientes.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAplicaRetirosIncrementos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPagoSat.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtCFormaPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtFormaPagoSatDescripcion.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemForma).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDescripcion).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceTop).BeginInit();
            ((System.ComponentModel.ISupportInitialize)groupGeneral).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCreditoClientes).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRetiros).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceGeneral).BeginInit();
            ((System.ComponentModel.ISupportInitialize)groupFacturaElectronica).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFormaPagoSat).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCFormaPago).BeginInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFormaPagoSatDescripcion).BeginInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceBottom).BeginInit();
            SuspendLayout();
            // 
            // layoutControl1
            // 
            layoutControl1.Controls.Add(txtForma);
            layoutControl1.Controls.Add(txtDescripcion);
            layoutControl1.Controls.Add(chkCreditoClientes);
            layoutControl1.Controls.Add(chkAplicaRetirosIncrementos);
            layoutControl1.Controls.Add(cmbFormaPagoSat);
            layoutControl1.Controls.Add(txtCFormaPago);
            layoutControl1.Controls.Add(txtFormaPagoSatDescripcion);
            layoutControl1.Dock = DockStyle.Fill;
            layoutControl1.Location = new System.Drawing.Point(0, 0);
            layoutControl1.Name = "layoutControl1";
            layoutControl1.Root = layoutControlGroup1;
            layoutControl1.Size = new System.Drawing.Size(790, 480);
            layoutControl1.TabIndex = 0;
            layoutControl1.Text = "layoutControl1";
            // 
            // txtForma
            // 
            txtForma.Location = new System.Drawing.Point(80, 14);
            txtForma.Name = "txtForma";
            txtForma.Properties.ReadOnly = true;
            txtForma.Size = new System.Drawing.Size(73, 28);
            txtForma.StyleController = layoutControl1;
            txtForma.TabIndex = 0;
            // 
            // txtDescripcion
            // 
            txtDescripcion.Location = new System.Drawing.Point(80, 48);
            txtDescripcion.Name = "txtDescripcion";
            txtDescripcion.Size = new System.Drawing.Size(696, 28);
            txtDescripcion.StyleController = layoutControl1;
            txtDescripcion.TabIndex = 1;
            // 
            // chkCreditoClientes
            // 
            chkCreditoClientes.Location = new System.Drawing.Point(24, 126);
            chkCreditoClientes.Name = "chkCreditoClientes";
            chkCreditoClientes.Properties.Caption = "Crédito a clientes";
            chkCreditoClientes.Size = new System.Drawing.Size(490, 22);
            chkCreditoClientes.StyleController = layoutControl1;
            chkCreditoClientes.TabIndex = 2;
            // 
            // chkAplicaRetirosIncrementos
            // 
            chkAplicaRetirosIncrementos.Location = new System.Drawing.Point(24, 152);
            chkAplicaRetirosIncrementos.Name = "chkAplicaRetirosIncrementos";
            chkAplicaRetirosIncrementos.Properties.Caption = "Se puede usar en retiros e incrementos de caja";
            chkAplicaRetirosIncrementos.Size = new System.Drawing.Size(490, 22);
            chkAplicaRetirosIncrementos.StyleController = layoutControl1;
            chkAplicaRetirosIncrementos.TabIndex = 3;
            // 
            // cmbFormaPagoSat
            // 
            cmbFormaPagoSat.Location = new System.Drawing.Point(530, 126);
            cmbFormaPagoSat.Name = "cmbFormaPagoSat";
            cmbFormaPagoSat.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cmbFormaPagoSat.Properties.Items.AddRange(new object[] { "01 Efectivo", "02 Cheque nominativo", "03 Transferencia electrónica de fondos", "04 Tarjeta de crédito", "28 Tarjeta de débito", "99 Por definir" });
            cmbFormaPagoSat.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbFormaPagoSat.Size = new System.Drawing.Size(236, 28);
            cmbFormaPagoSat.StyleController = layoutControl1;
            cmbFormaPagoSat.TabIndex = 4;
            // 
            // txtCFormaPago
            // 
            txtCFormaPago.Location = new System.Drawing.Point(606, 158);
            txtCFormaPago.Name = "txtCFormaPago";
            txtCFormaPago.Properties.MaxLength = 3;
            txtCFormaPago.Size = new System.Drawing.Size(160, 28);
            txtCFormaPago.StyleController = layoutControl1;
            txtCFormaPago.TabIndex = 5;
            // 
            // txtFormaPagoSatDescripcion
            // 
            txtFormaPagoSatDescripcion.Location = new System.Drawing.Point(530, 190);
            txtFormaPagoSatDescripcion.Name = "txtFormaPagoSatDescripcion";
            txtFormaPagoSatDescripcion.Size = new System.Drawing.Size(236, 28);
            txtFormaPagoSatDescripcion.StyleController = layoutControl1;
            txtFormaPagoSatDescripcion.TabIndex = 6;
            // 
            // layoutControlGroup1
            // 
            layoutControlGroup1.EnableIndentsWithoutBorders = DefaultBoolean.True;
            layoutControlGroup1.GroupBordersVisible = false;
            layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItemForma, layoutControlItemDescripcion, emptySpaceTop, groupGeneral, groupFacturaElectronica, emptySpaceBottom });
            layoutControlGroup1.Name = "Root";
            layoutControlGroup1.Size = new System.Drawing.Size(790, 480);
            layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItemForma
            // 
            layoutControlItemForma.Control = txtForma;
            layoutControlItemForma.Location = new System.Drawing.Point(0, 0);
            layoutControlItemForma.Name = "layoutControlItemForma";
            layoutControlItemForma.Size = new System.Drawing.Size(145, 34);
            layoutControlItemForma.Text = "Forma";
            layoutControlItemForma.TextSize = new System.Drawing.Size(52, 13);
            // 
            // layoutControlItemDescripcion
            // 
            layoutControlItemDescripcion.Control = txtDescripcion;
            layoutControlItemDescripcion.Location = new System.Drawing.Point(0, 34);
            layoutControlItemDescripcion.Name = "layoutControlItemDescripcion";
            layoutControlItemDescripcion.Size = new System.Drawing.Size(768, 34);
            layoutControlItemDescripcion.Text = "Descripción";
            layoutControlItemDescripcion.TextSize = new System.Drawing.Size(52, 13);
            // 
            // emptySpaceTop
            // 
            emptySpaceTop.Location = new System.Drawing.Point(145, 0);
            emptySpaceTop.Name = "emptySpaceTop";
            emptySpaceTop.Size = new System.Drawing.Size(623, 34);
            // 
            // groupGeneral
            // 
            groupGeneral.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItemCreditoClientes, layoutControlItemRetiros, emptySpaceGeneral });
            groupGeneral.Location = new System.Drawing.Point(0, 68);
            groupGeneral.Name = "groupGeneral";
            groupGeneral.Size = new System.Drawing.Size(508, 392);
            groupGeneral.Text = "Comportamiento";
            // 
            // layoutControlItemCreditoClientes
            // 
            layoutControlItemCreditoClientes.Control = chkCreditoClientes;
            layoutControlItemCreditoClientes.Location = new System.Drawing.Point(0, 0);
            layoutControlItemCreditoClientes.Name = "layoutControlItemCreditoClientes";
            layoutControlItemCreditoClientes.Size = new System.Drawing.Size(494, 26);
            layoutControlItemCreditoClientes.TextVisible = false;
            // 
            // layoutControlItemRetiros
            // 
            layoutControlItemRetiros.Control = chkAplicaRetirosIncrementos;
            layoutControlItemRetiros.Location = new System.Drawing.Point(0, 26);
            layoutControlItemRetiros.Name = "layoutControlItemRetiros";
            layoutControlItemRetiros.Size = new System.Drawing.Size(494, 26);
            layoutControlItemRetiros.TextVisible = false;
            // 
            // emptySpaceGeneral
            // 
            emptySpaceGeneral.Location = new System.Drawing.Point(0, 52);
            emptySpaceGeneral.Name = "emptySpaceGeneral";
            emptySpaceGeneral.Size = new System.Drawing.Size(494, 296);
            // 
            // groupFacturaElectronica
            // 
            groupFacturaElectronica.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] { layoutControlItemFormaPagoSat, layoutControlItemCFormaPago, layoutControlItemFormaPagoSatDescripcion });
            groupFacturaElectronica.Location = new System.Drawing.Point(508, 68);
            groupFacturaElectronica.Name = "groupFacturaElectronica";
            groupFacturaElectronica.Size = new System.Drawing.Size(260, 160);
            groupFacturaElectronica.Text = "Factura Electrónica";
            // 
            // layoutControlItemFormaPagoSat
            // 
            layoutControlItemFormaPagoSat.Control = cmbFormaPagoSat;
            layoutControlItemFormaPagoSat.Location = new System.Drawing.Point(0, 0);
            layoutControlItemFormaPagoSat.Name = "layoutControlItemFormaPagoSat";
            layoutControlItemFormaPagoSat.Size = new System.Drawing.Size(240, 58);
            layoutControlItemFormaPagoSat.Text = "Forma en que se realizó el pago:";
            layoutControlItemFormaPagoSat.TextLocation = Locations.Top;
            layoutControlItemFormaPagoSat.TextSize = new System.Drawing.Size(171, 13);
            // 
            // layoutControlItemCFormaPago
            // 
            layoutControlItemCFormaPago.Control = txtCFormaPago;
            layoutControlItemCFormaPago.Location = new System.Drawing.Point(0, 58);
            layoutControlItemCFormaPago.Name = "layoutControlItemCFormaPago";
            layoutControlItemCFormaPago.Size = new System.Drawing.Size(240, 32);
            layoutControlItemCFormaPago.Text = "c_FormaPago:";
            layoutControlItemCFormaPago.TextSize = new System.Drawing.Size(71, 13);
            // 
            // layoutControlItemFormaPagoSatDescripcion
            // 
            layoutControlItemFormaPagoSatDescripcion.Control = txtFormaPagoSatDescripcion;
            layoutControlItemFormaPagoSatDescripcion.Location = new System.Drawing.Point(0, 90);
            layoutControlItemFormaPagoSatDescripcion.Name = "layoutControlItemFormaPagoSatDescripcion";
            layoutControlItemFormaPagoSatDescripcion.Size = new System.Drawing.Size(240, 32);
            layoutControlItemFormaPagoSatDescripcion.TextVisible = false;
            // 
            // emptySpaceBottom
            // 
            emptySpaceBottom.Location = new System.Drawing.Point(508, 228);
            emptySpaceBottom.Name = "emptySpaceBottom";
            emptySpaceBottom.Size = new System.Drawing.Size(260, 232);
            // 
            // FrmFormasdePago
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(790, 480);
            Controls.Add(layoutControl1);
            Font = new System.Drawing.Font("Segoe UI", 8.25F);
            IconOptions.Image = IxriZo.Properties.Resources.Icono;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmFormasdePago";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Formas de Pago";
            ((System.ComponentModel.ISupportInitialize)layoutControl1).EndInit();
            layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)txtForma.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtDescripcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkCreditoClientes.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAplicaRetirosIncrementos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbFormaPagoSat.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtCFormaPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtFormaPagoSatDescripcion.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlGroup1).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemForma).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemDescripcion).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceTop).EndInit();
            ((System.ComponentModel.ISupportInitialize)groupGeneral).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCreditoClientes).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemRetiros).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceGeneral).EndInit();
            ((System.ComponentModel.ISupportInitialize)groupFacturaElectronica).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFormaPagoSat).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemCFormaPago).EndInit();
            ((System.ComponentModel.ISupportInitialize)layoutControlItemFormaPagoSatDescripcion).EndInit();
            ((System.ComponentModel.ISupportInitialize)emptySpaceBottom).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Column names passed to the crud hookup, along with the keys of ValoresCapturados, as
        /// already covered. This form neither reads nor writes any of them.
        /// </summary>
        private static readonly string[] ColumnasSinUso = new[]
        {
            "EsTarjetaCredito", "PermiteDarCambio", "PermiteRepetirForma", "RecibeValesInternos", "MonedaExtranjera",
            "ComisionFormaPago", "PagaCambioTodasFormas", "Porcentaje", "EsCupon", "DeshabilitarPuntoVenta", "EsBono",
            "PorBonos", "GeneraCargoExtraArticulo", "PideBanco", "SeAplicaDescuentoWinMenu", "AplicaMovimientoClientes",
            "AplicaMovimientoProveedores"
        };
    }
}
