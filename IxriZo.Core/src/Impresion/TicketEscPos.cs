using System.Globalization;
using System.Text;

namespace IxriZo.Core.Impresion;

/// <summary>
/// El ticket de texto en bytes ESC/POS para la impresora en modo «Solo texto»: el cuerpo en la
/// tabla de caracteres de la térmica (CP437), el código de barras del folio, el QR con sus
/// renglones, los avances finales y el corte.
/// </summary>
public static class TicketEscPos
{
    /// <summary>Los modos de la impresora de tickets, en el orden en que se ofrecen.</summary>
    public static IReadOnlyList<ModoImpresora> Modos { get; } =
        new[] { ModoImpresora.Windows, ModoImpresora.Texto, ModoImpresora.Opos };

    /// <summary>Cómo se le dice a cada modo en la configuración.</summary>
    public static string Etiqueta(ModoImpresora modo) => modo switch
    {
        ModoImpresora.Texto => "Solo texto (ESC/POS)",
        ModoImpresora.Opos => "OPOS",
        _ => "El driver de Windows",
    };

    /// <summary>El modo guardado (DEV_IMPRESORA_MODO); vacío o desconocido es Windows.</summary>
    public static ModoImpresora LeerModo(string? valor)
    {
        var v = (valor ?? string.Empty).Trim();
        return v.Length > 0 && !char.IsDigit(v[0]) && Enum.TryParse<ModoImpresora>(v, true, out var m)
            && Enum.IsDefined(typeof(ModoImpresora), m) ? m : ModoImpresora.Windows;
    }

    private static readonly Encoding Cp437 = Encoding.GetEncoding(437);

    /// <summary>
    /// El texto con sólo caracteres de la tabla CP437: los signos tipográficos pasan a su forma
    /// simple y una letra acentuada que la tabla no trae (Á, Í, Ó, Ú) pierde el acento.
    /// </summary>
    public static string ParaTabla(string texto)
    {
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
        {
            if (c < 128 || EnTabla(c)) { sb.Append(c); continue; }
            switch (c)
            {
                case '\u2018': case '\u2019': case '\u00B4': sb.Append('\''); continue;
                case '\u201C': case '\u201D': sb.Append('"'); continue;
                case '\u2013': case '\u2014': sb.Append('-'); continue;
                case '\u2026': sb.Append("..."); continue;
                case '\u2022': case '\u00B7': sb.Append('*'); continue;
                case '\u00A0': sb.Append(' '); continue;
            }
            var sinAcento = c.ToString().Normalize(NormalizationForm.FormD)
                .Where(x => CharUnicodeInfo.GetUnicodeCategory(x) != UnicodeCategory.NonSpacingMark).ToArray();
            sb.Append(sinAcento.Length > 0 && sinAcento.All(x => x < 128 || EnTabla(x)) ? new string(sinAcento) : "?");
        }
        return sb.ToString();
    }

    private static bool EnTabla(char c) => Cp437.GetString(Cp437.GetBytes(new[] { c })) == c.ToString();

    /// <summary>
    /// Una copia del ticket: la secuencia inicial (o ESC @), los renglones, el código de barras del
    /// folio (CODE128), el QR seguido de sus renglones, los avances finales y el corte parcial.
    /// </summary>
    public static byte[] Componer(IEnumerable<string> renglones, string? folioCodigo, string? qrDatos,
        IEnumerable<string>? lineasQr, int lineasFinales, byte[]? inicial)
    {
        var b = new List<byte>();
        b.AddRange(inicial is { Length: > 0 } ? inicial : new byte[] { 0x1B, 0x40 });
        foreach (var r in renglones) Texto(b, r);
        if (!string.IsNullOrWhiteSpace(folioCodigo))
        {
            var datos = Encoding.ASCII.GetBytes("{B" + folioCodigo!.Trim());
            b.AddRange(new byte[] { 0x1B, 0x61, 1, 0x1D, 0x68, 80, 0x1D, 0x77, 2, 0x1D, 0x48, 2, 0x1D, 0x6B, 73, (byte)datos.Length });
            b.AddRange(datos);
            b.AddRange(new byte[] { 0x0A, 0x1B, 0x61, 0 });
        }
        if (!string.IsNullOrWhiteSpace(qrDatos))
        {
            var datos = Encoding.UTF8.GetBytes(qrDatos);
            var largo = datos.Length + 3;
            b.AddRange(new byte[] { 0x1B, 0x61, 1 });
            b.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 4, 0, 0x31, 0x41, 0x32, 0 });      // modelo 2
            b.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 6 });            // tamaño del módulo
            b.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x45, 0x31 });         // corrección M
            b.AddRange(new byte[] { 0x1D, 0x28, 0x6B, (byte)(largo % 256), (byte)(largo / 256), 0x31, 0x50, 0x30 });
            b.AddRange(datos);
            b.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30, 0x0A, 0x1B, 0x61, 0 });
            foreach (var r in lineasQr ?? Enumerable.Empty<string>()) Texto(b, r);
        }
        for (var i = 0; i < lineasFinales; i++) b.Add(0x0A);
        b.AddRange(new byte[] { 0x1D, 0x56, 1 });
        return b.ToArray();
    }

    /// <summary>La misma copia repetida <paramref name="copias"/> veces (al menos una).</summary>
    public static byte[] ComponerCopias(byte[] copia, int copias)
    {
        var n = Math.Max(1, copias);
        var r = new byte[copia.Length * n];
        for (var i = 0; i < n; i++) Buffer.BlockCopy(copia, 0, r, i * copia.Length, copia.Length);
        return r;
    }

    private static void Texto(List<byte> b, string? renglon)
    {
        b.AddRange(Cp437.GetBytes(ParaTabla(renglon ?? string.Empty)));
        b.Add(0x0A);
    }
}
