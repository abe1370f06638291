using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;

namespace IxriZo.Restaurante;

public sealed partial class PuntosImpresionFrm
{
    private System.ComponentModel.IContainer components = null;

    private FlowLayoutPanel pnlBarra;
    private SimpleButton btnNuevo, btnEditar, btnDesactivar,
                         btnCategorias, btnForzados, btnCuenta, btnCategoriasCajas,
                         btnCopiarCaja,
                         btnProbar, btnCerrar;
    private DevExpress.XtraGrid.GridControl gridPuntos;
    private DevExpress.XtraGrid.Views.Grid.GridView viewPuntos;
    private DevExpress.XtraEditors.LabelControl lblPie;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.pnlBarra = new FlowLayoutPanel();
        this.btnNuevo = new SimpleButton();
        this.btnEditar = new SimpleButton();
        this.btnDesactivar = new SimpleButton();
        this.btnCategorias = new SimpleButton();
        this.btnForzados = new SimpleButton();
        this.btnCuenta = new SimpleButton();
        this.btnCategoriasCajas = new SimpleButton();
        this.btnCopiarCaja = new SimpleButton();
        this.btnProbar = new SimpleButton();
        this.btnCerrar = new SimpleButton();
        this.gridPuntos = new DevExpress.XtraGrid.GridControl();
        this.viewPuntos = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.lblPie = new DevExpress.XtraEditors.LabelControl();
        ((System.ComponentModel.ISupportInitialize)(this.gridPuntos)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewPuntos)).BeginInit();
        this.pnlBarra.SuspendLayout();
        this.SuspendLayout();

        // ---------------------------------------------------------- pnlBarra
        // Dos renglones que envuelven.
        this.pnlBarra.AutoSize = true;
        this.pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this.pnlBarra.Controls.Add(this.btnNuevo);
        this.pnlBarra.Controls.Add(this.btnEditar);
        this.pnlBarra.Controls.Add(this.btnDesactivar);
        this.pnlBarra.Controls.Add(this.btnCategorias);
        this.pnlBarra.Controls.Add(this.btnForzados);
        this.pnlBarra.Controls.Add(this.btnCuenta);
        this.pnlBarra.Controls.Add(this.btnCategoriasCajas);
        this.pnlBarra.Controls.Add(this.btnCopiarCaja);
        this.pnlBarra.Controls.Add(this.btnProbar);
        this.pnlBarra.Controls.Add(this.btnCerrar);
        this.pnlBarra.Dock = DockStyle.Top;
        this.pnlBarra.Location = new Point(0, 0);
        this.pnlBarra.Name = "pnlBarra";
        this.pnlBarra.Padding = new Padding(6, 6, 6, 2);
        this.pnlBarra.Size = new System.Drawing.Size(820, 84);
        this.pnlBarra.TabIndex = 0;

        this.btnNuevo.Location = new Point(9, 9);
        this.btnNuevo.Name = "btnNuevo";
        this.btnNuevo.Size = new Size(90, 32);
        this.btnNuevo.TabIndex = 0;
        this.btnNuevo.Text = "Nuevo";
        this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);

        this.btnEditar.Location = new Point(105, 9);
        this.btnEditar.Name = "btnEditar";
        this.btnEditar.Size = new Size(90, 32);
        this.btnEditar.TabIndex = 1;
        this.btnEditar.Text = "Editar";
        this.btnEditar.Click += new System.EventHandler(this.btnEditar_Click);

        this.btnDesactivar.Location = new Point(201, 9);
        this.btnDesactivar.Name = "btnDesactivar";
        this.btnDesactivar.Size = new Size(100, 32);
        this.btnDesactivar.TabIndex = 2;
        this.btnDesactivar.Text = "Desactivar";
        this.btnDesactivar.Click += new System.EventHandler(this.btnDesactivar_Click);

        this.btnCategorias.Location = new Point(307, 9);
        this.btnCategorias.Name = "btnCategorias";
        this.btnCategorias.Size = new Size(150, 32);
        this.btnCategorias.TabIndex = 3;
        this.btnCategorias.Text = "Asignar categorías…";
        this.btnCategorias.Click += new System.EventHandler(this.btnCategorias_Click);

        this.btnForzados.Location = new Point(463, 9);
        this.btnForzados.Name = "btnForzados";
        this.btnForzados.Size = new Size(150, 32);
        this.btnForzados.TabIndex = 4;
        this.btnForzados.Text = "Artículos forzados…";
        this.btnForzados.Click += new System.EventHandler(this.btnForzados_Click);

        this.btnCuenta.Location = new Point(619, 9);
        this.btnCuenta.Name = "btnCuenta";
        this.btnCuenta.Size = new Size(150, 32);
        this.btnCuenta.TabIndex = 5;
        this.btnCuenta.Text = "Cuenta del cliente…";
        this.btnCuenta.Click += new System.EventHandler(this.btnCuenta_Click);

        this.btnCategoriasCajas.Location = new Point(9, 47);
        this.btnCategoriasCajas.Name = "btnCategoriasCajas";
        this.btnCategoriasCajas.Size = new Size(160, 32);
        this.btnCategoriasCajas.TabIndex = 6;
        this.btnCategoriasCajas.Text = "Categorías por caja…";
        this.btnCategoriasCajas.Click += new System.EventHandler(this.btnCategoriasCajas_Click);

        this.btnCopiarCaja.Location = new Point(175, 47);
        this.btnCopiarCaja.Name = "btnCopiarCaja";
        this.btnCopiarCaja.Size = new Size(200, 32);
        this.btnCopiarCaja.TabIndex = 7;
        this.btnCopiarCaja.Text = "Copiar de una caja a otra…";
        this.btnCopiarCaja.Click += new System.EventHandler(this.btnCopiarCaja_Click);

        this.btnProbar.Location = new Point(381, 47);
        this.btnProbar.Name = "btnProbar";
        this.btnProbar.Size = new Size(90, 32);
        this.btnProbar.TabIndex = 8;
        this.btnProbar.Text = "Probar";
        this.btnProbar.Click += new System.EventHandler(this.btnProbar_Click);

        this.btnCerrar.DialogResult = DialogResult.Cancel;
        this.btnCerrar.Location = new Point(477, 47);
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new Size(90, 32);
        this.btnCerrar.TabIndex = 9;
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);

        // ---------------------------------------------------------- gridPuntos
        this.gridPuntos.Dock = DockStyle.Fill;
        this.gridPuntos.Location = new Point(0, 84);
        this.gridPuntos.MainView = this.viewPuntos;
        this.gridPuntos.Name = "gridPuntos";
        this.gridPuntos.Size = new System.Drawing.Size(820, 334);
        this.gridPuntos.TabIndex = 1;
        this.gridPuntos.ViewCollection.AddRange(new BaseView[] { this.viewPuntos });
        this.viewPuntos.GridControl = this.gridPuntos;
        this.viewPuntos.Name = "viewPuntos";
        this.viewPuntos.OptionsBehavior.Editable = false;
        this.viewPuntos.OptionsView.ShowGroupPanel = false;
        this.viewPuntos.DoubleClick += new System.EventHandler(this.viewPuntos_DoubleClick);

        // ---------------------------------------------------------- lblPie
        this.lblPie.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        this.lblPie.Appearance.Options.UseTextOptions = true;
        this.lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
        this.lblPie.Dock = DockStyle.Bottom;
        this.lblPie.Location = new Point(0, 418);
        this.lblPie.Name = "lblPie";
        this.lblPie.Padding = new Padding(12, 6, 12, 8);
        this.lblPie.Size = new Size(820, 42);
        this.lblPie.TabIndex = 2;
        this.lblPie.Text = "Cada punto es una estación con su impresora de Windows.";

        // ---------------------------------------------------------- form
        this.CancelButton = this.btnCerrar;
        this.ClientSize = new System.Drawing.Size(820, 460);
        this.Controls.Add(this.gridPuntos);
        this.Controls.Add(this.lblPie);
        this.Controls.Add(this.pnlBarra);
        this.MinimumSize = new Size(520, 360);
        this.Name = "PuntosImpresionFrm";
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Puntos de Impresión (Cocina/Barra/...)";
        this.Load += new System.EventHandler(this.PuntosImpresionFrm_Load);
        ((System.ComponentModel.ISupportInitialize)(this.gridPuntos)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.viewPuntos)).EndInit();
        this.pnlBarra.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
