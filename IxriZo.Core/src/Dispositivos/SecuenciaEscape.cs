using System.Globalization;

namespace IxriZo.Core.Dispositivos;

/// <summary>Interpreta la secuencia de escape que se manda a la impresora para abrir el cajón, y la revisa antes de
/// usarla.</summary>
/// <remarks>
/// <para><b>Por qué se escribe byte por byte y no como texto con códigos.</b> Los manuales dan los bytes en tres
/// formatos distintos: decimal (<c>27,112,0,25,250</c>), hexadecimal sin prefijo (<c>1B 70 00 19 FA</c>) y con
/// prefijo (<c>0x1B</c>). Se aceptan los tres, token por token: un token con letras solo puede ser hexadecimal,
/// así que <c>1B</c> jamás se interpreta como decimal.</para>
/// <para><b>Por qué se revisa antes de cada uso y no solo al guardar.</b> Una secuencia mal capturada no hace ruido:
/// las demás cosas se siguen viendo bien —el texto del recibo sale— y el cajón no abre, o peor, la impresora queda
/// imprimiendo lo que llegó de más en los tickets siguientes. El cajero no ata ningún cabo, y se da cuenta días
/// después.</para>
/// <para>Esta clase es <b>pura</b> a propósito: separa, traduce y mide, sin tocar la configuración ni la
/// impresora, para poder probar el criterio sin drivers.</para>
/// </remarks>
public static class SecuenciaEscape
{
    /// <summary>Tope humano. Una secuencia de apertura de cajón son cinco bytes y una de visor cinco o seis; se deja
    /// margen (64), pero NO porque haya que mandar más datos. Pasado este número lo más probable es que se haya
    /// copiado de otro campo o que se haya escrito texto en lugar de bytes.</summary>
    public const int MaximoBytes = 64;

    /// <summary>Interpreta lo capturado. Lo que no se puede leer con certeza <b>no se manda</b>.</summary>
    public static SecuenciaLeida Leer(string? capturado)
    {
        // Blank input is not an error: it returns no bytes with Invalida false, meaning this
        // printer has no drawer to open.
        var texto = (capturado ?? string.Empty).Trim();
        if (texto.Length == 0)
            return new SecuenciaLeida(Array.Empty<byte>(), false, string.Empty);

        // Se acepta coma, espacio, punto y coma o salto de línea como separador. Es la única concesión a la forma
        // de escribirlo: dentro de cada token el formato tiene que ser inequívoco.
        var partes = texto.Split(new[] { ',', ' ', '\t', '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Input made only of separators (for example ",,;") also counts as blank, not as invalid.
        if (partes.Length == 0)
            return new SecuenciaLeida(Array.Empty<byte>(), false, string.Empty);

        // The length is checked on the token count before any parsing, so a long pasted text is
        // rejected without parsing every token.
        if (partes.Length > MaximoBytes)
            return new SecuenciaLeida(Array.Empty<byte>(), true,
                $"La secuencia tiene {partes.Length} bytes y el máximo es {MaximoBytes}. " +
                "No se manda nada: una secuencia tan larga suele ser un error de captura, y mandarla dejaría la " +
                "impresora imprimiendo basura antes de cada documento.");

        // The whole sequence is all or nothing: one unreadable token discards every byte already
        // read.
        var bytes = new List<byte>(partes.Length);
        foreach (var parte in partes)
        {
            if (!Byte(parte, out var b))
                return new SecuenciaLeida(Array.Empty<byte>(), true,
                    $"«{parte}» no es un byte válido. No se manda la secuencia: un byte mal leído deja la " +
                    "impresora en un estado que nadie pidió y a partir de ahí TODOS los tickets salen mal. Se " +
                    "capturan en decimal (27,112,0) o en hexadecimal (1B 70 00).");
            bytes.Add(b);
        }

        return new SecuenciaLeida(bytes, false, $"{bytes.Count} byte(s) se mandarán a la impresora.");
    }

    /// <summary>Un token de byte, en decimal o en hexadecimal (con prefijo <c>0x</c>, <c>$</c> o <c>#</c>, o con
    /// letras). Sin prefijo y solo con dígitos, 10 siempre es diez.</summary>
    private static bool Byte(string token, out byte b)
    {
        b = 0;
        var t = token.Trim();
        if (t.Length == 0) return false;

        bool hex = false;
        // After the prefix is removed the rest is always read as hex, so "0x10" is sixteen while
        // "10" is ten.
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { t = t[2..]; hex = true; }
        else if (t.StartsWith("$", StringComparison.Ordinal) || t.StartsWith("#", StringComparison.Ordinal))
        { t = t[1..]; hex = true; }

        // A bare prefix such as "0x" or "$" with nothing after it is rejected.
        if (t.Length == 0) return false;

        // Un token sin prefijo con letras ("1B") se lee en hexadecimal porque no puede ser decimal; uno que solo
        // trae dígitos se lee en decimal. La letra es la prueba de que se escribió en hexadecimal.
        if (!hex) hex = t.Any(c => !char.IsDigit(c));

        // byte.TryParse rejects anything above 255 (for example "300" or "1FF"), so an
        // out-of-range value makes the whole sequence invalid.
        return hex
            ? byte.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)
            : byte.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
    }
}

/// <summary>Lo que se logró leer de lo capturado.</summary>
public readonly struct SecuenciaLeida
{
    /// <summary>Los bytes listos para mandar. Vacía cuando <see cref="Invalida"/> es true o cuando lo capturado vino
    /// en blanco: en los dos casos el llamador no debe mandar nada.</summary>
    public IReadOnlyList<byte> Bytes { get; }

    /// <summary>True si hay algo que mandar.</summary>
    public bool Hay => Bytes.Count > 0;

    /// <summary>True cuando se capturó algo y no se pudo leer como bytes. Distingue «vacío» (operación normal: esta
    /// impresora no abre cajón, no hay nada que hacer) de «mal capturado» (hay que avisar, porque se pretendía mandar
    /// algo y no se mandó).</summary>
    public bool Invalida { get; }

    /// <summary>Explicación legible, en castellano y completa, para mostrarle al que está capturando.</summary>
    public string Motivo { get; }

    internal SecuenciaLeida(IReadOnlyList<byte> bytes, bool invalida, string motivo)
    {
        Bytes = bytes;
        Invalida = invalida;
        Motivo = motivo;
    }
}
