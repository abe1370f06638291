using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Cajas;
using IxriZo.Compras;
using IxriZo.Core.Compras;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Formas de pago de una compra capturada en Movimientos al almacén. Lo que no se paga queda
    /// a deber al proveedor; «Todo a crédito» no captura ningún pago. Un renglón con la forma
    /// «crédito de devolución» abre su ventana para elegir el crédito a aplicar.
    /// </summary>
    internal sealed class CompraPagosModalFrm : XtraForm
    {
        private const string Titulo = "Formas de pago de la compra";

        /// <summary>
        /// This is the purchase total as received. Aceptar works on the rounded value from
        /// CreditoProveedorPlan.Redondear, while the summary and the spinner use it unrounded.
        /// </summary>
        private readonly decimal _total;
        private readonly int _idProveedor;
        private readonly string _nombreProveedor;
        private readonly string? _moneda;
        /// <summary>
        /// Holds the captured rows. Every sum in the form reads them through Renglones.
        /// </summary>
        private readonly DataTable _dtPagos = new DataTable();
        private readonly LookUpEdit _lueForma = new LookUpEdit();
        private readonly SpinEdit _spnMonto = new SpinEdit();
        private readonly GridControl _grid = new GridControl();
        private readonly GridView _view = new GridView();
        private readonly LabelControl _lblResumen = new LabelControl();

        /// <summary>Se eligió no pagar nada ahora: la compra completa queda a crédito.</summary>
        public bool TodoACredito { get; private set; }

        /// <summary>Pagos capturados, con el crédito de devolución elegido donde aplica.</summary>
        public List<PagoCompraSeleccionado> Pagos { get; private set; } = new List<PagoCompraSeleccionado>();

        public CompraPagosModalFrm(decimal totalCompra, DataTable formasPago, int idProveedor,
            string? nombreProveedor, string? monedaPago)
        {
            _total = totalCompra;
            _idProveedor = idProveedor;
            _nombreProveedor = nombreProveedor ?? string.Empty;
            _moneda = monedaPago;

            Text = Titulo;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(560, 400);

            _dtPagos.Columns.Add("IdFormaPago", typeof(int));
            _dtPagos.Columns.Add("FormaPago", typeof(string));
            _dtPagos.Columns.Add("Monto", typeof(decimal));
            // Both events keep the summary label in step with the table, including when Quitar
            // deletes a row.
            _dtPagos.RowChanged += (_, _) => ActualizarResumen();
            _dtPagos.RowDeleted += (_, _) => ActualizarResumen();

            var lblTotal = new LabelControl
            {
                Text = $"Total de la compra: {totalCompra:C2}" +
                       (string.IsNullOrWhiteSpace(_nombreProveedor) ? string.Empty : "   Proveedor: " + _nombreProveedor.Trim()),
                Location = new System.Drawing.Point(12, 12)
            };

            _lueForma.Location = new System.Drawing.Point(12, 40);
            _lueForma.Width = 250;
            _lueForma.Properties.DataSource = formasPago;
            _lueForma.Properties.ValueMember = "IdFormaPago";
            _lueForma.Properties.DisplayMember = "Nombre";
            _lueForma.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Forma de pago"));
            _lueForma.Properties.NullText = "(forma de pago)";

            _spnMonto.Location = new System.Drawing.Point(270, 40);
            _spnMonto.Width = 110;
            _spnMonto.Properties.MinValue = 0m;
            _spnMonto.Properties.MaxValue = 999999999m;
            // The spinner starts at the full total, so a single payment that covers everything
            // needs only a form and Agregar.
            _spnMonto.EditValue = totalCompra;

            var btnAgregar = new SimpleButton { Text = "Agregar", Location = new System.Drawing.Point(388, 38), Width = 75 };
            var btnQuitar = new SimpleButton { Text = "Quitar", Location = new System.Drawing.Point(471, 38), Width = 75 };

            _grid.Location = new System.Drawing.Point(12, 72);
            _grid.Size = new System.Drawing.Size(534, 230);
            _grid.MainView = _view;
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _grid.DataSource = _dtPagos;
            // Columns are generated from the DataTable only after it is the grid's data source.
            // The lines below look them up by field name and would fail if this ran earlier.
            _view.PopulateColumns();
            _view.Columns["IdFormaPago"].Visible = false;
            _view.Columns["FormaPago"].Caption = "Forma de pago";
            _view.Columns["Monto"].DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            _view.Columns["Monto"].DisplayFormat.FormatString = "c2";

            _lblResumen.Location = new System.Drawing.Point(12, 310);
            _lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblResumen.Width = 534;

            var btnCredito = new SimpleButton { Text = "Todo a crédito", Location = new System.Drawing.Point(12, 362), Width = 120 };
            var btnAceptar = new SimpleButton { Text = "Aceptar", Location = new System.Drawing.Point(378, 362), Width = 80 };
            var btnCancelar = new SimpleButton
            {
                Text = "Cancelar",
                Location = new System.Drawing.Point(466, 362),
                Width = 80,
                DialogResult = DialogResult.Cancel
            };

            btnAgregar.Click += (_, _) => Agregar();
            // Quitar does nothing when no row is focused, since the handle is then negative.
            btnQuitar.Click += (_, _) => { if (_view.FocusedRowHandle >= 0) _view.DeleteRow(_view.FocusedRowHandle); };
            btnCredito.Click += (_, _) => ElegirTodoACredito();
            btnAceptar.Click += (_, _) => Aceptar();

            Controls.AddRange(new Control[]
            {
                lblTotal, _lueForma, _spnMonto, btnAgregar, btnQuitar, _grid, _lblResumen,
                btnCredito, btnAceptar, btnCancelar
            });
            CancelButton = btnCancelar;
            // Shows the initial zero summary before any row exists.
            ActualizarResumen();
        }

        /// <summary>
        /// Skips rows marked deleted, because reading a deleted DataRow's current values throws.
        /// </summary>
        private IEnumerable<DataRow> Renglones() =>
            _dtPagos.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted);

        /// <summary>Lo pagado con dinero: sin el crédito de proveedor ni el de devolución.</summary>
        private decimal Dinero() => Renglones()
            .Where(r => !EsCredito((int)r["IdFormaPago"]))
            .Sum(r => (decimal)r["Monto"]);

        /// <summary>
        /// A form counts as credit when it is either supplier credit or a devolution credit; Dinero
        /// excludes both.
        /// </summary>
        private static bool EsCredito(int idFormaPago) =>
            FormasPagoFlags.EsCreditoProveedores(idFormaPago) || CreditoCompraUi.EsCreditoDevolucion(idFormaPago);

        private void ActualizarResumen()
        {
            // Unlike Dinero, this sums every row, credit forms included. Example: total 1000 with
            // rows of 600 cash and 300 supplier credit shows 900 captured and 100 owed. Capturing
            // more than the total shows 0 owed because of Math.Max.
            decimal pagado = Renglones().Sum(r => (decimal)r["Monto"]);
            decimal falta = Math.Max(0m, _total - pagado);
            _lblResumen.Text = $"Capturado: {pagado:C2}    Queda a deber al proveedor: {falta:C2}";
        }

        private void Agregar()
        {
            // With no form chosen, nothing is added and no message is shown.
            if (_lueForma.EditValue == null || _lueForma.EditValue == DBNull.Value) return;
            int id = Convert.ToInt32(_lueForma.EditValue);
            decimal monto = Convert.ToDecimal(_spnMonto.EditValue ?? 0m);
            // El crédito de devolución toma su importe en su propia ventana al aceptar.
            if (monto <= 0m && !CreditoCompraUi.EsCreditoDevolucion(id)) return;

            string nombre = FormasPagoFlags.NombreDe(id, _lueForma.Text);
            // Devolution credit skips the suitability check. Every other form must pass
            // MotivoNoSirveParaLaCompra, and a non-null reason is shown as a warning and blocks
            // the row.
            var motivo = CreditoCompraUi.EsCreditoDevolucion(id)
                ? null
                : FormaPagoProveedor.MotivoNoSirveParaLaCompra(nombre, FormasPagoFlags.CasillasProveedor(id));
            if (motivo != null)
            {
                XtraMessageBox.Show(this, motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _dtPagos.Rows.Add(id, nombre, monto);
            // Proposes what is still uncovered for the next row. A total of 1000 after rows of 600
            // and 150 leaves 250; once the rows reach or pass the total, the spinner drops to 0.
            // Credit rows count here too.
            _spnMonto.EditValue = Math.Max(0m, _total - Renglones().Sum(r => (decimal)r["Monto"]));
        }

        private bool AvisoSiHay(string? motivo)
        {
            // Returns true only after showing a reason, so each caller returns as soon as one
            // check objects.
            if (motivo == null) return false;
            XtraMessageBox.Show(this, motivo, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }

        private void ElegirTodoACredito()
        {
            // Going fully on credit is refused when MotivoCreditoSinProveedor objects for this
            // total, given whether a supplier id above zero is known. Otherwise any captured rows
            // are ignored and the dialog closes with OK.
            if (AvisoSiHay(FormaPagoProveedor.MotivoCreditoSinProveedor(_total, _idProveedor > 0))) return;
            TodoACredito = true;
            Pagos = new List<PagoCompraSeleccionado>();
            DialogResult = DialogResult.OK;
        }

        private void Aceptar()
        {
            decimal total = CreditoProveedorPlan.Redondear(_total);
            decimal dinero = Dinero();
            // There is a half-cent tolerance: with a total of 1000.00, cash of 1000.004 passes and
            // 1000.01 is refused. Only cash counts here; credit rows are checked after the picker
            // runs.
            if (dinero > total + 0.005m &&
                AvisoSiHay($"Los pagos capturados ({dinero:C2}) pasan del total de la compra ({total:C2}). Baje el importe de algún renglón."))
                return;

            var pagos = new List<PagoCompraSeleccionado>();
            decimal creditos = 0m;
            // Rows are processed in grid order, so earlier devolution credits shrink what later
            // ones may cover.
            foreach (var r in Renglones())
            {
                int id = (int)r["IdFormaPago"];
                var pago = new PagoCompraSeleccionado
                {
                    IdFormaPago = id,
                    FormaPago = r["FormaPago"]?.ToString() ?? string.Empty,
                    Monto = (decimal)r["Monto"],
                };
                if (CreditoCompraUi.EsCreditoDevolucion(id))
                {
                    // This is what still has to be covered when this credit row is reached, never
                    // below zero. A total of 1000 with 300 cash and an earlier devolution credit
                    // of 500 leaves 200 for this row.
                    var porPagar = CreditoProveedorPlan.Redondear(Math.Max(0m, total - dinero - creditos));
                    // The row's amount is offered only when it is positive; otherwise null is
                    // passed. A null result makes Aceptar return with the dialog still open and
                    // nothing stored.
                    var elegido = CreditoCompraUi.Elegir(this, _idProveedor, _nombreProveedor, porPagar,
                        null, pago.Monto > 0m ? pago.Monto : (decimal?)null, _moneda,
                        "La compra NO se guardó. Cambie la forma de pago de ese renglón o vuelva a aceptar.");
                    if (elegido == null) return;
                    pago.FolioCreditoProveedor = elegido.Value.Folio;
                    pago.IdMovimientoCredito = elegido.Value.IdMovimientoProveedor;
                    pago.MontoCreditoAprobado = elegido.Value.Monto;
                    // The amount approved in the picker replaces whatever was typed in the row,
                    // and it adds to creditos for the rows that follow.
                    pago.Monto = elegido.Value.Monto;
                    creditos += pago.Monto;
                }
                pagos.Add(pago);
            }

            // Once every credit is known, CreditoProveedorPlan decides whether cash plus credits
            // fit within the total.
            if (AvisoSiHay(CreditoProveedorPlan.MotivoCreditoNoCabeEnLaCompra(total, dinero, creditos))) return;
            // Subtracts every row except supplier credit, devolution credits included. For a total
            // of 1000 with 400 cash, 300 devolution credit and a 300 supplier-credit row, queda is
            // 300, and that amount must pass the supplier check.
            decimal queda = total - pagos.Where(p => !FormasPagoFlags.EsCreditoProveedores(p.IdFormaPago)).Sum(p => p.Monto);
            if (AvisoSiHay(FormaPagoProveedor.MotivoCreditoSinProveedor(Math.Max(0m, queda), _idProveedor > 0))) return;

            Pagos = pagos;
            DialogResult = DialogResult.OK;
        }
    }
}
