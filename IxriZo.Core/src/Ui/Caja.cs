namespace IxriZo.Core.Ui;

/// <summary>Rectángulo en píxeles de la ventana. Traslape es interpenetración estricta: los vecinos que
/// se rozan exactamente en una orilla no cuentan como solape (el marco de un panel puede rozar el de al
/// lado)</summary>
public readonly record struct Caja(int X, int Y, int Ancho, int Alto)
{
    public int Derecha => X + Ancho;
    public int Abajo => Y + Alto;

    public bool Traslapa(Caja o)
        => X < o.Derecha && o.X < Derecha && Y < o.Abajo && o.Y < Abajo;
}
