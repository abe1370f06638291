namespace IxriZo.Configuracion
{
public sealed partial class ConfigService
{
    /// <summary>
    /// Pone la llave nueva y re-cifra con ella los secretos que esta caja puede leer (AplicarLlave los
    /// descifra con la anterior antes de escribirla); vacía solo quita la llave. Devuelve cuántos re-cifró.
    /// </summary>
    public int MigrarSecretos(string llaveNueva)
    {
        string llave = (llaveNueva ?? string.Empty).Trim();
        if (llave.Length == 0) Cifrado.ConfigurarLlave(llave);
        return llave.Length == 0 ? 0 : SecretosDespliegue.AplicarLlave(llave).Migrados;
    }
}
}
