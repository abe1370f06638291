namespace IxriZo.Core.Cajas;

/// <summary>
/// Lo capturado de un RETIRO o INCREMENTO que se evalúa contra el saldo disponible de su cuenta.
/// </summary>
public sealed class RetiroCaptura
{
    public decimal Monto { get; set; }

    /// <summary>Si el movimiento SALE del efectivo. Un incremento no sale: el disponible no le aplica.</summary>
    public bool SacaDinero { get; set; } = true;

    /// <summary>La cuenta de la que se toma el dinero. <c>null</c> o 0: no se eligió.</summary>
    public int? IdFormaPago { get; set; }

    /// <summary>
    /// El NOMBRE de la cuenta que debe mostrarse en el mensaje, ya resuelto. Vacío: se menciona
    /// genéricamente como «esta forma de pago».
    /// </summary>
    public string NombreForma { get; set; } = "";

    /// <summary>
    /// Si HAY alguna forma que el cajero podría haber elegido (o sea, que el catálogo cargó). NO es lo
    /// mismo que «hay una elegida».
    /// </summary>
    public bool HayFormasQueOfrecer { get; set; }

    /// <summary>
    /// Lo que la contabilidad da a la forma elegida. <c>null</c>: no se pudo consultar.
    /// </summary>
    public decimal? Disponible { get; set; }

    /// <summary>
    /// Si un movimiento que excede lo disponible SE RECHAZA de plano o solo se advierte
    /// y se pide confirmación.
    /// </summary>
    public bool BloquearSiExcede { get; set; } = true;

    /// <summary>Desde qué monto se avisa aunque haya efectivo de sobra. Cero: no se avisa por monto.</summary>
    public decimal UmbralAviso { get; set; }
}

/// <summary>Lo que debe pasar con el movimiento.</summary>
public enum VeredictoRetiro
{
    /// <summary>Se puede guardar sin preguntar nada.</summary>
    Permitido,

    /// <summary>
    /// Se le debe pedir confirmación al operador. El motivo lo explica.
    /// </summary>
    Confirmar,

    /// <summary>
    /// No se puede guardar.
    /// </summary>
    Bloqueado,
}

public sealed class RetiroVeredicto
{
    public VeredictoRetiro Veredicto { get; init; }

    /// <summary>Vacío cuando se permite: no hay nada que explicar.</summary>
    public string Motivo { get; init; } = "";

    public bool EsPermitido => Veredicto == VeredictoRetiro.Permitido;
    public bool EsBloqueado => Veredicto == VeredictoRetiro.Bloqueado;
    public bool RequiereConfirmar => Veredicto == VeredictoRetiro.Confirmar;
}

/// <summary>
/// Si un RETIRO o INCREMENTO puede capturarse contra las cuentas del negocio: avisa ANTES de que se
/// registre un movimiento que el corte después mostraría como faltante.
/// </summary>
public static class RetiroDisponible
{
    /// <summary>
    /// Tolerancia de la comparación: cinco milésimos, para no rechazar lo que solo se pasa por el
    /// redondeo.
    /// </summary>
    public const decimal Tolerancia = 0.005m;

    public static RetiroVeredicto Evaluar(RetiroCaptura captura)
        => Evaluar(captura, ocultaImportes: false);

