namespace IxriZo.Clientes;

/// <summary>Qué hizo el guardado de la lista y el nivel de un cliente.</summary>
public enum ResultadoListaCliente
{
    /// <summary>Ficha y asignación ya decían lo mismo: no se escribió nada.</summary>
    SinCambios,

    /// <summary>Se emparejaron ficha y asignación sin cambiar lo que se cobra: sin rastro.</summary>
    Sincronizado,

    /// <summary>Cambió lo que se le cobra al cliente y quedó el rastro en la bitácora.</summary>
    CambioConRastro,
}
