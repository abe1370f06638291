namespace IxriZo.Core.Configuracion;

/// <summary>Con qué se muestra el programa al arrancar, según el estado de la caja.</summary>
public enum DecisionArranqueCaja
{
    Entrar,
    SinBase,
    AbrirSelector,
}
