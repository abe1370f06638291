using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using Dapper;
using IxriZo;
using IxriZo.Clientes;
using IxriZo.Core.Fiscal;

namespace IxriZo.CFDI
{
    public partial class FacturacionMultipleFrm : DevExpress.XtraEditors.XtraForm
    {
        internal readonly record struct RenglonFacturaFiscal(
                int IdArticulo, string ClaveProdServ, string ClaveUnidad, string Descripcion,
                decimal Cantidad, decimal PrecioUnitario, decimal Descuento,
                decimal Base, decimal Iva, string ObjetoImp, decimal TasaIva, int Linea = 0);

        /// <summary>
        /// Arma los tickets del lote con los datos de negocio que la decisión de método de
        /// pago necesita: saldo y cobros. Si no se pueden leer, las marcas
        /// _saldoIlegible/_cobrosIlegibles quedan para avisar al operador.
        /// </summary>
        private List<TicketConsolidado> ArmarLoteConsolidado(List<int> ventaIds)
        {
            var lote = new List<TicketConsolidado>();
            // The flags are reset before any early return so a previous lot's read failure never
            // carries over into this one.
            _saldoIlegible = false;
            _cobrosIlegibles = false;
            // Ids that are null, zero, negative or repeated are dropped, so each ticket is counted
            // once; an empty result returns an empty lot with both unreadable flags already reset
            // to false.
            var idsUnicos = (ventaIds ?? new List<int>()).Where(i => i > 0).Distinct().ToList();
            if (idsUnicos.Count == 0) return lote;

            var saldos = SaldosVentaSql.Obtener(idsUnicos, out bool saldoIlegible,
                out bool totalesIncompletos);
            _saldoIlegible = saldoIlegible;
            var cobros = CobrosVentaSql.ObtenerLote(idsUnicos, out bool cobrosIlegibles);
            _cobrosIlegibles = cobrosIlegibles;

            foreach (var id in idsUnicos)
            {
                // El grid trae una fila por ticket generable.
                var fila = _dtVentas.AsEnumerable()
                    .FirstOrDefault(r => Convert.ToInt32(r["IdVenta"]) == id);
                // A ticket missing from the grid still enters the lot, using its id as folio,
                // customer 0 and total 0.
                lote.Add(new TicketConsolidado(
                    IdVenta: id,
                    Folio: fila?["Folio"]?.ToString() ?? id.ToString(),
                    IdCliente: fila != null && _dtVentas.Columns.Contains("IdCliente")
                               && fila["IdCliente"] != DBNull.Value
                        ? Convert.ToInt32(fila["IdCliente"]) : 0,
                    NombreCliente: fila?["Cliente"]?.ToString() ?? string.Empty,
                    Total: fila != null && fila["Total"] != DBNull.Value ? ToDecimal(fila["Total"]) : 0m,
                    SaldoPendiente: saldos.TryGetValue(id, out var sl) ? sl : 0m,
                    Cobros: cobros.TryGetValue(id, out var cb) ? cb : null));
            }
            return lote;
        }

