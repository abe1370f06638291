using System.ComponentModel;
using System.Globalization;
using DevExpress.XtraEditors;
using IxriZo.CFDI;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;
using Forms = System.Windows.Forms;

namespace IxriZo.Contabilidad;

/// <summary>
/// Los datos del ejercicio que los pagos provisionales del ISR piden una vez al
/// año y que no salen de ningún lado: el régimen fiscal, la fuente de los
/// ingresos, el coeficiente de utilidad, las pérdidas fiscales por amortizar y
/// la PTU.
/// 
/// El régimen y la fuente no se cambian cuando el ejercicio ya tiene pagos
/// guardados. Lo que sí se mueve (perdidas, PTU, coeficiente) se corrige aquí
/// antes de calcular. Todo lo que se guarda queda en la bitácora con su motivo.
/// </summary>
public partial class FrmDatosEjercicioIsr : XtraForm
{
    private const string Titulo = "Datos del ejercicio";
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int IdRazonSocial { get; set; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Ejercicio { get; set; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Rfc { get; set; } = "";

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string NombreRazon { get; set; } = "";

    private readonly BindingList<TramoEditable> _tramos = [];
    private string _tablaOriginal = "";

    public FrmDatosEjercicioIsr()
    {
        InitializeComponent();
        TablaAcomodo.AjustarRenglonesAlEditor(this);
        TablaAcomodo.RodarEnVezDeEncimar(this);
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        rgFuente.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
            FuentePagoProvisional.Contabilidad,
            "Libro contable: las cuentas de ingresos por su código agrupador"));
        rgFuente.Properties.Items.Add(new DevExpress.XtraEditors.Controls.RadioGroupItem(
            FuentePagoProvisional.Cfdi,
            "CFDI: las facturas emitidas y cobradas y las compras y gastos pagados (como el prellenado del SAT)"));

        // El mes de la PTU: el índice del combo es el número del mes.
        cmbMesPtu.Properties.Items.Add("(sin pagar)");
        for (int mes = 1; mes <= 12; mes++)
        {
            string nombreMes = Mx.DateTimeFormat.GetMonthName(mes);
            // es-MX month names are lowercase; only the first letter is capitalized for the combo.
            cmbMesPtu.Properties.Items.Add(char.ToUpper(nombreMes[0], Mx) + nombreMes.Substring(1));
        }

        gridResico.DataSource = _tramos;
    }