    /// <summary>
    /// La evaluación del movimiento; con <paramref name="ocultaImportes"/> el aviso de exceso no muestra
    /// el saldo disponible.
    /// </summary>
    public static RetiroVeredicto Evaluar(RetiroCaptura captura, bool ocultaImportes)
    {
        if (captura is null) throw new ArgumentNullException(nameof(captura));

        // Zero and negative amounts are refused before anything else, even before the form is
        // checked.
        if (captura.Monto <= 0)
            return Bloquear("Capture un importe mayor a cero.");

        // An id of zero or less counts as no form chosen, the same as null.
        if (!captura.IdFormaPago.HasValue || captura.IdFormaPago.Value <= 0)
        {
            // Se avisa DISTINTO según el caso: forma sin elegir, o catálogo que no se pudo cargar.
            return captura.HayFormasQueOfrecer
                ? Bloquear(
                    "Elija la forma de pago del movimiento.\n\n" +
                    "Sin ella el corte no sabría de qué cuenta salió el dinero.")
                : Bloquear(
                    "No se pudo cargar el catálogo de formas de pago, y sin forma este movimiento " +
                    "no se puede guardar: el dinero saldría de la caja sin bajar el saldo de " +
                    "ninguna cuenta, y aparecería como faltante en el corte.\n\n" +
                    "Revise Catálogos → Formas de pago (al menos una activa y marcada como " +
                    "\"Aplica retiros e incrementos\") o vuelva a intentarlo si se cayó la conexión.");
        }

        // Balance checks only apply to money going out; a top-up with a form passes here without
        // checking the threshold.
        if (!captura.SacaDinero) return Permitir();   // un incremento no quita nada

        var nombre = string.IsNullOrWhiteSpace(captura.NombreForma)
            ? "esta forma de pago"
            : captura.NombreForma.Trim();

        // If the balance could not be read, the operator is asked instead of being blocked, so a
        // failed query does not stop the till.
        if (!captura.Disponible.HasValue)
        {
            return Confirmar(
                $"No se pudo consultar el saldo de {nombre}, así que no hay cómo verificar que " +
                $"alcance para ${captura.Monto:N2}.\n\n" +
                "¿Registrar el movimiento de todos modos?");
        }

        var disponible = captura.Disponible.Value;
        // Amounts over the available balance by five thousandths or less pass. Example: 100.004
        // against 100 passes; 100.01 does not.
        if (captura.Monto - disponible > Tolerancia)
        {
            // With amounts hidden, the block message comes from the shared helper so the available
            // balance is never shown.
            if (captura.BloquearSiExcede && ocultaImportes)
                return Bloquear(
                    ImportesVisiblesCaja.MotivoExcede(captura.Monto, disponible, nombre, ocultaImportes, false) +
                    Environment.NewLine + Environment.NewLine +
                    "Esta caja no permite dejar la cuenta en negativo.");

            // Zero or negative balance gets its own message, since offering "up to" a non-positive
            // amount would make no sense.
            if (captura.BloquearSiExcede)
                return Bloquear(disponible <= 0
                    ? $"No hay nada disponible en {nombre} (saldo ${disponible:N2}), así que no se " +
                      $"puede sacar ${captura.Monto:N2}.\n\n" +
                      "Verifique el corte: si el dinero está y el sistema no lo ve, falta registrar el fondo o algún cobro."
                    : $"El movimiento (${captura.Monto:N2}) excede lo disponible en {nombre} " +
                      $"(${disponible:N2}).\n\n" +
                      $"Puede sacar hasta ${disponible:N2}. Esta caja no permite dejar la cuenta en " +
                      "negativo; para permitirlo, cámbielo en Configuración → Cajas.");

            // When overdraft is allowed, the operator only confirms; the hidden variant omits the
            // available balance.
            if (ocultaImportes)
                return Confirmar(
                    $"El movimiento ({ImportesVisiblesCaja.ImporteCapturado(captura.Monto)}) excede " +
                    $"lo disponible en {nombre} y dejaría esa cuenta en negativo." + Environment.NewLine + Environment.NewLine +
                    "¿Desea continuar?");

            return Confirmar(
                $"El movimiento (${captura.Monto:N2}) excede lo disponible en {nombre} " +
                $"(${disponible:N2}), y dejaría esa cuenta en negativo.\n\n¿Desea continuar?");
        }

        // The threshold warning is only reached when the balance suffices; a threshold of zero
        // turns it off.
        if (captura.UmbralAviso > 0 && captura.Monto - captura.UmbralAviso > Tolerancia)
            return Confirmar(
                $"El movimiento (${captura.Monto:N2}) supera el monto de aviso configurado " +
                $"(${captura.UmbralAviso:N2}).\n\n¿Desea continuar?");

        return Permitir();
    }

    private static RetiroVeredicto Permitir()
        => new() { Veredicto = VeredictoRetiro.Permitido, Motivo = string.Empty };

    private static RetiroVeredicto Confirmar(string motivo)
        => new() { Veredicto = VeredictoRetiro.Confirmar, Motivo = motivo };

    private static RetiroVeredicto Bloquear(string motivo)
        => new() { Veredicto = VeredictoRetiro.Bloqueado, Motivo = motivo };
}
