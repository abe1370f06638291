/*
 * Collects a generic article id, a category id and an optional source warehouse id, and exposes
 * them through the read-only properties once the user accepts. Used as is, the Load handler fills
 * the article and category lookups from the database. If the caller runs EditarAlmacen before
 * showing the form, each of those lookups instead holds one locked row built from the values
 * passed in. Both paths then build the warehouse list, whose row 0 means any warehouse.
 * BtnAceptar_Click validates the choices and turns 0 back into null.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Alta de una liga artículo genérico → categoría, con almacén origen
    /// opcional.
    ///
    /// UN solo diálogo, dos usos:
    ///   - Alta nueva: todo editable.
    ///   - «Editar» la línea guardada: artículo (genérico) y categoría quedan
    ///     fijos —son la llave del par— y sólo se ajusta el almacén.
    /// </summary>
    internal sealed class FrmLigaGenerico : XtraForm
    {
        /// <summary>
        /// Set only by EditarAlmacen and read by the Load handler and CargarAlmacenes, so
        /// EditarAlmacen must run before the form loads or edit mode is ignored.
        /// </summary>
        private bool _editando;
        private int _idGenEditar;
        private string _genEditar = string.Empty;
        private int _idCatEditar;
        private string _catEditar = string.Empty;
        private int? _almEditar;

        private IContainer components;
        private TableLayoutPanel tabla;
        private LabelControl lblArticulo;
        private LookUpEdit lueArticulo;
        private LabelControl lblCategoria;
        private LookUpEdit lueCategoria;
        private LabelControl lblAlmacen;
        private LookUpEdit lueAlmacen;
        private LabelControl lblInfo;
        private FlowLayoutPanel flujoBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnAceptar;

        /// <summary>IdArticulo del genérico (el que entra al destino).</summary>
        public int IdArticuloGenerico { get; private set; }
        /// <summary>IdCategoria de los artículos que pueden salir.</summary>
        public int IdCategoria { get; private set; }
        /// <summary>Almacén origen de la conversión; null = cualquiera.</summary>
        public int? IdAlmacenOrigen { get; private set; }

        public FrmLigaGenerico()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Abre el diálogo en modo «Editar»: artículo y categoría quedan
        /// fijos; sólo se ajusta el almacén.
        /// </summary>
        public void EditarAlmacen(int idGenerico, string generico, int idCategoria, string categoria, int? idAlmacen)
        {
            _editando = true;
            _idGenEditar = idGenerico;
            _genEditar = generico ?? string.Empty;
            _idCatEditar = idCategoria;
            _catEditar = categoria ?? string.Empty;
            // Zero or negative ids become null; for example 0 becomes null, so the lookup later
            // selects the sentinel row 0 «(cualquier almacén)».
            _almEditar = (idAlmacen != null && idAlmacen.Value > 0) ? idAlmacen : null;
            Text = "Desde qué almacén se convierte";
        }

        /// <summary>
        /// On any failure it logs and shows a message, but the form stays open with whatever
        /// lookups were already bound.
        /// </summary>
        private void FrmLigaGenerico_Load(object sender, EventArgs e)
        {
            try
            {
                if (_editando)
                {
                    // Un solo renglón con el nombre guardado. Artículo y
                    // categoría SE BLOQUEAN: son la llave del par.
                    Conf(lueArticulo, UnRenglon(_idGenEditar, _genEditar));
                    lueArticulo.EditValue = _idGenEditar;
                    lueArticulo.Enabled = false;

                    Conf(lueCategoria, UnRenglon(_idCatEditar, _catEditar));
                    lueCategoria.EditValue = _idCatEditar;
                    lueCategoria.Enabled = false;
                }
                else
                {
                    // Los catálogos se piden en una conexión propia.
                    using var cn = SqlConnectionFactory.OpenNew(nameof(FrmLigaGenerico_Load));

                    var dtArt = new DataTable();
                    // NULLIF turns a blank trimmed Nombre into NULL, so the display falls back to
                    // Descripcion, or to '' when that is also null. Activo null counts as active.
                    using (var da = new SqlDataAdapter(@"
SELECT a.IdArticulo AS id,
       ISNULL(NULLIF(LTRIM(RTRIM(a.Nombre)),''), ISNULL(a.Descripcion,'')) AS Nombre
  FROM dbo.Articulos a
 WHERE ISNULL(a.Activo, 1) = 1
 ORDER BY Nombre;", cn)) { da.Fill(dtArt); }
                    Conf(lueArticulo, dtArt);

                    var dtCat = new DataTable();
                    using (var da = new SqlDataAdapter(
                        "SELECT IdCategoria AS id, Nombre FROM dbo.Categorias WHERE ISNULL(Activo,1)=1 ORDER BY Nombre;", cn))
                    { da.Fill(dtCat); }
                    Conf(lueCategoria, dtCat);
                }

                // Runs in both modes and inside the same try, so a warehouse failure is reported
                // like a catalog failure.
                CargarAlmacenes();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[FrmLigaGenerico] Load: {ex.Message}", ex);
                XtraMessageBox.Show($"No se pudieron cargar los catálogos: {ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Catálogo de almacenes acotado por franquicia, con el renglón 0
        /// «(cualquier almacén)» al inicio.
        /// </summary>
        private void CargarAlmacenes()
        {
            // The name map is built from the unfiltered catalog, so a warehouse removed by the
            // franchise filter below can still be labelled.
            var dtAlm = FrmMovimientoInventario.ObtenerCatalogoAlmacenes();
            var nombres = TraspasoGenericoService.NombresDeAlmacenes(dtAlm);

            // The filter works on the copy, leaving dtAlm and the name map complete.
            var dt = dtAlm.Copy();
            IxriZo.Franquicias.FranquiciaReportGuard.FiltrarCatalogoAlmacenes(dt, "id");

            var lista = new DataTable();
            lista.Columns.Add("id", typeof(int));
            lista.Columns.Add("Nombre", typeof(string));
            // Sentinel row; BtnAceptar_Click maps id 0 to a null IdAlmacenOrigen.
            lista.Rows.Add(0, "(cualquier almacén)");
            foreach (DataRow rAlmacen in dt.Rows)
            {
                // Rows whose id does not parse as an int are skipped.
                if (int.TryParse(rAlmacen["id"]?.ToString(), out var idA))
                    lista.Rows.Add(idA, (rAlmacen["DESCRIPCION"]?.ToString() ?? string.Empty).Trim());
            }

            // El almacén guardado que quedó fuera del catálogo se agrega
            // igual, para que la liga no pierda su valor.
            if (_editando && _almEditar != null)
            {
                // Example: saved warehouse 7 with filtered rows 0, 3 and 5 leaves yaEsta false.
                // Row 7 is then added, labelled with its name from the map or «almacén 7», plus
                // «(de otra tienda)».
                var yaEsta = false;
                foreach (DataRow r in lista.Rows)
                {
                    if (int.TryParse(r["id"]?.ToString(), out var idA) && idA == _almEditar) yaEsta = true;
                }
                if (!yaEsta)
                {
                    var etiquetaOtra = nombres.TryGetValue(_almEditar.Value, out var n0) ? n0 : $"almacén {_almEditar.Value}";
                    lista.Rows.Add(_almEditar.Value, $"{etiquetaOtra} (de otra tienda)");
                }
            }

            Conf(lueAlmacen, lista);
            // A null saved warehouse selects the sentinel 0.
            lueAlmacen.EditValue = _almEditar ?? 0;
        }

        /// <summary>
        /// Same id and Nombre columns as the catalog queries, so Conf binds it the same way.
        /// </summary>
        private static DataTable UnRenglon(int id, string nombre)
        {
            var dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("Nombre", typeof(string));
            dt.Rows.Add(id, nombre);
            return dt;
        }

        /// <summary>
        /// PopulateColumns builds the dropdown columns from the bound table; the id column is then
        /// hidden so only the name shows.
        /// </summary>
        private static void Conf(LookUpEdit lue, DataTable dt)
        {
            lue.Properties.DataSource = dt;
            lue.Properties.DisplayMember = "Nombre";
            lue.Properties.ValueMember = "id";
            lue.Properties.PopulateColumns();
            if (lue.Properties.Columns["id"] != null)
                lue.Properties.Columns["id"].Visible = false;
            lue.Properties.ShowHeader = false;
        }

        private void BtnAceptar_Click(object sender, EventArgs e)
        {
            // Only null and DBNull are rejected, since every bound row carries an int id.
            if (lueArticulo.EditValue == null || lueArticulo.EditValue == DBNull.Value
                || lueCategoria.EditValue == null || lueCategoria.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija el artículo genérico y su categoría.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            IdArticuloGenerico = Convert.ToInt32(lueArticulo.EditValue);
            IdCategoria = Convert.ToInt32(lueCategoria.EditValue);
            // An empty lookup or the sentinel gives 0 and then null; for example 5 stays 5.
            var alm = (lueAlmacen.EditValue == null || lueAlmacen.EditValue == DBNull.Value)
                ? 0 : Convert.ToInt32(lueAlmacen.EditValue);
            IdAlmacenOrigen = alm > 0 ? alm : (int?)null;

            // The caller reads the properties only after OK; Cancelar, wired as CancelButton,
            // leaves them at their defaults.
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Three fixed 32-pixel rows hold the lookups, the info label takes the remaining height
        /// and the buttons get 44. Right-to-left flow puts Cancelar at the far right. The Load
        /// handler is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            tabla = new TableLayoutPanel();
            lblArticulo = new LabelControl();
            lueArticulo = new LookUpEdit();
            lblCategoria = new LabelControl();
            lueCategoria = new LookUpEdit();
            lblAlmacen = new LabelControl();
            lueAlmacen = new LookUpEdit();
            lblInfo = new LabelControl();
            flujoBotones = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnAceptar = new SimpleButton();
            tabla.SuspendLayout();
            ((ISupportInitialize)lueArticulo.Properties).BeginInit();
            ((ISupportInitialize)lueCategoria.Properties).BeginInit();
            ((ISupportInitialize)lueAlmacen.Properties).BeginInit();
            flujoBotones.SuspendLayout();
            SuspendLayout();
            //
            // tabla
            //
            tabla.ColumnCount = 2;
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            tabla.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tabla.Controls.Add(lblArticulo, 0, 0);
            tabla.Controls.Add(lueArticulo, 1, 0);
            tabla.Controls.Add(lblCategoria, 0, 1);
            tabla.Controls.Add(lueCategoria, 1, 1);
            tabla.Controls.Add(lblAlmacen, 0, 2);
            tabla.Controls.Add(lueAlmacen, 1, 2);
            tabla.Controls.Add(lblInfo, 0, 3);
            tabla.Controls.Add(flujoBotones, 0, 4);
            tabla.Dock = DockStyle.Fill;
            tabla.Location = new Point(0, 0);
            tabla.Name = "tabla";
            tabla.Padding = new Padding(12, 10, 12, 8);
            tabla.RowCount = 5;
            tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            tabla.Size = new Size(580, 270);
            tabla.TabIndex = 0;
            //
            // lblArticulo
            //
            lblArticulo.Anchor = AnchorStyles.Left;
            lblArticulo.Location = new Point(15, 19);
            lblArticulo.Name = "lblArticulo";
            lblArticulo.Size = new Size(62, 13);
            lblArticulo.TabIndex = 0;
            lblArticulo.Text = "Entra como:";
            //
            // lueArticulo
            //
            lueArticulo.Dock = DockStyle.Fill;
            lueArticulo.Location = new Point(119, 13);
            lueArticulo.Name = "lueArticulo";
            lueArticulo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueArticulo.Properties.NullText = "[Artículo que entra al destino: «Tela General»]";
            lueArticulo.Properties.SearchMode = SearchMode.AutoFilter;
            lueArticulo.Size = new Size(446, 20);
            lueArticulo.TabIndex = 1;
            //
            // lblCategoria
            //
            lblCategoria.Anchor = AnchorStyles.Left;
            lblCategoria.Location = new Point(15, 51);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.Size = new Size(51, 13);
            lblCategoria.TabIndex = 2;
            lblCategoria.Text = "Categoría:";
            //
            // lueCategoria
            //
            lueCategoria.Dock = DockStyle.Fill;
            lueCategoria.Location = new Point(119, 45);
            lueCategoria.Name = "lueCategoria";
            lueCategoria.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueCategoria.Properties.NullText = "[Categoría de la que puede salir mercancía: «Telas»]";
            lueCategoria.Properties.SearchMode = SearchMode.AutoFilter;
            lueCategoria.Size = new Size(446, 20);
            lueCategoria.TabIndex = 3;
            //
            // lblAlmacen
            //
            lblAlmacen.Anchor = AnchorStyles.Left;
            lblAlmacen.Location = new Point(15, 83);
            lblAlmacen.Name = "lblAlmacen";
            lblAlmacen.Size = new Size(63, 13);
            lblAlmacen.TabIndex = 4;
            lblAlmacen.Text = "Sólo sale de:";
            //
            // lueAlmacen
            //
            lueAlmacen.Dock = DockStyle.Fill;
            lueAlmacen.Location = new Point(119, 77);
            lueAlmacen.Name = "lueAlmacen";
            lueAlmacen.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
            lueAlmacen.Properties.NullText = "(cualquier almacén)";
            lueAlmacen.Size = new Size(446, 20);
            lueAlmacen.TabIndex = 5;
            //
            // lblInfo
            //
            tabla.SetColumnSpan(lblInfo, 2);
            lblInfo.Appearance.Options.UseTextOptions = true;
            lblInfo.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblInfo.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblInfo.AutoSizeMode = LabelAutoSizeMode.None;
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.Location = new Point(15, 109);
            lblInfo.Name = "lblInfo";
            lblInfo.Padding = new Padding(0, 6, 0, 0);
            lblInfo.Size = new Size(550, 106);
            lblInfo.TabIndex = 6;
            lblInfo.Text = "El genérico es el artículo que ENTRA al almacén destino. La categoría es de donde puede salir la mercancía real: entra todo artículo que tenga esa categoría en su ficha. Para que el genérico acepte varias categorías, agregue un renglón por cada una. «Sólo sale de» acota desde qué almacén se permite convertirla; déjelo vacío para permitirlo desde cualquiera.";
            //
            // flujoBotones
            //
            tabla.SetColumnSpan(flujoBotones, 2);
            flujoBotones.Controls.Add(btnCancelar);
            flujoBotones.Controls.Add(btnAceptar);
            flujoBotones.Dock = DockStyle.Fill;
            flujoBotones.FlowDirection = FlowDirection.RightToLeft;
            flujoBotones.Location = new Point(15, 221);
            flujoBotones.Name = "flujoBotones";
            flujoBotones.Size = new Size(550, 38);
            flujoBotones.TabIndex = 7;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Location = new Point(447, 3);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 30);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnAceptar
            //
            btnAceptar.Location = new Point(341, 3);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Size = new Size(100, 30);
            btnAceptar.TabIndex = 0;
            btnAceptar.Text = "Aceptar";
            btnAceptar.Click += BtnAceptar_Click;
            //
            // FrmLigaGenerico
            //
            CancelButton = btnCancelar;
            ClientSize = new Size(580, 270);
            Controls.Add(tabla);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmLigaGenerico";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Nueva liga";
            Load += FrmLigaGenerico_Load;
            tabla.ResumeLayout(false);
            tabla.PerformLayout();
            ((ISupportInitialize)lueArticulo.Properties).EndInit();
            ((ISupportInitialize)lueCategoria.Properties).EndInit();
            ((ISupportInitialize)lueAlmacen.Properties).EndInit();
            flujoBotones.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
