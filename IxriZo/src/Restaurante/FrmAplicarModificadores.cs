/*
 * Dialog that lists the active modifiers applicable to one article and lets the user pick some
 * before closing with OK. On load, the modifiers are read from SQL Server and split between two
 * checked lists: removals (Quita) on the left, every other type on the right. Aceptar gathers the
 * checked items into Seleccionados and sets the dialog result. "Sin modificadores" closes with OK
 * through its designer DialogResult without harvesting, so Seleccionados stays empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Restaurante.Models;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Seleccion de modificadores (QUITA y AGREGA) aplicables a un articulo.
    /// Devuelve los elegidos en Seleccionados.
    /// </summary>
    public sealed class FrmAplicarModificadores : XtraForm
    {
        private readonly int _idArticulo;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpListas;
        private LabelControl lblQuita;
        private LabelControl lblAgrega;
        private CheckedListBoxControl _listQuita;
        private CheckedListBoxControl _listAgrega;
        private TableLayoutPanel tlpBotones;
        private SimpleButton btnSinModificadores;
        private SimpleButton btnAceptar;

        /// <summary>
        /// Filled only by Aceptar, so the caller should read it after an OK result.
        /// </summary>
        public List<ComandaService.ModificadorAplicado> Seleccionados { get; } =
            new List<ComandaService.ModificadorAplicado>();

        public FrmAplicarModificadores(int idArticulo, string nombreArticulo)
        {
            // Must run first because it creates the labels and buttons that ConfigurarUi styles.
            // It also sets a generic title that the next line replaces.
            InitializeComponent();
            _idArticulo = idArticulo;
            Text = "Modificadores · " + nombreArticulo;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Rotulo(lblQuita,   Diseno.Tipo.CuerpoFuerte, Diseno.Paleta.Rojo);
            Diseno.Rotulo(lblAgrega,  Diseno.Tipo.CuerpoFuerte, Diseno.Paleta.Verde);

            Diseno.Boton(btnAceptar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnSinModificadores, EstiloBoton.Neutro);
        }

        private void FrmAplicarModificadores_Load(object? sender, EventArgs e) => Cargar();

        private void btnAceptar_Click(object? sender, EventArgs e) => Aceptar();

        private void Cargar()
        {
            // Uses whatever connection string ConexionRouter reports as active at load time.
            using var cn = new SqlConnection(ConexionRouter.CadenaActiva());
            cn.Open();

            // Sorting by Tipo, then Nombre, keeps each list alphabetical within its type. The
            // applicability condition comes from ModificadoresSql and is spliced into the text.
            string sql = @"
                SELECT m.IdModificador, m.Nombre, m.Tipo,
                       m.AfectaInventario, m.IdArticuloInsumo, m.CantidadDelta,
                       m.PrecioExtra
                FROM   dbo.Modificadores m
                WHERE  m.Activo = 1 AND " + ModificadoresSql.CondicionAplicables("m", cn) + @"
                ORDER  BY m.Tipo, m.Nombre";

            using var cmd = new SqlCommand(sql, cn);
            // The article id travels as a parameter rather than being concatenated into the SQL.
            cmd.Parameters.AddWithValue("@a", _idArticulo);

            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var mod = new ComandaService.ModificadorAplicado
                {
                    IdModificador = Convert.ToInt32(rdr["IdModificador"]),
                    Nombre = rdr["Nombre"]?.ToString() ?? "",
                    Tipo = (TipoModificador)Convert.ToByte(rdr["Tipo"]),
                    AfectaInventario = Convert.ToBoolean(rdr["AfectaInventario"]),
                    IdArticuloInsumo = rdr["IdArticuloInsumo"] == DBNull.Value
                                           ? (int?)null
                                           : Convert.ToInt32(rdr["IdArticuloInsumo"]),
                    CantidadDelta = Convert.ToDecimal(rdr["CantidadDelta"]),
                    PrecioExtra = Convert.ToDecimal(rdr["PrecioExtra"])
                };

                // Only AgregaConCosto shows a price. For example, PrecioExtra 15 renders as the
                // name followed by "(+15.00)" in the current culture's currency format.
                string etiqueta = mod.Tipo == TipoModificador.AgregaConCosto
                    ? $"{mod.Nombre}  (+{mod.PrecioExtra:C2})"
                    : mod.Nombre;

                // The whole modifier is stored as the item value so CosechaSeleccionados can
                // recover it without another query.
                var item = new CheckedListBoxItem(mod, etiqueta, CheckState.Unchecked);

                var lista = mod.Tipo == TipoModificador.Quita ? _listQuita : _listAgrega;
                lista.BeginUpdate();
                try { lista.Items.Add(item); }
                finally { lista.EndUpdate(); }
            }
        }

        private void Aceptar()
        {
            // The removal list is read first, so Seleccionados holds removals before additions,
            // each group in list order.
            CosechaSeleccionados(_listQuita);
            CosechaSeleccionados(_listAgrega);
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        private void CosechaSeleccionados(CheckedListBoxControl list)
        {
            for (int i = 0; i < list.ItemCount; i++)
            {
                // Only fully checked items count; indeterminate states are ignored.
                if (list.GetItemCheckState(i) == CheckState.Checked)
                {
                    // Items whose value is not a ModificadorAplicado are skipped silently.
                    if (list.GetItem(i) is CheckedListBoxItem item &&
                        item.Value is ComandaService.ModificadorAplicado mod)
                    {
                        Seleccionados.Add(mod);
                    }
                }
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
            tlpListas = new TableLayoutPanel();
            lblQuita = new LabelControl();
            lblAgrega = new LabelControl();
            _listQuita = new CheckedListBoxControl();
            _listAgrega = new CheckedListBoxControl();
            tlpBotones = new TableLayoutPanel();
            btnSinModificadores = new SimpleButton();
            btnAceptar = new SimpleButton();
            tlpListas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_listQuita).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_listAgrega).BeginInit();
            tlpBotones.SuspendLayout();
            SuspendLayout();

            // tlpListas
            tlpListas.ColumnCount = 2;
            tlpListas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpListas.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tlpListas.Controls.Add(lblQuita, 0, 0);
            tlpListas.Controls.Add(lblAgrega, 1, 0);
            tlpListas.Controls.Add(_listQuita, 0, 1);
            tlpListas.Controls.Add(_listAgrega, 1, 1);
            tlpListas.Dock = DockStyle.Fill;
            tlpListas.Name = "tlpListas";
            tlpListas.RowCount = 2;
            tlpListas.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpListas.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpListas.Size = new Size(596, 380);
            tlpListas.TabIndex = 0;

            // lblQuita
            lblQuita.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblQuita.Name = "lblQuita";
            lblQuita.Text = "QUITA / SIN:";

            // lblAgrega
            lblAgrega.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lblAgrega.Name = "lblAgrega";
            lblAgrega.Text = "AGREGA / EXTRA:";

            // _listQuita
            _listQuita.Dock = DockStyle.Fill;
            _listQuita.Name = "_listQuita";
            _listQuita.TabIndex = 0;

            // _listAgrega
            _listAgrega.Dock = DockStyle.Fill;
            _listAgrega.Name = "_listAgrega";
            _listAgrega.TabIndex = 1;

            // tlpBotones
            tlpBotones.ColumnCount = 3;
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpBotones.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpBotones.Controls.Add(btnSinModificadores, 0, 0);
            tlpBotones.Controls.Add(btnAceptar, 2, 0);
            tlpBotones.Dock = DockStyle.Bottom;
            tlpBotones.Name = "tlpBotones";
            tlpBotones.Padding = new Padding(0, 6, 0, 0);
            tlpBotones.RowCount = 1;
            tlpBotones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpBotones.Size = new Size(596, 56);
            tlpBotones.TabIndex = 1;

            // btnSinModificadores
            btnSinModificadores.DialogResult = DialogResult.OK;
            btnSinModificadores.Margin = new Padding(0);
            btnSinModificadores.Name = "btnSinModificadores";
            btnSinModificadores.Size = new Size(160, 44);
            btnSinModificadores.TabIndex = 1;
            btnSinModificadores.Text = "Sin modificadores";

            // btnAceptar
            btnAceptar.Margin = new Padding(0);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(120, 44);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += btnAceptar_Click;

            // FrmAplicarModificadores
            AcceptButton = btnAceptar;
            ClientSize = new Size(620, 460);
            Controls.Add(tlpListas);
            Controls.Add(tlpBotones);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmAplicarModificadores";
            Padding = new Padding(12, 10, 12, 10);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Modificadores";
            Load += FrmAplicarModificadores_Load;
            tlpListas.ResumeLayout(false);
            tlpListas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_listQuita).EndInit();
            ((System.ComponentModel.ISupportInitialize)_listAgrega).EndInit();
            tlpBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
