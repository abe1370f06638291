/*
 * Maintains the work-center catalog. On load, the rows from CentrosTrabajoService.Listar(false)
 * are copied into a DataTable that the grid shows. Picking a grid row copies it into the edit
 * fields and remembers its id and store in _idSel and _idTiendaSel. Guardar builds a record from
 * those fields and that state and passes it to the service. After a successful save the list is
 * reloaded first and the fields are cleared second, and any failure is reported through
 * ErroresUi.Mostrar.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Produccion;

/// <summary>
/// Catálogo de centros de trabajo (talleres / procesos): el lugar o máquina donde
/// se transforma el producto, con su costo por hora.
/// </summary>
public partial class FrmCentrosTrabajo : XtraForm
{
   /// <summary>
   /// The designer also uses this as the label's starting text, so it must stay a compile-time
   /// constant.
   /// </summary>
   private const string TextoEstadoInicial = "Elija un centro de la lista para corregirlo, o presione «Nuevo» para dar de alta otro.";

   /// <summary>
   /// Id of the row last copied into the fields; LimpiarForm sets it to 0, which Guardar reads as a
   /// new entry.
   /// </summary>
   private int _idSel;
   /// <summary>
   /// Store id of the selected row, or null when the row has none.
   /// </summary>
   private int? _idTiendaSel;

   public FrmCentrosTrabajo()
   {
      InitializeComponent();
      ConfigurarUi();
   }

   private void ConfigurarUi()
   {
      TemaTouch.AccionPrincipal(_btnGuardar);
   }

   // ---------------------------------------------------------------- eventos

   private void FrmCentrosTrabajo_Load(object sender, EventArgs e) => Cargar();

   private void Grid_SelectionChanged(object sender, EventArgs e) => CargarSeleccion();

   private void BtnNuevo_Click(object sender, EventArgs e) => LimpiarForm();

   private void BtnGuardar_Click(object sender, EventArgs e) => Guardar();

   private void BtnCerrar_Click(object sender, EventArgs e) => Close();

   /// <summary>
   /// Runs after every rebind. The null checks matter because a failed load sets DataSource to null
   /// and leaves no columns to find.
   /// </summary>
   private void Grid_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
   {
      var colId = _grid.Columns["Id"];
      if (colId != null)
         colId.Visible = false;
      var colTienda = _grid.Columns["IdTienda"];
      if (colTienda != null)
         colTienda.Visible = false;
      var colCosto = _grid.Columns["CostoHora"];
      if (colCosto != null)
      {
         colCosto.HeaderText = "Costo por hora";
         // Shows two to four decimals, so 1234.5 displays as $1,234.50 and 12.34567 as $12.3457.
         colCosto.DefaultCellStyle.Format = "$#,##0.00##";
      }
   }

   // ---------------------------------------------------------------- carga / selección

   private void Cargar()
   {
      try
      {
         var tabla = new DataTable();
         tabla.Columns.Add("Id", typeof(int));
         tabla.Columns.Add("Clave", typeof(string));
         tabla.Columns.Add("Nombre", typeof(string));
         tabla.Columns.Add("CostoHora", typeof(decimal));
         tabla.Columns.Add("Activo", typeof(bool));
         tabla.Columns.Add("IdTienda", typeof(int));

         foreach (var c in CentrosTrabajoService.Listar(false))
         {
            // A missing store is written as DBNull because the IdTienda column is typed int.
            tabla.Rows.Add(
               c.IdCentroTrabajo,
               c.Clave,
               c.Nombre,
               c.CostoHora,
               c.Activo,
               c.IdTienda.HasValue ? (object)c.IdTienda.Value : DBNull.Value);
         }

         _grid.DataSource = tabla;
         _lblEstado.Text = tabla.Rows.Count == 0
            ? "Todavía no hay centros de trabajo. Capture el primero abajo y presione «Guardar»."
            : TextoEstadoInicial;
      }
      catch (Exception ex)
      {
         // Emptying the grid keeps rows from an earlier load from staying selectable while the
         // error text is shown.
         _grid.DataSource = null;
         string folio = ErroresUi.Mostrar(this, "FrmCentrosTrabajo.Cargar",
            "No se pudo consultar la lista de centros de trabajo.", ex);
         _lblEstado.Text = $"No se pudo consultar la lista de centros de trabajo (folio {folio}). Cierre y vuelva a abrir esta pantalla.";
      }
   }

   private void CargarSeleccion()
   {
      // Does nothing when there is no current bound row, such as while the grid is empty or being
      // rebound.
      if (_grid.CurrentRow?.DataBoundItem is not DataRowView row)
         return;

      _idSel = Convert.ToInt32(row.Row["Id"]);
      // Se conserva la tienda que ya tenía el registro, no la del equipo actual.
      object? idTiendaObj = row.Row["IdTienda"];
      // Only a positive int is kept, so both DBNull and 0 end up as null.
      _idTiendaSel = idTiendaObj is int t && t > 0 ? t : null;
      _txtClave.Text = row.Row["Clave"]?.ToString() ?? "";
      _txtNombre.Text = row.Row["Nombre"]?.ToString() ?? "";
      _spnCosto.Value = row.Row["CostoHora"] == DBNull.Value
         ? 0m
         : Convert.ToDecimal(row.Row["CostoHora"]);
      _chkActivo.Checked = row.Row["Activo"] != DBNull.Value
         && Convert.ToBoolean(row.Row["Activo"]);
   }

   // ---------------------------------------------------------------- acciones

   private void LimpiarForm()
   {
      _idSel = 0;
      _idTiendaSel = null;
      _txtClave.Text = "";
      _txtNombre.Text = "";
      _spnCosto.Value = 0m;
      // New entries start checked, like the designer default.
      _chkActivo.Checked = true;
      _txtNombre.Focus();
   }

   private void Guardar()
   {
      try
      {
         // An edited record keeps its own store, and a new one takes Program.IdTienda when that is
         // positive. For example, _idSel 0 with Program.IdTienda 3 gives 3, while _idSel 5 with
         // _idTiendaSel null stays null.
         var c = new CentrosTrabajoService.CentroTrabajo
         {
            IdCentroTrabajo = _idSel,
            Clave = _txtClave.Text.Trim(),
            Nombre = _txtNombre.Text.Trim(),
            CostoHora = _spnCosto.Value,
            IdTienda = _idSel > 0
               ? _idTiendaSel
               : (Program.IdTienda > 0 ? (int?)Program.IdTienda : null),
            Activo = _chkActivo.Checked,
         };
         CentrosTrabajoService.Guardar(c);
      }
      catch (Exception ex)
      {
         // The current id is passed as extra context, and the early return leaves the list and the
         // fields untouched.
         ErroresUi.Mostrar(this, "FrmCentrosTrabajo.Guardar",
            "No se pudo guardar el centro de trabajo.", ex,
            $"IdCentroTrabajo={_idSel}");
         return;
      }
      // Clearing after reloading leaves _idSel at zero (the rebind selects and loads the first
      // row), so a second Guardar inserts rather than overwriting that record; on failure the
      // input stays for retry.
      Cargar();
      LimpiarForm();
   }
}
