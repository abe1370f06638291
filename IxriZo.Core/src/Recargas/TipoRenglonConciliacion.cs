namespace IxriZo.Core.Recargas;

/// <summary>Clase de renglón de la conciliación de saldo de recargas (se guarda por nombre).</summary>
public enum TipoRenglonConciliacion
{
    Informativo,
    Saldo,
    Suma,
    Resta,
    Resultado,
}
