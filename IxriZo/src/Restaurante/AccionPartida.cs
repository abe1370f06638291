namespace IxriZo.Restaurante;

/// <summary>La acción elegida en las funciones de la partida (<see cref="FrmFuncionesPartida"/>).</summary>
public enum AccionPartida
{
    Cantidad,
    Componentes,
    CorregirEnviada,
    Cortesia,
    QuitarAjuste,
    DescuentoCuenta,
    Dividir,
    Transferir,
    Observaciones,
    Cancelar,
}
