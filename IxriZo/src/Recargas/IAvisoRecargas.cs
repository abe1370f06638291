namespace IxriZo.Recargas;

/// <summary>
/// Ventana que puede avisar en pantalla de recargas confirmadas por el proveedor y que quedaron sin cobrar.
/// </summary>
public interface IAvisoRecargas
{
    /// <summary>Si en este momento la ventana puede mostrar el aviso.</summary>
    bool PuedeAvisarRecargas { get; }

    /// <summary>Muestra el aviso con el texto dado.</summary>
    void AvisarRecargasConfirmadas(string texto);
}
