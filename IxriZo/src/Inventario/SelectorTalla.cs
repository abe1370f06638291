using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Elección de la talla de un artículo que se maneja por tallas: lista de tallas activas con
    /// su existencia en el almacén, búsqueda por valor y rótulo de una talla.
    /// </summary>
    public static class SelectorTalla
    {
        /// <summary>
        /// Tallas activas del artículo (IdArticuloTalla, Talla, Existencia en el almacén). Si la
        /// consulta falla devuelve una tabla sin columnas.
        /// </summary>
        public static DataTable ListarTallasConExistencia(int idArticulo, int idAlmacen)
        {
            var dt = new DataTable();
            try
            {
                using var cn = Helpers.SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(@"
                    SELECT at.IdArticuloTalla, t.Valor AS Talla, ISNULL(SUM(e.Existencia), 0) AS Existencia
                    FROM ArticulosTalla at
                    INNER JOIN Tallas t ON t.IdTalla = at.IdTalla
                    LEFT JOIN Existencias e ON e.IdArticuloTalla = at.IdArticuloTalla AND e.IdAlmacen = @Alm
                    WHERE at.IdArticulo = @Art AND at.Activo = 1
                    GROUP BY at.IdArticuloTalla, t.Valor, t.Orden
                    ORDER BY t.Orden, t.Valor", cn);
                cmd.Parameters.AddWithValue("@Art", idArticulo);
                cmd.Parameters.AddWithValue("@Alm", idAlmacen);
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception)
            {
                return new DataTable();
            }
            return dt;
        }

        /// <summary>La talla del artículo cuyo valor es <paramref name="talla"/>; null si no está.</summary>
        public static TallaElegida? PorValor(int idArticulo, string? talla, int idAlmacen)
        {
            if (string.IsNullOrWhiteSpace(talla)) return null;
            var lista = ListarTallasConExistencia(idArticulo, idAlmacen);
            if (!lista.Columns.Contains("IdArticuloTalla")) return null;
            var fila = lista.Rows.Cast<DataRow>().FirstOrDefault(r =>
                string.Equals(r["Talla"]?.ToString()?.Trim(), talla!.Trim(), StringComparison.OrdinalIgnoreCase));
            return fila == null ? null : DeFila(fila);
        }

        /// <summary>
        /// Pide la talla al operador; null si la cancela o el artículo no tiene tallas activas.
        /// </summary>
        public static TallaElegida? Elegir(IWin32Window? owner, int idArticulo, string descripcion, int idAlmacen)
        {
            var lista = ListarTallasConExistencia(idArticulo, idAlmacen);
            if (!lista.Columns.Contains("IdArticuloTalla") || lista.Rows.Count == 0)
            {
                MessageBox.Show(owner, $"No se encontraron tallas activas para «{descripcion}».",
                    "Talla", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return null;
            }

            var tallas = lista.Rows.Cast<DataRow>().Select(DeFila).ToList();
            using var frm = new Form
            {
                Text = "Elegir talla",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new System.Drawing.Size(320, 300),
            };
            var lbl = new Label { Text = descripcion, Dock = DockStyle.Top, Height = 36 };
            var lst = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            foreach (var t in tallas) lst.Items.Add($"{t.Talla}    (existencia: {t.Existencia:0.####})");
            lst.SelectedIndex = 0;
            var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 32 };
            lst.DoubleClick += (_, _) => { frm.DialogResult = DialogResult.OK; };
            frm.Controls.Add(lst);
            frm.Controls.Add(lbl);
            frm.Controls.Add(ok);
            frm.AcceptButton = ok;

            if (frm.ShowDialog(owner) != DialogResult.OK || lst.SelectedIndex < 0) return null;
            return tallas[lst.SelectedIndex];
        }

        /// <summary>El valor de la talla (para rotularla); vacío si no se encuentra.</summary>
        public static string ValorDeTalla(int idArticuloTalla)
        {
            using var cn = Helpers.SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(@"
                SELECT t.Valor FROM ArticulosTalla at
                INNER JOIN Tallas t ON t.IdTalla = at.IdTalla
                WHERE at.IdArticuloTalla = @Iat", cn);
            cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        private static TallaElegida DeFila(DataRow r) => new TallaElegida
        {
            IdArticuloTalla = Convert.ToInt32(r["IdArticuloTalla"]),
            Talla = r["Talla"]?.ToString() ?? string.Empty,
            Existencia = r["Existencia"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Existencia"]),
        };
    }
}