    private void FrmDatosEjercicioIsr_Load(object? sender, EventArgs e)
    {
        lblEncabezado.Text = $"{NombreRazon}{(Rfc.Length > 0 ? " · " + Rfc : "")} — ejercicio {Ejercicio}. " +
            "Se capturan una vez al año; el régimen y la fuente no se cambian cuando el ejercicio ya tiene pagos guardados.";

        try
        {
            GridViewHelper.AplicarTodasMejoras(viewResico);
            viewResico.OptionsBehavior.Editable = true;

            // The regime list is filtered by the person type derived from the RFC.
            var regimenes = new SatCatalogService().ObtenerRegimenesFiscales(
                SatCatalogService.TipoPersonaPorRfc(Rfc));
            lkpRegimen.Properties.DataSource = regimenes;
            lkpRegimen.Properties.ValueMember = "clave";
            lkpRegimen.Properties.DisplayMember = "descripcion";
            lkpRegimen.Properties.Columns.Clear();
            lkpRegimen.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("clave", "Clave", 50));
            lkpRegimen.Properties.Columns.Add(
                new DevExpress.XtraEditors.Controls.LookUpColumnInfo("descripcion", "Régimen"));

            // Un ejercicio que ya se leyó: se ponen sus datos.
            var guardados = PagosProvisionalesService.LeerDatos(IdRazonSocial, Ejercicio);
            if (guardados != null)
            {
                lkpRegimen.EditValue = guardados.RegimenFiscal;
                rgFuente.EditValue = guardados.Fuente;
                // A null coefficient is shown as 0, which saving turns back into null.
                spnCoeficiente.EditValue = guardados.CoeficienteUtilidad ?? 0m;
                spnPerdidas.EditValue = guardados.PerdidasPorAmortizar;
                spnPtu.EditValue = guardados.PtuPagada;
                // Index 0 is "(sin pagar)" and indexes 1 to 12 are the months, so a stored null
                // month lands on "(sin pagar)" and month N lands on item N.
                cmbMesPtu.SelectedIndex = guardados.MesPagoPtu ?? 0;
            }
            else
            {
                // A year with no saved data starts with no PTU month and with the ledger as the
                // source.
                cmbMesPtu.SelectedIndex = 0;
                rgFuente.EditValue = FuentePagoProvisional.Contabilidad;
            }

            // La tabla del RESICO PF: la del ejercicio que se está leyendo, y si
            // el ejercicio no tiene tabla propia se enseña la de otro como base.
            var tabla = PagosProvisionalesService.TablaResico(Ejercicio, out var ejercicioOrigen);
            foreach (var tramo in tabla)
                _tramos.Add(new TramoEditable
                {
                    LimiteSuperior = tramo.LimiteSuperior,
                    TasaPorcentaje = tramo.Tasa * 100m
                });
            // The fingerprint is taken right after the table is filled. On save, the table is
            // rewritten only if the on-screen rows no longer match this snapshot.
            _tablaOriginal = HuellaTabla();
            // A table borrowed from another year is shown with a note in the label. The label only
            // ever grows, since Load runs once per window.
            if (ejercicioOrigen is { } origen && origen != Ejercicio)
            {
                lblResico.Text += $" El ejercicio {Ejercicio} no tiene tabla propia: se enseña la de {origen}; " +
                    "al guardar queda como la de " + Ejercicio + ".";
                // A borrowed table has no snapshot, so saving writes it as this year's own.
                _tablaOriginal = "";
            }

            // Nombres y formatos de las columnas del grid.
            var colLimite = viewResico.Columns["LimiteSuperior"];
            if (colLimite != null)
            {
                colLimite.Caption = "Ingreso del mes hasta ($)";
                colLimite.DisplayFormat.FormatString = "n2";
                colLimite.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            }
            var colTasa = viewResico.Columns["TasaPorcentaje"];
            if (colTasa != null)
            {
                colTasa.Caption = "Tasa (%)";
                colTasa.DisplayFormat.FormatString = "0.00##";
                colTasa.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            }
        }
        catch (InvalidOperationException ex)
        {
            lblEncabezado.Text = ex.Message;
            btnGuardar.Enabled = false;
            return;
        }
        catch (Exception ex)
        {
            // The folio ties the on-screen message to the logged error.
            var folio = ErroresUi.Registrar("FrmDatosEjercicioIsr.Load", ex);
            lblEncabezado.Text = $"No se pudieron leer los datos del ejercicio (folio {folio}). Cierre y vuelva a intentarlo.";
            btnGuardar.Enabled = false;
            return;
        }

