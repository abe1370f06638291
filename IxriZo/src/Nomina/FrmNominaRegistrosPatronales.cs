/*
 * Maintains the employer registrations: Cargar fills an in-memory DataTable from
 * NominaRegistrosPatronalesService.Listar(false) and binds it to the read-only grid,
 * CargarSeleccion copies the focused row into the edit fields, and Guardar validates the fields,
 * sends one record to NominaRegistrosPatronalesService.Guardar, then reloads and clears. The
 * _idSel field carries the edited row's id from CargarSeleccion to Guardar. The _enlazando flag is
 * raised around every focus change the code makes itself, so the grid's focus event does not
 * overwrite the fields.
 */
using IxriZo.Core.Nomina;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Nomina;

/// <summary>
/// Configuración de los registros patronales ante el IMSS: el registro
/// <c>NRP</c> que el SAT pide en el complemento <c>nomina12:Emisor</c> del CFDI de nómina, y la
/// prima de riesgo / ISN propios de ese registro cuando la empresa tiene varios.
/// </summary>
/// <remarks>
/// La prima de riesgo y la tasa del ISN vacías quieren decir "vale lo de la razón social"
/// (<c>RazonSocial.PrimaRiesgoTrabajo</c> / <c>TasaIsn</c>): ahí se capturan cuando la empresa tiene
/// un único registro patronal o cuando esos dos parámetros son los mismos en todos sus registros.
/// </remarks>
public partial class FrmNominaRegistrosPatronales : DevExpress.XtraEditors.XtraForm
{
    private const string Titulo = "Registros patronales (IMSS)";

    /// <summary>
    /// Id of the row last copied into the fields, sent as IdRegistroPatronal on save; LimpiarForm
    /// sets it back to 0.
    /// </summary>
    private int _idSel;
    /// <summary>
    /// True only while Cargar or LimpiarForm moves the grid focus, so view_FocusedRowChanged
    /// ignores those moves.
    /// </summary>
    private bool _enlazando;

