namespace IxriZo.Core.Datos;

/// <summary>Si una operación contra la base de datos lee o escribe.</summary>
public enum ClaseOperacionSql
{
    Lectura,
    Escritura,
}
