/*
 * Handles the sale form's checks before charging: prescriptions for pharmacy items, the customer's
 * credit surcharge on list prices, bank references on payments, and the lock and warnings around
 * charging without taxes. At checkout, AsegurarRecetasDelTicket walks the detail table. It drops
 * exemptions the customer no longer has, grants new ones, asks for a prescription where one is
 * missing, and writes the result into the row. RevisarSurtidoDeRecetas then previews dispensing
 * against the database. The tax combo shares the _tasaPorCodigo flag with its changing handler, so
 * code-driven changes skip the permission prompt. ApagarImpuestosPorRegla and
 * AplicarAvisoSinImpuestos keep the original control state once and restore it later.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;

using Microsoft.Data.SqlClient;

using IxriZo.Actualizacion;
using IxriZo.Articulos;
using IxriZo.Cajas;
using IxriZo.Configuracion;
using IxriZo.Core.Farmacia;
using IxriZo.Core.Fiscal;
using IxriZo.Core.Ventas;
using IxriZo.Farmacia;
using IxriZo.Helpers;
using IxriZo.Recargas;
using IxriZo.Security;
using IxriZo.Ventas;

using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo;

public partial class FrmDocumentoVentaBase : XtraForm, IAvisoRecargas, IDocumentoEnCurso {
    /// <summary>
    /// Returns null when the column is absent, holds DBNull, or cannot be converted. A text value
    /// that is not a number gives null instead of an exception.
    /// </summary>
    private static decimal? LeerDecimalDeFila(DataRow fila, string columna) {
        if (!fila.Table.Columns.Contains(columna) || fila[columna] == DBNull.Value)
            return null;
        try { return Convert.ToDecimal(fila[columna]); }
        catch { return null; }
    }

    /// <summary>
    /// Gives the customer's fixed surcharge, or 0. A non-positive id returns 0 without opening a
    /// connection. Any exception is logged at debug level and also gives 0, so a failure means no
    /// surcharge.
    /// </summary>
    private static decimal LeerRecargoCliente(int idCliente) {
        if (idCliente <= 0) return 0m;
        try {
            using var cn = SqlConnectionFactory.OpenNew(nameof(LeerRecargoCliente));
            // COMPAT: primero verificar columna.
            using (var cmdCol = new SqlCommand(
                @"SELECT CASE WHEN COL_LENGTH('dbo.Clientes','RecargoFijo') IS NULL THEN 0 ELSE 1 END", cn)) {
                // A null scalar is treated as 0. Only an exact 1, meaning the RecargoFijo column
                // exists, lets the query go on; older schemas get 0 instead of a SQL error.
                int existe = Convert.ToInt32(cmdCol.ExecuteScalar() ?? 0);
                if (existe != 1) return 0m;
            }
            using var cmd = new SqlCommand(
                @"SELECT RecargoFijo FROM dbo.Clientes WHERE IdCliente = @id", cn);
            cmd.Parameters.AddWithValue("@id", idCliente);
            object? r = cmd.ExecuteScalar();
            // No matching customer (null) or a DBNull value both give 0. Any other value goes
            // through RecargoCliente.Normalizar before it is returned.
            return r is null || r == DBNull.Value
                ? 0m
                : RecargoCliente.Normalizar(Convert.ToDecimal(r));
        } catch (Exception ex) {
            AppLogger.Debug("[VentasFrm.LeerRecargoCliente] "+ex.Message);
            return 0m;
        }
    }

    // Recargo por crédito del cliente sobre el precio de lista, topado por el
    // precio máximo del artículo.
    private decimal ConRecargoDelCliente(int idArticulo, decimal precioLista) {
        // Called first, before the guard below reads _recargoCliente.
        AsegurarDatosComercialesCliente();
        // The list price comes back unchanged when there is no surcharge, the price is not
        // positive, or the article id is invalid. For example, a price of 0 stays 0.
        if (_recargoCliente <= 0m || precioLista <= 0m || idArticulo <= 0)
            return precioLista;
        try {
            ArticuloSnapshot art = ArticuloCache.Obtener(idArticulo);
            // A null snapshot passes no price cap. The last argument is true when the customer has
            // any convenio entry or a positive general convenio; a null general convenio counts as
            // 0.
            PrecioConRecargo r = RecargoCliente.Aplicar(precioLista, _recargoCliente, art?.PrecioMaximo, false, _convenioCliente.Count > 0 || _convenioGeneral.GetValueOrDefault() > 0m);
            return r.PrecioUnitario;
        } catch (Exception ex) {
            AppLogger.Debug("[VentasFrm.ConRecargoDelCliente] "+ex.Message);
            return precioLista;
        }
    }

    /// <summary>
    /// True only when the item asks for a prescription and the pharmacy module is on.
    /// </summary>
    private static bool PideRecetaEnEstaCaja(bool pideLaFicha)
    {
        return pideLaFicha && ModulosConfig.ManejaFarmacia;
    }

    /// <summary>
    /// Purchases are excluded first. The document must also classify as a sale by its series and
    /// folio before prescriptions are demanded.
    /// </summary>
    private bool DocumentoSurteReceta()
        => !EsCompra
        && ExistenciaDocumento.Clasificar(SerieFolio, EsCompra)
               == TipoDocumentoVenta.Venta;

    /// <summary>
    /// Returns true, with the reason in motivo, only when the customer is exempt; otherwise motivo
    /// stays empty. A missing schema and any exception both give false, so a failure leads to
    /// asking for the prescription.
    /// </summary>
    private bool RecetaExentaPorCliente(int idArticulo, out string motivo)
    {
        motivo = string.Empty;
        try
        {
            // Sin el esquema de exención en esta base, el derecho no existe.
            if (!ExencionRecetaService.EsquemaDisponible()) return false;

            // The first argument is always true. The displayed name is null when the text box does
            // not exist.
            VeredictoReceta v = ExencionRecetaCliente.Evaluar(
                true,
                ExencionRecetaService.EsControlado(idArticulo),
                _clienteIdSeleccionado,
                ClientePredeterminadoCfg(),
                txtClienteNombre?.Text,
                TipoClienteDelDocumento,
                ExencionRecetaService.TiposExentos());

            if (!v.Exento) return false;
            motivo = v.Motivo;
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[EXENCION] " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Opens FrmRecetaPos modally and returns null for any result other than OK. The prescriptions
    /// from the ticket's other rows are offered so one can be reused; the row being edited is left
    /// out.
    /// </summary>
    private RecetaDePartida? PedirReceta(int idArticulo, decimal cantidad, string descripcion, DataRow renglonPropio)
    {
        using var frm = new FrmRecetaPos(idArticulo, cantidad, descripcion)
        {
            RecetasDelTicket = RecetasCapturadasEnTicket(renglonPropio)
        };

        // The title changes only when there is a non-blank description.
        if (!string.IsNullOrWhiteSpace(descripcion))
            frm.Text = "Receta de «" + descripcion.Trim() + "» (COFEPRIS)";

        if (frm.ShowDialog(this) != DialogResult.OK)
            return null;

        // The patient's sex is stored as its string form.
        return new RecetaDePartida(frm.FolioReceta, frm.NombreMedico, frm.CedulaMedico, frm.ClinicaMedico,
            frm.IdMedico, frm.IdTipoReceta, frm.NombrePaciente, frm.DomicilioPaciente,
            frm.EdadPaciente, frm.SexoPaciente.ToString(), frm.Indicaciones, frm.Observaciones,
            frm.FechaEmision, frm.CantidadRecetada, frm.DiasTratamiento);
    }

    // Recetas ya capturadas en otras partidas del ticket, para ofrecerlas de nuevo.
    private IReadOnlyList<RecetaEnTicket> RecetasCapturadasEnTicket(DataRow excluir)
    {
        var recetas = new List<RecetaEnTicket>();
        // Without an IdMedicoPos column no row can carry a prescription, so the list comes back
        // empty.
        if (dtDetalle == null || !dtDetalle.Columns.Contains("IdMedicoPos"))
            return recetas;

        foreach (DataRow row in dtDetalle.Rows)
        {
            // Deleted rows are skipped because their current values cannot be read. The excluded
            // row is skipped so it is not offered to itself.
            if (row.RowState == DataRowState.Deleted || ReferenceEquals(row, excluir)) continue;

            int idMedico = RxEntero(row, "IdMedicoPos");
            // Only rows with a positive doctor id count as having a prescription captured.
            if (idMedico <= 0) continue;

            recetas.Add(new RecetaEnTicket(
                RxTexto(row, "RecetaNumero"),
                idMedico,
                RxEntero(row, "IdTipoRecetaPos"),
                RxFecha(row, "RecetaFechaEmisionPos"),
                RxTexto(row, "NombrePacientePos"),
                RxEnteroNull(row, "EdadPacientePos"),
                RxTexto(row, "SexoPacientePos"),
                RxTexto(row, "DomicilioPacientePos"),
                RxEntero(row, "ArticuloId"),
                RxDecimal(row, "Cantidad"),
                RxDecimalNull(row, "RecetaCantidadRecetadaPos"),
                RxEnteroNull(row, "RecetaDiasTratamientoPos")));
        }
        return recetas;
    }

    /// <summary>
    /// Writes every prescription column in one pass. A null receta clears the row: texts become
    /// empty, ids 0, nullable fields DBNull, and sex "M". Unlike the Rx readers, this needs all
    /// these columns to exist, because the DataRow indexer throws for an unknown column.
    /// </summary>
    private void EscribirRecetaEnFila(DataRow row, bool requiere, bool exenta,
        string motivoExencion, RecetaDePartida? receta)
    {
        row["RequiereReceta"]    = requiere;
        row["RecetaExenta"]      = exenta;
        row["RecetaExentaMotivo"] = motivoExencion ?? string.Empty;
        row["RecetaNumero"]      = receta?.Folio       ?? string.Empty;
        row["RecetaMedico"]      = receta?.Medico      ?? string.Empty;
        row["RecetaCedula"]      = receta?.Cedula      ?? string.Empty;
        row["RecetaInstitucion"] = receta?.Institucion ?? string.Empty;
        row["IdMedicoPos"]       = receta?.IdMedico ?? 0;
        row["IdTipoRecetaPos"]   = receta?.IdTipoReceta ?? 0;
        row["NombrePacientePos"] = receta?.Paciente ?? string.Empty;
        row["DomicilioPacientePos"] = receta?.Domicilio ?? string.Empty;
        row["EdadPacientePos"]   = (object?)receta?.Edad ?? DBNull.Value;
        row["SexoPacientePos"]   = receta?.Sexo ?? "M";
        row["IndicacionesPos"]   = receta?.Indicaciones ?? string.Empty;
        row["ObservacionesRecetaPos"] = receta?.Observaciones ?? string.Empty;
        // Only the date part of the issue date is kept.
        row["RecetaFechaEmisionPos"]  = receta == null ? (object)DBNull.Value : receta.FechaEmision.Date;
        row["RecetaCantidadRecetadaPos"] = (object?)receta?.CantidadRecetada ?? DBNull.Value;
        row["RecetaDiasTratamientoPos"]  = (object?)receta?.DiasTratamiento ?? DBNull.Value;
    }

    /// <summary>
    /// False for purchases, invalid ids, or when the pharmacy module is off.
    /// </summary>
    private bool RequiereRecetaAlCargar(int idArticulo)
    {
        if (EsCompra || idArticulo <= 0 || !ModulosConfig.ManejaFarmacia) return false;
        try { return ArticuloCache.Obtener(idArticulo).RequiereReceta; }
        catch (Exception ex)
        {
            // No se encuentra el valor — mejor preguntar al cobrar
            // que dejar pasar.
            AppLogger.Warn($"[Receta] no se pudo leer si el artículo {idArticulo} pide receta; se pedirá al cobrar: {ex.Message}");
            // A failed lookup counts as requiring a prescription, so the question moves to
            // checkout.
            return true;
        }
    }

    /// <summary>
    /// Returns true when the ticket may be charged. Documents that are not sales, or that have no
    /// RequiereReceta column, pass at once. The loop works on a list copy of the rows.
    /// </summary>
    private bool AsegurarRecetasDelTicket()
    {
        if (!DocumentoSurteReceta() || dtDetalle == null || !dtDetalle.Columns.Contains("RequiereReceta"))
            return true;
        foreach (DataRow row in dtDetalle.Rows.Cast<DataRow>().ToList()) {
            if (row.RowState == DataRowState.Deleted) continue;
            int idArticulo = RxEntero(row, "ArticuloId");

            // Una partida marcada como exenta pierde la exención si el cliente
            // ya no tiene el derecho.
            bool exenta = RxBool(row, "RecetaExenta");
            bool requiere = RxBool(row, "RequiereReceta");
            // The exemption is checked again at every checkout. If it was lost, the row's
            // prescription data is cleared and the row is marked as needing a prescription.
            if (exenta && !RecetaExentaPorCliente(idArticulo, out _)) {
                EscribirRecetaEnFila(row, true, false, string.Empty, null);
                exenta = false;
                requiere = true;
            }

            // A row that needs a prescription but has no doctor id first tries the exemption, in
            // case the customer now qualifies. Only after that is the dialog shown.
            if (requiere && !exenta && RxEntero(row, "IdMedicoPos") <= 0) {
                if (RecetaExentaPorCliente(idArticulo, out string motivoExencion)) {
                    EscribirRecetaEnFila(row, false, true, motivoExencion, null);
                    continue;
                }

                RecetaDePartida? receta = PedirReceta(idArticulo, RxDecimal(row, "Cantidad"), RxTexto(row, "Descripcion"), renglonPropio: row);
                // Cancelling stops the loop at once. Rows filled earlier in this loop keep their
                // prescription.
                if (receta == null) return false; // canceló → no cobra
                EscribirRecetaEnFila(row, true, false, string.Empty, receta);
            }
        }
        // Reached only when every row has a prescription or an exemption.
        return RevisarSurtidoDeRecetas();
    }

    private bool RevisarSurtidoDeRecetas()
    {
        // Only live rows that need a prescription and have a doctor id matter. With none, no
        // connection is opened. dtDetalle is read without a null check, so this depends on the
        // caller's check.
        if (!dtDetalle.Rows.Cast<DataRow>().Any(r => r.RowState != DataRowState.Deleted
                && RxBool(r, "RequiereReceta") && RxEntero(r, "IdMedicoPos") > 0))
            return true; // nothing to revise

        IReadOnlyList<(string Folio, SurtidoReceta.Plan Plan)> planes;
        try
        {
            using var cn = SqlConnectionFactory.OpenNew(nameof(RevisarSurtidoDeRecetas));
            // Previewed with a null second argument and the current system time. Each result pairs
            // a prescription folio with its plan.
            planes = RecetasPosPersistence.Previsualizar(cn, null, dtDetalle, HorarioSistema.Ahora());
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is shown to the user and blocks the charge. Any other
            // exception is only logged and lets the charge go ahead.
            XtraMessageBox.Show(ex.Message, "Receta",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        catch (Exception ex)
        {
            // Si la propia previsualización falla, se deja constancia y se deja cobrar.
            AppLogger.Warn("[Receta] no se pudo revisar el surtido de las recetas antes de cobrar: " + ex.Message);
            return true;
        }

        // Any plan that is not allowed blocks the charge. Every reason is shown together: two
        // folios A and B give two blocks, "Receta A:" and "Receta B:", each followed by its reason
        // and separated by a blank line.
        var invalidos = planes.Where(p => !p.Plan.Permitido).ToList();
        if (invalidos.Count > 0)
        {
            XtraMessageBox.Show(
                string.Join("\n\n", invalidos.Select(p => "Receta " + p.Folio + ":\n" + p.Plan.Motivo)),
                "Receta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// The Rx readers share one rule: a missing column or DBNull gives the default (false, 0, null
    /// or empty). A value that cannot be converted still throws.
    /// </summary>
    private static bool RxBool(DataRow r, string c)
        => r.Table.Columns.Contains(c) && r[c] != DBNull.Value && Convert.ToBoolean(r[c]);

    private static int RxEntero(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value ? 0 : Convert.ToInt32(r[c]);

    private static int? RxEnteroNull(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value ? null : Convert.ToInt32(r[c]);

    private static decimal RxDecimal(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value ? 0m : Convert.ToDecimal(r[c]);

    private static decimal? RxDecimalNull(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value ? null : Convert.ToDecimal(r[c]);

    private static DateTime? RxFecha(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value ? null : Convert.ToDateTime(r[c]);

    /// <summary>
    /// Text is trimmed, so whitespace alone reads as an empty string.
    /// </summary>
    private static string RxTexto(DataRow r, string c)
        => !r.Table.Columns.Contains(c) || r[c] == DBNull.Value
            ? string.Empty
            : (r[c]?.ToString() ?? string.Empty).Trim();

    // Pide la referencia bancaria de un cobro cuya forma de pago la exige.
    private void ProcesarReferenciaPorSeleccion(int rowHandle) {
        // Returns silently for purchases, a handle outside the row range, no Autorizacion column,
        // a deleted row, no payment form, a form that needs no reference, or an amount that is not
        // positive. The handle is used directly as an index into dtPagos.Rows.
        if (EsCompra)
            return;
        if (rowHandle < 0 || rowHandle >= dtPagos.Rows.Count)
            return;
        if (!dtPagos.Columns.Contains("Autorizacion"))
            return;

        try {
            DataRow fila = dtPagos.Rows[rowHandle];
            if (fila.RowState == DataRowState.Deleted)
                return;
            if (fila["IdFormaPago"] == DBNull.Value)
                return;

            FormasPagoFlags.Flags forma = FormasPagoFlags.De(Convert.ToInt32(fila["IdFormaPago"]));
            if (forma == null || !forma.PideReferencia)
                return;

            decimal monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"]);
            if (monto <= 0m)
                return;

            string actual = fila["Autorizacion"] != DBNull.Value
                ? fila["Autorizacion"]?.ToString() ?? string.Empty
                : string.Empty;
            // No prompt appears when the current value already counts as captured.
            if (ReferenciaPago.Revisar(true, actual, forma.Nombre).Accion == AccionReferenciaPago.Capturada)
                return;

            // The box starts with the current value. Cancelling gives null, which is treated as an
            // empty string.
            string capturada = (XtraInputBox.Show(
                "Referencia del cobro con «" + forma.Nombre + "»:\r\n\r\nEs el folio con el que este cobro se casa contra el estado de cuenta del banco — el de la transferencia, el número del cheque, el del depósito. Se imprime en el ticket debajo de esa forma de pago.",
                "Referencia del cobro", actual) ?? string.Empty).Trim();

            VeredictoReferenciaPago veredicto = ReferenciaPago.Revisar(true, capturada, forma.Nombre);
            // Whatever the verdict gives is stored, and a message is shown only when the verdict
            // asks for one. Any exception in this method is logged at debug level.
            fila["Autorizacion"] = veredicto.Referencia;
            if (veredicto.Avisa)
                XtraMessageBox.Show(veredicto.Motivo, "Referencia del cobro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
            AppLogger.Debug("[VentasFrm.ProcesarReferenciaPorSeleccion] " + ex.Message);
        }
    }

    // Apagar los impuestos a mano pide autorización; la selección programática
    // (FijarTasaPorCodigo) no pasa por el candado.
    private void EngancharCandadoSinImpuestos() {
        cmbTasa.EditValueChanging += CmbTasa_EditValueChanging;
    }

    private void FijarTasaPorCodigo(int indice) {
        // Does nothing if the index is already selected. The flag makes CmbTasa_EditValueChanging
        // skip the permission check, and the finally block clears it even when the assignment
        // throws.
        if (cmbTasa == null || cmbTasa.SelectedIndex == indice)
            return;
        _tasaPorCodigo = true;
        try  { cmbTasa.SelectedIndex = indice; }
        finally { _tasaPorCodigo = false; }
    }

    // Apaga el combo de tasa por regla y recuerda su estado para restaurarlo
    // cuando la regla deja de aplicar.
    protected void ApagarImpuestosPorRegla(bool apagar) {
        if (cmbTasa == null)
            return;

        if (apagar) {
            // The ??= keeps the first snapshot. A repeated call to turn taxes off therefore cannot
            // overwrite the original state with the disabled one.
            _tasaAntesDeRegla ??= (cmbTasa.SelectedIndex, cmbTasa.Enabled, cmbTasa.Properties.ReadOnly);

            SeleccionarTasaInterruptor(false);
            cmbTasa.Enabled         = false;
            cmbTasa.Properties.ReadOnly = true;
        } else if (_tasaAntesDeRegla is var (indice, habilitado, soloLectura)) {
            _tasaAntesDeRegla = null;

            cmbTasa.Enabled         = habilitado;
            cmbTasa.Properties.ReadOnly = soloLectura;

            if (indice >= 0)
                FijarTasaPorCodigo(indice);
        }
    }

    protected bool ImpuestosDelDocumentoPrendidos() {
        return ImpuestosPrendidos();
    }

    private static bool EsTasaPositiva(object valor) {
        // Parses the value's text with invariant culture. "16" is positive; "0", null and
        // unreadable text are not.
        return decimal.TryParse(valor?.ToString()?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal n) && n > 0m;
    }

    private void CmbTasa_EditValueChanging(object sender, ChangingEventArgs e) {
        // Code-driven changes and purchases skip the check.
        if (_tasaPorCodigo || EsCompra)
            return; // la programática y las recompras no asientan nada.

        // Only a change from a positive rate to a non-positive one needs authorization.
        if (!EsTasaPositiva(e.OldValue) || EsTasaPositiva(e.NewValue))
            return; // la otra dirección, y los cambios entre dos positivas.

        if (!RoleGuard.RequirePermission(this, "FUNC_VENTA_SIN_IMPUESTOS",
            "Cobrar este ticket SIN impuestos: el IVA y el IEPS quedan en cero en todas las partidas, y el ticket no se podrá facturar."))
        {
            // Refused permission cancels the change, so the combo keeps its old rate.
            e.Cancel = true;
            return;
        }

        AppLogger.Info("[VentasFrm] impuestos APAGADOS en el mostrador con autorización.");
    }

    // Un ticket cobrado sin impuestos no se factura.
    private bool AsegurarFacturaConImpuestos() {
        // Checked only for sales that will be invoiced after saving. Rows that are deleted, have
        // no article, or have no positive total are skipped.
        if (EsCompra || !FacturarTrasGuardarActivo || dtDetalle == null)
            return true;

        foreach (DataRow row in dtDetalle.Rows) {
            if (row.RowState == DataRowState.Deleted) continue;

            int idArticulo = IdArticuloDeLinea(row);
            if (idArticulo <= 0) continue;

            // Si no hay total aún, no hay nada que cobrar.
            decimal total     = row["Total"] == DBNull.Value    ? 0m : Convert.ToDecimal(row["Total"]);
            decimal impuestos = row["Impuesto"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Impuesto"]);
            if (total <= 0m) continue;

            ArticuloSnapshot Art = ArticuloCache.Obtener(idArticulo);
            // The base is the total minus the tax. For example, a total of 116 with 16 of tax
            // gives a base of 100.
            decimal Base = total - impuestos;

            // IEPS goes in as a rate or as a fixed amount. A rate-type IEPS passes its rate and
            // "Tasa" with no amount; an amount-type IEPS passes rate 0, "Cuota" and the amount.
            // The first matching row blocks the invoice.
            if (TicketSinImpuestos.SeCobroSinImpuestos(
                    new TicketSinImpuestos.Renglon(
                        Base,
                        impuestos,
                        ObtenerTasaIvaLinea(row),
                        Art.ObjetoImp,
                        Art.Exento,
                        Art.TasaIvaEsquema,
                        Art.TieneIeps && !Art.IepsEsCuota ? Art.IepsTasaOCuota : 0m,
                        Art.TieneIeps && Art.IepsEsCuota ? "Cuota" : "Tasa",
                        Art.TieneIeps && Art.IepsEsCuota ? Art.IepsTasaOCuota : null)))
            {
                XtraMessageBox.Show(this,
                    "Esta venta se va a facturar y va SIN impuestos: un ticket cobrado sin impuestos no se factura, porque la factura diría un importe distinto del cobrado. "
                    + "Encienda los impuestos (combo «Tasa») o cambie el documento a «Nota».",
                    "Factura sin impuestos",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
        return true;
    }

    private void AplicarAvisoSinImpuestos() {
        // Nothing happens for purchases or when either label is missing.
        if (lblAPagar == null || lblAPagarValor == null || EsCompra)
            return;

        if (!ImpuestosPrendidos()) {
            // The ??= stores the original text and colors only once, so repeated calls while taxes
            // are off keep the true originals.
            _textoAPagarOriginal ??= lblAPagar.Text;
            _colorAPagarOriginal ??= lblAPagar.Appearance.ForeColor;
            _colorAPagarValorOriginal ??= lblAPagarValor.Appearance.ForeColor;

            // El rótulo se recorta solo si no cabe en la etiqueta.
            int anchoSinImp = TextRenderer.MeasureText("Sin impuestos:", lblAPagar.Appearance.Font ?? lblAPagar.Font).Width;
            // The short caption is used only when the full one, measured in the label's font, is
            // wider than the label.
            lblAPagar.Text = anchoSinImp <= lblAPagar.Width ? "Sin impuestos:" : "Sin imp.:";

            lblAPagar.Appearance.ForeColor      = ColorSemantico.Malo;
            lblAPagarValor.Appearance.ForeColor = ColorSemantico.Malo;
            lblAPagar.Appearance.Options.UseForeColor      = true;
            lblAPagarValor.Appearance.Options.UseForeColor = true;
            lblAPagar.ToolTip = "Este ticket se cobra SIN IVA ni IEPS (combo «Tasa» en 0).";
        } else if (_textoAPagarOriginal != null) {
            lblAPagar.Text = _textoAPagarOriginal;
            if (_colorAPagarOriginal.HasValue)
                lblAPagar.Appearance.ForeColor = _colorAPagarOriginal.Value;
            if (_colorAPagarValorOriginal.HasValue)
                lblAPagarValor.Appearance.ForeColor = _colorAPagarValorOriginal.Value;
            lblAPagar.ToolTip = string.Empty;
            _textoAPagarOriginal = null;
            _colorAPagarOriginal = null;
            _colorAPagarValorOriginal = null;
        }
    }
}
