namespace IxriZo.Core.Sincronizacion;

/// <summary>Qué hace el consolidador en una corrida.</summary>
public enum ModoConsolidador
{
    Registrar,
    Validar,
    Activar,
    Candado,
    Barrido,
    Catalogo,
    Completo,
}
