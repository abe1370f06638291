using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Cobranza;
using IxriZo.Core.Compras;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Compras;

/// <summary>
/// El par "Moneda" + "Tipo de cambio" de un documento de entrada de compra.
///
/// La moneda arranca en "MXN". En otra moneda se propone el tipo de cambio del catálogo a la
/// fecha del documento, y se puede escribir el de la factura del proveedor.
/// </summary>
internal sealed class MonedaCompraUi
{
    private readonly Func<DateTime> _fecha;

    public LabelControl RotuloMoneda { get; }
    public ComboBoxEdit Moneda { get; }
    public LabelControl RotuloTipoCambio { get; }
    public TextEdit TipoCambio { get; }
    public event EventHandler? Cambio;

    /// <param name="fecha">Fecha del documento con la que se busca en el catalogo de tipos de cambio.</param>
    public MonedaCompraUi(
        Func<DateTime> fecha,
        Padding margenRotulo,
        Padding margenCampo)
        : this(
            fecha,
            new LabelControl { Text = "Moneda:", AutoSizeMode = LabelAutoSizeMode.None, Margin = margenRotulo },
            new ComboBoxEdit { Width = 150, Margin = margenCampo },
            new LabelControl { Text = "Tipo de cambio:", AutoSizeMode = LabelAutoSizeMode.None, Margin = margenRotulo },
            new TextEdit { Width = 90, Margin = margenCampo })
    {
    }

    /// <param name="rotuloMoneda">Puede ser null cuando el formulario no usa rótulo propio.</param>
    public MonedaCompraUi(
        Func<DateTime> fecha,
        LabelControl? rotuloMoneda,
        ComboBoxEdit moneda,
        LabelControl? rotuloTipoCambio,
        TextEdit tipoCambio)
    {
        _fecha = fecha;
        // The null-forgiving operator lets a null label through; Controles checks for null before
        // adding it.
        RotuloMoneda = rotuloMoneda!;
        Moneda = moneda;
        RotuloTipoCambio = rotuloTipoCambio!;
        TipoCambio = tipoCambio;

        // Editable, por si el proveedor factura en una moneda que no está en la lista.
        Moneda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
        Moneda.Properties.Items.Clear();
        Moneda.Properties.Items.Add("MXN");
        Moneda.Text = "MXN";

        Moneda.ToolTip =
            "La moneda en que viene la FACTURA del proveedor. En otra moneda, los costos se " +
            "capturan como vienen en la factura y al guardar se llevan a pesos al tipo de " +
            "cambio de al lado: el costo y la deuda quedan en pesos a ese tipo de cambio, y " +
            "la deuda también en su moneda.\n\nEl flete, los gastos y los impuestos de " +
            "importación van en PESOS.";

        // La lista se llena al desplegar por primera vez.
        Moneda.QueryPopUp += (_, __) => CargarLista();

        Moneda.EditValueChanged += (_, __) => AlCambiarMoneda();
        // It starts disabled because the combo starts on MXN, and AlCambiarMoneda enables it only
        // for a foreign three-letter code.
        TipoCambio.Enabled = false;   // en pesos no existe, no se teclea

        TipoCambio.Properties.NullValuePromptShowForEmptyValue = true;

        // Changes made in code while _cargando is set are not reported here; AlCambiarMoneda
        // raises Cambio once, in its finally block.
        TipoCambio.EditValueChanged += (_, __) => { if (!_cargando) Cambio?.Invoke(this, EventArgs.Empty); };
    }

    private bool _listaCargada;
    private bool _cargando;

    /// <summary>
    /// Carga la moneda y el tipo de cambio de un documento guardado. En otra moneda el combo
    /// queda deshabilitado; el tipo de cambio siempre queda de solo lectura.
    /// </summary>
    public void FijarDelDocumento(string? moneda, decimal tipoCambio)
    {
        // Setting Moneda.Text fires AlCambiarMoneda, which would look up the catalog rate and
        // overwrite the saved rate; the flag and the later lines set it back.
        _cargando = true;
        try
        {
            bool extranjera = !MonedaProveedor.EsPesos(moneda);
            Moneda.Text = MonedaProveedor.Normalizar(moneda);
            Moneda.Enabled = !extranjera;
            // Six optional decimals show a saved rate such as 17.2500 as "17.25" in the user's
            // number format.
            TipoCambio.Text = extranjera ? tipoCambio.ToString("0.######", CultureInfo.CurrentCulture) : string.Empty;
            TipoCambio.Enabled = false;
            // A saved document has no catalog suggestion, so Resolver works only from the rate on
            // screen.
            _delCatalogo = null;
        }
        finally
        {
            _cargando = false;
        }
    }

