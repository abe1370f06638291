using System;
using System.IO;

namespace RenraVan.Licenciamiento;

/// <summary>
/// Holds the embedded verification key and manages the signing pair stored under
/// CommonApplicationData, in IxriZo\llaves.
/// </summary>
public static class ClavesLicencia
{
    // Llave publica embebida con la que se verifican las licencias.
    public const string PublicaPem = @"-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAuRN1Qcink92CtHtt92fX
KD8ft/uQQOrmr0eq2WbsSp6H8dQ1eBWU/W+LPo3CwV8LW3EsIugNHzoi59NbLhJm
VuuQB1Lfh7Tm+xxUxrKmA61LXajWU8P8X9zFWheUws23GfJpKCA9sEuXteNjFfVp
LE+Pob19wiPeX4de067/7MDi71IS4gR+ROOpY6ZlRkbKId38gSpBlDuruNaObRlF
Rby5Qt+VBiwzvpD9B+ipyy9rBGVIj+z1iN3c6DLjzY8om30d9gsuSTt432Ol9RKm
rmJzGB6ha4GWRL6zyo9y7JEZM3qk4nviokfJHXpSCr3+nmZiGwLARWq/6Y/X1JXz
3G5j3uger8k6tSCobIgetOgb+WNjMQzWD0cQX3gY/UtNuVI0xnNk6vD9eKzSVpWY
GtO23OL8/nD6Oyi5mJyboTCSFp41j0+moJjX4vzQJEKzJBionF5eix7raj6os8SI
DbGqzRoNrIrKi9aoNfOQ1VRDNsEFFrLBqjzrkccBSbutAgMBAAE=
-----END PUBLIC KEY-----";

    /// <summary>
    /// CommonApplicationData is machine-wide, so every user on the computer shares the same key
    /// files.
    /// </summary>
    private static string CarpetaLlaves =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxriZo", "llaves");

    private static string RutaPrivada => Path.Combine(CarpetaLlaves, "licencia_privada.pem");
    private static string RutaPublica => Path.Combine(CarpetaLlaves, "licencia_publica.pem");

    // Llave privada para FIRMAR licencias (solo la usa el generador).
    // Si no existe en disco, se crea un par nuevo y se guarda.
    // PERDER ESTA LLAVE = ya no puedes emitir licencias nuevas. Hacele backup.
    public static string ObtenerPrivadaPem()
    {
        // An existing private file is returned as it is. The public file is neither checked nor
        // rewritten here.
        if (File.Exists(RutaPrivada)) return File.ReadAllText(RutaPrivada);

        var (privPem, pubPem) = LicenseSigning.GenerarParDeLlaves(3072);
        // CreateDirectory does nothing if the folder already exists, so this is safe on every
        // call.
        Directory.CreateDirectory(CarpetaLlaves);
        File.WriteAllText(RutaPrivada, privPem);
        File.WriteAllText(RutaPublica, pubPem);
        return privPem;
    }

    // Llave publica. Si el codigo embebe una llave no vacia, esa es la unica fuente
    // valida y los archivos locales no se consultan.
    // Si PublicaPem está vacío, se lee el archivo local, y si tampoco existe, se genera
    // el par en disco y se devuelve la publica.
    public static string ObtenerPublicaPem()
    {
        if (!string.IsNullOrWhiteSpace(PublicaPem)) return PublicaPem;
        if (File.Exists(RutaPublica)) return File.ReadAllText(RutaPublica);
        // Called only for its side effect of writing the public file when the pair is first
        // created.
        ObtenerPrivadaPem(); // genera el par si falta, y escribe la publica
        return File.ReadAllText(RutaPublica);
    }
}
