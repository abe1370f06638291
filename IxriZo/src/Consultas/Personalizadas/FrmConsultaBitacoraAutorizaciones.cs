/*
 * Shows authorization log rows from SQL Server for a chosen date range in a read-only grid. The
 * constructor builds the controls. ConfigurarUi then sets the range to the last 30 days and wires
 * both the form's Load and the Buscar button to Cargar. Cargar opens a new connection and uses
 * TablaExiste to check that the table exists. It then queries from the start of Desde up to, but
 * not including, the day after Hasta, and rebinds the grid, rebuilding its columns each time. Any
 * failure is shown in a message box and is not rethrown.
 */
using System;
using System.Data;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Helpers;

namespace IxriZo.Consultas.Personalizadas;

/// <summary>
/// Consulta de solo lectura de <c>dbo.BitacoraAutorizaciones</c> filtrable por rango de fechas.
/// </summary>
public sealed class FrmConsultaBitacoraAutorizaciones : XtraForm
{
    private System.ComponentModel.IContainer components;
    private DateEdit _desde;
    private DateEdit _hasta;
    private GridControl _grid;
    private GridView _view;
    private LabelControl labelControl1;
    private LabelControl labelControl2;
    private SimpleButton btnBuscar;

    public FrmConsultaBitacoraAutorizaciones()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        btnBuscar.Click += (_, _) => Cargar();
        // Today's date at midnight comes from the system clock helper, so Desde starts 30 days
        // before that midnight and Hasta is today.
        var hoy = Configuracion.HorarioSistema.Ahora().Date;
        _desde.DateTime = hoy.AddDays(-30);
        _hasta.DateTime = hoy;
        Load += (_, _) => Cargar();
    }

    private void Cargar()
    {
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            // A missing table clears the grid and shows an information message, so the SELECT
            // below never runs against it.
            if (!TablaExiste(cnn, "BitacoraAutorizaciones"))
            {
                _grid.DataSource = null;
                XtraMessageBox.Show("Aún no existe la bitácora (se crea al aplicar la actualización).",
                    "Bitácora", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
SELECT Fecha,
       Tipo,
       Clave,
       Operacion            AS [Operación],
       UsuarioSolicita      AS [Solicitó],
       UsuarioAutoriza      AS [Autorizó],
       IdCaja               AS [Caja],
       IdTienda             AS [Tienda],
       Equipo
FROM dbo.BitacoraAutorizaciones
WHERE Fecha >= @d AND Fecha < @h
ORDER BY Fecha DESC", cnn);
            cmd.Parameters.AddWithValue("@d", _desde.DateTime.Date);
            // The upper bound is midnight of the day after Hasta, compared with a strict
            // less-than, so every row from the whole Hasta day is included whatever time the
            // picker holds.
            cmd.Parameters.AddWithValue("@h", _hasta.DateTime.Date.AddDays(1));
            var dt = new DataTable();
            dt = ConsultaSqlDiag.Llenar(cmd, nameof(FrmConsultaBitacoraAutorizaciones));
            _grid.DataSource = dt;
            // PopulateColumns names the columns after the SQL aliases, so the lookups below must
            // use names such as "Operación". The null checks skip any column the result lacks.
            _view.PopulateColumns();
            var colFecha = _view.Columns["Fecha"];
            if (colFecha is not null)
            {
                colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                colFecha.DisplayFormat.FormatString = "dd/MM/yyyy HH:mm:ss";
                colFecha.Width = 140;
            }
            var colOp = _view.Columns["Operación"];
            if (colOp is not null) colOp.Width = 260;
            var colClave = _view.Columns["Clave"];
            if (colClave is not null) colClave.Width = 190;
        }
        catch (Exception ex)
        {
            XtraMessageBox.Show("No se pudo cargar la bitácora: " + ex.Message, "Bitácora",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    private static bool TablaExiste(Microsoft.Data.SqlClient.SqlConnection cnn, string tabla)
    {
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        // OBJECT_ID with type 'U' is non-null only for a user table, so the query returns 1 or 0.
        // A null scalar counts as 0, meaning absent.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The date pickers, labels and button share one top row, with the grid below anchored on all
    /// sides. Column auto-width is off so the widths set in Cargar take effect.
    /// </summary>
    private void InitializeComponent()
    {
        _desde = new DateEdit();
        _hasta = new DateEdit();
        _grid = new GridControl();
        _view = new GridView();
        Text = "Bitácora de autorizaciones";
        ClientSize = new Size(960, 560);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        labelControl1 = new LabelControl();
        labelControl1.Text = "Desde:";
        labelControl1.Location = new Point(12, 17);
        Controls.Add(labelControl1);

        _desde.Location = new Point(58, 12);
        _desde.Size = new Size(140, 26);
        Controls.Add(_desde);

        labelControl2 = new LabelControl();
        labelControl2.Text = "Hasta:";
        labelControl2.Location = new Point(212, 17);
        Controls.Add(labelControl2);

        _hasta.Location = new Point(258, 12);
        _hasta.Size = new Size(140, 26);
        Controls.Add(_hasta);

        btnBuscar = new SimpleButton();
        btnBuscar.Text = "Buscar";
        btnBuscar.Location = new Point(412, 11);
        btnBuscar.Size = new Size(90, 28);
        Controls.Add(btnBuscar);

        _grid.Location = new Point(12, 48);
        _grid.Size = new Size(936, 500);
        _grid.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        _grid.MainView = _view;
        _view.GridControl = _grid;
        _view.OptionsBehavior.Editable = false;
        _view.OptionsView.ShowGroupPanel = false;
        _view.OptionsView.ColumnAutoWidth = false;
        Controls.Add(_grid);
    }
}
