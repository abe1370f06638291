using System.Globalization;

namespace IxriZo.Core.Bancos;

/// <summary>Emisión e impresión de cheque, y cancelación con reposición — el lado bancario del
/// «carril cheque» (Taxxa2 <c>ImpreCheque.vb</c>). Reglas puras, sin BD ni UI, para que quien cobra cheque sepa,
/// ANTES de sacar el papel, si lo que va a imprimir tiene permiso de existir.</summary>
/// <remarks>
/// <para><b>Estados del cheque:</b> «Emitido» (se imprimió, está vigente) y «Cancelado». Taxxa también tenía
/// «Entregado» — ese estado es del CARRIL CXC; aquí un cheque de proveedor se emite y sale. Cobrado y rebotado
/// lo decide el banco: se añaden cuando el catálogo de estados de movimiento del banco esté.</para>
/// <para><b>Los cheques no se borran</b> (S-86): se CANCELAN y el papel queda como marca. Reimprimir un cheque de
/// CUALQUIER estado está permitido por diseño — papel atorado, impresora que no tiró — y las reimpresiones se
/// cuentan. Esa es la única diferencia entre «Emitido» y «Cancelado»: no el papel.</para>
/// <para><b>Cancelar con reposición</b> (S-97): el cheque anterior se cancela (queda su renglón con motivo) y el
/// nuevo ocupa su lugar en el <b>mismo movimiento</b> del pago; la póliza de egresos es ÚNICA (se completa, no se
/// anula). Solo aplica con el pago ABIERTO (no cancelado).</para>
/// <para>Y hay un caso en que <b>cancelar lo viola de frente</b>: un pago <b>capturado con su compra</b>
/// (<c>CompraPago.capturo_cheque = 1</c> — «Pagar con cheque» mientras se pagaba la compra) no se cancela de forma
/// suelta. Su cheque nació con la compra, <b>la compra no se puede cancelar mientras tenga pagos</b>, y un cheque
/// cancelado en un pago de compra empieza a jalar el saldo de proveedores otra vez sin que nadie lo note. Se cancela
/// la COMPRA completa (Cancelar compra seleccionada) y el cheque se cancela con ella.</para>
/// <para>Taxxa revisa además que no haya abonos encima del pago (venta ya acreditada): aquí el pago es la base y no
/// hay abono que lo acredite, así que esa casilla no existe.</para>
/// <para><b>Importe en letra:</b> ES una etiqueta del formato y nada más — no se guarda en ningún lado (Taxxa la
/// calcula al imprimir y punto); guardarla crearía una fuente de verdad que se desincroniza del importe y del
/// formato impreso. <b>La leyenda «Para abono en cuenta del beneficiario»</b> SÍ se guarda: es un dato del movimiento
/// (la etiqueta del formato, ON por omisión porque los bancos piden cheques nominativos en vez de efectivo camuflado)
/// y quitarla exige su propio permiso.</para>
/// </remarks>
public static class ChequeReglas
{
    /// <summary>Estados del cheque. <c>Entregado</c> de Taxxa se quedó en el carril cxc.</summary>
    public const string EstatusEmitido = "Emitido", EstatusCancelado = "Cancelado";

    /// <summary>La leyenda que se imprime en el cheque. Constante, no editable.</summary>
    public const string LeyendaAbonoEnCuenta = "PARA ABONO EN CUENTA DEL BENEFICIARIO";

    /// <summary>Largos del formato de impresión: el campo tiene renglón fijo y, si el texto se pasa, revuelve los
    /// campos vecinos. Se validan aquí para no confiar en que quien escribe sepa cuánto cabe.</summary>
    public const int MaximoMotivo = 300, MaximoBeneficiario = 200, MaximoConcepto = 300;

    /// <summary>Ocho dígitos: el machote reserva un slot de 8 en el número.</summary>
    public const int NumeroMaximo = 99999999;

