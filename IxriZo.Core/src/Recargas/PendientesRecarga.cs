using System;

namespace IxriZo.Core.Recargas;

/// <summary>
/// Las recargas y pagos de servicio de esta terminal que ninguna venta ha cobrado: los grupos, los
/// mensajes y la aclaraci&oacute;n con la que se cierran.
///
/// <para>
/// Una recarga entregada cuya venta nunca se cre&oacute; se cobra despu&eacute;s en un ticket; una cuyo
/// resultado no se sabe la aclara un supervisor con lo que conteste el proveedor.
/// </para>
/// </summary>
public static class PendientesRecarga
{
    /// <summary>
    /// Largo m&iacute;nimo del motivo de la aclaraci&oacute;n: el rastro tiene que decir qu&eacute; contest&oacute;
    /// el proveedor y por d&oacute;nde.
    /// </summary>
    public const int LargoMinimoMotivo = 10;

    /// <summary>Largo m&aacute;ximo del motivo.</summary>
    public const int LargoMaximoMotivo = 300;

    /// <summary>C&oacute;mo se llama la lista en los mensajes que la nombran.</summary>
    public const string NombreLista = "Recargas pendientes de cobrar o aclarar";

    /// <summary>D&oacute;nde se retoma la lista.</summary>
    public const string DondeRetomar = "punto de venta → Reportes → «Recargas pendientes de cobrar o aclarar» "
        + "(o Ctrl+R → «Pendientes de cobrar o aclarar»)";

    /// <summary>
    /// Clasifica una operaci&oacute;n sin venta seg&uacute;n su estatus local y, si est&aacute; rechazada,
    /// seg&uacute;n los c&oacute;digos de la respuesta del proveedor.
    /// </summary>
    /// <param name="estatus">Estatus de la fila local.</param>
    /// <param name="tieneVenta">Si alguna venta ya cobr&oacute; esta operaci&oacute;n.</param>
    /// <param name="responseCode">responsecode del &uacute;ltimo env&iacute;o.</param>
    /// <param name="h2hResultCode">h2hresultcode del &uacute;ltimo env&iacute;o.</param>
    /// <param name="aclarada">Si alguien la dio por no realizada a mano.</param>
    public static GrupoPendienteRecarga Grupo(string? estatus, bool tieneVenta, string? responseCode,
        string? h2hResultCode, bool aclarada)
    {
        // A sale that has already charged it takes priority over any status.
        if (tieneVenta)
            return GrupoPendienteRecarga.Ninguno;
        string actual = (estatus ?? string.Empty).Trim();

        // Status comparison is trimmed and ignores case, and it runs in this order: approved,
        // pending, to clarify, then rejected.
        if (Es(actual, "Aprobada"))
            return GrupoPendienteRecarga.EntregadaSinCobrar;
        if (ResultadoRecarga.EsPendiente(actual))
            return GrupoPendienteRecarga.SinConfirmar;
        if (Es(actual, "PorAclarar"))
            return GrupoPendienteRecarga.PorAclarar;

        if (Es(actual, "Rechazada"))
        {
            if (aclarada)
                return GrupoPendienteRecarga.NoRealizadaPorAclaracion;
            // A row rejected locally but whose codes say approved goes to clarification instead of
            // being closed; a manual clarification checked first overrides that.
            if (CodigoDiceAprobada(responseCode, h2hResultCode))
                return GrupoPendienteRecarga.PorAclarar;
        }
        return GrupoPendienteRecarga.Ninguno;
    }

    /// <summary>
    /// Si los c&oacute;digos de la respuesta del servicio dicen que se aprob&oacute;, sin mirar el estatus
    /// de la fila.
    /// </summary>
    public static bool CodigoDiceAprobada(string? responseCode, string? h2hResultCode)
    {
        // Both conditions are required: responsecode "00" and an H2H code normalized to "0".
        return Es((responseCode ?? string.Empty).Trim(), "00")
            && ResultadoRecarga.CodigoH2H(h2hResultCode) == "0";
    }

    /// <summary>
    /// Indica si una caja la puede cobrar.
    /// </summary>
    public static bool SePuedeCobrar(GrupoPendienteRecarga grupo)
    {
        return grupo == GrupoPendienteRecarga.EntregadaSinCobrar;
    }

