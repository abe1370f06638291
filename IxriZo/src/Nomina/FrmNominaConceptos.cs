using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using Microsoft.Data.SqlClient;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Nomina;

/// <summary>
/// Catálogo de conceptos de nómina (catnom_concepto) y su vínculo opcional con una
/// percepción o deducción del catálogo SAT (sat_nom_tipo_percepcion / sat_nom_tipo_deduccion).
/// El vínculo con el SAT es el dato que el timbrado CFDI de Nómina usa realmente: un concepto
/// sin él no se puede timbrar como percepción o deducción formal, así que se le deja en claro
/// dandole el control Lookup para seleccionarlo.
/// </summary>
public partial class FrmNominaConceptos : XtraForm
{
    private const string Titulo = "Nóminas";
    private int _idSel;

    /// <summary>
    /// Falso si fallaron los catálogos del SAT y no hay lista de donde elegir la clave del concepto.
    /// "Guardar" se deja deshabilitado en ese caso: guardar sin clave SAT es exactamente lo que
    /// produce un concepto inútil para timbrar.
    /// </summary>
    private bool _catalogosLeidos;


    // ---------------------------------------------------------------
    // Construcción
    // ---------------------------------------------------------------
    public FrmNominaConceptos()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        TemaTouch.AccionPrincipal(_btnGuardar);
        UiReflujo.ScrollCuandoNoCabe(this, 180);
        ActualizarVisibilidad();
    }

    private void FrmNominaConceptos_Load(object? sender, EventArgs e)
    {
        // The SAT catalogs load before the grid so the LookUpEdits already have a DataSource when
        // a row is selected and CargarSeleccion sets their EditValue.
        CargarCatalogosSat();
        Cargar();
        // The designer starts with the deducción panel hidden. This call runs again after loading
        // so the panels match whatever _rgTipo holds by then.
        ActualizarVisibilidad();
    }

    // ---------------------------------------------------------------
    // Eventos de UI
    // ---------------------------------------------------------------
    private void Grid_SelectionChanged(object? sender, EventArgs e) => CargarSeleccion();

    private void RgTipo_SelectedIndexChanged(object? sender, EventArgs e) => ActualizarVisibilidad();

    private void BtnNuevo_Click(object? sender, EventArgs e) => LimpiarForm();

    private void BtnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void BtnCerrar_Click(object? sender, EventArgs e) => Close();

    /// <summary>
    /// Llena los dos combos con el catálogo SAT (percepciones y deducciones). Se carga una sola
    /// vez al abrir la ventana: esas tablas casi no cambian y el SAT las mantiene por separado.
    /// </summary>
    private void CargarCatalogosSat()
    {
        try
        {
            _luPercepcion.Properties.DataSource = ListarCatalogoSat("sat_nom_tipo_percepcion");
            _luDeduccion.Properties.DataSource = ListarCatalogoSat("sat_nom_tipo_deduccion");
            _catalogosLeidos = true;
        }
        catch (Exception ex)
        {
            _catalogosLeidos = false;
            ErroresUi.Mostrar(this, nameof(FrmNominaConceptos) + "." + nameof(CargarCatalogosSat),
                "No se pudieron cargar los catálogos del SAT de percepciones y deducciones. Sin " +
                "ellos no se puede elegir la clave SAT del concepto, así que «Guardar» queda " +
                "deshabilitado; cierre y vuelva a abrir esta ventana cuando haya conexión.", ex);
        }
        finally
        {
            // This runs on success and on failure, so the button always reflects the latest
            // outcome. It stays disabled for the life of the window because the catalogs are never
            // reloaded.
            _btnGuardar.Enabled = _catalogosLeidos;
        }
    }

    /// <summary>
    /// Lee un catálogo simple clave/descripción de SQL para usarlo como
    /// Properties.DataSource de un LookUpEdit.
    /// </summary>
    private static List<EmpleadosService.ClaveDescripcion> ListarCatalogoSat(string tabla)
    {
        var lista = new List<EmpleadosService.ClaveDescripcion>();
        using var con = SqlConnectionFactory.OpenNew(nameof(ListarCatalogoSat));
        using var cmd = new SqlCommand(
            $"SELECT clave, descripcion FROM dbo.{tabla} ORDER BY clave", con);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new EmpleadosService.ClaveDescripcion
            {
                Clave = dr["clave"].ToString() ?? "",
                Descripcion = dr["descripcion"].ToString() ?? ""
            });
        }
        return lista;
    }

    /// <summary>
    /// El panel de clave SAT de percepción y el de deducción son mutuamente excluyentes según el
    /// tipo elegido en el radio (Percepción/Deducción): un concepto de deducción nunca se liga a un
    /// tipo de percepción SAT y viceversa, así que solo se muestra y se captura el que aplica.
    /// </summary>
    private void ActualizarVisibilidad()
    {
        // Anything other than a boolean true counts as Deducción, including a null EditValue. This
        // rule is repeated in Guardar, so both places must change together.
        bool esPercepcion = _rgTipo.EditValue is bool b && b;
        _tlpPercepcion.Visible = esPercepcion;
        _tlpDeduccion.Visible = !esPercepcion;
    }

    private void Cargar()
    {
        try
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Id", typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));
            tabla.Columns.Add("Tipo", typeof(string));
            tabla.Columns.Add("ClaveSat", typeof(string));
            tabla.Columns.Add("Activo", typeof(bool));

            foreach (var c in NominaConceptosService.Listar(soloActivos: false))
            {
                tabla.Rows.Add(
                    c.IdConcepto,
                    c.Nombre,
                    c.EsPercepcion ? "Percepción" : "Deducción",
                    c.EsPercepcion ? (c.IdTipoPercepcionSat ?? "") : (c.IdTipoDeduccionSat ?? ""),
                    c.Activo);
            }

            _grid.DataSource = tabla;
            // Columns are generated from the DataTable, so each one is checked before it is
            // touched.
            if (_grid.Columns["Id"] != null) _grid.Columns["Id"]!.Visible = false;
            if (_grid.Columns["ClaveSat"] != null) _grid.Columns["ClaveSat"]!.HeaderText = "Clave SAT";
        }
        catch (Exception ex)
        {
            _grid.DataSource = null;
            ErroresUi.Mostrar(this, nameof(FrmNominaConceptos) + "." + nameof(Cargar),
                "No se pudo consultar el catálogo de conceptos de nómina.", ex);
        }
    }

    private void CargarSeleccion()
    {
        // SelectionChanged also fires while the grid is rebound or emptied. Without a bound row
        // there is nothing to load.
        if (_grid.CurrentRow?.DataBoundItem is not DataRowView fila) return;

        int id = Convert.ToInt32(fila.Row["Id"]);
        try
        {
            // The concept is read again from the service rather than taken from the grid row. This
            // way formula, value and both SAT keys, which the grid does not show, come from the
            // stored data.
            var c = NominaConceptosService.Listar(soloActivos: false)
                .Find(x => x.IdConcepto == id);
            // If the concept no longer exists, the form keeps its previous contents and _idSel
            // unchanged.
            if (c == null) return;

            _idSel = c.IdConcepto;
            _txtNombre.Text = c.Nombre;
            _rgTipo.EditValue = c.EsPercepcion;
            _luPercepcion.EditValue = c.IdTipoPercepcionSat;
            _luDeduccion.EditValue = c.IdTipoDeduccionSat;
            _cboFormula.Text = c.FormulaTipo;
            _spnValor.Value = c.Valor;
            _chkActivo.Checked = c.Activo;

            ActualizarVisibilidad();
        }
        catch (Exception ex)
        {
            // Clearing the form resets _idSel to 0, so a failed read cannot leave an earlier
            // concept's id behind for the next save.
            LimpiarForm();
            ErroresUi.Mostrar(this, nameof(FrmNominaConceptos) + "." + nameof(CargarSeleccion),
                "No se pudieron leer los datos del concepto elegido.", ex, $"IdConcepto={id}");
        }
    }

    private void LimpiarForm()
    {
        // 0 means no concept is selected, and Guardar sends it as IdConcepto.
        _idSel = 0;
        _txtNombre.Text = "";
        _rgTipo.EditValue = true; // Percepción por default
        _luPercepcion.EditValue = null;
        _luDeduccion.EditValue = null;
        // Index 0 is "Manual", the first item in the designer list.
        _cboFormula.SelectedIndex = 0;
        _spnValor.Value = 0;
        _chkActivo.Checked = true;
        ActualizarVisibilidad();
        _txtNombre.Focus();
    }

    private void Guardar()
    {
        // Botón deshabilitado, pero se repite la misma compuerta por si se disparara por código.
        if (!_catalogosLeidos) return;

        bool esPercepcion = _rgTipo.EditValue is bool b && b;

        // A name made only of spaces counts as empty. Elsewhere the name is saved trimmed.
        if (_txtNombre.Text.Trim().Length == 0)
        {
            XtraMessageBox.Show(this, "Capture el nombre del concepto y vuelva a presionar Guardar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _txtNombre.Focus();
            return;
        }

        // Percepción/deducción sin claves SAT capturadas produce un concepto inútil para timbrar:
        // se pide elegir la clave de la lista del combo correspondiente antes de poder guardar.
        DevExpress.XtraEditors.LookUpEdit luClaveSat = esPercepcion ? _luPercepcion : _luDeduccion;
        // A null EditValue and an all-blank key are both treated as "no key chosen".
        if (string.IsNullOrWhiteSpace(luClaveSat.EditValue?.ToString()))
        {
            XtraMessageBox.Show(this, esPercepcion
                    ? "Elija la clave SAT de percepción del concepto y vuelva a presionar Guardar."
                    : "Elija la clave SAT de deducción del concepto y vuelva a presionar Guardar.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            luClaveSat.Focus();
            return;
        }

        try
        {
            var c = new NominaConceptosService.Concepto
            {
                IdConcepto = _idSel,
                Nombre = _txtNombre.Text.Trim(),
                EsPercepcion = esPercepcion,
                IdTipoPercepcionSat = esPercepcion ? _luPercepcion.EditValue?.ToString() : null,
                IdTipoDeduccionSat = !esPercepcion ? _luDeduccion.EditValue?.ToString() : null,
                FormulaTipo = _cboFormula.Text,
                Valor = _spnValor.Value,
                Activo = _chkActivo.Checked
            };
            NominaConceptosService.Guardar(c);
            // After a successful save the grid is reloaded to show the stored row, and only then
            // the form is cleared for a new capture: the rebind selects the first row and fills
            // the form (and _idSel) with it, which the next save would otherwise overwrite.
            Cargar();
            LimpiarForm();
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, nameof(FrmNominaConceptos) + "." + nameof(Guardar),
                "No se pudo guardar el concepto de nómina.", ex, $"IdConcepto={_idSel}");
        }
    }
}
