/*
 * Shows a read-only cash register cut (Corte X) for the current store and register. On Load it
 * first checks that a register is open and, if not, closes the form without filling anything.
 * Otherwise it adds two controls at runtime, an optional per-person button and a folio range
 * label, then calls GenerarCorteX to fill the summary labels, the per-payment-method grid and the
 * totals panel from one result. A blind flag from CorteCandados runs through GenerarCorteX: it
 * replaces amounts with a dash and hides the amount columns. The runtime controls are positioned
 * from designer controls, so InitializeComponent must run before Load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Pedidos;

namespace IxriZo.Cajas;

/// <summary>
/// The designer layout is fixed: a 1030×445 dialog with no maximize or minimize and absolute
/// positions. The runtime controls are placed relative to txtFechaHora and btnCerrar, so moving
/// those also moves the added label and button.
/// </summary>
public class CorteXFrm : XtraForm
{
    private System.ComponentModel.IContainer? components;
    private LabelControl lblTitulo;
    private LabelControl lblAviso;
    private LabelControl lblFechaHora;
    private TextEdit txtFechaHora;
    private GroupControl grpResumen;
    private LabelControl lblNumVentas;
    private LabelControl txtNumVentas;
    private LabelControl lblTotalVentas;
    private LabelControl txtTotalVentas;
    private LabelControl lblTotalDescuentos;
    private LabelControl txtTotalDescuentos;
    private GroupControl grpDesglose;
    private DevExpress.XtraGrid.GridControl gridControlDesglose;
    private DevExpress.XtraGrid.Views.Grid.GridView gridViewDesglose;
    private GroupControl grpTotales;
    private LabelControl lblTotalEfectivo;
    private LabelControl txtTotalEfectivo;
    private LabelControl lblTotalTarjeta;
    private LabelControl txtTotalTarjeta;
    private LabelControl lblTotalTransferencia;
    private LabelControl txtTotalTransferencia;
    private LabelControl lblTotalOtros;
    private LabelControl txtTotalOtros;
    private LabelControl lblGranTotal;
    private LabelControl txtGranTotal;
    private SimpleButton btnCerrar;

    public CorteXFrm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The two Publicar calls each catch their own exceptions, so a failure in either one still
    /// lets GenerarCorteX run.
    /// </summary>
    private void CorteXFrm_Load(object? sender, EventArgs e)
    {
        // El Corte X lee la caja en vivo: sin caja abierta se avisa y no se abre.
        if (!CajaService.RequiereCajaAbierta(this))
        {
            // Close is queued with BeginInvoke so it runs after the Load handler returns. The
            // return skips the date, the extra controls and the whole cut.
            BeginInvoke(new Action(Close));
            return;
        }
        // Takes the server time when available and the local clock otherwise, in the shared
        // document date format.
        txtFechaHora.Text = IxriZo.Core.Impresion.FormatoFechaDocumento
            .FechaHora(HorarioSistema.AhoraDelServidorOLocal());

        // Reporte por repartidor: lo que movió cada persona en el corte.
        PublicarBotonRepartidor();

        // El rango de folios del corte, para poder detectar a primera vista
        // si se traslapa con el corte anterior.
        PublicarRangoFolios();

        // Runs last, after the extra controls exist. It does not read them.
        GenerarCorteX();
    }

    /// <summary>
    /// Del primer al último ticket del corte, a la derecha de la fecha.
    /// Dos cortes consecutivos no deben compartir un folio.
    /// </summary>
    private void PublicarRangoFolios()
    {
        try
        {
            // Placed 16 px right of the date box and 3 px lower. With the designer values (x 130,
            // width 200, top 62), that puts it at (346, 65).
            var lbl = new LabelControl
            {
                Name = "lblRangoFolios",
                Location = new System.Drawing.Point(txtFechaHora.Right + 16, txtFechaHora.Top + 3),
                AutoSizeMode = LabelAutoSizeMode.Default,
                Text = "Folios: —"
            };
            lbl.Appearance.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            lbl.Appearance.Options.UseForeColor = true;
            lbl.ToolTip = "Del primer al último ticket de ESTE corte. Es lo que ampara el corte: "
                + "si se encimara con el corte anterior, dos cortes contarían la misma venta.";
            Controls.Add(lbl);
            // BringToFront puts the label above controls added earlier, since it is added on top
            // of the designer layout.
            lbl.BringToFront();

            using SqlConnection c = SqlConnectionFactory.OpenNew("PublicarRangoFolios");
            // The range covers store, register, operation start time and current cut id. The tuple
            // gives the first folio in Item1 and the last in Item2.
            var foliosPeriodo = CajaService.ObtenerFoliosPeriodo(
                c,
                CajaService.TiendaActual,
                CajaService.CajaActual,
                CajaService.ObtenerFechaHoraInicioOperacion(CajaService.TiendaActual, CajaService.CajaActual),
                CajaService.ObtenerIdCorteCajaActual(),
                null);
            // The no-sales text appears only when both ends are empty or null.
            lbl.Text = string.IsNullOrEmpty(foliosPeriodo.Item1) && string.IsNullOrEmpty(foliosPeriodo.Item2)
                ? "Folios: (sin ventas en este corte)"
                : "Folios: " + foliosPeriodo.Item1 + " a " + foliosPeriodo.Item2;
        }
        catch (Exception ex)
        {
            // Connection or query failures are only logged at debug level, and the label keeps its
            // initial "Folios: —" text.
            AppLogger.Debug("[CorteXFrm] rango de folios: " + ex.Message);
        }
    }

    /// <summary>
    /// Publica el botón que abre el desglose por persona de este corte.
    /// </summary>
    private void PublicarBotonRepartidor()
    {
        try
        {
            // When the service reports the feature disabled, no button is added at all.
            if (!DesgloseRepartidorService.Habilitado())
            {
                return;
            }

            // Placed 160 px left of Cerrar with width 150, which leaves a 10 px gap. With Cerrar
            // at x 910 the button sits at x 750, same top and height.
            var axis = new SimpleButton
            {
                Name = "btnPorRepartidor",
                Text = "Por persona…",
                Location = new System.Drawing.Point(btnCerrar.Left - 160, btnCerrar.Top),
                Size = new System.Drawing.Size(150, btnCerrar.Height)
            };
            axis.ToolTip = "Qué movió cada persona en este corte: el fondo que se llevó, lo que entregó al volver y lo que cobró. Desde ahí se registra lo que entrega un repartidor, que SÍ entra a la caja como incremento.";
            // Each click builds a new modal dialog owned by this form. The using disposes it once
            // ShowDialog returns.
            axis.Click += (_, _) =>
            {
                using var frm = new FrmDesgloseRepartidorCorte();
                frm.ShowDialog(this);
            };
            Controls.Add(axis);
            axis.BringToFront();
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CorteXFrm] botón por repartidor: " + ex.Message);
        }
    }

    public void GenerarCorteX()
    {
        try
        {
            // One call supplies everything this method shows: counts, totals, the grid table and
            // the per-type sums.
            var resultado = CajaService.GenerarCorteX(CajaService.TiendaActual, CajaService.CajaActual);

            // When true, every amount label shows a dash and the amount columns are hidden.
            bool ciego = CorteCandados.CorteXOcultaImportes();

            txtNumVentas.Text = resultado.NumVentas.ToString();
            txtTotalVentas.Text = Imp(resultado.MontoTotalVentas, ciego);
            txtTotalDescuentos.Text = Imp(resultado.TotalDescuentos, ciego);

            // The grid takes the DataTable as its source. The column set therefore comes from the
            // table, which is why every configuration step below looks up columns by name and
            // tolerates absence.
            gridControlDesglose.DataSource = resultado.DesglosePorFormaPago;

            // If the view has no columns, none of the captions, formats, visibility rules or
            // footers are applied. Only the labels below are still filled.
            if (gridViewDesglose.Columns.Count > 0)
            {
                // Fields missing from the table are skipped silently by ConfigurarColumna, so this
                // list may name more columns than the table holds.
                ConfigurarColumna("FormaPago", "Forma de Pago", 140);
                ConfigurarColumna("NumPagos", "# Pagos", 55);
                ConfigurarColumna("SaldoInicial", "Fondo Inicial", 90, "N2");
                ConfigurarColumna("Total", "Ventas", 90, "N2");
                ConfigurarColumna("Cobranza", "Cobranza", 90, "N2");
                ConfigurarColumna("Anticipos", "Anticipos", 90, "N2");
                ConfigurarColumna("Monedero", "Recargas monedero", 100, "N2");
                ConfigurarColumna("TraspasosRecibidos", "Traspasos recibidos", 105, "N2");
                ConfigurarColumna("TraspasosEnviados", "Traspasos enviados", 105, "N2");
                ConfigurarColumna("Retiros", "Retiros", 85, "N2");
                ConfigurarColumna("RetirosCompras", "De compras", 90, "N2");
                ConfigurarColumna("Incrementos", "Incrementos", 90, "N2");
                ConfigurarColumna("Devuelto", "Devoluciones", 90, "N2");
                ConfigurarColumna("TotalReal", "Total en Caja", 100, "N2");

                // Secciones fijas: sólo se ocultan con el corte ciego.
                foreach (string seccionSinCaptura in new[] { "Retiros", "Incrementos", "Cobranza", "Devuelto" })
                {
                    var col = gridViewDesglose.Columns[seccionSinCaptura];
                    if (col != null)
                    {
                        col.Visible = !ciego;
                    }
                }

                // *** Nuevos (anticipos, monedero, traspasos).
                // Se ocultan cuando todo está en cero.
                foreach (string nuevo in new[] { "Anticipos", "Monedero",
                    "TraspasosRecibidos", "TraspasosEnviados" })
                {
                    var col = gridViewDesglose.Columns[nuevo];
                    if (col != null)
                    {
                        // Shown only when not blind and at least one row holds a non-zero value.
                        // For example, Anticipos at 0 and DBNull in every row is hidden, while a
                        // single row at -50 shows it.
                        col.Visible = !ciego && ColumnaConImporte(resultado.DesglosePorFormaPago, nuevo);
                    }
                }

                // Retiro de compras: sólo donde hubo, igual que a crédito.
                {
                    var col = gridViewDesglose.Columns["RetirosCompras"];
                    if (col != null)
                    {
                        // Applies the same non-zero rule through its own helper.
                        col.Visible = !ciego && HayRetirosDeCompras(resultado.DesglosePorFormaPago);
                    }
                }

                // *** A crédito: se oculta cuando no hubo ninguno en el corte.
                ConfigurarColumna("Credito", "A crédito", 90, "N2");
                {
                    var col = gridViewDesglose.Columns["Credito"];
                    if (col != null)
                    {
                        col.Visible = !ciego && HayCredito(resultado.DesglosePorFormaPago);
                    }
                }

                // *** Comisión bancaria y neto a depositar ***
                // Se ocultan cuando ninguna fila trae comisión.
                ConfigurarColumna("ComisionBancaria", "Comisión banco (est.)", 120, "N2");
                ConfigurarColumna("NetoDepositar", "Neto a depositar (est.)", 130, "N2");
                // A single check drives both columns, so commission and net-to-deposit always
                // appear or disappear together.
                bool hayComision = HayComisionBancaria(resultado.DesglosePorFormaPago);
                foreach (string colName in new[] { "ComisionBancaria", "NetoDepositar" })
                {
                    var col = gridViewDesglose.Columns[colName];
                    if (col != null)
                    {
                        col.Visible = !ciego && hayComision;
                    }
                }

                // *** Pie con totales ***
                var colTotal = gridViewDesglose.Columns["Total"];
                if (colTotal != null)
                {
                    colTotal.Visible = !ciego;
                    // In blind mode the footer sum is turned off as well as the column, so no
                    // total leaks through the footer.
                    colTotal.SummaryItem.SummaryType = ciego
                        ? DevExpress.Data.SummaryItemType.None
                        : DevExpress.Data.SummaryItemType.Sum;
                    colTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
                }

                var colReal = gridViewDesglose.Columns["TotalReal"];
                if (colReal != null)
                {
                    // The same rule as Total: visible, with a summed footer, only when not blind.
                    colReal.Visible = !ciego;
                    colReal.SummaryItem.SummaryType = ciego
                        ? DevExpress.Data.SummaryItemType.None
                        : DevExpress.Data.SummaryItemType.Sum;
                    colReal.SummaryItem.DisplayFormat = "Total en Caja: {0:N2}";
                }

                IxriZo.Reportes.GridViewHelper.AsegurarScroll(gridViewDesglose);
            }

            // These labels fill after the grid, so an exception during grid setup leaves them at
            // their previous text.
            txtTotalEfectivo.Text = Imp(resultado.VentasEfectivo, ciego);
            txtTotalTarjeta.Text = Imp(resultado.VentasTarjeta, ciego);
            txtTotalTransferencia.Text = Imp(resultado.VentasTransferencia, ciego);
            txtTotalOtros.Text = Imp(resultado.VentasOtros, ciego);
            txtGranTotal.Text = Imp(resultado.TotalVentas, ciego);
        }
        catch (Exception ex)
        {
            // Any exception is recorded and shown to the user. Labels already set before the
            // failure keep their new values.
            ErroresUi.Registrar("CorteXFrm.GenerarCorteX", ex);
            XtraMessageBox.Show($"Error al generar Corte X: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// ¿Hubo retiros para comprar en alguna fila del desglose? Misma regla que
    /// el resto de las columnas nuevas: si todo da cero, no se muestra la
    /// columna.
    /// </summary>
    internal static bool HayRetirosDeCompras(DataTable? desglose)
    {
        // A null table or a missing column gives false. DBNull cells are skipped, and any other
        // value is converted to decimal, so a non-numeric cell throws.
        if (desglose == null || !desglose.Columns.Contains("RetirosCompras"))
            return false;

        foreach (DataRow row in desglose.Rows)
        {
            if (row["RetirosCompras"] != DBNull.Value
                && Convert.ToDecimal(row["RetirosCompras"]) != 0m)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same scan as HayRetirosDeCompras, over ComisionBancaria. Rows 0, DBNull and 3.20 give true.
    /// </summary>
    internal static bool HayComisionBancaria(DataTable? desglose)
    {
        if (desglose == null || !desglose.Columns.Contains("ComisionBancaria"))
            return false;

        foreach (DataRow row in desglose.Rows)
        {
            if (row["ComisionBancaria"] != DBNull.Value
                && Convert.ToDecimal(row["ComisionBancaria"]) != 0m)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same scan over Credito. An empty table with the column present gives false.
    /// </summary>
    internal static bool HayCredito(DataTable? desglose)
    {
        if (desglose == null || !desglose.Columns.Contains("Credito"))
            return false;

        foreach (DataRow row in desglose.Rows)
        {
            if (row["Credito"] != DBNull.Value && Convert.ToDecimal(row["Credito"]) != 0m)
                return true;
        }
        return false;
    }

    /// <summary>
    /// La columna cuenta si alguna fila trae importe distinto de cero. Si todas
    /// están en cero, ya no hay nada que enseñar. Sin la columna, no.
    /// </summary>
    internal static bool ColumnaConImporte(DataTable? dt, string columna)
    {
        // The general form of the three scans above, used for the column set given by name.
        // Negative amounts count as non-zero.
        if (dt == null || !dt.Columns.Contains(columna))
            return false;

        foreach (DataRow row in dt.Rows)
        {
            if (row[columna] != DBNull.Value && Convert.ToDecimal(row[columna]) != 0m)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A missing column is ignored. The numeric format applies only when one is passed, so text and
    /// count columns keep their default display.
    /// </summary>
    private void ConfigurarColumna(string fieldName, string caption, int width, string format = "")
    {
        var col = gridViewDesglose.Columns[fieldName];
        if (col == null)
        {
            return;
        }
        col.Caption = caption;
        col.Width = width;
        if (!string.IsNullOrEmpty(format))
        {
            col.DisplayFormat.FormatType = FormatType.Numeric;
            // "N2" shows two decimals with group separators, so 1234.5 displays as 1,234.50 under
            // a comma-grouping culture.
            col.DisplayFormat.FormatString = format;
        }
    }

    private void btnCerrar_Click(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Only disposes components when it is set. Child controls are released through base.Dispose.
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
    /// Builds every designer control with absolute coordinates inside BeginInit/EndInit and wires
    /// the Load and Cerrar handlers. In the totals panel the rows step 28 px and the grand total 35
    /// px, giving tops of 35, 63, 91, 119 and 154.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
        this.lblAviso = new DevExpress.XtraEditors.LabelControl();
        this.lblFechaHora = new DevExpress.XtraEditors.LabelControl();
        this.txtFechaHora = new DevExpress.XtraEditors.TextEdit();
        this.grpResumen = new DevExpress.XtraEditors.GroupControl();
        this.lblNumVentas = new DevExpress.XtraEditors.LabelControl();
        this.txtNumVentas = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalVentas = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalVentas = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalDescuentos = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalDescuentos = new DevExpress.XtraEditors.LabelControl();
        this.grpDesglose = new DevExpress.XtraEditors.GroupControl();
        this.gridControlDesglose = new DevExpress.XtraGrid.GridControl();
        this.gridViewDesglose = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.grpTotales = new DevExpress.XtraEditors.GroupControl();
        this.lblTotalEfectivo = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalEfectivo = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalTarjeta = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalTarjeta = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalTransferencia = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalTransferencia = new DevExpress.XtraEditors.LabelControl();
        this.lblTotalOtros = new DevExpress.XtraEditors.LabelControl();
        this.txtTotalOtros = new DevExpress.XtraEditors.LabelControl();
        this.lblGranTotal = new DevExpress.XtraEditors.LabelControl();
        this.txtGranTotal = new DevExpress.XtraEditors.LabelControl();
        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();

        ((System.ComponentModel.ISupportInitialize)(this.txtFechaHora.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpResumen)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpDesglose)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridControlDesglose)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridViewDesglose)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpTotales)).BeginInit();
        this.SuspendLayout();

        // lblTitulo
        this.lblTitulo.Appearance.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
        this.lblTitulo.Location = new System.Drawing.Point(20, 15);
        this.lblTitulo.Name = "lblTitulo";
        this.lblTitulo.Text = "Corte X (Informativo)";

        // lblAviso
        this.lblAviso.Appearance.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Italic);
        this.lblAviso.Appearance.ForeColor = System.Drawing.Color.Gray;
        this.lblAviso.Location = new System.Drawing.Point(20, 40);
        this.lblAviso.Name = "lblAviso";
        this.lblAviso.Text = "Este corte es solo informativo. No cierra ni modifica el estado de la caja.";

        // lblFechaHora
        this.lblFechaHora.Location = new System.Drawing.Point(20, 65);
        this.lblFechaHora.Name = "lblFechaHora";
        this.lblFechaHora.Text = "Fecha y hora:";

        // txtFechaHora
        this.txtFechaHora.Location = new System.Drawing.Point(130, 62);
        this.txtFechaHora.Name = "txtFechaHora";
        this.txtFechaHora.Properties.ReadOnly = true;
        this.txtFechaHora.Size = new System.Drawing.Size(200, 20);

        // grpResumen
        this.grpResumen.Controls.Add(this.lblNumVentas);
        this.grpResumen.Controls.Add(this.txtNumVentas);
        this.grpResumen.Controls.Add(this.lblTotalVentas);
        this.grpResumen.Controls.Add(this.txtTotalVentas);
        this.grpResumen.Controls.Add(this.lblTotalDescuentos);
        this.grpResumen.Controls.Add(this.txtTotalDescuentos);
        this.grpResumen.Location = new System.Drawing.Point(20, 92);
        this.grpResumen.Name = "grpResumen";
        this.grpResumen.Size = new System.Drawing.Size(990, 65);
        this.grpResumen.Text = "Resumen General del Día";

        int yPos = 30;
        this.lblNumVentas.Location = new System.Drawing.Point(15, yPos);
        this.lblNumVentas.Name = "lblNumVentas";
        this.lblNumVentas.Text = "Núm. ventas:";

        this.txtNumVentas.Location = new System.Drawing.Point(100, yPos);
        this.txtNumVentas.Name = "txtNumVentas";
        this.txtNumVentas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtNumVentas.Size = new System.Drawing.Size(60, 18);
        this.txtNumVentas.Text = "0";
        this.txtNumVentas.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
        this.txtNumVentas.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        this.lblTotalVentas.Location = new System.Drawing.Point(175, yPos);
        this.lblTotalVentas.Name = "lblTotalVentas";
        this.lblTotalVentas.Text = "Total ventas:";

        this.txtTotalVentas.Location = new System.Drawing.Point(260, yPos);
        this.txtTotalVentas.Name = "txtTotalVentas";
        this.txtTotalVentas.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalVentas.Size = new System.Drawing.Size(110, 18);
        this.txtTotalVentas.Text = "$0.00";
        this.txtTotalVentas.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
        this.txtTotalVentas.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        this.lblTotalDescuentos.Location = new System.Drawing.Point(385, yPos);
        this.lblTotalDescuentos.Name = "lblTotalDescuentos";
        this.lblTotalDescuentos.Text = "Descuentos:";

        this.txtTotalDescuentos.Location = new System.Drawing.Point(460, yPos);
        this.txtTotalDescuentos.Name = "txtTotalDescuentos";
        this.txtTotalDescuentos.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalDescuentos.Size = new System.Drawing.Size(65, 18);
        this.txtTotalDescuentos.Text = "$0.00";
        this.txtTotalDescuentos.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        // grpDesglose
        this.grpDesglose.Controls.Add(this.gridControlDesglose);
        this.grpDesglose.Location = new System.Drawing.Point(20, 165);
        this.grpDesglose.Name = "grpDesglose";
        this.grpDesglose.Size = new System.Drawing.Size(790, 220);
        this.grpDesglose.Text = "Desglose por Forma de Pago";

        this.gridControlDesglose.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridControlDesglose.MainView = this.gridViewDesglose;
        this.gridControlDesglose.Name = "gridControlDesglose";
        this.gridControlDesglose.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[]
        {
            this.gridViewDesglose
        });

        this.gridViewDesglose.GridControl = this.gridControlDesglose;
        this.gridViewDesglose.Name = "gridViewDesglose";
        this.gridViewDesglose.OptionsBehavior.Editable = false;
        this.gridViewDesglose.OptionsBehavior.ReadOnly = true;
        this.gridViewDesglose.OptionsView.ShowGroupPanel = false;
        this.gridViewDesglose.OptionsView.ShowFooter = true;

        // grpTotales
        this.grpTotales.Controls.Add(this.lblTotalEfectivo);
        this.grpTotales.Controls.Add(this.txtTotalEfectivo);
        this.grpTotales.Controls.Add(this.lblTotalTarjeta);
        this.grpTotales.Controls.Add(this.txtTotalTarjeta);
        this.grpTotales.Controls.Add(this.lblTotalTransferencia);
        this.grpTotales.Controls.Add(this.txtTotalTransferencia);
        this.grpTotales.Controls.Add(this.lblTotalOtros);
        this.grpTotales.Controls.Add(this.txtTotalOtros);
        this.grpTotales.Controls.Add(this.lblGranTotal);
        this.grpTotales.Controls.Add(this.txtGranTotal);
        this.grpTotales.Location = new System.Drawing.Point(820, 165);
        this.grpTotales.Name = "grpTotales";
        this.grpTotales.Size = new System.Drawing.Size(190, 220);
        this.grpTotales.Text = "Totales por Tipo";

        int yTotPos = 35;
        int lblLeftTotal = 15;
        int txtLeftTotal = 105;
        int sizeWidthTotal = 70;

        this.lblTotalEfectivo.Location = new System.Drawing.Point(lblLeftTotal, yTotPos);
        this.lblTotalEfectivo.Name = "lblTotalEfectivo";
        this.lblTotalEfectivo.Text = "Efectivo:";

        this.txtTotalEfectivo.Location = new System.Drawing.Point(txtLeftTotal, yTotPos);
        this.txtTotalEfectivo.Name = "txtTotalEfectivo";
        this.txtTotalEfectivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalEfectivo.Size = new System.Drawing.Size(sizeWidthTotal, 18);
        this.txtTotalEfectivo.Text = "$0.00";
        this.txtTotalEfectivo.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
        this.txtTotalEfectivo.Appearance.ForeColor = System.Drawing.Color.Green;
        this.txtTotalEfectivo.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        yTotPos += 28;
        this.lblTotalTarjeta.Location = new System.Drawing.Point(lblLeftTotal, yTotPos);
        this.lblTotalTarjeta.Name = "lblTotalTarjeta";
        this.lblTotalTarjeta.Text = "Tarjeta:";

        this.txtTotalTarjeta.Location = new System.Drawing.Point(txtLeftTotal, yTotPos);
        this.txtTotalTarjeta.Name = "txtTotalTarjeta";
        this.txtTotalTarjeta.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalTarjeta.Size = new System.Drawing.Size(sizeWidthTotal, 18);
        this.txtTotalTarjeta.Text = "$0.00";
        this.txtTotalTarjeta.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
        this.txtTotalTarjeta.Appearance.ForeColor = System.Drawing.Color.Blue;
        this.txtTotalTarjeta.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        yTotPos += 28;
        this.lblTotalTransferencia.Location = new System.Drawing.Point(lblLeftTotal, yTotPos);
        this.lblTotalTransferencia.Name = "lblTotalTransferencia";
        this.lblTotalTransferencia.Text = "Transferencia:";

        this.txtTotalTransferencia.Location = new System.Drawing.Point(txtLeftTotal, yTotPos);
        this.txtTotalTransferencia.Name = "txtTotalTransferencia";
        this.txtTotalTransferencia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalTransferencia.Size = new System.Drawing.Size(sizeWidthTotal, 18);
        this.txtTotalTransferencia.Text = "$0.00";
        this.txtTotalTransferencia.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        yTotPos += 28;
        this.lblTotalOtros.Location = new System.Drawing.Point(lblLeftTotal, yTotPos);
        this.lblTotalOtros.Name = "lblTotalOtros";
        this.lblTotalOtros.Text = "Otros:";

        this.txtTotalOtros.Location = new System.Drawing.Point(txtLeftTotal, yTotPos);
        this.txtTotalOtros.Name = "txtTotalOtros";
        this.txtTotalOtros.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtTotalOtros.Size = new System.Drawing.Size(sizeWidthTotal, 18);
        this.txtTotalOtros.Text = "$0.00";
        this.txtTotalOtros.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        yTotPos += 35;
        this.lblGranTotal.Location = new System.Drawing.Point(lblLeftTotal, yTotPos);
        this.lblGranTotal.Name = "lblGranTotal";
        this.lblGranTotal.Text = "TOTAL:";
        this.lblGranTotal.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);

        this.txtGranTotal.Location = new System.Drawing.Point(txtLeftTotal, yTotPos);
        this.txtGranTotal.Name = "txtGranTotal";
        this.txtGranTotal.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
        this.txtGranTotal.Size = new System.Drawing.Size(sizeWidthTotal, 22);
        this.txtGranTotal.Text = "$0.00";
        this.txtGranTotal.Appearance.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
        this.txtGranTotal.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;

        // btnCerrar
        this.btnCerrar.Location = new System.Drawing.Point(910, 400);
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(100, 30);
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);

        // Form
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1030, 445);
        this.Controls.Add(this.lblTitulo);
        this.Controls.Add(this.lblAviso);
        this.Controls.Add(this.lblFechaHora);
        this.Controls.Add(this.txtFechaHora);
        this.Controls.Add(this.grpResumen);
        this.Controls.Add(this.grpDesglose);
        this.Controls.Add(this.grpTotales);
        this.Controls.Add(this.btnCerrar);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "CorteXFrm";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Corte X - Informativo";
        this.Load += new System.EventHandler(this.CorteXFrm_Load);
        ((System.ComponentModel.ISupportInitialize)(this.txtFechaHora.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpResumen)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpDesglose)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridControlDesglose)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.gridViewDesglose)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grpTotales)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Con el candado de corte activo un cajero no debe ver los importes.
    /// Se respeta el formato numérico de toda la pantalla.
    /// </summary>
    private static string Imp(decimal v, bool ciego) => ciego ? "——" : "$" + v.ToString("N2");
}
