/*
 * Acts as an invisible launcher: a 1x1, fully transparent form kept off the taskbar whose Shown
 * event opens VentasFrm modally and then closes itself. In Consultar mode the sales form is first
 * walked recursively and made read-only. Any failure to open it is reported through ErroresUi with
 * the mode and id, and the launcher closes either way.
 */
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IxriZo.Consultas;
using IxriZo.Diagnostico;

namespace IxriZo;

/// <summary>
/// Formulario delgado que abre VentasFrm desde Consultas; en modo consulta lo deja de solo lectura.
/// </summary>
public sealed class FrmNotaVenta : XtraForm
{
    private readonly ModoCapturaConsulta _modo;
    private readonly int? _idDocumento;
    private System.ComponentModel.IContainer components = null;

    public FrmNotaVenta(ModoCapturaConsulta modo, int? idDocumento = null)
    {
        InitializeComponent();
        _modo = modo;
        _idDocumento = idDocumento;
    }

    /// <summary>
    /// Runs once the host is on screen, so VentasFrm gets the host as its owner; the finally block
    /// closes the host whether the dialog ended normally or threw.
    /// </summary>
    private void FrmNotaVenta_Shown(object sender, EventArgs e)
    {
        try
        {
            using var frm = new VentasFrm();
            // Applied before ShowDialog, so it reaches the controls VentasFrm has once its
            // constructor finishes.
            if (_modo == ModoCapturaConsulta.Consultar) ConfigurarSoloLectura(frm);
            frm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmNotaVenta.Shown", "No se pudo abrir la nota de venta.", ex, $"modo={_modo}, id={_idDocumento?.ToString() ?? "(nuevo)"}");
        }
        finally
        {
            Close();
        }
    }

    /// <summary>
    /// Walks every descendant depth-first; it makes each BaseEdit read-only, renames Cancelar to
    /// Cerrar, and hides Agregar, Modificar, Guardar and any button whose text contains Cobrar,
    /// with case ignored throughout.
    /// </summary>
    private static void ConfigurarSoloLectura(Control parent)
    {
        foreach (var c in ObtenerControles(parent))
        {
            if (c is DevExpress.XtraEditors.BaseEdit be) be.Properties.ReadOnly = true;
            if (c is SimpleButton btn)
            {
                if (btn.Text.Equals("Cancelar", StringComparison.OrdinalIgnoreCase)) btn.Text = "Cerrar";
                else if (btn.Text.Equals("Agregar", StringComparison.OrdinalIgnoreCase) ||
                         btn.Text.Equals("Modificar", StringComparison.OrdinalIgnoreCase) ||
                         btn.Text.Equals("Guardar", StringComparison.OrdinalIgnoreCase) ||
                         btn.Text.Contains("Cobrar", StringComparison.OrdinalIgnoreCase)) btn.Visible = false;
            }
        }
    }

    private static IEnumerable<Control> ObtenerControles(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            yield return control;
            foreach (var c in ObtenerControles(control)) yield return c;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.SuspendLayout();
        this.ClientSize = new System.Drawing.Size(1, 1);
        this.Name = "FrmNotaVenta";
        this.Opacity = 0D;
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Shown += new System.EventHandler(this.FrmNotaVenta_Shown);
        this.ResumeLayout(false);
    }
}
