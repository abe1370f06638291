using System.Data;
using Dapper;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Consultas;
using IxriZo.Core.Crm;
using IxriZo.Helpers;
using IxriZo.Ventas;

namespace IxriZo.Crm;

/// <summary>
/// Piezas de interfaz compartidas por las pantallas CRM: llenado de catálogos
/// y la forma en que se muestran errores o listas vacías.
/// </summary>
internal static class CrmUi
{
    public static void Llenar(LookUpEdit lue, IEnumerable<CrmOpcion> opciones,
                              string textoVacio)
    {
        // The list is materialised so the control holds a fixed snapshot; a lazy query would be
        // enumerated again on every redraw.
        lue.Properties.DataSource = opciones.ToList();
        lue.Properties.DisplayMember = "Nombre";
        lue.Properties.ValueMember = "Id";
        // Columns are cleared first so that calling Llenar twice on the same control does not add
        // a second Nombre column.
        lue.Properties.Columns.Clear();
        lue.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Nombre"));
        lue.Properties.ShowHeader = false;
        // The text shown when nothing is chosen doubles as the hint for an optional field.
        lue.Properties.NullText = textoVacio;
    }

    /// <summary>Id elegido en un combo de catálogo, o null si no hay.</summary>
    public static int? Valor(LookUpEdit lue)
        => lue.EditValue is null or DBNull
            ? null
            : Convert.ToInt32(lue.EditValue,
                System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Ejecuta una acción y muestra el motivo sin cerrar el diálogo. Una
    /// InvalidOperationException se muestra como aviso con su mensaje; cualquier
    /// otra excepción va al visor general de errores.
    /// </summary>
    public static bool Intentar(IWin32Window owner, string titulo, Action accion)
    {
        // Returning false instead of rethrowing lets the caller keep the dialog open so the user
        // can correct the data.
        try
        {
            accion();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException carries a message meant for the user, so it is shown as
            // is, as a warning.
            XtraMessageBox.Show(owner, ex.Message, titulo,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // The title is prefixed with "CRM." so the error viewer can tell where the failure
            // came from.
            Diagnostico.ErroresUi.Mostrar(owner, "CRM." + titulo,
                $"No se pudo completar «{titulo}».", ex);
        }
        return false;
    }

    /// <summary>
    /// Como <see cref="Intentar"/>, pero cede primero el turno para que la ventana se pinte antes
    /// de la carga; la acción corre en el hilo de la pantalla.
    /// </summary>
    public static async Task<bool> IntentarAsync(IWin32Window owner, string titulo, Action accion)
    {
        await Task.Yield();
        return Intentar(owner, titulo, accion);
    }

    /// <summary>Fondo y letra suaves de una etapa, según si está ganada o perdida.</summary>
    public static (Color Fondo, Color Letra) ColorEtapa(EtapaDef? e)
    {
        // A missing stage definition is drawn as neutral rather than failing.
        if (e is null) return ColorSemantico.Suave(ColorSemantico.Neutro);
        // Won is checked before lost, so a stage flagged as both is drawn as won.
        if (e.EsGanada) return ColorSemantico.Suave(ColorSemantico.Bueno);
        if (e.EsPerdida) return ColorSemantico.Suave(ColorSemantico.Malo);
        return ColorSemantico.Suave(ColorSemantico.Neutro);
    }

    /// <summary>
    /// Convierte una señal del dato a color semántico. Es el único puente entre
    /// las dos capas: la señal la decide el service, el color la decide la que
    /// dibuja.
    /// </summary>
    public static Color? ColorDe(SenalCrm senal) => senal switch
    {
        SenalCrm.Informativa => ColorSemantico.Bueno,
        SenalCrm.Alerta => ColorSemantico.Alerta,
        SenalCrm.Malo => ColorSemantico.Malo,
        _ => null,
    };

    /// <summary>
    /// Convierte las tarjetas CRM al tipo de banda que dibujan las consultas.
    /// </summary>
    public static IReadOnlyList<TarjetaBanda> Banda(IEnumerable<TarjetaCrm> tarjetas)
        => tarjetas.Select(t => new TarjetaBanda(t.Titulo, t.Valor, t.Nota, ColorDe(t.Senal)))
                   .ToList();

    /// <summary>
    /// Encabezado de página.
    /// </summary>
    public static void Titulo(LabelControl l)
        => Diseno.Rotulo(l, Diseno.Tipo.Titulo2, Diseno.Paleta.Texto);

    /// <summary>
    /// Page subtitle: body text in the secondary colour, below the title.
    /// </summary>
    public static void Subtitulo(LabelControl l)
        => Diseno.Rotulo(l, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);

    /// <summary>Intertítulo de sección. Cuerpo reforzado, secundario: marca el
    /// bloque sin competir con el título de la página.</summary>
    public static void Seccion(LabelControl l)
        => Diseno.Rotulo(l, Diseno.Tipo.CuerpoFuerte, Diseno.Paleta.TextoSecundario);

    /// <summary>
    /// Help text is small and secondary and wraps, so long explanations fit the width of the panel.
    /// </summary>
    public static void Ayuda(LabelControl l)
    {
        Diseno.Rotulo(l, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        l.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        // Without UseTextOptions the WordWrap setting above is ignored by the control.
        l.Appearance.Options.UseTextOptions = true;
    }

    /// <summary>Etiqueta en píldora con el color de una señal. Una píldora
    /// vacía se oculta: no hay nada que decir.</summary>
    public static void Chip(LabelControl l, string texto, SenalCrm senal)
        => Chip(l, texto, ColorDe(senal));

    /// <summary>Píldora con el tono suave de un color semántico. Null cae al
    /// fondo y la letra secundaria de la paleta.</summary>
    public static void Chip(LabelControl l, string texto, Color? lleno)
    {
        // With a colour given, the background and text both come from its soft tone; with null the
        // pill matches the page background.
        var (fondo, letra) = lleno is { } c ? ColorSemantico.Suave(c)
                                            : (Diseno.Paleta.Fondo, Diseno.Paleta.TextoSecundario);
        Chip(l, texto, fondo, letra);
    }

    public static void Chip(LabelControl l, string texto, Color fondo, Color letra)
    {
        l.Text = texto;
        l.Appearance.Font = Diseno.Tipo.NotaFuerte;
        l.Appearance.BackColor = fondo;
        l.Appearance.ForeColor = letra;
        // The Use flags must be set or the appearance values above are not applied over the skin.
        l.Appearance.Options.UseFont = l.Appearance.Options.UseBackColor
            = l.Appearance.Options.UseForeColor = true;
        // Hidden on null or empty text, so callers can clear a pill by passing an empty string.
        l.Visible = !string.IsNullOrEmpty(texto);
    }

    /// <summary>Botón primario del panel.</summary>
    public static void Principal(SimpleButton b) => TemaTouch.AccionPrincipal(b);

    /// <summary>Botón secundario del panel: acción neutra, con la letra y el
    /// cursor por omisión.</summary>
    public static void Secundaria(SimpleButton b)
    {
        TemaTouch.AccionNeutra(b);
        // Turning UseFont off drops the font set by the touch theme and falls back to the default
        // font.
        b.Appearance.Options.UseFont = false;
        b.Cursor = System.Windows.Forms.Cursors.Default;
    }

    /// <summary>Mensaje cuando la búsqueda o el filtro no dan nada: dice qué
    /// pasó y qué puede hacer el usuario, no espacio en blanco. El texto se
    /// evalúa en cada dibujo para que refleje el estado actual.</summary>
    public static void MensajeVacio(GridView view, Func<string?> texto)
    {
        view.CustomDrawEmptyForeground += (_, e) =>
        {
            // The text is asked for on every paint, so a change in filter or search shows up on
            // the next repaint with no extra wiring.
            var msg = texto();
            // With no message, e.Handled stays false and the grid draws its usual empty
            // background.
            if (string.IsNullOrEmpty(msg)) return;
            // Insets of 24 on each side and 32 at the top; Math.Max keeps the size from going
            // negative on a very small grid, for example a width of 30 gives 0.
            var b = new Rectangle(e.Bounds.X + 24, e.Bounds.Y + 32,
                Math.Max(0, e.Bounds.Width - 48), Math.Max(0, e.Bounds.Height - 40));
            var a = new AppearanceObject();
            // Copying the event appearance keeps what the grid already set, and only font, colour
            // and alignment are replaced on the copy.
            a.Assign(e.Appearance);
            a.Font = Diseno.Tipo.Cuerpo;
            a.ForeColor = Diseno.Paleta.TextoSecundario;
            a.TextOptions.HAlignment = HorzAlignment.Center;
            a.TextOptions.VAlignment = VertAlignment.Top;
            a.TextOptions.WordWrap = WordWrap.Wrap;
            a.DrawString(e.Cache, msg, b);
            // Marking the event handled stops the grid from drawing its own empty content over the
            // message.
            e.Handled = true;
        };
    }

    /// <summary>Abre la ficha de un prospecto (nuevo si no hay id), con una
    /// etapa inicial opcional. Devuelve si hubo cambios.</summary>
    public static bool AbrirProspecto(IWin32Window owner, int? idProspecto = null,
        int? etapa = null)
    {
        // The using disposes the form after the modal dialog closes; HuboCambios is still read
        // before disposal happens at the end of the method.
        using var f = new FrmCrmProspecto(idProspecto ?? 0) { EtapaInicial = etapa };
        f.ShowDialog(owner);
        return f.HuboCambios;
    }
}
