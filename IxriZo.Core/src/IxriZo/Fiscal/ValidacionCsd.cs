using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxriZo.Fiscal;

/// <summary>
/// Diagnóstico de los archivos de e.firma / CSD.
/// </summary>
/// <remarks>
/// Comprueba que el <c>.cer</c> y la llave <c>.key</c> sirven de verdad antes de usarlos para
/// sellar, explicando qué tienen mal los archivos cuando algo no cuadra.
/// <para>
/// La revisión de revocación pregunta al SAT en línea y puede tardar (ver
/// <see cref="EsperaMaximaSat"/>). Por eso la sobrecarga
/// <see cref="Validar(byte[],byte[],string,string,DateTime)"/> no toca la red: todo lo demás
/// (archivos, contraseña, vigencia local, RFC, par .cer/.key) se revisa igual aunque no se
/// consulte al SAT.
/// </para>
/// </remarks>
public static class ValidacionCsd
{
    /// <summary>
    /// Techo para la descarga de la lista de revocación del SAT. Ver
    /// <see cref="ValidacionCsd.RevisarRevocacion"/>.
    /// </summary>
    public static readonly TimeSpan EsperaMaximaSat = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Anticipación con la que se avisa que un <c>.cer</c> está por vencer.
    /// </summary>
    public const int DiasAvisoPorVencer = 60;

    /// <summary>
    /// Revisa el <c>.cer</c> y la <c>.key</c> en disco antes de que se sellen boletas.
    /// </summary>
    /// <param name="rutaCer">Ruta del <c>.cer</c> (certificado público).</param>
    /// <param name="rutaKey">Ruta del <c>.key</c> (llave privada cifrada).</param>
    /// <param name="password">
    /// Contraseña de la <c>.key</c>. Es la de generación del sello desde el portal del SAT,
    /// NO la de la e.firma ni la del portal fiscal.
    /// </param>
    /// <param name="rfcEsperado">
    /// RFC del emisor. Vacío = no se compara (queda avisado).
    /// </param>
    /// <param name="ahora">La fecha de referencia para revisar la vigencia.</param>
    /// <param name="consultarSat">
    /// <c>true</c> para preguntar al SAT en línea si el certificado está revocado, además de
    /// revisar la vigencia local. <c>false</c> (por omisión) omite esa consulta y deja todo lo
    /// demás idéntico.
    /// </param>
    /// <returns>
    /// Informe con un resultado por revisión; jamás lanza por un archivo inválido (lo que
    /// no se pudo revisar queda como advertencia). Puede lanzar si algo falla por dentro.
    /// </returns>
    public static InformeCsd Validar(
        string rutaCer, string rutaKey, string password,
        string rfcEsperado, DateTime ahora, bool consultarSat = false)
    {
        // The report is created first so that each missing or unreadable file adds its own error,
        // and both files are always read, so one bad path never hides a problem with the other.
        InformeCsd informe = new InformeCsd();
        byte[] cer = LeerArchivo(informe, rutaCer, "certificado (.cer)");
        byte[] key = LeerArchivo(informe, rutaKey, "llave privada (.key)");

        // Passing rutasYaRevisadas keeps Revisar from adding a second "not provided" error for a
        // file that LeerArchivo already reported.
        return Revisar(informe, cer, key, password, rfcEsperado, ahora,
            rutasYaRevisadas: true, consultarSat: consultarSat);
    }

    /// <summary>
    /// Igual, pero sobre bytes ya en memoria. Nunca consulta al SAT.
    /// </summary>
    public static InformeCsd Validar(
        byte[] cer, byte[] key, string password, string rfcEsperado, DateTime ahora)
    {
        // This overload always passes consultarSat false, so it never uses the network no matter
        // what the caller supplies.
        return Revisar(new InformeCsd(), cer, key, password, rfcEsperado, ahora,
            rutasYaRevisadas: false, consultarSat: false);
    }

    /// <summary>Lee un archivo apuntando bajo qué se reportará un error (uno a la vez).</summary>
    private static byte[] LeerArchivo(InformeCsd informe, string ruta, string queEs)
    {
        // Each failure path adds exactly one error and returns null, and Revisar reads a null as
        // "already reported".
        if (string.IsNullOrWhiteSpace(ruta))
        {
            informe.Agregar(NivelCsd.Error, "Ruta del " + queEs, "no está capturada.");
            return null;
        }
        if (!File.Exists(ruta))
        {
            informe.Agregar(NivelCsd.Error, "Archivo del " + queEs, "no existe en esta computadora: " + ruta);
            return null;
        }
        try
        {
            byte[] datos = File.ReadAllBytes(ruta);
            // An empty file is rejected here, so the loaders later never receive a zero-length
            // array from this path.
            if (datos.Length == 0)
            {
                informe.Agregar(NivelCsd.Error, "Archivo del " + queEs, "está vacío (0 bytes).");
                return null;
            }
            return datos;
        }
        catch (Exception ex)
        {
            // Every read exception becomes a report entry, which keeps the promise that Validar
            // does not throw because of a bad file.
            informe.Agregar(NivelCsd.Error, "Archivo del " + queEs, "no se pudo leer: " + ex.Message);
            return null;
        }
    }

