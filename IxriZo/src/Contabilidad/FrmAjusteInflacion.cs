using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Reportes;

namespace IxriZo.Contabilidad;

// Ajuste anual por inflación.
//
// No escribe en el libro contable. La tabla muestra, por cuenta, lo que propone el código
// agrupador y por qué, la clase marcada en la cuenta, la clase con la que entra y el saldo promedio.
//
// "Aplicar a la cuenta" guarda la decisión en la cuenta y deja la bitácora.
public partial class FrmAjusteInflacion : XtraForm
{
    private const string Titulo = "Ajuste anual por inflación";

    private static readonly System.Globalization.CultureInfo Mx =
        System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    // Qué hizo el contador con una cuenta, en el orden del combo.
    private static readonly string[] Clases = ["Lo que diga el código agrupador", "Crédito", "Deuda", "No entra"];

    private AjusteInflacionPreparado? _ajuste;
    /// <summary>
    /// Starts true so the default values set in ConfigurarUi and in Load do not run the filter
    /// handler and wipe the screen before anything has been calculated.
    /// </summary>
    private bool _cargando = true;

    public FrmAjusteInflacion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        for (int m = 1; m <= 12; m++)
            cmbInicio.Properties.Items.Add(Mayus(Mx.DateTimeFormat.GetMonthName(m)));
        cmbInicio.SelectedIndex = 0;

