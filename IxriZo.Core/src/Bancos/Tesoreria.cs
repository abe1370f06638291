namespace IxriZo.Core.Bancos
{
    /// <summary>
    /// Lo que se captura en Tesorería: un depósito al banco o una compra de saldo de recargas, con su fecha, su importe, la cuenta a la
    /// que entró el depósito y su referencia.
    /// </summary>
    /// <param name="Documento">Si es un depósito a la cuenta de banco o una compra de saldo de recargas.</param>
    /// <param name="Fecha">El día real del movimiento.</param>
    /// <param name="Importe">Lo que se movió, en pesos: siempre mayor a cero.</param>
    /// <param name="IdCuentaBancaria">
    /// La cuenta de banco a la que entró el depósito; en la compra de saldo no es obligatoria.
    /// </param>
    /// <param name="Referencia">El número de referencia del banco o de la compra de saldo.</param>
    /// <param name="Observaciones">Una nota corta, opcional.</param>
    public sealed record CapturaTesoreria(
        DocumentoTesoreria Documento,
        DateTime Fecha,
        decimal Importe,
        int? IdCuentaBancaria,
        string? Referencia,
        string? Observaciones);

    /// <summary>
    /// Las reglas de Tesorería que valen igual para los dos documentos: la validación de la captura (para que una interfaz pueda decir
    /// el error antes de mandarlo) y la de la cancelación (que en los dos lleva el motivo escrito).
    /// </summary>
    public static class TesoreriaReglas
    {
        /// <summary>La serie del depósito al banco.</summary>
        public const string SerieDeposito = "DB";

        /// <summary>La serie de la compra de saldo de recargas.</summary>
        public const string SerieCompraSaldo = "SR";

        /// <summary>Lo que cabe en la referencia.</summary>
        public const int MaximoReferencia = 60;

        /// <summary>Cuánto cabe en las observaciones del documento.</summary>
        public const int MaximoObservaciones = 250;

        /// <summary>Cuánto cabe en el motivo de cancelación.</summary>
        public const int MaximoMotivo = 250;

        /// <summary>Lo mínimo de motivo escrito: «ERROR» solo no le dice nada a quien pregunte dentro de un mes.</summary>
        public const int MinimoMotivo = 5;

        /// <summary>La barrera de un error de dedo en el importe.</summary>
        public const decimal ImporteMaximo = 9_999_999_999.99m;

        /// <summary>La serie de cada documento.</summary>
        public static string Serie(DocumentoTesoreria d)
            => d == DocumentoTesoreria.Deposito ? SerieDeposito : SerieCompraSaldo;

        /// <summary>El nombre del documento para los mensajes al usuario.</summary>
        public static string Nombre(DocumentoTesoreria d)
            => d == DocumentoTesoreria.Deposito ? "depósito al banco" : "compra de saldo de recargas";

        /// <summary>
        /// La validación de la captura antes de guardar: el importe mayor a cero, razonable y en centavos; la fecha de un día real que no
        /// sea posterior a hoy; el depósito con cuenta de banco; la referencia y las observaciones dentro de su tope.
        /// </summary>
        /// <returns>Un mensaje listo para el usuario; nulo cuando la captura está bien.</returns>
        public static string? Validar(CapturaTesoreria c, DateTime hoy)
        {
            if (c is null) { return "No se recibió la captura."; }

            // The rules run in this order and only the first failure is returned, so the user
            // fixes one thing at a time.
            if (c.Importe <= 0) { return "Capture el importe: tiene que ser mayor que cero."; }
            if (c.Importe > ImporteMaximo) { return "El importe es demasiado grande: revise que no le sobren dígitos."; }
            // Math.Round with two decimals leaves cents unchanged, so any amount with fractions of
            // a cent differs and is rejected, for example 10.001.
            if (Math.Round(c.Importe, 2) != c.Importe) { return "El importe lleva más de dos decimales: capture pesos y centavos."; }

            // Only the date part is compared, so any time on today's date is accepted.
            if (c.Fecha.Date > hoy.Date) { return $"La fecha ({c.Fecha:dd/MM/yyyy}) es posterior a hoy: registre el {Nombre(c.Documento)} el día que se hizo."; }
            // Catches an unset date such as DateTime's default (year 1), which would otherwise
            // pass the check for future dates.
            if (c.Fecha.Year < 2000) { return "Capture la fecha del documento."; }

            // Only a deposit requires an account; a phone-credit purchase may be saved without
            // one.
            if (c.Documento == DocumentoTesoreria.Deposito && c.IdCuentaBancaria is null)
            {
                return "Elija la cuenta bancaria a la que entró el depósito.";
            }

            // Lengths are measured after trimming, so spaces at either end do not count toward the
            // limit.
            if ((c.Referencia ?? "").Trim().Length > MaximoReferencia) { return $"La referencia pasa de {MaximoReferencia} caracteres."; }
            if ((c.Observaciones ?? "").Trim().Length > MaximoObservaciones) { return $"Las observaciones pasan de {MaximoObservaciones} caracteres."; }

            return null;
        }

        /// <summary>
        /// La validación de una cancelación antes de registrarla: se cancela una sola vez y con el motivo escrito.
        /// </summary>
        /// <returns>Un mensaje listo para el usuario; nulo cuando la cancelación está bien.</returns>
        public static string? ValidarCancelacion(DocumentoTesoreria d, bool yaCancelado, string? motivo)
        {
            // Checked before the reason, so cancelling twice reports that the document is already
            // cancelled whatever reason was written.
            if (yaCancelado) { return $"Ese {Nombre(d)} ya está cancelado."; }

            string m = (motivo ?? "").Trim();
            // A null or blank reason trims to length 0 and falls below the minimum of 5, so it
            // gets the same message as a reason that is too short.
            if (m.Length < MinimoMotivo) { return "Escriba el motivo de la cancelación: queda en el documento y en su póliza."; }
            if (m.Length > MaximoMotivo) { return $"El motivo pasa de {MaximoMotivo} caracteres."; }

            return null;
        }
    }
}
