using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using IxriZo.Configuracion;

namespace IxriZo.Helpers;

/// <summary>
/// Protección de secretos (contraseña de SQL, licencia) en app.conf.
///
/// Dos formatos de cifrado, de los que lo primero disponible manda al guardar:
///
///  1. <c>AESK1:</c> — <see cref="AesGcm"/> con la llave derivada del
///     <c>SECRETOS_KEY</c> de <c>conexion.ini</c>. Lo pueden leer todas las
///     cajas que tengan la misma llave, aunque sean otras máquinas.
///  2. <c>DPAPI:</c> — DPAPI (Windows) ligado a <c>LocalMachine</c> y entropía
///     estática. Solo los procesos en la misma máquina pueden desencriptar.
///     Queda de respaldo cuando no hay llave de despliegue y de compatibilidad
///     con los secretos ya guardados así; <see cref="TryUnprotect"/> lo sigue
///     leyendo siempre.
///
/// Sin ninguno de los dos, el valor queda en texto plano con un warning. Para
/// pasar a cifrado de llave de despliegue basta fijar <c>SECRETOS_KEY</c> en
/// todas las cajas y volver a capturar cada secreto una vez: el secreto nuevo
/// sale en <c>AESK1:</c>, legible en todas.
/// </summary>
public static class SecretProtector
{
    private const string PREFIJO_DPAPI = "DPAPI:";
    private const string PREFIJO_AES = "AESK1:";

    /// <summary>Nombre de la llave de despliegue en conexion.ini.</summary>
    private const string CLAVE_INI = "SECRETOS_KEY";

    // ---------------------------------------------------------------------
    // Llave de despliegue: SHA256(SECRETOS_KEY) → AES-256-GCM.
    //
    // Formato AESK1: = base64( nonce[12] | tag[16] | ciphertext ). El tag
    // autentica, así que una llave equivocada (o un valor alterado a mano)
    // falla en Decrypt en vez de devolver basura muda.
    // ---------------------------------------------------------------------

    /// <summary>Parámetros AEAD. 12/16 son los tamaños canónicos de GCM.</summary>
    private const int NonceLen = 12;
    /// <summary>
    /// The tag length here must match the packed layout and the slicing in TryUnprotect.
    /// </summary>
    private const int TagLen = 16;

    /// <summary>El aviso de «no hay SECRETOS_KEY» ya se escribió en este proceso.</summary>
    private static bool _avisoSinLlave;

    /// <summary>SHA256(SECRETOS_KEY) ya normalizado (trim), o null si no hay llave.</summary>
    private static byte[] LlaveDespliegue()
    {
        string? llave;
        // A configuration read failure counts as having no key, so DPAPI is used.
        try { llave = AppConfig.GetGeneral(CLAVE_INI, string.Empty) ?? string.Empty; }
        catch { llave = string.Empty; }

        if (string.IsNullOrWhiteSpace(llave)) return null;
        // The key is trimmed before hashing, so stray spaces in conexion.ini do not change it;
        // SHA-256 always gives 32 bytes, which is an AES-256 key.
        return SHA256.HashData(Encoding.UTF8.GetBytes(llave.Trim()));
    }

    /// <summary>
    /// True SOLO si el valor está cifrado con la llave de <b>esta máquina</b> (DPAPI).
    /// Un secreto en texto plano o en <c>AESK1:</c> no cuenta.
    /// </summary>
    public static bool EsCifradoPorMaquina(string? valor)
        => !string.IsNullOrEmpty(valor) && valor.StartsWith(PREFIJO_DPAPI, StringComparison.Ordinal);

    /// <summary>
    /// True si hay <c>SECRETOS_KEY</c> en conexion.ini, o sea si
    /// <see cref="Protect"/> cifra con <c>AESK1:</c> (portable entre cajas) en
    /// vez de con <c>DPAPI:</c> (solo legible en esta máquina).
    /// </summary>
    public static bool HayLlaveDeDespliegue() => LlaveDespliegue() != null;

