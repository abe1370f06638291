/*
 * Builds two tab pages of the system settings form: one for customer sale and credit policies, and
 * one for the loyalty points program and how points are accounted for. Each method asks
 * CrearLayoutTab for a layout control and its root group, creates the editors into the form's
 * fields, and registers each editor in the layout's Controls. Only then does it place the editor
 * as a captioned item inside a group. Items show up in each group in the order AddItem is called,
 * so moving a call moves the field on screen. Neither method reads or saves values; they only
 * create, configure and arrange the editors.
 */
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;

namespace IxriZo.Configuracion;

partial class FrmConfigurarSistema
{
    /// <summary>
    /// Creates the «Políticas de clientes» tab with two groups, Venta and Crédito, and returns the
    /// page for the caller to add to its tab control.
    /// </summary>
    private XtraTabPage CrearTabPoliticasClientes()
    {
        var tab = new XtraTabPage { Text = "Políticas de clientes" };
        // CrearLayoutTab hands back both the layout control (l), which owns the editors, and its
        // root group (root), which holds the visible groups.
        var l = CrearLayoutTab(tab, out var root);

        var grupoVenta = new LayoutControlGroup { Text = "Venta" };
        var grupoCredito = new LayoutControlGroup { Text = "Crédito" };

        // ---- Cancelación de saldos de cuentas ---------------------------------
        // El saldo no se BORRA: se le agrega un abono al estado de cuenta con su
        // motivo y con quién lo autorizó.
        _spnCxcSaldoResidual = new SpinEdit();
        // Decimal amounts from 0 to 100000 shown with two decimals. The caption marks 0 as the
        // value that offers nothing.
        _spnCxcSaldoResidual.Properties.IsFloatValue = true;
        _spnCxcSaldoResidual.Properties.MinValue = 0;
        _spnCxcSaldoResidual.Properties.MaxValue = 100000;
        _spnCxcSaldoResidual.Properties.EditMask = "n2";
        _spnCxcSaldoResidual.ToolTip =
            "Si después de cobrar le queda al CLIENTE un saldo menor o igual a este importe, el sistema OFRECE darlo por pagado. Nunca lo hace solo, y exige el permiso de descuento en cobranza.\n\nEl saldo no se borra: se le agrega un abono al estado de cuenta con su motivo y con el nombre de quien lo autorizó.\n\nUn saldo A FAVOR del cliente jamás se cancela por aquí.\n\nEn 0 no se ofrece nada.";

        _spnCxpSaldoResidual = new SpinEdit();
        // Same range and mask as the customer spinner, so both thresholds are edited the same way.
        _spnCxpSaldoResidual.Properties.IsFloatValue = true;
        _spnCxpSaldoResidual.Properties.MinValue = 0;
        _spnCxpSaldoResidual.Properties.MaxValue = 100000;
        _spnCxpSaldoResidual.Properties.EditMask = "n2";
        _spnCxpSaldoResidual.ToolTip =
            "Lo mismo para lo que se le queda debiendo a un PROVEEDOR.";

        // Both groups go into root here, before any of their items exist. Venta is added first, so
        // it comes before Crédito in the root group.
        root.Add(grupoVenta);
        root.Add(grupoCredito);

        l.Controls.Add(_spnCxcSaldoResidual);
        l.Controls.Add(_spnCxpSaldoResidual);

        // The two residual-balance spinners are placed before the credit switches added further
        // down. That makes them the first two rows of the Crédito group, above «Permitir ventas a
        // crédito».
        grupoCredito.AddItem("Cancelar saldo de clientes menor o igual a ($)", _spnCxcSaldoResidual);
        grupoCredito.AddItem("Cancelar saldo de proveedores menor o igual a ($)", _spnCxpSaldoResidual);

        // ---- Cliente predeterminado: con qué cliente se inicia la venta -----
        _lkpClientePredeterminado = new LookUpEdit();
        // HideTextEditor stops the cashier from typing free text. A customer can only be picked
        // from the dropdown list.
        _lkpClientePredeterminado.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _lkpClientePredeterminado.ToolTip = "Cliente que el POS propone al iniciar cada venta. El cajero puede cambiarlo con F6 cuando lo necesite. Con \"(Ninguno)\" se vende sin cliente.";

        _chkCliDatosObligatorios = new CheckEdit
        {
            Text = "Exigir RFC y código postal al dar de alta un cliente",
            ToolTip = "Sin RFC y sin CP el cliente NO se puede facturar, y eso no falla al capturarlo: falla semanas después, cuando viene por su comprobante y el PAC lo rechaza.\n\nNace apagada porque el alta rápida del mostrador existe justo para no pedir nada."
        };
        _chkVentaEliminarSoloDia = new CheckEdit
        {
            Text = "Solo permitir eliminar ventas del DÍA",
            ToolTip = "Acota la LISTA de Eliminar venta a las de hoy: lo que no se ve no se borra por accidente.\n\nEliminar una venta de hace tres meses reescribe un corte ya firmado y un periodo que quizá ya se declaró — y ese error no se reclama, aparece cuando alguien cuadra el mes.\n\nLa búsqueda POR FOLIO sigue alcanzando cualquier venta: el candado quita el barrido, no la búsqueda dirigida."
        };

        _chkClientePermitirCredito = new CheckEdit { Text = "Permitir ventas a crédito" };
        _chkClienteBloquearMorosos = new CheckEdit { Text = "Bloquear clientes morosos" };
        // Credit days, prompt-payment days and percent, and late-fee percent and grace days are
        // plain TextEdits with no numeric mask or range set here.
        _txtClienteDiasCredito = new TextEdit();

        _txtProntoPagoDias = new TextEdit();
        _txtProntoPagoPct = new TextEdit();
        _txtMoraPct = new TextEdit();
        _txtMoraGracia = new TextEdit();
        // The label carries the explanation of the four prompt-payment and late-fee fields. It is
        // placed with no caption as the last row of the Crédito group.
        _lblProntoPago = new LabelControl
        {
            Text = "        «2 % si paga en 10 días, neto a 30» es como se vende a crédito en medio país, y el recargo por mora es lo único que hace que un plazo signifique algo. Los CUATRO en CERO = SIN POLÍTICA, que es como salen de fábrica: ningún documento cambia un carácter y ningún saldo se mueve. Capturados, la leyenda se IMPRIME en el ticket que deja saldo —para que el cliente sepa el premio y la consecuencia ANTES de decidir cuándo paga— y el descuento se OFRECE al cobrar dentro de la ventana. El recargo se CALCULA y se muestra, nunca se asienta solo: cargarle mora a un cliente sin que nadie lo decida es inventarle deuda.",
            AutoSizeMode = LabelAutoSizeMode.Vertical
        };
        _lblProntoPago.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;

        _chkCliTarjeta = new CheckEdit { Text = "Identificar al cliente escaneando su credencial" };
        _chkCajaSoloCotiza = new CheckEdit { Text = "Esta caja SOLO cotiza (no cobra)" };
        _txtCliTarjetaPrefijo = new TextEdit();
        // The prompt appears only while the box is empty. Per its text, empty accepts any unknown
        // code as a credential.
        _txtCliTarjetaPrefijo.Properties.NullValuePrompt = "CLI  (vacío = cualquier código desconocido)";
        _spnCliTarjetaLongitud = new SpinEdit();
        // Whole numbers from 0 to 40. The caption treats 0 as any length.
        _spnCliTarjetaLongitud.Properties.IsFloatValue = false;
        _spnCliTarjetaLongitud.Properties.MinValue = 0;
        _spnCliTarjetaLongitud.Properties.MaxValue = 40;

        // Every editor placed in a group below must be in this list. The residual spinners were
        // registered separately above.
        l.Controls.AddRange(new Control[] { _lkpClientePredeterminado, _chkClientePermitirCredito, _chkClienteBloquearMorosos,
            _txtClienteDiasCredito, _txtProntoPagoDias, _txtProntoPagoPct, _txtMoraPct, _txtMoraGracia, _lblProntoPago,
            _chkCliDatosObligatorios, _chkVentaEliminarSoloDia, _chkCliTarjeta, _txtCliTarjetaPrefijo, _spnCliTarjetaLongitud,
            _chkCajaSoloCotiza });

        grupoVenta.AddItem("Cliente predeterminado", _lkpClientePredeterminado);
        // Check boxes carry their own text, so their layout caption is empty and hidden to avoid a
        // duplicate label.
        grupoVenta.AddItem(string.Empty, _chkCliDatosObligatorios).TextVisible = false;
        grupoVenta.AddItem(string.Empty, _chkVentaEliminarSoloDia).TextVisible = false;
        // The quote-only switch sits between the delete-limit switch and the credential switch. It
        // is not next to the credential fields it precedes.
        grupoVenta.AddItem(string.Empty, _chkCajaSoloCotiza).TextVisible = false;
        grupoVenta.AddItem(string.Empty, _chkCliTarjeta).TextVisible = false;
        grupoVenta.AddItem("Prefijo de la credencial", _txtCliTarjetaPrefijo);
        grupoVenta.AddItem("Largo de la clave (0 = cualquiera)", _spnCliTarjetaLongitud);

        grupoCredito.AddItem(string.Empty, _chkClientePermitirCredito).TextVisible = false;
        grupoCredito.AddItem(string.Empty, _chkClienteBloquearMorosos).TextVisible = false;
        grupoCredito.AddItem("Días de crédito", _txtClienteDiasCredito);
        grupoCredito.AddItem("Pronto pago: días (0 = sin política)", _txtProntoPagoDias);
        grupoCredito.AddItem("Pronto pago: % de descuento", _txtProntoPagoPct);
        grupoCredito.AddItem("Recargo por mora: % mensual (0 = sin política)", _txtMoraPct);
        grupoCredito.AddItem("Recargo por mora: días de tolerancia", _txtMoraGracia);
        grupoCredito.AddItem(string.Empty, _lblProntoPago).TextVisible = false;

        return tab;
    }