    /// <summary>
    /// Indica si se puede aclarar a mano: siempre las que est&aacute;n por aclarar; las entregadas o no
    /// realizadas solo si ya hab&iacute;an sido aclaradas.
    /// </summary>
    public static bool SePuedeAclarar(GrupoPendienteRecarga grupo, bool aclarada)
    {
        return grupo switch
        {
            GrupoPendienteRecarga.PorAclarar => true,
            GrupoPendienteRecarga.EntregadaSinCobrar => aclarada,
            GrupoPendienteRecarga.NoRealizadaPorAclaracion => aclarada,
            _ => false,
        };
    }

    /// <summary>
    /// Valida una aclaraci&oacute;n y arma el estatus nuevo y el motivo que el punto de venta pondr&aacute;
    /// en la fila.
    /// </summary>
    public static AclaracionRecarga Aclarar(GrupoPendienteRecarga grupo, bool aclarada,
        DecisionAclaracion decision, string? motivo)
    {
        AclaracionRecarga No(string razon) => new(false, razon, string.Empty, string.Empty);

        // Whether clarification is allowed is checked before the reason, so a blocked group
        // reports why even when the reason is empty.
        if (!SePuedeAclarar(grupo, aclarada))
        {
            string razonNo = grupo switch
            {
                GrupoPendienteRecarga.EntregadaSinCobrar => "El proveedor aprobó esta recarga: está entregada y se cobra en un ticket. No se puede dar por no realizada a mano.",
                GrupoPendienteRecarga.SinConfirmar => "Esta recarga se sigue consultando con el proveedor. Se podrá aclarar cuando pase a «Por aclarar», a los 5 minutos de haberse enviado.",
                _ => "Esta recarga no está pendiente de aclarar.",
            };
            return No(razonNo);
        }

        string texto = (motivo ?? string.Empty).Trim();
        // Length is measured after trimming, so padding with spaces does not reach the
        // 10-character minimum.
        if (texto.Length < LargoMinimoMotivo)
        {
            return No("Escriba el motivo de la aclaración (al menos "
                + LargoMinimoMotivo.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " caracteres): qué contestó el proveedor y por dónde.");
        }
        if (texto.Length > LargoMaximoMotivo)
        {
            return No("El motivo de la aclaración admite hasta "
                + LargoMaximoMotivo.ToString(System.Globalization.CultureInfo.InvariantCulture) + " caracteres.");
        }
        // Repeating the same decision already recorded is refused; only the opposite decision goes
        // ahead on a clarified row.
        if (decision == DecisionAclaracion.Cobrada && grupo == GrupoPendienteRecarga.EntregadaSinCobrar)
            return No("Esta recarga ya está aclarada como entregada.");
        if (decision == DecisionAclaracion.NoRealizada && grupo == GrupoPendienteRecarga.NoRealizadaPorAclaracion)
            return No("Esta recarga ya está aclarada como no realizada.");

        // Approved reclassifies the row as delivered and chargeable; rejected, together with the
        // clarified flag, puts it in the closed group.
        string nuevo = decision == DecisionAclaracion.Cobrada ? "Aprobada" : "Rechazada";
        return new AclaracionRecarga(true, string.Empty, nuevo, texto);
    }

    /// <summary>
    /// Palabra corta para la lista.
    /// </summary>
    public static string Rotulo(GrupoPendienteRecarga grupo) => grupo switch
    {
        GrupoPendienteRecarga.EntregadaSinCobrar => "Entregada sin cobrar",
        GrupoPendienteRecarga.SinConfirmar => "Sin confirmar",
        GrupoPendienteRecarga.PorAclarar => "Por aclarar",
        GrupoPendienteRecarga.NoRealizadaPorAclaracion => "Aclarada: no se realizó",
        _ => string.Empty,
    };

    /// <summary>Qu&eacute; hacer con cada una.</summary>
    public static string QueHacer(GrupoPendienteRecarga grupo) => grupo switch
    {
        GrupoPendienteRecarga.EntregadaSinCobrar => "El saldo ya se entregó. Se cobra con «Cobrar en este ticket».",
        GrupoPendienteRecarga.SinConfirmar => "Se sigue consultando con el proveedor; no requiere acción. No se repite.",
        GrupoPendienteRecarga.PorAclarar => "Se pregunta al proveedor por su folio y, con su respuesta, se decide con «Aclarar…».",
        GrupoPendienteRecarga.NoRealizadaPorAclaracion => "Cerrada: se aclaró como no realizada. Si fue un error, se corrige con «Aclarar…».",
        _ => string.Empty,
    };

    /// <summary>Orden de presentaci&oacute;n: lo que se cobra arriba y lo ya aclarado al final.</summary>
    public static int Orden(GrupoPendienteRecarga grupo) => grupo switch
    {
        GrupoPendienteRecarga.EntregadaSinCobrar => 1,
        GrupoPendienteRecarga.PorAclarar => 2,
        GrupoPendienteRecarga.SinConfirmar => 3,
        GrupoPendienteRecarga.NoRealizadaPorAclaracion => 4,
        _ => 9,
    };