    /// <summary>
    /// Los controles del bloque, en orden; los rótulos que falten se omiten.
    /// </summary>
    public Control[] Controles
    {
        get
        {
            var lista = new List<Control>();
            if (RotuloMoneda != null) lista.Add(RotuloMoneda);
            lista.Add(Moneda);
            if (RotuloTipoCambio != null) lista.Add(RotuloTipoCambio);
            lista.Add(TipoCambio);
            return lista.ToArray();
        }
    }

    /// <summary>Moneda elegida, sin el " — Descripción" del combo.</summary>
    public string MonedaElegida
    {
        get
        {
            var t = (Moneda.Text ?? "").Trim();
            // Combo entries read like "USD — Description"; only the text before the first space is
            // kept, so a code typed with no space is taken whole.
            int sep = t.IndexOf(' ');                 // "MXN — Moneda Nacional"
            return MonedaProveedor.Normalizar(sep > 0 ? t.Substring(0, sep) : t);
        }
    }

    public bool EsPesos => MonedaProveedor.EsPesos(MonedaElegida);

    /// <summary>Tipo de cambio escrito en el campo, o null si está vacío o no es un número.</summary>
    public decimal? TipoCambioEnPantalla
    {
        get
        {
            var t = (TipoCambio.Text ?? "").Trim();
            if (t.Length == 0) return null;
            // The invariant culture is tried second so "17.25" is still accepted where the local
            // decimal separator is a comma.
            return decimal.TryParse(t, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var v)
                || decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out v)
                   ? v : null;
        }
    }

    /// <summary>
    /// Resuelve el tipo de cambio con la moneda elegida, lo que hay en pantalla y el del catálogo.
    /// </summary>
    public MonedaProveedor.TipoCambioCompra Resolver()
        => MonedaProveedor.ResolverPantalla(MonedaElegida, TipoCambioEnPantalla, _delCatalogo);

    public decimal? Factor
    {
        get
        {
            var r = Resolver();
            // The null check runs before Resuelto is read, so Factor returns null rather than
            // throwing if Resolver returns null.
            return r != null && r.Resuelto ? r.TipoCambio : null;
        }
    }

    /// <summary>
    /// Sin tipo de cambio resuelto avisa el motivo, enfoca el campo pendiente y devuelve false.
    /// </summary>
    public bool Validar(IWin32Window owner)
    {
        var r = Resolver();
        if (r.Resuelto)
            return true;

        DevExpress.XtraEditors.XtraMessageBox.Show(owner,
            r.Falta + "\n\nNo se guardó la compra.",
            "Compra en otra moneda",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // Focus can fail while the form is not shown yet; failing to focus must not stop the false
        // result.
        try
        {
            (TipoCambio.Enabled ? (Control)TipoCambio : Moneda).Focus();
        }
        catch
        {
        }

        return false;
    }

    /// <summary>Estado inicial al cerrar el documento.</summary>
    public void Limpiar()
    {
        Moneda.Enabled = true;
        // The rate is cleared through AlCambiarMoneda, and only if the text really changes.
        Moneda.Text = "MXN";     // el tipo de cambio lo limpia EditValueChanged
    }

    /// <summary>Tipo de cambio del catálogo para la moneda y la fecha del documento.</summary>
    private decimal? _delCatalogo;

    /// <summary>
    /// En pesos limpia y deshabilita el tipo de cambio; en otra moneda propone el del catálogo.
    /// </summary>
    private void AlCambiarMoneda()
    {
        string moneda = MonedaElegida;
        _cargando = true;
        try
        {
            // The previous currency's catalog rate is cleared first, so it cannot be used for the
            // new one.
            _delCatalogo = null;

            // Text that is not a three-letter code, such as something half typed, is handled like
            // pesos: no lookup and no rate.
            if (MonedaProveedor.EsPesos(moneda) || moneda.Length != 3)
            {
                TipoCambio.Text = string.Empty;
                TipoCambio.Enabled = false;
                TipoCambio.Properties.NullValuePrompt = string.Empty;
                TipoCambio.ToolTip = string.Empty;
                return;
            }

            TipoCambio.Enabled = true;
            var dia = _fecha().Date;

            TipoCambioCatalogo.Vigente? vigente = null;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // The date has no time part, so the lookup is for the whole document day.
                vigente = TipoCambioCatalogo.A(cnn, null, moneda, dia);
            }
            catch (Exception ex)
            {
                // A failed read is treated like a missing catalog entry: the field stays empty and
                // the user types the invoice rate.
                AppLogger.Warn($"[MonedaCompraUi] no se pudo leer el tipo de cambio de {moneda}: {ex.Message}");
            }

            _delCatalogo = vigente?.Valor;
            TipoCambio.Text = vigente == null
                ? string.Empty
                : vigente.Valor.ToString("0.######", CultureInfo.CurrentCulture);
            TipoCambio.Properties.NullValuePrompt = "El de la factura";
            TipoCambio.ToolTip = vigente == null
                ? $"El catálogo de Tipos de cambio no tiene uno de {moneda} al {dia:dd/MM/yyyy}: " +
                  $"capture el de la factura del proveedor (pesos por 1 {moneda})."
                : $"Propuesto: el del catálogo de Tipos de cambio al {vigente.Fecha:dd/MM/yyyy}" +
                  (string.IsNullOrWhiteSpace(vigente.Fuente) ? "" : " (" + vigente.Fuente + ")") +
                  ". Si la factura del proveedor dice otro, escriba el suyo.";
        }
        finally
        {
            _cargando = false;
            // Cambio is raised even after the early return for pesos, so listeners also see the
            // switch back to MXN.
            Cambio?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Llena la lista al primer despliegue: las monedas con tipo de cambio registrado y, si la
    /// tabla <c>sat_monedas</c> existe, el resto de su catálogo, con su descripción.
    /// </summary>
    private void CargarLista()
    {
        if (_listaCargada) return;
        // The flag is set before the query, so a failed read is not tried again on the next
        // drop-down.
        _listaCargada = true;

        var monedasAlgunaVez = new List<string>();
        var catalogoSat = new List<(string clave, string descripcion)>();
        try
        {
            using var cnn = SqlConnectionFactory.OpenNew();

            // Toda moneda con tipo de cambio registrado.
            using (var cmd = new SqlCommand(
                @"
IF OBJECT_ID(N'dbo.TiposCambio','U') IS NOT NULL
    EXEC sp_executesql N'SELECT DISTINCT RTRIM(Moneda) FROM dbo.TiposCambio WHERE ValorCambio > 0 ORDER BY 1';",
                cnn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (!r.IsDBNull(0))
                        monedasAlgunaVez.Add(MonedaProveedor.Normalizar(r.GetString(0)));

            using (var cmd = new SqlCommand(
                @"
IF OBJECT_ID(N'dbo.sat_monedas','U') IS NOT NULL
    EXEC sp_executesql N'SELECT RTRIM(clave), ISNULL(RTRIM(descripcion), N'''') FROM dbo.sat_monedas ORDER BY clave';",
                cnn))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    if (!r.IsDBNull(0))
                        catalogoSat.Add((MonedaProveedor.Normalizar(r.GetString(0)), r.GetString(1)));
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[MonedaCompraUi] no se pudo leer la lista de monedas: {ex.Message}");
        }

        var nombre = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (clave, desc) in catalogoSat)
            if (!nombre.ContainsKey(clave))
                nombre[clave] = desc;

        string Itemizar(string t) =>
            !nombre.TryGetValue(t, out var desc) || string.IsNullOrWhiteSpace(desc)
                ? t
                : t + " — " + desc;

        var anterior = Moneda.Text;
        Moneda.Properties.Items.BeginUpdate();
        try
        {
            Moneda.Properties.Items.Clear();

            // Orden: MXN, luego las monedas con tipo de cambio registrado y al final el resto
            // del catálogo.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "MXN" };
            Moneda.Properties.Items.Add(Itemizar("MXN"));

            foreach (var t in monedasAlgunaVez)
            {
                // Solo claves de tres letras, sin repetir.
                if (t.Length != 3 || !vistos.Add(t)) continue;
                Moneda.Properties.Items.Add(Itemizar(t));
            }

            foreach (var (clave, _) in catalogoSat)
            {
                // XXX no se ofrece.
                if (clave.Length != 3 || clave == "XXX" || !vistos.Add(clave)) continue;
                Moneda.Properties.Items.Add(Itemizar(clave));
            }
        }
        finally
        {
            Moneda.Properties.Items.EndUpdate();
        }

        // Se conserva el texto que tenía el combo antes de rehacer la lista.
        if (Moneda.Text != anterior)
            Moneda.Text = anterior;
    }
}
