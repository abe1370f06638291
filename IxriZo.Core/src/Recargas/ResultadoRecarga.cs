using System;
using System.Collections.Generic;
using System.Linq;
namespace IxriZo.Core.Recargas;

/// <summary>
/// Veredicto de una recarga, con el que el POS decide si cobra al público.
///
/// <paramref name="Estatus"/> es el texto que se guarda en la columna <c>Estatus</c> de
/// <c>RECARGAS_TELEFONICAS</c>: <c>Aprobada</c>, <c>Rechazada</c>,
/// <c>Indeterminada</c> o un error propio del POS.
/// </summary>
public readonly record struct VeredictoRecarga(
    EstadoRecarga Estado,
    bool Cobrable,
    string Estatus,
    string Motivo);

/// <summary>
/// Clasifica la respuesta de Emida y decide si una recarga se cobra.
///
/// <para>El <c>00</c> del proveedor solo dice que la transacción se atendió: la
/// aprobación se decide por el código interno de resultado, y un <c>294</c>
/// («duplicado») en el primer envío no se cobra.</para>
/// </summary>
public static class ResultadoRecarga
{
    /// <summary><c>responseCode = 00</c>: transacción atendida (no significa éxito comercial).</summary>
    public const string CodigoRespuestaOk = "00";

    /// <summary>Estatus bajo los que el POS SÍ cobra.</summary>
    public const string EstatusAprobada = "Aprobada";

    /// <summary>Estatus de rechazo definitivo.</summary>
    public const string EstatusRechazada = "Rechazada";

    /// <summary>Estatus de resultado desconocido.</summary>
    public const string EstatusIndeterminada = "Indeterminada";

    /// <summary>Estatus de una recarga que espera la confirmación del proveedor.</summary>
    public const string EstatusPendiente = "PendienteConfirmacion";

    /// <summary>Estatus de una recarga que se está enviando al proveedor.</summary>
    public const string EstatusEnviando = "Enviando";

    /// <summary>Estatus de un error propio del POS al enviar o consultar la recarga.</summary>
    public const string EstatusError = "Error";

    /// <summary>
    /// Recarga que esta terminal NO puede resolver sola: NUNCA se cobra ni se
    /// consolida sola; se lista en Pendientes de cobrar o aclarar para que el
    /// operador decida.
    /// </summary>
    public const string EstatusPorAclarar = "PorAclarar";

    /// <summary>
    /// Estados de «voy por el resultado»: la recarga todavía no tiene un
    /// resultado firme.
    /// </summary>
    public static IReadOnlyList<string> EstatusPendientes { get; } = new[]
    {
        EstatusPendiente,
        EstatusIndeterminada,
        EstatusEnviando,
    };