    private static InformeCsd Revisar(
        InformeCsd informe, byte[] cer, byte[] key, string password,
        string rfcEsperado, DateTime ahora, bool rutasYaRevisadas, bool consultarSat)
    {
        // Si vienen las rutas, LeerArchivo ya avisó cuál falta; si vienen bytes, se avisa aquí.
        if (!rutasYaRevisadas)
        {
            if (cer == null) { informe.Agregar(NivelCsd.Error, "Certificado (.cer)", "no se proporcionó."); }
            if (key == null) { informe.Agregar(NivelCsd.Error, "Llave privada (.key)", "no se proporcionó."); }
        }
        // The .cer and .key are checked independently: a bad certificate still lets the key
        // password be tested, and the reverse also holds.
        X509Certificate2 certificado = LeerCertificado(informe, cer);
        if (certificado != null)
        {
            RevisarVigencia(informe, certificado, ahora);
            RevisarRfc(informe, certificado, rfcEsperado);
            // NumeroCertificado and RazonSocialDelCertificado can be null when the serial or the
            // CN does not have the expected form; this is not reported as an error.
            informe.NumeroCertificado = NumeroDeCertificado(certificado);
            informe.RazonSocialDelCertificado = ValorDelSujeto(certificado, "CN");

            if (consultarSat)
            {
                RevisarRevocacion(informe, certificado);
            }
        }

        RSA llave = LeerLlave(informe, key, password);
        if (certificado != null && llave != null)
        {
            // The pairing check runs only when both files loaded, because otherwise there is
            // nothing to compare.
            RevisarPareja(informe, certificado, llave);
        }
        // Both objects are disposed here after every check, so any helper that received them must
        // not keep a reference.
        llave?.Dispose();
        certificado?.Dispose();
        return informe;
    }

    // -----------------------------------------------------------------
    // .cer
    // -----------------------------------------------------------------

    /// <summary>
    /// Carga el <c>.cer</c> con <see cref="X509CertificateLoader.LoadCertificate(byte[])"/>.
    /// </summary>
    private static X509Certificate2 LeerCertificado(InformeCsd informe, byte[] cer)
    {
        if (cer == null)
        {
            return null;
        }

        try
        {
            X509Certificate2 certificado = X509CertificateLoader.LoadCertificate(cer);
            informe.Agregar(NivelCsd.Ok, "El .cer se leyó bien",
                "emitido a " + (ValorDelSujeto(certificado, "CN") ?? "(sin nombre)") + ".");
            return certificado;
        }
        catch (Exception ex)
        {
            informe.Agregar(NivelCsd.Error, "El .cer no se pudo leer",
                "el archivo no es un certificado X.509 (¿está seleccionado el archivo correcto?). "
                + ex.Message);
            return null;
        }
    }

    private static void RevisarVigencia(InformeCsd informe, X509Certificate2 certificado, DateTime ahora)
    {
        DateTime emisión = certificado.NotBefore;
        DateTime vencimiento = certificado.NotAfter;
        informe.VigenteDesde = emisión;
        informe.VigenteHasta = vencimiento;

        // The "dd/MMM/yyyy" format uses the current culture, so the month abbreviation depends on
        // the machine's language settings.
        string rango = $"vigencia {emisión:dd/MMM/yyyy} a {vencimiento:dd/MMM/yyyy}";

        // Not-yet-valid and expired each return early, so the expiry warning is only computed
        // inside the validity window.
        if (ahora < emisión)
        {
            informe.Agregar(NivelCsd.Error, "El certificado AÚN NO es vigente",
                $"empieza el {emisión:dd/MMM/yyyy}. {rango}");
            return;
        }
        if (ahora > vencimiento)
        {
            // The cast truncates, so 36 hours past expiry is reported as 1 day.
            int diasExpirado = (int)(ahora - vencimiento).TotalDays;
            informe.Agregar(NivelCsd.Error, "El certificado está VENCIDO",
                $"venció el {vencimiento:dd/MMM/yyyy} (hace {diasExpirado} día(s)). "
                + "Hay que renovarlo en el SAT.");
            return;
        }

        // This also truncates: with 60.9 days left the value is 60, which is still within the
        // DiasAvisoPorVencer warning range.
        int diasRestantes = (int)(vencimiento - ahora).TotalDays;
        if (diasRestantes <= DiasAvisoPorVencer)
        {
            informe.Agregar(NivelCsd.Advertencia, "El certificado vence pronto",
                $"le quedan {diasRestantes} día(s) (hasta el {vencimiento:dd/MMM/yyyy}). "
                + "Conviene renovarlo ya.");
        }
        else
        {
            informe.Agregar(NivelCsd.Ok, "El certificado está vigente", $"{rango} ({diasRestantes} días).");
        }
    }

