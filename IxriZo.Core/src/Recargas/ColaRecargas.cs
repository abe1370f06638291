using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace IxriZo.Core.Recargas;

/// <summary>Una recarga que el proveedor aprobó.</summary>
/// <param name="Folio">Folio confirmado por el proveedor.</param>
/// <param name="Referencia">Referencia/invoice del proveedor.</param>
/// <param name="Monto">Importe que se entregó.</param>
/// <param name="Fecha">Cuándo se confirmó la aprobación.</param>
public readonly record struct RecargaAprobadaSinCobrar(
    int Folio,
    string Referencia,
    decimal Monto,
    DateTime Fecha);

/// <summary>
/// Reglas de la cola de recargas pendientes de cobrar o de aclarar.
///
/// Este archivo decide SOLO, de forma pura y determinista, los tiempos de la
/// cola, si una recarga sigue en la ventana de cancelación, si dos terminales
/// son la misma y el texto del aviso al cajero. Se prueba sin UI ni base.
/// </summary>
public static class ColaRecargas
{
    /// <summary>Margen de seguridad (en segundos) sobre el peor caso documentado.</summary>
    public const int MargenSegundos = 60;

    /// <summary>
    /// Días que las recargas <b>ya entregadas por el proveedor</b> (aprobadas)
    /// siguen en la cola de cobro sin que el cajero elija fecha.
    /// </summary>
    public const int DiasEntregadasSinCobrar = 30;

    /// <summary>
    /// Qué tan seguido (en segundos) se reconsultan solas las recargas que
    /// siguen pendientes de confirmar por el proveedor.
    /// </summary>
    public const int IntervaloColaSegundos = 60;

    /// <summary>
    /// Edad mínima (en segundos) que debe tener una recarga <c>Indeterminada</c>
    /// antes de que el sondeo automático la vuelva a consultar al proveedor.
    ///
    /// Cubre el peor caso de las consultas de recargas y de servicios, las pausas
    /// entre reintentos y los 60 s de margen (<see cref="MargenSegundos"/>).
    /// </summary>
    public static int EdadMinimaSegundos(
        TiemposConsulta recargas,
        TiemposConsulta servicios,
        int reintentos,
        int esperaReintentoMs)
    {
        // The slower of the two query types sets the bound, because an Indeterminada record may
        // come from either one.
        int peorCaso = Math.Max(TiemposEmida.PeorCaso(recargas), TiemposEmida.PeorCaso(servicios));
        // The sum is held in a long so that large configured retries or waits cannot overflow
        // before the cap. Example: worst case 90 + pauses 30 + margin 60 = 180 s, which is under
        // 240.
        long edad = peorCaso
                    + TiemposEmida.Pausas(reintentos, esperaReintentoMs)
                    + MargenSegundos;
        // Tope de seguridad: aun si el archivo de configuración trae números
        // absurdos, una recarga nunca quedaría «demasiado reciente» para siempre.
        return (int)Math.Min(edad, 240);
    }

    /// <summary>
    /// ¿La recarga sigue dentro de la ventana (300 s) en la que todavía puede
    /// cancelarse en Emida? Fuera de ella no hay cancelación que mandar.
    /// </summary>
    public static bool DentroDeVentana(DateTime enviada, DateTime ahora)
    {
        // The limit is inclusive: exactly 300 s after sending still counts as cancellable. A
        // negative difference, such as clock skew, also counts as inside the window.
        return (ahora - enviada).TotalSeconds <= 300d;
    }

    /// <summary>
    /// Solo se cancela en LA terminal que envió la recarga. Dos identificadores
    /// vacíos nunca se consideran la misma terminal.
    /// </summary>
    public static bool MismaTerminal(string? a, string? b)
    {
        // Null and whitespace-only IDs both reduce to empty. The length checks then reject them,
        // so two unconfigured terminals are never treated as the same terminal.
        string ta = (a ?? string.Empty).Trim();
        string tb = (b ?? string.Empty).Trim();
        // The comparison ignores case and surrounding spaces, so "T01 " and "t01" match.
        return ta.Length > 0 && tb.Length > 0
               && string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase);
    }

    // =======================================================================
    //  Recargas aprobadas que ya nadie atendió: aviso al cajero
    // =======================================================================

    /// <summary>
    /// Texto del aviso al cajero, o cadena vacía si no hay nada que avisar.
    /// Se arma aquí —no en la pantalla— para que la regla sea una función pura y
    /// quede probada sin UI.
    /// </summary>
    public static string TextoAvisoAprobadas(
        IReadOnlyList<RecargaAprobadaSinCobrar> recargas, Func<decimal, string> pesos)
    {
        // A null or empty list returns "", which callers can take to mean there is no notice to
        // show.
        if (recargas == null || recargas.Count == 0) return string.Empty;
        string nl = Environment.NewLine;
        var sb = new StringBuilder();
        // Singular and plural wording is chosen by count: a single recharge reads "una recarga …
        // no se cobró".
        sb.Append(recargas.Count == 1
            ? "El proveedor CONFIRMÓ una recarga que había quedado sin confirmar: el saldo SÍ se entregó y no se cobró."
            : $"El proveedor CONFIRMÓ {recargas.Count} recargas que habían quedado sin confirmar: el saldo SÍ se entregó y no se cobraron.");
        sb.Append(nl).Append(nl);
        foreach (var x in recargas.OrderBy(x => x.Fecha)) // la más vieja primero: esa es la que urge
        {
            sb.Append("• Folio del proveedor ")
              .Append(x.Folio.ToString(CultureInfo.InvariantCulture));
            // The reference is optional. A blank one is skipped so that no empty " · " separator
            // appears.
            if (!string.IsNullOrWhiteSpace(x.Referencia)) sb.Append(" · ").Append(x.Referencia.Trim());
            sb.Append(" · ").Append(pesos(x.Monto))
              .Append(" · ")
              .Append(x.Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture))
              .Append(nl);
        }
        sb.Append(nl)
          .Append("Si el cliente sigue presente, se cobra en: ")
          .Append("punto de venta → Reportes → «Recargas pendientes de cobrar o aclarar» (o Ctrl+R → «Pendientes de cobrar o aclarar»)")
          .Append(". Si ya se fue, queda en el corte como «entregada sin cobrar».");
        return sb.ToString();
    }
}