    /// <summary>
    /// Lo que se le pregunta a la cuenta de verdad, resumido a banderas, para que la decisión sea una función sin
    /// efectos.
    /// </summary>
    public sealed record SolicitudEmision(
        bool PagoExiste,
        bool PagoCancelado,
        bool FormaEsCheque,
        bool YaTieneChequeVivo,
        bool CuentaExiste,
        bool CuentaActiva,
        string MonedaCuenta,
        string MonedaPago,
        decimal Importe,
        string Beneficiario,
        int Numero,
        bool NumeroYaUsado,
        bool ParaAbonoEnCuenta,
        bool PuedeQuitarLeyenda,
        string? Concepto = null,
        // No procede emitir OTRO cheque de otra cuenta sobre un pago cuya póliza de egresos ya se grabó.
        bool CambiaCuentaDePagoContabilizado = false);

    public sealed record Veredicto(IReadOnlyList<string> Errores, IReadOnlyList<string> Advertencias)
    {
        /// <summary>
        /// Warnings do not count here. A result with warnings and no errors still proceeds, so the
        /// form must show them separately.
        /// </summary>
        public bool Procede => Errores.Count == 0;
    }

    /// <summary>Lo que se le pregunta al cheque para cancelarlo (S-97): su estatus, la opción y el estado del pago/compra.</summary>
    public sealed record SolicitudCancelacion(
        string Estatus,
        OpcionCancelacionCheque Opcion,
        string Motivo,
        bool PagoCancelado,
        bool PagoCapturadoConCompra,
        bool CuentaActiva);

    /// <summary>
    /// Lo que el formulario decide ANTES de imprimir, con la base de datos ya consultada. Impreso no es
    /// depositado: un error aquí deja un cheque imposible (un beneficiario en blanco, un pago cancelado) con el
    /// que hay que lidiar después — por eso lo grave es error y lo de criterio es advertencia.
    /// </summary>
    public static Veredicto ValidarEmision(SolicitudEmision s, int? siguienteDeLaCuenta)
    {
        var errores = new List<string>();
        var advertencias = new List<string>();

        if (!s.PagoExiste)
        {
            errores.Add("El pago ya no existe.");
            // Every other flag describes a payment that no longer exists, so the check stops here
            // and reports only this error instead of a list of side effects.
            return new Veredicto(errores, advertencias);
        }
        if (s.PagoCancelado) errores.Add("El pago está cancelado: un pago cancelado no se paga con cheque.");
        if (!s.FormaEsCheque) errores.Add("La forma de pago de este pago no está marcada como cheque (Catálogos → Formas de pago → «Es cheque»).");
        if (s.YaTieneChequeVivo) errores.Add("Este pago ya tiene un cheque vigente. Para cambiarlo, cancélelo con «Cancelar y reponer».");

        if (!s.CuentaExiste) errores.Add("Elija la cuenta bancaria de la que sale el cheque.");
        else if (!s.CuentaActiva) errores.Add("La cuenta bancaria está desactivada.");
        // Currency is compared only when the account exists, because a missing account already has
        // its own error. A null or blank currency on either side counts as MXN.
        if (s.CuentaExiste && !MismaMoneda(s.MonedaCuenta, s.MonedaPago))
            errores.Add($"El pago es en {Moneda(s.MonedaPago)} y la cuenta maneja {Moneda(s.MonedaCuenta)}: el cheque sale de una cuenta en la moneda del pago.");

        // Zero is rejected along with negative amounts.
        if (s.Importe <= 0m) errores.Add("El importe del cheque tiene que ser mayor que cero.");

        // Un beneficiario en blanco es un cheque bloqueado de cobrar: el banco no paga. Taxxa lo deja imprimible;
        // aquí es error.
        var beneficiario = (s.Beneficiario ?? string.Empty).Trim();
        // The limit applies to the trimmed name. A name made only of spaces counts as blank and
        // blocks the check.
        if (beneficiario.Length == 0) errores.Add("El proveedor no tiene nombre: un cheque nominativo necesita beneficiario. Corrija la ficha del proveedor.");
        else if (beneficiario.Length > MaximoBeneficiario) errores.Add($"El nombre del beneficiario pasa de {MaximoBeneficiario} caracteres.");

        // The concept is optional. Null or blank passes, and only length is checked.
        if ((s.Concepto ?? string.Empty).Trim().Length > MaximoConcepto) errores.Add($"El concepto pasa de {MaximoConcepto} caracteres.");

        // The else-if chain is deliberate. An out-of-range number skips the duplicate and sequence
        // checks, and a number already used on this account is an error no matter where it falls
        // in the sequence.
        if (s.Numero < 1 || s.Numero > NumeroMaximo) errores.Add("El número de cheque no es válido.");
        else if (s.NumeroYaUsado) errores.Add($"El cheque {s.Numero} ya se registró en esta cuenta (vigente o cancelado): un número de cheque no se repite.");
        else if (siguienteDeLaCuenta is { } sig)
        {
            // Sequence gaps are only warnings and never change Procede. Someone may hold a
            // different sheet of paper than the checkbook expects, and the unique (Cuenta, Número)
            // index is what finally rejects a real clash.
            if (s.Numero < sig) advertencias.Add($"El número {s.Numero} es MENOR que el siguiente de la chequera ({sig}). Confirme que es el papel que tiene en la mano.");
            else if (s.Numero > sig) advertencias.Add($"Se saltan {CuantosSalta(sig, s.Numero)} número(s) de la chequera ({Rango(sig, s.Numero - 1)}). Si esos cheques se echaron a perder, conviene registrarlos como cancelados.");
        }

        // Keeping the legend never needs a permission. Only printing without it does.
        if (!s.ParaAbonoEnCuenta && !s.PuedeQuitarLeyenda)
            errores.Add("Quitar la leyenda «Para abono en cuenta del beneficiario» exige su propio permiso.");

        // El pago ya tiene su póliza de egresos grabada con la cuenta de su captura. La póliza es única: no se agrega
        // ni se cambia otra póliza.
        if (s.CambiaCuentaDePagoContabilizado)
            errores.Add("El pago ya tiene su póliza de egresos con otra cuenta bancaria. Emita el cheque de esa misma cuenta, o anule primero la póliza del pago (Contabilidad → Consulta de pólizas).");

        return new Veredicto(errores, advertencias);
    }

