namespace IxriZo.Core.Contabilidad;

/// <summary>Forma pura del arreglo para aclarar un sobrante según a quién pertenece.</summary>
/// <param name="PorAclarar">Cuenta del pasivo que se cancela (cuentas por pagar / sobrantes por aclarar).</param>
/// <param name="Aclarados">Cuenta de sobrantes de caja cuando el dinero es de la tienda y se queda.</param>
/// <param name="Boveda">Bóveda de donde sale el dinero cuando se DEVUELVE (una reclasificación).</param>
/// <param name="Caja">Caja de donde sale el dinero cuando se DEVUELVE (una reclasificación).</param>
public sealed record CuentasAclaracionSobrante(string PorAclarar, string Aclarados, string Boveda, string Caja);

/// <summary>
/// Plan contable de la ACLARACIÓN de un sobrante de caja que quedó pendiente al
/// contabilizar el corte.
///
/// Qué se registra:
///
///     Abono  cuentas por pagar   $X   (se cancela el adeudo que se creó con el corte)
///     Cargo  Sobrantes de caja   $X   (si es de la tienda: se queda)
///            o Bóveda/Caja       $X   (si se devuelve a su dueño: sale del efectivo)
///
/// El corte MANTIENE su asiento original intacto. Este asiento corrige solo lo que el
/// corte dejó pendiente, así que si después se anula la aclaración, el sobrante vuelve
/// a estar como estaba.
/// </summary>
public static class PolizaAclaracionSobrantePlan
{
    /// <summary>Origen de los asientos de aclaración de sobrante.</summary>
    public const string Origen = "AclaracionSobrante";

    /// <summary>Concepto del asiento.</summary>
    public const string ConceptoSobrante = "Sobrante de caja por aclarar";

    // ─── Anular el corte cuando su sobrante ya está aclarado ───
    public static string MotivoNoSeAnulaElCorte(string folioCorte, int idAclaracion, string folioAclaracion)
        => $"La póliza del corte {folioCorte} no se anula: el sobrante de ese corte ya está aclarado (póliza #{idAclaracion}" +
           (string.IsNullOrWhiteSpace(folioAclaracion) ? "" : ", " + folioAclaracion.Trim()) +
           "). Anule primero esa aclaración y después la póliza del corte; si no, la aclaración se quedaría " +
           "cancelando un sobrante que el libro ya no tiene. Cuando el corte se vuelva a contabilizar, aclare " +
           "otra vez su sobrante. No se anuló nada.";

    /// <summary>Construye la póliza que aclara lo que queda del sobrante.</summary>
    public static PlanAclaracionSobrante Construir(
        decimal pendiente, DestinoSobrante destino, string? motivoUsuario,
        CuentasAclaracionSobrante? cuentas, string folioCorte)
    {
        var vacio = Array.Empty<PartidaIngreso>();
        // Rounds to cents before any check, so a remainder below half a cent (for example 0.004)
        // counts as zero and the overage is treated as already settled; 0.005 becomes 0.01 and is
        // still settled.
        var monto = decimal.Round(pendiente, 2, MidpointRounding.AwayFromZero);

        // Zero or negative remainders never produce an entry; an empty Partidas list is what makes
        // Emite false.
        if (monto <= 0m)
            return new PlanAclaracionSobrante(vacio, "Ese sobrante ya está aclarado: no queda nada pendiente.");

        // The trimmed note must have at least five characters, because it goes into the line
        // description and is the only explanation the entry keeps.
        if (string.IsNullOrWhiteSpace(motivoUsuario) || motivoUsuario.Trim().Length < 5)
            return new PlanAclaracionSobrante(vacio,
                "Escriba por qué se aclara así (al menos unas palabras): es lo que va a explicar este asiento.");

        // This check comes before the destination is chosen because the liability line is built in
        // both branches.
        if (cuentas is null || string.IsNullOrWhiteSpace(cuentas.PorAclarar))
            return new PlanAclaracionSobrante(vacio,
                "Falta la cuenta de SOBRANTES POR ACLARAR en el catálogo: sin ella no hay pasivo que cancelar.");

        // El destino decide a qué cuenta contraria y con qué leyenda se va.
        string destinoCuenta;
        string detalleDestino;
        if (destino == DestinoSobrante.Aclarado)
        {
            destinoCuenta = cuentas.Aclarados;
            detalleDestino = "Sobrante aclarado: es de la tienda";
            if (string.IsNullOrWhiteSpace(destinoCuenta))
                return new PlanAclaracionSobrante(vacio,
                    "Falta la cuenta de SOBRANTES DE CAJA (aclarados, otros productos) en el catálogo.");
        }
        else
        {
            // When the money is returned, the vault takes precedence and the till is used only
            // when no vault account is set; the description follows the same choice so it names
            // the account actually credited.
            destinoCuenta = string.IsNullOrWhiteSpace(cuentas.Boveda) ? cuentas.Caja : cuentas.Boveda;
            detalleDestino = string.IsNullOrWhiteSpace(cuentas.Boveda)
                ? "Sobrante devuelto a su dueño (sale de caja)"
                : "Sobrante devuelto a su dueño (sale de la bóveda)";
            if (string.IsNullOrWhiteSpace(destinoCuenta))
                return new PlanAclaracionSobrante(vacio,
                    "Falta la cuenta de BÓVEDA (o la de CAJA) en el catálogo: no se sabe de dónde salió el dinero.");
        }

        // Trimmed once here, so the text in the entry matches the text that was validated.
        var motivo = motivoUsuario.Trim();
        var partidas = new[]
        {
            // Se cancela el adeudo que se creó con el corte: baja el pasivo.
            new PartidaIngreso(cuentas.PorAclarar,
                $"Sobrante del corte {folioCorte} aclarado: {motivo}", monto, 0m),
            // El dinero se reconoce: o se queda en los sobrantes de la tienda, o sale
            // de la caja / la bóveda (una reclasificación documentada), y con eso cuadra.
            new PartidaIngreso(destinoCuenta, $"{detalleDestino}", 0m, monto)
        };

        // The debit to PorAclarar and the credit to the destination carry the same rounded amount,
        // so the entry always balances; a pending of 1234.5 gives the message text "1,234.50"
        // whatever the server culture.
        return new PlanAclaracionSobrante(partidas,
            $"Se aclaró el sobrante de {monto.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} del corte {folioCorte}.");
    }
}
