namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El CICLO de vida de un documento preliminar (póliza en borrador).
///
/// Un borrador queda guardado con sus renglones, fuera de los libros: revisable,
/// modificable y eliminable hasta que se decide aprobarlo o descartarlo.
/// </summary>
public static class PolizaBorradorPlan
{
    /// <summary>
    /// El valor de <c>Estatus</c> del documento preliminar.
    /// </summary>
    public const string EstatusBorrador = "Borrador";
    public const string EstatusRegistrada = "Registrada";

    /// <summary>
    /// Mínimo de caracteres del MOTIVO al descartar: basta para evitar un
    /// «borrar» mudo del que no queda rastro, y nada más. Un texto vacío pasaría la
    /// prueba sin decir nada, que es exactamente lo que aquí no vale.
    /// </summary>
    public const int MinimoMotivo = 5;

    /// <summary>¿Este &lt;Estatus&gt; es un documento preliminar? (Insensible a
    /// mayúsculas y a espacios en los extremos.)</summary>
    public static bool EsBorrador(string? estatus) =>
        string.Equals(estatus?.Trim(), EstatusBorrador, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Un documento preliminar se edita y se borra; una póliza contabilizada no.
    /// </summary>
    public static bool PuedeEditarse(string? estatus) => EsBorrador(estatus);

    /// <inheritdoc cref="PuedeEditarse"/>
    public static bool PuedeBorrarse(string? estatus) => EsBorrador(estatus);

    /// <summary>
    /// Si un documento preliminar se puede APROBAR: pasar a «Registrada», tomar su
    /// consecutivo del Anexo 24 y meterse así a los libros. Exige que sea borrador,
    /// que tenga al menos dos renglones, que cuadre, que no esté en ceros y que su
    /// periodo no esté cerrado.
    /// </summary>
    public static PlanAprobacion PuedeAprobarse(
        string? estatus, int partidas, decimal totalCargos, decimal totalAbonos,
        bool periodoCerrado)
    {
        // The status is trimmed and compared ignoring case, so " borrador " qualifies; a null
        // status is shown as empty in the message.
        if (!EsBorrador(estatus))
            return PlanAprobacion.No("Esta póliza no es un documento preliminar: su estatus es «" +
                (estatus?.Trim() ?? "") + "». Aprobar es meter el asiento a los libros, y el que ya " +
                "está dentro no se vuelve a meter — se corrige con un contra-asiento.");
        // Zero or negative counts get their own message before the single-line check below.
        if (partidas <= 0)
            return PlanAprobacion.No("El documento preliminar no tiene renglones. Un asiento sin " +
                "partidas no mueve ninguna cuenta: captúrelos antes de aprobarlo.");
        // Un asiento de un solo renglón no es de partida doble: no se aprueba.
        if (partidas < 2)
            return PlanAprobacion.No("El documento preliminar tiene un solo renglón. Un asiento " +
                "de partida doble necesita al menos dos: de dónde sale y a dónde entra.");
        // The difference is rounded to four places and tolerated below one cent, so totals like
        // 100.004 against 100.00 still approve.
        var diferencia = Math.Round(totalCargos - totalAbonos, 4);
        if (Math.Abs(diferencia) >= 0.01m)
            return PlanAprobacion.No($"El documento preliminar NO cuadra: cargos " +
                $"{totalCargos:N2} contra abonos {totalAbonos:N2} (diferencia {diferencia:N2}). " +
                "No se aprueba — un asiento descuadrado desbalancea la balanza del mes, y de ahí " +
                "salen los estados financieros y la declaración.");
        // Checked after balance so an all-zero draft reports this message rather than passing as
        // balanced.
        if (totalCargos == 0 && totalAbonos == 0)
            return PlanAprobacion.No("El documento preliminar está en ceros. Cuadra, pero no " +
                "asienta nada: aprobarlo dejaría una póliza vacía con su número del Anexo 24 " +
                "gastado.");
        if (periodoCerrado)
            return PlanAprobacion.No("El periodo contable de esta póliza está CERRADO. El " +
                "documento preliminar se puede capturar con el mes cerrado —para eso es—, pero " +
                "aprobarlo es contabilizarlo, y eso cambiaría un mes que ya se declaró. Reabra el " +
                "periodo (queda rastro de quién y cuándo) o cambie la fecha de la póliza al mes abierto.");
        return PlanAprobacion.Si($"Se aprueba: {partidas} renglón(es) por {totalCargos:N2}. Al " +
            "aprobarse pasa a «Registrada», TOMA su consecutivo del Anexo 24 —que un borrador no " +
            "consume, para que borrarlo no deje hueco en la serie— y desde ese momento entra a la " +
            "balanza, a los estados financieros y al XML. Ya no se podrá editar ni borrar: se " +
            "corregirá con un contra-asiento.");
    }

    /// <summary>
    /// ¿Se puede DESCARTAR (borrar de verdad) un documento preliminar?
    ///
    /// Un BORRADOR no consumió folio ni toca ningún saldo: borrarlo no deja hueco en la
    /// serie del Anexo 24. Se exige un motivo para que quede en la bitácora.
    /// </summary>
    public static PlanAprobacion PuedeDescartarse(string? estatus, string motivo)
    {
        // Anything not a draft, including a null status, is refused whatever reason is given.
        if (!EsBorrador(estatus))
            return PlanAprobacion.No("Solo se descarta un documento preliminar. Esta póliza está " +
                "«" + (estatus?.Trim() ?? "") + "», o sea que ya entró a los libros: se deshace con " +
                "un CONTRA-ASIENTO, que deja los dos renglones a la vista, y nunca borrándola.");
        // Null counts as empty, and only trimmed text counts, so five spaces do not satisfy the
        // minimum of five characters.
        if ((motivo ?? "").Trim().Length < MinimoMotivo)
            return PlanAprobacion.No("Falta el motivo por el que se descarta. El borrador " +
                "desaparece de verdad, así que el motivo es lo ÚNICO que va a quedar de él en la bitácora.");
        return PlanAprobacion.Si("Se descarta. No deja hueco en la serie del Anexo 24 porque un " +
            "borrador no consume consecutivo, y no cambia ningún saldo porque nunca estuvo en los " +
            "libros. Queda el renglón de la bitácora con el motivo.");
    }

    /// <summary>
    /// Por qué sí o por qué no, en una pieza.
    /// </summary>
    public readonly record struct PlanAprobacion(bool Procede, string Motivo)
    {
        public static PlanAprobacion No(string motivo) => new(false, motivo);
        public static PlanAprobacion Si(string motivo) => new(true, motivo);
    }
}
