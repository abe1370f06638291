namespace IxriZo.Core.Recargas;

/// <summary>Cómo cuenta una recarga guardada para el saldo con el proveedor, según su estatus.</summary>
public enum GrupoRecarga
{
    /// <summary>Aprobada: el proveedor la cobró.</summary>
    Cobrada,
    /// <summary>Rechazada o con error propio del POS: no movió el saldo.</summary>
    Rechazada,
    /// <summary>Espera la confirmación del proveedor o está por aclarar.</summary>
    SinConfirmar,
    /// <summary>Un estatus que no se reconoce.</summary>
    Otro,
}