    /// <summary>
    /// La siguiente de la cuenta tras imprimir <paramref name="numeroEmitido"/>. Numerar hacia abajo o quemarte
    /// un número ya usado no se promete aquí: el índice único (Cuenta, Número) es el seguro, y chocar con él se
    /// convierte en un rechazo limpio del formulario.
    /// </summary>
    public static int SiguienteTrasEmitir(int numeroEmitido, int? siguienteActual)
        => Math.Max(siguienteActual ?? 1, numeroEmitido + 1);

    /// <summary>
    /// ¿Se puede cancelar este cheque y por qué no? S-97: la opción <b>reposición</b> exige el pago ABIERTO y la cuenta
    /// activa; la opción <b>cancelar el pago</b> no exige ni una ni otra, pero un cheque de un pago <b>capturado con su
    /// compra</b> no se cancela suelto: su cheque nació con la compra y la compra no se cancela con pagos, así que
    /// cancelarlo descuadra el saldo.
    /// </summary>
    public static string? ValidarCancelacion(SolicitudCancelacion s)
    {
        // The comparison ignores case. Any status other than Emitido, including an unknown one, is
        // treated as already cancelled, so only a live check gets past this point.
        if (!string.Equals(s.Estatus, EstatusEmitido, StringComparison.OrdinalIgnoreCase))
            return "El cheque ya está cancelado.";
        var motivo = (s.Motivo ?? string.Empty).Trim();
        // The motive is checked after trimming, so whitespace alone counts as empty. Its length is
        // measured on the trimmed text.
        if (motivo.Length == 0) return "Escriba el motivo de la cancelación: queda en la bitácora del cheque.";
        if (motivo.Length > MaximoMotivo) return $"El motivo pasa de {MaximoMotivo} caracteres.";

        switch (s.Opcion)
        {
            case OpcionCancelacionCheque.Reponer:
                // Replacement needs an open payment and an active account because a new check will
                // be issued into the same movement. A payment that is already cancelled has
                // nothing to replace.
                if (s.PagoCancelado) return "El pago de este cheque ya está cancelado: no hay nada que reponer. Elija «Cancelar el pago».";
                if (!s.CuentaActiva) return "La cuenta bancaria está desactivada: no se puede emitir el cheque de reposición desde ella.";
                return null;
            case OpcionCancelacionCheque.CancelarPago:
                // Only cancelling the payment is blocked for payments captured with their
                // purchase. Replacement on such a payment stays allowed because the payment is not
                // undone.
                if (s.PagoCapturadoConCompra)
                    return "Este pago se registró al capturar la compra: no se cancela suelto. Cancele la compra completa (Compras → Consulta de compras → Cancelar compra seleccionada); el cheque se cancela con ella.";
                return null;
            default:
                // An enum value outside the two known options is rejected rather than allowed
                // through.
                return "Opción de cancelación desconocida.";
        }
    }

