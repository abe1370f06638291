using IxriZo.Core.Impresion;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Impresion;

/// <summary>
/// Ventana que pregunta en qué impresora, y con qué papel, se quiere sacar un documento.
///
/// <para>
/// Cuando el documento se puede sacar en más de un papel, se eligen las dos cosas a la vez: el papel y en qué
/// impresora sale. Si solo hay uno, se elige solo la impresora.
/// </para>
/// <para>
/// Por defecto quedan ya marcados lo que el documento sacaría sin que se le pregunte: el papel inicial y la impresora
/// de la configuración de ese papel (o la predeterminada de Windows). La elección siempre es solo para esta impresión.
/// </para>
/// </summary>
public partial class FrmPreguntaImpresion : DevExpress.XtraEditors.XtraForm
{
    /// <summary>Los papeles entre los que se puede elegir, o <c>null</c> si el documento solo tiene uno.</summary>
    private IReadOnlyList<TipoFormatoImpresion> _papeles;

    /// <summary>El papel con el que está configurado el documento: va marcado aunque no sea el seleccionado.</summary>
    private TipoFormatoImpresion _configurado;

    /// <summary>El papel elegido.</summary>
    private TipoFormatoImpresion _papel;

    /// <summary>
    /// La impresora y las copias que el documento, en ese papel, sacaría sin que se le pregunte.
    /// </summary>
    private Func<TipoFormatoImpresion, ImpresoraResuelta> _resolver;

    /// <summary>
    /// True while PonerImpresoraDelPapel sets the combo itself. cmbImpresora_SelectedIndexChanged
    /// reads it and skips its "chosen for this printing" text, so the suggestion and its reason
    /// stay on screen. It is reset in a finally, so a throw cannot leave it set and silence later
    /// user changes.
    /// </summary>
    private bool _poniendo;

    /// <summary>El nombre del documento, para el título de la ventana.</summary>
    private string _documento = string.Empty;

    public FrmPreguntaImpresion()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    /// <summary>El papel con el que se va a imprimir.</summary>
    public TipoFormatoImpresion PapelElegido => _papel;

    /// <summary>
    /// La impresora elegida, o <c>null</c> si sale por la predeterminada de Windows.
    /// </summary>
    public string ImpresoraElegida => (cmbImpresora.SelectedItem as OpcionImpresora)?.Nombre;

    /// <summary>
    /// Deja lista la ventana: el documento, los papeles posibles, el configurado, el que arranca marcado y cómo se
    /// resuelve la impresora de cada papel.
    /// </summary>
    public void Preparar(string documento, IReadOnlyList<TipoFormatoImpresion> papeles,
        TipoFormatoImpresion configurado, TipoFormatoImpresion inicial,
        Func<TipoFormatoImpresion, ImpresoraResuelta> resolver)
    {
        _documento = documento ?? string.Empty;
        // A list of zero or one papers becomes null, and null is what hides the paper buttons and
        // asks only for the printer. For example, a two-item list shows two buttons; a one-item
        // list shows none.
        _papeles = papeles != null && papeles.Count > 1 ? papeles : null;
        _configurado = configurado;
        // The starting paper need not be the configured one. Both are kept, so the configured one
        // stays labelled and bold while another starts checked.
        _papel = inicial;
        _resolver = resolver;
    }

    private void ConfigurarUi()
    {
        lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblSalePor.Appearance.ForeColor = TemaTouch.TextoTenue;
    }

    private void FrmPreguntaImpresion_Load(object sender, EventArgs e)
    {
        Text = _documento.Length == 0 ? "Imprimir" : "Imprimir: " + _documento;
        lblTitulo.Text = (_papeles == null
                ? "¿En qué impresora sale «" + _documento + "»?"
                : "¿En qué papel y en qué impresora sale «" + _documento + "»?")
            + "\r\n" + "La elección es solo para esta impresión: no cambia la configuración.";
        // The order matters. The printers must be listed before PonerImpresoraDelPapel searches
        // them, and the buttons must exist before the height is measured.
        CargarImpresoras();
        CrearBotonesDePapel();
        PonerImpresoraDelPapel();
        AjustarAlto();
        ActiveControl = btnImprimir;
    }

