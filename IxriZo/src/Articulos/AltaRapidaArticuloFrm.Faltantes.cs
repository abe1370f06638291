/*
 * Builds the quick article entry form, validates it, and writes its bridge tables. The constructor
 * creates the controls and the extra pieces, and Load fills the catalogs before it loads or
 * pre-fills the article. Load then takes the baseline snapshot of the captured values. The save
 * helpers take the caller's transaction and work through tx.Connection, so they commit or roll
 * back with the article itself. Equivalent codes and components are saved by deleting the
 * article's rows and inserting the grid contents again. The rest are lookup setup and layout
 * helpers for the Configuración tab.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Consultas;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Articulos
{
  // Constructor, carga y guardado de las tablas puente que las demás piezas llaman.
  public partial class AltaRapidaArticuloFrm
  {
    /// Columnas de la tabla Articulos que arma el buscador de artículos existentes.
    private static class AC
    {
      public const string ColActivo = "Activo";
      public const string ColArticuloId = "IdArticulo";
      public const string ColClave = "Clave";
      public const string ColNombre = "Nombre";
    }

    /// Un renglón de un grupo de la pestaña Configuración: la casilla o el editor con su etiqueta y ancho.
    private readonly record struct RenglonConfig(Control Control, LabelControl Etiqueta, int Ancho);

    /// <summary>
    /// InitializeComponent must run before the Inicializar calls, because those calls configure the
    /// designer controls it creates and those fields are null until then.
    /// </summary>
    public AltaRapidaArticuloFrm(ModoCapturaConsulta modo = ModoCapturaConsulta.Nuevo, int? idArticulo = null)
    {
      _modo = modo;
      _idArticuloEdicion = idArticulo;
      InitializeComponent();
      InicializarGrids();
      InicializarCampoTipo();
      InicializarCampoIeps();
      InicializarSelectorEsquemaImpuesto();
      InicializarChkPrecioSiempreLibre();
      InicializarChkEstadoComercial();
      InicializarTabTallas();
      InicializarTabCamposAdicionales();
      ConstruirPestanaGeneralUnificada();
      TraducirTextosDeControles();
    }

    /// Al guardar un alta se cierra y entrega el artículo en vez de preguntar si captura otro.
    public bool EntregaAlGuardar { get; set; }

    /// Id del artículo guardado; 0 mientras no se guarde.
    public int ArticuloId { get; private set; }

    /// Clave con que quedó guardado el artículo.
    public string SkuCapturado => _skuGuardado;

    /// Clave que se tecleó y no existía: se pone en la ficha al abrir.
    public void PreLlenarClave(string clave) => _prefillClave = clave;

    /// Datos del concepto del CFDI con que se abre la ficha.
    public void PreLlenarDesdeCfdi(string clave, string descripcion, decimal costo, decimal ivaPct, decimal iepsPct, string objetoImp)
      => _prefillCfdi = (clave, descripcion, costo, ivaPct, iepsPct, objetoImp);

    /// <summary>
    /// Catalogs and lookups are filled first. An existing article is then loaded, while a new one
    /// instead gets the initial stock editors shown.
    /// </summary>
    private void AltaRapidaArticuloFrm_Load(object sender, EventArgs e)
    {
      CargarCatalogos();
      CargarCatalogoEsquemasImpuesto();
      CargarCatalogosSatDesdeFiscales();
      CargarAlmacenesInventario();
      CargarArbolControl();
      CargarClasificacionesControladas();
      CargarCurvasTalla();
      if (_idArticuloEdicion is int id) CargarArticulo(id);
      else AjustarSaldoInicialAlRegistro();
      // When the form opens with a typed-in clave that did not exist, the cursor starts on the
      // name, since the clave is already filled.
      if (!string.IsNullOrWhiteSpace(_prefillClave)) { txtSKU.Text = _prefillClave.Trim(); _focoInicial = txtNombre; }
      // The CFDI values run after the clave pre-fill, so their clave overwrites the one written on
      // the line above, while the focus stays where that pre-fill put it.
      if (_prefillCfdi is var (clave, descripcion, costo, iva, ieps, objetoImp))
      {
        txtSKU.Text = clave;
        txtNombre.Text = descripcion;
        txtCosto.EditValue = costo;
        txtIVA.EditValue = iva;
        if (_txtIeps != null) _txtIeps.EditValue = ieps;
        lkpObjetoImpuesto.EditValue = objetoImp;
      }
      _totalArticulos = ContarArticulos();
      // Read-only mode is applied after every value is loaded and pre-filled, so the locked
      // controls show the final values.
      if (_modo == ModoCapturaConsulta.Consultar) ConfigurarSoloLectura();
      EngancharVigilanciaDelAlmacen();
      ActualizarTitulo();
      // The snapshot is taken after the loading and pre-filling, so those values form the starting
      // state rather than counting as user edits.
      TomarHuellaCaptura();
      (_focoInicial ?? txtSKU).Select();
    }

    // ---------- Validación ----------

    /// Revisa los campos obligatorios y la clave repetida; avisa y lleva al campo si algo falta.
    private bool RevisarCaptura()
    {
      // The trimmed text is written back into the editors, so the duplicate check and the later
      // save both see the trimmed values.
      txtSKU.Text = txtSKU.Text.Trim();
      txtNombre.Text = txtNombre.Text.Trim();
      // Only the first missing field is reported, in the order clave, name, sales unit. For
      // example, an empty clave and an empty name give "Falta la clave." and the cursor goes to
      // txtSKU.
      string falta = string.IsNullOrEmpty(txtSKU.Text) ? "la clave"
        : string.IsNullOrEmpty(txtNombre.Text) ? "el nombre"
        : lkpUnidadSalida.EditValue == null || lkpUnidadSalida.EditValue == DBNull.Value ? "la unidad de venta" : null;
      if (falta != null)
      {
        XtraMessageBox.Show(this, "Falta " + falta + ".", "Artículo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // The target field is picked by comparing the message text, so changing one of the strings
        // above means changing it here too.
        IrACampo(falta == "la clave" ? txtSKU : falta == "el nombre" ? (Control)txtNombre : lkpUnidadSalida);
        return false;
      }
      // The id of the article being edited is passed along, so an article saved again with its own
      // clave is not taken as a duplicate.
      if (SkuDuplicado(txtSKU.Text, _idArticuloEdicionActivo))
      {
        XtraMessageBox.Show(this, "Ya existe un artículo con la clave «" + txtSKU.Text + "».", "Artículo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        IrACampo(txtSKU);
        return false;
      }
      return true;
    }

    /// <summary>
    /// A value that is not an int, such as null or DBNull when nothing is picked, saves
    /// SinTiempoPropio.
    /// </summary>
    private object TiempoOrdenAGuardar() => lkpTiempoOrden.EditValue is int t ? t : SinTiempoPropio;

    private static int ContarArticulos()
    {
      using var cn = SqlConnectionFactory.OpenNew("ContarArticulos");
      using var cmd = new SqlCommand("SELECT COUNT(*) FROM Articulos", cn);
      // Counts every row in Articulos, with no filter, on its own connection.
      return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ---------- Existencia inicial y límites ----------

    /// La existencia inicial sólo se captura en el alta; en un artículo guardado se muestra la ayuda.
    private void AjustarSaldoInicialAlRegistro()
    {
      // The form counts as a new entry while there is no active edit id. The help label shows when
      // editing, or when the initial stock editor does not exist.
      bool alta = !_idArticuloEdicionActivo.HasValue;
      if (txtExistenciaInicial != null) txtExistenciaInicial.Visible = alta;
      if (_lblExistenciaInicial != null) _lblExistenciaInicial.Visible = alta;
      if (_lblAyudaExistencia != null) _lblAyudaExistencia.Visible = !alta || txtExistenciaInicial == null;
    }

    private void RegistrarSaldoInicialSiAplica(SqlTransaction tx, int idArticulo, int idAlmacen)
    {
      // Nothing is registered without the editor, without a warehouse (id 0 or less), or when the
      // article does not manage inventory.
      if (txtExistenciaInicial == null || idAlmacen <= 0 || !chkManejaInventario.Checked) return;
      // Text that does not parse leaves cantidad at 0, because TryParse zeroes its out value, and
      // that zero is still registered.
      decimal.TryParse(txtExistenciaInicial.Text, out decimal cantidad);
      // The secondary quantity is passed only when it parses and is above zero; otherwise null is
      // passed.
      decimal? aux = txtExistenciaInicialAux != null && decimal.TryParse(txtExistenciaInicialAux.Text, out decimal a) && a > 0 ? a : null;
      IxriZo.Inventario.InventarioService.RegistrarSaldoInicial(idArticulo, idAlmacen, cantidad, aux, Program.UsuarioActual?.IdUsuario, trx: tx);
    }

    private static void GuardarLimitesExistenciaAlmacen(SqlTransaction tx, int idArticulo, int idAlmacen, decimal minimo, decimal maximo)
    {
      if (idAlmacen <= 0) return;
      // Upsert per article and warehouse. An existing row keeps its Existencia and only gets new
      // limits, while a new row starts at 0 stock.
      const string sql = @"
IF EXISTS (SELECT 1 FROM Existencias WHERE IdArticulo = @art AND IdAlmacen = @alm)
    UPDATE Existencias SET ExistenciaMinima = @min, ExistenciaMaxima = @max WHERE IdArticulo = @art AND IdAlmacen = @alm
ELSE
    INSERT INTO Existencias (IdArticulo, IdAlmacen, Existencia, ExistenciaMinima, ExistenciaMaxima) VALUES (@art, @alm, 0, @min, @max)";
      // tx.Connection is used, so a null tx fails here instead of running outside the transaction.
      using var cmd = new SqlCommand(sql, tx.Connection, tx);
      cmd.Parameters.AddWithValue("@art", idArticulo);
      cmd.Parameters.AddWithValue("@alm", idAlmacen);
      cmd.Parameters.AddWithValue("@min", minimo);
      cmd.Parameters.AddWithValue("@max", maximo);
      cmd.ExecuteNonQuery();
    }

    // ---------- Códigos equivalentes ----------

    private void CargarEquivalenciasDesdeTabla(int idArticulo)
    {
      // The grid is emptied before the table check, so a database without the table shows no
      // leftover rows from another article.
      _dtEquivalencias.Rows.Clear();
      if (!TablaExiste("ArticulosCodigosEquivalentes")) return;
      using var cn = SqlConnectionFactory.OpenNew("CargarEquivalencias");
      using var cmd = new SqlCommand("SELECT CodigoEquivalente, FactorConversion, Activo FROM ArticulosCodigosEquivalentes WHERE IdArticulo = @id ORDER BY Id", cn);
      cmd.Parameters.AddWithValue("@id", idArticulo);
      using var rd = cmd.ExecuteReader();
      // The first column is left as DBNull; the rows keep the Id order in which they were stored.
      while (rd.Read())
        _dtEquivalencias.Rows.Add(DBNull.Value, rd.GetString(0), rd.GetDecimal(1), rd.GetBoolean(2));
    }

    /// El texto viejo de equivalentes trae los códigos separados por coma, punto y coma o renglón.
    private void CargarEquivalenciasDesdeTexto(string texto)
    {
      // A pipe also separates codes, and blank pieces are dropped. For example, "A1, B2;;C3" gives
      // A1, B2 and C3, each with factor 1 and active.
      foreach (var codigo in (texto ?? string.Empty).Split(new[] { ',', ';', '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        if (codigo.Trim().Length > 0) _dtEquivalencias.Rows.Add(DBNull.Value, codigo.Trim(), 1m, true);
    }

    /// <summary>
    /// RowState is checked first because reading a field of a deleted DataRow throws. Rows whose
    /// code is not a non-blank string are skipped.
    /// </summary>
    private IEnumerable<DataRow> RenglonesEquivalentes() =>
      _dtEquivalencias.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted
        && !string.IsNullOrWhiteSpace(r["CodigoEquivalente"] as string));

    private void SincronizarTextoEquivalentesDesdeGrid()
    {
      // Only active codes go into the text. A row whose Activo is not a bool, such as DBNull,
      // counts as active.
      txtEquivalentes.Text = string.Join(",", RenglonesEquivalentes()
        .Where(r => !(r["Activo"] is bool activo) || activo)
        .Select(r => ((string)r["CodigoEquivalente"]).Trim()));
    }

    private void GuardarEquivalentes(SqlTransaction tx, int idArticulo)
    {
      if (!TablaExiste("ArticulosCodigosEquivalentes", tx)) return;
      // Every stored code of the article is deleted and the grid is inserted again. A row removed
      // in the grid therefore disappears from the table.
      using (var del = new SqlCommand("DELETE FROM ArticulosCodigosEquivalentes WHERE IdArticulo = @id", tx.Connection, tx))
      {
        del.Parameters.AddWithValue("@id", idArticulo);
        del.ExecuteNonQuery();
      }
      // Duplicates are compared without regard to case, and the first one wins. For example, "abc"
      // followed by "ABC" saves only "abc".
      var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var r in RenglonesEquivalentes())
      {
        string codigo = ((string)r["CodigoEquivalente"]).Trim();
        if (!vistos.Add(codigo)) continue;
        using var cmd = new SqlCommand("INSERT INTO ArticulosCodigosEquivalentes (IdArticulo, CodigoEquivalente, FactorConversion, Activo) VALUES (@id, @cod, @factor, @activo)", tx.Connection, tx);
        cmd.Parameters.AddWithValue("@id", idArticulo);
        cmd.Parameters.AddWithValue("@cod", codigo);
        // A factor that is not a decimal, or is zero or negative, is saved as 1.
        cmd.Parameters.AddWithValue("@factor", r["FactorConversion"] is decimal f && f > 0 ? f : 1m);
        cmd.Parameters.AddWithValue("@activo", !(r["Activo"] is bool a) || a);
        cmd.ExecuteNonQuery();
      }
    }

    // ---------- Componentes del compuesto ----------

    private void CargarComponentesCompuestosDesdeTabla(int idArticulo)
    {
      _dtComponentesCompuestos.Rows.Clear();
      if (TablaExiste("ArticulosCompuestos"))
      {
        using var cn = SqlConnectionFactory.OpenNew("CargarComponentes");
        using var cmd = new SqlCommand("SELECT IdArticuloComponente, Cantidad FROM ArticulosCompuestos WHERE IdArticuloCompuesto = @id", cn);
        cmd.Parameters.AddWithValue("@id", idArticulo);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) _dtComponentesCompuestos.Rows.Add(rd.GetInt32(0), rd.GetDecimal(1));
      }
      // An empty row with quantity 1 is always appended as the row for typing a new component,
      // even when the table does not exist.
      _dtComponentesCompuestos.Rows.Add(DBNull.Value, 1.0000m);
    }

    private void GuardarComponentesCompuestos(SqlTransaction tx, int idArticulo)
    {
      if (!TablaExiste("ArticulosCompuestos", tx)) return;
      // The delete runs before the compuesto check, so unchecking "compuesto" and saving removes
      // every stored component.
      using (var del = new SqlCommand("DELETE FROM ArticulosCompuestos WHERE IdArticuloCompuesto = @id", tx.Connection, tx))
      {
        del.Parameters.AddWithValue("@id", idArticulo);
        del.ExecuteNonQuery();
      }
      if (!chkEsCompuesto.Checked) return;
      var cantidades = new Dictionary<int, decimal>();
      foreach (DataRow r in _dtComponentesCompuestos.Rows)
      {
        // Deleted rows, rows with no component picked, and the article listed as its own component
        // are skipped.
        if (r.RowState == DataRowState.Deleted || r[ColComponente] is not int idComp || idComp == idArticulo) continue;
        decimal cant = r["Cantidad"] is decimal c ? c : 0m;
        // Repeated components are summed into a single insert, and quantities of zero or less are
        // dropped. For example, component 7 with 2 and with 3 is saved once with 5.
        if (cant > 0) cantidades[idComp] = cantidades.TryGetValue(idComp, out var previa) ? previa + cant : cant;
      }
      foreach (var kv in cantidades)
      {
        using var cmd = new SqlCommand("INSERT INTO ArticulosCompuestos (IdArticuloCompuesto, IdArticuloComponente, Cantidad) VALUES (@id, @comp, @cant)", tx.Connection, tx);
        cmd.Parameters.AddWithValue("@id", idArticulo);
        cmd.Parameters.AddWithValue("@comp", kv.Key);
        cmd.Parameters.AddWithValue("@cant", kv.Value);
        cmd.ExecuteNonQuery();
      }
    }

    private void ConfigurarQuitarComponentes() => btnQuitarComponentes.Enabled = _modo != ModoCapturaConsulta.Consultar;

    private void btnQuitarComponentes_Click(object sender, EventArgs e)
    {
      // GetFocusedDataRow gives null when no row has the focus, so the click then does nothing.
      if (viewComponentesCompuestos.GetFocusedDataRow() is DataRow fila) fila.Delete();
    }

    /// El costo con el método entre paréntesis cuando el almacén no tenía el que pide el método.
    private string TextoCosto(CostoInsumo costo) =>
      costo.Unitario.ToString("N4") + (costo.EsDelMetodo(Metodo) ? string.Empty : " (" + CostoCompuesto.Nombre(costo.Origen) + ")");

    private void ListaComponentesCustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
    {
      // Only the cost column of rows that belong to the list source is rewritten. Group and
      // new-item rows have a negative index.
      if (e.Column?.FieldName != ColCostoUnitario || sender is not ColumnView view || e.ListSourceRowIndex < 0) return;
      if (view.GetListSourceRowCellValue(e.ListSourceRowIndex, "IdArticulo") is int id)
        e.DisplayText = TextoCosto(CostoInsumoDe(id, 1m));
    }

    // ---------- Catálogos, imágenes y lista de precios ----------

    private Dictionary<int, int> SeleccionCatExt() =>
      _editoresCatExt.Where(kv => kv.Value.EditValue is int).ToDictionary(kv => kv.Key, kv => (int)kv.Value.EditValue);

    private void MostrarAvisoCatExt(string texto)
    {
      if (_lblAvisoCatExt == null) return;
      _lblAvisoCatExt.Text = texto;
      // Empty text hides the warning label instead of leaving a blank space.
      _lblAvisoCatExt.Visible = !string.IsNullOrEmpty(texto);
    }

    private void CargarCatalogosExtendidos(int idArticulo)
    {
      _catalogosExt = CatalogosExtendidosRepo.ActivosParaConsumo();
      // With no active catalogs the method returns early, leaving the previous values and the
      // unread flag as they were.
      if (_catalogosExt.Count == 0) return;
      try
      {
        _valoresExt = CatalogosExtendidosRepo.TodosLosValores();
        using var cn = SqlConnectionFactory.OpenNew("CargarCatalogosExtendidos");
        // The flag is cleared before reading the selection. If the read or PonerSeleccionCatExt
        // throws, the catch sets it again and shows the error text.
        _catExtSinCargar = false;
        PonerSeleccionCatExt(CatalogosExtendidosRepo.DeArticulo(cn, null, idArticulo));
      }
      catch (Exception ex)
      {
        _catExtSinCargar = true;
        MostrarAvisoCatExt("No se pudieron leer los catálogos extendidos: " + ex.Message);
      }
    }

    private void CargarImagenArticulo(int idArticulo)
    {
      Array.Clear(_slotBytes, 0, _slotBytes.Length);
      Array.Clear(_slotModificado, 0, _slotModificado.Length);
      _slotPrincipal = 0;
      // Only slots 1 to IMG_SLOTS are kept, mapped to 0-based indexes; for example, slot 3 goes to
      // index 2. If several images are marked principal, the last one read wins.
      foreach (var img in ArticulosImagenesService.ListarDeArticulo(idArticulo).Where(i => i.Slot >= 1 && i.Slot <= IMG_SLOTS))
      {
        _slotBytes[img.Slot - 1] = img.Full;
        if (img.Principal) _slotPrincipal = img.Slot - 1;
      }
      picImagen.Image = ArticulosImagenesService.AImage(_slotBytes[_slotPrincipal]);
      // Loaded images are not changes, so the flag goes back to false after the slots are filled.
      _imagenesModificadas = false;
    }

    private void SeleccionarListaDefault()
    {
      // The first row of the list's data source becomes the default; an empty or non-DataTable
      // source leaves the value as it was.
      if (lkpListaPrecios.Properties.DataSource is DataTable dt && dt.Rows.Count > 0)
        lkpListaPrecios.EditValue = dt.Rows[0][lkpListaPrecios.Properties.ValueMember];
    }

    // ---------- Editores ----------

    private static void ConfigurarLookup(LookUpEdit lkp, DataTable dt, string[] columnasId, string[] columnasTexto)
    {
      if (lkp == null) return;
      lkp.Properties.DataSource = dt;
      // A null table clears the data source and returns, leaving the earlier value and display
      // settings in place.
      if (dt == null) return;
      string colId = EncontrarColumna(dt, columnasId);
      string colTexto = EncontrarColumna(dt, columnasTexto);
      lkp.Properties.ValueMember = colId;
      // When no text column matches, the id column is shown instead.
      lkp.Properties.DisplayMember = colTexto ?? colId;
      lkp.Properties.Columns.Clear();
      lkp.Properties.Columns.Add(new LookUpColumnInfo(lkp.Properties.DisplayMember));
      lkp.Properties.ShowHeader = false;
      lkp.Properties.NullText = "Seleccione...";
    }

    /// La lista muestra «clave - nombre» en una sola columna, por la que se busca tecleando.
    private static void ConfigurarLookupBuscable(LookUpEdit lkp, DataTable dt, string columnaValor, string columnaClave, string columnaNombre)
    {
      // The computed column is added only once, so configuring the same table again does not fail.
      // Null parts become empty; for example, clave 12 and name Caja show "12 - Caja".
      if (!dt.Columns.Contains(COL_BUSCABLE))
        dt.Columns.Add(COL_BUSCABLE, typeof(string), $"ISNULL(CONVERT([{columnaClave}], 'System.String'), '') + ' - ' + ISNULL(CONVERT([{columnaNombre}], 'System.String'), '')");
      lkp.Properties.DataSource = dt;
      lkp.Properties.ValueMember = columnaValor;
      lkp.Properties.DisplayMember = COL_BUSCABLE;
      lkp.Properties.Columns.Clear();
      lkp.Properties.Columns.Add(new LookUpColumnInfo(COL_BUSCABLE));
      lkp.Properties.ShowHeader = false;
      // AutoFilter narrows the list by the typed text in that single combined column.
      lkp.Properties.SearchMode = SearchMode.AutoFilter;
      lkp.Properties.TextEditStyle = TextEditStyles.Standard;
    }

    private static void DeclararColumnaUnica(RepositoryItemLookUpEdit repo, string campo, int ancho)
    {
      // A single column with no header, and the popup width matches it.
      repo.Columns.Clear();
      repo.Columns.Add(new LookUpColumnInfo(campo, ancho));
      repo.ShowHeader = false;
      repo.PopupWidth = ancho;
    }

    private static void EstablecerUnidadDefault(LookUpEdit lkp)
    {
      // "Pieza" is preselected only when no unit is chosen yet, so a unit that was loaded is kept.
      if (lkp.EditValue == null || lkp.EditValue == DBNull.Value) PreseleccionarUnidadPorNombre(lkp, "Pieza");
    }

    private void SetupCol(string campo, string titulo, int ancho, int indice, bool soloLectura, string formato)
    {
      var col = _viewTallasArt.Columns[campo];
      // A column missing from the tallas view is skipped without error. An empty format leaves the
      // display format as it was.
      if (col == null) return;
      col.Caption = titulo;
      col.Width = ancho;
      col.VisibleIndex = indice;
      col.OptionsColumn.AllowEdit = !soloLectura;
      if (string.IsNullOrEmpty(formato)) return;
      col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
      col.DisplayFormat.FormatString = formato;
    }

    // ---------- Acomodo ----------

    /// Las páginas que se quedaron sin controles al pasar todo a General se esconden.
    private void ReacomodarPestanasOrigen()
    {
      // General is never hidden, even when it is empty.
      foreach (DevExpress.XtraTab.XtraTabPage pagina in tabControl.TabPages)
        if (pagina != tabGeneral && pagina.Controls.Count == 0) pagina.PageVisible = false;
    }

    /// Pone el título del grupo en (x, y) y debajo sus renglones; regresa el borde de abajo.
    private int Grupo(int x, int y, string titulo, RenglonConfig[] renglones)
    {
      // The title is a bold label of fixed size 440×22 with a line under it.
      var lbl = new LabelControl
      {
        Text = titulo,
        Location = new Point(x, y),
        AutoSizeMode = LabelAutoSizeMode.None,
        Size = new Size(440, 22),
        LineVisible = true,
        LineLocation = LineLocation.Bottom
      };
      lbl.Appearance.FontStyleDelta = FontStyle.Bold;
      lbl.Appearance.Options.UseFont = true;
      tabConfiguracion.Controls.Add(lbl);
      // The first row starts 30 pixels below the title's y.
      int fila = y + 30;
      foreach (var r in renglones)
      {
        // A null control is skipped and takes no vertical space.
        if (r.Control == null) continue;
        // A control is moved into the Configuración tab only when it is not already there.
        if (r.Control.Parent != tabConfiguracion) tabConfiguracion.Controls.Add(r.Control);
        if (r.Etiqueta == null)
        {
          // A row without a label, such as a checkbox, is placed 10 pixels in from the group's x.
          r.Control.Location = new Point(x + 10, fila);
        }
        else
        {
          if (r.Etiqueta.Parent != tabConfiguracion) tabConfiguracion.Controls.Add(r.Etiqueta);
          // The label sits 3 pixels lower than its editor, which starts at x+180 with the row's
          // width and keeps its own height.
          r.Etiqueta.Location = new Point(x + 30, fila + 3);
          r.Control.SetBounds(x + 180, fila, r.Ancho, r.Control.Height);
        }
        // Each row moves down CFG_SANGRIA+6. For example, y=0 with two rows puts them at 30 and
        // 36+CFG_SANGRIA, and the method returns 42+2·CFG_SANGRIA, which the next group can use as
        // its y.
        fila += CFG_SANGRIA + 6;
      }
      return fila;
    }
  }
}