        // This runs only when loading succeeded, so the fields shown match the saved regime. The
        // change handler already covered any regime set above.
        AjustarAlRegimen();
    }

    /// <summary>
    /// Huella de la tabla como quedó en pantalla: para saber si en esta ventana
    /// se cambió alguna casilla y hay que reescribir la tabla.
    /// </summary>
    private string HuellaTabla()
        => string.Join(";", _tramos
            .OrderBy(t => t.LimiteSuperior)
            .Select(t => t.LimiteSuperior.ToString(CultureInfo.InvariantCulture) + ":" +
                         t.TasaPorcentaje.ToString(CultureInfo.InvariantCulture)));

    private void lkpRegimen_EditValueChanged(object? sender, EventArgs e) => AjustarAlRegimen();

    /// <summary>
    /// Muestra o esconde los campos que aplican a cada régimen: incorporados
    /// (pide el coeficiente), los que no son RESICO PF (piden las pérdidas y
    /// la PTU) y RESICO PF (pide la tabla del art. 113-E).
    /// </summary>
    private void AjustarAlRegimen()
    {
        // The explanation is discarded here; it only matters when saving.
        var regimen = PagoProvisionalIsr.RegimenDe(lkpRegimen.EditValue as string, Rfc, out _);
        bool incorporadas = regimen == RegimenPagoProvisional.PersonaMoralGeneral;
        bool resicoPf = regimen == RegimenPagoProvisional.ResicoPersonaFisica;

        lblCoeficiente.Visible = spnCoeficiente.Visible = incorporadas;
        lblResico.Visible = gridResico.Visible = resicoPf;

        // Las pérdidas, la PTU y el mes de pago se esconden en el RESICO de
        // personas físicas.
        bool aplicaPtu = !resicoPf;
        // The losses, the PTU and its month are hidden for RESICO PF. Saving still sends whatever
        // these fields hold.
        lblPerdidas.Visible = spnPerdidas.Visible =
        lblPtu.Visible = spnPtu.Visible =
        lblMesPtu.Visible = cmbMesPtu.Visible = aplicaPtu;
    }

    private void btnGuardar_Click(object? sender, EventArgs e)
    {
        // La tabla del RESICO se vuelve a escribir entera al guardar: cerrar el
        // editor, que quede la última casilla editada en la lista.
        viewResico.CloseEditor();
        viewResico.UpdateCurrentRow();

        string? regimenXml = lkpRegimen.EditValue as string;
        if (string.IsNullOrEmpty(regimenXml))
        {
            XtraMessageBox.Show(this, "Elija el régimen fiscal del ejercicio.", Titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lkpRegimen.Focus();
            return;
        }

        var regimen = PagoProvisionalIsr.RegimenDe(regimenXml, Rfc, out string informe);
        // A null regime comes with an explanation in informe. The user may still save after
        // reading it.
        if (regimen == null)
        {
            if (XtraMessageBox.Show(this, informe + "\n\n¿Guardar los datos de todos modos?", Titulo,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != Forms.DialogResult.Yes)
                return;
        }

        // An empty or blank reason blocks every save, because the reason goes to the log with the
        // before and after values.
        if (string.IsNullOrWhiteSpace(memoMotivo.Text))
        {
            XtraMessageBox.Show(this,
                "Escriba el motivo: queda en la bitácora con lo que había antes y lo que queda.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            memoMotivo.Focus();
            return;
        }

        bool aplicaCoeficiente = regimen == RegimenPagoProvisional.PersonaMoralGeneral;
        // A null spin value counts as 0.
        decimal coeficiente = Convert.ToDecimal(spnCoeficiente.EditValue ?? 0m);
        int mesPtu = cmbMesPtu.SelectedIndex;

        var datos = new DatosEjercicioIsr(
            IdRazonSocial,
            Ejercicio,
            regimenXml!,
            rgFuente.EditValue is FuentePagoProvisional f ? f : FuentePagoProvisional.Contabilidad,
            aplicaCoeficiente && coeficiente > 0 ? coeficiente : null,
            Convert.ToDecimal(spnPerdidas.EditValue ?? 0m),
            Convert.ToDecimal(spnPtu.EditValue ?? 0m),
            mesPtu > 0 ? mesPtu : null);

        try
        {
            // La tabla del RESICO se escribe primero y queda en la bitácora con su
            // motivo: si el ejercicio no tenía tabla propia, esto la siembra.
            if (regimen == RegimenPagoProvisional.ResicoPersonaFisica && HuellaTabla() != _tablaOriginal)
            {
                PagosProvisionalesService.GuardarTablaResico(
                    Ejercicio,
                    _tramos.Where(t => t.LimiteSuperior > 0)
                           .Select(t => new TramoResico(t.LimiteSuperior, t.TasaPorcentaje / 100m))
                           .ToList(),
                    memoMotivo.Text);
            }

            PagosProvisionalesService.GuardarDatos(datos, memoMotivo.Text);
        }
        catch (InvalidOperationException ex)
        {
            // El mensaje trae el motivo por el que no se guardó.
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmDatosEjercicioIsr.Guardar",
                "No se pudieron guardar los datos del ejercicio.", ex);
            return;
        }

        // OK is returned only after both writes succeed.
        DialogResult = Forms.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Línea del grid de la tabla del RESICO. El límite se captura con dos
    /// decimales; la tasa como porcentaje aunque la base del cálculo la pide
    /// como fracción — se convierte al guardar.
    /// </summary>
    private sealed class TramoEditable
    {
        public decimal LimiteSuperior { get; set; }
        public decimal TasaPorcentaje { get; set; }
    }
}
