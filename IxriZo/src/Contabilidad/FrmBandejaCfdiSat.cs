/*
 * Lists the CFDI downloaded from the SAT next to what the system has registered, for the period,
 * company and permission handled by the base report form, filtered by direction and by whether a
 * row needs attention. Consultar turns the combo and checkbox into query arguments and keeps the
 * returned table. Changing either filter blanks the grid so nothing stale stays on screen. The
 * Situación cell is coloured by comparing its text with ConciliacionCfdiSat.Texto for each
 * situation. Two buttons act on the result: one saves the focused row's XML for the importers, the
 * other opens the expense-linking dialog for the same period.
 */
using System.ComponentModel;
using System.Data;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Gastos;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Contabilidad;

/// <summary>
/// El contador abre UNA pantalla el día del cierre y ve a la vez lo descargado del SAT contra lo que
/// está registrado en el sistema.
///
/// Los amarillos es donde hay QUE ACTUAR desde aquí: relacionar un gasto sin folio con lo descargado,
/// o guardar el XML para importarlo.
/// </summary>
public sealed class FrmBandejaCfdiSat : FrmReporteContableBase
{
    /// <summary>
    /// These texts are both the combo items and the values Consultar compares against, so renaming
    /// one changes the direction it maps to.
    /// </summary>
    private const string Todos = "Todos";
    private const string Recibidos = "Recibidos";
    private const string Emitidos = "Emitidos";

    /// <summary>Lo último consultado.</summary>
    private DataTable? _ultimo;

    private IContainer? components;
    private FlowLayoutPanel _piezaTipo = null!;
    private LabelControl _lblTipo = null!;
    private ComboBoxEdit _tipo = null!;
    private CheckEdit _pendientes = null!;
    private SimpleButton _btnXml = null!;
    private SimpleButton _btnGastos = null!;

    public FrmBandejaCfdiSat()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>
    /// Permission code this report declares to its base form; the expense button checks a separate
    /// one.
    /// </summary>
    protected override string Permiso => "FUNC_CONT_SAT";

    private void ConfigurarUi()
    {
        _tipo.Properties.Items.AddRange(new object[] { Todos, Recibidos, Emitidos });
        _tipo.SelectedIndex = 0;
        _tipo.EditValueChanged += Filtro_Cambio;
        _pendientes.CheckedChanged += Filtro_Cambio;
        _btnXml.Click += BtnXml_Click;
        _btnGastos.Click += BtnGastos_Click;
        Vista.RowCellStyle += Vista_RowCellStyle;
    }

