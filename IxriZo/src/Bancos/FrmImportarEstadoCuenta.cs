/*
 * Lets the user describe how one account's bank statement file is laid out, previews how each row
 * would be read, and hands the accepted rows to ConciliacionBancariaService. On load, a format
 * saved for the account fills the controls, and Formato turns the controls back into a
 * FormatoEstadoCuenta. Leer checks that format, reads the file's cells, shows accepted and
 * rejected rows together, and keeps the reading and the format it used in _lectura and
 * _formatoLeido. BtnImportar_Click acts only on that kept pair, and only while the controls still
 * give the same format; it then saves the format and imports.
 */
namespace IxriZo.Bancos;

using System;
using System.Linq;

/// <summary>Le el estado de cuenta que el banco exportó y lo entrega, bruto, a
/// la conciliación: el formato se enseña una sola vez y queda en la cuenta.
/// Lo que no cuadra no entra y se dice por qué.</summary>
public partial class FrmImportarEstadoCuenta : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Account that the saved format and the import belong to. The parameterless constructor leaves
    /// it at 0.
    /// </summary>
    private readonly int _idCuenta;
    /// <summary>
    /// Result of the last successful Leer. It is set back to null at the start of every Leer, so
    /// Importar never works on a stale reading.
    /// </summary>
    private IxriZo.Core.Bancos.LecturaEstadoCuenta _lectura;
    /// <summary>
    /// Format that produced _lectura. Importar compares it with the current controls to catch edits
    /// made after reading.
    /// </summary>
    private IxriZo.Core.Bancos.FormatoEstadoCuenta _formatoLeido;

    /// <summary>Lo que quedó guardado, para que la conciliación se ponga al día
    /// sola. Es <see langword="null"/> si se cerró sin importar.</summary>
    public ConciliacionBancariaService.ResultadoImportacion Resultado { get; private set; }

    public FrmImportarEstadoCuenta() : this(0) { }

    public FrmImportarEstadoCuenta(int idCuentaBancaria)
    {
        _idCuenta = idCuentaBancaria;
        this.InitializeComponent();
        IxriZo.Helpers.TablaAcomodo.AjustarRenglonesAlEditor(this);
        // Disables Importar until a read succeeds, and enables the charge and credit spins to
        // match the designer's default amount mode, item 0.
        this.ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        this._lblEncabezado.Text =
            "Elija el archivo que exportó el banco y diga en qué columna viene cada dato (la primera columna es la 1). "
            + "«Leer el archivo» enseña lo que entra y lo que no, con su motivo; nada se guarda hasta «Importar».";
        IxriZo.Reportes.GridViewHelper.AplicarTodasMejoras(this._vistaVista);
        this._btnImportar.Enabled = false;
        this.AjustarImportes();
    }

    private void FrmImportarEstadoCuenta_Load(object sender, EventArgs e)
    {
        // Each guard returns true when the form should not go on; Load then stops before any saved
        // format is read.
        if (BancosAcceso.CerrarSiNoProcede(this))
            return;
        if (ConciliacionUi.CerrarSinEsquema(this))
            return;
        try
        {
            var guardado = ConciliacionBancariaService.LeerFormato(_idCuenta);
            // A null result leaves the designer defaults in the controls.
            if (guardado != null)
                this.Poner(guardado);
        }
        catch (Exception exc)
        {
            // A failure here is only logged at debug level, and the form stays usable with the
            // designer defaults.
            IxriZo.Helpers.AppLogger.Debug("[FrmImportarEstadoCuenta] formato: " + exc.Message);
        }
    }

    // ── el formato ────────────────────────────────────────────────────────────

    /// <summary>Un solo importe con signo (no hay columna de abonos).</summary>
    private bool ConSigno => this._rgImportes.EditValue is int i && i == 1;

    private void RgImportes_EditValueChanged(object sender, EventArgs e) => this.AjustarImportes();

    /// <summary>Cargo y abono solo piden su columna si van separados; el importe
    /// único con signo, al revés.</summary>
    private void AjustarImportes()
    {
        // Example: item 1 (a single signed column) gives n = true, which disables the charge and
        // credit spins and enables the amount spin and the negative-is-charge check. Item 0 does
        // the reverse.
        var n = this.ConSigno;
        this._spinColCargo.Enabled = this._spinColAbono.Enabled = !n;
        this._spinColImporte.Enabled = this._chkNegativoCargo.Enabled = n;
    }

    /// <summary>
    /// Convert.ToInt32 on a decimal rounds to the nearest integer, half to even. The spins take
    /// whole values only, so normally no rounding happens.
    /// </summary>
    internal static int ValorEntero(DevExpress.XtraEditors.SpinEdit s)
        => Convert.ToInt32(s.Value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Lo que la pantalla dice ahora. Las columnas que no se usan van
    /// vacías, así dos formatos iguales se comparan iguales.</summary>
    private IxriZo.Core.Bancos.FormatoEstadoCuenta Formato()
    {
        // The reference spin allows 0, which means there is no reference column, so 0 becomes
        // null. A value of 5 stays column 5.
        var refCol = ValorEntero(this._spinColReferencia);
        // A null EditValue falls back to ".". Below, an empty string also ends as '.'; otherwise
        // only the first character counts, so "," gives ','.
        var sep = Convert.ToString(this._rgDecimal.EditValue,
            System.Globalization.CultureInfo.InvariantCulture) ?? ".";
        // Only the columns the amount mode uses get a number. In signed mode ColImporte is set and
        // ColCargo and ColAbono are null; in the other mode it is the reverse.
        return new IxriZo.Core.Bancos.FormatoEstadoCuenta(
            FilasEncabezado: ValorEntero(this._spinEncabezado),
            ColFecha: ValorEntero(this._spinColFecha),
            ColDescripcion: ValorEntero(this._spinColDescripcion),
            ColReferencia: refCol == 0 ? (int?)null : refCol,
            ColCargo: this.ConSigno ? (int?)null : ValorEntero(this._spinColCargo),
            ColAbono: this.ConSigno ? (int?)null : ValorEntero(this._spinColAbono),
            ColImporte: this.ConSigno ? ValorEntero(this._spinColImporte) : (int?)null,
            ImporteNegativoEsCargo: this._chkNegativoCargo.Checked,
            FormatoFecha: (this._cboFormatoFecha.Text ?? "").Trim(),
            SeparadorDecimal: sep.Length > 0 ? sep[0] : '.');
    }

    // ── acciones ──────────────────────────────────────────────────────────────

    private void BtnArchivo_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
    {
        using var d = new System.Windows.Forms.OpenFileDialog();
        d.Filter = "Archivos de importación (*.txt;*.tsv;*.csv;*.xls;*.xlsx)"
                 + "|*.txt;*.tsv;*.csv;*.xls;*.xlsx;*.xlsm|Texto (*.txt;*.tsv;*.csv)|*.txt;*.tsv;*.csv"
                 + "|Excel (*.xls;*.xlsx)|*.xls;*.xlsx;*.xlsm|Todos (*.*)|*.*";
        d.Title = "Estado de cuenta";
        // Cancelling keeps the previous path, preview and reading unchanged.
        if (d.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            return;
        this._btnArchivo.Text = d.FileName;
        // Picking a file reads it at once with the current format, the same as pressing «Leer el
        // archivo».
        this.Leer();
    }

    private void BtnLeer_Click(object sender, EventArgs e) => this.Leer();

    /// <summary>Lee el archivo con el formato de la pantalla y enseña el
    /// resultado. No guarda nada: eso lo hace «Importar».</summary>
    private void Leer()
    {
        // Clearing the reading and disabling Importar first means every early return below leaves
        // nothing that can be imported.
        this._lectura = null;
        this._btnImportar.Enabled = false;
        var ruta = (this._btnArchivo.Text ?? "").Trim();
        if (ruta.Length == 0)
        {
            this._lblAvisos.Text = "Elija el archivo con el botón de «Archivo».";
            return;
        }

        // El formato se comprueba antes de leer: así «Leer el archivo» no
        // enseña renglones con un formato que no vale.
        var formato = this.Formato();
        // Returns a message for an unusable format, or null when the format can be used; the
        // message is shown as it is.
        var malo = IxriZo.Core.Bancos.EstadoCuentaLector.ValidarFormato(formato);
        if (malo != null)
        {
            this._lblAvisos.Text = malo;
            return;
        }

        IxriZo.Core.Bancos.LecturaEstadoCuenta lectura;
        try
        {
            // Any exception from opening or parsing the file is reported in the warnings label,
            // and the grid keeps its previous contents.
            var celdas = IxriZo.Inventario.ImportacionArchivo.LeerCeldas(ruta);
            lectura = IxriZo.Core.Bancos.EstadoCuentaLector.Leer(celdas, formato);
        }
        catch (Exception exc)
        {
            this._lblAvisos.Text = "No se pudo abrir el archivo: " + exc.Message;
            return;
        }

        // Los que entran y los que no, juntos por renglón: así se ve el archivo.
        var v = new System.Data.DataTable();
        v.Columns.Add("Fila", typeof(int));
        v.Columns.Add("Fecha", typeof(DateTime));
        v.Columns.Add("Descripcion", typeof(string));
        v.Columns.Add("Referencia", typeof(string));
        v.Columns.Add("Cargo", typeof(decimal));
        v.Columns.Add("Abono", typeof(decimal));
        v.Columns.Add("Resultado", typeof(string));
        foreach (var r in lectura.Renglones)
            v.Rows.Add(r.Fila, r.Fecha, r.Descripcion, r.Referencia, r.Cargo, r.Abono, "Entra");
        // A rejected row carries only its row number and motive, so its date and amounts get
        // DBNull and its text columns get empty strings.
        foreach (var rc in lectura.Rechazos)
            v.Rows.Add(rc.Fila, DBNull.Value, "", "", DBNull.Value, DBNull.Value,
                "No entra: " + rc.Motivo);
        // Sorting by Fila and copying the sorted view with ToTable puts accepted and rejected rows
        // in file order. For example, accepted rows 3 and 5 and rejected row 4 show as 3, 4, 5.
        v.DefaultView.Sort = "Fila";
        this._gridVista.DataSource = v.DefaultView.ToTable();
        // PopulateColumns rebuilds the columns from the new table, so captions and N2 formats have
        // to be set again after every read.
        this._vistaVista.PopulateColumns();
        foreach (DevExpress.XtraGrid.Columns.GridColumn c in this._vistaVista.Columns)
        {
            if (c.FieldName == "Descripcion")
                c.Caption = "Descripción";
            if (c.FieldName is "Cargo" or "Abono")
            {
                c.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                c.DisplayFormat.FormatString = "N2";
            }
        }
        this._vistaVista.BestFitColumns();

        // Totals add up accepted rows only, formatted for es-MX. For example, credits of 100 and
        // 250.5 print as 350.50.
        var cul = System.Globalization.CultureInfo.GetCultureInfo("es-MX");
        this._lblAvisos.Text =
            $"{lectura.Renglones.Count} movimiento(s) se pueden importar: entraron $ " +
            $"{lectura.Renglones.Sum(r => r.Abono).ToString("N2", cul)} " +
            $"y salieron $ {lectura.Renglones.Sum(r => r.Cargo).ToString("N2", cul)}." +
            (lectura.Rechazos.Count > 0
                ? $" {lectura.Rechazos.Count} renglón(es) no entran: su motivo va en «Resultado»."
                : "");
        this._lectura = lectura;
        this._formatoLeido = formato;
        // A file whose rows are all rejected still shows its preview, but Importar stays disabled.
        this._btnImportar.Enabled = lectura.Renglones.Count > 0;
    }

    private void BtnImportar_Click(object sender, EventArgs e)
    {
        if (this._lectura == null || this._formatoLeido == null)
            return;
        // Any change made after reading, such as a different date format, makes the two formats
        // differ. The user is then asked to read again instead of importing rows read under the
        // old layout.
        if (this.Formato() != this._formatoLeido)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                "El formato cambió después de leer: presione «Leer el archivo» otra vez.",
                this.Text, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // The permission check runs only after the stale-format check has passed.
        if (!ConciliacionUi.Permiso(this, "Importar el estado de cuenta"))
            return;
        try
        {
            // There is no finally block, so each exit path below restores the default cursor
            // itself.
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            ConciliacionBancariaService.GuardarFormato(_idCuenta, _formatoLeido);
            this.Resultado = ConciliacionBancariaService.Importar(_idCuenta, this._btnArchivo.Text, this._lectura);
        }
        catch (InvalidOperationException exc)
        {
            // InvalidOperationException is shown as information without logging; any other
            // exception is logged and shown as an error.
            this.Cursor = System.Windows.Forms.Cursors.Default;
            DevExpress.XtraEditors.XtraMessageBox.Show(this, exc.Message, this.Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        catch (Exception exc)
        {
            this.Cursor = System.Windows.Forms.Cursors.Default;
            IxriZo.Helpers.AppLogger.Error("[FrmImportarEstadoCuenta] " + exc.Message, exc);
            DevExpress.XtraEditors.XtraMessageBox.Show(this,
                "No se pudo importar; no entró ningún renglón.\n\n" + exc.Message, this.Text,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }
        this.Cursor = System.Windows.Forms.Cursors.Default;
        // The repeated and unreadable counts are added to the message only when they are above
        // zero.
        DevExpress.XtraEditors.XtraMessageBox.Show(this,
            $"Entraron {this.Resultado.Nuevos} renglón(es) nuevos."
            + (this.Resultado.Repetidos > 0 ? $" {this.Resultado.Repetidos} ya estaban y no se repitieron." : "")
            + (this.Resultado.Rechazados > 0 ? $" {this.Resultado.Rechazados} no se pudieron leer." : ""),
            this.Text, System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Information);
        // DialogResult OK tells the caller that Resultado holds the saved import.
        this.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.Close();
    }

}
