using IxriZo.Core.Configuracion;

namespace IxriZo.Configuracion;

/// <summary>
/// Lo que la revisión de la caja al arrancar (<see cref="ArranqueCajaFlujo.Asegurar"/>) lee y
/// pregunta: el contexto de la caja, si la base responde, el selector y los avisos. Por omisión
/// el contexto es el de <see cref="ContextoCaja"/>; los avisos los pone quien arranca.
/// </summary>
internal sealed class FuentesArranqueCaja
{
    /// <summary>Si la sonda de conexión alcanzó la base.</summary>
    public bool BaseAlcanzable { get; set; }

    /// <summary>El contexto de la caja de esta computadora.</summary>
    public Func<ResultadoContextoCaja> Actual { get; set; } = ContextoCaja.Actual;

    /// <summary>Olvida la lectura guardada para que la siguiente vuelva a la base.</summary>
    public Action Invalidar { get; set; } = ContextoCaja.Invalidar;

    /// <summary>Olvida las caídas recordadas de la conexión.</summary>
    public Action OlvidarCaidas { get; set; } = ConfigCaja.OlvidarCaidas;

    /// <summary>Abre el selector de la caja.</summary>
    public Action AbrirSelector { get; set; }

    /// <summary>Sigue sin caja tras el selector: verdadero para volver a elegir, falso para salir.</summary>
    public Func<string, bool> PreguntarSinCaja { get; set; }

    /// <summary>Aviso de base no alcanzable (motivo, ofrecer «Configurar conexión»): la respuesta del cajero.</summary>
    public Func<string, bool, RespuestaSinBase> PreguntarSinBase { get; set; }

    /// <summary>Abre la pantalla de la conexión; verdadero si se guardó una conexión nueva.</summary>
    public Func<bool> ConfigurarConexion { get; set; }
}