    /// <summary>El motivo con el que se cancela el cheque junto con el pago: deja asentado el motivo del pago sin
    /// perder el del cheque. Se recorta a lo que cabe en el formato.</summary>
    public static string MotivoPorPagoCancelado(string? motivoDelPago)
    {
        var limpio = (motivoDelPago ?? string.Empty).Trim();
        // Without a payment motive a fixed sentence is used, so the check's motive is never empty.
        var texto = limpio.Length == 0 ? "Se canceló su pago." : "Se canceló su pago: " + limpio;
        // The fixed prefix "Se canceló su pago: " is 20 characters long. A 290-character payment
        // motive gives 310 characters, which is cut to 300, so the last 10 characters of the
        // motive are lost.
        return texto.Length <= MaximoMotivo ? texto : texto[..MaximoMotivo];
    }

    /// <summary>Importe en letra <b>para imprimir</b>: mayúsculas, que es como Taxxa lo saca y como el formato lo
    /// espera. No es un valor que se guarde — calcularlo y guardarlo sería tener dos fuentes de verdad.</summary>
    public static string ImporteEnLetraParaCheque(string importeEnLetra)
        => (importeEnLetra ?? string.Empty).Trim().ToUpper(CultureInfo.GetCultureInfo("es-MX"));

    // Taxxa compara posición a posición; aquí se normalizan mayúsculas, espacios y nulos, porque el código de la
    // moneda no es una fiesta: 'mxn', 'Mxn ' y 'MXN' tienen que ser la misma. Sin moneda se toma MXN.
    public static bool MismaMoneda(string? a, string? b) => string.Equals(NormalizarMoneda(a), NormalizarMoneda(b), StringComparison.Ordinal);
    /// <summary>
    /// Upper-cases and trims, so "mxn", "Mxn " and "MXN" match. A null or blank code becomes "MXN",
    /// which means two missing codes compare equal.
    /// </summary>
    public static string NormalizarMoneda(string? m) => (m ?? string.Empty).Trim().ToUpperInvariant() is { Length: > 0 } t ? t : "MXN";

    /// <summary>
    /// Unknown codes are shown as their normalized code rather than a name.
    /// </summary>
    private static string Moneda(string? m) => NormalizarMoneda(m) switch { "MXN" => "pesos (MXN)", "USD" => "dólares (USD)", "EUR" => "euros (EUR)", var otra => otra };
    /// <summary>
    /// Clamped at zero so a reversed pair never yields a negative count. ValidarEmision only calls
    /// this when the number is above the next expected one.
    /// </summary>
    private static int CuantosSalta(int desde, int hastaExclusivo) => Math.Max(0, hastaExclusivo - desde);
    /// <summary>
    /// A one-number gap prints as a single number, "105", rather than "105 a 105". Invariant
    /// culture keeps thousands separators out of check numbers.
    /// </summary>
    private static string Rango(int a, int b) => a == b ? a.ToString(CultureInfo.InvariantCulture) : a.ToString(CultureInfo.InvariantCulture) + " a " + b.ToString(CultureInfo.InvariantCulture);
}
