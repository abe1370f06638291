namespace IxriZo.Configuracion;

/// <summary>
/// Pantalla de configuración que puede mostrarse incrustada en una pestaña de
/// Configurar sistema; el padre pregunta por sus cambios y la guarda.
/// </summary>
public interface IConfigIncrustable
{
    /// <summary>Ajusta la ventana para vivir dentro de la pestaña (sin su botón Cerrar).</summary>
    void PrepararIncrustada();

    /// <summary>Hay cambios capturados que no se han guardado.</summary>
    bool HayCambios { get; }

    /// <summary>Guarda lo capturado; false si no se guardó.</summary>
    bool GuardarCambios();
}
