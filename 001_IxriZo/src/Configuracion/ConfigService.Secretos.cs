namespace IxriZo.Configuracion
{
public sealed partial class ConfigService
{
    /// <summary>
    /// Re-cifra con la llave de despliegue los secretos que esta caja puede leer; sin llave no hace
    /// nada. Devuelve cuántos re-cifró.
    /// </summary>
    public int MigrarSecretos()
    {
        string llave = SecretosDespliegue.LlaveActual();
        return llave.Length == 0 ? 0 : SecretosDespliegue.AplicarLlave(llave).Migrados;
    }
}
}
