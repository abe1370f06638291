using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using DevExpress.XtraRichEdit.API.Native;
using IxriZo.Core.Asistente;

namespace IxriZo.Asistente;

/// <summary>
/// El chat del asistente escrito en el documento: los turnos del usuario y de Zaltanex, el texto que
/// llega por streaming y los enlaces (en azul y subrayados) que el formulario resuelve al pulsarlos.
/// </summary>
internal sealed class TranscripcionAsistente
{
    private readonly Document _doc;
    private readonly Color _acento;
    // Cada enlace escrito se guarda bajo su dirección «zaltanex:N»; el clic la trae de vuelta.
    private readonly Dictionary<string, object> _destinos = new();
    private int _inicioEscritura;
    private string _escrito = "";

    public TranscripcionAsistente(Document doc, Color acento)
    {
        _doc = doc;
        _acento = acento;
    }

    /// <summary>True mientras el renglón de Zaltanex recibe fragmentos y no se ha terminado.</summary>
    public bool ZaltanexEscribiendo { get; private set; }

    /// <summary>El turno del usuario.</summary>
    public void Usuario(string texto)
    {
        if (ZaltanexEscribiendo) TerminarEscritura();
        Etiqueta("Usted: ", Color.DimGray);
        _doc.AppendText(Normal(texto) + "\n\n");
    }

    /// <summary>Un renglón completo de Zaltanex, con sus enlaces.</summary>
    public void Zaltanex(string texto, IReadOnlyList<EnlaceSugerido>? enlaces = null)
    {
        if (ZaltanexEscribiendo) TerminarEscritura();
        Fragmento(texto);
        TerminarEscritura("", enlaces);
    }

    /// <summary>Texto que llega por streaming: el primero abre el renglón de Zaltanex.</summary>
    public void Fragmento(string delta)
    {
        if (!ZaltanexEscribiendo)
        {
            Etiqueta("Zaltanex: ", _acento);
            _inicioEscritura = _doc.Range.End.ToInt();
            _escrito = "";
            ZaltanexEscribiendo = true;
        }
        string t = Normal(delta);
        _doc.AppendText(t);
        _escrito += t;
    }

    /// <summary>
    /// Cierra el renglón de Zaltanex: agrega el sufijo y liga cada enlace a su ancla en el texto;
    /// los que no se anclan van aparte, uno por renglón.
    /// </summary>
    public void TerminarEscritura(string sufijo = "", IReadOnlyList<EnlaceSugerido>? enlaces = null)
    {
        if (!ZaltanexEscribiendo) return;
        ZaltanexEscribiendo = false;
        var plan = AnclaEnlaces.Planear(_escrito, enlaces ?? new List<EnlaceSugerido>());
        int pos = _inicioEscritura;
        foreach (var tramo in plan.Tramos)
        {
            if (tramo.Enlace != null)
                Ligar(new DocumentRange(new DocumentPosition(pos), new DocumentPosition(pos + tramo.Texto.Length)), tramo.Enlace);
            pos += tramo.Texto.Length;
        }
        if (!string.IsNullOrEmpty(sufijo)) _doc.AppendText(Normal(sufijo));
        foreach (var e in plan.Aparte)
        {
            _doc.AppendText("\n• ");
            Ligar(_doc.AppendText(e.Texto), e);
        }
        _doc.AppendText("\n\n");
    }

    /// <summary>Enlace para pedir la autorización de un supervisor a la consulta pendiente.</summary>
    public void Autorizacion(AutorizacionPendiente a)
    {
        _doc.AppendText("• ");
        Ligar(_doc.AppendText("Pedir autorización de un supervisor para " + a.ParaQue), a);
        _doc.AppendText("\n\n");
    }

    /// <summary>Borra la conversación y sus enlaces.</summary>
    public void Limpiar()
    {
        ZaltanexEscribiendo = false;
        _destinos.Clear();
        _doc.Delete(_doc.Range);
    }

    /// <summary>Lo que abre el enlace pulsado: un registro o una autorización pendiente.</summary>
    public (EnlaceSugerido? abrir, AutorizacionPendiente? autorizar) Resolver(string? uri)
    {
        if (uri == null || !_destinos.TryGetValue(uri, out var destino)) return (null, null);
        return (destino as EnlaceSugerido, destino as AutorizacionPendiente);
    }

    private void Ligar(DocumentRange rango, object destino)
    {
        string uri = "zaltanex:" + (_destinos.Count + 1).ToString(CultureInfo.InvariantCulture);
        _destinos[uri] = destino;
        _doc.Hyperlinks.Create(rango).NavigateUri = uri;
        var cp = _doc.BeginUpdateCharacters(rango);
        cp.ForeColor = _acento;
        cp.Underline = UnderlineType.Single;
        _doc.EndUpdateCharacters(cp);
    }

    private void Etiqueta(string texto, Color color)
    {
        var cp = _doc.BeginUpdateCharacters(_doc.AppendText(texto));
        cp.ForeColor = color;
        cp.Bold = true;
        _doc.EndUpdateCharacters(cp);
    }

    // El documento cuenta cada salto de renglón como un solo carácter.
    private static string Normal(string? texto) => (texto ?? "").Replace("\r", "");
}
