using System.Collections.Generic;
using System.Data;
using IxriZo.Core.Asistente;

namespace IxriZo.Asistente;

/// <summary>
/// Lo que el formulario muestra por cada pregunta del chat.
/// </summary>
public sealed class RespuestaAsistente
{
    /// <summary>
    /// Used in full only when nothing was streamed; otherwise the streamed line already holds this
    /// text.
    /// </summary>
    public string Texto { get; set; } = "";
    /// <summary>
    /// Shown in the grid; a non-empty table becomes the data that a later export writes.
    /// </summary>
    public DataTable? Detalle { get; set; }
    /// <summary>
    /// When false, the form leaves out the source suffix even if Herramienta is set.
    /// </summary>
    public bool Exito { get; set; }
    /// <summary>Herramienta consultada ("fuente" de la respuesta).</summary>
    public string Herramienta { get; set; } = "";
    /// <summary>
    /// Acción sobre el sistema propuesta por el modelo. Solo se procesa tras una
    /// confirmación explícita del usuario; nunca se ejecuta sin ella.
    /// </summary>
    public AccionPropuesta? Accion { get; set; }
    /// <summary>
    /// Consulta que la política sensible rechazó y que un supervisor puede autorizar.
    /// </summary>
    public AutorizacionPendiente? Autorizacion { get; set; }
    /// <summary>
    /// Hiperenlaces a las pantallas del registro que tocó la respuesta (estado de
    /// cuenta, venta, ficha).
    /// </summary>
    public List<EnlaceSugerido> Enlaces { get; set; } = new();
}