    /// <summary>
    /// Las impresoras instaladas, precedidas por la opción de la predeterminada de Windows.
    /// </summary>
    private void CargarImpresoras()
    {
        cmbImpresora.Properties.Items.Clear();

        string predeterminada = string.Empty;
        try
        {
            // Reading the default printer can throw, for example when the print service is
            // unavailable. In that case the first option still appears, just without a name.
            predeterminada = new System.Drawing.Printing.PrinterSettings().PrinterName ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.Debug("[FrmPreguntaImpresion] predeterminada: " + ex.Message);
        }
        // The first item always has a null name, and ImpresoraElegida returns that null to mean
        // "print on the Windows default". Buscar depends on it sitting at index 0.
        cmbImpresora.Properties.Items.Add(new OpcionImpresora(null, predeterminada.Length > 0
            ? "(Predeterminada de Windows: " + predeterminada + ")"
            : "(Predeterminada de Windows)"));

        try
        {
            foreach (string nombre in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbImpresora.Properties.Items.Add(new OpcionImpresora(nombre, nombre));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[FrmPreguntaImpresion] no se pudo leer la lista de impresoras: " + ex.Message);
        }
    }

    /// <summary>Un botón con check por cada papel de <see cref="_papeles"/>, marcado el inicial.</summary>
    private void CrearBotonesDePapel()
    {
        flpPapeles.Controls.Clear();
        flpPapeles.Visible = _papeles != null;
        if (_papeles == null)
            return;

        // At least 200 logical pixels wide, even if the panel has not been laid out yet. Otherwise
        // the width fills the panel minus its padding and a small margin.
        int ancho = Math.Max(LogicalToDeviceUnits(200),
            tlpContenido.ClientSize.Width - tlpContenido.Padding.Horizontal - LogicalToDeviceUnits(8));
        foreach (var papel in _papeles)
        {
            // The lambda captures this local copy, so each button keeps the paper it was made for.
            var elegido = papel;
            var btn = new DevExpress.XtraEditors.CheckButton
            {
                Text = FormatoImpresion.Etiqueta(papel) + (papel == _configurado ? "   (configurado)" : string.Empty),
                GroupIndex = 1,
                Checked = papel == _papel,
                Width = ancho,
                Height = LogicalToDeviceUnits(48)
            };
            if (papel == _configurado)
                btn.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            btn.CheckedChanged += (_, _) =>
            {
                // Only the button that becomes checked changes the paper, so each click runs
                // PonerImpresoraDelPapel once.
                if (!btn.Checked)
                    return;
                _papel = elegido;
                PonerImpresoraDelPapel();
            };
            flpPapeles.Controls.Add(btn);
        }
    }

    /// <summary>
    /// Marca la impresora que el documento, ya con el papel elegido, sacaría sin que se le pregunte, y explica por qué.
    /// Se llama al cambiarse de papel: cada papel tiene su configuración.
    /// </summary>
    private void PonerImpresoraDelPapel()
    {
        // Without Preparar there is no resolver, so the combo keeps no selection and no reason is
        // shown.
        if (_resolver == null)
            return;

        IxriZo.Core.Impresion.ImpresoraResuelta resuelta;
        try
        {
            resuelta = _resolver(_papel);
        }
        catch (Exception ex)
        {
            // If the configuration cannot be read, the current selection is left untouched and
            // only the error is shown.
            lblSalePor.Text = "No se pudo leer la configuración de impresoras: " + ex.Message;
            return;
        }

        _poniendo = true;
        try
        {
            int indice = 0;
            if (resuelta.Hay)
            {
                indice = Buscar(resuelta.Impresora);
                if (indice < 0)
                {
                    // Asignada pero no instalada en esta computadora: no cae a la predeterminada sin avisar, para que
                    // la ventana explique por qué el formato pedido no va a salir.
                    cmbImpresora.Properties.Items.Add(new OpcionImpresora(
                        resuelta.Impresora, resuelta.Impresora + "   (no aparece instalada en esta computadora)"));
                    // The added item stays in the list, so a later switch back to the same paper
                    // finds it through Buscar instead of adding it a second time.
                    indice = cmbImpresora.Properties.Items.Count - 1;
                }
            }
            cmbImpresora.SelectedIndex = indice;

            lblSalePor.Text = (resuelta.Hay
                    ? "Sugerida para " + FormatoImpresion.Etiqueta(_papel) + ": " + resuelta.Impresora + ". "
                    : "Sugerida para " + FormatoImpresion.Etiqueta(_papel) + ": la predeterminada de Windows. ")
                + resuelta.Motivo
                + (resuelta.Copias > 1 ? $" Salen {resuelta.Copias} copias." : string.Empty);
        }
        finally
        {
            _poniendo = false;
        }
        // Runs outside the _poniendo block. The reason text can take a different number of lines
        // for each paper, so the window height has to be recomputed.
        AjustarAlto();
    }

    private int Buscar(string impresora)
    {
        // Se compara tanto contra el nombre que resuelve PrinterResolver como contra el asignado tal cual.
        string enCola = PrinterResolver.ResolverImpresora(impresora) ?? impresora;
        // Se brinca el primero: ahí va «(predeterminada de Windows)», que no es un nombre que alguien asigne a un documento.
        for (int i = 1; i < cmbImpresora.Properties.Items.Count; i++)
        {
            if (cmbImpresora.Properties.Items[i] is OpcionImpresora opcion && opcion.Nombre != null
                && (string.Equals(opcion.Nombre, enCola, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(opcion.Nombre, impresora, StringComparison.OrdinalIgnoreCase)))
                return i;
        }
        // -1 means no match. The caller then adds the printer as an item marked as not installed.
        return -1;
    }

    private void cmbImpresora_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_poniendo)
            return;

        if (cmbImpresora.SelectedItem is OpcionImpresora opcion)
            lblSalePor.Text = "Elegida para esta impresión: " + opcion.Texto + ". La configuración no cambia.";
    }

    /// <summary>Estira la ventana al alto que piden el aviso y los botones, que es variable.</summary>
    private void AjustarAlto()
    {
        // Before the handle exists there is no real size to measure. Load calls this again once it
        // does.
        if (!IsHandleCreated)
            return;
        int ancho = ClientSize.Width;
        var preferido = tlpContenido.GetPreferredSize(new System.Drawing.Size(ancho, 0));
        // Keeps the width and changes only the height, never going below 160 logical pixels.
        ClientSize = new System.Drawing.Size(ancho, Math.Max(preferido.Height, LogicalToDeviceUnits(160)));
    }

    /// <summary>Una impresora de la lista: su nombre (<c>null</c> para la predeterminada) y el texto que se muestra.</summary>
    private sealed record OpcionImpresora(string Nombre, string Texto)
    {
        /// <summary>
        /// The combo shows ToString(), so the displayed text is Texto, not the printer name.
        /// </summary>
        public override string ToString() => Texto;
    }
}