    /// <summary>
    /// Creates the «Puntos» tab with two groups. The first holds who earns points and how. The
    /// second holds how points are booked company-wide.
    /// </summary>
    private XtraTabPage CrearTabPuntos()
    {
        var tab = new XtraTabPage { Text = "Puntos" };
        var l = CrearLayoutTab(tab, out var root);

        // Local factory for decimal spinners with bounds, step and display mask. For example,
        // Spin(1, 100000, 1m, "n2") gives an editor from 1 to 100000 that steps by 1 and shows two
        // decimals.
        SpinEdit Spin(decimal min, decimal max, decimal inc, string mask) => new()
        {
            Properties = { IsFloatValue = true, MinValue = min, MaxValue = max, Increment = inc, EditMask = mask }
        };

        // ---- Programa de puntos ----
        var gPuntos = new LayoutControlGroup { Text = "Sistema de puntos de lealtad" };
        root.Add(gPuntos);

        _chkPuntosHabilitado = new CheckEdit { Text = "Habilitar acumulación y canje de puntos para clientes registrados" };
        // The lower bound of 1 keeps the pesos-per-point value from being set to zero or below in
        // the editor.
        _spnPuntosPesosPorPunto = Spin(1, 100000, 1m, "n2");
        // The value is made read-only further down. Its minimum of 0.01 and step of 0.5 only shape
        // how the number is displayed.
        _spnPuntosValorCanje    = Spin(0.01m, 100000, 0.5m, "n2");
        _spnPuntosMinimoCanje   = Spin(0, 1000000, 10, "n0");
        _spnPuntosDiasVigencia  = Spin(0, 3650, 30, "n0");
        // Spin always creates a float editor, so this overrides it to whole days: 0 to 3650 in
        // steps of 30.
        _spnPuntosDiasVigencia.Properties.IsFloatValue = false;
        _spnPuntosDiasVigencia.ToolTip =
            "Días que viven los puntos desde que se acumulan. 0 = no caducan.\n" +
            "Los canjes consumen primero los puntos MÁS ANTIGUOS (FIFO) y lo que sobra vence.\n" +
            "La caducidad corre sola una vez al día, al abrir el sistema.";
        _chkPuntosExcluirEspeciales = new CheckEdit { Text = "Excluir Público en General de la acumulación" };
        // The comma-separated list of customer types is limited to 400 characters.
        _txtPuntosTiposCliente = new TextEdit { Properties = { MaxLength = 400, NullValuePrompt = "vacío = todos los tipos acumulan" } };

        _chkPuntosExcluirCredito = new CheckEdit
        {
            Text = "No otorgar puntos por lo que se llevaron a CRÉDITO",
            ToolTip = "Premiar una venta fiada es regalar sobre dinero que todavía no se cobra, y que puede no cobrarse nunca. Solo se descuenta la parte a crédito: lo que sí se pagó en esa misma venta acumula normal."
        };

        _chkPuntosExcluirConDescuento = new CheckEdit
        {
            Text = "No otorgar puntos por los artículos con DESCUENTO",
            ToolTip = "La mercancía que ya salió rebajada no vuelve a premiarse. Se descuenta el importe COMPLETO de esas líneas, no solo la rebaja: la política es «ese artículo no acumula», no «acumula menos»."
        };

        l.Controls.AddRange(new Control[] { _chkPuntosHabilitado, _spnPuntosPesosPorPunto, _spnPuntosValorCanje,
            _spnPuntosMinimoCanje, _spnPuntosDiasVigencia,
            _chkPuntosExcluirEspeciales, _txtPuntosTiposCliente, _chkPuntosExcluirCredito, _chkPuntosExcluirConDescuento });

        gPuntos.AddItem(string.Empty, _chkPuntosHabilitado).TextVisible = false;
        gPuntos.AddItem("Pesos por punto (acumulación: $ que valen 1 punto)", _spnPuntosPesosPorPunto);
        // Read-only is set after the pesos-per-point item is placed. This has no effect on order,
        // because it does not add a layout item.
        _spnPuntosValorCanje.Properties.ReadOnly = true;
        _spnPuntosValorCanje.ToolTip = "Solo lectura. Se captura en Catálogos → Formas de pago, en la forma marcada «Por puntos» (campo «Valor del punto al canjear»).";
        gPuntos.AddItem("Valor del punto al canjear (se captura en la forma de pago «Por puntos»)", _spnPuntosValorCanje);
        gPuntos.AddItem("Mínimo de puntos para canjear", _spnPuntosMinimoCanje);
        gPuntos.AddItem("Días de vigencia de los puntos (0 = no caducan)", _spnPuntosDiasVigencia);
        gPuntos.AddItem(string.Empty, _chkPuntosExcluirEspeciales).TextVisible = false;
        gPuntos.AddItem("Solo acumulan estos TIPOS de cliente (separados por coma; vacío = todos)", _txtPuntosTiposCliente);
        gPuntos.AddItem(string.Empty, _chkPuntosExcluirCredito).TextVisible = false;
        gPuntos.AddItem(string.Empty, _chkPuntosExcluirConDescuento).TextVisible = false;

        // ---- Contabilidad de los puntos (toda la empresa) ----
        var gPuntosCont = new LayoutControlGroup { Text = "Contabilidad de los puntos (toda la empresa)" };
        root.Add(gPuntosCont);

        _rgPuntosMetodo = new RadioGroup();
        // The item values are 0 and 1. Code that reads or writes _rgPuntosMetodo.EditValue works
        // with these numbers, not with the texts.
        _rgPuntosMetodo.Properties.Items.AddRange(new[] {
            new RadioGroupItem(0,
                "Descuento al canjear (de fábrica): el punto no se registra hasta que se canjea, como descuento"),
            new RadioGroupItem(1,
                "Pasivo al otorgar: cada punto que se otorga es una deuda con el cliente, al valor de canje")
        });
        // One column stacks the two long options vertically.
        _rgPuntosMetodo.Properties.Columns = 1;
        _rgPuntosMetodo.ToolTip =
            "Con «descuento al canjear», lo canjeado se registra como descuento sobre ventas el día del canje.\n\n" +
            "Con «pasivo al otorgar», al otorgar los puntos se registra la deuda con el cliente (Puntos de lealtad por redimir) contra Puntos de lealtad otorgados; el canje cancela esa deuda; si se cancela o se devuelve la venta, se quita; y lo que caduca sin canjearse pasa a otros ingresos. Necesita su fecha de inicio en Contabilización automática → Fechas por tipo.\n\nEl método se FIJA para cada ejercicio al contabilizar sus primeros movimientos de puntos: cambiarlo después solo aplica a los ejercicios que todavía no tienen.";

        // The label is created with no text in this method. It is placed without a caption as the
        // last row of the accounting group, below the percentage.
        _lblPuntosMetodo = new LabelControl { AutoSizeMode = LabelAutoSizeMode.Vertical };
        _lblPuntosMetodo.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;

        // Percent from 1 to 100 in steps of 5, with two decimals. By the tooltip's rule, a
        // redemption value of 0.50 at 80 % books a liability of 0.40 per point granted.
        _spnPuntosCanjeEsperado = Spin(1, 100, 5, "n2");
        _spnPuntosCanjeEsperado.ToolTip =
            "Con «pasivo al otorgar», cada punto se registra como deuda por su valor de canje × este porcentaje (NIF D-1: la probabilidad de canje). Al canjear se cancela esa parte del pasivo y el resto del valor canjeado es descuento por canje; lo que caduca pasa a ventas por lo mismo. Con 100 % (de fábrica) todo punto se espera canjear.\n\nSe FIJA por ejercicio junto con el método: cambiarlo aplica a los ejercicios que todavía no tienen.";

        l.Controls.AddRange(new Control[] { _rgPuntosMetodo, _lblPuntosMetodo, _spnPuntosCanjeEsperado });

        // The method selector comes first and the percentage second, because the percentage
        // caption says it only applies to the liability option.
        gPuntosCont.AddItem("Método contable de los puntos", _rgPuntosMetodo);
        gPuntosCont.AddItem("Porcentaje de canje esperado (%) — solo con «pasivo al otorgar»", _spnPuntosCanjeEsperado);
        gPuntosCont.AddItem(string.Empty, _lblPuntosMetodo).TextVisible = false;

        // The page is returned without being added to any tab control here.
        return tab;
    }
}
