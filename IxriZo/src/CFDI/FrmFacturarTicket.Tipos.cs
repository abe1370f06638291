/*
 * Supporting types for the ticket-invoicing form: a helper that stores a value only for an
 * existing column, a record of an invoice's state, a client-search dialog controller, a
 * per-transaction cache of FacturasDetalle column checks, and a column/value pair for building
 * rows. The client search builds its SELECT from whichever Clientes columns exist and fills a
 * grid. Choosing a row stores its id on the form, calls CargarDatosCliente and closes the dialog.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraLayout;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    public partial class FrmFacturarTicket : DevExpress.XtraEditors.XtraForm
    {

        /// <summary>
        /// If columna is not in fila.columnas, the value is silently dropped, so callers can assign
        /// every field without knowing the table's schema.
        /// </summary>
        private static void AsignarSiExisteColumna(string columna, object valor, ref ValoresColumnas fila)
        {
            if (fila.columnas.Contains(columna))
                fila.valores[columna] = valor;
        }

        private sealed class FacturaTicketInfo
        {
            public int IdFactura;
            public string Documento = string.Empty;
            public string UUID = string.Empty;
            public string Motivo = string.Empty;
            public bool CancelacionEnProceso;

            public bool Timbrada
            {
                get
                {
                    // Timbrada is true only when the trimmed UUID parses as a Guid; for example, a
                    // blank UUID or any non-GUID text gives false.
                    return !string.IsNullOrWhiteSpace(UUID) && Guid.TryParse(UUID.Trim(), out _);
                }
            }
        }

        private sealed class BuscadorClientes
        {
            public TextEdit txtQ;
            public FrmFacturarTicket formulario;
            public DataGridView grid;
            public DevExpress.XtraEditors.XtraForm frm;

            internal void BuscarClientes()
            {
                string q = txtQ.Text.Trim();

                bool usaRazonSocial = ColumnaExiste("Clientes", "RazonSocial");
                // The regimen and uso CFDI checks are cached in nullable fields on the form, so
                // the schema is queried on the first search only. RazonSocial, Activo and Clave
                // are rechecked on every call.
                bool usaRegimenReceptor = formulario._usaRegimenFiscalReceptorClientes ?? (formulario._usaRegimenFiscalReceptorClientes = ColumnaExiste("Clientes", "RegimenFiscalReceptor")).Value;
                bool usaUsoCfdi = formulario._usaUsoCfdiClientes ?? (formulario._usaUsoCfdiClientes = ColumnaExiste("Clientes", "UsoCFDI") || ColumnaExiste("Clientes", "UsoCfdi") || ColumnaExiste("Clientes", "uso_cfdi")).Value;
                bool tieneActivo = ColumnaExiste("Clientes", "Activo");
                bool tieneClave = ColumnaExiste("Clientes", "Clave");
                string colCpCli = CfdiSchemaResolver.ObtenerExpresionCodigoPostalCliente();
                // The first existing spelling wins, in the order UsoCFDI, UsoCfdi, uso_cfdi. When
                // none exists, an empty varchar is selected so the UsoCfdiCliente column is still
                // present.
                string colUsoCfdi = usaUsoCfdi
                    ? (ColumnaExiste("Clientes", "UsoCFDI") ? "ISNULL(UsoCFDI, '')" :
                       ColumnaExiste("Clientes", "UsoCfdi") ? "ISNULL(UsoCfdi, '')" :
                       "ISNULL(uso_cfdi, '')")
                    : "CAST('' AS varchar(10))";

                // A null or empty RazonSocial falls back to Nombre. A null Activo counts as
                // active.
                string sql =
                    "SELECT IdCliente as id, Nombre, " +
                    (usaRazonSocial ? "ISNULL(NULLIF(RazonSocial, ''), Nombre) AS NombreFacturacion, " : "Nombre AS NombreFacturacion, ") +
                    colCpCli + " AS CodigoPostalCliente, " +
                    "rfc, email, " +
                    (usaRegimenReceptor ? "RegimenFiscalReceptor" : "CAST('' AS varchar(10)) AS RegimenFiscalReceptor") + ", " +
                    colUsoCfdi + " AS UsoCfdiCliente, " +
                    "Direccion " +
                    "FROM Clientes WHERE " + (tieneActivo ? "ISNULL(Activo, 1) = 1" : "1 = 1");

                // With an empty search text, no filter is added and every active client is listed,
                // ordered by Nombre.
                if (!string.IsNullOrEmpty(q))
                {
                    sql += " AND (Nombre LIKE @q OR rfc LIKE @q";
                    if (tieneClave)
                    {
                        sql += " OR Clave LIKE @q";
                    }

                    sql += ")";
                }

                sql += " ORDER BY Nombre";

                using (var cn = SqlConnectionFactory.OpenNew())
                using (SqlCommand cmd = new SqlCommand(sql, cn))
                {
                    if (!string.IsNullOrEmpty(q))
                    {
                        // One @q parameter serves every LIKE term, so Nombre, rfc and Clave are
                        // matched against the same pattern.
                        cmd.Parameters.AddWithValue("@q", IxriZo.Core.Datos.TextoBusqueda.ParametroLikeContiene(q));
                    }

                    DataTable dt = new DataTable();
                    new SqlDataAdapter(cmd).Fill(dt);
                    grid.DataSource = dt;
                    // The id column stays in the table but is hidden, because SeleccionarCliente
                    // reads it from the current row.
                    if (grid.Columns.Contains("id"))
                    {
                        grid.Columns["id"].Visible = false;
                    }
                }
            }
            internal void SeleccionarCliente()
            {
                // When the grid has no current row, for instance after a search with no results,
                // nothing happens and the dialog stays open.
                if (grid.CurrentRow == null)
                {
                    return;
                }

                formulario._clienteIdSeleccionado = Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
                formulario.CargarDatosCliente();
                frm.Close();
            }



            internal void BtnBuscar_Click(object s, EventArgs ev)
            {
                BuscarClientes();
            }
            /// <summary>
            /// Pressing Enter in the search box or the grid does the same as the corresponding
            /// button.
            /// </summary>
            internal void TxtBuscar_KeyDown(object s, KeyEventArgs ev)
            {
                if (ev.KeyCode == Keys.Enter) { BuscarClientes(); }
            }
            internal void Seleccionar_Click(object s, EventArgs ev)
            {
                SeleccionarCliente();
            }
            internal void Grid_KeyDown(object s, KeyEventArgs ev)
            {
                if (ev.KeyCode == Keys.Enter) { SeleccionarCliente(); }
            }
        }
        private sealed class ColumnasDetalleCache
        {
            public Dictionary<string, bool> cacheColFd;
            public SqlTransaction trx;

            /// <summary>
            /// Both hits and misses are cached, so each column name is looked up at most once per
            /// cache instance, and the lookup runs inside trx.
            /// </summary>
            internal bool ColumnaDetalleExiste(string col)
            {
                bool ok;
                if (!cacheColFd.TryGetValue(col, out ok))
                {
                    cacheColFd[col] = ok = ColumnaExiste("FacturasDetalle", col, trx);
                }
                return ok;
            }
        }

        /// <summary>
        /// columnas holds the columns the target table has, and valores collects the values to
        /// write, keyed by those names.
        /// </summary>
        private struct ValoresColumnas
        {
            public HashSet<string> columnas;
            public Dictionary<string, object> valores;
        }
    }
}
