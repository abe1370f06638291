/*
 * Records a waste entry for one article. On load it fills the article, warehouse and cause
 * lookups. The article is chosen either by scanning or typing a code and pressing Enter, or by
 * picking it from the list. Both paths end in FijarArticulo, which stores the id, clave and nombre
 * in fields that the save reads. Saving checks the article, the quantity and the warehouse in that
 * order, then calls MermaService.RegistrarMerma and shows the returned folio. After a successful
 * save it clears the per-article inputs so the next code can be scanned.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Core;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Registra una merma escaneando (o tecleando) el código de barras / plástico
    /// del artículo (<see cref="ArticuloBuscadorPos"/>) o seleccionándolo de la lista.
    /// Usa <see cref="MermaService.RegistrarMerma"/>.
    /// </summary>
    public sealed partial class FrmRegistrarMerma : XtraForm
    {
        /// <summary>
        /// Zero means no article is selected: Guardar rejects any value of zero or less, and a
        /// successful save sets it back to zero.
        /// </summary>
        private int _idArticulo;
        /// <summary>
        /// Clave and nombre are always set together with the id by FijarArticulo, and all three are
        /// passed to RegistrarMerma.
        /// </summary>
        private string _clave = "";
        private string _nombre = "";

        // El catálogo se guarda para no depender del texto del control al seleccionar.
        private readonly DataTable _dtArticulos = new();

        public FrmRegistrarMerma()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it clears and replaces the columns of
            // the lookups created there.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Columnas visibles del lookup de artículos.
            _luArticulo.Properties.Columns.Clear();
            _luArticulo.Properties.Columns.Add(new LookUpColumnInfo("Clave", "Clave"));
            _luArticulo.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Artículo"));

            _luAlmacen.Properties.Columns.Clear();
            _luAlmacen.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén"));

            _luCausa.Properties.Columns.Clear();
            _luCausa.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Causa"));

            // Numeric mask with four decimal places, so fractional quantities such as 0.2500 can
            // be entered.
            _spnCantidad.Properties.Mask.EditMask = "N4";

            Diseno.Rotulo(_lblArticuloSel, Diseno.Tipo.CuerpoFuerte);
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Rojo);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
        }

        private void FrmRegistrarMerma_Load(object sender, EventArgs e)
        {
            CargarCatalogos();
        }

        private void _luArticulo_EditValueChanged(object sender, EventArgs e)
        {
            SeleccionarDeLista();
        }

        private void btnGuardar_Click(object sender, EventArgs e)
        {
            Guardar();
        }

        private void _txtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Stops the Enter key from being processed any further by the editor once it has
                // triggered the lookup.
                e.SuppressKeyPress = true;
                ResolverPorCodigo();
            }
        }

        // ================================================================
        // CATÁLOGOS
        // ================================================================

        private void CargarCatalogos()
        {
            // A single connection serves both catalog queries and is disposed when the using block
            // ends.
            using (var cn = new SqlConnection(
                ConexionRouter.CadenaActiva()))
            {
                cn.Open();

                // ISNULL(Activo,1) counts articles with a null Activo as active, while the
                // warehouse query below needs Activo = 1 exactly, so a warehouse with a null
                // Activo is left out.
                using (var cmd = new SqlCommand(
                    "SELECT IdArticulo, Clave, Nombre FROM dbo.Articulos " +
                    "WHERE ISNULL(Activo,1) = 1 ORDER BY Nombre", cn))
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(_dtArticulos);

                // Binds the same table that SeleccionarDeLista searches, so the lookup value and
                // the row found always come from one source.
                _luArticulo.Properties.DataSource = _dtArticulos;

                var dtAlmacenes = new DataTable();
                using (var cmd = new SqlCommand(
                    "SELECT IdAlmacen, Nombre FROM dbo.Almacenes " +
                    "WHERE Activo = 1 ORDER BY Nombre", cn))
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(dtAlmacenes);

                // Filtering happens before binding, so the lookup only offers the rows left in the
                // table.
                FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dtAlmacenes, "IdAlmacen");
                _luAlmacen.Properties.DataSource = dtAlmacenes;
            }

            // Almacén de trabajo del cajero activo.
            if (Program.IdAlmacen.HasValue)
                _luAlmacen.EditValue = Program.IdAlmacen.Value;

            // Causes are loaded through MermaService, outside the connection opened above.
            _luCausa.Properties.DataSource = MermaService.ObtenerCausas();
        }

        // ================================================================
        // RESOLUCIÓN POR CÓDIGO
        // ================================================================

        private void ResolverPorCodigo()
        {
            string codigo = _txtCodigo.Text.Trim();
            // An empty or blank code does nothing and shows no message.
            if (codigo.Length == 0) return;

            var res = ArticuloBuscadorPos.Resolver(codigo);
            if (!res.Encontrado)
            {
                // The selected article stays unchanged when the code is not found.
                XtraMessageBox.Show(
                    res.NoEncontradoTexto("No se encontró ningún artículo con ese código. " +
                                          "Selecciónelo manualmente."),
                    "Registrar merma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the fields and the label change here, not _luArticulo, so the label shows which
            // article will be saved.
            FijarArticulo(res.IdArticulo, res.Clave, res.Nombre);

            // A quantity carried inside the code overwrites the spinner, for example 1.5 becomes
            // 1.5. A quantity of zero leaves the current value as it is.
            if (res.CantidadEmbebida > 0)
                _spnCantidad.Value = res.CantidadEmbebida;
        }

        private void SeleccionarDeLista()
        {
            // Guardar sets EditValue to null after saving, which fires this handler, and this
            // early return keeps that reset from selecting anything.
            if (_luArticulo.EditValue == null || _luArticulo.EditValue == DBNull.Value)
                return;
            int id = Convert.ToInt32(_luArticulo.EditValue);
            DataRow? row = null;
            // Linear scan by IdArticulo in which the first match wins. An id that is not in the
            // table leaves row null and exits.
            foreach (DataRow r in _dtArticulos.Rows)
                if (Convert.ToInt32(r["IdArticulo"]) == id) { row = r; break; }
            if (row == null) return;

            FijarArticulo(id,
                row["Clave"]?.ToString() ?? "",
                row["Nombre"]?.ToString() ?? "");
        }

        private void FijarArticulo(int id, string clave, string nombre)
        {
            _idArticulo = id;
            _clave = clave;
            _nombre = nombre;
            // For example, clave "A01" and nombre "Sopa" show as "A01 — Sopa".
            _lblArticuloSel.Text = $"{clave} — {nombre}";
        }

        // ================================================================
        // GUARDAR
        // ================================================================

        private void Guardar()
        {
            if (_idArticulo <= 0)
            {
                XtraMessageBox.Show("Seleccione un artículo primero.",
                    "Registrar merma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // An empty spinner converts to 0 and is rejected by the check below, as is any
            // negative value.
            decimal cantidad = Convert.ToDecimal(_spnCantidad.EditValue ?? 0m);
            if (cantidad <= 0)
            {
                XtraMessageBox.Show("La cantidad debe ser mayor a cero.",
                    "Registrar merma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_luAlmacen.EditValue == null || _luAlmacen.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Seleccione el almacén.",
                    "Registrar merma", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int idAlmacen = Convert.ToInt32(_luAlmacen.EditValue);
            // The cause is optional: an empty lookup sends null to the service.
            int? idCausa = _luCausa.EditValue != null && _luCausa.EditValue != DBNull.Value
                ? Convert.ToInt32(_luCausa.EditValue) : null;

            try
            {
                string folio = MermaService.RegistrarMerma(
                    _idArticulo, _clave, _nombre, cantidad,
                    idAlmacen, idCausa, _memo.Text.Trim());

                XtraMessageBox.Show($"Merma registrada. Folio: {folio}",
                    "Registrar merma", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Only the per-article inputs are cleared. The warehouse and the cause stay
                // selected for the next entry.
                _idArticulo = 0;
                _clave = "";
                _nombre = "";
                _txtCodigo.Text = "";
                _luArticulo.EditValue = null;
                _lblArticuloSel.Text = "(sin artículo seleccionado)";
                _spnCantidad.Value = 0m;
                _memo.Text = "";
                // Focus goes back to the code box so the next article can be scanned straight
                // away.
                _txtCodigo.Focus();
            }
            catch (Exception ex)
            {
                // If the save throws, its message is shown and every field is kept, so the entry
                // can be retried.
                XtraMessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
