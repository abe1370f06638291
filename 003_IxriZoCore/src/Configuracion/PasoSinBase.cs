namespace IxriZo.Core.Configuracion;

/// <summary>Qué sigue tras el aviso de que la base no se alcanza.</summary>
public enum PasoSinBase
{
    Reintentar,
    SigueSinBase,
    ConfigurarConexion,
    /// <summary>Abrir la configuración de la conexión (igual que <see cref="ConfigurarConexion"/>).</summary>
    AbrirConexion = ConfigurarConexion,
    Salir,
    /// <summary>Volver a abrir IxriZo para probar otra vez la conexión (igual que <see cref="SigueSinBase"/>).</summary>
    Reiniciar = SigueSinBase,
}
