/*
 * Splits one order's total into sub-accounts in one of three ways, chosen by the selected tab when
 * the operator confirms. The constructor fills the equal-parts label and the editable amounts grid
 * at once. The Load event reads the order's lines and seat numbers from the database into
 * `_dtLineas`. Editing the spinners or grid cells only recalculates the on-screen summaries.
 * `Confirmar` builds `SubCuentas` from the active tab; in seat mode it first saves every line's
 * seat number in one transaction. It sets `DialogResult` to OK only when at least one sub-account
 * was produced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Divide la cuenta de una mesa en varias sub-cuentas para cobrar por separado, de
    /// tres maneras: partes iguales, por importe, o asignando cada línea a un lugar (asiento).
    /// Devuelve las sub-cuentas en <see cref="SubCuentas"/>, cada una con su total.
    /// </summary>
    public sealed partial class FrmDividirCuenta : XtraForm
    {
        /// <summary>Una sub-cuenta resultada de dividir. Lista las líneas que arrastra
        /// (por idDetalleComanda), con eso al cobrar cada parte se descargan SUS propias líneas.</summary>
        public sealed class SubCuenta
        {
            /// <summary>
            /// Filled per mode: "Parte i de n" for equal parts, the grid's Parte text for amounts,
            /// and `ComensalesComanda.Rotulo` of the seat for seat mode.
            /// </summary>
            public string Etiqueta = "";
            /// <summary>
            /// In equal and amount modes the totals of all sub-accounts add up to the order total
            /// within one cent, because the last equal part takes the rounding remainder and the
            /// amount grid must balance before confirming.
            /// </summary>
            public decimal Total;
            /// <summary>Parte del total que es el "extra" compartido (precio fijo por persona).</summary>
            public decimal Compartido;
            /// <summary>
            /// Only seat mode fills this list; the equal and amount modes leave it empty, so those
            /// parts carry no lines.
            /// </summary>
            public List<int> IdsDetalle = new List<int>();
        }

        /// <summary>
        /// The order id is used to read lines in `CargarLineas`. The total is taken from the caller
        /// and is never recomputed from the lines, so the equal and amount modes divide this figure
        /// even if it differs from the sum of the loaded lines.
        /// </summary>
        private readonly int _idComanda;
        private readonly decimal _totalComanda;

        /// <summary>Sub-cuentas resultantes (etiqueta + total). Solo válidas si DialogResult = OK.</summary>
        public List<SubCuenta> SubCuentas { get; } = new List<SubCuenta>();

        /// <summary>Líneas de la comanda con su número de lugar (para la pestaña "Por lugar").</summary>
        private readonly DataTable _dtLineas = new DataTable();
        /// <summary>Tabla editable de importes por parte (pestaña "Por importe").</summary>
        private readonly DataTable _dtImp = new DataTable();

        /// <summary>
        /// The order of steps matters: controls must exist before fields and labels are set. The
        /// first two tabs are filled here from the total alone. The seat tab waits for the Load
        /// event because it needs the database.
        /// </summary>
        public FrmDividirCuenta(int idComanda, decimal totalComanda)
        {
            InitializeComponent();
            _idComanda = idComanda;
            _totalComanda = totalComanda;
            // `C2` formats the value as currency with the current culture's symbol.
            _lblTotal.Text = $"TOTAL COMANDA: {totalComanda:C2}";
            ConfigurarUi();
            RecalcularPartes();
            ReconstruirImportes();
        }

        /// <summary>
        /// Applies only visual styles from the shared `Diseno` helpers; it touches no data and can
        /// run before anything is loaded.
        /// </summary>
        private void ConfigurarUi()
        {
            Diseno.Rotulo(_lblTotal, Diseno.Tipo.Titulo3);
            Diseno.Rotulo(_lblPorParte, Diseno.Tipo.Titulo2, Diseno.Paleta.Verde);
            Diseno.Rotulo(lblAyudaImp, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
            Diseno.Rotulo(_lblResumenImp, Diseno.Tipo.Realce);
            Diseno.Rotulo(_lblResumenLugares, Diseno.Tipo.CuerpoFuerte);
            _spnPartes.Properties.Appearance.Font = Diseno.Tipo.Cifra;
            _spnPartes.Properties.Appearance.Options.UseFont = true;
            Diseno.Boton(_btnConfirmar, EstiloBoton.Relleno, Diseno.Paleta.Verde, Diseno.Tipo.Realce);
            Diseno.Boton(_btnCancelar, EstiloBoton.Neutro);
            Diseno.Boton(btnSeparar, EstiloBoton.Tinte, Diseno.Paleta.Azul);
        }

        private void FrmDividirCuenta_Load(object sender, EventArgs e)
        {
            CargarLineas();
        }

        /// <summary>
        /// The designer wires these handlers; each one only forwards to the method that does the
        /// work, so the same recalculation also runs when the constructor or `CargarLineas` calls
        /// it directly.
        /// </summary>
        private void _spnPartes_EditValueChanged(object sender, EventArgs e) => RecalcularPartes();
        private void _spnPartesImp_EditValueChanged(object sender, EventArgs e) => ReconstruirImportes();
        private void _viewImp_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e) => RecalcularImporte();
        private void _viewLineas_CellValueChanged(object sender, DevExpress.XtraGrid.Views.Base.CellValueChangedEventArgs e) => RecalcularLugares();
        private void btnSeparar_Click(object sender, EventArgs e) => SepararCantidadSeleccion();
        private void _btnConfirmar_Click(object sender, EventArgs e) => Confirmar();

        /// <summary>
        /// Muestra cuánto paga cada una de las N partes iguales.
        /// </summary>
        private void RecalcularPartes()
        {
            // `EditValue` can be null, so 1 is used as the default; the clamp keeps the divisor
            // from being zero even if the value falls outside the spinner's 1–30 range.
            int n = Convert.ToInt32(_spnPartes.EditValue ?? 1);
            if (n < 1) n = 1;
            // Only the rounded share is shown: a total of 100 over 3 shows 33.33. The leftover
            // cent goes to the last part in `Confirmar`, not in this label.
            decimal parte = Math.Round(_totalComanda / n, 2);
            _lblPorParte.Text = $"Cada parte paga: {parte:C2}";
        }

        /// <summary>Pestaña Por importe: reconstruye la grilla editable con N partes iguales.</summary>
        private void ReconstruirImportes()
        {
            // This mode needs at least two parts, matching the spinner's minimum of 2.
            int n = Convert.ToInt32(_spnPartesImp.EditValue ?? 2);
            if (n < 2) n = 2;

            // Columns are created only on the first call. Later calls reuse the same table and
            // schema, so the grid binding and column settings keep working.
            if (_dtImp.Columns.Count == 0)
            {
                _dtImp.Columns.Add("Parte", typeof(string));
                _dtImp.Columns.Add("Importe", typeof(decimal));
            }
            // Rebuilding throws away any amounts the operator typed, so changing the number of
            // parts resets the grid to an even split.
            _dtImp.Rows.Clear();

            decimal parte = Math.Round(_totalComanda / n, 2);
            decimal acumulado = 0m;
            for (int i = 1; i <= n; i++)
            {
                // The last row takes whatever is left so the rows add up exactly. For a total of
                // 100 and n=3, the rows get 33.33 and 33.33, `acumulado` reaches 66.66, and the
                // last row gets 33.34.
                decimal imp = (i == n) ? _totalComanda - acumulado : parte;
                acumulado += imp;
                _dtImp.Rows.Add($"Parte {i}", imp);
            }

            // Grid columns exist only after the data source is bound, which is why each column is
            // checked for null before setting its options.
            _gridImp.DataSource = _dtImp;
            if (_viewImp.Columns["Parte"] != null)
            {
                _viewImp.Columns["Parte"].OptionsColumn.AllowEdit = false;
                _viewImp.Columns["Parte"].Width = 220;
            }
            if (_viewImp.Columns["Importe"] != null)
            {
                _viewImp.Columns["Importe"].DisplayFormat.FormatString = "C2";
                _viewImp.Columns["Importe"].Width = 160;
            }
            RecalcularImporte();
        }

        /// <summary>Recalcula el resumen "Asignado vs Total" de la pestaña Por importe.</summary>
        private void RecalcularImporte()
        {
            // Empty cells count as zero, so a cleared amount shows as missing rather than
            // throwing.
            decimal asignado = 0m;
            foreach (DataRow r in _dtImp.Rows)
                asignado += r["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"]);
            decimal diff = _totalComanda - asignado;
            // This uses the same tolerance of under one cent that `Confirmar` applies, so the
            // green "cuadra" label means confirming will pass the sum check.
            bool cuadra = Math.Abs(diff) < 0.01m;
            // With a total of 100, an assigned sum of 90 gives diff=10 and "falta $10.00". A sum
            // of 105 gives diff=-5 and "sobra $5.00", with the sign flipped for display.
            string etiqueta = cuadra ? "✓ cuadra" : (diff > 0 ? $"falta {diff:C2}" : $"sobra {(-diff):C2}");
            _lblResumenImp.Text = $"Asignado: {asignado:C2}   /   Total: {_totalComanda:C2}      {etiqueta}";
            _lblResumenImp.Appearance.ForeColor = cuadra ? Diseno.Paleta.Verde : Diseno.Paleta.Rojo;
        }

        /// <summary>
        /// Pestaña Por lugar: separa N piezas de la línea seleccionada hacia otro lugar
        /// mediante ComandaService.SepararCantidad.
        /// </summary>
        private void SepararCantidadSeleccion()
        {
            // A negative handle means no data row is focused, for example when the grid is empty.
            int fh = _viewLineas.FocusedRowHandle;
            if (fh < 0)
            {
                XtraMessageBox.Show("Seleccione primero una línea de la lista.");
                return;
            }

            // These cell names are the `_dtLineas` column names bound in `CargarLineas`; the
            // hidden IdDetalle column is still readable through the view.
            int idLinea = Convert.ToInt32(_viewLineas.GetRowCellValue(fh, "IdDetalle"));
            decimal cantidad = Convert.ToDecimal(_viewLineas.GetRowCellValue(fh, "Cantidad"));
            string articulo = _viewLineas.GetRowCellValue(fh, "Articulo")?.ToString() ?? "";

            // At least two pieces are required so that at least one stays on the original line
            // after moving some away.
            if (cantidad <= 1m)
            {
                XtraMessageBox.Show("Esta línea tiene una sola pieza; no se puede separar una parte. Asígnela completa a un lugar.",
                    "Separar cantidad", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A fractional quantity such as 2.5 is rejected; only whole quantities pass, and this
            // makes the cast to int below lossless.
            if (cantidad != Math.Floor(cantidad))
            {
                XtraMessageBox.Show("Solo se puede separar por cantidades enteras (no fracciones).", "Separar cantidad",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog's upper limit is `cantidad - 1`. Returning false, whether from cancel or
            // an out-of-range value, ends the operation without touching the database.
            if (!PedirSeparar(articulo, (int)cantidad, out int aSeparar, out int lugarDestino)) return;

            try
            {
                // The split itself is done by `ComandaService`. Reloading then replaces the whole
                // grid with database values, so seat numbers typed in the grid but not yet saved
                // by `Confirmar` are replaced by the stored ones.
                new ComandaService().SepararCantidad(idLinea, aSeparar, lugarDestino);
                CargarLineas();   // refresca: la línea queda con la cantidad reducida y se agrega la nueva
            }
            catch (Exception ex)
            {
                // On failure the service's message is shown and the grid is left as it was,
                // without reloading.
                XtraMessageBox.Show(ex.Message, "Separar cantidad", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Diálogo chico para pedir cuántas piezas separar y a qué lugar.</summary>
        private bool PedirSeparar(string articulo, int maxCantidad, out int cantidad, out int lugar)
        {
            // Out parameters must be assigned on every path, including the cancel return.
            cantidad = 1;
            lugar = 1;
            // The dialog is built in code, and the `using` block disposes it along with its child
            // controls once the values are read.
            using (var f = new DevExpress.XtraEditors.XtraForm
            {
                Text = "Separar cantidad",
                ClientSize = new System.Drawing.Size(360, 190),
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            })
            {
                var lblArticulo = new DevExpress.XtraEditors.LabelControl
                {
                    Text = articulo,
                    Location = new System.Drawing.Point(16, 12),
                    Size = new System.Drawing.Size(330, 20)
                };
                lblArticulo.Appearance.Font = Diseno.Tipo.CuerpoFuerte;

                var lblC = new DevExpress.XtraEditors.LabelControl
                {
                    Text = $"Cantidad a separar (1 a {maxCantidad - 1}):",
                    Location = new System.Drawing.Point(16, 48)
                };
                var spnCant = new DevExpress.XtraEditors.SpinEdit
                {
                    Location = new System.Drawing.Point(232, 44),
                    Size = new System.Drawing.Size(110, 26)
                };
                spnCant.Properties.MinValue = 1m;
                // The upper bound keeps at least one piece on the original line: a line with
                // quantity 4 allows moving 1 to 3.
                spnCant.Properties.MaxValue = maxCantidad - 1;
                spnCant.Properties.IsFloatValue = false;
                spnCant.EditValue = 1;

                var lblL = new DevExpress.XtraEditors.LabelControl
                {
                    Text = "Mover al lugar #:",
                    Location = new System.Drawing.Point(16, 88)
                };
                var spnLug = new DevExpress.XtraEditors.SpinEdit
                {
                    Location = new System.Drawing.Point(232, 84),
                    Size = new System.Drawing.Size(110, 26)
                };
                spnLug.Properties.MinValue = 1m;
                spnLug.Properties.MaxValue = 30m;
                spnLug.Properties.IsFloatValue = false;
                // Seat 2 is the default destination, and seats range from 1 to 30 as in the
                // equal-parts spinner.
                spnLug.EditValue = 2;

                var btnOk = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Separar",
                    Location = new System.Drawing.Point(150, 132),
                    Size = new System.Drawing.Size(95, 34),
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };
                var btnCan = new DevExpress.XtraEditors.SimpleButton
                {
                    Text = "Cancelar",
                    Location = new System.Drawing.Point(252, 132),
                    Size = new System.Drawing.Size(90, 34),
                    DialogResult = System.Windows.Forms.DialogResult.Cancel
                };

                f.Controls.AddRange(new System.Windows.Forms.Control[] { lblArticulo, lblC, spnCant, lblL, spnLug, btnOk, btnCan });
                // Enter triggers "Separar" and Escape cancels, through the buttons'
                // `DialogResult`.
                f.AcceptButton = btnOk;
                f.CancelButton = btnCan;

                if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return false;
                cantidad = Convert.ToInt32(spnCant.EditValue ?? 1);
                lugar = Convert.ToInt32(spnLug.EditValue ?? 1);
                // The range is checked again after the dialog closes, so a value outside 1..max-1
                // is refused even if the spinner let it through.
                return cantidad >= 1 && cantidad < maxCantidad;
            }
        }

        /// <summary>
        /// Carga las líneas vigentes de la comanda (no canceladas) con su IdDetalleComanda.
        /// </summary>
        private void CargarLineas()
        {
            // Both rows and columns are rebuilt on every load, including after a split, so the
            // grid always receives the same five-column schema.
            _dtLineas.Rows.Clear();
            _dtLineas.Columns.Clear();
            _dtLineas.Columns.Add("IdDetalle", typeof(int));
            _dtLineas.Columns.Add("Articulo", typeof(string));
            _dtLineas.Columns.Add("Cantidad", typeof(decimal));
            _dtLineas.Columns.Add("Total", typeof(decimal));
            _dtLineas.Columns.Add("Lugar", typeof(int));

            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // Lines with Status 5 are excluded. The lines come in `Linea` order, so the
                    // grid matches the order's line sequence.
                    using (var cmd = new SqlCommand(@"
                    SELECT dc.IdDetalleComanda, a.Nombre AS Articulo,
                           dc.Cantidad, dc.Total, dc.NumLugar
                    FROM   dbo.DetalleComandas dc
                    INNER JOIN dbo.Articulos a ON a.IdArticulo = dc.IdArticulo
                    WHERE  dc.IdComanda = @id AND dc.Status <> 5
                    ORDER  BY dc.Linea", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", _idComanda);
                        // If a read or conversion fails partway, for example a null NumLugar, the
                        // rows already added stay in the table and the error is shown below.
                        using (var rd = cmd.ExecuteReader())
                            while (rd.Read())
                                _dtLineas.Rows.Add(
                                    Convert.ToInt32(rd["IdDetalleComanda"]),
                                    rd["Articulo"]?.ToString(),
                                    Convert.ToDecimal(rd["Cantidad"]),
                                    Convert.ToDecimal(rd["Total"]),
                                    Convert.ToInt32(rd["NumLugar"]));
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the method still binds whatever was loaded and refreshes the
                // summary, so the tab shows a partial or empty list.
                XtraMessageBox.Show(ex.Message, "Error");
            }

            _gridLineas.DataSource = _dtLineas;
            if (_viewLineas.Columns["IdDetalle"] != null) _viewLineas.Columns["IdDetalle"].Visible = false;
            if (_viewLineas.Columns["Articulo"] != null) { _viewLineas.Columns["Articulo"].OptionsColumn.AllowEdit = false; _viewLineas.Columns["Articulo"].Width = 360; }
            if (_viewLineas.Columns["Cantidad"] != null) { _viewLineas.Columns["Cantidad"].OptionsColumn.AllowEdit = false; _viewLineas.Columns["Cantidad"].Width = 70; _viewLineas.Columns["Cantidad"].DisplayFormat.FormatString = "#,##0.###"; }
            if (_viewLineas.Columns["Total"] != null) { _viewLineas.Columns["Total"].OptionsColumn.AllowEdit = false; _viewLineas.Columns["Total"].Width = 100; _viewLineas.Columns["Total"].DisplayFormat.FormatString = "C2"; }
            // Lugar is the only editable column. Editing it raises `_viewLineas_CellValueChanged`,
            // which recalculates the per-seat summary.
            if (_viewLineas.Columns["Lugar"] != null) { _viewLineas.Columns["Lugar"].Width = 100; _viewLineas.Columns["Lugar"].Caption = "Lugar #"; }

            RecalcularLugares();
        }

        /// <summary>Resumen por lugar: total de cada persona y del "Compartido" (lugar 0).</summary>
        private void RecalcularLugares()
        {
            // Line totals are grouped by seat number. For example, lines on seat 0 for 50, seat 1
            // for 30 and seat 1 for 20 give "Compartido: $50.00 · Lugar 1: $50.00".
            var sumas = new Dictionary<int, decimal>();
            foreach (DataRow r in _dtLineas.Rows)
            {
                int lugar = Convert.ToInt32(r["Lugar"]);
                decimal total = Convert.ToDecimal(r["Total"]);
                if (!sumas.ContainsKey(lugar)) sumas[lugar] = 0m;
                sumas[lugar] += total;
            }
            var partes = new List<string>();
            // Sorting by key lists seat 0, the shared group, first, then the seats in ascending
            // order.
            foreach (var kv in sumas.OrderBy(x => x.Key))
            {
                string nombre = kv.Key == 0 ? "Compartido" : $"Lugar {kv.Key}";
                partes.Add($"{nombre}: {kv.Value:C2}");
            }
            _lblResumenLugares.Text = "  ·  " + string.Join("   ·   ", partes);
        }

        private void Confirmar()
        {
            // The list is cleared on every attempt, so a confirm that fails validation and is
            // retried does not stack up sub-accounts.
            SubCuentas.Clear();

            // The mode follows the tab order set in the designer: 0 is equal parts, 1 is by
            // amount, and any other index is by seat.
            if (_tabs.SelectedIndex == 0)
            {
                // Por partes iguales
                int n = Convert.ToInt32(_spnPartes.EditValue ?? 1);
                if (n < 1) n = 1;
                decimal parte = Math.Round(_totalComanda / n, 2);
                decimal acumulado = 0m;
                for (int i = 1; i <= n; i++)
                {
                    // This uses the same remainder rule as `ReconstruirImportes`: 10 over 3 gives
                    // 3.33, 3.33 and 3.34, so the parts always add up to the exact total.
                    decimal total = (i == n) ? _totalComanda - acumulado : parte;
                    acumulado += total;
                    SubCuentas.Add(new SubCuenta { Etiqueta = $"Parte {i} de {n}", Total = total });
                }
            }
            else if (_tabs.SelectedIndex == 1)
            {
                // Por importe desigual: cada fila de la grilla editable es una parte,
                // con el IMPORTE EXACTO que el operador tecleó (no se recalcula por líneas).
                decimal suma = 0m;
                foreach (DataRow r in _dtImp.Rows)
                    suma += r["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"]);

                // If the sum does not balance, the method returns without setting `DialogResult`,
                // leaving the form open and `SubCuentas` empty.
                if (Math.Abs(_totalComanda - suma) >= 0.01m)
                {
                    XtraMessageBox.Show(
                        $"La suma de las partes ({suma:C2}) debe cuadrar con el total ({_totalComanda:C2}).",
                        "Dividir por importe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int i = 1;
                foreach (DataRow r in _dtImp.Rows)
                {
                    decimal imp = r["Importe"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Importe"]);
                    // Rows with zero or negative amounts create no sub-account, but the counter
                    // still advances so the fallback label matches the row's position.
                    if (imp <= 0m) { i++; continue; }
                    SubCuentas.Add(new SubCuenta
                    {
                        Etiqueta = r["Parte"]?.ToString() ?? $"Parte {i}",
                        Total = imp
                    });
                    i++;
                }
            }
            else
            {
                // Por lugar: persistir el número de lugar de cada línea en BD y armar
                // una sub-cuenta por lugar con las líneas completas de cada una.
                // Si el guardado falla NO se continúa con la división: de lo contrario
                // la comanda quedaría dividida en pantalla sin quedar dividida real
                // (al reabrirla todo volvería a ir al "Compartido").
                try { PersistirLugares(); }
                catch (Exception ex)
                {
                    XtraMessageBox.Show("No se pudo guardar el reparto por lugares; la división no continúa.\n\n" + ex.Message,
                        "Dividir cuenta", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // The lines are taken from the grid after saving, so the seat numbers used for
                // grouping are the ones just written to the database.
                var lineas = new List<(int lugar, int idDetalle, decimal total)>();
                foreach (DataRow r in _dtLineas.Rows)
                    lineas.Add((Convert.ToInt32(r["Lugar"]), Convert.ToInt32(r["IdDetalle"]), Convert.ToDecimal(r["Total"])));

                // The default grouping is computed first. It is replaced only if the configuration
                // asks for a per-diner decision and the operator makes one.
                System.Collections.Generic.IReadOnlyList<ParteComensal> partesLugar = ComensalesComanda.Repartir(lineas);
                if (OpcionesRestauranteConfig.Casilla("REST_COMANDA_POR_COMENSAL") || OpcionesRestauranteConfig.Casilla("REST_PREGUNTA_COMENSAL"))
                {
                    FrmRepartoCentro.Decision? decision = FrmRepartoCentro.Preguntar(this, lineas, 1, out bool cancelado);
                    // With no decision and no cancel, the method returns and the form stays open.
                    // If the operator cancelled, the default grouping computed above is kept.
                    if (decision == null && !cancelado) return;
                    if (decision != null)
                        partesLugar = ComensalesComanda.Repartir(lineas, decision.Value.Modo, decision.Value.QuienesPagan);
                }

                foreach (ParteComensal p in partesLugar)
                {
                    var sc = new SubCuenta
                    {
                        Etiqueta = ComensalesComanda.Rotulo(p.Lugar),
                        Total = p.Total,
                        Compartido = p.Compartido
                    };
                    // Each part carries the ids of the lines it covers, so charging that part can
                    // settle exactly those lines.
                    sc.IdsDetalle.AddRange(p.IdsDetalle);
                    SubCuentas.Add(sc);
                }
            }

            // This can happen, for example, when the seat grouping returns no parts, or when the
            // total is 0 and every amount row is 0.
            if (SubCuentas.Count == 0)
            {
                XtraMessageBox.Show("No hay partes que dividir.");
                return;
            }
            // Setting `DialogResult` closes the modal form, and the caller reads `SubCuentas` only
            // after an OK result.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        /// <summary>Guarda el NumLugar de cada línea en BD (reparto por lugar).</summary>
        private void PersistirLugares()
        {
            // Every line's seat is written in one transaction with one UPDATE per row, so a
            // failure leaves none of the new seat numbers saved.
            using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
            {
                cn.Open();
                using (var tx = cn.BeginTransaction())
                {
                    try
                    {
                        foreach (DataRow r in _dtLineas.Rows)
                        {
                            using (var cmd = new SqlCommand(
                                "UPDATE dbo.DetalleComandas SET NumLugar=@l WHERE IdDetalleComanda=@id", cn, tx))
                            {
                                cmd.Parameters.AddWithValue("@l", Convert.ToInt32(r["Lugar"]));
                                cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["IdDetalle"]));
                                cmd.ExecuteNonQuery();
                            }
                        }
                        // The commit runs only after every row is updated. On any error a rollback
                        // is attempted, a failure of the rollback itself is ignored, and the
                        // original exception is rethrown so `Confirmar` stops the division.
                        tx.Commit();
                    }
                    catch { try { tx.Rollback(); } catch { } throw; }
                }
            }
        }
    }
}
