/*
 * Decides which sale detail rows join a combo, plans combo changes, and applies them to the rows.
 * It also asks for a quote's payment condition and CRM destination before saving, and reads
 * point-of-sale switches from configuration. ReconciliarSoloCombos collects eligible dtDetalle
 * rows into LineaCombo entries, passes them to ComboLimite.Planear, and applies each returned
 * action by releasing, applying or splitting the row. PreguntarCondicionCotizacion and
 * ResolverDestinoCrmCotizacion reset and then fill _condicionCotizacion, _crmDestino and
 * _crmRecotiza. FragmentoCondicionCotizacion, LigarCotizacionCrmEnTx and TextoCrmTrasGuardar read
 * that state later, and TextoCrmTrasGuardar clears the CRM part. The client promo level, the
 * price-as-discount switch and list prices are cached per form instance.
 */
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.BandedGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using Microsoft.Data.SqlClient;
using IxriZo.Actualizacion;
using IxriZo.Compras;
using IxriZo.Configuracion;
using IxriZo.Core.Clientes;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;
using IxriZo.Impresion;
using IxriZo.Inventario;
using IxriZo.Precios;
using IxriZo.Recargas;
using IxriZo.Security;
using IxriZo.Sincronizacion;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso
    {
        /// <summary>
        /// Partida cotizable y no precio manual.
        /// </summary>
        private bool EsCandidataACombo(DataRow r, int idArticulo)
        {
            // The order of the checks matters: a row already in a combo returns true before the
            // offer and discount checks. Example: a row with combo 3 and DescPropioLinea 10 gives
            // true; a row with no combo and OfertaId 5 gives false; a row with no combo, no offer
            // and Descuento 0 gives true.
            if (PrecioManualDe(r)) return false;
            if (r.Table.Columns.Contains("MontoObjetivo")
                && r["MontoObjetivo"] != DBNull.Value) return false;
            if (EsRegaloDeFila(r)) return false;
            if (EsArticuloSinDescuento(idArticulo)) return false;
            if (IdComboDeFila(r) > 0) return true;
            if (NumeroDeFilaCombo(r, "OfertaId") > 0) return false;
            // DescPropioLinea takes precedence over Descuento when the column exists and holds a
            // value, and a null Descuento counts as 0, so any positive discount keeps the row out.
            decimal desc = r.Table.Columns.Contains("DescPropioLinea")
                && r["DescPropioLinea"] != DBNull.Value
                    ? Convert.ToDecimal(r["DescPropioLinea"])
                    : (r["Descuento"] == DBNull.Value
                        ? 0m : Convert.ToDecimal(r["Descuento"]));
            return desc <= 0m;
        }

        private bool ReconciliarCombos()
        {
            // Both reconciliations are called before their results are combined, so the AxB sets
            // run even when packages already changed something.
            bool pedidoPaquetes = ReconciliarPaquetesYCombos(out string faltantePaquetes);
            bool pedidoJuegos = ReconciliarJuegosAxB();
            return pedidoPaquetes || pedidoJuegos;
        }

        /// <summary>
        /// Aplica la decisión de combo pura y reconstruye la fila según la regla publicada.
        /// </summary>
        private bool ReconciliarSoloCombos(
            Dictionary<int, ComboBeneficio> beneficios,
            bool enEstaCaja,
            bool fallo)
        {
            // Purchases never get combos, and nothing can be planned before the detail table
            // exists.
            if (EsCompra || dtDetalle == null) return false;
            try
            {
                var candidatas = new List<DataRow>();
                var entrada = new List<LineaCombo>();
                foreach (DataRow r in dtDetalle.Rows)
                {
                    // Deleted rows, rows without an article, gift rows, package rows and
                    // non-positive article ids never reach the planner.
                    if (r.RowState == DataRowState.Deleted) continue;
                    if (r["ArticuloId"] == DBNull.Value) continue;
                    if (EsRegaloDeFila(r)) continue;
                    if (IdPaqueteDeFila(r) > 0) continue;
                    int idArt = Convert.ToInt32(r["ArticuloId"]);
                    if (idArt <= 0) continue;
                    int idHecho = IdComboDeFila(r);
                    bool puede = EsCandidataACombo(r, idArt);
                    // A row already in a combo is kept even when it no longer qualifies, with
                    // puede false, so the planner still sees it; rows that are neither in a combo
                    // nor eligible are dropped.
                    if (idHecho <= 0 && !puede) continue;
                    decimal cant = r["Cantidad"] == DBNull.Value
                        ? 0m : Convert.ToDecimal(r["Cantidad"]);
                    // candidatas.Count is read before the row is added, so the entry's index
                    // equals the row's position in candidatas, which the action loop looks up
                    // through ac.Indice.
                    entrada.Add(new LineaCombo(
                        candidatas.Count, idArt, cant, idHecho,
                        SePuedePartirPorCombo(r), puede));
                    candidatas.Add(r);
                }
                if (entrada.Count == 0) return false;

                // Converts the benefits into the planner's BeneficioLimite, keyed by the same
                // article id used to fetch them again when applying.
                var beneficiosLimite = beneficios.ToDictionary(kv => kv.Key,
                    kv => new BeneficioLimite(kv.Value.IdCombo, kv.Value.LimiteArticulos));
                IReadOnlyList<AccionCombo> acciones = ComboLimite.Planear(entrada, beneficiosLimite,
                    enEstaCaja, fallo);
                if (acciones.Count == 0) return false;

                // Detail refresh stays suspended until the method leaves this scope, so every
                // action is applied before the grid refreshes.
                using var pausa = SuspenderRefrescoDetalle();
                foreach (AccionCombo ac in acciones)
                {
                    // Split rows are inserted into dtDetalle, not into candidatas, so the indices
                    // stay valid; a row that was deleted or detached in the meantime is skipped.
                    DataRow fila = candidatas[ac.Indice];
                    if (fila.RowState == DataRowState.Deleted
                        || fila.RowState == DataRowState.Detached) continue;
                    int idArt = Convert.ToInt32(fila["ArticuloId"]);
                    AppLogger.Debug($"[VentasFrm.Combos] artículo {idArt}, combo {ac.IdCombo}: {ac.Motivo}");
                    switch (ac.Tipo)
                    {
                        case TipoAccionCombo.Soltar:
                            SoltarComboDeFila(fila, idArt);
                            break;
                        case TipoAccionCombo.Aplicar:
                            // Apply and Split need the article's benefit; without it the action is
                            // skipped silently, while Release needs none.
                            if (!beneficios.TryGetValue(idArt, out ComboBeneficio bAplicar)) break;
                            AplicarComboARow(fila, bAplicar);
                            break;
                        case TipoAccionCombo.Partir:
                            if (!beneficios.TryGetValue(idArt, out ComboBeneficio bPartir)) break;
                            PartirPartidaPorCombo(fila, idArt, ac, bPartir);
                            break;
                    }
                }
                // Returns true whenever the planner produced actions, even if every action was
                // skipped.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as no change, but edits already made to
                // earlier rows stay in place.
                AppLogger.Debug("[VentasFrm.ReconciliarCombos] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Suelta el combo y restaura la promoción si la partida la aportaba.
        /// </summary>
        private void SoltarComboDeFila(DataRow fila, int idArticulo)
        {
            // Does nothing for a row outside a combo. Otherwise it removes the mark, zeroes the
            // row's own discount, reprices at the level and then reapplies the automatic promotion
            // on the repriced row.
            if (IdComboDeFila(fila) <= 0) return;
            QuitarMarcaCombo(fila);
            fila["DescPropioLinea"] = 0m;
            RepreciarPartidaAlNivel(fila, idArticulo);
            ReaplicarPromocionAutomatica(fila, idArticulo);
        }

        /// <summary>
        /// Suelta el combo sin volver a decidirlo.
        /// </summary>
        private bool SacarDelComboPorDecisionPropia(DataRow fila, int idArticulo)
        {
            // Unlike SoltarComboDeFila, this keeps DescPropioLinea and does not reapply the
            // promotion; the result tells whether a mark was removed.
            if (IdComboDeFila(fila) <= 0) return false;
            QuitarMarcaCombo(fila);
            RepreciarPartidaAlNivel(fila, idArticulo);
            return true;
        }

        /// <summary>
        /// Deja suelta la partida para que la reconciliación vuelva a decidir.
        /// </summary>
        private static bool DejarParaVolverADecidirCombo(DataRow fila)
        {
            // Clears the mark and the own discount but does not reprice, so pricing is left to the
            // next reconciliation.
            if (IdComboDeFila(fila) <= 0) return false;
            QuitarMarcaCombo(fila);
            fila["DescPropioLinea"] = 0m;
            return true;
        }

        /// <summary>
        /// Promoción por cantidad apenas una línea pierde el combo.
        /// </summary>
        private void ReaplicarPromocionSiPerdioCombo(DataRow fila, int idArticulo,
            bool traiaCombo)
        {
            // Acts only when the row had a combo before the change and is still in the table.
            if (!traiaCombo || fila.RowState == DataRowState.Deleted
                || fila.RowState == DataRowState.Detached) return;
            if (IdComboDeFila(fila) > 0) return; // seguía dentro de otro combo
            ReaplicarPromocionAutomatica(fila, idArticulo);
        }

        /// <summary>
        /// Parte una línea entre unidades con combo y sin combo.
        /// </summary>
        private void PartirPartidaPorCombo(DataRow fila, int idArticulo,
            AccionCombo accion, ComboBeneficio combo)
        {
            // Cloning ItemArray copies every column, including the combo mark, into the new row,
            // which is inserted directly below the original.
            var dup = dtDetalle.NewRow();
            dup.ItemArray = (object[])fila.ItemArray.Clone();
            dtDetalle.Rows.InsertAt(dup, dtDetalle.Rows.IndexOf(fila) + 1);
            // Example: 5 units with ConCombo 3 and SinCombo 2 leave the original at 3 units with
            // the combo and the copy at 2 units released. Quantities are set before the combo is
            // applied, so the benefit is computed on the reduced quantity.
            fila["Cantidad"] = accion.ConCombo;
            dup["Cantidad"] = accion.SinCombo;
            // The copy carries the original's combo mark, so SoltarComboDeFila sees a combo and
            // fully releases and reprices it.
            SoltarComboDeFila(dup, idArticulo);
            AplicarComboARow(fila, combo);
        }

        /// <summary>
        /// Resuelve el precio que deja el nivel de oferta.
        /// </summary>
        private bool ResolverBeneficioCombo(ComboBeneficio combo, int idArticulo,
            decimal cantidad, decimal precioActual,
            out decimal precio, out decimal descuentoPct)
        {
            // Defaults to the current price with no percentage, which is what the caller keeps
            // when the method returns false.
            precio = precioActual;
            descuentoPct = 0m;
            switch (combo.Tipo)
            {
                // Level type: the level comes from the combo value. When the level is not
                // positive, a level price of 0 is passed to ComboNivel.Resolver, and a rejected
                // result is logged with its reason and returns false.
                case 'N':
                    int nivel = ComboNivel.NivelDeValor(combo.Valor);
                    decimal precioDelNivel = nivel > 0
                        ? PrecioDeNivelParaOferta(idArticulo, cantidad, nivel) : 0m;
                    ResultadoComboNivel dec = ComboNivel.Resolver(
                        precioActual, nivel, precioDelNivel);
                    if (!dec.Aplica)
                    {
                        AppLogger.Debug($"[VentasFrm.ComboNivel] combo {combo.IdCombo}, artículo {idArticulo}: {dec.Motivo}");
                        return false;
                    }
                    precio = dec.Precio;
                    return true;
                // Fixed-price type: the combo value becomes the unit price.
                case 'P':
                    precio = combo.Valor;
                    return true;
                // Any other type character treats the combo value as a discount percentage and
                // leaves the price unchanged.
                default:
                    descuentoPct = combo.Valor;
                    return true;
            }
        }

        /// <summary>
        /// Pregunta si la cotización es de contado o crédito durante la impresión.
        /// </summary>
        private bool PreguntarCondicionCotizacion(bool esSuspension)
        {
            // The condition is reset on every call so that a previous quote's answer is never
            // carried over. Suspensions skip the question, and the method returns true on every
            // path.
            _condicionCotizacion = CondicionCotizacion.SinCapturar;
            if (esSuspension) return true;

            bool pregunta;
            try
            {
                pregunta = EsVerdaderoCondicion(
                    new ConfigService().Get(ClavePreguntaCondicion));
            }
            catch (Exception ex)
            {
                // If the switch cannot be read, printing continues without asking.
                AppLogger.Debug("[CondicionCotizacion] " + ex.Message);
                return true; // ante la duda, se imprime sin la pregunta
            }
            if (!pregunta) return true;

            using var dlg = new XtraForm
            {
                Text = "Condición de pago",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(420, 150)
            };
            var lbl = new LabelControl
            {
                Text = "¿Con qué condición se le está cotizando al cliente?",
                Location = new Point(16, 18),
                AutoSizeMode = LabelAutoSizeMode.Horizontal,
                Size = new Size(388, 20)
            };
            var btnContado = new SimpleButton
            {
                Text = "&Contado",
                Location = new Point(16, 56),
                Size = new Size(120, 34),
                DialogResult = DialogResult.Yes
            };
            var btnCredito = new SimpleButton
            {
                Text = "C&rédito",
                Location = new Point(148, 56),
                Size = new Size(120, 34),
                DialogResult = DialogResult.No
            };
            var btnOmitir = new SimpleButton
            {
                Text = "&Sin especificar",
                Location = new Point(280, 56),
                Size = new Size(124, 34),
                DialogResult = DialogResult.Cancel
            };
            var nota = new LabelControl
            {
                Text = "A crédito, el papel imprime el plazo pactado con el cliente.",
                Location = new Point(16, 104),
                AutoSizeMode = LabelAutoSizeMode.Horizontal,
                Size = new Size(388, 20)
            };
            dlg.Controls.AddRange(new Control[]
            {
                lbl, btnContado, btnCredito, btnOmitir, nota
            });
            // Enter picks Contado.
            dlg.AcceptButton = btnContado;

            var resp = dlg.ShowDialog(this);
            // Yes maps to Contado and No to Credito; Cancel or closing the window leaves
            // SinCapturar.
            _condicionCotizacion = resp == DialogResult.Yes
                ? CondicionCotizacion.Contado
                : resp == DialogResult.No
                    ? CondicionCotizacion.Credito
                    : CondicionCotizacion.SinCapturar;

            // The result is used only for its notice, which is shown only when non-empty; the
            // stored condition is the user's choice.
            var dictamen = CondicionPagoCotizacion.Resolver(_condicionCotizacion,
                DiasCreditoDelClienteActual(), ClienteIdentificadoParaCondicion());
            if (dictamen.Aviso.Length > 0)
            {
                XtraMessageBox.Show(dictamen.Aviso, "Condición de pago",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }

        /// <summary>
        /// Lee el plazo del cliente para previsualizar la condición.
        /// </summary>
        private int? DiasCreditoDelClienteActual()
        {
            try
            {
                int id = _clienteIdSeleccionado;
                // Returns null when no client is selected or when the lookup fails; otherwise it
                // returns the days resolved for the client, with the register's global default
                // passed in.
                return id <= 0 ? null
                    : (int?)Cobranza.DiasCreditoRepo.Resolver(id, Cobranza.DiasCreditoRepo.GlobalDeLaCaja()).Dias;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CondicionCotizacion] plazo: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Dice si hay un cliente concreto.
        /// </summary>
        private bool ClienteIdentificadoParaCondicion()
        {
            try
            {
                // Any failure counts as a client that is not identified.
                return !Clientes.ClienteMostrador.EsAnonimo(_clienteIdSeleccionado);
            }
            catch { return false; }
        }

        private static bool EsVerdaderoCondicion(string v)
        {
            // Null becomes empty. Only TRUE, SI (in any case) and 1 count as true; unlike the POS_
            // readers below, YES does not.
            var s = (v ?? string.Empty).Trim();
            return s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || s == "1" || s.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Arma el fragmento SQL entre la operación y la columna omitible.
        /// </summary>
        private (string colPre, string valPre, string cond) FragmentoCondicionCotizacion(
            SqlTransaction trx)
        {
            // Returns a column fragment, a value fragment and the parameter value, each fragment
            // starting with a comma so it can be appended to existing lists. Example: a stored
            // code with the column present gives (", CondicionPago", ", @CondicionPago", code).
            // Without a code or column, the empty strings and null leave the statement without
            // @CondicionPago.
            string codigo = CondicionPagoCotizacion.Guardar(_condicionCotizacion);
            if (codigo == null || !ColumnaExisteCotizaciones(trx, "CondicionPago"))
            {
                return (string.Empty, string.Empty, null);
            }
            return (", CondicionPago", ", @CondicionPago", codigo);
        }

        /// <summary>
        /// Dice si la pantalla es Nueva Cotización.
        /// </summary>
        private bool EsPantallaDeCotizacion =>
            string.Equals((SerieFolio ?? string.Empty).Trim(), "TC",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Dice si el CRM está encendido en este equipo.
        /// </summary>
        private static bool CrmEncendido()
        {
            // A failure to read the module setting counts as CRM off.
            try { return ModulosConfig.UsaCrm; }
            catch (Exception ex)
            {
                AppLogger.Debug("[CRM] ¿encendido?: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Pregunta el destino de la cotización CRM.
        /// </summary>
        private bool ResolverDestinoCrmCotizacion(bool esSuspension)
        {
            // Both fields are reset on every call. Returning true means saving continues.
            _crmDestino = null;
            _crmRecotiza = false;
            // Only the quote screen, outside purchases and suspensions and with CRM on, goes on to
            // the decision.
            if (EsCompra || !EsPantallaDeCotizacion || esSuspension) return true;
            if (!CrmEncendido()) return true;

            Crm.DestinoCotizacionCrm origen = null;
            try
            {
                // A failed lookup of the loaded quote's origin is logged and treated as having no
                // origin.
                if (EsOrigenCotizacionCargada(out int idOrigen))
                {
                    origen = Crm.CrmService.DestinoDeCotizacion(idOrigen);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CRM] liga de la cotización cargada: " + ex.Message);
            }

            bool clienteAcumula = PuntosCalculo.ClienteAcumula(
                _clienteIdSeleccionado, ClientePredeterminadoCfg(), txtClienteNombre?.Text ?? string.Empty, true);

            // The first two arguments are always true here.
            var accion = Core.Crm.CotizacionCrm.Decidir(
                true,
                true,
                esSuspension,
                clienteAcumula,
                origen != null);

            if (accion == Core.Crm.CotizacionCrm.Accion.PreguntarDestino)
            {
                // Users who are neither admin nor holders of FUNC_CRM_PROSPECTOS save without a
                // CRM link and are not asked.
                if (!IxriZo.Security.RoleGuard.EsAdmin()
                    && !IxriZo.Security.RoleGuard.HasPermission("FUNC_CRM_PROSPECTOS"))
                {
                    return true;
                }
                using var dlg = new Crm.FrmCrmDestinoCotizacion();
                // Cancelling the destination dialog is the only path that returns false.
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                _crmDestino = dlg.Destino;
                return true;
            }
            // Keeping the opportunity reuses the loaded quote's origin as the destination and
            // takes the requote flag from ForzarNueva.
            if (accion == Core.Crm.CotizacionCrm.Accion.ConservarOportunidad)
            {
                _crmDestino = origen;
                _crmRecotiza = Core.Crm.CotizacionCrm.ForzarNueva(true);
            }
            return true;
        }

        /// <summary>
        /// Dice si la cotización recién guardada debe partir el destino previo.
        /// </summary>
        private bool CotizacionDeCrmSeRecotiza() => _crmRecotiza;

        /// <summary>
        /// Liga la cotización recién guardada con su prospecto.
        /// </summary>
        private void LigarCotizacionCrmEnTx(SqlTransaction trx, int idCotizacion,
            string folio, decimal total)
        {
            // Without a destination there is nothing to link. The link uses the save's own
            // connection and transaction, so it succeeds or fails with the save.
            if (_crmDestino == null) return;
            // A requote is linked under the system context; otherwise the current user's context
            // is used.
            var ctx = _crmRecotiza
                ? Crm.CrmService.Sistema()
                : Crm.CrmContexto.Actual();
            Crm.CrmService.LigarCotizacionEnTx(trx.Connection, trx, idCotizacion,
                folio, total, _crmDestino, ctx);
        }

        /// <summary>
        /// Mensaje CRM posterior al guardado de cotización.
        /// </summary>
        private string TextoCrmTrasGuardar()
        {
            // Clears _crmDestino and _crmRecotiza after building the text, so it must run after
            // LigarCotizacionCrmEnTx. The two leading newlines let the text be appended to another
            // message.
            if (_crmDestino == null) return string.Empty;
            string txt = _crmRecotiza
                ? $"{Environment.NewLine}{Environment.NewLine}Se guardó como cotización NUEVA para la " +
                  $"oportunidad de «{_crmDestino.NombreProspecto}»: la anterior se conserva como historia de " +
                  "lo que se le ofreció."
                : $"{Environment.NewLine}{Environment.NewLine}Quedó ligada al prospecto " +
                  $"«{_crmDestino.NombreProspecto}» y su oportunidad avanzó en el embudo.";
            _crmDestino = null;
            _crmRecotiza = false;
            return txt;
        }

        /// <summary>
        /// Al cargar una cotización de un prospecto a la venta, pregunta si se
        /// convierte en cliente antes de cobrársela al público general.
        /// </summary>
        private void OfrecerConvertirProspectoDeCotizacion(int idCotizacion)
        {
            // Runs only on sale screens, not on the quote or purchase screens, and only with CRM
            // on.
            if (EsCompra || EsPantallaDeCotizacion || !CrmEncendido()) return;
            Crm.ProspectoDeCotizacion p;
            try
            {
                p = Crm.CrmService.ProspectoParaImprimir(idCotizacion);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[CRM] prospecto de la cotización a vender: " + ex.Message);
                return;
            }
            // A null result means the quote has no pending prospect, so the sale continues
            // unchanged.
            if (p == null) return;

            // Without the permission the user is only told about the prospect; nothing is
            // converted.
            if (!RoleGuard.EsAdmin() && !RoleGuard.HasPermission("FUNC_CRM_PROSPECTOS"))
            {
                XtraMessageBox.Show(this,
                    "Esta cotización es del prospecto «" + p.NombreComercial + "», que todavía no es " +
                    "cliente. La venta saldrá a nombre del público en general y su oportunidad no se " +
                    "marcará ganada. Para ponerla a su nombre, pida a quien lleva los prospectos que " +
                    "lo convierta en cliente.",
                    "Cotización de un prospecto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var resp = XtraMessageBox.Show(this,
                "Esta cotización es del prospecto «" + p.NombreComercial + "», que todavía no es cliente.\n\n" +
                "¿Lo da de alta como cliente para que la venta quede a su nombre?\n\n" +
                "Sí = abre el alta con sus datos ya llenos.\n" +
                "No = la venta sale a nombre del público en general y su oportunidad no se marca ganada.",
                "Cotización de un prospecto", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (resp != DialogResult.Yes) return;

            using var frm = new Clientes.AltaRapidaClienteFrm();
            frm.Prellenar(new Clientes.AltaRapidaClienteFrm.DatosPrellenado(
                p.NombreComercial, p.RazonSocial, p.Rfc, p.Telefono, p.Correo,
                p.CodigoPostal, p.Colonia, p.Municipio, p.Estado));
            // Cancelling the client form, or getting no client id, leaves the sale as it was.
            if (frm.ShowDialog(this) != DialogResult.OK || frm.ClienteId <= 0) return;

            try
            {
                // Links the prospect to the new client and logs how many quotes moved to it.
                int ligadas = Crm.CrmService.LigarCliente(p.IdProspecto, frm.ClienteId,
                    Crm.CrmContexto.Actual());
                AppLogger.Info($"[CRM] prospecto {p.IdProspecto} convertido al vender la " +
                    $"cotización {idCotizacion}; {ligadas} cotización(es) pasaron al cliente");
            }
            catch (Exception ex)
            {
                // At this point the client already exists but is not linked; the error is recorded
                // and the user is warned.
                Diagnostico.ErroresUi.Registrar(
                    "FrmDocumentoVentaBase.OfrecerConvertirProspectoDeCotizacion", ex);
                XtraMessageBox.Show(this,
                    "El cliente se dio de alta, pero no se pudo ligar al prospecto: " + ex.Message +
                    "\n\nLa venta sale a nombre del público; lígelo después desde la ficha del " +
                    "prospecto (Convertir en cliente…).",
                    "Cotización de un prospecto", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Nivel que rige las promociones pactadas.
        /// </summary>
        private int NivelPrecioPromosEfectivo()
        {
            // A positive manual level always wins over the client's level.
            if (_nivelPrecioManual.HasValue && _nivelPrecioManual.Value > 0)
            {
                return _nivelPrecioManual.Value;
            }
            int idActual = _clienteIdSeleccionado;
            // The client level is fetched again only when the selected client changes. A
            // non-positive id is sent as null, and the result is raised to at least 1; any failure
            // also gives 1.
            if (idActual != _nivelClientePromoCacheId)
            {
                _nivelClientePromoCacheId = idActual;
                try
                {
                    _nivelClientePromoCacheVal = Math.Max(1,
                        _precioService.ObtenerNivelCliente(
                            idActual > 0 ? (int?)idActual : (int?)null));
                }
                catch
                {
                    _nivelClientePromoCacheVal = 1;
                }
            }
            return _nivelClientePromoCacheVal;
        }

        /// <summary>
        /// Fiscaliza una oferta o escala.
        /// </summary>
        private FiscalOferta FiscalOfertaDeArticulo(int idArticulo, decimal tasaIva)
        {
            // When the IEPS label is Cuota, its amount goes in FiscalOferta's third argument,
            // otherwise in the second, and the other slot is 0.
            var (etiquetaIeps, montoIeps) = ObtenerIepsLinea(idArticulo);
            bool esCuota = string.Equals(etiquetaIeps, "Cuota", StringComparison.OrdinalIgnoreCase);
            return new FiscalOferta(tasaIva,
                esCuota ? 0m : montoIeps,
                esCuota ? montoIeps : 0m,
                ArticuloPrecioIncluyeImpuesto(idArticulo));
        }

        /// <summary>
        /// Muestra o esconde los pagos.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual bool MostrarPagos
        {
            // Each assignment immediately reapplies payment visibility. The attributes keep the
            // property out of the designer and its serialization.
            get => _mostrarPagos;
            set { _mostrarPagos = value; AplicarVisibilidadPagos(); }
        }

        /// <summary>
        /// Lee si la precio manual está activa.
        /// </summary>
        private bool SolicitarPrecioManualHabilitado()
        {
            try
            {
                // Read on every call with no cache. Blank values and read failures give false;
                // TRUE, 1, SI and YES, in any case, give true.
                var v = _configService.Get("POS_SOLICITAR_PRECIO");
                if (string.IsNullOrWhiteSpace(v)) return false;
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lee si la cantidad manual está activa.
        /// </summary>
        private bool SolicitarCantidadManualHabilitado()
        {
            try
            {
                // Same parsing as the manual price switch, applied to its own key.
                var v = _configService.Get("POS_SOLICITAR_CANTIDAD");
                if (string.IsNullOrWhiteSpace(v)) return false;
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lee si cada captura abre una línea nueva.
        /// </summary>
        private bool UnaFilaPorPartidaHabilitado()
        {
            try
            {
                // One row per entry is honoured only while manual quantity is on; otherwise the
                // own key is not read.
                if (!SolicitarCantidadManualHabilitado()) return false;
                var v = _configService.Get("POS_UNA_FILA_POR_PARTIDA");
                if (string.IsNullOrWhiteSpace(v)) return false;
                return string.Equals(v, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Lee si el precio captado cuenta como descuento.
        /// </summary>
        private bool PrecioComoDescuentoHabilitado()
        {
            // The first result is cached for the form's lifetime, including the false kept after a
            // read failure; a null value compares unequal and gives false.
            if (_precioComoDescuentoCache.HasValue) return _precioComoDescuentoCache.Value;
            bool v = false;
            try
            {
                var raw = _configService.Get("POS_PRECIO_COMO_DESCUENTO");
                v = string.Equals(raw, "TRUE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(raw, "SI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(raw, "YES", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.PrecioComoDescuento] " + ex.Message);
            }
            _precioComoDescuentoCache = v;
            return v;
        }

        /// <summary>
        /// Precio de lista del artículo.
        /// </summary>
        private decimal PrecioListaReferencia(int idArticulo)
        {
            // Non-positive ids return 0 without caching. Otherwise the price at level 1 for
            // quantity 1 with no client is cached per article, and a failure caches 0 so it is not
            // retried.
            if (idArticulo <= 0) return 0m;
            if (_precioListaCache.TryGetValue(idArticulo, out var cacheado)) return cacheado;
            decimal lista;
            try { lista = _precioService.ObtenerPrecio(idArticulo, null, Program.IdCaja, Program.IdTienda, 1m, 1); }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.PrecioLista] " + ex.Message);
                lista = 0m;
            }
            _precioListaCache[idArticulo] = lista;
            return lista;
        }

        /// <summary>
        /// Dice si la partida acepta la conversión.
        /// </summary>
        private static bool AdmitePrecioComoDescuento(DataRow r)
        {
            // Manual prices, rows in a combo and rows with a target amount cannot take the
            // conversion.
            if (PrecioManualDe(r)) return false;
            if (r.Table.Columns.Contains("ComboId")
                && r["ComboId"] != DBNull.Value
                && Convert.ToInt32(r["ComboId"]) > 0) return false;
            if (r.Table.Columns.Contains("MontoObjetivo")
                && r["MontoObjetivo"] != DBNull.Value) return false;
            return true;
        }

        /// <summary>
        /// Deja el precio final visible y respaldado.
        /// </summary>
        private static void FijarPrecioPartida(DataRow row, decimal precioEfectivo)
        {
            // Writing both columns lets PrecioEfectivoDe read the same value back.
            row["PrecioUnitario"] = precioEfectivo;
            if (row.Table.Columns.Contains("PrecioEfectivoLinea"))
            {
                row["PrecioEfectivoLinea"] = precioEfectivo;
            }
        }

        /// <summary>
        /// Precio de la oferta en otro nivel.
        /// </summary>
        private decimal PrecioDeNivelParaOferta(int idArticulo, decimal cantidad, int nivel)
        {
            // A non-positive quantity is priced as 1, the selected client is passed when there is
            // one, and any failure gives 0, which ResolverBeneficioCombo hands to
            // ComboNivel.Resolver.
            if (idArticulo <= 0 || nivel <= 0) return 0m;
            try
            {
                return _precioService.ObtenerPrecio(
                    idArticulo,
                    _clienteIdSeleccionado > 0 ? (int?)_clienteIdSeleccionado : null,
                    Program.IdCaja,
                    Program.IdTienda,
                    cantidad > 0m ? cantidad : 1m,
                    nivel);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[VentasFrm.PrecioDeNivelParaOferta] " + ex.Message);
                return 0m;
            }
        }

        private static decimal PrecioEfectivoDe(DataRow row)
        {
            // PrecioEfectivoLinea is used only when it is positive; otherwise PrecioUnitario is
            // used, with null as 0. Example: an effective price of 0 and a unit price of 12.5 give
            // 12.5.
            if (row.Table.Columns.Contains("PrecioEfectivoLinea")
                && row["PrecioEfectivoLinea"] != DBNull.Value)
            {
                decimal v = Convert.ToDecimal(row["PrecioEfectivoLinea"]);
                if (v > 0m) return v;
            }
            return row["PrecioUnitario"] != DBNull.Value
                ? Convert.ToDecimal(row["PrecioUnitario"]) : 0m;
        }

        /// <summary>
        /// A single ConfigService is created on first use and kept in _cfg.
        /// </summary>
        private ConfigService _configService => _cfg ??= new ConfigService();
        /// <summary>
        /// EsPantallaDeCotizacion compares this series, trimmed and case-insensitively, against TC.
        /// </summary>
        protected virtual string SerieFolio => "TV";
        /// <summary>
        /// Pantalla de compra común.
        /// </summary>
        protected virtual bool EsCompra => false;
        protected virtual string PermisoParaAbrir => "FUNC_VENTA_NUEVA";
        protected virtual string NombreParaPermiso => "Punto de venta";
        /// <summary>
        /// La forma cobra y exige caja.
        /// </summary>
        protected virtual bool ExigeCajaAbierta => MostrarPagos;
    }
}
