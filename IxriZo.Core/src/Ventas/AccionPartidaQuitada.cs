namespace IxriZo.Core.Ventas;

/// <summary>Cómo salió una partida del ticket: quitada completa, con la cantidad reducida o con todo el ticket descartado.</summary>
public enum AccionPartidaQuitada
{
    Quitada,
    Reducida,
    DescartarTodas,
}
