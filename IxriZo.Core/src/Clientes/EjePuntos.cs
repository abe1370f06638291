namespace IxriZo.Core.Clientes;

/// <summary>Por qué se agrupan los puntos del reporte (el orden es el del combo).</summary>
public enum EjePuntos
{
    Familia,
    Subfamilia,
    Categoria,
    TipoCliente,
}