    /// <summary>
    /// Códigos internos de resultado que significan «la recarga SÍ se ejecutó»,
    /// con el motivo que se muestra.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CodigosAprobatorios =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["0"] = "Aprobada por el proveedor.",
            [CodigoDuplicado] =
                "Duplicado aprobado: el proveedor reconoció el invoice y el saldo ya se había entregado.",
            ["504"] = "Aprobada (código de éxito del catálogo del proveedor).",
            ["2518"] = "Aprobada (código de éxito del catálogo del proveedor).",
        };

    /// <summary>
    /// Código interno 294 («duplicado»). En el PRIMER envío no se aprueba: el
    /// folio ya lo había usado otra operación. Fuera del primer envío cuenta como
    /// duplicado aprobado.
    /// </summary>
    public const string CodigoDuplicado = "294";

    /// <summary>
    /// Motivo para duplicados de primer envío, que se tratan como rechazo
    /// (<see cref="Clasificar"/> recibe <see cref="OrigenRespuestaRecarga.PrimerEnvio"/>).
    /// </summary>
    public const string MotivoFolioYaUsado =
        "El proveedor contestó que este folio ya lo había usado otra operación " +
        "(código 00/294, «duplicado»): no hizo una recarga nueva y no se cobra. " +
        "El contador de folios de esta terminal está atrás de lo que el proveedor " +
        "ya recibió; el administrador debe subirlo en Configuración del sistema → " +
        "Recargas («Siguiente folio») antes de volver a intentarla.";

    /// <summary>
    /// Motivo para un <c>00</c> sin código interno de resultado: no se sabe si
    /// la operación se hizo, así que no se cobra.
    /// </summary>
    public const string MotivoSinCodigoInterno =
        "El proveedor contestó 00 pero sin su código interno de resultado, así que no se sabe si " +
        "la operación se hizo. No se cobra hasta que la consulta por folio lo confirme; la " +
        "operación queda en la cola de reconciliación.";

    /// <summary>
    /// Clasifica la respuesta del proveedor: sin respuesta es indeterminada, un
    /// código distinto de <c>00</c> es rechazo y, con <c>00</c>, decide el código
    /// interno de resultado.
    /// </summary>
    public static VeredictoRecarga Clasificar(
        string? responseCode, string? h2hResultCode, string? mensajeProveedor = null,
        OrigenRespuestaRecarga origen = OrigenRespuestaRecarga.FolioYaEnviado)
    {
        // Null and surrounding whitespace are normalised first, so " 00 " counts as 00 and null
        // counts as no response.
        string rc = (responseCode ?? string.Empty).Trim();
        string h2h = (h2hResultCode ?? string.Empty).Trim();
        // Leading zeros are stripped before lookup, so "0294" and "294" are treated identically in
        // every check below.
        string codigo = CodigoH2H(h2h);

        // Sin respuesta: el proveedor no ha confirmado nada.
        if (rc.Length == 0)
        {
            return new VeredictoRecarga(
                EstadoRecarga.Indeterminada, Cobrable: false, EstatusIndeterminada,
                "El proveedor no ha confirmado el resultado. No se cobra hasta que conteste; la " +
                "operación queda en la cola de reconciliación.");
        }

        // `00` = «transacción atendida». NO significa que se aprobó.
        if (!string.Equals(rc, CodigoRespuestaOk, StringComparison.OrdinalIgnoreCase))
            return Rechazo(rc, h2h, mensajeProveedor);

        // 00 sin código interno: ni éxito ni rechazo demostrable. No se cobra
        // y se reconcilia por la referencia.
        if (codigo.Length == 0)
        {
            return new VeredictoRecarga(
                EstadoRecarga.Indeterminada, Cobrable: false, EstatusIndeterminada,
                MotivoSinCodigoInterno);
        }

        // Único caso donde el 294 NO es cobrable: el primer envío.
        if (origen == OrigenRespuestaRecarga.PrimerEnvio
            && string.Equals(codigo, CodigoDuplicado, StringComparison.OrdinalIgnoreCase))
        {
            return new VeredictoRecarga(
                EstadoRecarga.Rechazada, Cobrable: false, EstatusRechazada,
                MotivoFolioYaUsado);
        }

        // La aprobación es POR CÓDIGO INTERNO, nunca por el 00.
        if (CodigosAprobatorios.TryGetValue(codigo, out string? motivoBase))
        {
            return new VeredictoRecarga(
                EstadoRecarga.Aprobada, Cobrable: true, EstatusAprobada, motivoBase);
        }

        // An internal code not in the table, including a non-numeric one, counts as a rejection
        // and is never charged.
        return Rechazo(rc, h2h, mensajeProveedor);
    }

    /// <summary>
    /// Una consulta de estatus se considera atendida cuando Emida devuelve <c>00</c>.
    /// </summary>
    public static bool ConsultaAtendida(string? responseCode)
    {
        string rc = (responseCode ?? string.Empty).Trim();
        return string.Equals(rc, CodigoRespuestaOk, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Código interno de resultado quitándole los ceros del frente
    /// (<c>0294</c> → <c>294</c>; solo ceros → <c>0</c>). Un código con
    /// caracteres que no son dígitos se deja tal cual.
    /// </summary>
    public static string CodigoH2H(string? h2hResultCode)
    {
        string h2h = (h2hResultCode ?? string.Empty).Trim();
        if (h2h.Length == 0) return h2h;

        foreach (char c in h2h)
        {
            // Any non-digit, including a sign or internal space, leaves the code unchanged. Such a
            // code cannot match the numeric table and is rejected.
            if (c < '0' || c > '9') return h2h; // no es un código numérico: se deja tal cual
        }

        string sin = h2h.TrimStart('0');
        // "000" trims to empty and maps to "0", the approved code. It does not map to an empty
        // code, which would be indeterminate.
        return sin.Length == 0 ? "0" : sin;
    }

    private static VeredictoRecarga Rechazo(string rc, string h2h, string? mensajeProveedor)
    {
        return new VeredictoRecarga(
            EstadoRecarga.Rechazada,
            Cobrable: false,
            EstatusRechazada,
            ErroresEmida.Motivo(rc, h2h, mensajeProveedor));
    }

    /// <summary>¿El estatus es uno de los de «voy por el resultado»?</summary>
    public static bool EsPendiente(string? estatus)
    {
        string e = (estatus ?? string.Empty).Trim();
        // Comparison trims spaces and ignores case, so "enviando " counts as pending.
        return EstatusPendientes.Any(p => string.Equals(p, e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Lista de estatus de «voy por el resultado» en formato SQL: <c>N'PendienteConfirmacion', N'Indeterminada', N'Enviando'</c>.</summary>
    public static string ListaPendientesSql()
    {
        // The list is built only from the fixed constants, so the literals contain no quotes to
        // escape. Example output: N'PendienteConfirmacion', N'Indeterminada', N'Enviando'.
        return string.Join(", ", EstatusPendientes.Select(e => $"N'{e}'"));
    }
}