    public FrmNominaRegistrosPatronales()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Ventas.TemaTouch.AccionPrincipal(btnGuardar);
        Helpers.UiReflujo.ScrollCuandoNoCabe(this, 120);
    }

    private void FrmNominaRegistrosPatronales_Load(object? sender, EventArgs e)
    {
        // El selector de la razón social sólo aparece cuando la nómina factura con distintas
        // razones sociales.
        Contabilidad.SelectorRazonSocial.Cargar(lkpRazon, tlpCeldaRazon, true);
        // Runs after the selector is loaded, so lkpRazon.Visible is settled before any row can be
        // focused.
        Cargar();
    }

    private void view_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
    {
        if (_enlazando)
        {
            return;
        }

        CargarSeleccion();
    }

    private void btnNuevo_Click(object? sender, EventArgs e) => LimpiarForm();

    private void btnGuardar_Click(object? sender, EventArgs e) => Guardar();

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();

    private void Cargar()
    {
        // Column names must match the FieldName values of the grid columns; Id and IdRazonSocial
        // have no visible column but CargarSeleccion reads both.
        var dt = new System.Data.DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Registro", typeof(string));
        dt.Columns.Add("Descripcion", typeof(string));
        dt.Columns.Add("Activo", typeof(bool));
        dt.Columns.Add("Prima", typeof(decimal));
        dt.Columns.Add("Isn", typeof(decimal));
        dt.Columns.Add("IdRazonSocial", typeof(int));

        try
        {
            foreach (var r in NominaRegistrosPatronalesService.Listar(false))
            {
                // Null prima, ISN or razón social is stored as DBNull, which CargarSeleccion turns
                // into an empty field; a stored 0 shows as "0", not empty.
                dt.Rows.Add(r.IdRegistroPatronal, r.Registro, r.Descripcion ?? "", r.Activo,
                    r.PrimaRiesgoTrabajo is null ? DBNull.Value : r.PrimaRiesgoTrabajo,
                    r.TasaIsn is null ? DBNull.Value : r.TasaIsn,
                    r.IdRazonSocial is null ? DBNull.Value : r.IdRazonSocial);
            }
        }
        catch (Exception ex)
        {
            // Rows added before the failure are dropped, so the grid shows an empty list instead
            // of a partial one.
            dt.Rows.Clear();
            Diagnostico.ErroresUi.Mostrar(this, "FrmNominaRegistrosPatronales.Cargar",
                "No se pudieron consultar los registros patronales. La lista vacía no quiere decir "
                    + "que no haya registros: vuelva a abrir esta ventana cuando el servidor responda.",
                ex);
        }

        _enlazando = true;
        try
        {
            grid.DataSource = dt;
            // Leaves no row focused after each rebind, so the fields are not filled until the user
            // picks a row.
            view.FocusedRowHandle = DevExpress.XtraGrid.GridControl.InvalidRowHandle;
        }
        finally
        {
            _enlazando = false;
        }
    }

    private void CargarSeleccion()
    {
        // With no focused data row, such as after a reload or on an empty list, the fields keep
        // their current contents.
        if (view.GetFocusedDataRow() is not System.Data.DataRow fila)
        {
            return;
        }

        _idSel = Convert.ToInt32(fila["Id"]);
        txtRegistro.Text = fila["Registro"]?.ToString() ?? "";
        txtDescripcion.Text = fila["Descripcion"]?.ToString() ?? "";
        // A DBNull Activo shows as unchecked.
        chkActivo.Checked = fila["Activo"] != DBNull.Value && Convert.ToBoolean(fila["Activo"]);

        // La prima y la tasa quedan vacías cuando el registro las toma de la razón social (NULL).
        txtPrima.Text = fila["Prima"] == DBNull.Value
            ? "" : Convert.ToDecimal(fila["Prima"]).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        // With "0.####", 2.50 shows as "2.5" and 3.0000 as "3".
        txtIsn.Text = fila["Isn"] == DBNull.Value
            ? "" : Convert.ToDecimal(fila["Isn"]).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

        // The lookup is only touched when visible; a hidden selector keeps whatever value it had.
        if (fila["IdRazonSocial"] != DBNull.Value && lkpRazon.Visible)
        {
            lkpRazon.EditValue = Convert.ToInt32(fila["IdRazonSocial"]);
        }
        else if (lkpRazon.Visible)
        {
            lkpRazon.EditValue = null;
        }
    }

    /// <summary>
    /// Leaves lkpRazon as it was, so a new registration starts with the last razón social chosen.
    /// </summary>
    private void LimpiarForm()
    {
        _idSel = 0;
        txtRegistro.Text = "";
        txtDescripcion.Text = "";
        txtPrima.Text = "";
        txtIsn.Text = "";
        chkActivo.Checked = true;

        _enlazando = true;
        try
        {
            view.FocusedRowHandle = DevExpress.XtraGrid.GridControl.InvalidRowHandle;
        }
        finally
        {
            _enlazando = false;
        }

        txtRegistro.Focus();
    }

    /// <summary>Guarda el registro patronal (alta o modificación, según la fila seleccionada).</summary>
    private void Guardar()
    {
        // Trimmed before both checks, so "   " counts as empty; the 20 limit equals txtRegistro's
        // MaxLength.
        var registro = txtRegistro.Text.Trim();
        if (registro.Length == 0)
        {
            XtraMessageBox.Show(this, "Capture el registro patronal.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtRegistro.Focus();
            return;
        }

        if (registro.Length > 20)
        {
            XtraMessageBox.Show(this,
                "El registro patronal admite 20 caracteres como máximo (límite del CFDI de nómina).",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtRegistro.Focus();
            return;
        }

        decimal? prima = null;
        decimal? isn = null;
        // A blank field leaves the value null, the "take it from the razón social" case; a null
        // result from Porcentaje or a value above 100 is rejected.
        if (!string.IsNullOrWhiteSpace(txtPrima.Text))
        {
            prima = Core.Nomina.PolizaNominaPatronalPlan.Porcentaje(txtPrima.Text);
            if (prima is null || prima > 100m)
            {
                XtraMessageBox.Show(this,
                    "La prima de riesgo es un porcentaje con punto decimal, por ejemplo 0.54355 "
                        + "(vacía: vale la de la empresa).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtPrima.Focus();
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(txtIsn.Text))
        {
            isn = Core.Nomina.PolizaNominaPatronalPlan.Porcentaje(txtIsn.Text);
            if (isn is null || isn > 100m)
            {
                XtraMessageBox.Show(this,
                    "La tasa del impuesto sobre nóminas es un porcentaje con punto decimal, por "
                        + "ejemplo 3 o 2.5 (vacía: vale la de la empresa).",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtIsn.Focus();
                return;
            }
        }

        try
        {
            // A blank description is sent as null, and IdRazonSocial comes from the lookup only
            // when SelectorRazonSocial.Leida accepts it.
            var r = new NominaRegistrosPatronalesService.RegistroPatronal
            {
                IdRegistroPatronal = _idSel,
                Registro = registro,
                Descripcion = string.IsNullOrWhiteSpace(txtDescripcion.Text) ? null : txtDescripcion.Text.Trim(),
                Activo = chkActivo.Checked,
                PrimaRiesgoTrabajo = prima,
                TasaIsn = isn,
                IdRazonSocial = Contabilidad.SelectorRazonSocial.Leida(lkpRazon)
                    ? Contabilidad.SelectorRazonSocial.Elegida(lkpRazon, null)
                    : null,
            };
            NominaRegistrosPatronalesService.Guardar(r);
            // Reload first, then clear, so _idSel returns to 0 and the next save does not reuse
            // the row just saved.
            Cargar();
            LimpiarForm();
        }
        catch (Exception ex)
        {
            // On failure the fields and _idSel stay as they were, so the user can correct and
            // retry.
            Diagnostico.ErroresUi.Mostrar(this, "FrmNominaRegistrosPatronales.Guardar",
                $"No se pudo guardar el registro patronal «{registro}».", ex,
                $"IdRegistroPatronal={_idSel}");
        }
    }
}
