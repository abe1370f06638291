using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Vistas;
using IxriZo.Helpers;

namespace IxriZo.Consultas;

/// <summary>
/// Pide el nombre de una vista nueva al guardar una consulta como vista nueva: un único cuadro de texto,
/// validado con <see cref="IxriZo.Core.Vistas.NombreVistaNueva"/> contra los nombres ya usados del grupo,
/// para que el nombre sea válido y único antes de cerrar el diálogo.
/// </summary>
public class FrmNombreVistaNueva : XtraForm
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel tlpRaiz;
    private LabelControl lblNombre;
    private TextEdit txtNombre;
    private LabelControl lblDestino;
    private LabelControl lblMotivo;
    private System.Windows.Forms.FlowLayoutPanel flpCierre;
    private SimpleButton btnAceptar;
    private SimpleButton btnCancelar;

    // El grupo de destino y los nombres ya usados del grupo; se guardan en los campos para que el botón
    // Aceptar pueda validar contra ellos.
    private string _grupo = string.Empty;
    private IReadOnlyList<string> _nombres = Array.Empty<string>();

    public FrmNombreVistaNueva()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Pinta la leyenda <see cref="lblMotivo"/> con el color semántico de error. Se hace tras
    /// <see cref="InitializeComponent"/>, donde la leyenda ya existe.
    /// </summary>
    private void ConfigurarUi()
    {
        lblMotivo.Appearance.ForeColor = ColorSemantico.Malo;
        lblMotivo.Appearance.Options.UseForeColor = true;
    }

    /// <summary>
    /// Devuelve el nombre con trim, o <c>null</c> si se cancela. Se guardan el grupo y los nombres
    /// existentes en el formulario para que el botón Aceptar pueda validar contra ellos.
    /// </summary>
    internal string? Pedir(IWin32Window owner, string grupo, string subgrupo, IReadOnlyList<string> nombresDelGrupo)
    {
        // A null group or list becomes empty, so later steps never receive null.
        _grupo = grupo ?? string.Empty;
        _nombres = nombresDelGrupo ?? Array.Empty<string>();
        // For example, group "Ventas" with subgroup "Diarias" shows "Se agregará en Ventas ›
        // Diarias."
        lblDestino.Text =
            string.IsNullOrWhiteSpace(_grupo)
                ? "La vista nueva se abrirá desde esta ventana."
                : string.IsNullOrWhiteSpace(subgrupo)
                    ? $"Se agregará en {_grupo}."
                    : $"Se agregará en {_grupo} › {subgrupo}.";
        // Clears any reason left from an earlier call on this same instance.
        lblMotivo.Text = string.Empty;
        // Validation sees the untrimmed text, but the caller gets it trimmed. Cancel, Esc or
        // closing the window all return null.
        return ShowDialog(owner) == DialogResult.OK ? txtNombre.Text.Trim() : null;
    }

    /// <summary>
    /// Única salida con <c>OK</c>: si el nombre no es válido, muestra el motivo y deja el diálogo abierto.
    /// </summary>
    private void BtnAceptar_Click(object sender, EventArgs e)
    {
        // With no group, the phrase "de esta pantalla" is passed in its place. The check still
        // runs against _nombres.
        var (esValido, _, mensaje) = NombreVistaNueva.Validar(txtNombre.Text, string.IsNullOrWhiteSpace(_grupo) ? "de esta pantalla" : _grupo, _nombres);
        if (!esValido)
        {
            lblMotivo.Text = mensaje ?? string.Empty;
            txtNombre.Focus();
            return;
        }
        // btnAceptar has no DialogResult of its own, so Enter (AcceptButton) and clicks both go
        // through this check. Setting the result here is what closes the modal dialog.
        DialogResult = DialogResult.OK;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        this.lblNombre = new DevExpress.XtraEditors.LabelControl();
        this.txtNombre = new DevExpress.XtraEditors.TextEdit();
        this.lblDestino = new DevExpress.XtraEditors.LabelControl();
        this.lblMotivo = new DevExpress.XtraEditors.LabelControl();
        this.flpCierre = new System.Windows.Forms.FlowLayoutPanel();
        this.btnAceptar = new DevExpress.XtraEditors.SimpleButton();
        this.btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        this.tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).BeginInit();
        this.flpCierre.SuspendLayout();
        this.SuspendLayout();
        // 
        // tlpRaiz: pregunta, nombre, destino, motivo de no poder guardar y los dos botones, en este orden
        // 
        this.tlpRaiz.ColumnCount = 1;
        this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpRaiz.Controls.Add(this.lblNombre, 0, 0);
        this.tlpRaiz.Controls.Add(this.txtNombre, 0, 1);
        this.tlpRaiz.Controls.Add(this.lblDestino, 0, 2);
        this.tlpRaiz.Controls.Add(this.lblMotivo, 0, 3);
        this.tlpRaiz.Controls.Add(this.flpCierre, 0, 4);
        this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tlpRaiz.Location = new System.Drawing.Point(0, 0);
        this.tlpRaiz.Name = "tlpRaiz";
        this.tlpRaiz.Padding = new System.Windows.Forms.Padding(8);
        this.tlpRaiz.RowCount = 5;
        this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpRaiz.Size = new System.Drawing.Size(460, 190);
        this.tlpRaiz.TabIndex = 0;
        // 
        // lblNombre
        // 
        this.lblNombre.Location = new System.Drawing.Point(11, 11);
        this.lblNombre.Name = "lblNombre";
        this.lblNombre.Size = new System.Drawing.Size(150, 13);
        this.lblNombre.TabIndex = 0;
        this.lblNombre.Text = "Nombre de la vista nueva:";
        // 
        // txtNombre
        // 
        this.txtNombre.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtNombre.Location = new System.Drawing.Point(11, 30);
        this.txtNombre.Name = "txtNombre";
        this.txtNombre.Properties.MaxLength = 200;
        this.txtNombre.Size = new System.Drawing.Size(438, 20);
        this.txtNombre.TabIndex = 1;
        // 
        // lblDestino
        // 
        this.lblDestino.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblDestino.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblDestino.Location = new System.Drawing.Point(11, 56);
        this.lblDestino.Name = "lblDestino";
        this.lblDestino.Size = new System.Drawing.Size(438, 13);
        this.lblDestino.TabIndex = 2;
        // 
        // lblMotivo
        // 
        this.lblMotivo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblMotivo.Location = new System.Drawing.Point(11, 75);
        this.lblMotivo.Name = "lblMotivo";
        this.lblMotivo.Size = new System.Drawing.Size(438, 13);
        this.lblMotivo.TabIndex = 3;
        // 
        // flpCierre: los dos botones, a la derecha y al fondo del diálogo
        // 
        this.flpCierre.Anchor = System.Windows.Forms.AnchorStyles.Right;
        this.flpCierre.AutoSize = true;
        this.flpCierre.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpCierre.Controls.Add(this.btnAceptar);
        this.flpCierre.Controls.Add(this.btnCancelar);
        this.flpCierre.Location = new System.Drawing.Point(243, 148);
        this.flpCierre.Name = "flpCierre";
        this.flpCierre.Size = new System.Drawing.Size(206, 31);
        this.flpCierre.TabIndex = 4;
        // 
        // btnAceptar
        // 
        this.btnAceptar.Location = new System.Drawing.Point(3, 3);
        this.btnAceptar.Name = "btnAceptar";
        this.btnAceptar.Size = new System.Drawing.Size(96, 26);
        this.btnAceptar.TabIndex = 0;
        this.btnAceptar.Text = "Aceptar";
        this.btnAceptar.Click += this.BtnAceptar_Click;
        // 
        // btnCancelar
        // 
        this.btnCancelar.Location = new System.Drawing.Point(105, 3);
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(96, 26);
        this.btnCancelar.TabIndex = 1;
        this.btnCancelar.Text = "Cancelar";
        // 
        // FrmNombreVistaNueva
        // 
        this.AcceptButton = this.btnAceptar;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.CancelButton = this.btnCancelar;
        this.ClientSize = new System.Drawing.Size(460, 190);
        this.Controls.Add(this.tlpRaiz);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "FrmNombreVistaNueva";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Guardar como vista nueva";
        this.tlpRaiz.ResumeLayout(false);
        this.tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.txtNombre.Properties)).EndInit();
        this.flpCierre.ResumeLayout(false);
        this.flpCierre.PerformLayout();
        this.ResumeLayout(false);

    }

    #endregion
}
