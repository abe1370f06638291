namespace IxriZo.Configuracion;

/// <summary>Cómo termina la revisión de la caja al arrancar.</summary>
internal enum SalidaArranqueCaja
{
    /// <summary>La caja sirve: el arranque sigue hacia el inicio de sesión.</summary>
    Entrar,
    /// <summary>No hay caja ni base con qué trabajar: IxriZo se cierra.</summary>
    Salir,
    /// <summary>Se guardó una conexión nueva o se pidió reintentar: IxriZo se vuelve a abrir.</summary>
    Reiniciar,
}