        foreach (string clase in Clases)
            cmbClase.Properties.Items.Add(clase);
        cmbClase.SelectedIndex = 0;
    }

    /// <summary>
    /// Capitalizes only the first letter, using Mexican rules, so "enero" becomes "Enero". An empty
    /// string comes back unchanged.
    /// </summary>
    private static string Mayus(string s)
        => s.Length == 0 ? s : char.ToUpper(s[0], Mx) + s[1..];

    private void FrmAjusteInflacion_Load(object? sender, EventArgs e)
    {
        GridViewHelper.AplicarTodasMejoras(viewCuentas);

        // Defaults to the previous year, since the adjustment is worked out for a year that has
        // already ended.
        spnEjercicio.EditValue = (decimal)(HorarioSistema.Ahora().Year - 1);

        SelectorRazonSocial.Cargar(lkpRazon, flpRazon);
        // Cleared only after the year and the company list are filled in. From here on, any change
        // to a filter discards the calculation shown.
        _cargando = false;

        // Si falta la migración, la ventana explica qué pasó y qué se hace; si la base no
        // responde, el folio queda para el soporte.
        try
        {
            // Checks the schema before the user can press Calcular. If it is not available, the
            // button stays disabled and the label says why.
            var sonda = CalculoAnualIsrService.SondearEsquema();
            if (!sonda.Disponible)
            {
                lblResumen.Text = sonda.Estado == EstadoEsquema.SinRespuesta
                    ? $"No se pudo leer la base (folio {ErroresUi.Registrar("FrmAjusteInflacion.Load", sonda.Error ?? new InvalidOperationException("Sin respuesta de la base."))}). Cierre la ventana y vuelva a intentarlo."
                    : SondaEsquema.Texto(sonda, "Esta base todavía no tiene el ajuste anual por inflación (falta la migración V697). Corra Verificar/Reparar tablas.");
                btnCalcular.Enabled = false;
            }
        }
        catch (Exception ex)
        {
            string folio = ErroresUi.Registrar("FrmAjusteInflacion.Load", ex);
            lblResumen.Text = $"No se pudo leer la base (folio {folio}). Cierre la ventana y vuelva a intentarlo.";
            btnCalcular.Enabled = false;
        }
    }

    // -----------------------------------------------------------------
    // Filtros
    // -----------------------------------------------------------------

    private int Ejercicio => Convert.ToInt32(spnEjercicio.EditValue ?? 0m);

    // El combo tiene los doce meses; el índice más uno es el mes de inicio.
    private int MesInicio => Math.Max(1, cmbInicio.SelectedIndex + 1);

    /// <summary>
    /// Runs for the company, the year and the starting month alike.
    /// </summary>
    private void Filtro_EditValueChanged(object? sender, EventArgs e)
    {
        if (_cargando) return;

        // Con otro filtro, el cálculo anterior y la tabla ya no son del ejercicio elegido.
        _ajuste = null;
        gridCuentas.DataSource = null;
        lblAvisos.Text = " ";
        btnAplicarClase.Enabled = false;
        lblResumen.Text = "Presione Calcular.";
    }

    private void btnCalcular_Click(object? sender, EventArgs e) => Calcular();

    private void Calcular(string? enfocarCuenta = null)
    {
        if (!SelectorRazonSocial.Permite(lkpRazon, this, Titulo)) return;

        int? razon = PagosProvisionalesService.ResolverRazonSocial(
            SelectorRazonSocial.Elegida(lkpRazon)).id;
        // Null when no company has been set up, so there is nothing to calculate for.
        if (razon == null)
        {
            XtraMessageBox.Show(this,
                "No hay ninguna razón social dada de alta. Dé de alta la de la empresa en "
                + "Contabilidad → Razones sociales.",
                Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            Cursor = Cursors.WaitCursor;
            _ajuste = CalculoAnualIsrService.PrepararAjuste(razon.Value, Ejercicio, MesInicio);
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAjusteInflacion.Calcular",
                "No se pudo calcular el ajuste anual por inflación.", ex);
            return;
        }
        finally { Cursor = Cursors.Default; }

        // The column names are also the field names used by Etiquetar and by the "Cuenta" lookups
        // below. Renaming one means renaming it there too.
        var tabla = new DataTable();
        tabla.Columns.Add("Cuenta", typeof(string));
        tabla.Columns.Add("Nombre", typeof(string));
        tabla.Columns.Add("Agrupador", typeof(string));
        tabla.Columns.Add("Propuesta", typeof(string));       // lo que diría el agrupador
        tabla.Columns.Add("Motivo", typeof(string));          // por qué la propuesta es esa
        tabla.Columns.Add("Marcada", typeof(string));         // después de la decisión del contador
        tabla.Columns.Add("Clase", typeof(string));           // con la que entra de verdad
        tabla.Columns.Add("Promedio", typeof(decimal));

        foreach (CuentaAjusteVista c in _ajuste.Cuentas)
        {
            tabla.Rows.Add(
                c.Cuenta,
                c.Nombre,
                c.Agrupador ?? "",
                AjusteAnualInflacion.Texto(c.Propuesta),
                c.MotivoPropuesta,
                c.Casilla == null ? "" : AjusteAnualInflacion.Texto(c.Casilla.Value),
                AjusteAnualInflacion.Texto(c.Clase),
                c.Promedio);
        }

        gridCuentas.DataSource = tabla;
        Etiquetar("Cuenta", "Cuenta");
        Etiquetar("Nombre", "Nombre");
        Etiquetar("Agrupador", "Código agrupador");
        Etiquetar("Propuesta", "Propone el agrupador");
        Etiquetar("Motivo", "Por qué");
        Etiquetar("Marcada", "Marcada en la cuenta");
        Etiquetar("Clase", "Entra como");
        Etiquetar("Promedio", "Saldo promedio");

        // Run after DataSource is set, because the grid only creates its columns from the table at
        // that point.
        GridViewHelper.AplicarFormatoPorNaturaleza(viewCuentas);
        viewCuentas.BestFitColumns();

        if (enfocarCuenta != null)
        {
            for (int i = 0; i < viewCuentas.DataRowCount; i++)
            {
                // Compared as text because the column holds the account as a string. The loop
                // stops at the first match.
                if (Convert.ToString(viewCuentas.GetRowCellValue(i, "Cuenta")) == enfocarCuenta)
                {
                    viewCuentas.FocusedRowHandle = i;
                    break;
                }
            }
        }

        lblResumen.Text = _ajuste.Resultado == null
            ? _ajuste.Rechazo ?? ""
            : $"{_ajuste.RazonSocial} · {Ejercicio}: " + AjusteAnualInflacion.Resumen(_ajuste.Resultado);

        // INPC inicial y final: con ellos el contador puede reconstruir el número del ajuste.
        var r = _ajuste.Resultado;
        // The property pattern also covers a null Resultado, which occurs when the calculation was
        // rejected.
        if (r is { EsValido: true })
            lblResumen.Text += $"\nINPC final {r.InpcFinal?.ToString("0.000", CultureInfo.InvariantCulture)} entre inicial {r.InpcInicial?.ToString("0.000", CultureInfo.InvariantCulture)}; {r.Meses} meses. No va al libro: entra como partida del cálculo anual.";

        // Distinct drops repeated warnings. A single space instead of empty text keeps the label's
        // height.
        lblAvisos.Text = _ajuste.Avisos.Count == 0
            ? " "
            : "• " + string.Join("\n• ", _ajuste.Avisos.Distinct());

        // With no rows, FocusedRowHandle is negative, so the button stays off until there is an
        // account to apply to.
        btnAplicarClase.Enabled = viewCuentas.FocusedRowHandle >= 0 && _ajuste.Cuentas.Count > 0;
    }

    /// <summary>
    /// A field that is not in the view is skipped rather than failing.
    /// </summary>
    private void Etiquetar(string campo, string titulo)
    {
        GridColumn? columna = viewCuentas.Columns[campo];
        if (columna != null) columna.Caption = titulo;
    }

    private void viewCuentas_FocusedRowChanged(object? sender, FocusedRowChangedEventArgs e)
        => btnAplicarClase.Enabled = _ajuste != null && viewCuentas.FocusedRowHandle >= 0;

    // Guarda en la cuenta elegida la clase del combo, con el motivo que dé el contador.
    private void btnAplicarClase_Click(object? sender, EventArgs e)
    {
        if (viewCuentas.FocusedRowHandle < 0) return;

        string cuenta = Convert.ToString(viewCuentas.GetFocusedRowCellValue("Cuenta")) ?? "";
        if (cuenta.Length == 0) return;

        // The indexes must follow the order of Clases. Index 0, or -1 when nothing is picked,
        // gives null, which hands the account back to the grouping code.
        ClaseAjusteInflacion? clase = cmbClase.SelectedIndex switch
        {
            1 => ClaseAjusteInflacion.Credito,
            2 => ClaseAjusteInflacion.Deuda,
            3 => ClaseAjusteInflacion.Fuera,
            _ => null,   // volver a lo que diga el código agrupador
        };

        string? motivo = XtraInputBox.Show(this,
            $"La cuenta {cuenta} quedará como «{Clases[Math.Max(0, cmbClase.SelectedIndex)]}» en el ajuste de este y de los demás ejercicios. " +
            "¿Por qué? (queda en la bitácora de la cuenta)",
            Titulo, "");

        // A cancelled or blank reason saves nothing. Every change of class needs a logged reason.
        if (string.IsNullOrWhiteSpace(motivo)) return;

        try
        {
            // The class is stored on the account, not on this year, so it affects the adjustment
            // of every tax year.
            CalculoAnualIsrService.GuardarCasilla(cuenta, clase, motivo);
        }
        catch (InvalidOperationException ex)
        {
            // El mensaje del rechazo ya viene completo.
            XtraMessageBox.Show(this, ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        catch (Exception ex)
        {
            ErroresUi.Mostrar(this, "FrmAjusteInflacion.AplicarClase",
                "No se pudo guardar la clase de la cuenta.", ex);
            return;
        }

        // Se recalcula al momento y se enfoca la cuenta: el contador ve el cambio donde lo tocó.
        Calcular(cuenta);
    }

    private void btnCerrar_Click(object? sender, EventArgs e) => Close();
}
