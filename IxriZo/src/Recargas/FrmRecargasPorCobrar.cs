/*
 * Lists this terminal's recharges and service payments that no ticket has charged, and lets the
 * operator either pick one to charge on the current ticket or record a clarification for it. Load
 * and the clarified-rows checkbox both call Cargar, which queries the repository and hands the
 * table to Pintar. Pintar hides the internal columns, formats and captions the rest, counts rows
 * per group for the explanation label and refreshes the buttons. Every decision about a row reads
 * its Grupo and Aclarada values through GrupoDe and AclaradaDe. Choosing a row sets Seleccionada
 * and closes with OK, while clarifying checks permission, opens a dialog, saves the decision and
 * reloads the list.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Core.Recargas;
using IxriZo.Diagnostico;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Recargas;

/// <summary>
/// Las recargas de la terminal que ningún ticket ha cobrado, listas para agregar a este ticket o para aclararse.
/// </summary>
public partial class FrmRecargasPorCobrar : XtraForm
{
    /// <summary>
    /// La fila que eligió la caja para cobrar, si es que eligió una.
    /// </summary>
    public DataRow? Seleccionada { get; private set; }

    /// <summary>
    /// La terminal de las recargas de esta caja, de la que se listan los pendientes.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string TerminalId { get; set; } = string.Empty;

    /// <summary>
    /// El texto del botón de cobro.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string TextoCobrar { get; set; } = "Cobrar en este ticket";

    public FrmRecargasPorCobrar()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it styles the buttons and subscribes to
        // FocusedRowChanged on the view that the designer code has just built.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(btnCobrar);
        TemaTouch.AccionNeutra(btnAclarar);
        TemaTouch.AccionNeutra(btnCerrar);
        _view.FocusedRowChanged += (_, _) => ActualizarBotones();
    }

    private void FrmRecargasPorCobrar_Load(object? sender, EventArgs e)
    {
        // Applied at Load rather than in the constructor, so a caller can set TextoCobrar after
        // creating the form and before showing it.
        btnCobrar.Text = TextoCobrar;
        Cargar();
    }

    private void btnCobrar_Click(object? sender, EventArgs e) => Elegir();

    private void btnAclarar_Click(object? sender, EventArgs e) => Aclarar();

    private void chkAclaradas_CheckedChanged(object? sender, EventArgs e) => Cargar();

    private void _view_DoubleClick(object? sender, EventArgs e) => Elegir();

    private void Cargar()
    {
        try
        {
            var repo = new RecargaRepository();
            // The same 30 is passed to PendientesRecarga.Explicacion in Pintar, so the two values
            // should change together.
            Pintar(repo.ObtenerPendientesDeCobroOAclaracion(TerminalId, chkAclaradas.Checked, 30));
        }
        catch (Exception exc)
        {
            // On failure the grid is emptied and both buttons are disabled, so no stale row can be
            // charged or clarified, and the label shows the error folio instead of the
            // explanation.
            _grid.DataSource = null;
            btnCobrar.Enabled = false;
            btnAclarar.Enabled = false;
            // El texto visible (con el folio) guía al operador para que cierre y reabra el listado.
            var folio = ErroresUi.Mostrar(this, $"{nameof(FrmRecargasPorCobrar)}.Cargar",
                "No se pudieron consultar las recargas pendientes.", exc, $"terminal «{TerminalId}»");
            lblExplicacion.Text = $"No se pudieron consultar las recargas pendientes (folio {folio}). Cierre y vuelva a abrir.";
        }
    }

    private void Pintar(DataTable dt)
    {
        _grid.DataSource = dt;
        // Columns are generated only on the first fill, and later reloads reuse them, so a reload
        // depends on the table keeping the same column names.
        if (_view.Columns.Count == 0)
            _view.PopulateColumns();

        // The indexer yields null for a name the view lacks, hence the check. Grupo and Aclarada
        // are only hidden, not removed, because the button logic reads them from the row.
        foreach (var interno in new[]
        {
            "IdRecargaEmida", "TransactionId", "TerminalId", "Categoria", "Estatus",
            "ResponseCode", "H2HResultCode", "Aclarada", "Grupo", "Orden",
        })
        {
            var columna = _view.Columns[interno];
            if (columna is not null)
                columna.Visible = false;
        }

        if (_view.Columns["Monto"] is { } monto)
        {
            monto.DisplayFormat.FormatType = FormatType.Numeric;
            monto.DisplayFormat.FormatString = "$#,##0.00";
        }

        if (_view.Columns["Fecha"] is { } fecha)
        {
            fecha.DisplayFormat.FormatType = FormatType.DateTime;
            fecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        if (_view.Columns["Folio"] is { } folio)
            folio.Caption = "Folio del proveedor";

        if (_view.Columns["Autorizacion"] is { } autorizacion)
            autorizacion.Caption = "Autorización";

        if (_view.Columns["Situacion"] is { } situacion)
        {
            situacion.Caption = "Situación";
            // Index 0 moves Situación to the first visible position, whatever order the query
            // returns.
            situacion.VisibleIndex = 0;
        }

        if (_view.Columns["QueHacer"] is { } queHacer)
            queHacer.Caption = "Qué hacer";

        _view.BestFitColumns();

        // With a blank TerminalId this label replaces the per-group explanation, whatever the
        // query returned.
        lblExplicacion.Text = string.IsNullOrWhiteSpace(TerminalId)
            ? "Esta caja no tiene terminal de recargas configurada: no hay recargas que listar."
            : PendientesRecarga.Explicacion(
                Cuenta(GrupoPendienteRecarga.EntregadaSinCobrar),
                Cuenta(GrupoPendienteRecarga.PorAclarar),
                Cuenta(GrupoPendienteRecarga.SinConfirmar),
                30);

        ActualizarBotones();
    }

    /// <summary>
    /// Counts every row of the bound table, not only the rows the view shows, and gives 0 when no
    /// table is bound, as happens after a failed load.
    /// </summary>
    private int Cuenta(GrupoPendienteRecarga grupo)
        => _grid.DataSource is DataTable dt ? dt.AsEnumerable().Count(r => GrupoDe(r) == grupo) : 0;

    /// <summary>
    /// A missing or null Grupo is treated as SinConfirmar, so such a row gets only the actions that
    /// PendientesRecarga allows for unconfirmed recharges.
    /// </summary>
    private static GrupoPendienteRecarga GrupoDe(DataRow r)
        => r.Table.Columns.Contains("Grupo") && r["Grupo"] != DBNull.Value
            ? (GrupoPendienteRecarga)Convert.ToInt32(r["Grupo"], CultureInfo.InvariantCulture)
            : GrupoPendienteRecarga.SinConfirmar;

    private static bool AclaradaDe(DataRow r)
        => r.Table.Columns.Contains("Aclarada") && r["Aclarada"] != DBNull.Value
           && Convert.ToBoolean(r["Aclarada"], CultureInfo.InvariantCulture);

    /// <summary>
    /// A negative handle, such as no focused row or a group row, gives null, and every caller then
    /// does nothing.
    /// </summary>
    private DataRow? Enfocada()
        => _view.FocusedRowHandle >= 0 ? _view.GetDataRow(_view.FocusedRowHandle) : null;

    private void ActualizarBotones()
    {
        var fila = Enfocada();
        // Elegir and Aclarar check these same PendientesRecarga rules again, so a double click
        // cannot act on a row whose button is disabled.
        btnCobrar.Enabled = fila is not null && PendientesRecarga.SePuedeCobrar(GrupoDe(fila));
        btnAclarar.Enabled = fila is not null && PendientesRecarga.SePuedeAclarar(GrupoDe(fila), AclaradaDe(fila));
    }

    private void Elegir()
    {
        var fila = Enfocada();
        if (fila is null || !PendientesRecarga.SePuedeCobrar(GrupoDe(fila)))
            return;

        Seleccionada = fila;
        // The caller reads Seleccionada only after getting OK; Cerrar leaves it null with Cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Registra la decisión del operador sobre una recarga que el proveedor no confirmó o
    /// confirmó como no realizada.
    /// </summary>
    private void Aclarar()
    {
        var fila = Enfocada();
        if (fila is null)
            return;

        var grupo = GrupoDe(fila);
        var aclarada = AclaradaDe(fila);
        if (!PendientesRecarga.SePuedeAclarar(grupo, aclarada))
            return;

        // Permission is checked before the dialog opens, and autorizadoPorId is later passed to
        // AclararRecarga with the decision.
        var (permitido, autorizadoPorId) = RoleGuard.RequirePermissionConAutorizante(this, "FUNC_RECARGA_ACLARAR", "Aclarar una recarga que el proveedor no confirmó");
        if (!permitido)
            return;

        try
        {
            // A null Monto shows as zero in the summary and a null Fecha leaves the date blank.
            // Neither case blocks the clarification.
            var monto = fila["Monto"] == DBNull.Value ? 0m : Convert.ToDecimal(fila["Monto"], CultureInfo.InvariantCulture);
            var cuando = fila["Fecha"] == DBNull.Value
                ? string.Empty
                : Convert.ToDateTime(fila["Fecha"], CultureInfo.InvariantCulture).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

            using var dlg = new FrmAclararRecarga
            {
                Grupo = grupo,
                Aclarada = aclarada,
                Resumen = $"Folio del proveedor {Txt(fila, "Folio")} · {Txt(fila, "Referencia")} · {Txt(fila, "Producto")} · {CapturaRecarga.Pesos(monto)} · {cuando} · {PendientesRecarga.Rotulo(grupo)}",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;

            // Read only after the dialog is accepted; a null id makes Convert.ToInt32 yield 0,
            // which is passed to AclararRecarga as it stands.
            var id = Convert.ToInt32(fila["IdRecargaEmida"], CultureInfo.InvariantCulture);
            var resultado = new RecargaRepository().AclararRecarga(id, dlg.Decision, dlg.Motivo, autorizadoPorId, null);
            XtraMessageBox.Show(this, resultado.Mensaje, resultado.Ok ? "Recarga aclarada" : "No se aclaró la recarga",
                MessageBoxButtons.OK, resultado.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Reloads after both success and refusal, so the grid and the group counts show the
            // stored state.
            Cargar();
        }
        catch (Exception exc)
        {
            ErroresUi.Mostrar(this, $"{nameof(FrmRecargasPorCobrar)}.{nameof(Aclarar)}",
                "No se pudo aclarar la recarga. No se cambió nada.", exc, $"terminal «{TerminalId}»");
            Cargar();
        }

        // Gives an empty string for a missing column or a null value, so the summary keeps its
        // separators, for example "Folio del proveedor  · …".
        static string Txt(DataRow r, string col)
            => r.Table.Columns.Contains(col) && r[col] != DBNull.Value
                ? Convert.ToString(r[col], CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
    }
}
