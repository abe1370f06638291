using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Ventas;
using IxriZo.Cajas;
using IxriZo.Security;
using IxriZo.Helpers;
using IxriZo.Fiscal;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Core.Datos;
using IxriZo.Core.Reportes;
namespace IxriZo.CFDI;

/// <summary>
/// Lista las facturas con búsqueda por Serie/Folio/UUID/Cliente/RFC, muestra el
/// detalle de la seleccionada y permite cancelarla ante el SAT con su motivo,
/// opcionalmente junto con las ventas ligadas a ella.
/// </summary>
public partial class CancelacionFacturasFrm : XtraForm
{
    /// <summary>
    /// Columna de estado visual (derivada, no se graba). El estado se da en
    /// palabras, no solo con color.
    /// </summary>
    private const string ColEstado = "EstadoFactura";

    /// <summary>
    /// Folio de la venta ligada a la factura seleccionada cuando hay exactamente
    /// una. Sirve para precargar la facturación en «Cancelar y Refacturar».
    /// </summary>
    private string _folioVentaSeleccionada = string.Empty;
    /// <summary>
    /// Id de la factura seleccionada en la rejilla. Es lo que determina QUÉ
    /// comprobante se va a cancelar.
    /// </summary>
    private int? _facturaIdSeleccionada;

    /// <summary>Tabla actual de la rejilla (se conserva para poder releerse).</summary>
    private DataTable _dtFacturas = new DataTable();
    /// <summary>
    /// Ventas del sistema ligadas a la factura seleccionada, resueltas con
    /// <see cref="IxriZo.Fiscal.CFDICancelService.ResolverVentasLigadas"/>.
    /// </summary>
    private IReadOnlyList<int> _ventasLigadas = Array.Empty<int>();
    /// <summary>
    /// Indica si la factura seleccionada es de «Facturar en partidas».
    /// </summary>
    private bool _esFacturaParcial;
    /// <summary>
    /// Activo mientras corre «Cancelar y Refacturar»: en ese flujo la venta no se
    /// cancela, así que la casilla de venta queda apagada.
    /// </summary>
    private bool _modoRefacturar;
    /// <summary>
    /// Factura ya cancelada seleccionada en la rejilla. Alimenta el botón
    /// Reconciliar, que entonces termina las ventas que se habían pedido
    /// cancelar junto con ella.
    /// </summary>
    private bool _canceladaSeleccionada;
    /// <summary>Ventas que se pidió cancelar junto cuando aún no confirmaba el SAT.</summary>
    private int _ventasPorCancelarSeleccionada;
    /// <summary>Indica que el estilo de fila de la rejilla ya está suscrito.</summary>
    private bool _rowStyleSuscrito;
    public CancelacionFacturasFrm()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    // «Reconciliar cancelación» se distingue en color de alerta.
    private void ConfigurarUi()
    {
        btnReconciliar.Appearance.ForeColor = ColorSemantico.Alerta;

        // El color propio de cada botón solo se aplica mientras está habilitado.
        foreach (var boton in new[] { btnReconciliar, btnCancelarYRefacturar, btnCancelarFactura })
        {
            // Applies the rule once for the buttons' initial state; the handler keeps it in sync
            // afterwards.
            boton.Appearance.Options.UseForeColor = boton.Enabled;
            boton.EnabledChanged += BotonConColor_EnabledChanged;
        }
    }

    /// <summary>
    /// Activa el color propio del botón solo cuando está habilitado, para que el
    /// estado deshabilitado se pinte con el gris normal.
    /// </summary>
    private static void BotonConColor_EnabledChanged(object sender, EventArgs e)
    {
        if (sender is SimpleButton boton)
            boton.Appearance.Options.UseForeColor = boton.Enabled;
    }

    /// <summary>
    /// Búsqueda inicial opcional (p.ej. el RFC de un cliente).
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? BusquedaInicial { get; init; }

    private void CancelacionFacturasFrm_Load(object? sender, EventArgs e)
    {
        CargarMotivosCancelacion();
        // Subscribed before the first ActualizarCamposPorMotivo call at the end of Load.
        cmbMotivoCancelacion.SelectedIndexChanged += (_, _) => ActualizarCamposPorMotivo();
        lblMensaje.Text = "";

        // Enter en la búsqueda.
        txtBuscar.KeyDown += (s, ev) =>
        {
            if (ev.KeyCode == Keys.Enter)
                BuscarFacturas();
        };

        gridViewFacturas.FocusedRowChanged += gridViewFacturas_FocusedRowChanged;

        // Un clic en la fila también recarga el detalle.
        gridViewFacturas.RowClick += (_, _) => CargarDetalleFacturaSeleccionada();

        // Si se abre con una búsqueda inicial, entra ya filtrada.
        if (!string.IsNullOrWhiteSpace(BusquedaInicial))
            txtBuscar.Text = BusquedaInicial.Trim();

        // The search runs before the motive-dependent fields are updated, because those read the
        // linked sales and button states it sets.
        BuscarFacturas();
        ActualizarCamposPorMotivo();
        ActualizarBotonVentasPorCancelar();
    }

    private void CargarMotivosCancelacion()
    {
        cmbMotivoCancelacion.Properties.Items.Clear();
        cmbMotivoCancelacion.Properties.Items.AddRange(new object[]
        {
            "01 - Comprobante emitido con errores con relación",
            "02 - Comprobante emitido con errores sin relación",
            "03 - No se llevó a cabo la operación",
            "04 - Operación nominativa relacionada en una factura global"
        });
        // Index 1 is "02", the default motive. The same index is relied on in RefacturarCore.
        cmbMotivoCancelacion.SelectedIndex = 1; // 02
    }

    /// <summary>
    /// El motivo 01 exige el Folio de sustitución → se muestra el campo; los
    /// demás lo ocultan. «Cancelar y Refacturar» solo aplica a los motivos 01 y 02.
    /// </summary>
    private void ActualizarCamposPorMotivo()
    {
        var motivo = cmbMotivoCancelacion.Text?.Trim() ?? string.Empty;
        bool requiereSustitucion = motivo.StartsWith("01", StringComparison.OrdinalIgnoreCase);

        lblFolioSustitucion.Visible = requiereSustitucion;
        txtFolioSustitucion.Visible = requiereSustitucion;
        txtFolioSustitucion.Enabled = requiereSustitucion;
        if (!requiereSustitucion)
            txtFolioSustitucion.Text = string.Empty;

        // Cancelar y refacturar solo tiene sentido en un CFDI ligado a alguna venta.
        bool soportaRefacturar = motivo.StartsWith("02", StringComparison.OrdinalIgnoreCase)
                              || motivo.StartsWith("01", StringComparison.OrdinalIgnoreCase);
        btnCancelarYRefacturar.Visible = soportaRefacturar;
        // Enabling requires at least one linked sale and a cancellable invoice. This reads
        // btnCancelarFactura.Enabled, so callers must update that button first.
        btnCancelarYRefacturar.Enabled = soportaRefacturar && _ventasLigadas.Count > 0 && btnCancelarFactura.Enabled;
    }

    private void btnBuscar_Click(object? sender, EventArgs e) => BuscarFacturas();

