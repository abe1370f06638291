namespace IxriZo.Configuracion;

/// <summary>Desde dónde se elige la caja de esta computadora.</summary>
internal enum ModoEleccionCaja
{
    /// <summary>Al arrancar, sin sesión: autoriza un usuario con permiso de configuración.</summary>
    AntesDelLogin,
    /// <summary>Con la sesión abierta, desde Configuración: autoriza el permiso de la sesión.</summary>
    Sesion,
}
