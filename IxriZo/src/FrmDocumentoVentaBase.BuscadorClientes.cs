using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using IxriZo.Clientes;
using IxriZo.Core.Datos;
using IxriZo.Security;

namespace IxriZo
{
    public partial class FrmDocumentoVentaBase
    {
        /// <summary>Manejadores del buscador de clientes (F6): buscar, filtrar al teclear, elegir, dar de alta y editar.</summary>
        private sealed partial class BuscadorClientes
        {
            /// <summary>Llena la rejilla con los clientes activos que coinciden con el texto.</summary>
            internal void Buscar() => Documento.CargarBuscadorClientes(txtQ.Text ?? string.Empty, grid);

            internal void BtnBuscar_Click(object sender, EventArgs e) => Buscar();

            internal void BtnSeleccionar_Click(object sender, EventArgs e) => Documento.SeleccionarClienteBuscador(grid, frm);

            internal void Grid_DoubleClick(object sender, EventArgs e) => Documento.SeleccionarClienteBuscador(grid, frm);

            /// <summary>Da de alta un cliente y lo deja seleccionado para la venta.</summary>
            internal void BtnNuevo_Click(object sender, EventArgs e)
            {
                using var alta = new AltaRapidaClienteFrm();
                if (alta.ShowDialog(frm) != DialogResult.OK || alta.ClienteId <= 0) return;
                frm.Close();
                Documento.AsignarClienteSeleccionado(alta.ClienteId);
            }

            /// <summary>Abre la ficha del cliente resaltado; al guardarla queda seleccionado para esta venta.</summary>
            internal void BtnEditar_Click(object sender, EventArgs e)
            {
                object valor = grid.CurrentRow?.Cells["id"].Value;
                int idCliente = valor == null || valor == DBNull.Value ? 0 : Convert.ToInt32(valor);
                if (idCliente <= 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show("Resalte primero el cliente que quiere editar.", "Clientes",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!RoleGuard.RequirePermission(frm, "FUNC_CLI_EDITAR", "Editar el cliente")) return;
                using var ficha = new AltaRapidaClienteFrm(idCliente);
                if (ficha.ShowDialog(frm) != DialogResult.OK) return;
                // Los datos comerciales del cliente se vuelven a leer aunque el id sea el mismo.
                Documento._clienteDatosCargadosPara = -1;
                frm.Close();
                Documento.AsignarClienteSeleccionado(ficha.ClienteId > 0 ? ficha.ClienteId : idCliente);
            }

            /// <summary>Enter busca en la base; flecha abajo pasa a la lista.</summary>
            internal void TxtQ_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    Buscar();
                    e.Handled = e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Down && grid.Rows.Count > 0)
                {
                    grid.Focus();
                    e.Handled = true;
                }
            }

            /// <summary>Al teclear se filtra lo ya cargado, sin volver a la base.</summary>
            internal void TxtQ_EditValueChanged(object sender, EventArgs e)
            {
                if (grid.DataSource is not DataTable dt) return;
                var columnas = new[] { "Nombre", "RFC", "codigo", "Tipo de cliente" }.Where(dt.Columns.Contains).ToArray();
                dt.DefaultView.RowFilter = TextoBusqueda.FiltroRowFilterContiene(txtQ.Text, columnas);
            }

            /// <summary>Enter elige la fila actual; Esc regresa a la barra de búsqueda.</summary>
            internal void Grid_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    Documento.SeleccionarClienteBuscador(grid, frm);
                    e.Handled = e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    txtQ.Focus();
                    e.Handled = true;
                }
            }

            /// <summary>Una tecla de texto sobre la lista se pasa a la barra de búsqueda.</summary>
            internal void Grid_KeyPress(object sender, KeyPressEventArgs e)
            {
                if (_procesandoKPCli || char.IsControl(e.KeyChar)) return;
                _procesandoKPCli = true;
                try
                {
                    txtQ.Focus();
                    txtQ.Text += e.KeyChar;
                    txtQ.SelectionStart = txtQ.Text.Length;
                    e.Handled = true;
                }
                finally
                {
                    _procesandoKPCli = false;
                }
            }

            /// <summary>Al abrir, el foco queda en la búsqueda para empezar a teclear.</summary>
            internal void Frm_Shown(object sender, EventArgs e)
            {
                txtQ.Focus();
                txtQ.SelectAll();
            }
        }
    }
}
