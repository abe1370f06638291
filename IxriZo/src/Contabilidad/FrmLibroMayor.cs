using System.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using IxriZo.Core.Contabilidad;
using IxriZo.Diagnostico;

namespace IxriZo.Contabilidad;

/// <summary>Reporte del libro mayor y auxiliares.</summary>
public sealed partial class FrmLibroMayor : FrmReporteContableBase
{
    /// <summary>
    /// Cuenta y periodo pedidos desde otra pantalla: se aplican al mostrarse, con la lista de cuentas
    /// ya cargada. Cuenta y periodo viajan juntos.
    /// </summary>
    private (string cuenta, int ejercicio, DateTime desde, DateTime hasta, int? idRazonSocial)? _pedido;

    /// <summary>El saldo inicial de la última consulta, para el resumen.</summary>
    private decimal _saldoInicial;

    /// <summary>La cuenta de la última consulta, para el resumen.</summary>
    private string _cuentaConsultada = "";

    public FrmLibroMayor()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Deja pedidos la cuenta y el periodo que se consultarán al mostrarse la pantalla.
    /// </summary>
    public void Preparar(string cuenta, int ejercicio, DateTime desde, DateTime hasta,
        int? idRazonSocial) => _pedido = (cuenta, ejercicio, desde, hasta, idRazonSocial);

    /// <summary>
    /// Las cuentas se cargan en el evento Load, antes de que OnShown aplique la cuenta pedida.
    /// </summary>
    private void FrmLibroMayor_Load(object? sender, EventArgs e) => CargarCuentas();

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_pedido is not { } p)
            return;
        // Cleared before use, so the request applies only on the first show and is not repeated.
        _pedido = null;

        // Filters are set before the account and the query, so the query uses the requested period
        // and company.
        FijarFiltros(p.ejercicio, p.desde, p.hasta, p.idRazonSocial);

        _cuenta.EditValue = p.cuenta;

        // Si la cuenta no quedó asignada (no está en la lista), se avisa en vez de consultar otra.
        if (_cuenta.EditValue?.ToString() != p.cuenta || _cuenta.Text.Length == 0)
        {
            Estado.Text = $"La cuenta {p.cuenta} no está entre las que llevan movimientos " +
                "(puede estar dada de baja): elíjala en la lista o revísela en Catálogo de cuentas.";
            return;
        }

        EjecutarConsulta();
    }

    /// <summary>
    /// Llena la lista con las cuentas afectables del catálogo, con su código y su nombre.
    /// </summary>
    private void CargarCuentas()
    {
        try
        {
            ArbolCuentas arbol = ContabilidadService.LeerArbol(true);
            DataTable t = new();
            t.Columns.Add("Codigo", typeof(string));
            // La cuenta en la lista: código primero.
            t.Columns.Add("Etiqueta", typeof(string));
            foreach (CuentaEnArbol c in arbol.Afectables)
                t.Rows.Add(c.Codigo, $"{c.Codigo} — {c.Nombre}");

            _cuenta.Properties.DataSource = t;
        }
        catch (Exception ex)
        {
            // Sin catálogo no hay cuenta que elegir: se registra el error y se avisa con su folio.
            _cuenta.Properties.DataSource = null;
            string folio = ErroresUi.Registrar("FrmLibroMayor.CargarCuentas", ex);
            Estado.Text = "No se pudo leer el catálogo de cuentas, así que no hay cuenta que elegir " +
                $"(folio {folio}). Cierre y vuelva a abrir esta ventana.";
        }
    }

    protected override DataTable Consultar(int ejercicio, DateTime desde, DateTime hasta)
    {
        string cuenta = _cuenta.EditValue?.ToString() ?? "";
        if (cuenta.Length == 0)
        {
            XtraMessageBox.Show(this, "Elija la cuenta cuyo auxiliar desea ver.",
                TituloReporte, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The empty table makes ResumenDe show "Elija una cuenta." when no account was queried
            // before.
            return new();
        }

        decimal saldo = ContabilidadService.SaldoAlInicio(cuenta, ejercicio, desde,
            RazonSocialElegida);
        // Saved only after the opening balance is read, so the summary always matches the last
        // account queried.
        _saldoInicial = saldo;
        _cuentaConsultada = cuenta;
        return ContabilidadService.Auxiliar(cuenta, desde, hasta, saldo, RazonSocialElegida);
    }

    /// <summary>La cuenta, el saldo inicial, los cargos, los abonos y el saldo final.</summary>
    protected override string ResumenDe(DataTable dt)
    {
        if (dt.Rows.Count == 0)
        {
            // With no rows the closing balance equals the opening one, so only the opening balance
            // is reported.
            return _cuentaConsultada.Length != 0
                ? $"La cuenta {_cuentaConsultada} no tuvo movimientos en el periodo. " +
                  $"Saldo inicial: {_saldoInicial:N2}."
                : "Elija una cuenta.";
        }

        // The closing balance is the Saldo of the last row, which assumes the ledger comes in
        // order and carries the running balance.
        decimal cierre = Convert.ToDecimal(dt.Rows[dt.Rows.Count - 1]["Saldo"]);
        decimal cargos = dt.AsEnumerable().Sum(r => Convert.ToDecimal(r["Cargo"]));
        decimal abonos = dt.AsEnumerable().Sum(r => Convert.ToDecimal(r["Abono"]));
        return $"{_cuentaConsultada}  ·  saldo inicial {_saldoInicial:N2}  ·  cargos {cargos:N2}  ·  " +
               $"abonos {abonos:N2}  ·  saldo final {cierre:N2}  ({dt.Rows.Count} movimiento(s))";
    }
}
