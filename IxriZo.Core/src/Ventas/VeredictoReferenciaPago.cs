namespace IxriZo.Core.Ventas;

using System;
using IxriZo.Core.Compras;

/// <summary>El veredicto de una sola revision. Cuando la forma de pago no pide referencia no hay aviso.</summary>
public readonly struct VeredictoReferenciaPago
{
    /// <summary>Que decidio la revision.</summary>
    public AccionReferenciaPago Accion { get; }

    /// <summary>La referencia tal como queda: la que llego limpia, o vacia cuando no hay nada que guardar.</summary>
    public string Referencia { get; }

    /// <summary>Que se le dice al que cobra: que paso y que sigue.</summary>
    public string Motivo { get; }

    /// <summary>Si le pide al operador una decision ANTES del cobro (<see cref="AccionReferenciaPago.Avisar"/>).</summary>
    public bool Avisa => Accion == AccionReferenciaPago.Avisar;

    /// <summary>
    /// The constructor is internal so a verdict can only come out of Revisar. A default struct has
    /// Referencia and Motivo null, not empty.
    /// </summary>
    internal VeredictoReferenciaPago(AccionReferenciaPago accion, string referencia, string motivo)
    {
        Accion = accion;
        Referencia = referencia;
        Motivo = motivo;
    }
}

/// <summary>
/// Revisa, antes de cobrar, que el pago traiga una referencia que lo identifique cuando su forma de pago la pide.
///
/// <para>Una referencia en blanco o de relleno no permite casar el cobro contra el estado de cuenta. Por eso se avisa en el momento y se
/// enseña a quitar la casilla, que es el arreglo real: <b>la casilla es de la FORMA de pago</b>.</para>
///
/// <para>La calidad de la referencia la decide el mismo clasificador que las compras (<see cref="ReferenciaCompra.Calificar"/>).</para>
/// </summary>
public static class ReferenciaPago
{
    /// <summary>Largo maximo de una referencia: lo que pase de aqui se corta.</summary>
    public const int LargoMaximo = 100;

    /// <summary>
    /// Revisa la referencia capturada contra el control de su forma de pago.
    /// </summary>
    /// <param name="pideReferencia">Si la forma de pago tiene la casilla marcada.</param>
    /// <param name="referencia">Lo que el operador tecleo.</param>
    /// <param name="nombreForma">Como se llama la forma, para el aviso.</param>
    public static VeredictoReferenciaPago Revisar(bool pideReferencia, string referencia, string nombreForma = null)
    {
        // Cleaning happens before the checkbox test, so even forms that do not require a reference
        // store a trimmed, truncated value.
        string limpia = Limpiar(referencia);

        // Sin la casilla no hay control que cumplir: lo que se haya capturado se conserva tal cual.
        if (!pideReferencia)
            return new VeredictoReferenciaPago(AccionReferenciaPago.NoAplica, limpia, string.Empty);

        // The form name is only used in messages; blank falls back to a generic phrase.
        string quien = string.IsNullOrWhiteSpace(nombreForma) ? "esta forma de pago" : nombreForma.Trim();
        // Grading runs on the cleaned text, so control characters and padding spaces cannot turn
        // filler into a valid reference.
        CalidadReferencia calidad = ReferenciaCompra.Calificar(limpia);

        if (calidad == CalidadReferencia.Buena)
            return new VeredictoReferenciaPago(AccionReferenciaPago.Capturada, limpia,
                "La referencia queda en el ticket y en el cobro: con ella se casa este pago contra el estado de cuenta.");

        // Faltante y relleno avisan los dos; el aviso trae la salida real.
        if (calidad == CalidadReferencia.Vacia)
            return new VeredictoReferenciaPago(AccionReferenciaPago.Avisar, string.Empty,
                $"Falta la referencia de «{quien}». Sin ella este cobro no se puede casar contra el estado de cuenta del banco, y el cliente que reclame no tendrá número que dar. Se puede cobrar igual.");

        // Every other grade counts as filler: the cleaned text is kept so it can be shown to the
        // operator, while a missing reference is stored empty.
        return new VeredictoReferenciaPago(AccionReferenciaPago.Avisar, limpia,
            $"«{limpia}» no identifica el cobro de «{quien}». Si esa forma no trae referencia, "
            + "quítele la casilla en Catálogos → Formas de Pago en vez de teclear un relleno. Se puede cobrar igual.");
    }

    /// <summary>
    /// Lo que queda de un texto libre capturado en mostrador: sin controles que partan el folio en dos, sin los ESPACIOS DOBLES que dejan cuando una persona lo teclea, y con lo que cabe en la columna.
    /// </summary>
    public static string Limpiar(string s)
    {
        // Null, empty and whitespace-only input all give an empty string, never null.
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;

        var sb = new System.Text.StringBuilder(s.Length);
        // Control characters become spaces instead of being dropped, so a tab between two parts of
        // a folio still separates them and is then collapsed.
        foreach (char c in s) sb.Append(char.IsControl(c) ? ' ' : c);

        string t = sb.ToString().Trim();
        // Los espacios dobles se colapsan en uno; lo que pase del largo maximo se corta.
        while (t.Contains("  ", StringComparison.Ordinal)) t = t.Replace("  ", " ", StringComparison.Ordinal);
        // The cut happens after trimming and collapsing, so the 100 characters kept are all
        // meaningful; the cut can still leave a trailing space.
        return t.Length <= LargoMaximo ? t : t[..LargoMaximo];
    }
}