    private void BuscarFacturas()
    {
        try
        {
            string busqueda = txtBuscar.Text.Trim();
            bool mostrarCanceladas = chkMostrarCanceladas.Checked;

            // Tablas y columnas opcionales: se comprueban antes de armar el SELECT.
            bool hayPendientes;
            using (var cnProbe = SqlConnectionFactory.OpenNew())
            {
                hayPendientes = CancelacionVentaPendienteService.TablaExiste(cnProbe);
            }

            bool colEstatusCanc = ColumnaFacturasExiste("EstatusCancelacion");
            // Ventas.Cancelada is only used inside the pending-sales join, so it is only probed
            // when that table exists.
            bool ventasCanceladaExiste = hayPendientes && ColumnaExiste("Ventas", "Cancelada");
            string sql = ConstruirSqlBusqueda(mostrarCanceladas, !string.IsNullOrEmpty(busqueda),
                colEstatusCanc, hayPendientes, ventasCanceladaExiste);

            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cn);
            if (!string.IsNullOrEmpty(busqueda))
            {
                // The search text is passed as a parameter wrapped for a contains-style LIKE,
                // never concatenated into the SQL.
                cmd.Parameters.AddWithValue("@q", TextoBusqueda.ParametroLikeContiene(busqueda));
            }

            _dtFacturas = new DataTable();
            var adapter = new SqlDataAdapter(cmd);
            adapter.Fill(_dtFacturas);

            // The derived state column is added before binding, so PopulateColumns creates a grid
            // column for it.
            AgregarEstado(_dtFacturas);

            gridControlFacturas.DataSource = _dtFacturas;
            gridViewFacturas.PopulateColumns();
            OcultarColumna("IdFactura");
            OcultarColumna("Cancelada");
            OcultarColumna("MotivoCancelacion");
            OcultarColumna("EstatusCancelacion");
            OcultarColumna("VentasPorCancelar");
            OcultarColumna("Estatus");
            ConfigurarColumna("Serie", "Serie", 50);
            ConfigurarColumna("Folio", "Folio", 60);
            ConfigurarColumna("UUID", "UUID", 200);
            ConfigurarColumna("Fecha", "Fecha", 100, "dd/MM/yyyy");
            ConfigurarColumna("Cliente", "Cliente", 200);
            ConfigurarColumna("RFC", "RFC", 110);
            ConfigurarColumna("Subtotal", "Subtotal", 90, "N2");
            ConfigurarColumna("IVA", "IVA", 80, "N2");
            ConfigurarColumna("Total", "Total", 100, "N2");
            ConfigurarColumna(ColEstado, "Estado", 200);
            ConfigurarColumna("FechaCancelacion", "Fecha Cancel.", 110, "dd/MM/yyyy HH:mm");

            // la columna de estado queda junto al total para que se lea como parte de la fila.
            var colEstado = gridViewFacturas.Columns[ColEstado];
            // The state column is moved next to Total only when Total exists and is visible.
            // Otherwise it keeps its default position.
            if (colEstado != null)
            {
                var colTotal = gridViewFacturas.Columns["Total"];
                if (colTotal != null && colTotal.Visible)
                    colEstado.VisibleIndex = colTotal.VisibleIndex + 1;
            }

            // Las canceladas se distinguen en rojo junto con la palabra «Cancelada»
            // (color + texto). La palabra ya va en la columna derivada; esto agrega
            // el color y el tachado de toda la fila.
            if (!_rowStyleSuscrito)
            {
                // BuscarFacturas runs many times, and the handler is attached only once; attaching
                // it on every search would stack duplicate handlers.
                _rowStyleSuscrito = true;
                gridViewFacturas.RowStyle += (s, ev) =>
                {
                    // Rows whose Cancelada is NULL are treated as not cancelled and keep the
                    // normal style.
                    var row = gridViewFacturas.GetDataRow(ev.RowHandle);
                    if (row != null && row["Cancelada"] != DBNull.Value
                        && Convert.ToBoolean(row["Cancelada"]))
                    {
                        ev.Appearance.ForeColor = ColorSemantico.Malo;
                        ev.Appearance.Font = new System.Drawing.Font(
                            ev.Appearance.Font, System.Drawing.FontStyle.Strikeout);
                    }
                };
            }

            lblMensaje.Appearance.ForeColor = System.Drawing.Color.Empty;
            lblMensaje.Text = $"{_dtFacturas.Rows.Count} factura(s) encontrada(s).";

            // Focus is set to the first row and the detail is reloaded explicitly. If the handle
            // was already 0 the focus event may not fire, and the detail would still point at the
            // old table.
            if (_dtFacturas.Rows.Count > 0)
            {
                gridViewFacturas.FocusedRowHandle = 0;
                CargarDetalleFacturaSeleccionada();
            }
            else
            {
                // An empty result clears the selection, which also disables every action button.
                LimpiarDetalle();
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("CancelacionFacturasFrm.BuscarFacturas", ex);
            XtraMessageBox.Show($"Error al buscar facturas: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Construye el SELECT de la rejilla de facturas. Además de los datos de la
    /// factura proyecta:
    /// <list type="bullet">
    ///   <item>el estatus de cancelación, que vive en <c>EstatusCancelacion</c>;</item>
    ///   <item>el contador de ventas que quedaron para cancelar cuando el SAT confirme.</item>
    /// </list>
    /// Si la columna o la tabla opcional no existe, se proyecta un valor vacío, de
    /// modo que la rejilla siempre recibe las mismas columnas.
    /// </summary>
    internal static string ConstruirSqlBusqueda(bool mostrarCanceladas, bool conBusqueda,
        bool colEstatusCanc, bool hayPendientes, bool ventasCancelada)
    {
        string extraEst = colEstatusCanc ? ", ISNULL(f.EstatusCancelacion,'') AS EstatusCancelacion " : ", CAST('' AS NVARCHAR(30)) AS EstatusCancelacion ";
        string extraVta = hayPendientes ? ", ISNULL(pvc.N, 0) AS VentasPorCancelar " : ", CAST(0 AS INT) AS VentasPorCancelar ";
        // The OUTER APPLY counts, per invoice, the sales still in state 'Pendiente' in the
        // pending-cancellation table. When Ventas.Cancelada exists, sales already cancelled are
        // left out of the count, so a sale finished elsewhere no longer shows as pending. Without
        // the pending table the join is omitted and the count is projected as a literal 0.
        string joinVta = hayPendientes
            ? "OUTER APPLY (SELECT COUNT(*) AS N FROM dbo.CancelacionVentaPendiente p "
              + "  JOIN dbo.Ventas v ON v.IdVenta = p.IdVenta WHERE p.IdFactura = f.IdFactura AND p.Estado = N'Pendiente'"
              + (ventasCancelada ? " AND ISNULL(v.Cancelada, 0) = 0" : string.Empty) + ") pvc "
            : string.Empty;

        string sql = "SELECT f.IdFactura, f.Serie, f.Folio, f.UUID, f.Fecha, "
                   + "  ISNULL(c.Nombre, '') AS Cliente, ISNULL(c.RFC, '') AS RFC, "
                   + "  f.Subtotal, f.IVA, f.Total, f.Estatus, f.Cancelada, "
                   + "  f.FechaCancelacion, f.MotivoCancelacion " + extraEst + extraVta
                   + "FROM Facturas f LEFT JOIN Clientes c ON f.IdCliente = c.IdCliente " + joinVta
                   + "WHERE 1=1 ";

        // With "show cancelled" off, a cancelled invoice is still listed while it has pending
        // sales (pvc.N > 0), so Reconciliar can finish them. This condition refers to the pvc
        // alias, so it is only valid when the OUTER APPLY above was added.
        if (!mostrarCanceladas)
            sql += hayPendientes
                ? " AND (f.Cancelada = 0 OR ISNULL(pvc.N, 0) > 0) "
                : " AND f.Cancelada = 0 ";

        if (conBusqueda)
            sql += " AND (f.Serie LIKE @q OR CAST(f.Folio AS NVARCHAR) LIKE @q "
                 + "  OR f.UUID LIKE @q OR c.Nombre LIKE @q OR c.RFC LIKE @q) ";

        return sql + " ORDER BY f.Fecha DESC, f.Folio DESC";
    }

    /// <summary>
    /// Agrega la columna <c>EstadoFactura</c> a la tabla, con el texto del estado
    /// fiscal de cada factura y, si es una cancelada con ventas pendientes, cuántas
    /// quedan por cancelar.
    /// </summary>
    internal static void AgregarEstado(DataTable dt)
    {
        if (!dt.Columns.Contains(ColEstado))
            dt.Columns.Add(ColEstado, typeof(string));

        foreach (DataRow row in dt.Rows)
        {
            // A NULL Cancelada is passed on as null rather than false, leaving the classifier to
            // decide.
            bool? cancelada = row["Cancelada"] == DBNull.Value
                ? (bool?)null
                : Convert.ToBoolean(row["Cancelada"]);

            var estado = FacturasClienteArbol.Clasificar(
                Convert.ToString(row["UUID"]),
                cancelada,
                dt.Columns.Contains("EstatusCancelacion")
                    ? (row["EstatusCancelacion"] == DBNull.Value ? string.Empty : Convert.ToString(row["EstatusCancelacion"])) : null,
                Convert.ToString(row["Estatus"]));

            var texto = FacturasClienteArbol.TextoEstado(estado);

            // A missing column or a NULL value counts as zero pending sales.
            int ventasPorCancelar = dt.Columns.Contains("VentasPorCancelar")
                && row["VentasPorCancelar"] != DBNull.Value
                ? Convert.ToInt32(row["VentasPorCancelar"])
                : 0;
            // The suffix appears only on invoices already classified as cancelled. For example, 1
            // gives " · venta por cancelar" and 3 gives " · 3 ventas por cancelar".
            if (estado == EstadoFiscalFactura.Cancelada && ventasPorCancelar > 0)
                texto += ventasPorCancelar == 1
                    ? " · venta por cancelar"
                    : $" · {ventasPorCancelar} ventas por cancelar";

            row[ColEstado] = texto;
        }
    }

    /// <summary>
    /// Indica si existe una columna de una tabla; ante cualquier error responde false.
    /// </summary>
    private static bool ColumnaExiste(string tabla, string columna)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END", cn);
            // COL_LENGTH receives a schema-qualified name. The table name is not validated here,
            // so only fixed names are passed.
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            cmd.Parameters.AddWithValue("@c", columna);
            // A NULL scalar becomes 0, meaning the column is absent. Any exception also answers
            // false, so optional features are simply hidden.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    private void OcultarColumna(string fieldName)
    {
        var col = gridViewFacturas.Columns[fieldName];
        if (col != null)
            col.Visible = false;
    }

    private void ConfigurarColumna(string fieldName, string caption, int width, string format = "")
    {
        var col = gridViewFacturas.Columns[fieldName];
        // Missing columns are skipped silently, so optional projections do not throw.
        if (col == null) return;
        col.Caption = caption;
        col.Width = width;
        // Any non-empty format is applied as numeric formatting; dates use the same path.
        if (!string.IsNullOrEmpty(format))
        {
            col.DisplayFormat.FormatType = FormatType.Numeric;
            col.DisplayFormat.FormatString = format;
        }
    }

    // Solo se cargan datos. NUNCA se ejecuta cancelación, sustitución ni refacturación.
    private void gridViewFacturas_FocusedRowChanged(object? sender,
        FocusedRowChangedEventArgs e)
    {
        CargarDetalleFacturaSeleccionada();
    }

    /// <summary>
    /// Lee la factura enfocada y refleja todo el estado de la pantalla:
    /// datos del renglón, aviso de cancelación en proceso o cancelada y
    /// habilitación de CADA acción.
    /// </summary>
    private void CargarDetalleFacturaSeleccionada()
    {
        int rowHandle = gridViewFacturas.FocusedRowHandle;
        // A negative handle, such as a group row or no row, clears the detail instead of reading a
        // row.
        if (rowHandle < 0)
        {
            LimpiarDetalle();
            return;
        }

        DataRow? row = gridViewFacturas.GetDataRow(rowHandle);
        if (row == null)
        {
            LimpiarDetalle();
            return;
        }

        int idFactura = Convert.ToInt32(row["IdFactura"]);
        // Remember whether the selection moved to another invoice before overwriting the id. The
        // checkbox default is restored only then, so a reload of the same invoice keeps the user's
        // choice.
        bool facturaDistinta = _facturaIdSeleccionada != idFactura;

        _facturaIdSeleccionada = idFactura;

        // Ventas ligadas, con la misma resolución que usa la cancelación.
        _ventasLigadas = IxriZo.Fiscal.CFDICancelService.ResolverVentasLigadas(idFactura);
        // El flujo refacturar prellena el folio de la venta; con varias ligadas
        // no se adivina cuál.
        _folioVentaSeleccionada = _ventasLigadas.Count == 1 ? BuscarFolioDeVenta(_ventasLigadas[0]) : string.Empty;
        _esFacturaParcial = EsFacturaParcial(idFactura);

        txtSerie.Text = row["Serie"]?.ToString() ?? "";
        txtFolio.Text = row["Folio"]?.ToString() ?? "";
        txtUUID.Text = row["UUID"]?.ToString() ?? "";
        txtFecha.Text = row["Fecha"] != DBNull.Value
            ? Convert.ToDateTime(row["Fecha"]).ToString("dd/MM/yyyy HH:mm") : "";
        txtCliente.Text = row["Cliente"]?.ToString() ?? "";
        txtRFC.Text = row["RFC"]?.ToString() ?? "";
        txtTotalFactura.Text = "$" + Convert.ToDecimal(row["Total"]).ToString("N2");

        string estatus = row["Estatus"]?.ToString() ?? "";
        // En proceso (EnProceso) o rechazada por el receptor.
        string estatusCanc = _dtFacturas.Columns.Contains("EstatusCancelacion")
            ? row["EstatusCancelacion"]?.ToString() ?? string.Empty
            : string.Empty;
        bool canPendiente = string.Equals(estatusCanc, "EnProceso", StringComparison.OrdinalIgnoreCase);
        bool canRechazada = string.Equals(estatusCanc, "Rechazada", StringComparison.OrdinalIgnoreCase);
        bool cancelada = row["Cancelada"] != DBNull.Value && Convert.ToBoolean(row["Cancelada"]);
        // Ventas que se pidió cancelar junto cuando el SAT aún no contestaba.
        _ventasPorCancelarSeleccionada = _dtFacturas.Columns.Contains("VentasPorCancelar")
            && row["VentasPorCancelar"] != DBNull.Value
            ? Convert.ToInt32(row["VentasPorCancelar"])
            : 0;
        _canceladaSeleccionada = cancelada;
        txtEstatus.Text = canPendiente ? estatus + "  ·  EN PROCESO DE CANCELACIÓN"
            : canRechazada ? estatus + "  ·  CANCELACIÓN RECHAZADA POR EL RECEPTOR"
            : cancelada && _ventasPorCancelarSeleccionada > 0 ? estatus + "  ·  VENTA POR CANCELAR"
            : estatus;
        // The branch order matters. Cancelled wins over in-process, and a rejected cancellation
        // re-enables the cancel button so it can be requested again.
        if (cancelada)
        {
            txtEstatus.Appearance.ForeColor = ColorSemantico.Malo;
            btnCancelarFactura.Enabled = false;
        }
        else if (canPendiente)
        {
            txtEstatus.Appearance.ForeColor = ColorSemantico.Alerta;
            btnCancelarFactura.Enabled = false;
        }
        else if (canRechazada)
        {
            txtEstatus.Appearance.ForeColor = ColorSemantico.Alerta;
            btnCancelarFactura.Enabled = true;
        }
        else
        {
            txtEstatus.Appearance.ForeColor = Color.DarkGreen;
            btnCancelarFactura.Enabled = true;
        }

        // Reconciliar serves two cases: a cancellation still in process, and a cancelled invoice
        // whose requested sales remain unfinished.
        btnReconciliar.Enabled = canPendiente || (cancelada && _ventasPorCancelarSeleccionada > 0);

        // El valor por omisión de la casilla se repone al cambiar de selección.
        ActualizarCasillaVentaAsociada(restaurarPorOmision: facturaDistinta);

        // Must run after btnCancelarFactura.Enabled is set above, because the refacturar button's
        // enabled state is derived from it.
        ActualizarCamposPorMotivo();
    }

    /// <summary>
    /// La casilla solo aplica cuando hay ventas ligadas, la factura todavía se
    /// puede cancelar y NO es el flujo «Cancelar y Refacturar» (ahí se apaga: el
    /// ticket se va a volver a facturar). Por omisión queda marcada solo con una
    /// venta ligada. El texto bajo la casilla explica cada caso.
    /// </summary>
    private void ActualizarCasillaVentaAsociada(bool restaurarPorOmision)
    {
        int ventas = _ventasLigadas.Count;
        bool hayVenta = ventas > 0;
        // The box is usable only with linked sales, a cancellable invoice, and outside the
        // refacturar flow. When it is unusable it is forced unchecked, so no hidden checked state
        // can cancel sales.
        bool disponible = hayVenta && btnCancelarFactura.Enabled && !_modoRefacturar;

        chkCancelarVentaAsociada.Properties.Caption = ventas > 1
            ? $"Cancelar también las {ventas} ventas asociadas"
            : "Cancelar también la venta asociada";
        chkCancelarVentaAsociada.Enabled = disponible;

        if (!disponible)
            chkCancelarVentaAsociada.Checked = false;
        else if (restaurarPorOmision)
            chkCancelarVentaAsociada.Checked = ventas == 1;

        if (_modoRefacturar)
        {
            lblVentaAsociada.Text = "En «Cancelar y Refacturar» la venta NO se cancela: el ticket se va a volver a facturar. "
                + "Cancelarlo rompería la refacturación y sacaría dinero de la caja.";
            return;
        }
        if (!hayVenta)
        {
            lblVentaAsociada.Text = "Esta factura no está ligada a ninguna venta del sistema: no hay venta que cancelar.";
            return;
        }
        if (!btnCancelarFactura.Enabled)
        {
            lblVentaAsociada.Text = "La factura no se puede cancelar desde aquí, así que tampoco su venta.";
            return;
        }
        if (ventas > 1)
        {
            lblVentaAsociada.Text = $"Factura consolidada: ampara {ventas} tickets. Si la enciende se "
                + "cancelarán TODOS, con su reintegro a caja y su ajuste de saldo.";
            return;
        }
        string folio = string.IsNullOrWhiteSpace(_folioVentaSeleccionada) ? string.Empty : " (folio " + _folioVentaSeleccionada + ")";
        lblVentaAsociada.Text = "Marcada: se cancela también la venta" + folio + " —reintegro a caja de lo cobrado y, si fue "
            + "a crédito, reversión del cargo—. Desmarcada: solo se cancela el CFDI; el ticket, su cobro y su saldo no se "
            + "tocan y queda libre para volver a facturarse.";
    }

    /// <summary>
    /// Indica si existe una columna de dbo.Facturas; ante cualquier error
    /// responde false.
    /// </summary>
    private static bool ColumnaFacturasExiste(string columna)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.Facturas', @c) IS NULL THEN 0 ELSE 1 END", cn);
            cmd.Parameters.AddWithValue("@c", columna);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch { return false; }
    }

    private void LimpiarDetalle()
    {
        _facturaIdSeleccionada = null;
        _folioVentaSeleccionada = string.Empty;
        _ventasLigadas = Array.Empty<int>();
        _esFacturaParcial = false;
        _canceladaSeleccionada = false;
        _ventasPorCancelarSeleccionada = 0;
        txtSerie.Text = "";
        txtFolio.Text = "";
        txtUUID.Text = "";
        txtFecha.Text = "";
        txtCliente.Text = "";
        txtRFC.Text = "";
        txtTotalFactura.Text = "";
        txtEstatus.Text = "";
        txtFolioSustitucion.Text = "";
        txtEstatus.Appearance.ForeColor = System.Drawing.Color.Black;
        btnCancelarFactura.Enabled = false;
        btnCancelarYRefacturar.Enabled = false;
        btnReconciliar.Enabled = false;
        // Recomputed after clearing, so the box ends unchecked and disabled with the no-sale
        // explanation.
        ActualizarCasillaVentaAsociada(restaurarPorOmision: true);
    }

    /// <summary>
    /// Pide confirmación y, si procede, cancela la factura seleccionada ante el
    /// SAT, opcionalmente junto con sus ventas ligadas.
    /// </summary>
    private void btnCancelarFactura_Click(object? sender, EventArgs e)
    {
        if (!_facturaIdSeleccionada.HasValue)
        {
            XtraMessageBox.Show("Seleccione una factura para cancelar.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (cmbMotivoCancelacion.SelectedIndex < 0)
        {
            XtraMessageBox.Show("Seleccione el motivo de cancelación.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            cmbMotivoCancelacion.Focus();
            return;
        }
        // Motive 01 requires a substitution folio that parses as a GUID. For example, an empty or
        // truncated value is rejected before any permission prompt or call to the tax authority.
        if (cmbMotivoCancelacion.Text.StartsWith("01", StringComparison.OrdinalIgnoreCase)
            && !Guid.TryParse(txtFolioSustitucion.Text?.Trim() ?? string.Empty, out _))
        {
            XtraMessageBox.Show("Para motivo 01 capture un UUID válido en Folio Sustitución.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtFolioSustitucion.Focus();
            return;
        }
        if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_CANCELAR"))
        {
            return;
        }

        string motivo = cmbMotivoCancelacion.Text;
        string adicionales = txtObservaciones.Text?.Trim() ?? "";
        string motivoCompleto = string.IsNullOrEmpty(adicionales) ? motivo : $"{motivo} | {adicionales}";
        string folioSustitucion = txtFolioSustitucion.Text?.Trim() ?? string.Empty;

        // La venta ligada solo se cancela si la casilla está marcada; en ese caso
        // se exige además el permiso de cancelar ventas.
        bool cancelarTambien = chkCancelarVentaAsociada.Checked
                            && chkCancelarVentaAsociada.Enabled
                            && _ventasLigadas.Count > 0;
        var ventasAVerificar = new List<CancelacionVentaConsulta>();
        var omitidas = new List<string>();
        // Si el solicitante no puede cancelar ventas, puede autorizarlo otro usuario.
        int? autorizoVentas = null;
        if (cancelarTambien)
        {
            // If the current user lacks the sale-cancel permission, another user may authorise it.
            // That user's id travels with the pending request. A refusal aborts the whole
            // operation, including the invoice cancellation.
            var (autorizadoV, autorizante) = RoleGuard.RequirePermissionConAutorizante(
                this, "FUNC_CANCELAR_VENTA", "cancelar ventas");
            if (!autorizadoV)
            {
                XtraMessageBox.Show(
                    "No se canceló nada.\n\nSi solo quiere cancelar la FACTURA, desmarque la casilla "
                    + "«Cancelar también la venta asociada» y vuelva a intentarlo.",
                    "Sin permiso para cancelar ventas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            autorizoVentas = autorizante;

            // Se consulta el estado de CADA venta antes de cancelar: lo que ya no es
            // cancelable se informa y se omite.
            try
            {
                // Each linked sale is classified before confirmation. Missing, already cancelled,
                // or partially cancellable sales go to the omitted list with their reason, and
                // only the rest are cancelled.
                foreach (var idVenta in _ventasLigadas)
                {
                    var consulta = CancelacionVentaService.Consultar(idVenta);
                    if (!consulta.Existe)
                    {
                        omitidas.Add($"La venta {idVenta} ya no existe: no se tocará.");
                        continue;
                    }
                    if (consulta.YaCancelada)
                    {
                        omitidas.Add($"La venta {consulta.Folio} ya estaba cancelada: no se tocará.");
                        continue;
                    }
                    if (consulta.MotivoNoSeCancelaCompleta != null)
                    {
                        omitidas.Add($"La venta {consulta.Folio} no se cancelará: "
                            + consulta.MotivoNoSeCancelaCompleta);
                        continue;
                    }
                    ventasAVerificar.Add(consulta);
                }
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "CancelacionFacturasFrm.ConsultarVentaLigada",
                    "No se pudo leer el estado de la venta asociada. No se canceló nada.", ex);
                return;
            }

            if (ventasAVerificar.Count == 0)
            {
                // Ninguna venta ligada es cancelable: se anula SOLO la factura, con la
                // explicación en el mismo aviso de confirmación.
                cancelarTambien = false;
            }
        }

        if (DevExpress.XtraEditors.XtraMessageBox.Show(
                $"¿Está seguro de cancelar esta factura?\n\n" +
                $"Serie:   {txtSerie.Text}\n" +
                $"Folio:   {txtFolio.Text}\n" +
                $"UUID:    {txtUUID.Text}\n" +
                $"Cliente: {txtCliente.Text}\n" +
                $"Total:   {txtTotalFactura.Text}\n\n" +
                $"Motivo:  {motivo}\n\n"
                + ConstruirResumenVentaAsociada(ventasAVerificar, omitidas)
                + "⚠ Esta acción no se puede deshacer.",
                "Confirmar Cancelación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        // Aviso (no candado) cuando la factura es una nota de crédito de una
        // factura global.
        string? avisoNotaGlobal = null;
        // The global-invoice notice is advisory only. If reading it fails, the failure is logged
        // and the cancellation proceeds without it.
        try { avisoNotaGlobal = TicketEnGlobalService.AvisoAlCancelarNota(_facturaIdSeleccionada.Value); }
        catch (Exception exAviso) { AppLogger.Debug("[CancelacionFacturas.AvisoNotaGlobal] " + exAviso.Message); }
        if (avisoNotaGlobal != null
            && DevExpress.XtraEditors.XtraMessageBox.Show(avisoNotaGlobal + "\n\n¿Cancelar de todos modos la nota de crédito?",
                "Nota de una factura global", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // Sale warnings are asked after the generic confirmation and before the final one.
        // Answering No cancels nothing.
        if (cancelarTambien && !ConfirmarAdvertenciasDeVenta(ventasAVerificar))
            return;

        // Confirmación DOBLE, SIEMPRE: una cancelación ante el SAT no se deshace.
        if (DevExpress.XtraEditors.XtraMessageBox.Show(
                "¿CONFIRMA la cancelación de la factura?\n\nEsta operación es IRREVERSIBLE.",
                "última Confirmación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
            != DialogResult.Yes)
            return;

        // A null sales list tells the service not to attach any pending-sale request.
        CancelarFactura(_facturaIdSeleccionada.Value, motivoCompleto, folioSustitucion,
            cancelarTambien ? ventasAVerificar : null, autorizoVentas);
    }

    /// <summary>
    /// Resumen, para el aviso de confirmación, de qué pasará con las ventas
    /// ligadas: las que se cancelarán, las omitidas con su motivo o, con la
    /// casilla desmarcada, que la venta no se toca.
    /// </summary>
    private string ConstruirResumenVentaAsociada(IReadOnlyList<CancelacionVentaConsulta> porCancelar,
        IReadOnlyList<string> omitidas)
    {
        var lineas = VentasPorCancelarUi.LineasResumen(porCancelar);
        if (porCancelar.Count > 0)
            lineas.Add("    Si el SAT no confirma la cancelación en el acto, la venta se cancela cuando la confirme: "
                + "sola si no hay dinero que devolver; si lo hay, queda en «Ventas por cancelar» para terminarla "
                + "desde una caja abierta.");
        foreach (var omitida in omitidas)
            lineas.Add("• " + omitida);
        // This line is added only when there are linked sales, none will be cancelled, and none
        // were omitted, which corresponds to the checkbox being unchecked.
        if (porCancelar.Count == 0 && _ventasLigadas.Count > 0 && omitidas.Count == 0)
            // Casilla desmarcada: se aclara que la venta no se toca.
            lineas.Add("• La venta asociada NO se cancelará (casilla desmarcada): su cobro, su saldo "
                + "y su dinero en la caja no se tocan, y el ticket queda libre para volver a facturarse.");
        // Returns an empty string when there is nothing to report, so the confirmation text has no
        // blank block.
        return lineas.Count > 0 ? string.Join("\n", lineas) + "\n\n" : string.Empty;
    }

    /// <summary>
    /// Muestra las advertencias de las ventas a cancelar y pide confirmarlas
    /// por separado de la pregunta final.
    /// </summary>
    private bool ConfirmarAdvertenciasDeVenta(IReadOnlyList<CancelacionVentaConsulta> porCancelar)
    {
        // No warnings means no extra question; the flow continues as if confirmed.
        var avisos = VentasPorCancelarUi.Avisos(porCancelar, out bool quedaria0);
        if (avisos.Count == 0) return true;

        // Una sola pregunta para la lista entera.
        string titulo = VentasPorCancelarUi.TituloAvisos(quedaria0, porCancelar.Count);
        bool unaVenta = porCancelar.Count == 1;
        return XtraMessageBox.Show("• " + string.Join("\n\n• ", avisos)
            + (unaVenta
                ? $"\n\n¿Continuar y cancelar la factura Y la venta?\n\n"
                    + "Si responde No no se cancelará NADA, ni la factura ni la venta. Para cancelar solo la factura, desmarque la casilla "
                    + "«Cancelar también la venta asociada» y vuelva a intentarlo."
                : $"\n\n¿Continuar y cancelar la factura Y sus {porCancelar.Count} ventas?\n\n"
                    + $"Si responde No no se cancelará NADA, ni la factura ni las ventas. Para cancelar solo la factura, desmarque la casilla "
                    + $"«{chkCancelarVentaAsociada.Properties.Caption}» y vuelva a intentarlo."),
            titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    private void CancelarFactura(int idFactura, string motivoCancelacion,
        string folioSustitucion, IReadOnlyList<CancelacionVentaConsulta>? ventasACancelar,
        int? autorizoVentas = null)
    {
        // Con venta asociada, la solicitud viaja con la cancelación: si queda en
        // proceso se guarda y las ventas se cancelan cuando el SAT confirme.
        bool hayVentas = ventasACancelar != null && ventasACancelar.Count > 0;
        // The request is built only when sales were accepted. It carries user, authoriser, store
        // and till so the sales can be finished later if the cancellation stays in process.
        var solicitud = hayVentas
            ? new CancelacionVentaPendienteService.Solicitud(
                ventasACancelar!.Select(v => v.IdVenta).ToList(),
                Program.UsuarioActual?.IdUsuario, autorizoVentas,
                CajaService.TiendaActual, Program.IdCaja)
            : null;
        try
        {
            var cancelService = new IxriZo.Fiscal.CFDICancelService();
            Cursor = Cursors.WaitCursor;
            lblMensaje.Appearance.ForeColor = System.Drawing.Color.Empty;
            lblMensaje.Text = "Cancelando ante el SAT…";
            lblMensaje.Refresh();
            IxriZo.Fiscal.CancelacionResult resultado;
            try
            {
                // The async cancellation runs on the thread pool and is then waited for
                // synchronously. This keeps its continuations off the UI synchronization context,
                // so the wait does not deadlock. The form stays blocked until the tax authority
                // answers.
                resultado = Task.Run(() => cancelService.CancelarFacturaAsync(
                    idFactura, motivoCancelacion, folioSustitucion, solicitud)).GetAwaiter().GetResult();
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (!resultado.Exitoso)
            {
                // A failed result is turned into an exception so it reaches the single error
                // handler below, which asks the user to verify the CFDI state before retrying.
                throw new InvalidOperationException(resultado.Error);
            }

            if (resultado.EnProceso)
            {
                lblMensaje.Text = "Cancelación EN PROCESO (pendiente de confirmar en el SAT).";
                lblMensaje.Appearance.ForeColor = ColorSemantico.Alerta;
                if (resultado.PuedeConfirmarAdmin)
                {
                    string extraVentas = hayVentas
                        ? "\n\nSi lo confirma, se cancelará también la venta asociada, como lo pidió."
                        : string.Empty;
                    // Si el administrador confirma, se cancelan las ventas pedidas.
                    bool terminado = OfrecerConfirmacionAdmin(cancelService, idFactura,
                        (resultado.Mensaje ?? string.Empty) + extraVentas);
                    // After an administrator confirmation the requested sales are cancelled now.
                    // If the administrator declines and the service already saved the pending
                    // sales, the message says they will be cancelled when the authority confirms.
                    if (terminado && hayVentas)
                        CancelarVentasLigadas(idFactura, motivoCancelacion, ventasACancelar!);
                    else if (!terminado && resultado.VentasPendientesGuardadas > 0)
                        lblMensaje.Text = "Cancelación EN PROCESO; la venta quedó guardada y se cancela "
                            + "cuando el SAT la confirme.";
                }
                else
                {
                    string extraVentasMje = hayVentas
                        ? (resultado.VentasPendientesGuardadas > 0
                            ? "\n\nLa venta asociada TODAVÍA NO se canceló: el CFDI sigue "
                              + "vigente en el SAT y podría acabar rechazado. Quedó guardada y se cancela cuando "
                              + "el SAT confirme la cancelación: sola si no hay dinero que devolver; si lo hay, "
                              + "queda en «Ventas por cancelar» (botón de esta pantalla) para terminarla desde "
                              + "una caja abierta. Si el cliente rechaza la cancelación, la venta sigue activa."
                            : "\n\nLa venta asociada TAMPOCO se canceló: el CFDI sigue vigente en el SAT y podría "
                              + "acabar rechazado. Cuando el SAT confirme la cancelación, cancele la venta "
                              + "desde Ventas → Eliminar venta.")
                        : string.Empty;
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        (resultado.Mensaje ?? "La cancelación quedó en proceso; reconcilie cuando el SAT la confirme.")
                            + extraVentasMje,
                        "Cancelación en proceso",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                BuscarFacturas();
                return;
            }

            // Without sales this path ends here. The ticket-free note appears only when the
            // invoice had linked sales and the service returned no message of its own.
            if (!hayVentas)
            {
                lblMensaje.Text = "Factura cancelada correctamente.";
                lblMensaje.Appearance.ForeColor = ColorSemantico.Malo;
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    !string.IsNullOrWhiteSpace(resultado.Mensaje)
                        ? resultado.Mensaje
                        : "Factura cancelada correctamente."
                          + (_ventasLigadas.Count > 0 ? " El ticket queda libre para volver a facturarse." : string.Empty),
                    "Cancelación Exitosa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                BuscarFacturas();
                return;
            }

            // Cascada, y luego el reporte de lo que pasó con cada venta.
            CancelarVentasLigadas(idFactura, motivoCancelacion, ventasACancelar!);
            BuscarFacturas();
        }
        catch (Exception ex)
        {
            lblMensaje.Text = "Error al cancelar";
            lblMensaje.Appearance.ForeColor = ColorSemantico.Malo;
            ErroresUi.Mostrar(this, "CancelacionFacturasFrm.CancelarFactura",
                "No se pudo cancelar la factura ante el SAT. Verifique el estado del CFDI "
                + "antes de reintentar.", ex);
        }
    }

    /// <summary>
    /// Cancela en cascada las ventas aceptadas y muestra el resultado en la
    /// etiqueta de mensajes.
    /// </summary>
    private void CancelarVentasLigadas(int idFactura, string motivoCancelacion,
        IReadOnlyList<CancelacionVentaConsulta> ventas)
    {
        // Serie and folio are joined as shown to the customer; for example "A" and "123" give
        // "A123".
        string folioVenta = (txtSerie.Text + txtFolio.Text).Trim();
        lblMensaje.Text = VentasPorCancelarUi.CancelarVentas(this, folioVenta,
            idFactura, motivoCancelacion, ventas);
        lblMensaje.Appearance.ForeColor = ColorSemantico.Malo;
        ActualizarBotonVentasPorCancelar();
    }

    /// <summary>
    /// Vuelve a consultar al PAC una cancelación que quedó "En Proceso" porque el
    /// cliente todavía no la aceptaba (el SAT no la confirma en el momento).
    /// </summary>
    private void btnReconciliar_Click(object? sender, EventArgs e)
    {
        if (!_facturaIdSeleccionada.HasValue) return;
        int idFactura = _facturaIdSeleccionada.Value;

        // Factura ya cancelada con ventas pedidas: solo se terminan esas ventas.
        if (_canceladaSeleccionada)
        {
            if (_ventasPorCancelarSeleccionada > 0)
            {
                TerminarVentasPedidas(idFactura);
                BuscarFacturas();
            }
            return;
        }

        try
        {
            // The count is read before reconciling, so the message reflects what was requested
            // even if the reconciliation changes those records.
            var ventasPedidas = CancelacionVentaPendienteService.DeFactura(idFactura).Count;
            var cancelService = new IxriZo.Fiscal.CFDICancelService();
            Cursor = Cursors.WaitCursor;
            IxriZo.Fiscal.ReconciliacionResult resultado;
            try
            {
                resultado = Task.Run(() => cancelService.ReconciliarCancelacionAsync(idFactura, true)).GetAwaiter().GetResult();
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (resultado.Confirmada)
            {
                lblMensaje.Text = "Cancelación confirmada por el SAT.";
                lblMensaje.Appearance.ForeColor = ColorSemantico.Malo;
                DevExpress.XtraEditors.XtraMessageBox.Show(resultado.Mensaje,
                    "Reconciliación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Sales are finished only on confirmation. On rejection they remain active.
                TerminarVentasPedidas(idFactura);
                BuscarFacturas();
            }
            else if (resultado.Rechazada)
            {
                lblMensaje.Text = "El receptor rechazó la cancelación: la factura sigue vigente.";
                lblMensaje.Appearance.ForeColor = ColorSemantico.Alerta;
                // El receptor negó la cancelación: las ventas que se pidió cancelar
                // se quedan como estaban (activas, con su cobro y su saldo).
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    resultado.Mensaje + (ventasPedidas > 0
                        ? "\n\nLa venta que se pidió cancelar junto con la factura ya no se cancelará: "
                          + "sigue activa, con su cobro y su saldo. Si vuelve a solicitar la cancelación, "
                          + "marque otra vez la casilla."
                        : string.Empty),
                    "Cancelación rechazada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                BuscarFacturas();
            }
            else if (resultado.PuedeConfirmarAdmin)
            {
                string extraVentasRec = ventasPedidas > 0
                    ? "\n\nSi lo confirma, se ofrecerá cancelar también la venta que se pidió con la factura."
                    : string.Empty;
                // The requested sales are finished only if the administrator actually confirmed.
                if (OfrecerConfirmacionAdmin(cancelService, idFactura, resultado.Mensaje + extraVentasRec))
                {
                    TerminarVentasPedidas(idFactura);
                    BuscarFacturas();
                }
            }
            else
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(resultado.Mensaje,
                    "Reconciliación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                BuscarFacturas();
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("CancelacionFacturasFrm.btnReconciliar_Click", ex);
            XtraMessageBox.Show($"Error al reconciliar la cancelación: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Termina las ventas que se habían pedido cancelar junto con esta factura,
    /// una vez que el SAT la dio por cancelada (o un administrador lo confirmó).
    /// </summary>
    private void TerminarVentasPedidas(int idFactura)
    {
        try
        {
            // Nothing is shown when there are no pending sales for the invoice.
            var pendientes = CancelacionVentaPendienteService.DeFactura(idFactura);
            if (pendientes.Count > 0)
                VentasPorCancelarUi.Terminar(this, pendientes);
        }
        catch (Exception ex)
        {
            // La factura ya quedó cancelada; solo no se pudo leer la bandeja.
            ErroresUi.Mostrar(this, "CancelacionFacturasFrm.TerminarVentasPedidas",
                "La factura quedó cancelada, pero no se pudo leer la venta que se pidió cancelar con ella. "
                + "Termínela desde «Ventas por cancelar».", ex);
        }
        // The tray counter is refreshed even when reading the pending sales failed.
        ActualizarBotonVentasPorCancelar();
    }

    private void btnVentasPorCancelar_Click(object? sender, EventArgs e)
    {
        using (var frm = new FrmVentasPorCancelar())
        {
            frm.ShowDialog(this);
        }
        ActualizarBotonVentasPorCancelar();
        BuscarFacturas();
    }

    private void ActualizarBotonVentasPorCancelar()
    {
        try
        {
            // Any failure leaves the plain caption and is only logged, so a missing table does not
            // break the screen.
            int total = CancelacionVentaPendienteService.ContarPorTerminar();
            btnVentasPorCancelar.Text = total > 0 ? $"Ventas por cancelar ({total})" : "Ventas por cancelar";
        }
        catch (Exception ex)
        {
            btnVentasPorCancelar.Text = "Ventas por cancelar";
            AppLogger.Debug("[CancelacionFacturasFrm.ActualizarBotonVentasPorCancelar] " + ex.Message);
        }
    }

    /// <summary>
    /// Cuando el PAC deja la cancelación "en proceso" y permite que la confirme
    /// un administrador, se le ofrece confirmarla a mano, con su permiso y
    /// dejando bitácora; nunca se hace solo.
    /// </summary>
    /// <returns>
    /// true si el administrador confirmó la cancelación; false si respondió No,
    /// no tiene permiso o el servicio no pudo terminarla.
    /// </returns>
    private bool OfrecerConfirmacionAdmin(IxriZo.Fiscal.CFDICancelService service, int idFactura, string contexto)
    {
        // Button2 makes No the default answer, so an accidental Enter does not confirm.
        if (DevExpress.XtraEditors.XtraMessageBox.Show(
                (string.IsNullOrWhiteSpace(contexto) ? string.Empty : contexto + "\n\n")
                + "¿Desea CONFIRMAR MANUALMENTE que el SAT ya canceló este CFDI y terminar la cancelación?\n\n"
                + "Hágalo SOLO si verificó el estado «Cancelado» en el portal del SAT. Si el CFDI sigue vigente, "
                + "volver a facturar el ticket dejaría DOS facturas vivas por la misma venta.",
                "Confirmar cancelación (administrador)",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.Yes)
            return false;

        // The permission is checked again at confirmation time, since this can be reached from
        // Reconciliar without a prior check.
        if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_CANCELAR"))
            return false;

        // The audit entry and the success message are written only when the service reports
        // success.
        var res = service.ForzarFinalizacionCancelacionAdmin(idFactura);
        if (!res.Exitoso)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(res.Error ?? "No se pudo terminar la cancelación.",
                "Confirmar cancelación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // Bitácora con la serie y el folio que ve el cliente.
        IxriZo.Helpers.AuditLogService.Log(
            "CFDI",
            "CancelacionFactura.ConfirmadaPorAdmin",
            $"Factura {txtSerie.Text}{txtFolio.Text} (Id={idFactura}): cancelación confirmada A MANO "
            + "(el SAT no encontró el comprobante o no contestó).",
            "Factura", idFactura.ToString(), "Warning", nameof(CancelacionFacturasFrm));

        lblMensaje.Text = "Cancelación confirmada por administrador.";
        lblMensaje.Appearance.ForeColor = ColorSemantico.Malo;
        DevExpress.XtraEditors.XtraMessageBox.Show(
            "Cancelación confirmada."
            + (_ventasLigadas.Count > 0
                ? " El ticket queda libre para volver a facturarse."
                : string.Empty)
            + (string.IsNullOrWhiteSpace(res.Mensaje) ? string.Empty : "\n\n" + res.Mensaje),
            "Reconciliación", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Cancela la factura seleccionada y abre el formulario de facturación con la
    /// venta asociada precargada.
    /// </summary>
    private void btnCancelarYRefacturar_Click(object? sender, EventArgs e)
    {
        // The flag is raised before the checkbox is recomputed, so the box is unchecked and
        // disabled, and both controls are repainted before any dialog appears. The finally
        // restores the normal mode and the default check state even if the flow throws or returns
        // early.
        _modoRefacturar = true;
        ActualizarCasillaVentaAsociada(restaurarPorOmision: false);
        chkCancelarVentaAsociada.Refresh();
        lblVentaAsociada.Refresh();
        try { RefacturarCore(); }
        finally { _modoRefacturar = false; ActualizarCasillaVentaAsociada(restaurarPorOmision: true); }
    }

    private void RefacturarCore()
    {
        // El origen son la FACTURA seleccionada y las ventas realmente ligadas.
        if (!_facturaIdSeleccionada.HasValue) return;

        if (_ventasLigadas.Count == 0)
        {
            XtraMessageBox.Show(
                "Esta factura no está vinculada a un ticket del sistema.\n" +
                "Use el botón 'Cancelar Factura' y refacture manualmente.",
                "Sin ticket vinculado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Varias ventas ligadas: la refacturación solo abre un ticket.
        if (_ventasLigadas.Count > 1)
        {
            XtraMessageBox.Show(
                $"Esta factura ampara {_ventasLigadas.Count} tickets.\n\n"
                + "«Cancelar y Refacturar» abre la facturación de UN ticket. Para una factura de varios:\n"
                + "  1. Cancélela con «Cancelar Factura» (con la casilla de la venta DESMARCADA).\n"
                + "  2. Vuelva a facturar esos tickets juntos en «Facturar varios tickets»: al "
                + "cancelarla quedan libres.",
                "Factura de varios tickets", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_esFacturaParcial)
        {
            // Una factura en partidas solo ampara algunos renglones del ticket.
            XtraMessageBox.Show(
                "Esta factura es de «Facturar en partidas»: ampara solo algunos renglones del ticket.\n\n"
                + "Cancélela con «Cancelar Factura» y vuelva a facturar esos renglones desde "
                + "«Facturar un ticket» → «Facturar en partidas»: al cancelarla quedan libres.",
                "Factura en partidas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Sin folio del ticket no hay qué precargar en la facturación.
        if (string.IsNullOrEmpty(_folioVentaSeleccionada))
        {
            XtraMessageBox.Show(
                "No se pudo leer el folio del ticket de esta factura. " +
                "Use el botón 'Cancelar Factura' y facture el ticket desde «Facturar un ticket».",
                "Sin folio del ticket", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Validar motivo antes de proceder
        if (cmbMotivoCancelacion.SelectedIndex < 0)
        {
            XtraMessageBox.Show("Seleccione el motivo de cancelación.", "Validación",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            cmbMotivoCancelacion.Focus();
            return;
        }

        string motivo = cmbMotivoCancelacion.Text;
        bool sustitucion = motivo.StartsWith("01", StringComparison.OrdinalIgnoreCase);
        string folioSustitucion = txtFolioSustitucion.Text?.Trim() ?? string.Empty;

        // Only emptiness is checked here, not the UUID format. Answering Yes switches to motive 02
        // and drops the substitution folio.
        if (sustitucion && string.IsNullOrEmpty(folioSustitucion))
        {
            // Para motivo 01 sin UUID sustituto, ofrecer cambiar a motivo 02
            if (DevExpress.XtraEditors.XtraMessageBox.Show(
                    "El motivo 01 requiere el UUID del CFDI sustituto, que todavía no existe.\n\n" +
                    "Para el flujo 'cancelar y volver a facturar', use motivo 02 " +
                    "(errores sin relación).\n\n¿Cambiar automáticamente a motivo 02?",
                    "Motivo de cancelación",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Index 1 is the "02" entry in the list loaded by CargarMotivosCancelacion; that order
            // must be kept.
            cmbMotivoCancelacion.SelectedIndex = 1; // 02
            motivo = cmbMotivoCancelacion.Text;
            folioSustitucion = string.Empty;
        }

        // Permiso antes de contactar al SAT.
        if (!RoleGuard.RequirePermission(this, "FUNC_CFDI_CANCELAR"))
        {
            return;
        }

        string adicionales = txtObservaciones.Text?.Trim() ?? "";
        string motivoCompleto = string.IsNullOrEmpty(adicionales) ? motivo : $"{motivo} | {adicionales}";

        // En este flujo la venta no se cancela: se cancela solo el CFDI.
        if (DialogResult.Yes != XtraMessageBox.Show(
                $"¿Cancelar esta factura y abrir el formulario de facturación?\n\n" +
                $"Serie:   {txtSerie.Text}\n" +
                $"Folio:   {txtFolio.Text}\n" +
                $"UUID:    {txtUUID.Text}\n" +
                $"Cliente: {txtCliente.Text}\n" +
                $"Total:   {txtTotalFactura.Text}\n\n" +
                $"Motivo:  {motivo}\n\n" +
                $"La VENTA no se cancela: se va a re-emitir su comprobante. Por eso la casilla\n" +
                $"«Cancelar también la venta asociada» está apagada y deshabilitada en este flujo.\n\n" +
                $"⚠ La cancelación no se puede deshacer.",
                "Confirmar Cancelar y Refacturar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
            return;

        // Folio and id are copied before any BuscarFacturas call. The reload re-runs the detail
        // loading, which can change or clear the selected-invoice fields.
        string folioVenta = _folioVentaSeleccionada;
        int idFactura = _facturaIdSeleccionada.Value;
        try
        {
            var cancelService = new IxriZo.Fiscal.CFDICancelService();
            Cursor = Cursors.WaitCursor;
            lblMensaje.Appearance.ForeColor = System.Drawing.Color.Empty;
            lblMensaje.Text = "Cancelando ante el SAT…";
            lblMensaje.Refresh();
            IxriZo.Fiscal.CancelacionResult cancelResult;
            try
            {
                // No pending-sale request is sent, so no sale is cancelled by this flow. An empty
                // substitution folio is passed as null.
                cancelResult = Task.Run(() => cancelService.CancelarFacturaAsync(
                    idFactura, motivoCompleto, string.IsNullOrEmpty(folioSustitucion) ? null : folioSustitucion, null)).GetAwaiter().GetResult();
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            if (!cancelResult.Exitoso)
            {
                throw new InvalidOperationException(cancelResult.Error);
            }

            if (cancelResult.EnProceso)
            {
                // Mientras la cancelación siga en proceso no se abre la refacturación,
                // salvo que un administrador la confirme a mano.
                bool confirmada = false;
                if (cancelResult.PuedeConfirmarAdmin)
                {
                    confirmada = OfrecerConfirmacionAdmin(cancelService, idFactura, cancelResult.Mensaje);
                }
                else
                {
                    XtraMessageBox.Show(
                        (cancelResult.Mensaje ?? "La cancelación quedó en proceso.")
                        + "\n\nNo se abrirá la re-facturación: el ticket se libera cuando el SAT confirme la cancelación.",
                        "Cancelación en proceso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                BuscarFacturas();
                // The invoicing form only opens once the cancellation is final, either confirmed
                // by the tax authority or confirmed by an administrator. Otherwise the ticket
                // would be invoiced while the old CFDI is still valid.
                if (!confirmada) return;
            }
            else
            {
                lblMensaje.Appearance.ForeColor = ColorSemantico.Bueno;
                lblMensaje.Text = "Cancelación confirmada por el SAT.";
            }
        }
        catch (Exception ex)
        {
            ErroresUi.Registrar("CancelacionFacturasFrm.btnCancelarYRefacturar_Click", ex);
            XtraMessageBox.Show($"Error al cancelar la factura: {ex.Message}", "Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Se refresca la lista antes de abrir la facturación.
        BuscarFacturas();
        using var frmFacturar = new FacturaCFDIFrm();
        frmFacturar.PrecargarVentaPorFolio(folioVenta);
        frmFacturar.ShowDialog(this);
    }

    /// <summary>
    /// Folio (como texto) de una venta por su Id; vacío si no se encuentra o hay error.
    /// </summary>
    private static string BuscarFolioDeVenta(int idVenta)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(
                "SELECT TOP 1 CAST(v.Folio AS NVARCHAR(50)) FROM dbo.Ventas v "
                + "WHERE v.IdVenta = @id", cn);
            cmd.Parameters.AddWithValue("@id", idVenta);
            // A missing sale gives an empty folio, which RefacturarCore treats as "cannot
            // preload".
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CancelacionFacturasFrm.BuscarFolioDeVenta] " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Indica si la factura es de «Facturar en partidas»: tiene renglones en
    /// dbo.FacturasVentasDetalle. Si esa tabla no existe, o ante un error, responde false.
    /// </summary>
    private static bool EsFacturaParcial(int idFactura)
    {
        try
        {
            using var cn = SqlConnectionFactory.OpenNew();
            // If the partial-invoice table is absent, every invoice counts as non-partial.
            if (!FacturaParcialService.Existe(cn, null)) return false;
            using var cmd = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.FacturasVentasDetalle "
                + "WHERE IdFactura = @f) THEN 1 ELSE 0 END", cn);
            cmd.Parameters.AddWithValue("@f", idFactura);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[CancelacionFacturasFrm.EsFacturaParcial] " + ex.Message);
            return false;
        }
    }

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();
}