    /// <summary>Etiqueta del bot&oacute;n con la cantidad entre par&eacute;ntesis; sin pendientes, sin cantidad.</summary>
    public static string TextoBoton(int pendientes)
    {
        return pendientes > 0
            ? "Pendientes de cobrar o aclarar (" + pendientes.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
            : "Pendientes de cobrar o aclarar";
    }

    /// <summary>La explicaci&oacute;n que encabeza la lista.</summary>
    public static string Explicacion(int entregadas, int porAclarar, int sinConfirmar, int dias)
    {
        // Days below 1 are shown as 1.
        string cuantos = System.Math.Max(1, dias).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Rows marked as not done through clarification are not counted or mentioned here.
        if (entregadas <= 0 && porAclarar <= 0 && sinConfirmar <= 0)
            return "No hay recargas pendientes de cobrar ni de aclarar en esta terminal en los últimos " + cuantos + " días.";

        var partes = new System.Collections.Generic.List<string>();
        if (entregadas > 0)
            partes.Add(N(entregadas) + (entregadas == 1 ? " entregada sin cobrar" : " entregadas sin cobrar"));
        if (porAclarar > 0)
            partes.Add(N(porAclarar) + " por aclarar");
        if (sinConfirmar > 0)
            partes.Add(N(sinConfirmar) + " sin confirmar");
        return "Recargas y pagos de servicio de esta terminal que ningún ticket ha cobrado, de los últimos " + cuantos
            + " días: " + string.Join(", ", partes) + ". La columna «Qué hacer» dice cómo se resuelve cada una.";
    }

    /// <summary>
    /// Texto de bit&aacute;cora de una aclaraci&oacute;n a mano.
    /// </summary>
    public static string TextoBitacora(int folio, string? referencia, decimal monto, string estatusAntes, string estatusNuevo,
        DecisionAclaracion decision, string? motivo, string? autorizo)
    {
        // A blank reference is left out along with its comma.
        string linea = $"Recarga con folio {folio.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({(string.IsNullOrWhiteSpace(referencia) ? string.Empty : referencia.Trim() + ", ")}{CapturaRecarga.Pesos(monto)}) aclarada a mano: ";
        string quien = TextoDecision(decision);
        return linea + quien + $". {estatusAntes} → {estatusNuevo}. Motivo: {(motivo ?? string.Empty).Trim()}." +
            (string.IsNullOrWhiteSpace(autorizo) ? string.Empty : " Autorizó: " + autorizo.Trim() + ".");
    }

    /// <summary>Texto de la decisi&oacute;n de una aclaraci&oacute;n.</summary>
    public static string TextoDecision(DecisionAclaracion decision)
    {
        return decision == DecisionAclaracion.Cobrada ? "El proveedor sí la entregó" : "El proveedor no la hizo";
    }

    private static bool Es(string? a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static string N(int n)
    {
        return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Grupo de una pendiente. El orden de presentaci&oacute;n lo da <see cref="PendientesRecarga.Orden"/>.
/// </summary>
public enum GrupoPendienteRecarga
{
    Ninguno,

    /// <summary>El proveedor aprob&oacute;: el importe ya se entreg&oacute; y se cobra con un ticket.</summary>
    EntregadaSinCobrar,

    /// <summary>Todav&iacute;a se est&aacute; consultando con el proveedor.</summary>
    SinConfirmar,

    /// <summary>No se sabe si se entreg&oacute;: hay que preguntar al proveedor y decidir con su respuesta.</summary>
    PorAclarar,

    /// <summary>Alguien ya la dio por no realizada a mano.</summary>
    NoRealizadaPorAclaracion,
}

/// <summary>
/// Decisi&oacute;n de aclarar una recarga pendiente: el proveedor s&iacute; la hizo o no la hizo.
/// </summary>
public enum DecisionAclaracion
{
    /// <summary>El proveedor s&iacute; la entreg&oacute;.</summary>
    Cobrada,

    /// <summary>El proveedor no la hizo.</summary>
    NoRealizada,
}

/// <summary>
/// Resultado de validar una aclaraci&oacute;n a mano: si procede, por qu&eacute; no, el estatus nuevo y el motivo.
/// </summary>
public readonly record struct AclaracionRecarga(bool Procede, string Razon, string EstatusNuevo, string Motivo);