    /// <summary>
    /// Cifra `plain` y devuelve un valor en uno de dos formatos, en orden de
    /// preferencia (lo primero disponible gana):
    ///
    /// 1. <c>AESK1:</c> — AES-256-GCM con la llave de despliegue SECRETOS_KEY.
    ///    Legible en todas las cajas con la misma llave.
    /// 2. <c>DPAPI:</c> — DPAPI ligado a LocalMachine. SOLO legible en la máquina
    ///    que lo cifró.
    ///
    /// Si el valor ya viene con cualquiera de los dos prefijos se regresa sin
    /// tocar (idempotente). Si DPAPI no está disponible, regresa el plano con un
    /// warning.
    /// </summary>
    public static string Protect(string plain)
    {
        // Null and empty both come back as empty, never null.
        if (string.IsNullOrEmpty(plain)) return string.Empty;

        // Ya cifrado: re-cifrarlo daría `DPAPI:DPAPI:...` o `AESK1:AESK1:...`,
        // que TryUnprotect no sabría leer.
        if (plain.StartsWith(PREFIJO_AES, StringComparison.Ordinal))
            return plain;
        if (plain.StartsWith(PREFIJO_DPAPI, StringComparison.Ordinal))
            return plain;

        // The key is re-read on every call, so adding SECRETOS_KEY takes effect without
        // restarting.
        var llave = LlaveDespliegue();
        if (llave != null)
        {
            // El cifrado va sobre los bytes UTF-8 de la cadena; al descifrar se usa
            // el mismo UTF-8.
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                // A fresh random nonce on every call; reusing a nonce with the same GCM key breaks
                // its confidentiality.
                var nonce = RandomNumberGenerator.GetBytes(NonceLen);
                // GCM is a stream mode, so the ciphertext has the same length as the plaintext.
                var cipher = new byte[bytes.Length];
                var tag = new byte[TagLen];

                using (var gcm = new AesGcm(llave, TagLen))
                    gcm.Encrypt(nonce, bytes, cipher, tag);

                // The layout is nonce, then tag, then ciphertext; TryUnprotect depends on this
                // exact order.
                var paquete = new byte[NonceLen + TagLen + cipher.Length];
                Buffer.BlockCopy(nonce, 0, paquete, 0, NonceLen);
                Buffer.BlockCopy(tag, 0, paquete, NonceLen, TagLen);
                Buffer.BlockCopy(cipher, 0, paquete, NonceLen + TagLen, cipher.Length);

                return PREFIJO_AES + Convert.ToBase64String(paquete);
            }
            catch (Exception ex)
            {
                // An AES failure falls back to DPAPI instead of failing the save.
                AppLogger.Error("[SecretProtector] falló el cifrado con la llave de despliegue; se intentará DPAPI", ex);
            }
        }
        else if (!_avisoSinLlave)
        {
            // Solo se avisa UNA vez por proceso.
            _avisoSinLlave = true;
            AppLogger.Warn("[SecretProtector] no hay SECRETOS_KEY en conexion.ini: los secretos se cifran con la llave de ESTA máquina (DPAPI) y las demás cajas no podrán leerlos. Fije el MISMO SECRETOS_KEY en todas las cajas del cliente y vuelva a capturar los secretos una vez.");
        }

