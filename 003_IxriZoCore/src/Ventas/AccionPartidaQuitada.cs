namespace IxriZo.Core.Ventas;

/// <summary>Cómo salió una partida del ticket: quitada completa o con la cantidad reducida.</summary>
public enum AccionPartidaQuitada
{
    Quitada,
    Reducida,
}
