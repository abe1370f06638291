namespace IxriZo.Core.Configuracion;

/// <summary>Qué sigue tras el aviso de que la base no se alcanza.</summary>
public enum PasoSinBase
{
    Reintentar,
    SigueSinBase,
    ConfigurarConexion,
    Salir,
    /// <summary>Abrir la configuración de la conexión (igual que <see cref="ConfigurarConexion"/>).</summary>
    AbrirConexion = ConfigurarConexion,
    /// <summary>La base sigue sin contestar: se vuelve a abrir el programa para probarla (igual que <see cref="SigueSinBase"/>).</summary>
    Reiniciar = SigueSinBase,
}