        try
        {
            // LocalMachine scope lets any process or user on this machine decrypt it, but no other
            // machine can.
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plain),
                _entropia,
                DataProtectionScope.LocalMachine);
            return PREFIJO_DPAPI + Convert.ToBase64String(bytes);
        }
        catch (PlatformNotSupportedException)
        {
            AppLogger.Warn("DPAPI no disponible en esta plataforma — secreto se guardará en plano");
            // Returning plain text keeps the secret usable; TryUnprotect later reads unprefixed
            // text as is.
            return plain;
        }
        catch (Exception ex)
        {
            AppLogger.Error("SecretProtector.Protect falló", ex);
            // En caso de error, déjalo en plano antes que perder el secreto.
            return plain;
        }
    }

    /// <summary>
    /// Descifra un valor con el formato que corresponda. Devuelve <c>string.Empty</c>
    /// cuando el descifrado no se pudo hacer (cifrado por otra máquina, o con una
    /// llave de despliegue distinta a la de esta caja).
    /// </summary>
    public static string Unprotect(string cipher)
    {
        // The failure reason is discarded, so a decryption failure is indistinguishable from an
        // empty secret.
        TryUnprotect(cipher, out var valor, out _);
        return valor;
    }

    /// <summary>
    /// Descifra <paramref name="cipher"/>. Regresa True cuando ya hay un valor usable en
    /// <paramref name="valor"/>: un descifrado exitoso O un secreto que viene en texto plano (sin
    /// prefijo), que no se toca. False únicamente cuando el descifrado se intentó y NO se pudo;
    /// ahí <paramref name="valor"/> va vacío y <paramref name="motivo"/> dice por qué, para que
    /// quien llama pueda avisar en vez de ir a conectar con una clave en blanco.
    /// </summary>
    public static bool TryUnprotect(string? cipher, out string valor, out string motivo)
    {
        valor = string.Empty;
        motivo = string.Empty;
        // An empty input counts as success with an empty value, not as a failure.
        if (string.IsNullOrEmpty(cipher)) return true;                   // nada que descifrar

        // Unprefixed values are plain text, so prefixes are checked in ordinal, case-sensitive
        // form.
        if (!cipher.StartsWith(PREFIJO_AES, StringComparison.Ordinal)
            && !cipher.StartsWith(PREFIJO_DPAPI, StringComparison.Ordinal))
        {
            valor = cipher;                                              // texto plano, se entrega tal cual
            return true;
        }

        if (cipher.StartsWith(PREFIJO_AES, StringComparison.Ordinal))
        {
            var llave = LlaveDespliegue();
            if (llave == null)
            {
                motivo = "el secreto está cifrado con la llave de despliegue, pero esta caja no tiene SECRETOS_KEY en conexion.ini";
                AppLogger.Error("[SecretProtector] " + motivo);
                return false;
            }
            try
            {
                var paquete = Convert.FromBase64String(cipher.Substring(PREFIJO_AES.Length));
                // A value shorter than nonce plus tag cannot be valid; throwing here sends it to
                // the same failure path.
                if (paquete.Length < NonceLen + TagLen)
                    throw new CryptographicException("longitud inválida");

                var nonce = new byte[NonceLen];
                var tag = new byte[TagLen];
                Buffer.BlockCopy(paquete, 0, nonce, 0, NonceLen);
                Buffer.BlockCopy(paquete, NonceLen, tag, 0, TagLen);
                var cipherLen = paquete.Length - NonceLen - TagLen;
                var cipherTxt = new byte[cipherLen];
                Buffer.BlockCopy(paquete, NonceLen + TagLen, cipherTxt, 0, cipherLen);

                var plano = new byte[cipherLen];
                // Decrypt checks the tag and throws on a wrong key or altered data, so no wrong
                // text is ever returned.
                using (var gcm = new AesGcm(llave, TagLen))
                    gcm.Decrypt(nonce, cipherTxt, tag, plano);

                valor = Encoding.UTF8.GetString(plano);
                return true;
            }
            catch (Exception ex)
            {
                // Bad base64 also ends up here and is reported as a key mismatch.
                motivo = "el secreto no coincide con la SECRETOS_KEY de esta caja (¿llave distinta a la de la caja donde se capturó?)";
                AppLogger.Error("[SecretProtector] " + motivo, ex);
                return false;
            }
        }

        try
        {
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(cipher.Substring(PREFIJO_DPAPI.Length)),
                _entropia,
                DataProtectionScope.LocalMachine);
            valor = Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch (Exception ex)
        {
            motivo = "el secreto se cifró en OTRA computadora (DPAPI es por máquina). Vuelva a capturarlo en esta caja, o configure SECRETOS_KEY en todas las cajas y capture el secreto una vez.";
            AppLogger.Error("[SecretProtector] " + motivo, ex);
            return false;
        }
    }

    /// <summary>
    /// The entropy must stay byte-for-byte identical, or existing DPAPI: values become unreadable.
    /// </summary>
    private static readonly byte[] _entropia = Encoding.UTF8.GetBytes("IxriZo-v157-entropy");
}
