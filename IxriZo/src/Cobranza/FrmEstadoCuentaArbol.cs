/*
 * Shows what each customer owes as a read-only tree of customers, documents and individual charges
 * or credits. A click reads the filters on the UI thread. On a background task it loads each
 * selected customer's active movements, with the linked sale and that sale's latest invoice, and
 * folds them into a flat Id/IdPadre table. Only after that, and only if the form still exists, is
 * the table bound. The summed customer balances are compared with the summed SaldoActual values,
 * and the footer label reports whether they match to the cent. The Consultar button stays disabled
 * while a query runs, so two queries never overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using IxriZo.Consultas;
using IxriZo.Core.Cobranza;
using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Cobranza
{
    /// <summary>
    /// «Lo que me deben, documento por documento»: el estado de cuenta por cliente en
    /// un ÁRBOL — cabecero = cliente; nodos = documentos con acumulado; hijos = cargos/abonos del
    /// documento. Lee el LIBRO (MovimientosClientes) y lo compara contra el saldo de la ficha.
    /// </summary>
    public sealed class FrmEstadoCuentaArbol : PantallaConsultaForm
    {
        /// <summary>
        /// Caption restored on the button after every query, since the button shows a progress text
        /// while it is disabled.
        /// </summary>
        private const string TextoConsultar = "Consultar";

        private System.ComponentModel.IContainer? components = null;
        private FlowLayoutPanel flpFiltros;
        private FlowLayoutPanel flpCeldaCliente;
        private LabelControl lblCliente;
        private LookUpEdit lkpCliente;
        private CheckEdit chkConSaldo;
        private FlowLayoutPanel flpCeldaTope;
        private LabelControl lblTope;
        private SpinEdit spinTope;
        private SimpleButton btnConsultar;
        private SimpleButton btnExpandir;
        private SimpleButton btnColapsar;
        private TreeList tlCxc;
        private TreeListColumn colDocumento;
        private TreeListColumn colFecha;
        private TreeListColumn colReferencia;
        private TreeListColumn colCargo;
        private TreeListColumn colAbono;
        private TreeListColumn colSaldo;
        private LabelControl lblCuadre;

        public FrmEstadoCuentaArbol()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it needs the column objects created there.
            ConfigurarUi();
        }

        /// <summary>
        /// Las celdas de dinero siempre con FormatoDinero.
        /// </summary>
        private void ConfigurarUi()
        {
            // Only the three money columns get the numeric format; Documento, Fecha and Referencia
            // hold plain strings built in ArmarArbol.
            foreach (TreeListColumn col in new[] { colCargo, colAbono, colSaldo })
            {
                col.Format.FormatType = FormatType.Numeric;
                col.Format.FormatString = FormatoDinero;
            }
        }

        private void FrmEstadoCuentaArbol_Load(object? sender, EventArgs e)
        {
            try { ReporteFiltros.CargarClientes(lkpCliente); }
            catch (Exception ex) { Error("Cargar clientes", ex); }

            // A lookup without a DataTable source means loading failed; the query still runs,
            // because a null customer id selects every customer up to the limit.
            if (lkpCliente.Properties.DataSource is not DataTable)
            {
                MostrarAviso("No se pudo cargar la lista de clientes; revise la conexión y vuelva a abrir la ventana. Con el cliente en blanco, «Consultar» trae a todos los clientes.", ColorSemantico.Neutro);
            }
        }

        /// <summary>
        /// The awaited method catches its own exceptions, so this async void handler does not let
        /// them escape.
        /// </summary>
        private async void btnConsultar_Click(object? sender, EventArgs e) => await ConsultarArbolCxcAsync();

        private void btnExpandir_Click(object? sender, EventArgs e)
        {
            // A failure here only goes to the debug log, because expanding or collapsing is
            // cosmetic.
            try { tlCxc.ExpandAll(); }
            catch (Exception ex) { AppLogger.Debug("[EstadoCuentaArbol] expandir (árbol vacío): " + ex.Message); }
        }

        private void btnColapsar_Click(object? sender, EventArgs e)
        {
            try { tlCxc.CollapseAll(); }
            catch (Exception ex) { AppLogger.Debug("[EstadoCuentaArbol] colapsar (árbol vacío): " + ex.Message); }
        }

        /// <summary>
        /// Realce visual por nivel: cliente en negrita; documento normal; hijo atenuado. Columna Saldo:
        /// negativo con ColorSemantico.Bueno, positivo con ColorSemantico.Malo; cero sin color.
        /// </summary>
        private void tlCxc_NodeCellStyle(object? sender, GetCustomNodeCellStyleEventArgs e)
        {
            try
            {
                // Nivel comes from ArmarArbol: 0 is the customer, 1 the document, 2 the movement.
                // A conversion failure falls to the catch below and leaves the default style.
                int nivel = Convert.ToInt32(e.Node.GetValue("Nivel") ?? 0);
                if (nivel == 0)
                {
                    e.Appearance.FontStyleDelta = FontStyle.Bold;
                    e.Appearance.Options.UseFont = true;
                }
                else if (nivel == 2)
                {
                    e.Appearance.ForeColor = TemaTouch.TextoTenue;
                    e.Appearance.Options.UseForeColor = true;
                }

                if (e.Column?.FieldName == "Saldo")
                {
                    object? v = e.Node.GetValue("Saldo");
                    if (v != null && v != DBNull.Value)
                    {
                        decimal saldo = Convert.ToDecimal(v);
                        // A half-cent margin treats rounding residue as zero. A negative balance
                        // means a credit in the customer's favour. Movement rows carry DBNull in
                        // Saldo and stay uncoloured.
                        if (saldo < -0.005m)
                        {
                            e.Appearance.ForeColor = ColorSemantico.Bueno;
                            e.Appearance.Options.UseForeColor = true;
                        }
                        else if (saldo > 0.005m)
                        {
                            e.Appearance.ForeColor = ColorSemantico.Malo;
                            e.Appearance.Options.UseForeColor = true;
                        }
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[EstadoCuentaArbol] estilo nodo: " + ex.Message); }
        }

        // ------------------------------------------------------------------ muestra / decimales

        private void MostrarAviso(string texto, Color color)
        {
            // This one footer label carries progress, empty-result, error and reconciliation
            // messages alike.
            lblCuadre.Text = texto;
            lblCuadre.Appearance.ForeColor = color;
            lblCuadre.Appearance.Options.UseForeColor = true;
        }

        private async Task ConsultarArbolCxcAsync()
        {
            // Guards against re-entry, for example a second click before the button is disabled.
            if (!btnConsultar.Enabled) return;

            // Filter values are read here on the UI thread, because the background task below must
            // not touch controls.
            int? idCliente = ReporteFiltros.ClienteSeleccionado(lkpCliente);
            // Clamps the value to at least 1, so TOP (@tope) never receives zero or a negative
            // number.
            int tope = Math.Max(1, Convert.ToInt32(spinTope.Value));
            bool soloConSaldo = chkConSaldo.Checked;

            btnConsultar.Enabled = false;
            btnConsultar.Text = "Consultando…";
            UseWaitCursor = true;
            MostrarAviso("Consultando el libro de cuentas por cobrar…", ColorSemantico.Neutro);

            try
            {
                // Both the SQL read and the tree building run off the UI thread. Only the finished
                // record comes back.
                ResultadoArbol r = await Task.Run(() =>
                {
                    DataTable libro = LeerLibroCxc(idCliente, tope, soloConSaldo);
                    // A null Nodos is the signal for "no rows", handled below by clearing the
                    // tree.
                    if (libro.Rows.Count == 0) return new ResultadoArbol(null, 0m, 0m, 0);
                    return new ResultadoArbol(ArmarArbol(libro, out decimal totalLibro, out decimal totalFicha, out int clientes), totalLibro, totalFicha, clientes);
                });

                // The form may have been closed during the await. Touching its controls then would
                // fail, so nothing is shown.
                if (IsDisposed) return;

                if (r.Nodos == null)
                {
                    tlCxc.DataSource = null;
                    MostrarAviso("Sin movimientos para ese filtro.", ColorSemantico.Neutro);
                    return;
                }

                tlCxc.DataSource = r.Nodos;
                // Level 0 expanded shows the customer rows with their document nodes, while each
                // document's movements stay collapsed.
                tlCxc.ExpandToLevel(0);   // se ven los clientes con su acumulado; cada documento se abre aparte

                // A difference under 0.01 counts as a match. For example, a book total of 1,250.00
                // against a card total of 1,249.995 differs by 0.005 and matches. A book total of
                // 1,250.00 against 1,200.00 shows a DIFERENCIA of 50.00 in the "Malo" colour.
                decimal difTotal = Math.Abs(r.TotalLibro - r.TotalFicha);
                bool cuadraTotal = difTotal < 0.01m;
                string mensaje = cuadraTotal
                    ? $"{r.Clientes} cliente(s) · Saldo del libro {r.TotalLibro.ToString(FormatoDinero)} — cuadra con la ficha."
                    : $"{r.Clientes} cliente(s) · Libro {r.TotalLibro.ToString(FormatoDinero)} vs ficha (Clientes.SaldoActual) {r.TotalFicha.ToString(FormatoDinero)} · DIFERENCIA {difTotal.ToString(FormatoDinero)} → revisar en Clientes → Verificación de saldo.";
                MostrarAviso(mensaje, cuadraTotal ? ColorSemantico.Bueno : ColorSemantico.Malo);
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                tlCxc.DataSource = null;
                MostrarAviso("No se pudo consultar el libro de cuentas por cobrar. Vuelva a intentarlo con «Consultar».", ColorSemantico.Neutro);
                Error("ConsultarArbolCxc", ex);
            }
            finally
            {
                // The finally block restores the cursor and the button on success, on an empty
                // result and on error alike, but only while the form is alive.
                if (!IsDisposed)
                {
                    UseWaitCursor = false;
                    btnConsultar.Text = TextoConsultar;
                    btnConsultar.Enabled = true;
                }
            }
        }

        // ------------------------------------------------------------------ datos (fuera del hilo de UI)

        /// <summary>
        /// Libro de clientes seleccionados + documento ligado (Ventas.Folio y último Facturas).
        /// </summary>
        private static DataTable LeerLibroCxc(int? idCliente, int tope, bool soloConSaldo)
        {
            // The connection is opened and disposed within this call, on the background thread.
            using var con = SqlConnectionFactory.OpenNew();

            // IdVenta NULL (cargos/abonos manuales, saldo inicial) queda sin Facturas.
            bool facturasPorVenta = ReporteFiltros.ColExiste(con, "Facturas", "IdVenta");
            // When Facturas has no IdVenta column, typed NULL columns keep the same result shape,
            // so DescribirDocumento can read the invoice fields either way.
            string colFolioFactura = facturasPorVenta
                ? "fac.Serie AS SerieFactura, fac.Folio AS FolioFactura, fac.UUID AS UuidFactura"
                : "CAST(NULL AS NVARCHAR(10)) AS SerieFactura, CAST(NULL AS INT) AS FolioFactura, CAST(NULL AS NVARCHAR(100)) AS UuidFactura";
            // OUTER APPLY keeps movements with no invoice and, when a sale has several invoices,
            // takes the one with the highest IdFactura.
            string joinFactura = facturasPorVenta
                ? @"OUTER APPLY (SELECT TOP 1 f.Serie, f.Folio, f.UUID
                                 FROM dbo.Facturas f
                                 WHERE f.IdVenta = m.IdVenta
                                 ORDER BY f.IdFactura DESC) fac"
                : string.Empty;

            // The CTE selects up to @tope customers, largest absolute card balance first. The
            // INNER JOIN then drops customers with no active movement (a NULL Activo counts as
            // active); those customers add neither to the count nor to the card total. ArmarArbol
            // depends on each customer's rows arriving together. The ORDER BY by name and then
            // IdCliente guarantees this even for duplicate names. It also puts sale-linked
            // movements before unlinked ones, by sale and then by date.
            string sql = $@"
;WITH cli AS (
    SELECT TOP (@tope) c.IdCliente, c.Nombre, c.Clave, ISNULL(c.SaldoActual,0) AS SaldoFicha
    FROM dbo.Clientes c
    WHERE (@idCliente IS NULL OR c.IdCliente = @idCliente)
      AND (@soloSaldo = 0 OR ABS(ISNULL(c.SaldoActual,0)) >= 0.01)
    ORDER BY ABS(ISNULL(c.SaldoActual,0)) DESC, c.Nombre
)
SELECT  cli.IdCliente, cli.Nombre AS Cliente, cli.Clave AS ClaveCliente, cli.SaldoFicha,
        m.IdMovimientoCliente, m.Fecha, ISNULL(m.Concepto,'') AS Concepto, m.Monto,
        m.IdVenta, m.Referencia, m.Observaciones,
        v.Folio AS FolioVenta,
        {colFolioFactura}
FROM        cli
INNER JOIN  dbo.MovimientosClientes m ON m.IdCliente = cli.IdCliente AND ISNULL(m.Activo,1) = 1
LEFT  JOIN  dbo.Ventas v              ON v.IdVenta   = m.IdVenta
{joinFactura}
ORDER BY cli.Nombre, cli.IdCliente,
         CASE WHEN m.IdVenta IS NULL THEN 1 ELSE 0 END, m.IdVenta,
         m.Fecha, m.IdMovimientoCliente;";
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, con);
            cmd.Parameters.Add("@tope", SqlDbType.Int).Value = tope;
            // A null id is sent as DBNull, which makes the "@idCliente IS NULL" branch select
            // every customer.
            cmd.Parameters.Add("@idCliente", SqlDbType.Int).Value = (object?)idCliente ?? DBNull.Value;
            cmd.Parameters.Add("@soloSaldo", SqlDbType.Bit).Value = soloConSaldo;

            DataTable tbl = new DataTable();
            using var adp = new Microsoft.Data.SqlClient.SqlDataAdapter(cmd);
            adp.Fill(tbl);
            return tbl;
        }

        /// <summary>
        /// Arma el árbol plano (Id / IdPadre).
        /// Nivel 0 = cliente (acumulado): cargos menos abonos de todo su libro.
        /// Nivel 1 = documento ligado a la venta; movimientos sin IdVenta (saldo inicial,
        ///           cargos y abonos manuales) se agrupan en un nodo "Sin documento ligado".
        /// Nivel 2 = cada movimiento: concepto + referencia + fecha; el saldo queda en el
        ///           documento (cargos menos abonos).
        /// </summary>
        private static DataTable ArmarArbol(DataTable libro, out decimal totalLibro, out decimal totalFicha, out int clientes)
        {
            // Id and IdPadre match the tree's KeyFieldName and ParentFieldName. Fecha is stored as
            // already formatted text.
            DataTable arbol = new DataTable();
            arbol.Columns.Add("Id", typeof(int));
            arbol.Columns.Add("IdPadre", typeof(int));
            arbol.Columns.Add("Nivel", typeof(int));
            arbol.Columns.Add("Documento", typeof(string));
            arbol.Columns.Add("Fecha", typeof(string));
            arbol.Columns.Add("Referencia", typeof(string));
            arbol.Columns.Add("Cargo", typeof(decimal));
            arbol.Columns.Add("Abono", typeof(decimal));
            arbol.Columns.Add("Saldo", typeof(decimal));

            totalLibro = 0m;
            totalFicha = 0m;
            clientes = 0;
            // Ids are sequential from 1 across all node levels. Customer nodes use -1 as their
            // parent, so they become roots.
            int idSeq = 1;

            // A sentinel no real IdCliente is expected to take, so the first row always opens a
            // customer node.
            int idClienteActual = int.MinValue;
            decimal saldoCliente = 0m;
            DataRow? nodoCliente = null;
            // Both dictionaries are per customer and keyed by IdVenta, where 0 stands for
            // movements without a sale.
            var nodosDoc = new Dictionary<int, DataRow>();
            var saldosDoc = new Dictionary<int, decimal>();

            // Copies the accumulated document balances and the customer balance into their rows,
            // then clears the dictionaries. It must run at each customer change and once after the
            // loop, or the last customer keeps zero balances.
            void CerrarCliente()
            {
                if (nodoCliente == null) return;
                foreach (var kv in saldosDoc) nodosDoc[kv.Key]["Saldo"] = kv.Value;
                nodoCliente["Saldo"] = saldoCliente;
                nodosDoc.Clear();
                saldosDoc.Clear();
            }

            foreach (DataRow r in libro.Rows)
            {
                int idCliente = Convert.ToInt32(r["IdCliente"]);
                if (idCliente != idClienteActual)
                {
                    CerrarCliente();
                    idClienteActual = idCliente;
                    saldoCliente = 0m;
                    clientes++;
                    // SaldoFicha repeats on every row of a customer, so it is added only once, on
                    // that customer's first row.
                    totalFicha += Dec(r["SaldoFicha"]);

                    nodoCliente = arbol.NewRow();
                    nodoCliente["Id"] = idSeq++;
                    nodoCliente["IdPadre"] = -1;
                    nodoCliente["Nivel"] = 0;
                    nodoCliente["Documento"] = (Txt(r["ClaveCliente"]) + " " + Txt(r["Cliente"])).Trim();
                    nodoCliente["Cargo"] = 0m;
                    nodoCliente["Abono"] = 0m;
                    nodoCliente["Saldo"] = 0m;
                    arbol.Rows.Add(nodoCliente);
                }

                string concepto = Txt(r["Concepto"]);
                decimal monto = Dec(r["Monto"]);
                CobranzaSaldoCalculo.Naturaleza nat = CobranzaSaldoCalculo.Clasificar(concepto);
                // Neutral movements are skipped after the customer node exists. A customer whose
                // movements are all neutral still appears, with zero totals.
                if (nat == CobranzaSaldoCalculo.Naturaleza.Neutro) continue;

                int idVenta = r["IdVenta"] == DBNull.Value ? 0 : Convert.ToInt32(r["IdVenta"]);
                if (!nodosDoc.TryGetValue(idVenta, out DataRow? nodoDoc))
                {
                    nodoDoc = arbol.NewRow();
                    nodoDoc["Id"] = idSeq++;
                    nodoDoc["IdPadre"] = nodoCliente!["Id"];
                    nodoDoc["Nivel"] = 1;
                    nodoDoc["Documento"] = idVenta == 0
                        ? "Sin documento ligado (saldo inicial, cargos y abonos manuales)"
                        : DescribirDocumento(r);
                    // The document date is that of its first non-neutral movement, which is the
                    // earliest by the query's ordering.
                    nodoDoc["Fecha"] = idVenta == 0 ? string.Empty : FechaTexto(r["Fecha"]);
                    nodoDoc["Referencia"] = string.Empty;
                    nodoDoc["Cargo"] = 0m;
                    nodoDoc["Abono"] = 0m;
                    nodoDoc["Saldo"] = 0m;
                    arbol.Rows.Add(nodoDoc);
                    nodosDoc[idVenta] = nodoDoc;
                    saldosDoc[idVenta] = 0m;
                }

                DataRow nodoMov = arbol.NewRow();
                nodoMov["Id"] = idSeq++;
                nodoMov["IdPadre"] = nodoDoc["Id"];
                nodoMov["Nivel"] = 2;
                nodoMov["Documento"] = EtiquetaConcepto(concepto);
                nodoMov["Fecha"] = FechaTexto(r["Fecha"]);
                nodoMov["Referencia"] = Txt(r["Referencia"]);

                // Each amount updates the movement, the document and the customer in step. For
                // example, a 1,000 "Venta" charge and a 400 "Pago" credit on one sale give the
                // document Cargo 1,000, Abono 400 and Saldo 600. The customer node shows the same
                // figures if that is its only sale.
                if (nat == CobranzaSaldoCalculo.Naturaleza.Cargo)
                {
                    nodoMov["Cargo"] = monto;
                    nodoMov["Abono"] = 0m;
                    nodoDoc["Cargo"] = Dec(nodoDoc["Cargo"]) + monto;
                    nodoCliente!["Cargo"] = Dec(nodoCliente["Cargo"]) + monto;
                    saldosDoc[idVenta] += monto;
                    saldoCliente += monto;
                }
                else
                {
                    nodoMov["Cargo"] = 0m;
                    nodoMov["Abono"] = monto;
                    nodoDoc["Abono"] = Dec(nodoDoc["Abono"]) + monto;
                    nodoCliente!["Abono"] = Dec(nodoCliente["Abono"]) + monto;
                    saldosDoc[idVenta] -= monto;
                    saldoCliente -= monto;
                }
                // Movements carry no balance, so the style handler leaves their Saldo cell
                // uncoloured.
                nodoMov["Saldo"] = DBNull.Value;
                arbol.Rows.Add(nodoMov);
            }
            CerrarCliente();

            // The book total is taken from the customer nodes only after CerrarCliente has filled
            // the last one.
            foreach (DataRow r in arbol.Rows)
                if (Convert.ToInt32(r["Nivel"]) == 0) totalLibro += Dec(r["Saldo"]);

            return arbol;
        }

        /// <summary>
        /// Uses the sale folio when present and "Venta #IdVenta" otherwise. Invoice text is
        /// appended when the series or the folio is non-empty, with a dash only when both are
        /// present. For example, sale folio 120 with series "A" and folio 15 gives "Venta 120  ·
        /// Factura A-15".
        /// </summary>
        private static string DescribirDocumento(DataRow r)
        {
            string folio = Txt(r["FolioVenta"]);
            string desc = folio.Length > 0 ? "Venta " + folio : "Venta #" + Txt(r["IdVenta"]);
            string serie = Txt(r["SerieFactura"]);
            string folioFac = Txt(r["FolioFactura"]);
            if (serie.Length > 0 || folioFac.Length > 0)
                desc += "  ·  Factura " + serie + (serie.Length > 0 && folioFac.Length > 0 ? "-" : "") + folioFac;
            return desc;
        }

        /// <summary>
        /// Etiqueta legible por clave de concepto; una clave desconocida se muestra tal cual.
        /// </summary>
        private static string EtiquetaConcepto(string concepto) => concepto switch
        {
            "Venta" => "Cargo por venta a crédito",
            "SaldoInicial" => "Saldo inicial de la ficha",
            "OtrosCargos" => "Otro cargo",
            "Pago" => "Pago",
            "ComplementoPago" => "Complemento de pago (REP)",
            "NotaCredito" => "Nota de crédito",
            "Devolucion" => "Devolución de mercancía",
            "Bonificacion" => "Bonificación",
            "Descuento" => "Descuento posterior",
            "OtrosAbonos" => "Otro abono",
            "" => "Movimiento sin concepto (histórico)",
            _ => concepto,
        };

        /// <summary>
        /// A null value, or one that cannot be converted to a date, gives an empty string instead
        /// of an exception.
        /// </summary>
        private static string FechaTexto(object? v)
        {
            if (v == null || v == DBNull.Value) return string.Empty;
            try { return FormatoFechaDocumento.SoloFecha(Convert.ToDateTime(v)); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Null and DBNull count as zero, so running sums never fail on missing amounts.
        /// </summary>
        private static decimal Dec(object? v) => v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);

        /// <summary>
        /// Null and DBNull become an empty string, so callers can test Length without null checks.
        /// </summary>
        private static string Txt(object? v) => (v == null || v == DBNull.Value) ? string.Empty : Convert.ToString(v) ?? string.Empty;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires the tree to the Id and IdPadre columns, makes it read-only with an always-visible
        /// search box, and limits the customer count to 1–500 with a default of 50. "Solo con
        /// saldo" starts checked.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new FlowLayoutPanel();
            flpCeldaCliente = new FlowLayoutPanel();
            lblCliente = new LabelControl();
            lkpCliente = new LookUpEdit();
            chkConSaldo = new CheckEdit();
            flpCeldaTope = new FlowLayoutPanel();
            lblTope = new LabelControl();
            spinTope = new SpinEdit();
            btnConsultar = new SimpleButton();
            btnExpandir = new SimpleButton();
            btnColapsar = new SimpleButton();
            tlCxc = new TreeList();
            colDocumento = new TreeListColumn();
            colFecha = new TreeListColumn();
            colReferencia = new TreeListColumn();
            colCargo = new TreeListColumn();
            colAbono = new TreeListColumn();
            colSaldo = new TreeListColumn();
            lblCuadre = new LabelControl();
            flpFiltros.SuspendLayout();
            flpCeldaCliente.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkConSaldo.Properties).BeginInit();
            flpCeldaTope.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spinTope.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)tlCxc).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(flpCeldaCliente);
            flpFiltros.Controls.Add(chkConSaldo);
            flpFiltros.Controls.Add(flpCeldaTope);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Controls.Add(btnExpandir);
            flpFiltros.Controls.Add(btnColapsar);
            flpFiltros.Dock = DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            //
            // flpCeldaCliente
            //
            flpCeldaCliente.AutoSize = true;
            flpCeldaCliente.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpCeldaCliente.Controls.Add(lblCliente);
            flpCeldaCliente.Controls.Add(lkpCliente);
            flpCeldaCliente.Margin = new Padding(0, 3, 12, 3);
            flpCeldaCliente.Name = "flpCeldaCliente";
            flpCeldaCliente.TabIndex = 0;
            flpCeldaCliente.WrapContents = false;
            //
            // lblCliente
            //
            lblCliente.Anchor = AnchorStyles.Left;
            lblCliente.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblCliente.Margin = new Padding(0, 3, 4, 3);
            lblCliente.Name = "lblCliente";
            lblCliente.Size = new Size(40, 15);
            lblCliente.TabIndex = 0;
            lblCliente.Text = "Cliente:";
            //
            // lkpCliente
            //
            lkpCliente.Margin = new Padding(0, 3, 0, 3);
            lkpCliente.Name = "lkpCliente";
            lkpCliente.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lkpCliente.Properties.NullText = "(Todos los clientes)";
            lkpCliente.Size = new Size(260, 20);
            lkpCliente.TabIndex = 1;
            //
            // chkConSaldo
            //
            chkConSaldo.Anchor = AnchorStyles.Left;
            chkConSaldo.EditValue = true;
            chkConSaldo.Margin = new Padding(0, 3, 12, 3);
            chkConSaldo.Name = "chkConSaldo";
            chkConSaldo.Properties.Caption = "Solo con saldo";
            chkConSaldo.Size = new Size(120, 20);
            chkConSaldo.TabIndex = 1;
            //
            // flpCeldaTope
            //
            flpCeldaTope.AutoSize = true;
            flpCeldaTope.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpCeldaTope.Controls.Add(lblTope);
            flpCeldaTope.Controls.Add(spinTope);
            flpCeldaTope.Margin = new Padding(0, 3, 12, 3);
            flpCeldaTope.Name = "flpCeldaTope";
            flpCeldaTope.TabIndex = 2;
            flpCeldaTope.WrapContents = false;
            //
            // lblTope
            //
            lblTope.Anchor = AnchorStyles.Left;
            lblTope.AutoSizeMode = LabelAutoSizeMode.Horizontal;
            lblTope.Margin = new Padding(0, 3, 4, 3);
            lblTope.Name = "lblTope";
            lblTope.Size = new Size(104, 15);
            lblTope.TabIndex = 0;
            lblTope.Text = "Máximo de clientes:";
            //
            // spinTope
            //
            spinTope.EditValue = new decimal(new int[] { 50, 0, 0, 0 });
            spinTope.Margin = new Padding(0, 3, 0, 3);
            spinTope.Name = "spinTope";
            spinTope.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            spinTope.Properties.IsFloatValue = false;
            spinTope.Properties.MaxValue = new decimal(new int[] { 500, 0, 0, 0 });
            spinTope.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spinTope.Size = new Size(70, 20);
            spinTope.TabIndex = 1;
            spinTope.ToolTip = "Cuántos clientes, de mayor a menor saldo. Cada uno entra con su libro completo.";
            //
            // btnConsultar
            //
            btnConsultar.Anchor = AnchorStyles.Left;
            btnConsultar.Margin = new Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new Size(110, 32);
            btnConsultar.TabIndex = 3;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            //
            // btnExpandir
            //
            btnExpandir.Anchor = AnchorStyles.Left;
            btnExpandir.Margin = new Padding(0, 3, 12, 3);
            btnExpandir.Name = "btnExpandir";
            btnExpandir.Size = new Size(120, 32);
            btnExpandir.TabIndex = 4;
            btnExpandir.Text = "Expandir todo";
            btnExpandir.Click += btnExpandir_Click;
            //
            // btnColapsar
            //
            btnColapsar.Anchor = AnchorStyles.Left;
            btnColapsar.Margin = new Padding(0, 3, 12, 3);
            btnColapsar.Name = "btnColapsar";
            btnColapsar.Size = new Size(100, 32);
            btnColapsar.TabIndex = 5;
            btnColapsar.Text = "Colapsar";
            btnColapsar.Click += btnColapsar_Click;
            //
            // tlCxc
            //
            tlCxc.Columns.AddRange(new TreeListColumn[] { colDocumento, colFecha, colReferencia, colCargo, colAbono, colSaldo });
            tlCxc.Dock = DockStyle.Fill;
            tlCxc.KeyFieldName = "Id";
            tlCxc.Name = "tlCxc";
            tlCxc.OptionsBehavior.Editable = false;
            tlCxc.OptionsBehavior.PopulateServiceColumns = false;
            tlCxc.OptionsFind.AlwaysVisible = true;
            tlCxc.OptionsFind.FindMode = FindMode.Always;
            tlCxc.OptionsView.ShowHorzLines = false;
            tlCxc.OptionsView.ShowIndicator = false;
            tlCxc.ParentFieldName = "IdPadre";
            tlCxc.TabIndex = 1;
            tlCxc.NodeCellStyle += tlCxc_NodeCellStyle;
            //
            // colDocumento
            //
            colDocumento.Caption = "Documento / concepto";
            colDocumento.FieldName = "Documento";
            colDocumento.Name = "colDocumento";
            colDocumento.Visible = true;
            colDocumento.VisibleIndex = 0;
            colDocumento.Width = 340;
            //
            // colFecha
            //
            colFecha.Caption = "Fecha";
            colFecha.FieldName = "Fecha";
            colFecha.Name = "colFecha";
            colFecha.Visible = true;
            colFecha.VisibleIndex = 1;
            colFecha.Width = 90;
            //
            // colReferencia
            //
            colReferencia.Caption = "Referencia";
            colReferencia.FieldName = "Referencia";
            colReferencia.Name = "colReferencia";
            colReferencia.Visible = true;
            colReferencia.VisibleIndex = 2;
            colReferencia.Width = 170;
            //
            // colCargo
            //
            colCargo.AppearanceCell.Options.UseTextOptions = true;
            colCargo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            colCargo.Caption = "Cargo";
            colCargo.FieldName = "Cargo";
            colCargo.Name = "colCargo";
            colCargo.Visible = true;
            colCargo.VisibleIndex = 3;
            colCargo.Width = 110;
            //
            // colAbono
            //
            colAbono.AppearanceCell.Options.UseTextOptions = true;
            colAbono.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            colAbono.Caption = "Abono";
            colAbono.FieldName = "Abono";
            colAbono.Name = "colAbono";
            colAbono.Visible = true;
            colAbono.VisibleIndex = 4;
            colAbono.Width = 110;
            //
            // colSaldo
            //
            colSaldo.AppearanceCell.Options.UseTextOptions = true;
            colSaldo.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            colSaldo.Caption = "Saldo";
            colSaldo.FieldName = "Saldo";
            colSaldo.Name = "colSaldo";
            colSaldo.Visible = true;
            colSaldo.VisibleIndex = 5;
            colSaldo.Width = 110;
            //
            // lblCuadre
            //
            lblCuadre.Appearance.Options.UseTextOptions = true;
            lblCuadre.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblCuadre.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblCuadre.Dock = DockStyle.Bottom;
            lblCuadre.Name = "lblCuadre";
            lblCuadre.Padding = new Padding(8, 4, 8, 4);
            lblCuadre.Size = new Size(1180, 23);
            lblCuadre.TabIndex = 2;
            lblCuadre.Text = "Elija un cliente (o deje «todos») y presione Consultar.";
            //
            // FrmEstadoCuentaArbol
            //
            ClientSize = new Size(1180, 700);
            Controls.Add(tlCxc);
            Controls.Add(lblCuadre);
            Controls.Add(flpFiltros);
            MinimumSize = new Size(880, 460);
            Name = "FrmEstadoCuentaArbol";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Lo que me deben, documento por documento";
            Load += FrmEstadoCuentaArbol_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            flpCeldaCliente.ResumeLayout(false);
            flpCeldaCliente.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)lkpCliente.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkConSaldo.Properties).EndInit();
            flpCeldaTope.ResumeLayout(false);
            flpCeldaTope.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spinTope.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)tlCxc).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>Resultado de la consulta/armado hecho en el hilo de fondo (registro nativo).</summary>
        private sealed record ResultadoArbol(DataTable? Nodos, decimal TotalLibro, decimal TotalFicha, int Clientes);
    }
}
