/*
 * Shows a payroll policy read-only: a header with its number and optional status, the partidas
 * DataTable in a grid that cannot be edited, and a Cerrar button that closes the window.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Nomina;

/// <summary>
/// Consulta de la póliza que generó un período de nómina: su número, su estatus y sus partidas,
/// solo para ver.
/// </summary>
public class FrmNominaPolizaGenerada : XtraForm
{
    public FrmNominaPolizaGenerada(int idPoliza, string estatus, DataTable partidas)
    {
        Text = "Póliza de nómina #" + idPoliza;
        StartPosition = FormStartPosition.CenterParent;
        Width = 820;
        Height = 480;

        var lbl = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Text = "Póliza #" + idPoliza + (string.IsNullOrEmpty(estatus) ? "" : " · " + estatus),
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            DataSource = partidas,
        };
        var cerrar = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
        // The grid is added first, so it fills the space left after the label docks to the top and
        // the button to the bottom.
        Controls.Add(grid);
        Controls.Add(lbl);
        Controls.Add(cerrar);
        // Cerrar is both the Accept and the Cancel button, so Enter and Esc each close the window
        // with DialogResult.OK.
        AcceptButton = cerrar;
        CancelButton = cerrar;
    }
}