    private static void RevisarRfc(InformeCsd informe, X509Certificate2 certificado, string rfcEsperado)
    {
        string rfcDelCertificado = RfcDelSujeto(certificado);
        informe.RfcDelCertificado = rfcDelCertificado;

        // A missing expected RFC is only a warning, but it still reports the certificate's RFC so
        // the user can enter it.
        if (string.IsNullOrWhiteSpace(rfcEsperado))
        {
            informe.Agregar(NivelCsd.Advertencia, "RFC del emisor sin capturar",
                rfcDelCertificado == null
                    ? "no hay con qué comparar el RFC del certificado."
                    : "el certificado es del RFC " + rfcDelCertificado + "; captúrelo en Datos Fiscales.");
            return;
        }
        if (rfcDelCertificado == null)
        {
            informe.Agregar(NivelCsd.Advertencia, "No se pudo leer el RFC del certificado",
                "no se pudo comparar contra el RFC capturado.");
        }
        else if (!string.Equals(rfcDelCertificado, rfcEsperado.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            informe.Agregar(NivelCsd.Error, "El certificado es de OTRO RFC",
                $"el .cer es de {rfcDelCertificado} y el emisor capturado es {rfcEsperado.Trim()}.");
        }
        else
        {
            informe.Agregar(NivelCsd.Ok, "El RFC coincide", rfcDelCertificado + ".");
        }
    }

    // -----------------------------------------------------------------
    // .key
    // -----------------------------------------------------------------

    /// <summary>
    /// Abre la llave privada con <c>System.Security.Cryptography</c>.
    /// </summary>
    private static RSA LeerLlave(InformeCsd informe, byte[] key, string password)
    {
        if (key == null)
        {
            return null;
        }

        // One RSA instance is reused for both import attempts and is disposed only if both fail;
        // on success, ownership passes to the caller.
        RSA llave = RSA.Create();

        // 1) Lo normal: un .key del SAT viene cifrado con contraseña.
        try
        {
            // A null password is treated as empty, so a missing password gets a normal
            // wrong-password result rather than a null-argument failure.
            llave.ImportEncryptedPkcs8PrivateKey(password ?? string.Empty, key, out _);
            informe.Agregar(NivelCsd.Ok, "La contraseña abre el .key", "la llave privada se leyó bien.");
            return llave;
        }
        catch (CryptographicException)
        {
            // No abre con esa contraseña: hay que descartar las otras dos causas posibles.
        }

        // 2) Alguien convirtió el .key a PKCS#8 sin cifrar: abre sin contraseña, y eso DEJA LA
        //    LLAVE SIN PROTECCIÓN EN DISCO. No es el .key que entrega el SAT, aunque selle bien.
        try
        {
            // This second attempt covers an unencrypted PKCS#8 key; it is accepted with a warning
            // rather than an error because it can still sign.
            llave.ImportPkcs8PrivateKey(key, out _);
            informe.Agregar(NivelCsd.Advertencia, "El .key NO tiene contraseña",
                "la llave se abrió sin contraseña: no es el .key tal como lo entrega el SAT "
                + "(alguien lo convirtió). Se puede sellar, pero la llave está desprotegida en disco.");
            return llave;
        }
        catch (CryptographicException)
        {
            // Tampoco.
        }

        // From this point no key can be returned, so the instance is released before the
        // diagnostic probe.
        llave.Dispose();

        // 3) Se seleccionó el .cer en el campo del .key.
        bool esCertificado = false;
        try
        {
            // This only tells a certificate picked by mistake apart from any other bad file; the
            // loaded certificate is thrown away immediately.
            using (X509CertificateLoader.LoadCertificate(key)) { esCertificado = true; }
        }
        catch { /* no es un certificado legible tampoco */ }

        if (esCertificado)
        {
            informe.Agregar(NivelCsd.Error, "El .key no es una llave privada",
                "ese archivo es un CERTIFICADO: parece que se seleccionó el .cer en el campo del .key.");
        }
        else
        {
            informe.Agregar(NivelCsd.Error, "La contraseña del .key es incorrecta",
                "o el archivo no es una llave privada del SAT. Revise la contraseña con la que se "
                + "generó el sello en el portal del SAT (no es la de la e.firma ni la del portal).");
        }
        return null;
    }

    // -----------------------------------------------------------------
    // El par .cer + .key
    // -----------------------------------------------------------------

    /// <summary>
    /// Comprueba que la llave abierta es la del certificado: el sello con una llave ajena es
    /// criptográficamente válido y el SAT lo rechaza igual, así que se detecta aquí.
    /// </summary>
    private static void RevisarPareja(InformeCsd informe, X509Certificate2 certificado, RSA llave)
    {
        using (RSA llavePublicaDelCertificado = certificado.GetRSAPublicKey())
        {
            if (llavePublicaDelCertificado == null)
            {
                informe.Agregar(NivelCsd.Advertencia, "No se pudo comparar el par .cer/.key",
                    "el certificado no trae una llave pública RSA.");
                return;
            }

            // Only the moduli are compared. Two RSA keys with the same modulus are the same key
            // pair, so the public exponent adds nothing here.
            byte[] llaveDelCer = llavePublicaDelCertificado.ExportParameters(false).Modulus;
            byte[] llaveDeLaKey = llave.ExportParameters(false).Modulus;
            if (llaveDelCer == null || llaveDeLaKey == null)
            {
                informe.Agregar(NivelCsd.Advertencia, "No se pudo comparar el par .cer/.key",
                    "no se pudieron leer las llaves públicas.");
                return;
            }

            if (!llaveDelCer.SequenceEqual(llaveDeLaKey))
            {
                informe.Agregar(NivelCsd.Error, "El .key NO corresponde a este .cer",
                    "los dos archivos son válidos pero son de certificados DISTINTOS. "
                    + "Use el .key que el SAT entregó junto con ese .cer.");
            }
            else
            {
                informe.Agregar(NivelCsd.Ok, "El .key corresponde al .cer", "son la pareja correcta.");
            }
        }
    }

    // -----------------------------------------------------------------
    // Revocación (en línea)
    // -----------------------------------------------------------------

    /// <summary>
    /// Pregunta al SAT en línea si este <c>.cer</c> está revocado, sin lanzar: cualquier falla
    /// queda como advertencia en el informe.
    /// </summary>
    /// <remarks>
    /// Arma la cadena del certificado con revisión de revocación en línea (sin revisar la raíz)
    /// y con <see cref="EsperaMaximaSat"/> como tiempo máximo de descarga de la lista de
    /// revocación.
    /// </remarks>
    public static void RevisarRevocacion(InformeCsd informe, X509Certificate2 certificado)
    {
        try
        {
            using (X509Chain cadena = new X509Chain())
            {
                cadena.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                cadena.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                cadena.ChainPolicy.UrlRetrievalTimeout = EsperaMaximaSat;
                // An unknown CA is allowed so the chain can still be built and revocation flags
                // collected on machines without the SAT roots; missing roots are reported
                // separately further down.
                cadena.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                // The Build result is ignored on purpose; only ChainStatus is read, and all its
                // elements are OR-ed into one set of flags.
                cadena.Build(certificado);

                X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
                foreach (X509ChainStatus estado in cadena.ChainStatus)
                {
                    flags |= estado.Status;
                }
                // Order matters: Revoked is checked first so a confirmed revocation is never
                // hidden behind a status that only means the check could not finish.
                if (flags.HasFlag(X509ChainStatusFlags.Revoked))
                {
                    informe.Agregar(NivelCsd.Error, "El SAT REVOCÓ este certificado",
                        "está revocado, no sólo vencido: no sirve para timbrar aunque su fecha siga "
                        + "vigente. Hay que tramitar un CSD nuevo.");
                    return;
                }
                // A missing chain is checked before the offline case, because without the CA
                // certificates an offline status would point to the wrong cause.
                if (flags.HasFlag(X509ChainStatusFlags.PartialChain)
                    || flags.HasFlag(X509ChainStatusFlags.UntrustedRoot))
                {
                    informe.Agregar(NivelCsd.Advertencia, "No se pudo consultar la revocación al SAT",
                        "esta computadora no tiene instalados los certificados de la autoridad del SAT "
                        + "(AC Raíz e intermedia), y sin ellos no hay forma de comprobar la lista de "
                        + "revocación. NO es un problema de internet. Todo lo demás sí se revisó.");
                    return;
                }
                if (flags.HasFlag(X509ChainStatusFlags.OfflineRevocation))
                {
                    informe.Agregar(NivelCsd.Advertencia, "No se pudo alcanzar el servicio de revocación",
                        "el servicio del SAT no respondió (sin conexión, o caído). Todo lo demás sí se "
                        + "revisó.");
                    return;
                }
                if (flags.HasFlag(X509ChainStatusFlags.RevocationStatusUnknown))
                {
                    informe.Agregar(NivelCsd.Advertencia, "El SAT no informó si está revocado",
                        "la consulta se hizo pero no devolvió un estado. Todo lo demás sí se revisó.");
                    return;
                }
                informe.Agregar(NivelCsd.Ok, "El SAT no lo reporta revocado",
                    "se consultó la lista de revocación y el certificado no aparece ahí.");
            }
        }
        catch (Exception ex)
        {
            // Any exception during the online check becomes a warning, so turning consultarSat on
            // never makes Validar throw.
            informe.Agregar(NivelCsd.Advertencia, "No se pudo preguntar al SAT si está revocado",
                "la consulta falló: " + ex.Message);
        }
    }

    // -----------------------------------------------------------------
    // Datos del Subject
    // -----------------------------------------------------------------

    /// <summary>
    /// El número de certificado: los bytes del número de serie del certificado, en orden
    /// big-endian, leídos como caracteres; en los CSD del SAT son 20 dígitos.
    /// </summary>
    /// <returns>Número de 20 dígitos, o <c>null</c> si el serie no tiene esa forma.</returns>
    public static string NumeroDeCertificado(X509Certificate2 certificado)
    {
        try
        {
            // GetSerialNumber returns the bytes in little-endian order, so reversing gives
            // big-endian; each byte is then read as a character.
            string invertido = new string(
                certificado.GetSerialNumber().Reverse().Select(b => (char)b).ToArray());
            // Anything that is not exactly 20 ASCII digits gives null instead of a partial number.
            return invertido.Length == 20 && invertido.All(char.IsAsciiDigit)
                ? invertido
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// El RFC del titular: en los certificados del SAT viene como OID
    /// <c>2.5.4.45</c> ("x500UniqueIdentifier" o "OID.2.5.4.45" según la
    /// versión), a veces con sufijo ("XAXX010101000/3"); también se revisan
    /// <c>SERIALNUMBER</c> y <c>OU</c>. Revisa los campos en ese orden y se queda con lo que
    /// va antes de la diagonal si parece un RFC (13 o 12 chars).
    /// </summary>
    public static string RfcDelSujeto(X509Certificate2 certificado)
    {
        // Nombres con los que .NET puede presentar el campo del RFC según la versión.
        string[] claves = ["OID.2.5.4.45", "2.5.4.45", "x500UniqueIdentifier", "SERIALNUMBER", "OU"];
        // The first key whose value looks like an RFC wins, so the OID names take priority over
        // SERIALNUMBER and OU.
        foreach (string clave in claves)
        {
            string valor = ValorDelSujeto(certificado, clave);
            if (string.IsNullOrWhiteSpace(valor))
            {
                continue;
            }
            // Only the part before the first '/' is kept, for example "XAXX010101000/3" becomes
            // "XAXX010101000".
            string rfc = valor.Split('/')[0].Trim();
            if (EsRfc(rfc))
            {
                return rfc.ToUpperInvariant();
            }
        }
        return null;
    }

    /// <summary>¿Parece un RFC (persona física de 13, moral o extranjero de 12)?</summary>
    public static bool EsRfc(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }
        string limpio = texto.Trim();
        // This is a shape check only: 12 or 13 ASCII letters or digits, with no check of the date
        // part or the verifier digit.
        return (limpio.Length == 12 || limpio.Length == 13)
            && limpio.All(char.IsAsciiLetterOrDigit);
    }

    private static string ValorDelSujeto(X509Certificate2 certificado, string clave)
    {
        // Splitting on every comma cuts quoted values that contain commas, so a field like that
        // can come back truncated.
        foreach (string parte in certificado.Subject.Split(','))
        {
            string limpio = parte.Trim();
            int igual = limpio.IndexOf('=');
            // Parts with no '=' or an empty name are skipped; the first non-empty value for the
            // key is used.
            if (igual <= 0)
            {
                continue;
            }
            string nombre = limpio[..igual].Trim();
            if (!string.Equals(nombre, clave, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string valor = limpio[(igual + 1)..].Trim();
            if (valor.Length > 0)
            {
                return valor;
            }
        }
        return null;
    }
}
