using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Pedidos
{
    /// <summary>
    /// Consulta de pedidos (vista vw_pedidos): lista los pedidos y abre el seleccionado
    /// en el documento de pedido; "Nuevo" abre uno en blanco.
    /// </summary>
    public sealed class FrmConsultaPedidos : XtraForm
    {
        private readonly GridControl _grid = new GridControl { Dock = DockStyle.Fill };
        private readonly GridView _vista;

        public FrmConsultaPedidos()
        {
            Text = "Consulta de Pedidos";
            Name = nameof(FrmConsultaPedidos);
            _vista = new GridView(_grid);
            _grid.MainView = _vista;
            _vista.OptionsBehavior.Editable = false;
            _vista.OptionsView.ShowGroupPanel = false;
            // Double-click opens the focused order in Consultar mode and goes through the same
            // selection check as the Abrir button.
            _vista.DoubleClick += (_, _) => AbrirCaptura(ModoCapturaConsulta.Consultar);

            var barra = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            var btnNuevo = new SimpleButton { Text = "Nuevo", Width = 90 };
            var btnAbrir = new SimpleButton { Text = "Abrir", Width = 90 };
            var btnActualizar = new SimpleButton { Text = "Actualizar", Width = 90 };
            btnNuevo.Click += (_, _) => AbrirCaptura(ModoCapturaConsulta.Nuevo);
            btnAbrir.Click += (_, _) => AbrirCaptura(ModoCapturaConsulta.Consultar);
            btnActualizar.Click += (_, _) => CargarDatos();
            barra.Controls.AddRange(new Control[] { btnNuevo, btnAbrir, btnActualizar });

            // The grid is added before the toolbar on purpose. WinForms docks from the end of the
            // Controls collection backwards, so the toolbar claims the top strip first and the
            // Fill grid takes what is left.
            Controls.Add(_grid);
            Controls.Add(barra);
            Load += (_, _) => CargarDatos();
        }

        /// <summary>Vuelve a leer los pedidos, los más recientes primero.</summary>
        public void CargarDatos()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew(nameof(CargarDatos));
                using var da = new SqlDataAdapter("SELECT * FROM dbo.vw_pedidos ORDER BY IdPedido DESC", cn);
                var dt = new DataTable();
                da.Fill(dt);
                _grid.DataSource = dt;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, "FrmConsultaPedidos.CargarDatos", "No se pudieron leer los pedidos.", ex);
            }
        }

        private void AbrirCaptura(ModoCapturaConsulta modo)
        {
            int? id = null;
            if (modo != ModoCapturaConsulta.Nuevo)
            {
                // Negative handles are not data rows, so they count as no selection.
                object? v = _vista.FocusedRowHandle >= 0 ? _vista.GetFocusedRowCellValue("IdPedido") : null;
                if (v == null || v == DBNull.Value)
                {
                    XtraMessageBox.Show("Seleccione un registro.", "Consulta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                id = Convert.ToInt32(v);
            }
            using var frm = new FrmPedido(modo, id);
            frm.ShowDialog(this);
            // The list is reread whatever the dialog returned, since the order document may have
            // created or changed an order.
            CargarDatos();
        }
    }
}
