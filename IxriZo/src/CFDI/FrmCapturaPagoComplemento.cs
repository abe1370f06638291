/*
 * Captures one received customer payment for a payment complement and turns it into Pago for the
 * generator. The caller's invoice table is copied into a grid with an include checkbox and an
 * amount column. The business payment form chosen sets the SAT key, and optional bank details come
 * from a second dialog. The constructor must run InitializeComponent, ConfigurarUi and Cargar in
 * that order, so the combos are filled before an edit is restored. The _rellenando flag is shared
 * by loading and autofill, so writes made by code never start another autofill. Pago is set only
 * after every check in Aceptar passes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Captura de un complemento de pago: cuando llega el dinero del cliente,
    /// se declara ante el SAT qué facturas PPD cubre y cuánto se aplica a cada una.
    ///
    /// La lista son las facturas PPD de un mismo cliente que todavía deben algo.
    /// </summary>
    internal sealed class FrmCapturaPagoComplemento : XtraForm
    {
        /// <summary>El pago capturado, listo para entregar al generador.</summary>
        public CfdiService.ComplementoPagoInput? Pago { get; private set; }

        /// <summary>
        /// The caller's table is never written to: CargarInterno works on a Copy, so the added
        /// columns and checkmarks stay out of it and cancelling leaves it as it was.
        /// </summary>
        private readonly DataTable _facturas;
        /// <summary>
        /// Loaded once. Whether it is empty decides the mode: with entries a form must be chosen
        /// and the SAT key follows from it; when empty, the SAT key combo is picked directly and
        /// IdFormaPago ends as 0.
        /// </summary>
        private readonly List<FormaPagoSat.FormaCatalogo> _catalogo;
        /// <summary>
        /// Read once here; it only decides whether the option to save a missing key into the
        /// catalog form is offered.
        /// </summary>
        private readonly bool _puedeCapturarCatalogo;

        /// <summary>
        /// A null table throws before any control is built. A null edicion means a new payment;
        /// otherwise its date, form, currency, bank fields and invoice amounts are restored.
        /// </summary>
        public FrmCapturaPagoComplemento(DataTable facturas, CfdiService.ComplementoPagoInput? edicion = null)
        {
            _facturas = facturas ?? throw new ArgumentNullException(nameof(facturas));
            _catalogo = FormaPagoSat.Listar();
            _puedeCapturarCatalogo = RoleGuard.HasPermission("FUNC_CFG_FORMAS_PAGO");
            // Must come first: ConfigurarUi and Cargar both write to controls that only exist
            // after this call.
            InitializeComponent();
            Text = edicion == null ? "Agregar pago recibido" : "Editar pago recibido";
            ConfigurarUi();
            Cargar(edicion);
        }

        private void ConfigurarUi()
        {
            // Defaults to the current date and time from HorarioSistema; Cargar overwrites both
            // when editing.
            _dtFecha.EditValue   = HorarioSistema.Ahora().Date;
            _tmHora.EditValue    = HorarioSistema.Ahora().TimeOfDay;

            // The items are the FormaCatalogo objects themselves, which is what lets FormaElegida
            // cast EditValue back to one.
            foreach (var forma in _catalogo)
                _cmbFormaCatalogo.Properties.Items.Add(forma);

            // Claves del SAT, sin 99 (por definir), que el SAT no admite en un
            // complemento de pago.
            SatComboHelper.Cargar(_cmbFormaPago, s => s.ObtenerFormasPago(), new object[]
            {
                "01 - Efectivo", "02 - Cheque nominativo", "03 - Transferencia electrónica de fondos",
                "04 - Tarjeta de crédito", "28 - Tarjeta de débito",
            }, "03", null, new[] { "99" });

            _lblAvisoSat.Appearance.ForeColor = Color.FromArgb(176, 90, 0);

            if (_catalogo.Count == 0)
            {
                // Sin catálogo del negocio se elige la clave del SAT directamente.
                _cmbFormaCatalogo.Visible = false;
                // Moves the key combo into the place and width the hidden catalog combo has in the
                // designer (540,19, 360 wide), so the key sits beside the "Forma de pago" label.
                _cmbFormaPago.Location = new Point(540, 19);
                _cmbFormaPago.Size = new Size(360, 22);
                _lblClaveSat.Visible = false;
                _lblAvisoSat.Text = "No hay formas de pago capturadas en el catálogo del negocio: se elige la clave del SAT directamente. Captúrelas en Catálogos → Formas de Pago para que el cobro entre a la caja por su cuenta.";
            }
        }

        private void CmbFormaCatalogo_SelectedIndexChanged(object? sender, EventArgs e)
        {
            AplicarFormaDelCatalogo();
        }

        private void BtnBancarios_Click(object? sender, EventArgs e)
        {
            CapturarDatosBancarios();
        }

        private void BtnAceptar_Click(object? sender, EventArgs e)
        {
            Aceptar();
        }

        /// <summary>
        /// Null both when nothing is chosen and when the combo holds anything that is not a
        /// FormaCatalogo; AplicarFormaDelCatalogo and Aceptar both branch on that null.
        /// </summary>
        private FormaPagoSat.FormaCatalogo? FormaElegida => _cmbFormaCatalogo.EditValue as FormaPagoSat.FormaCatalogo;

        // ------------------------------------------------------------
        //  Forma de pago del catálogo del negocio → clave del SAT.
        // ------------------------------------------------------------
        /// <summary>
        /// La clave del SAT sale de la forma de pago elegida. Si la forma no la
        /// trae, trae 99 o una clave que no está en el catálogo del SAT, se
        /// avisa y se deja elegir a mano.
        /// </summary>
        private void AplicarFormaDelCatalogo()
        {
            // With no business catalog the key combo stays free for the user; there is no form to
            // take a key from.
            if (_catalogo.Count == 0) return;
            var forma = FormaElegida;
            if (forma == null) return;

            // A null key counts as empty, and trimming lets " 03 " match. Example: key "03" is
            // found by Seleccionar, aviso stays null and the combo locks; an empty key gives a
            // warning, an editable cleared combo, and the save option if permitted.
            string clave = (forma.ClaveSat ?? string.Empty).Trim();
            string? aviso;
            if (clave.Length == 0)
            {
                aviso = "«" + forma.Nombre + "» no tiene capturada su clave del SAT (Catálogos → Formas de Pago). Elija con cuál se timbra este pago.";
            }
            else if (string.Equals(clave, "99", StringComparison.Ordinal))
            {
                aviso = "«" + forma.Nombre + "» está capturada con la clave 99 «por definir», que el SAT no admite en un complemento de pago. Elija la clave con la que de verdad se recibió el dinero.";
            }
            else if (!SatComboHelper.Seleccionar(_cmbFormaPago, clave))
            {
                aviso = $"«{forma.Nombre}» tiene la clave «{clave}», que no está en el catálogo de formas de pago del SAT. " +
                        "Elija la que corresponde y corríjala en el catálogo.";
            }
            else
            {
                aviso = null;
            }

            bool claveValida = aviso == null;
            // A valid key locks the combo so it cannot drift from the form's key; any warning
            // unlocks it for a manual choice.
            _cmbFormaPago.Properties.ReadOnly = claveValida;
            _lblAvisoSat.Text = aviso ?? string.Empty;
            // Clearing drops a key left by a previously chosen form, so Aceptar rejects until the
            // user picks one on purpose.
            if (!claveValida) LimpiarClaveSat();

            // Solo se ofrece guardar la clave cuando la forma no trae ninguna.
            bool ofrecerGuardar = !claveValida && clave.Length == 0 && _puedeCapturarCatalogo;
            // Offered only for a missing key; a key that is 99 or not found in the SAT list is not
            // saved back from here.
            _chkGuardarClave.Visible = ofrecerGuardar;
            _chkGuardarClave.Text = "Guardarla en «" + forma.Nombre + "»";
            // Unticked when hidden so a tick from a previous form does not carry over; Aceptar
            // also checks Visible before saving.
            if (!ofrecerGuardar) _chkGuardarClave.Checked = false;
        }

        private void LimpiarClaveSat()
        {
            // Both the index and EditValue are cleared so the combo text is empty and the key
            // check in Aceptar finds nothing.
            _cmbFormaPago.SelectedIndex = -1;
            _cmbFormaPago.EditValue = null;
        }

        private bool SeleccionarFormaCatalogo(int idFormaPago)
        {
            // Ids of 0 or less, such as the 0 Aceptar stores when no form was chosen, leave the
            // combo untouched and return false.
            if (idFormaPago <= 0) return false;
            for (int i = 0; i < _cmbFormaCatalogo.Properties.Items.Count; i++)
            {
                // Linear search by Id over the combo items; the first match is selected.
                if (_cmbFormaCatalogo.Properties.Items[i] is FormaPagoSat.FormaCatalogo forma && forma.Id == idFormaPago)
                {
                    _cmbFormaCatalogo.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        // ------------------------------------------------------------
        //  Carga de la grilla de facturas.
        // ------------------------------------------------------------
        /// <summary>
        /// Toda carga del grid corre con el autorrelleno apagado, para que
        /// llenar la tabla o restaurar una edición no escriba montos de más.
        /// </summary>
        private bool _rellenando;

        /// <summary>
        /// The try/finally puts the flag back even if loading throws, so autofill is not left
        /// switched off.
        /// </summary>
        private void Cargar(CfdiService.ComplementoPagoInput? edicion)
        {
            _rellenando = true;
            try
            {
                CargarInterno(edicion);
            }
            finally
            {
                _rellenando = false;
            }
        }

        private void CargarInterno(CfdiService.ComplementoPagoInput? edicion)
        {
            // Works on a copy so the caller's table keeps its columns and values.
            var dt = _facturas.Copy();

            // The columns are added only when missing, but every row is reset to unchecked and 0
            // regardless, so values already in the source table are ignored.
            if (!dt.Columns.Contains("Seleccionar")) dt.Columns.Add("Seleccionar", typeof(bool));
            if (!dt.Columns.Contains("MontoPago"))   dt.Columns.Add("MontoPago", typeof(decimal));

            foreach (DataRow r in dt.Rows)
            {
                r["Seleccionar"] = false;
                r["MontoPago"]   = 0m;
            }

            if (edicion != null)
            {
                // Restaura lo ya capturado de este pago para poder editarlo.
                _dtFecha.EditValue = edicion.FechaPago.Date;
                _tmHora.EditValue  = edicion.FechaPago.TimeOfDay;
                SeleccionarFormaCatalogo(edicion.IdFormaPago);
                // The stored SAT key is applied after the catalog form, so it is the last value
                // written to the key combo.
                SeleccionarFormaPago(edicion.FormaPago);
                _txtMoneda.EditValue    = edicion.Moneda;
                _spTipoCambio.EditValue = edicion.TipoCambio;

                // The bank fields go back into private fields; no control on this form shows them,
                // only the bank-details dialog.
                _numOperacion    = edicion.NumOperacion;
                _rfcEmisorCtaOrd = edicion.RfcEmisorCtaOrd;
                _ctaOrdenante    = edicion.CtaOrdenante;
                _nomBancoOrdExt  = edicion.NomBancoOrdExt;
                _rfcEmisorCtaBen = edicion.RfcEmisorCtaBen;
                _ctaBeneficiario = edicion.CtaBeneficiario;

                // Restored invoices are matched by IdFactura, stopping at the first row found; an
                // invoice in edicion with no row in the table is skipped.
                foreach (var f in edicion.Facturas)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        if (Convert.ToInt32(r["IdFactura"]) != f.IdFactura) continue;
                        r["Seleccionar"] = true;
                        r["MontoPago"]   = f.Monto;
                        break;
                    }
                }
            }

            // Con catálogo del negocio no se propone clave hasta elegir la forma.
            if (_catalogo.Count > 0 && FormaElegida == null) LimpiarClaveSat();

            // Binding comes after the values are set and while the flag is still on; columns can
            // only be configured afterwards, because the grid builds them from the table.
            _grid.DataSource = dt;
            ConfigurarColumnas();
            ActualizarResumen();
        }

        private void ConfigurarColumnas()
        {
            // Existence is checked because the column set depends on the table the caller passed
            // in.
            if (_grid.Columns.Contains("IdFactura"))             _grid.Columns["IdFactura"]!.Visible = false;
            if (_grid.Columns.Contains("ParcialidadesPrevias"))  _grid.Columns["ParcialidadesPrevias"]!.Visible = false;

            AjustarColumna("Seleccionar",      "Incluir",          soloLectura: false, peso: 45);
            AjustarColumna("Folio",            "Factura",          soloLectura: true,  peso: 90);
            AjustarColumna("Fecha",            "Emisión",          soloLectura: true,  peso: 80);
            AjustarColumna("TotalFactura",     "Total",            soloLectura: true,  formato: "N2", peso: 90);
            AjustarColumna("Pagado",           "Pagado antes",     soloLectura: true,  formato: "N2", peso: 90);
            AjustarColumna("Notas",            "Notas de crédito", soloLectura: true,  formato: "N2", peso: 90);
            AjustarColumna("Pendiente",        "Pendiente",        soloLectura: true,  formato: "N2", peso: 90);
            AjustarColumna("ParcialidadSiguiente", "Parcialidad",  soloLectura: true,  peso: 70);
            AjustarColumna("MontoPago",        "Monto de este pago", soloLectura: false, formato: "N2", peso: 110);

            // Orden visual: Incluir + Folio primero, luego fechas y montos, y al
            // final la captura del usuario.
            int orden = 0;
            // DisplayIndex counts only the columns that exist, so the order stays gap-free.
            // Example: without "Notas", Pendiente gets index 5 instead of 6.
            foreach (var nombre in new[]
            {
                "Seleccionar", "Folio", "Fecha", "TotalFactura", "Pagado", "Notas",
                "Pendiente", "ParcialidadSiguiente", "MontoPago",
            })
            {
                if (_grid.Columns.Contains(nombre)) _grid.Columns[nombre]!.DisplayIndex = orden++;
            }
        }

        /// <summary>
        /// Missing columns are a no-op. In Fill mode FillWeight is relative: the amount column at
        /// 110 gets about 2.4 times the width of the checkbox at 45. A format also right-aligns the
        /// column as a number.
        /// </summary>
        private void AjustarColumna(string nombre, string titulo, bool soloLectura, string? formato = null, int peso = 100)
        {
            if (!_grid.Columns.Contains(nombre)) return;
            var col = _grid.Columns[nombre]!;
            col.HeaderText = titulo;
            col.ReadOnly   = soloLectura;
            col.FillWeight = peso;
            if (formato != null)
            {
                col.DefaultCellStyle.Format    = formato;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        // ------------------------------------------------------------
        //  Autorrelleno del monto al marcar la casilla.
        // ------------------------------------------------------------
        /// <summary>
        /// Al marcar "Incluir", propone el pendiente completo de esa factura en
        /// "Monto de este pago". El usuario solo abre la casilla y confirma; si
        /// el cobro fue parcial cambia el número.
        ///
        /// Se propone el pendiente exacto —no un redondeo para arriba— porque
        /// cobrar de más deja a la factura en saldo negativo ante el SAT.
        /// </summary>
        private void AutoRellenarMonto(int fila, int columna)
        {
            // Guards: the flag blocks re-entry, negative indices come from header cells, rows past
            // the table are ignored, and only changes in the Seleccionar column trigger anything.
            if (_rellenando) return;
            if (fila < 0 || columna < 0) return;
            if (_grid.DataSource is not DataTable dt) return;
            if (fila >= dt.Rows.Count) return;
            if (!string.Equals(_grid.Columns[columna].Name, "Seleccionar", StringComparison.Ordinal)) return;
            if (!dt.Columns.Contains("MontoPago") || !dt.Columns.Contains("Pendiente")) return;

            var row = dt.Rows[fila];
            // DBNull counts as unchecked and a null or DBNull amount as 0.
            bool sel = row["Seleccionar"] != DBNull.Value && Convert.ToBoolean(row["Seleccionar"]);
            decimal captura = row["MontoPago"] == null || row["MontoPago"] == DBNull.Value
                ? 0 : Convert.ToDecimal(row["MontoPago"]);

            // Writing MontoPago below raises CellValueChanged again; with the flag on, that nested
            // call returns at the first guard.
            _rellenando = true;
            try
            {
                // Confirma la edición en curso antes de escribir el monto.
                try
                {
                    // Any exception from ending the edit is caught and ignored, so the fill still
                    // proceeds.
                    _grid.EndEdit();
                }
                catch
                {
                }

                // Unchecking zeroes even an amount the user typed, so the summary and Aceptar no
                // longer count it.
                if (!sel)
                {
                    // Se desmarcó: el monto deja de valer, para no timbrar de más.
                    row["MontoPago"] = 0m;
                    _grid.InvalidateRow(fila);
                    return;
                }

                // Si ya hay un monto capturado se respeta el número del usuario.
                if (captura > 0) return;

                // Example: pending 1234.567 gives Floor(123456.7)/100 = 1234.56, while rounding
                // would give 1234.57, which is above the balance.
                decimal pendiente = row["Pendiente"] == null || row["Pendiente"] == DBNull.Value
                    ? 0 : Convert.ToDecimal(row["Pendiente"]);
                // A pending amount of zero or less leaves the amount at 0; Aceptar then rejects
                // the checked row as having no amount.
                if (pendiente <= 0) return;

                // Truncado a centavos, no redondeado: redondear el pendiente a
                // la alza lo puede dejar por encima de lo que se debe, y el SAT
                // lo rechaza como un abono que excede el saldo pendiente.
                row["MontoPago"] = Math.Floor(pendiente * 100m) / 100m;
                _grid.InvalidateRow(fila);
            }
            catch (Exception ex)
            {
                // El formulario sigue siendo válido: la columna queda editable y
                // el usuario captura el monto a mano.
                AppLogger.Debug("[FrmCapturaPagoComplemento] autorrelleno: " + ex.Message);
            }
            finally
            {
                // Reset in finally so a failed write does not leave autofill off for the rest of
                // the session.
                _rellenando = false;
            }
        }

        /// <summary>
        /// Counts only checked rows with a positive amount. Example: checked rows holding 500, 0
        /// and 250.50 show 2 invoices and 750.50.
        /// </summary>
        private void ActualizarResumen()
        {
            if (_grid.DataSource is not DataTable dt)
            {
                _lblResumen.Text = string.Empty;
                return;
            }

            decimal total = 0;
            int cuantas = 0;
            foreach (DataRow r in dt.Rows)
            {
                bool sel = r["Seleccionar"] != DBNull.Value && Convert.ToBoolean(r["Seleccionar"]);
                if (!sel) continue;
                decimal m = r["MontoPago"] == DBNull.Value ? 0m : Convert.ToDecimal(r["MontoPago"]);
                if (m <= 0) continue;
                total += m;
                cuantas++;
            }

            _lblResumen.Text = $"Facturas de este pago: {cuantas}    Importe del pago: {total:N2}";
        }

        // ------------------------------------------------------------
        //  Aceptar: valida y arma el pago para el generador.
        // ------------------------------------------------------------
        private void Aceptar()
        {
            // Checks run in order: form, SAT key, each checked row, at least one row, date, then
            // currency. The first failure shows a message and returns with Pago unset and the
            // dialog still open.
            if (_grid.DataSource is not DataTable dt)
            {
                XtraMessageBox.Show("No hay facturas para aplicar.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var forma = FormaElegida;
            // A form is required only when the business catalog has entries; with an empty catalog
            // forma stays null.
            if (_catalogo.Count > 0 && forma == null)
            {
                XtraMessageBox.Show(
                    "Elija la forma de pago con la que el cliente pagó.\n\n" +
                    "De ella salen dos cosas: la clave que se timbra ante el SAT y la cuenta a la que entra el dinero en la caja. " +
                    "No se propone ninguna a propósito — suponerla dejaría el cobro en la cuenta equivocada y el corte cerraría mal repartido.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbFormaCatalogo.Focus();
                return;
            }

            // The key is read from the combo text, not from the list, so 99 is rejected here again
            // even though it is left out of the items.
            string clave = SatComboHelper.ClaveDe(_cmbFormaPago.Text);
            if (string.IsNullOrWhiteSpace(clave) || clave == "99")
            {
                XtraMessageBox.Show("Elija la clave del SAT: el complemento la exige y no admite 'por definir' (99).",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _cmbFormaPago.Focus();
                return;
            }

            var facturas = new List<CfdiService.ComplementoFacturaInput>();
            foreach (DataRow r in dt.Rows)
            {
                bool sel = r["Seleccionar"] != DBNull.Value && Convert.ToBoolean(r["Seleccionar"]);
                if (!sel) continue;

                decimal pendiente = Convert.ToDecimal(r["Pendiente"]);
                decimal monto = r["MontoPago"] == DBNull.Value ? 0m : Convert.ToDecimal(r["MontoPago"]);
                // Rounded half away from zero before the checks, and the rounded value is what
                // gets stored. Example: 100.005 becomes 100.01 and is compared with the pending
                // amount as 100.01.
                monto = Math.Round(monto, 2, MidpointRounding.AwayFromZero);

                // One checked row without a positive amount aborts the whole acceptance; the row
                // is not just skipped.
                if (monto <= 0)
                {
                    XtraMessageBox.Show($"La factura {r["Folio"]} está marcada pero sin importe. Escriba cuánto se le aplica o quite la marca.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Exact decimal comparison. Example: pending 1000.00 and an amount of 1000.01 is
                // rejected.
                if (monto > pendiente)
                {
                    XtraMessageBox.Show(
                        $"A la factura {r["Folio"]} se le están aplicando {monto:N2} y solo quedan pendientes {pendiente:N2}.\n\n" +
                        "El complemento no puede declarar un saldo negativo ante el SAT.",
                        "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                facturas.Add(new CfdiService.ComplementoFacturaInput
                {
                    IdFactura = Convert.ToInt32(r["IdFactura"]),
                    Monto     = monto,
                });
            }

            if (facturas.Count == 0)
            {
                XtraMessageBox.Show("Marque al menos una factura y escriba cuánto se le aplica de este pago.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Dos pagos del mismo día se ordenan por la hora: de ella depende
            // cuál es la parcialidad 1 de cada saldo.
            DateTime fecha = Convert.ToDateTime(_dtFecha.EditValue ?? HorarioSistema.Ahora().Date).Date;
            // A missing date falls back to today and a missing or non-TimeSpan time to the current
            // time of day.
            var hora = _tmHora.EditValue is TimeSpan h ? h : HorarioSistema.Ahora().TimeOfDay;
            DateTime fechaPago = fecha.Add(hora);

            // Five minutes of tolerance. Example: at 10:00 a payment dated 10:04 passes and one
            // dated 10:06 is rejected.
            if (fechaPago > HorarioSistema.Ahora().AddMinutes(5))
            {
                XtraMessageBox.Show(
                    $"La fecha y hora del pago ({fechaPago:dd/MM/yyyy HH:mm}) está en el futuro.\n\n" +
                    "El SAT no acepta un pago que todavía no ocurre. Corrija la fecha o la hora.",
                    "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Con el TextEdit vacío EditValue vuelve null: se toma MXN.
            string moneda = (_txtMoneda.EditValue?.ToString() ?? "MXN").Trim().ToUpperInvariant();
            // An empty or blank entry becomes MXN, and any other entry is trimmed and upper-cased,
            // e.g. " usd " becomes "USD".
            if (moneda.Length == 0) moneda = "MXN";

            // A null spin value gives 1. MXN always forces 1 whatever was typed, and since the
            // spin allows 0, a zero or negative rate also falls back to 1.
            decimal tipoCambio = _spTipoCambio.EditValue == null ? 1m : Convert.ToDecimal(_spTipoCambio.EditValue);
            if (moneda == "MXN") tipoCambio = 1m;
            if (tipoCambio <= 0) tipoCambio = 1m;

            // Saves the key only when the option is shown, ticked and a form exists. A save error
            // does not stop the payment: the message is informational and Pago is still built
            // below.
            if (_chkGuardarClave.Visible && _chkGuardarClave.Checked && forma != null)
            {
                string? error = FormaPagoSat.GuardarClaveSat(forma.Id, clave);
                if (error != null)
                {
                    XtraMessageBox.Show(
                        $"El pago sí quedó capturado, pero la clave «{clave}» no se pudo guardar en la forma " +
                        $"«{forma.Nombre}»: {error}.\n\nCaptúrela en Catálogos → Formas de Pago.",
                        "Formas de pago", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            // The only place Pago is set. The bank fields pass through as they stand, which is
            // empty strings unless the bank-details dialog changed them.
            Pago = new CfdiService.ComplementoPagoInput
            {
                FechaPago   = fechaPago,
                FormaPago   = clave,
                IdFormaPago = forma?.Id ?? 0,
                Moneda      = moneda,
                TipoCambio  = tipoCambio,

                NumOperacion      = _numOperacion,
                RfcEmisorCtaOrd   = _rfcEmisorCtaOrd,
                NomBancoOrdExt    = _nomBancoOrdExt,
                CtaOrdenante      = _ctaOrdenante,
                RfcEmisorCtaBen   = _rfcEmisorCtaBen,
                CtaBeneficiario   = _ctaBeneficiario,

                Facturas = facturas,
            };

            // The caller reads Pago after an OK result; Cancel and Esc close through CancelButton
            // without reaching this line.
            DialogResult = DialogResult.OK;
            Close();
        }

        // Solo preselecciona una clave del catálogo (la primera que coincida con el
        // inicio de la clave); sin coincidencia no se inventa nada: queda a escoger.
        private void SeleccionarFormaPago(string? clave)
        {
            // Example: a stored "03" matches "03 - Transferencia electrónica de fondos". Unlike
            // AplicarFormaDelCatalogo, this changes neither the warning nor the lock on the combo.
            if (string.IsNullOrWhiteSpace(clave)) return;
            foreach (var item in _cmbFormaPago.Properties.Items)
            {
                var txt = item?.ToString() ?? string.Empty;
                if (txt.StartsWith(clave, StringComparison.OrdinalIgnoreCase))
                {
                    _cmbFormaPago.EditValue = item;
                    return;
                }
            }
        }

        private void Grid_DataError(object? sender, DataGridViewDataErrorEventArgs e)
        {
            // Se suprime el diálogo de error de celda.
        }

        /// <summary>
        /// The indices are copied into locals for the closure. BeginInvoke queues the fill until
        /// the grid has finished the current change, so the checkbox value is already in the row.
        /// The summary is refreshed again inside the lambda because the refresh at the end runs
        /// before the queued fill.
        /// </summary>
        private void Grid_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            int fila = e.RowIndex, columna = e.ColumnIndex;

            // Diferido: el autorrelleno corre cuando el grid terminó de
            // confirmar el cambio de la celda.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    // Checked again because the form may have closed between queuing the call and
                    // running it.
                    if (IsDisposed) return;
                    AutoRellenarMonto(fila, columna);
                    ActualizarResumen();
                }));
            }
            else
            {
                AutoRellenarMonto(fila, columna);
            }
            ActualizarResumen();
        }

        /// <summary>
        /// CommitEdit on a dirty checkbox raises CellValueChanged at the click itself, so autofill
        /// and the summary react at once.
        /// </summary>
        private void Grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
        {
            // Sin esto el checkbox no se confirma hasta perder el foco.
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Banco, número de operación y cuentas del pago (opcionales).
        /// </summary>
        private void CapturarDatosBancarios()
        {
            // The dialog is seeded with the current bank fields and exchange rate; an empty spin
            // is passed as 1.
            using var dlg = new FrmDatosBancariosPago(
                _numOperacion, _spTipoCambio.EditValue == null ? 1m : Convert.ToDecimal(_spTipoCambio.EditValue),
                _rfcEmisorCtaOrd, _ctaOrdenante, _nomBancoOrdExt, _rfcEmisorCtaBen, _ctaBeneficiario);
            // Cancel keeps the previous values; OK overwrites all six, including with empty
            // strings.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _numOperacion = dlg.NumOperacion;
            _rfcEmisorCtaOrd = dlg.RfcEmisorCtaOrd;
            _ctaOrdenante = dlg.CtaOrdenante;
            _nomBancoOrdExt = dlg.NomBancoOrdExt;
            _rfcEmisorCtaBen = dlg.RfcEmisorCtaBen;
            _ctaBeneficiario = dlg.CtaBeneficiario;
            // Only a positive rate from the dialog replaces the spin value; zero leaves it
            // unchanged.
            if (dlg.TipoCambioP > 0) _spTipoCambio.EditValue = dlg.TipoCambioP;
        }

        /// <summary>
        /// Start empty, so a new payment without bank details sends empty strings rather than null.
        /// </summary>
        private string _numOperacion = string.Empty;
        private string _rfcEmisorCtaOrd = string.Empty;
        private string _ctaOrdenante = string.Empty;
        private string _nomBancoOrdExt = string.Empty;
        private string _rfcEmisorCtaBen = string.Empty;
        private string _ctaBeneficiario = string.Empty;

        // ------------------------------------------------------------
        //  Diseño.
        // ------------------------------------------------------------
        private System.ComponentModel.IContainer? components = null;
        private LabelControl lblFecha;
        private DateEdit _dtFecha;
        private LabelControl lblHora;
        private TimeSpanEdit _tmHora;
        private LabelControl lblForma;
        private ComboBoxEdit _cmbFormaCatalogo;
        private LabelControl _lblClaveSat;
        private ComboBoxEdit _cmbFormaPago;
        private CheckEdit _chkGuardarClave;
        private LabelControl _lblAvisoSat;
        private LabelControl lblMoneda;
        private TextEdit _txtMoneda;
        private LabelControl lblTc;
        private SpinEdit _spTipoCambio;
        private SimpleButton _btnBancarios;
        private LabelControl lblAyuda;
        private DataGridView _grid;
        private LabelControl _lblResumen;
        private SimpleButton _btnAceptar;
        private SimpleButton _btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires every event handler; the grid and combo handlers only run
        /// after this call. The currency box takes at most 3 upper-case letters, the rate spin has
        /// a minimum of 0, and the cancel button with CancelButton closes with Cancel on Esc.
        /// BeginInit/EndInit pairs group the editors' property setup.
        /// </summary>
        private void InitializeComponent()
        {
            lblFecha = new LabelControl();
            _dtFecha = new DateEdit();
            lblHora = new LabelControl();
            _tmHora = new TimeSpanEdit();
            lblForma = new LabelControl();
            _cmbFormaCatalogo = new ComboBoxEdit();
            _lblClaveSat = new LabelControl();
            _cmbFormaPago = new ComboBoxEdit();
            _chkGuardarClave = new CheckEdit();
            _lblAvisoSat = new LabelControl();
            lblMoneda = new LabelControl();
            _txtMoneda = new TextEdit();
            lblTc = new LabelControl();
            _spTipoCambio = new SpinEdit();
            _btnBancarios = new SimpleButton();
            lblAyuda = new LabelControl();
            _grid = new DataGridView();
            _lblResumen = new LabelControl();
            _btnAceptar = new SimpleButton();
            _btnCancelar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_tmHora.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaCatalogo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaPago.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkGuardarClave.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_txtMoneda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spTipoCambio.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            SuspendLayout();
            //
            // lblFecha
            //
            lblFecha.Location = new Point(20, 22);
            lblFecha.Name = "lblFecha";
            lblFecha.Size = new Size(74, 13);
            lblFecha.TabIndex = 0;
            lblFecha.Text = "Fecha del pago:";
            //
            // _dtFecha
            //
            _dtFecha.Location = new Point(130, 19);
            _dtFecha.Name = "_dtFecha";
            _dtFecha.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _dtFecha.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _dtFecha.Properties.Mask.EditMask = "dd/MM/yyyy";
            _dtFecha.Properties.Mask.UseMaskAsDisplayFormat = true;
            _dtFecha.Size = new Size(130, 22);
            _dtFecha.TabIndex = 1;
            //
            // lblHora
            //
            lblHora.Location = new Point(276, 22);
            lblHora.Name = "lblHora";
            lblHora.Size = new Size(26, 13);
            lblHora.TabIndex = 2;
            lblHora.Text = "Hora:";
            //
            // _tmHora
            //
            _tmHora.Location = new Point(320, 19);
            _tmHora.Name = "_tmHora";
            _tmHora.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinDown),
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinUp),
            });
            _tmHora.Properties.Mask.EditMask = "hh\\:mm";
            _tmHora.Properties.Mask.UseMaskAsDisplayFormat = true;
            _tmHora.Size = new Size(100, 22);
            _tmHora.TabIndex = 3;
            _tmHora.ToolTip = "Dos pagos del mismo día se ordenan por la hora: de eso depende cuál es la parcialidad 1.";
            //
            // lblForma
            //
            lblForma.Location = new Point(440, 22);
            lblForma.Name = "lblForma";
            lblForma.Size = new Size(71, 13);
            lblForma.TabIndex = 4;
            lblForma.Text = "Forma de pago:";
            //
            // _cmbFormaCatalogo
            //
            _cmbFormaCatalogo.Location = new Point(540, 19);
            _cmbFormaCatalogo.Name = "_cmbFormaCatalogo";
            _cmbFormaCatalogo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _cmbFormaCatalogo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbFormaCatalogo.Size = new Size(360, 22);
            _cmbFormaCatalogo.TabIndex = 5;
            _cmbFormaCatalogo.ToolTip = "La forma con la que el cliente pagó. De ella salen la clave del SAT del complemento y el ingreso a la caja.";
            _cmbFormaCatalogo.SelectedIndexChanged += CmbFormaCatalogo_SelectedIndexChanged;
            //
            // _lblClaveSat
            //
            _lblClaveSat.Location = new Point(440, 56);
            _lblClaveSat.Name = "_lblClaveSat";
            _lblClaveSat.Size = new Size(66, 13);
            _lblClaveSat.TabIndex = 6;
            _lblClaveSat.Text = "Clave del SAT:";
            //
            // _cmbFormaPago
            //
            _cmbFormaPago.Location = new Point(540, 53);
            _cmbFormaPago.Name = "_cmbFormaPago";
            _cmbFormaPago.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo),
            });
            _cmbFormaPago.Size = new Size(200, 22);
            _cmbFormaPago.TabIndex = 7;
            _cmbFormaPago.ToolTip = "Es la clave que se timbra en el complemento. Sale de la forma de pago elegida.";
            //
            // _chkGuardarClave
            //
            _chkGuardarClave.Location = new Point(748, 55);
            _chkGuardarClave.Name = "_chkGuardarClave";
            _chkGuardarClave.Size = new Size(172, 20);
            _chkGuardarClave.TabIndex = 8;
            _chkGuardarClave.ToolTip = "Deja capturada la clave en el catálogo para que no haya que elegirla otra vez.";
            _chkGuardarClave.Visible = false;
            //
            // _lblAvisoSat
            //
            _lblAvisoSat.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAvisoSat.AutoSizeMode = LabelAutoSizeMode.None;
            _lblAvisoSat.Location = new Point(232, 90);
            _lblAvisoSat.Name = "_lblAvisoSat";
            _lblAvisoSat.Size = new Size(688, 32);
            _lblAvisoSat.TabIndex = 9;
            //
            // lblMoneda
            //
            lblMoneda.Location = new Point(20, 56);
            lblMoneda.Name = "lblMoneda";
            lblMoneda.Size = new Size(42, 13);
            lblMoneda.TabIndex = 10;
            lblMoneda.Text = "Moneda:";
            //
            // _txtMoneda
            //
            _txtMoneda.EditValue = "MXN";
            _txtMoneda.Location = new Point(130, 53);
            _txtMoneda.Name = "_txtMoneda";
            _txtMoneda.Properties.CharacterCasing = CharacterCasing.Upper;
            _txtMoneda.Properties.MaxLength = 3;
            _txtMoneda.Size = new Size(70, 22);
            _txtMoneda.TabIndex = 11;
            //
            // lblTc
            //
            lblTc.Location = new Point(220, 56);
            lblTc.Name = "lblTc";
            lblTc.Size = new Size(76, 13);
            lblTc.TabIndex = 12;
            lblTc.Text = "Tipo de cambio:";
            //
            // _spTipoCambio
            //
            _spTipoCambio.EditValue = 1m;
            _spTipoCambio.Location = new Point(320, 53);
            _spTipoCambio.Name = "_spTipoCambio";
            _spTipoCambio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinDown),
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.SpinUp),
            });
            _spTipoCambio.Properties.DisplayFormat.FormatString = "n6";
            _spTipoCambio.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spTipoCambio.Properties.EditFormat.FormatString = "n6";
            _spTipoCambio.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _spTipoCambio.Properties.MinValue = 0m;
            _spTipoCambio.Size = new Size(100, 22);
            _spTipoCambio.TabIndex = 13;
            _spTipoCambio.ToolTip = "Solo aplica cuando el pago NO es en pesos.";
            //
            // _btnBancarios
            //
            _btnBancarios.Location = new Point(20, 88);
            _btnBancarios.Name = "_btnBancarios";
            _btnBancarios.Size = new Size(200, 24);
            _btnBancarios.TabIndex = 14;
            _btnBancarios.Text = "Datos bancarios (opcional)...";
            _btnBancarios.Click += BtnBancarios_Click;
            //
            // lblAyuda
            //
            lblAyuda.AutoSizeMode = LabelAutoSizeMode.None;
            lblAyuda.Location = new Point(20, 126);
            lblAyuda.Name = "lblAyuda";
            lblAyuda.Size = new Size(900, 18);
            lblAyuda.TabIndex = 15;
            lblAyuda.Text = "Marque las facturas que cubre ESTE pago: el monto se propone con el pendiente de cada una. Cámbielo si el cliente abonó menos. El pendiente ya descuenta los pagos capturados antes.";
            //
            // _grid
            //
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Location = new Point(20, 150);
            _grid.Name = "_grid";
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new Size(900, 338);
            _grid.TabIndex = 16;
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.DataError += Grid_DataError;
            //
            // _lblResumen
            //
            _lblResumen.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.None;
            _lblResumen.Location = new Point(20, 498);
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Size = new Size(600, 34);
            _lblResumen.TabIndex = 17;
            //
            // _btnAceptar
            //
            _btnAceptar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnAceptar.Location = new Point(690, 548);
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.Size = new Size(110, 30);
            _btnAceptar.TabIndex = 18;
            _btnAceptar.Text = "Aceptar";
            _btnAceptar.Click += BtnAceptar_Click;
            //
            // _btnCancelar
            //
            _btnCancelar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Location = new Point(810, 548);
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new Size(110, 30);
            _btnCancelar.TabIndex = 19;
            _btnCancelar.Text = "Cancelar";
            //
            // FrmCapturaPagoComplemento
            //
            AutoScroll = true;
            CancelButton = _btnCancelar;
            ClientSize = new Size(940, 596);
            Controls.Add(lblFecha);
            Controls.Add(_dtFecha);
            Controls.Add(lblHora);
            Controls.Add(_tmHora);
            Controls.Add(lblForma);
            Controls.Add(_cmbFormaCatalogo);
            Controls.Add(_lblClaveSat);
            Controls.Add(_cmbFormaPago);
            Controls.Add(_chkGuardarClave);
            Controls.Add(_lblAvisoSat);
            Controls.Add(lblMoneda);
            Controls.Add(_txtMoneda);
            Controls.Add(lblTc);
            Controls.Add(_spTipoCambio);
            Controls.Add(_btnBancarios);
            Controls.Add(lblAyuda);
            Controls.Add(_grid);
            Controls.Add(_lblResumen);
            Controls.Add(_btnAceptar);
            Controls.Add(_btnCancelar);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(760, 516);
            Name = "FrmCapturaPagoComplemento";
            StartPosition = FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_dtFecha.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_tmHora.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaCatalogo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbFormaPago.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkGuardarClave.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_txtMoneda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spTipoCambio.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
