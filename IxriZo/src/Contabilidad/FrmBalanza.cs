using System.Data;
using IxriZo.Core.Contabilidad;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad;

/// <summary>
/// Balanza de comprobación. Lee las pólizas propias (<see cref="ContabilidadService.ArmarBalanza"/>) y la
/// pinta, en cuentas de detalle o agrupada a un nivel del catálogo; el doble clic en una cuenta de detalle
/// abre su libro mayor.
/// </summary>
public sealed class FrmBalanza : FrmReporteContableBase
{ /// <summary>
  /// Niveles de agrupación ofrecidos en el combo, además de las cuentas de detalle.
  /// </summary>
    private const int NivelesOfrecidos = 3;

    /// <summary>Última balanza pintada, para el resumen.</summary>
    private Balanza _ultima;
    /// <summary>
    /// Level used by the last query, not the combo's current one; double-click and the summary must
    /// match what is on screen even after the combo changes.
    /// </summary>
    private int _nivelConsultado;
    private int _problemasCatalogo;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.FlowLayoutPanel _piezaNivel;
    private DevExpress.XtraEditors.LabelControl _lblNivel;
    private DevExpress.XtraEditors.ComboBoxEdit _nivel;

    public FrmBalanza()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Combo cerrado: el índice 0 son las cuentas de detalle y cada índice siguiente es su nivel.
        _nivel.Properties.Items.Add("Cuentas de detalle");
        // Index n of the combo is level n, so NivelElegido can use SelectedIndex directly as the
        // level.
        for (int n = 1; n <= NivelesOfrecidos; n++)
            _nivel.Properties.Items.Add(n switch
            {
                1 => "Nivel 1 (cuentas de mayor)",
                2 => "Nivel 2 (subcuentas)",
                _ => $"Nivel {n}"
            });
        _nivel.SelectedIndex = 0;
        GridDobleClic.Propio(Vista);
        Vista.DoubleClick += Vista_DoubleClick;
    }

    private void Vista_DoubleClick(object sender, EventArgs e)
    {
        // Se usa el renglón que está bajo el puntero, no el que tiene el foco.
        var hi = Vista.CalcHitInfo(Vista.GridControl.PointToClient(Control.MousePosition));
        // Negative handles are group or special rows, which carry no account.
        if (hi.InRow && hi.RowHandle >= 0) AbrirAuxiliar(hi.RowHandle);
    }

    /// <summary>
    /// Abre el auxiliar —Libro mayor— de la cuenta del renglón, sobre el periodo que se está viendo. No en
    /// los niveles agrupadores: sus saldos están integrados de su detalle y el auxiliar los pintaría en
    /// cero. El método queda aparte del evento para poder probarlo.
    /// </summary>
    internal FrmLibroMayor AbrirAuxiliar(int rowHandle)
    {
        var cuenta = Vista.GetRowCellValue(rowHandle, "Cuenta")?.ToString() ?? "";
        // Rows without an account open nothing and return null.
        if (cuenta.Length == 0) return null;
        // Grouping levels are rejected because their balances are rolled up from detail accounts
        // and the ledger would show them as zero.
        if (_nivelConsultado > 0)
        {
            Estado.Text = $"{cuenta} es una cuenta de mayor: sus movimientos están en sus subcuentas. Consulte la balanza en «Cuentas de detalle» y haga doble clic en la subcuenta.";
            return null;
        }
        var libro = new FrmLibroMayor();
        libro.Preparar(cuenta, EjercicioConsultado, DesdeConsultado, HastaConsultado, RazonSocialElegida);
        // Inside an MDI shell the ledger becomes a sibling child; otherwise it is owned by this
        // form so it stays on top of it.
        if (MdiParent is not null)
        {
            libro.MdiParent = MdiParent;
            libro.Show();
        }
        else libro.Show(this);
        return libro;
    }

    /// <summary>
    /// Clamped to 0 so an unselected combo (-1) means detail accounts.
    /// </summary>
    private int NivelElegido => Math.Max(0, _nivel.SelectedIndex);

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        // CierreEnBalanza.Incluir: la balanza a la fecha es un corte puro, con los movimientos de cierre.
        var balanza = ContabilidadService.ArmarBalanza(ejercicio, desde, hasta, CierreEnBalanza.Incluir,
            RazonSocialElegida);
        _nivelConsultado = NivelElegido;
        // Reset on every query so a detail-level query never shows a previous grouping's catalogue
        // warnings.
        _problemasCatalogo = 0;
        if (_nivelConsultado > 0 && balanza.Emite)
        {
            // Una balanza que no se emite no se agrupa: sigue mostrándose vacía con su motivo.
            var arbol = ContabilidadService.LeerArbol(false);
            _problemasCatalogo = arbol.Problemas.Count;
            // ANivel replaces the balance, so _ultima and the summary describe the grouped rows,
            // not the detail.
            balanza = BalanzaCalculo.ANivel(balanza, arbol, _nivelConsultado);
        }
        _ultima = balanza;
        var dt = new DataTable();
        dt.Columns.Add("Cuenta", typeof(string));
        dt.Columns.Add("Nombre", typeof(string));
        dt.Columns.Add("Naturaleza", typeof(string));
        dt.Columns.Add("SaldoInicial", typeof(decimal));
        dt.Columns.Add("Debe", typeof(decimal));
        dt.Columns.Add("Haber", typeof(decimal));
        dt.Columns.Add("SaldoFinal", typeof(decimal));
        foreach (var r in balanza.Renglones)
            dt.Rows.Add(r.Cuenta, r.Nombre, r.Naturaleza == NaturalezaCuenta.Deudora ? "Deudora" : "Acreedora",
                        r.SaldoInicial, r.Debe, r.Haber, r.SaldoFinal);
        return dt;
    }

    protected override string ResumenDe(DataTable dt)
    {
        if (_ultima is null) return base.ResumenDe(dt);
        // Example: 12 rows at level 2 with 3 discards reads "12 cuenta(s) a nivel 2." followed by
        // the diagnostic and "3 movimiento(s) fuera del catálogo."
        return $"{dt.Rows.Count} cuenta(s)" +
               (_nivelConsultado > 0 ? $" a nivel {_nivelConsultado}" : "") + ".  " +
               BalanzaCalculo.Diagnostico(_ultima) +
               (_ultima.Descartes.Count > 0 ? $"  ·  {_ultima.Descartes.Count} movimiento(s) fuera del catálogo." : "") +
               (_problemasCatalogo > 0 ? $"  ·  El catálogo tiene {_problemasCatalogo} observación(es): revíselas en Catálogo de cuentas." : "");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
            _piezaNivel = new System.Windows.Forms.FlowLayoutPanel();
            _lblNivel = new DevExpress.XtraEditors.LabelControl();
            _nivel = new DevExpress.XtraEditors.ComboBoxEdit();
            Banda.SuspendLayout();
            _piezaNivel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_nivel.Properties).BeginInit();
            SuspendLayout();
            //
            // Banda
            //
            Banda.Controls.Add(_piezaNivel);
            //
            // _piezaNivel
            //
            _piezaNivel.AutoSize = true;
            _piezaNivel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaNivel.Controls.Add(_lblNivel);
            _piezaNivel.Controls.Add(_nivel);
            _piezaNivel.Location = new System.Drawing.Point(744, 6);
            _piezaNivel.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
            _piezaNivel.Name = "_piezaNivel";
            _piezaNivel.Size = new System.Drawing.Size(250, 25);
            _piezaNivel.TabIndex = 6;
            _piezaNivel.WrapContents = false;
            //
            // _lblNivel
            //
            _lblNivel.Location = new System.Drawing.Point(0, 5);
            _lblNivel.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
            _lblNivel.Name = "_lblNivel";
            _lblNivel.Size = new System.Drawing.Size(30, 15);
            _lblNivel.TabIndex = 0;
            _lblNivel.Text = "Nivel:";
            //
            // _nivel
            //
            _nivel.Location = new System.Drawing.Point(36, 2);
            _nivel.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            _nivel.Name = "_nivel";
            _nivel.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _nivel.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _nivel.Size = new System.Drawing.Size(214, 20);
            _nivel.TabIndex = 1;
            //
            // FrmBalanza
            //
            ClientSize = new System.Drawing.Size(980, 600);
            Name = "FrmBalanza";
            Text = "Balanza de comprobación";
            Banda.ResumeLayout(false);
            Banda.PerformLayout();
            _piezaNivel.ResumeLayout(false);
            _piezaNivel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_nivel.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
}
