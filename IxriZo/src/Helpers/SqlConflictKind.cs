namespace IxriZo.Helpers;

/// <summary>Tipo de choque de concurrencia que trae un error de SQL Server (None si no es uno).</summary>
public enum SqlConflictKind
{
    None = 0,
    /// <summary>1205: la transacción fue elegida víctima de un interbloqueo.</summary>
    Deadlock = 1,
    /// <summary>2627 / 2601: otra estación ya insertó la misma llave.</summary>
    DuplicateKey = 2,
    /// <summary>1222: se agotó la espera de un bloqueo.</summary>
    LockTimeout = 3,
}