    /// <summary>Cambiar el filtro deja en blanco la grilla: el dato mostrado era el de OTRO filtro.</summary>
    private void Filtro_Cambio(object? sender, EventArgs e)
    {
        // With no result shown there is nothing stale to clear, and the status text is left
        // untouched.
        if (Grid.DataSource is null)
            return;

        Grid.DataSource = null;
        Estado.Text = "Cambió el filtro: presione Consultar.";
    }

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        var sentido = _tipo.Text == Recibidos ? "R" : _tipo.Text == Emitidos ? "E" : null;
        // The same table is stored in _ultimo and returned to the base form.
        return _ultimo = DescargaMasivaService.Bandeja(desde, hasta, RazonSocialElegida, sentido, _pendientes.Checked);
    }

    protected override string MotivoDelVacio(DateTime desde, DateTime hasta)
    {
        return _pendientes.Checked
            ? "No hay nada que pida atención en el rango: todo lo que el SAT reporta está registrado, o todavía no se ha descargado nada. Las descargas se hacen en Contabilidad → Cierre → Descarga masiva de CFDI."
            : "El SAT no reporta comprobantes en el rango, o todavía no se han descargado: hágalo en Contabilidad → Cierre → Descarga masiva de CFDI.";
    }

    protected override string ResumenDe(DataTable dt)
    {
        // A null Situación is grouped under an empty key. Groups of 12 and 3 rows become "A: 12"
        // and "B: 3", joined with " · " in the summary.
        var cuentas = dt.AsEnumerable()
            .GroupBy(r => r.Field<string>("Situación") ?? "")
            .Select(g => $"{g.Key}: {g.Count()}");

        return $"{dt.Rows.Count} comprobante(s). {string.Join(" · ", cuentas)}. Lo recibido sin registrar se registra con el importador de XML (Guardar XML del elegido…); la nota de crédito del proveedor, en Cuentas por pagar → Notas de crédito de proveedor; lo cancelado en el SAT y vivo aquí se cancela en su pantalla. El complemento de pago sin ligar no pide nada: su folio fiscal se captura en el pago.";
    }

    private void Vista_RowCellStyle(object sender, RowCellStyleEventArgs e)
    {
        // Only the Situación cell is painted; the other columns keep the grid's default look.
        if (e.Column.FieldName != "Situación") return;
        var valor = Vista.GetRowCellValue(e.RowHandle, "Situación") as string ?? "";

        // Checks run in this order: cancelled in the SAT but alive here is bad; the three
        // received-but-unregistered or unlinked cases are alerts; conciliado is good; any other
        // text, empty included, is neutral. Suave returns a back and fore colour pair.
        var colores = ColorSemantico.Suave(valor == ConciliacionCfdiSat.Texto(SituacionCfdiSat.CanceladoEnSatVivoAqui)
            ? ColorSemantico.Malo
            : valor == ConciliacionCfdiSat.Texto(SituacionCfdiSat.NotaCreditoRecibidaSinRegistrar)
              || valor == ConciliacionCfdiSat.Texto(SituacionCfdiSat.RecibidoSinRegistrar)
              || valor == ConciliacionCfdiSat.Texto(SituacionCfdiSat.PagoRecibidoSinLigar)
                ? ColorSemantico.Alerta
                : valor == ConciliacionCfdiSat.Texto(SituacionCfdiSat.Conciliado)
                    ? ColorSemantico.Bueno
                    : ColorSemantico.Neutro);

        (e.Appearance.BackColor, e.Appearance.ForeColor) = (colores.Item1, colores.Item2);
    }

    /// <summary>Relacionar los gastos sin folio con lo descargado, sin salir de la bandeja.</summary>
    private void BtnGastos_Click(object? sender, EventArgs e)
    {
        // This permission is checked on every click, apart from the form's own, and a denial stops
        // before the dialog opens.
        if (!RoleGuard.RequirePermission(this, "FUNC_GASTO_REGISTRAR",
                "Relacionar los gastos sin folio fiscal con la descarga del SAT")) return;

        using var frm = new FrmRelacionarCfdiGastos();
        // The period is passed only when both editors hold dates; otherwise the dialog keeps its
        // own.
        if (Desde.EditValue is DateTime desde && Hasta.EditValue is DateTime hasta)
            frm.UsarPeriodo(desde, hasta);
        frm.ShowDialog(this);

        // The bandeja is not requeried here; if a result is showing, the user is only told it may
        // be out of date.
        if (Grid.DataSource is not null)
            Estado.Text = "Los gastos pudieron cambiar: presione Consultar para ver la bandeja al día.";
    }

    /// <summary>Para el renglón amarillo más común: recibido del SAT y sin el XML en el sistema. El CFDI
    /// entra por Guardar XML del elegido… y el importador lo liga por su UUID.</summary>
    private void BtnXml_Click(object? sender, EventArgs e)
    {
        var renglon = Vista.GetFocusedDataRow();
        if (renglon is null)
        {
            Estado.Text = "Elija el comprobante.";
            return;
        }

        // A null or DBNull UUID becomes an empty string before the lookup.
        var uuid = renglon["UUID"]?.ToString() ?? "";
        string xml;
        try
        {
            xml = DescargaMasivaService.Xml(uuid);
        }
        catch (Exception ex)
        {
            // A read failure is reported and ends the click before any file dialog opens.
            ErroresUi.Mostrar(this, "FrmBandejaCfdiSat.Xml", "No se pudo leer el XML.", ex, null);
            return;
        }

        // An empty XML means only metadata was downloaded for that UUID, so there is nothing to
        // save.
        if (string.IsNullOrEmpty(xml))
        {
            XtraMessageBox.Show(this,
                "De ese comprobante solo se bajaron los METADATOS: el SAT no entregó su XML. " +
                "Pídalo con «XML completo» en la Descarga masiva de CFDI, o solicítelo al emisor.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The suggested file name is the UUID, so the saved file keeps the CFDI's identity.
        using var guardar = new SaveFileDialog { FileName = uuid + ".xml", Filter = "CFDI (*.xml)|*.xml" };
        if (guardar.ShowDialog(this) != DialogResult.OK) return;
        // UTF8Encoding(false) writes the XML without a byte order mark.
        File.WriteAllText(guardar.FileName, xml, new System.Text.UTF8Encoding(false));
        Estado.Text = "XML guardado en " + guardar.FileName + ". Regístrelo con el importador de XML de compras o de gastos.";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the filter controls and adds them to the base form's Banda. _pendientes starts
    /// checked, so the first query shows only rows needing attention. Each BeginInit and
    /// SuspendLayout is paired with EndInit or ResumeLayout at the end.
    /// </summary>
    private void InitializeComponent()
    {
        _piezaTipo = new FlowLayoutPanel();
        _lblTipo = new LabelControl();
        _tipo = new ComboBoxEdit();
        _pendientes = new CheckEdit();
        _btnXml = new SimpleButton();
        _btnGastos = new SimpleButton();
        Banda.SuspendLayout();
        _piezaTipo.SuspendLayout();
        ((ISupportInitialize)_tipo.Properties).BeginInit();
        ((ISupportInitialize)_pendientes.Properties).BeginInit();
        SuspendLayout();

        Banda.Controls.Add(_piezaTipo);
        Banda.Controls.Add(_pendientes);
        Banda.Controls.Add(_btnXml);
        Banda.Controls.Add(_btnGastos);

        _piezaTipo.AutoSize = true;
        _piezaTipo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _piezaTipo.Controls.Add(_lblTipo);
        _piezaTipo.Controls.Add(_tipo);
        _piezaTipo.Margin = new Padding(0, 0, 10, 4);
        _piezaTipo.Name = "_piezaTipo";
        _piezaTipo.Size = new Size(220, 25);
        _piezaTipo.TabIndex = 6;
        _piezaTipo.WrapContents = false;

        _lblTipo.Margin = new Padding(0, 5, 6, 0);
        _lblTipo.Name = "_lblTipo";
        _lblTipo.Size = new Size(75, 15);
        _lblTipo.TabIndex = 0;
        _lblTipo.Text = "Comprobantes:";

        _tipo.Margin = new Padding(0, 2, 0, 0);
        _tipo.Name = "_tipo";
        _tipo.Properties.Buttons.AddRange(new EditorButton[] { new EditorButton(ButtonPredefines.Combo) });
        _tipo.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _tipo.Size = new Size(130, 22);
        _tipo.TabIndex = 1;

        _pendientes.EditValue = true;
        _pendientes.Margin = new Padding(0, 4, 10, 4);
        _pendientes.Name = "_pendientes";
        _pendientes.Properties.Caption = "Solo lo que pide atención";
        _pendientes.Size = new Size(180, 20);
        _pendientes.TabIndex = 7;

        _btnXml.Margin = new Padding(0, 0, 10, 4);
        _btnXml.Name = "_btnXml";
        _btnXml.Size = new Size(170, 26);
        _btnXml.TabIndex = 8;
        _btnXml.Text = "Guardar XML del elegido…";

        _btnGastos.Margin = new Padding(0, 0, 10, 4);
        _btnGastos.Name = "_btnGastos";
        _btnGastos.Size = new Size(210, 26);
        _btnGastos.TabIndex = 9;
        _btnGastos.Text = "Relacionar con gastos sin folio…";

        ClientSize = new Size(980, 600);
        Name = "FrmBandejaCfdiSat";
        Text = "CFDI del SAT contra el sistema";

        Banda.ResumeLayout(false);
        Banda.PerformLayout();
        _piezaTipo.ResumeLayout(false);
        _piezaTipo.PerformLayout();
        ((ISupportInitialize)_tipo.Properties).EndInit();
        ((ISupportInitialize)_pendientes.Properties).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