        /// <summary>
        /// El operador mira lo que la revisión del lote encontró antes de timbrar.
        /// True = continuar con el timbrado.
        /// </summary>
        private bool ConfirmarReceptorConsolidado(List<TicketConsolidado> lote, bool esGlobal)
        {
            var hallazgos = FacturaConsolidada.Revisar(lote, _clienteIdSeleccionado ?? 0,
                                                      esGlobal, ClienteMostrador.IdPredeterminado());
            // With the other-customer warning turned off, only findings that carry a real warning
            // are kept.
            if (!ConsolidadaConfig.AvisaTicketDeOtroCliente)
                hallazgos = hallazgos.Where(h => h.Aviso != AvisoConsolidacion.TicketDeOtroCliente).ToList();
            if (hallazgos.Count == 0) return true;

            // At most ten findings are listed so the dialog stays readable; with 13 findings the
            // text ends in "… y 3 más.".
            string detalle = string.Join(Environment.NewLine + Environment.NewLine,
                hallazgos.Take(10).Select(h => "• " + h.Texto));
            if (hallazgos.Count > 10)
                detalle += Environment.NewLine + Environment.NewLine + $"… y {hallazgos.Count - 10} más.";

            // The default button is No, so pressing Enter cancels stamping instead of continuing.
            var r = XtraMessageBox.Show(
                "Revise los tickets del lote antes de timbrar:" + Environment.NewLine + Environment.NewLine
                + detalle + Environment.NewLine + Environment.NewLine + "¿Continuar de todos modos?",
                "Tickets del lote", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            return r == DialogResult.Yes;
        }

        /// <summary>
        /// Decide cómo se estampa el lote: en la global, PUE con la forma predominante (mayor
        /// importe cobrado); si no, la decisión automática o PUE con la forma capturada.
        /// Cuando la decisión PUE exige una forma real y no la tiene, se pregunta.
        /// null = el operador canceló la decisión de pago: no se timbra.
        /// </summary>
        private DecisionConsolidada? ResolverMetodoConsolidado(List<TicketConsolidado> lote, bool esGlobal)
        {
            string formaCombo = FormaDelCombo();

            DecisionConsolidada decision;
            if (esGlobal)
            {
                // La global se emite con la forma con la que se cobró el mayor importe.
                var formaGlobal = MetodoPagoTicket.FormaPredominante(
                    lote.OrderBy(t => t.IdVenta).SelectMany(t => t.Cobros ?? Array.Empty<MetodoPagoTicket.Cobro>()));
                decision = new DecisionConsolidada("PUE", formaGlobal, 0m, 0,
                    formaGlobal.Length > 0
                        ? $"Factura global: se timbra en PUE con la forma de pago {formaGlobal}, " +
                          "la de mayor importe cobrada en el periodo."
                        : "Factura global: se timbra en PUE, pero no se pudo saber con qué se " +
                          "cobraron los tickets.");
            }
            else
            {
                decision = ConsolidadaConfig.MetodoAutomatico
                    ? FacturaConsolidada.DecidirMetodo(lote, formaCombo)
                    : new DecisionConsolidada("PUE", formaCombo, 0m, 0,
                        "Resolución automática apagada (CFDI_CONSOLIDADA_METODO_AUTO): se timbra " +
                        "en PUE con la forma de pago capturada.");
                // Unreadable balances are read as zero, so the automatic decision sees the lot as
                // paid and leans to PUE; the warning is prepended only when the decision has no
                // pending amount, since that is the case the missing balances could hide.
                if (ConsolidadaConfig.MetodoAutomatico && _saldoIlegible && !decision.HayPendiente)
                    decision = decision with
                    {
                        Motivo = "AVISO: no se pudo leer cuánto deben los tickets, así que el lote " +
                                 "se está leyendo como liquidado. Verifique el método antes de " +
                                 "timbrar — una PUE sobre dinero no cobrado solo se corrige " +
                                 "cancelándola ante el SAT." + Environment.NewLine + decision.Motivo
                    };
            }

            // PUE sin forma de pago real: se pregunta con qué se cobró la mayor parte.
            if (decision.FaltaFormaDePago)
            {
                var forma = PedirFormaDePagoReal(esGlobal);
                // A null here must stop stamping; the lot is never stamped with a form the
                // operator did not confirm.
                if (forma == null) return null; // canceló: NO se timbra
                decision = decision with
                {
                    FormaSat = forma,
                    Motivo = decision.Motivo + Environment.NewLine +
                             $"Forma de pago {forma}: la eligió el operador."
                };
            }
            return decision;
        }

        /// <summary>
        /// Los tickets se cobraron con formas sin clave SAT o con la 99 «Por definir», o no se
        /// pudieron leer sus cobros. Deja al operador elegir la forma real con la que se cobró.
        /// null = no se eligió forma válida.
        /// </summary>
        private string PedirFormaDePagoReal(bool esGlobal)
        {
            var cbo = new DevExpress.XtraEditors.ComboBoxEdit();
            cbo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            // Solo formas que facturan en PUE: nunca la 99 ni las sin clave SAT.
            foreach (var item in cmbFormaPago.Properties.Items)
            {
                string txt = item?.ToString() ?? string.Empty;
                // The first two characters are the SAT payment-form key; items shorter than two
                // characters are skipped, so an empty list leaves the operator with nothing to
                // choose and the method returns null.
                if (txt.Length >= 2 && MetodoPagoTicket.FormaValidaParaPue(txt.Substring(0, 2)))
                    cbo.Properties.Items.Add(txt);
            }

            // The prompt explains the cause: unreadable payments take priority over payments with
            // no SAT key or with key 99.
            string porQue = _cobrosIlegibles
                ? "No se pudieron leer los cobros de los tickets del lote."
                : "Los tickets se cobraron con formas de pago sin clave SAT, o con la 99 " +
                  "«Por definir».";
            var args = new DevExpress.XtraEditors.XtraInputBoxArgs();
            args.Caption = esGlobal ? "Forma de pago de la factura global" : "Forma de pago de la factura";
            args.Prompt = porQue + Environment.NewLine + Environment.NewLine +
                          "Una factura ya cobrada (PUE) no puede llevar la forma de pago 99 " +
                          "«Por definir» ni ir sin forma: la 99 solo va con PPD (regla " +
                          "2.7.1.29 de la RMF). Elija la forma con la que se cobró.\n\n" +
                          "Si se cobró con una forma que no tiene clave SAT —o la tiene en 99—, " +
                          "capture su clave en Catálogos → Del negocio → Formas de Pago para que " +
                          "no se vuelva a preguntar." + Environment.NewLine + Environment.NewLine +
                          "Forma con la que se cobró la mayor parte:";
            args.Editor = cbo;
            args.DefaultResponse = null;
            var result = DevExpress.XtraEditors.XtraInputBox.Show(args);
            string forma = (result?.ToString() ?? string.Empty).Trim();
            // The returned value is checked again and reduced to its two-character key, so the
            // caller never receives the full combo text.
            if (forma.Length >= 2 && MetodoPagoTicket.FormaValidaParaPue(forma.Substring(0, 2)))
                return forma.Substring(0, 2);

            XtraMessageBox.Show("No se eligió la forma de pago con la que se cobró: la factura NO se generó.",
                "Forma de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        /// <summary>Clave de forma de pago que está capturada en el combo (2 dígitos) o "".</summary>
        private string FormaDelCombo()
        {
            string txt = (cmbFormaPago.Text ?? string.Empty).Trim();
            // Only the two-character key is returned; text shorter than that gives "", which the
            // decision treats as having no form.
            return txt.Length >= 2 ? txt.Substring(0, 2) : string.Empty;
        }

        /// <summary>Método con el que se estampa cada ticket del lote (PUE si no hay decisión).</summary>
        private string MetodoAEstampar() => _decisionConsolidada?.Metodo ?? "PUE";

        internal sealed record ReemisionGlobal(
            int IdGlobalCancelada,
            string DocumentoCancelado,
            string UuidCancelada,
            int IdCliente,
            string Periodicidad,
            IReadOnlyList<int> IdsVenta,
            DateTime? FechaPrimerTicket);
    }
}
