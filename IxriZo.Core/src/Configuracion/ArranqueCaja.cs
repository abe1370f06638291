using IxriZo.Core.Datos;

namespace IxriZo.Core.Configuracion;

/// <summary>
/// Las decisiones del arranque de la caja, separadas de la interfaz para poder probarlas.
/// </summary>
public static class ArranqueCaja
{
    /// <summary>
    /// Con qué mostrarse al arrancar: entrar si la caja está lista, avisar si la base no se alcanza,
    /// o abrir el selector si hay algo que elegir.
    /// </summary>
    public static DecisionArranqueCaja Decidir(EstadoCaja estado, bool baseAlcanzable)
    {
        // A ready terminal enters even if the database is not reachable right now, so this check
        // must stay before the reachability one.
        if (estado == EstadoCaja.Lista) return DecisionArranqueCaja.Entrar;
        // An unreachable database wins over any state other than ready, so the selector never
        // opens without a database behind it.
        if (!baseAlcanzable || estado == EstadoCaja.SinBase) return DecisionArranqueCaja.SinBase;
        // Con la base al alcance: hay algo que elegir.
        return DecisionArranqueCaja.AbrirSelector;
    }

    /// <summary>
    /// Un reintento solo, jamás un ciclo. <paramref name="reintentosCallados"/> son los que se
    /// hicieron sin mostrar ninguna pantalla.
    /// </summary>
    public static bool ReintentarSinPreguntar(bool baseAlcanzable, int reintentosCallados) =>
        baseAlcanzable && reintentosCallados < 1;

    /// <summary>
    /// "Configurar conexión" se ofrece sólo cuando la lectura de la configuración no falló.
    /// </summary>
    public static bool OfrecerConfigurarConexion(bool lecturaFallida) => !lecturaFallida;

    /// <summary>
    /// Qué pasa después de la respuesta del cajero al aviso de que la base no se alcanza.
    /// </summary>
    public static PasoSinBase TrasSinBase(RespuestaSinBase respuesta, bool baseAlcanzable) => respuesta switch
    {
        RespuestaSinBase.Reintentar => baseAlcanzable ? PasoSinBase.Reintentar : PasoSinBase.SigueSinBase,
        RespuestaSinBase.ConfigurarConexion => PasoSinBase.ConfigurarConexion,
        _ => PasoSinBase.Salir,
    };
}
