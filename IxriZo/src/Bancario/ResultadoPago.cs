using IxriZo.Core.Bancario;

namespace IxriZo.Bancario;

/// <summary>Resultado de una operación en la terminal bancaria.</summary>
public sealed class ResultadoPago
{
    public bool Aprobado { get; init; }
    public string CodigoRespuesta { get; init; } = "";
    public string Mensaje { get; init; } = "";
    public string Autorizacion { get; init; } = "";
    public string Ultimos4 { get; init; } = "";
    public string Marca { get; init; } = "";
    public string TipoTarjeta { get; init; } = "";
    public decimal Monto { get; init; }
    public decimal Propina { get; init; }
    public string Folio { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string IdTransaccion { get; init; } = "";
    public string Voucher { get; init; } = "";
    public string RespuestaRaw { get; init; } = "";

    /// <summary>true = meses sin intereses (MSI); false = meses con intereses (MCI).</summary>
    public bool MesesSinIntereses { get; init; } = true;
    /// <summary>MSI/MCI resuelto: 1 = compra normal de contado (sin mensualidades), >1 = a meses.</summary>
    public int Meses { get; init; }
    /// <summary>
    /// Descripción de la tarjeta para el ticket: marca y últimos 4, autorización, operación y,
    /// si hay mensualidades, su etiqueta. Se recorta a <see cref="LargoDescripcion"/>.
    /// </summary>
    public string DescripcionTarjeta
    {
        get
        {
            var partes = new System.Collections.Generic.List<string>();

            string marca = (Marca ?? "").Trim();
            string ult4 = (Ultimos4 ?? "").Trim();
            // With no brand, the line is just "****1234" after the Trim; with no last 4, it is the
            // brand alone.
            string tarjeta = (marca + (string.IsNullOrEmpty(ult4) ? "" : " ****" + ult4)).Trim();
            if (!string.IsNullOrEmpty(tarjeta)) partes.Add(tarjeta);
            string aut = (Autorizacion ?? "").Trim();
            if (!string.IsNullOrEmpty(aut)) partes.Add("Autorización: " + aut);
            string oper = (Operacion ?? "").Trim();
            int idxOper = -1;
            if (!string.IsNullOrEmpty(oper)) { idxOper = partes.Count; partes.Add("Operación: " + oper); }

            // MSI/MCI: etiqueta del número de mensualidades elegido.
            if (Meses > 1)
                partes.Add(MesesSinIntereses
                    ? NetPayPromocion.Rotulo(Meses)
                    : MercadoPagoOrden.RotuloMensualidades(Meses));

            // Tope de largo: primero se quita la "Operación" y luego las últimas líneas.
            string txt = string.Join("\r\n", partes);
            // Over the limit, "Operación" is dropped first. After that, lines are removed from the
            // end, but the first line (card and last 4) is always kept. If that line alone is
            // still too long, it is cut to exactly LargoDescripcion characters.
            if (txt.Length > LargoDescripcion && idxOper >= 0)
            {
                partes.RemoveAt(idxOper);
                txt = string.Join("\r\n", partes);
            }
            while (txt.Length > LargoDescripcion && partes.Count > 1)
            {
                partes.RemoveAt(partes.Count - 1);
                txt = string.Join("\r\n", partes);
            }
            // Example: a 130-character card line alone becomes its first 100 characters.
            return txt.Length > LargoDescripcion ? txt[..LargoDescripcion] : txt;
        }
    }

    /// <summary>Folio opcional de la operación en la terminal.</summary>
    public string Operacion { get; init; } = "";

    /// <summary>Código de un cobro que nunca se envió a la terminal.</summary>
    public const string CodigoNoEnviado = "NO_ENVIADO";

    /// <summary>Desistimiento: el cobro nunca llegó a la terminal.</summary>
    public bool SeDesistio => !Aprobado && CodigoRespuesta == CodigoNoEnviado;

    public static ResultadoPago Desistido() =>
        Rechazo("No se envió el cobro a la terminal.", CodigoNoEnviado);

    /// <summary>Largo máximo de la descripción de tarjeta.</summary>
    public const int LargoDescripcion = 100;

    /// <summary>
    /// The default code "ERR" matches the code the dialog uses for generic errors.
    /// </summary>
    public static ResultadoPago Rechazo(string mensaje, string codigo = "ERR") =>
        new() { Aprobado = false, Mensaje = mensaje, CodigoRespuesta = codigo };
}
