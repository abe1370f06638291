/*
 * Builds the «Caja» page of the system configuration form: a DevExpress tab page whose
 * LayoutControl root group holds eleven titled sections, covering daily close, Z-cut locks, what
 * the cut prints, scheduled and ordinary cash withdrawals, transfers between registers, hardware,
 * home delivery, count alerts, purchases paid from the register, and the movement ledger.
 * CrearTabCaja creates each editor and stores it in an instance field of the partial form. It
 * gives each editor its initial value, registers every control with the layout control, and then
 * drops each one into its section. The only behaviour wired here is that the operations breakdown
 * checkbox enables or disables its payment-form sub-option.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraLayout;
using DevExpress.XtraTab;
using IxriZo.Core.Cajas;
using IxriZo.Core.Compras;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        /// <summary>
        /// Returns a new page on every call. Each call also builds new editors and overwrites the
        /// form fields that held the previous ones. Nothing in this method attaches the page to a
        /// tab control; that is left to the caller.
        /// </summary>
        private XtraTabPage CrearTabCaja()
        {
            // Text is the caption shown on the tab header.
            XtraTabPage pg = new XtraTabPage { Text = "Caja" };
            // CrearLayoutTab receives the page and hands back two things: the layout control as
            // its return value and the root group through the out parameter. Every section built
            // below hangs from grupoRaiz, and every control is added to lc.
            LayoutControl lc = CrearLayoutTab(pg,
                out LayoutControlGroup grupoRaiz);

            // Each section starts as an empty group with only a caption. Its rows come from the
            // AddItem calls further down, so a group that never receives items still shows as an
            // empty titled frame.
            LayoutControlGroup grupoCierreDiario = new LayoutControlGroup
            { Text = "Cierre automático de día" };
            LayoutControlGroup grupoCortes = new LayoutControlGroup
            { Text = "Candados para poder cerrar (corte Z)" };
            LayoutControlGroup grupoRetiroProgramado = new LayoutControlGroup
            { Text = "Retiro programado de efectivo" };
            LayoutControlGroup grupoRetiros = new LayoutControlGroup
            { Text = "Retiros de efectivo (aplica a los dos formularios de retiro)" };
            LayoutControlGroup grupoTraspasos = new LayoutControlGroup
            { Text = "Traspasos entre cajas" };
            LayoutControlGroup grupoHardware = new LayoutControlGroup
            { Text = "Hardware" };
            LayoutControlGroup grupoConteo = new LayoutControlGroup
            { Text = "Alertas y diferencias" };
            LayoutControlGroup grupoReparto = new LayoutControlGroup
            { Text = "Reparto a domicilio" };
            LayoutControlGroup grupoImpresionCorte = new LayoutControlGroup
            { Text = "Qué imprime el corte de caja" };
            LayoutControlGroup grupoLibroMovimientos = new LayoutControlGroup
            { Text = "Libro de movimientos (fuente del corte)" };
            LayoutControlGroup grupoCompras = new LayoutControlGroup
            { Text = "Compras pagadas de la caja" };

            // The order of these Add calls, not the order of declaration above, sets the vertical
            // order on screen. For example, grupoImpresionCorte is declared ninth but shows third,
            // and grupoLibroMovimientos ends up last.
            grupoRaiz.Add(grupoCierreDiario);
            grupoRaiz.Add(grupoCortes);
            grupoRaiz.Add(grupoImpresionCorte);
            grupoRaiz.Add(grupoRetiroProgramado);
            grupoRaiz.Add(grupoRetiros);
            grupoRaiz.Add(grupoTraspasos);
            grupoRaiz.Add(grupoHardware);
            grupoRaiz.Add(grupoReparto);
            grupoRaiz.Add(grupoConteo);
            grupoRaiz.Add(grupoCompras);
            grupoRaiz.Add(grupoLibroMovimientos);

            // Only a switch. The hour comes from _tedCajaHoraCorteForzado and the warning lead
            // time from _spnCajaAvisoCorteMinAntes, both built next.
            _chkCajaObligarCorte2359 = new CheckEdit
            {
                Text = "Solicitar el corte Z a la hora configurada (avisa y lo pide; nunca cierra solo)"
            };

            // The mask and display format both use "HH:mm": 24-hour hours and minutes with no
            // seconds, so 23:59 is typed and shown as such rather than as 11:59 PM.
            _tedCajaHoraCorteForzado = new TimeEdit();
            _tedCajaHoraCorteForzado.Properties.Mask.EditMask = "HH:mm";
            _tedCajaHoraCorteForzado.Properties.DisplayFormat.FormatString = "HH:mm";
            // FormatType.DateTime makes the display format string apply to the DateTime held in
            // EditValue; without it "HH:mm" would not be used to render the value.
            _tedCajaHoraCorteForzado.Properties.DisplayFormat.FormatType
                = DevExpress.Utils.FormatType.DateTime;
            // Default is today's midnight plus 23 h plus 59 min. For example, a clock reading of
            // 10:15 gives Date = 00:00 of the same day, and adding the offsets gives 23:59 of that
            // day. The value carries today's date as well as the time.
            _tedCajaHoraCorteForzado.EditValue = HorarioSistema.Ahora().Date
                .AddHours(23).AddMinutes(59);

            // A whole-number spinner, because IsFloatValue is false. It accepts 0 to 60 minutes in
            // steps of 1 and starts at 5, so the warning comes at 23:54 with the default hour.
            // Zero is inside the range.
            _spnCajaAvisoCorteMinAntes = new SpinEdit();
            _spnCajaAvisoCorteMinAntes.Properties.IsFloatValue = false;
            _spnCajaAvisoCorteMinAntes.Properties.MinValue = 0;
            _spnCajaAvisoCorteMinAntes.Properties.MaxValue = 60;
            _spnCajaAvisoCorteMinAntes.Properties.Increment = 1;
            _spnCajaAvisoCorteMinAntes.EditValue = 5;

            _chkCajaRetiroProgramado = new CheckEdit
            {
                Text = "Habilitar retiro programado de efectivo (avisa al cajero a una hora del día)"
            };

            // Same "HH:mm" setup as the forced-cut time, so both hour fields look and behave
            // alike.
            _tedCajaRetiroProgramadoHora = new TimeEdit();
            _tedCajaRetiroProgramadoHora.Properties.Mask.EditMask = "HH:mm";
            _tedCajaRetiroProgramadoHora.Properties.DisplayFormat.FormatString = "HH:mm";
            _tedCajaRetiroProgramadoHora.Properties.DisplayFormat.FormatType
                = DevExpress.Utils.FormatType.DateTime;
            // Default is 14:00 of today's date: midnight plus 14 hours.
            _tedCajaRetiroProgramadoHora.EditValue = HorarioSistema.Ahora().Date.AddHours(14);

            // A decimal amount from 0 to 9,999,999 that moves 100 per spin step. The "c2" mask
            // shows it as currency with two decimals in the current culture.
            _spnCajaRetiroProgramadoMonto = new SpinEdit();
            _spnCajaRetiroProgramadoMonto.Properties.IsFloatValue = true;
            _spnCajaRetiroProgramadoMonto.Properties.MinValue = 0;
            _spnCajaRetiroProgramadoMonto.Properties.MaxValue = 9999999;
            _spnCajaRetiroProgramadoMonto.Properties.Increment = 100;
            _spnCajaRetiroProgramadoMonto.Properties.EditMask = "c2";
            // 0m is a decimal literal, which matches the decimal range properties. The amount
            // starts at zero.
            _spnCajaRetiroProgramadoMonto.EditValue = 0m;

            _chkCajaAbrirCajonPostVenta = new CheckEdit
            {
                Text = "Abrir cajón de dinero automáticamente al imprimir ticket de venta"
            };
            // The caption spells out both states. Turned off, the Z cut is produced without asking
            // for a cash count.
            _chkCajaPideConteoCorte = new CheckEdit
            {
                Text = "Pedir conteo de efectivo para generar el corte Z (si se desactiva, el corte "
                    + "se genera directo sin capturar conteo)",
            };
            // The caption spells out what turning this on allows: opening the register with no
            // starting float.
            _chkCajaHabilitarEnCero = new CheckEdit
            {
                Text = "Permitir habilitar la caja en cero (no exigir fondo inicial al abrir la caja)",
            };
            // Switch for the difference alert. The threshold it uses is the percentage spinner
            // that follows.
            _chkCajaAlertaDiferencia = new CheckEdit
            {
                Text = "Activar alertas de diferencia significativa en arqueo",
            };
            // The percentage allows 0 to 100 in half-point steps. The "n2" mask shows two
            // decimals, so the default 2.0m displays as 2.00.
            _spnCajaUmbralDiferenciaPct = new SpinEdit();
            _spnCajaUmbralDiferenciaPct.Properties.IsFloatValue = true;
            _spnCajaUmbralDiferenciaPct.Properties.MinValue = 0;
            _spnCajaUmbralDiferenciaPct.Properties.MaxValue = 100;
            _spnCajaUmbralDiferenciaPct.Properties.Increment = 0.5m;
            _spnCajaUmbralDiferenciaPct.Properties.EditMask = "n2";
            _spnCajaUmbralDiferenciaPct.EditValue = 2.0m;

            // The three lock checkboxes that follow (quotes, unstamped invoices, open restaurant
            // tabs) each have a caption that states the condition that blocks the Z cut. The quote
            // lock is store-wide, not per register.
            _chkCorteImpideCotizaciones = new CheckEdit
            {
                Text = "Impedir el corte si hay cotizaciones pendientes de vender (en toda la "
                    + "tienda: una cotización no es de ninguna caja)",
            };
            _chkCorteImpideFacturas = new CheckEdit
            {
                Text = "Impedir el corte si hay facturas pendientes de timbrar",
            };
            _chkCorteImpideComandas = new CheckEdit
            {
                Text = "Impedir el corte si hay cuentas de restaurante abiertas (una venta cobrada "
                    + "después del cierre cae al corte siguiente)",
            };
            // Cash cap for closing: 0 to 1,000,000 in steps of 500, shown as currency. Its row
            // caption further down says 0 means no cap, and it starts at 0, so by default there is
            // no cap.
            _spnCorteMontoMaximo = new SpinEdit();
            _spnCorteMontoMaximo.Properties.MinValue = 0;
            _spnCorteMontoMaximo.Properties.MaxValue = 1000000;
            _spnCorteMontoMaximo.Properties.Increment = 500;
            _spnCorteMontoMaximo.Properties.EditMask = "c2";
            _spnCorteMontoMaximo.EditValue = 0m;
            // The caption states that this only drops the VAT breakdown lines from the printout
            // and leaves every figure unchanged.
            _chkCorteNoDesglosaImpuestos = new CheckEdit
            {
                Text = "No imprimir el desglose de IVA en el corte (no cambia ninguna cifra, solo "
                    + "ahorra papel)",
            };
            // A blind cut. The caption limits the effect to the X cut's amounts; the printed Z cut
            // stays as it is.
            _chkCorteXOcultaImportes = new CheckEdit
            {
                Text = "Corte ciego: el corte X muestra las operaciones pero NO los importes (el "
                    + "corte Z impreso no cambia)",
            };
            // Turned off, a withdrawal larger than what is available in the payment form is
            // refused. Turned on, it is only warned about.
            _chkRetiroPermiteExceder = new CheckEdit
            {
                Text = "Permitir retirar MÁS de lo disponible en la forma de pago (solo avisa; "
                    + "apagado: no deja)",
            };
            // This spinner and the next share the same range (0 to 1,000,000), the same 500 step
            // and the same currency mask. Their row captions below say 0 turns off the warning and
            // the cap, and both start at 0.
            _spnRetiroAvisaMonto = new SpinEdit();
            _spnRetiroAvisaMonto.Properties.MinValue = 0;
            _spnRetiroAvisaMonto.Properties.MaxValue = 1000000;
            _spnRetiroAvisaMonto.Properties.Increment = 500;
            _spnRetiroAvisaMonto.Properties.EditMask = "c2";
            _spnRetiroAvisaMonto.EditValue = 0m;
            _spnNoVenderMonto = new SpinEdit();
            _spnNoVenderMonto.Properties.MinValue = 0;
            _spnNoVenderMonto.Properties.MaxValue = 1000000;
            _spnNoVenderMonto.Properties.Increment = 500;
            _spnNoVenderMonto.Properties.EditMask = "c2";
            _spnNoVenderMonto.EditValue = 0m;

            // The leading spaces in the text indent the note under its section.
            // AutoSizeMode.Vertical lets the label grow in height to fit its text.
            _lblTraspasoAlcance = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        Las dos primeras opciones valen para TODAS las cajas del negocio y no siguen el "
                    + "«Aplicar a» de esta ventana: un traspaso involucra a dos cajas, y si cada una contestara "
                    + "distinto no habría regla para decidir. La última sí lo sigue.",
            };
            // WordWrap is what makes the long text break across lines inside the available width.
            // Every explanatory label below repeats this same pair of settings.
            _lblTraspasoAlcance.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // The caption covers the switch, and the tooltip adds when the money moves in each
            // state: only on acceptance when on, at the moment of sending when off.
            _chkTraspasoRequiereAceptacion = new CheckEdit
            {
                Text = "El que recibe debe aceptar el traspaso (si se desactiva, el traspaso queda "
                    + "aceptado en el momento de enviarlo, sin que la caja destino lo confirme)",
                ToolTip = "Encendida (de fábrica), el traspaso queda PENDIENTE hasta que la caja que "
                    + "recibe lo acepta o lo rechaza; el dinero sale del cajón de quien envía y entra al "
                    + "de quien recibe solo al aceptarse.\n\nApagada, el traspaso nace ACEPTADO: el dinero "
                    + "sale de una caja y entra a la otra en el mismo momento, sin que la caja destino "
                    + "pueda rechazarlo ni contarlo antes."
            };
            // Each RadioGroupItem pairs a value string with a caption. EditValue holds the value
            // string of the selected option ("BloquearCierre" or "CancelarAutomatico"), not its
            // caption or its position.
            _rgTraspasoAlCerrar = new RadioGroup();
            _rgTraspasoAlCerrar.Properties.Items.AddRange(new[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem("BloquearCierre",
                    "No dejar cerrar el turno hasta aceptar, rechazar o cancelar los traspasos "
                    + "(predeterminado)"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem("CancelarAutomatico",
                    "Cancelar o rechazar los traspasos solos al cerrar el turno"),
            });
            // A single column stacks the two long captions one above the other instead of side by
            // side.
            _rgTraspasoAlCerrar.Properties.Columns = 1;
            // Starts on blocking the close, which matches the caption marked as the default.
            _rgTraspasoAlCerrar.EditValue = "BloquearCierre";
            // The tooltip says the automatic option cancels outgoing transfers and rejects
            // incoming ones inside the same transaction as the cut.
            _rgTraspasoAlCerrar.ToolTip = "Qué pasa con los traspasos pendientes de una caja cuando se hace su corte Z.\n\nLa segunda opción cancela los que la caja ENVIÓ y rechaza los que le ENVIARON, dentro de la misma transacción del corte. Supone que el efectivo no se entregó (ver la nota de abajo).";
            // This note explains the risk of the automatic option: if the cash was in fact handed
            // over, one register closes short and the other closes over, and the two explanations
            // land in different cuts.
            _lblTraspasoAlCerrar = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        «Cancelar o rechazar solos» supone que el efectivo NO se entregó: al cerrar el "
                    + "turno, los traspasos que la caja envió se cancelan y los que le enviaron se "
                    + "rechazan, sin que nadie los resuelva. Si el efectivo ya se dejó en el mostrador, la "
                    + "caja que envió cierra con faltante y la que debía recibirlo, con sobrante, y la "
                    + "explicación queda en dos cortes distintos. Por eso, de fábrica, no se deja cerrar "
                    + "el turno hasta resolverlos.",
            };
            _lblTraspasoAlCerrar.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // Unlike the first two transfer options, this one follows the window's «Aplicar a»
            // scope, as the note at the top of the section and its own tooltip say. Turned on, the
            // cut is refused while expected cash is above zero.
            _chkTraspasoCierreSaldoCero = new CheckEdit
            {
                Text = "Para cerrar, enviar todo el efectivo a otra caja con un traspaso (el turno no "
                    + "cierra mientras le quede efectivo esperado)",
                ToolTip = "Encendida, el corte Z de esta caja no se hace mientras el efectivo esperado sea "
                    + "mayor que cero: el mensaje dice cuánto queda y pide enviarlo a otra caja con un "
                    + "traspaso. Sirve para la caja que no debe guardar dinero de un turno a otro.\n\n"
                    + "Apagada (de fábrica), el turno cierra con el efectivo que tenga. Sigue el «Aplicar a» "
                    + "de esta ventana."
            };

            // Turned off, this is the default, and the caption says the cut prints exactly as
            // before.
            _chkCorteMuestraComisionBancaria = new CheckEdit
            {
                Text = "Mostrar en el corte lo que el banco cobra por las tarjetas y el neto estimado "
                    + "a depositar (si se desactiva —predeterminado—, el corte sale exactamente como hoy)",
            };
            // The note explains that the bank fee figures are informative only: they do not change
            // expected or available cash. Rates come from a separate catalogue, and a missing rate
            // is reported rather than estimated.
            _lblCorteComisionBancaria = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        Es INFORMATIVO: no mueve el efectivo esperado ni el disponible "
                    + "por forma, porque el banco retiene al DEPOSITAR y no el día del corte. "
                    + "Las tasas se capturan en Catálogos → Comisiones del banco por tarjeta, con "
                    + "el IVA ya incluido; sin tasa capturada el corte lo dice en vez de "
                    + "inventar una.",
            };
            _lblCorteComisionBancaria.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // The caption comes from CasillaRepartoCaja.TextoCasilla instead of a literal, so the
            // wording is kept in that one member.
            _chkCorteDesglosaRepartidor = new CheckEdit
            {
                Text = CasillaRepartoCaja.TextoCasilla,
            };
            // This note explains that the delivery section only attributes amounts already counted
            // elsewhere. Anything without a delivery person goes in a «(sin repartidor)» line.
            _lblCorteDesglosaRepartidor = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        El apartado es INFORMATIVO: no suma ni resta nada. Los retiros e "
                    + "incrementos ya están contados dentro de su forma de pago y lo cobrado "
                    + "dentro de las ventas — lo único que agrega es decir de QUIÉN fue cada "
                    + "uno. Lo que no se pudo atribuir sale en el renglón «(sin repartidor)» y "
                    + "nunca se esconde. Los repartidores son los usuarios con la casilla «Es "
                    + "repartidor» en su ficha.",
            };
            _lblCorteDesglosaRepartidor.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // The parent option for the per-document listing. _chkCorteDesgloseFormaPago only adds
            // a column to this list.
            _chkCorteDesgloseOperaciones = new CheckEdit
            {
                Text = "Desglose de operaciones (hora, folio y total de cada venta y devolución)"
            };
            // The tooltip gives the column format: the form's key, or its number when no key
            // exists, joined with «+» in the order collected, with credit written last.
            _chkCorteDesgloseFormaPago = new CheckEdit
            {
                Text = "Indicar la forma de pago de cada documento, por su clave (las combinadas: «4+1»)",
                ToolTip = "Agrega al desglose de operaciones una columna junto al total con la CLAVE "
                    + "de la forma de pago de cada venta y devolución (sin clave capturada en el "
                    + "catálogo, su número). Si se cobró con varias formas se escriben unidas con "
                    + "«+» en el orden en que se cobraron, y lo fiado se escribe al final con la "
                    + "forma de crédito. Necesita el desglose de operaciones encendido.",
            };
            // The handler copies Checked into Enabled each time the breakdown checkbox changes,
            // whether the user clicks it or code sets it. It greys out the sub-option whenever the
            // breakdown is off. The (_, _) discards ignore the sender and the event arguments.
            _chkCorteDesgloseOperaciones.CheckedChanged += (_, _) =>
                _chkCorteDesgloseFormaPago.Enabled = _chkCorteDesgloseOperaciones.Checked;
            _chkCorteArticulosVendidos = new CheckEdit
            {
                Text = "Artículos vendidos (cantidad, artículo y total)"
            };
            // The tooltip says these per-grouping totals use the same rule as «Artículos
            // vendidos», so their sum matches that section's total. Items missing the field are
            // listed in a final «(Sin …)» line.
            _chkCortePorFamilia = new CheckEdit
            {
                Text = "Ventas por familia (cantidad y total de cada familia)",
                ToolTip = "Lo vendido en el turno sumado por esa agrupación del "
                    + "artículo, con la MISMA regla que «Artículos vendidos»: el "
                    + "total cuadra contra el de esa sección. Lo que no tiene el "
                    + "campo capturado sale en su renglón «(Sin …)», al final, y "
                    + "nunca se omite.",
            };
            // Reuses the family tooltip text, because subfamily, category and type follow the same
            // summing rule. _chkCortePorFamilia must be built first for its ToolTip to be
            // available here.
            _chkCortePorSubfamilia = new CheckEdit
            {
                Text = "Ventas por subfamilia (cantidad y total de cada subfamilia)",
                ToolTip = _chkCortePorFamilia.ToolTip,
            };
            _chkCortePorCategoria = new CheckEdit
            {
                Text = "Ventas por categoría (cantidad y total de cada categoría)",
                ToolTip = _chkCortePorFamilia.ToolTip,
            };
            _chkCortePorTipo = new CheckEdit
            {
                Text = "Ventas por tipo de artículo (cantidad y total de cada tipo)",
                ToolTip = _chkCortePorFamilia.ToolTip,
            };
            _chkCorteRetiros = new CheckEdit
            {
                Text = "Retiros e incrementos (hora, forma de pago y monto)",
            };
            // The tooltip explains that the discount line is informative only. Sales are already
            // net of discounts, so subtracting it again would no longer match the cash in the
            // drawer.
            _chkCorteDescuentos = new CheckEdit
            {
                Text = "Descuentos del corte (cuánto se rebajó y en cuántos tickets)",
                ToolTip = "Contesta «¿cuánto regalamos hoy?», que es la pregunta que el techo del "
                    + "descuento existe para acotar y que no tenía dónde leerse.\n\nEs INFORMATIVO: "
                    + "no suma ni resta del corte. El total de ventas ya sale neteado, así que "
                    + "restarlo otra vez descuadraría el papel contra el dinero del cajón.",
            };
            _chkCorteTotalesOperaciones = new CheckEdit
            {
                Text = "Totales de operaciones (ventas, devoluciones, compras…)",
            };
            // Airtime top-ups are already included in sales, so this section is shown for
            // information only.
            _chkCorteTiempoAire = new CheckEdit
            {
                Text = "Tiempo aire: recargas cobradas y su comisión (informativo: ya van "
                    + "contadas en ventas)",
            };
            _chkCorteCotizacionesPend = new CheckEdit
            {
                Text = "Cotizaciones sin vender de la tienda (informativo: no son ventas)",
            };
            // Like the delivery checkbox, the caption comes from a shared member:
            // CasillaComprasCaja.TextoCasilla.
            _chkComprasDescuentaCaja = new CheckEdit
            {
                Text = CasillaComprasCaja.TextoCasilla,
            };
            _chkComprasBonificacion = new CheckEdit
            {
                Text = "La mercancía REGALADA por el proveedor baja el costo del lote («10 de cada 100 gratis»)",
            };
            // The note's figures show the effect of the bonus option: 1,000 ÷ 110 = 9.0909 per
            // piece instead of 10. It also limits the option to free units of the same item and
            // keeps the cost of items that arrive entirely as a bonus.
            _lblComprasBonificacion = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        Comprar 100 a $10 más 10 gratis son $1,000 por 110 piezas: cuestan $9.0909,"
                    + " no $10. Hoy las piezas regaladas entran a la existencia sin diluir el promedio,"
                    + " así que el inventario queda sobrevaluado y la utilidad de cada venta sale MENOR"
                    + " de la que fue. Al encenderla, el costo promedio BAJA — que es lo correcto, pero"
                    + " es un número que usted ya venía mirando, y por eso lo decide usted. Solo aplica a"
                    + " la bonificación del MISMO artículo: regalar agua por comprar refresco no abarata"
                    + " el refresco. Y un artículo que llega COMPLETO como bonificación conserva su costo:"
                    + " dejarlo en cero daría margen del 100 % en cada venta.",
            };
            _lblComprasBonificacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // One text field holds every signature label, separated by «|». Per the tooltip, empty
            // means the purchase order prints with no signature lines, and labels that do not fit
            // across wrap to another row.
            _txtOcFirmas = new TextEdit
            {
                ToolTip = "Rotulos de las firmas del pie de la ORDEN DE COMPRA, separados por | "
                    + "(vacio = sin firmas, que es como sale hoy). Una orden de compra es una "
                    + "instruccion para GASTAR dinero del negocio, y el papel que la ampara tiene "
                    + "que decir quien la autorizo: sin eso, la unica constancia de que alguien la "
                    + "aprobo es que existe, y es lo primero que pide quien audita una compra. Los "
                    + "nombres son los de ESTE negocio -«Vo.Bo.», «Almacen», «Compras»-: en uno "
                    + "firman tres y en otro dos. Lo que no cabe a lo ancho baja a otro renglon de "
                    + "firmas, nunca se aprieta: un rotulo acortado no dice quien firma, que es lo "
                    + "unico para lo que existe la raya.",
            };
            // NullValuePrompt only shows a grey hint while the editor is empty. It is not a value,
            // so an untouched field stays empty and, per the tooltip, prints no signatures.
            _txtOcFirmas.Properties.NullValuePrompt = "Solicitó|Autorizó|Recibió";
            // The caption gives both states. Off is the default, and purchases save without the
            // supplier invoice number.
            _chkComprasExigeReferencia = new CheckEdit
            {
                Text = "Exigir el número de factura del proveedor al guardar una compra (si se "
                    + "activa, no se puede guardar sin capturarlo; si se desactiva —predeterminado—,"
                    + " la compra se guarda como hasta ahora)",
            };
            // The note explains why placeholder text such as «SN» or «0000» is rejected: filled-in
            // junk would make the duplicate-invoice warning fire every time.
            _lblComprasExigeReferencia = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        Sin ese número la compra no se puede cruzar contra el papel del proveedor"
                    + " ni contra su estado de cuenta, y el sistema tampoco puede avisarle si esa "
                    + "factura YA está capturada. No basta con que el campo esté lleno: «SN», «x», "
                    + "«-» o «0000» se rechazan, porque un campo lleno de rellenos hace que el aviso "
                    + "de factura repetida salte siempre y se deje de leer. Si de verdad hay compras "
                    + "sin folio, deje esto apagado en vez de teclear un relleno.",
            };
            _lblComprasExigeReferencia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // The note gives the rules for purchases paid from the register: only payment forms
            // flagged for withdrawals and increases are used, supplier credit never is, and a
            // cancelled purchase returns its money to whichever register is open at that moment.
            _lblComprasDescuentaCaja = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        Solo salen las formas con «Aplica retiros e incrementos» marcado en "
                    + "Catálogos → Formas de Pago. El crédito del proveedor nunca sale. Al "
                    + "cancelar la compra, el dinero regresa a la caja abierta en ese momento.",
            };
            _lblComprasDescuentaCaja.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            // Chooses which source the cut reads movements from: the single ledger when on,
            // movements_caja when off (the default).
            _chkCajaLibroUnico = new CheckEdit
            {
                Text = "El corte lee los movimientos del libro único (dbo.Pagos) (si se desactiva "
                    + "—predeterminado—, los lee de movimientos_caja, como siempre)",
            };
            // The note asks that both sources be compared cut by cut before this is turned on, and
            // says turning it off restores the previous behaviour.
            _lblCajaLibroUnico = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.Vertical,
                Text = "        NO encender sin correr antes «tools\\LibroCajaComparaCheck» contra "
                    + "ESTA base y ver que las dos fuentes coinciden corte por corte y forma por "
                    + "forma. Si algo sale mal, se apaga y el corte vuelve a como estaba, sin "
                    + "reinstalar nada.",
            };
            _lblCajaLibroUnico.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            // Registers every editor and label as a child of the layout control. The order of this
            // array does not decide placement; the AddItem calls below do.
            lc.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                _chkCorteMuestraComisionBancaria, _lblCorteComisionBancaria,
                _chkCorteDesglosaRepartidor, _lblCorteDesglosaRepartidor,
                _chkCorteDesgloseOperaciones, _chkCorteDesgloseFormaPago,
                _chkCorteArticulosVendidos, _chkCortePorFamilia,
                _chkCortePorSubfamilia, _chkCortePorCategoria,
                _chkCortePorTipo, _chkCorteRetiros, _chkCorteDescuentos,
                _chkCorteTotalesOperaciones, _chkCorteTiempoAire, _chkCorteCotizacionesPend,
                _chkComprasDescuentaCaja, _lblComprasDescuentaCaja,
                _chkComprasExigeReferencia, _lblComprasExigeReferencia,
                _txtOcFirmas,
                _chkComprasBonificacion, _lblComprasBonificacion,
                _chkCajaLibroUnico, _lblCajaLibroUnico,
                _chkCajaObligarCorte2359, _tedCajaHoraCorteForzado,
                _spnCajaAvisoCorteMinAntes,
                _chkCajaRetiroProgramado, _tedCajaRetiroProgramadoHora,
                _spnCajaRetiroProgramadoMonto,
                _chkCajaAbrirCajonPostVenta,
                _chkCajaPideConteoCorte, _chkCajaHabilitarEnCero,
                _chkCajaAlertaDiferencia, _spnCajaUmbralDiferenciaPct,
                _chkCorteImpideCotizaciones, _chkCorteImpideFacturas,
                _chkCorteImpideComandas, _spnCorteMontoMaximo,
                _chkCorteNoDesglosaImpuestos, _chkCorteXOcultaImportes,
                _chkRetiroPermiteExceder, _spnRetiroAvisaMonto, _spnNoVenderMonto,
                _lblTraspasoAlcance,
                _chkTraspasoRequiereAceptacion, _rgTraspasoAlCerrar, _lblTraspasoAlCerrar,
                _chkTraspasoCierreSaldoCero
            });

            // AddItem wraps the control in a LayoutControlItem and returns it. With TextVisible
            // false the item has no caption column, so a checkbox's own Text serves as its label
            // and the row uses the full width.
            grupoCierreDiario.AddItem(string.Empty, _chkCajaObligarCorte2359).TextVisible = false;
            // Rows added with a caption show that text to the left of the editor. The hour and the
            // lead time therefore get their own captions.
            grupoCierreDiario.AddItem("Hora de corte forzado",
                _tedCajaHoraCorteForzado);
            grupoCierreDiario.AddItem("Aviso previo (minutos antes)",
                _spnCajaAvisoCorteMinAntes);
            grupoCierreDiario.AddItem(string.Empty,
                _chkCajaPideConteoCorte).TextVisible = false;
            grupoCierreDiario.AddItem(string.Empty,
                _chkCajaHabilitarEnCero).TextVisible = false;

            // The three blocking conditions come first, and the cash cap follows as a captioned
            // row.
            grupoCortes.AddItem(string.Empty,
                _chkCorteImpideCotizaciones).TextVisible = false;
            grupoCortes.AddItem(string.Empty,
                _chkCorteImpideFacturas).TextVisible = false;
            grupoCortes.AddItem(string.Empty,
                _chkCorteImpideComandas).TextVisible = false;
            grupoCortes.AddItem("Máximo de efectivo para poder cerrar (0 = sin tope)",
                _spnCorteMontoMaximo);

            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteDesgloseOperaciones).TextVisible = false;
            // Pegada al desglose y sin renglon para ella sola: es la misma lista, con un dato mas.
            LayoutControlItem itemFormaPago = grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteDesgloseFormaPago);
            // The item is kept in a local variable because two properties are set on it, and a
            // chained call could set only one.
            itemFormaPago.TextVisible = false;
            // The first padding value is the indent that nests this sub-option under the
            // breakdown. LogicalToDeviceUnits scales 24 for the current DPI: 24 at 100 %, 36 at
            // 150 %. Math.Max keeps the indent from ever dropping below 24, and the other sides
            // stay at 2.
            itemFormaPago.Padding = new DevExpress.XtraLayout.Utils.Padding(
                Math.Max(24, LogicalToDeviceUnits(24)), 2, 2, 2);
            // The remaining print options appear in this order within the section, and the
            // bank-fee checkbox and its note come last.
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteArticulosVendidos).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCortePorFamilia).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCortePorSubfamilia).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCortePorCategoria).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCortePorTipo).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteRetiros).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteDescuentos).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteTotalesOperaciones).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteTiempoAire).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteCotizacionesPend).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteNoDesglosaImpuestos).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteXOcultaImportes).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _chkCorteMuestraComisionBancaria).TextVisible = false;
            grupoImpresionCorte.AddItem(string.Empty,
                _lblCorteComisionBancaria).TextVisible = false;

            // The scheduled withdrawal section has the switch followed by captioned rows for the
            // hour and the amount.
            grupoRetiroProgramado.AddItem(string.Empty,
                _chkCajaRetiroProgramado).TextVisible = false;
            grupoRetiroProgramado.AddItem("Hora del retiro",
                _tedCajaRetiroProgramadoHora);
            grupoRetiroProgramado.AddItem("Monto a retirar",
                _spnCajaRetiroProgramadoMonto);

            // These limits belong to the ordinary withdrawal section. The 0 meanings that the
            // spinners themselves do not show are stated here, in the row captions.
            grupoRetiros.AddItem(string.Empty,
                _chkRetiroPermiteExceder).TextVisible = false;
            grupoRetiros.AddItem("Avisar al retirar más de (0 = sin aviso)",
                _spnRetiroAvisaMonto);
            grupoRetiros.AddItem("No dejar vender con más de esto en caja (0 = sin tope)",
                _spnNoVenderMonto);

            // The scope note is placed first, so it sits above the two store-wide options it
            // describes. The per-register option comes last, after the radio group's explanatory
            // note.
            grupoTraspasos.AddItem(string.Empty,
                _lblTraspasoAlcance).TextVisible = false;
            grupoTraspasos.AddItem(string.Empty,
                _chkTraspasoRequiereAceptacion).TextVisible = false;
            grupoTraspasos.AddItem("Al cerrar el turno con traspasos pendientes",
                _rgTraspasoAlCerrar);
            grupoTraspasos.AddItem(string.Empty,
                _lblTraspasoAlCerrar).TextVisible = false;
            grupoTraspasos.AddItem(string.Empty,
                _chkTraspasoCierreSaldoCero).TextVisible = false;

            // The hardware section holds a single option.
            grupoHardware.AddItem(string.Empty,
                _chkCajaAbrirCajonPostVenta).TextVisible = false;

            // The delivery checkbox and its note are the only rows in this section.
            grupoReparto.AddItem(string.Empty,
                _chkCorteDesglosaRepartidor).TextVisible = false;
            grupoReparto.AddItem(string.Empty,
                _lblCorteDesglosaRepartidor).TextVisible = false;

            // The switch comes first, and the threshold follows as a captioned row.
            grupoConteo.AddItem(string.Empty,
                _chkCajaAlertaDiferencia).TextVisible = false;
            grupoConteo.AddItem("Umbral de diferencia significativa (%)",
                _spnCajaUmbralDiferenciaPct);

            // Within the purchases section, the note on requiring the invoice number is added
            // last, below the bonus note, rather than directly under its own checkbox.
            grupoCompras.AddItem(string.Empty,
                _chkComprasDescuentaCaja).TextVisible = false;
            grupoCompras.AddItem(string.Empty,
                _lblComprasDescuentaCaja).TextVisible = false;
            grupoCompras.AddItem(string.Empty,
                _chkComprasExigeReferencia).TextVisible = false;
            grupoCompras.AddItem("Firmas de la orden de compra (separadas por |)",
                _txtOcFirmas);
            grupoCompras.AddItem(string.Empty,
                _chkComprasBonificacion).TextVisible = false;
            grupoCompras.AddItem(string.Empty,
                _lblComprasBonificacion).TextVisible = false;
            grupoCompras.AddItem(string.Empty,
                _lblComprasExigeReferencia).TextVisible = false;

            // The ledger switch and its warning note make up the last section on the page.
            grupoLibroMovimientos.AddItem(string.Empty,
                _chkCajaLibroUnico).TextVisible = false;
            grupoLibroMovimientos.AddItem(string.Empty,
                _lblCajaLibroUnico).TextVisible = false;

            // The page is returned with every section filled in.
            return pg;
        }
    }
}
