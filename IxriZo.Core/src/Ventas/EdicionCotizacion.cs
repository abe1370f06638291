namespace IxriZo.Core.Ventas;

/// <summary>
/// Veredicto de <see cref="EdicionCotizacion.PuedeReescribir"/>: si se puede reescribir, si se
/// ofrece guardar como nueva y el motivo.
/// </summary>
public readonly struct VeredictoEdicion
{
    /// <summary>Verdadero si se puede escribir encima de la cotización.</summary>
    public bool SePuede { get; }

    /// <summary>Verdadero si, aunque no se puede reescribir, sí se puede guardar como cotización NUEVA.</summary>
    public bool OfrecerNueva { get; }

    /// <summary>El porqué (o, si <see cref="SePuede"/>, una nota suave).</summary>
    public string Motivo { get; }

    /// <summary>
    /// Internal so verdicts are made only by EdicionCotizacion; a default struct has both flags
    /// false and a null reason.
    /// </summary>
    internal VeredictoEdicion(bool sePuede, bool ofrecerNueva, string motivo)
    {
        SePuede = sePuede;
        OfrecerNueva = ofrecerNueva;
        Motivo = motivo;
    }
}

/// <summary>
/// Regla que decide si una cotización abierta se puede reescribir o si ya se convirtió en
/// venta y debe guardarse como cotización nueva.
/// </summary>
public static class EdicionCotizacion
{
    /// <summary>
    /// Decide si una cotización abierta se puede reescribir encima, sin consultar nada.
    /// </summary>
    /// <param name="vendida">La bandera de venta (true = ya se cobró). Null cuando no hay
    /// dato: entonces decide <paramref name="estado"/>.</param>
    /// <param name="estado">Estado de la cotización, texto libre; se compara recortado, en
    /// minúsculas y sin acentos.</param>
    /// <param name="esSuspension">
    /// <c>true</c> si la venta está suspendida. Solo cambia la redacción de
    /// <see cref="VeredictoEdicion.Motivo"/>; <see cref="VeredictoEdicion.SePuede"/> y
    /// <see cref="VeredictoEdicion.OfrecerNueva"/> no dependen de él.
    /// </param>
    public static VeredictoEdicion PuedeReescribir(bool? vendida, string? estado, bool esSuspension)
    {
        // A known sale flag takes precedence over the state text, even when the state reads as
        // closed or open.
        if (vendida == true)
        {
            return new VeredictoEdicion(false, true, Negativa(esSuspension));
        }

        if (vendida == false)
        {
            return new VeredictoEdicion(true, false, "Esta cotización todavía no se ha vendido: se puede reescribir.");
        }

        // sin dato de venta (null): el estado es la única señal y es texto libre.
        if (EsEstadoCerrado(estado))
        {
            // A closed state with no sale flag is treated like a completed sale: no overwrite, and
            // saving as new is offered.
            return new VeredictoEdicion(false, true, Negativa(esSuspension));
        }

        // With no sale flag and no recognised closed state, including a null or blank state,
        // overwriting is allowed.
        return new VeredictoEdicion(true, false,
            "No hay con qué saber si esta cotización ya se vendió, así que se puede reescribir.");
    }

    /// <summary>
    /// Valores de estado que significan "esta cotización ya no es escribible".
    /// </summary>
    public static bool EsEstadoCerrado(string? estado)
    {
        string normalizado = Normalizar(estado);
        // An empty or whitespace state is never closed, so a missing state allows overwriting.
        if (normalizado.Length == 0) return false;
        // Only exact whole words match after normalising; "vendida parcial" or "venta" do not
        // count as closed.
        return normalizado == "vendida"
            || normalizado == "vendido"
            || normalizado == "facturada"
            || normalizado == "facturado"
            || normalizado == "cerrada"
            || normalizado == "cerrado"
            || normalizado == "cancelada"
            || normalizado == "cancelado";
    }

    /// <summary>
    /// Redacción del motivo negativo, común a las dos ramas (ya cobrada, o estado cerrado).
    /// </summary>
    private static string Negativa(bool esSuspension) => esSuspension
        ? "Esta cotización ya se convirtió en venta, así que no se puede reescribir: se "
          + "borraría el detalle con el que se cobró. La venta se suspende como cotización NUEVA."
        : "Esta cotización ya se convirtió en venta, así que no se puede reescribir: se "
          + "borraría el detalle con el que se cobró y el papel del cliente dejaría de "
          + "coincidir con el sistema. Se guarda como cotización NUEVA.";

    private static string Normalizar(string? s)
    {
        // Null and whitespace normalise to empty, which EsEstadoCerrado treats as not closed.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // recorta, pasa a minúsculas y quita los acentos de las vocales
        var limpio = s.Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder(limpio.Length);
        foreach (var ch in limpio)
        {
            // Only accented vowels and ü are replaced; other characters such as ñ stay as they
            // are.
            sb.Append(ch switch
            {
                'á' => 'a',
                'é' => 'e',
                'í' => 'i',
                'ó' => 'o',
                'ú' => 'u',
                'ü' => 'u',
                _ => ch,
            });
        }
        return sb.ToString();
    }
}
