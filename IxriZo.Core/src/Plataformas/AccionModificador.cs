namespace IxriZo.Core.Plataformas;

/// <summary>Qué hace un modificador de la plataforma sobre el producto: nada, agregar o quitar.</summary>
public enum AccionModificador
{
    Ninguna,
    Agregar,
    Quitar,
}
