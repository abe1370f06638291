using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>
/// Cancelación de una nota de crédito del proveedor. Decide, sin tocar la base
/// de datos, si la nota puede cancelarse y qué hay que revertir: los cargos que
/// regresan al saldo del proveedor el importe de la nota y lo que cada compra
/// recupera de lo que la nota le había bajado.
///
/// Una nota que documenta una devolución solo se marca como cancelada: la
/// devolución es la que bajó lo que se le debe al proveedor, así que el estado
/// de cuenta no cambia.
/// </summary>
public static class CancelacionNotaCreditoProveedor
{
    public const int MotivoMinimo = 10;
    public const int MotivoMaximo = 300;

    /// <summary>
    /// Invariant culture keeps the comma as thousands separator and the dot as decimal separator on
    /// any machine; e.g. 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>Valida el motivo escrito; devuelve el mensaje para el usuario o vacío si es válido.</summary>
    public static string ValidarMotivo(string? motivo)
    {
        // Length is counted after trimming, so surrounding spaces never help reach the minimum; a
        // null reason counts as empty and always fails.
        var m = (motivo ?? string.Empty).Trim();
        if (m.Length < MotivoMinimo)
            return $"Escriba por qué se cancela la nota (al menos {MotivoMinimo} letras): queda en la nota, en el estado de cuenta " +
                   "del proveedor y en la bitácora. No se canceló nada.";
        if (m.Length > MotivoMaximo)
            return $"El motivo pasa de {MotivoMaximo} letras; acórtelo. No se canceló nada.";
        // An empty string means valid; callers test its length instead of null.
        return string.Empty;
    }

    /// <summary>
    /// Planea la cancelación con los datos ya resueltos afuera: la nota, lo que
    /// se le aplicó por compra y los abonos que registró en el libro del proveedor.
    /// </summary>
    public static Plan Planear(Nota nota, string? motivo,
        IReadOnlyList<Aplicacion> aplicaciones, AbonosEnLibroProveedor.Resultado abonos)
    {
        if (nota is null || !nota.Existe)
            return Plan.No("La nota de crédito ya no existe. Vuelva a abrir la lista. No se canceló nada.");
        if (nota.Cancelada)
            return Plan.No($"La nota {nota.Folio} ya estaba cancelada. No se canceló nada.");

        // The reason is checked only after the existence and already-cancelled checks, so those
        // messages take precedence over a bad reason.
        var error = ValidarMotivo(motivo);
        if (error.Length > 0) return Plan.No(error);

        // A null list counts as no applications: no purchase blocks the cancellation and nothing
        // is given back to purchases.
        var apps = aplicaciones ?? Array.Empty<Aplicacion>();

        // Una compra ya cancelada con la nota aplicada: su cancelación ya dejó en
        // cero lo que debía, y cancelar la nota volvería a cargárselo al proveedor.
        foreach (var aplicadaCancelada in apps.Where(x => x.CompraCancelada && x.Importe > 0m))
            return Plan.No(
                $"La nota {nota.Folio} se aplicó a la compra {aplicadaCancelada.FolioCompra}, que ya se canceló: la cancelación " +
                "de la compra ya dejó en cero lo que esa compra debía, contando la nota, y cancelar la nota ahora volvería a cargarle al proveedor lo que ya no se le debe. No se canceló nada.");

        // Una nota que documenta una devolución solo se marca: la devolución es la
        // que bajó lo que se le debe al proveedor.
        if (nota.DocumentaDevolucion)
            return new Plan(true, string.Empty, true, Array.Empty<Cargo>(), Array.Empty<(int, decimal)>());

        // Rounded half away from zero before any check or comparison, so a note of 0.004 rounds to
        // 0.00 and is refused as having nothing to reverse.
        var importe = Math.Round(nota.Importe, 2, MidpointRounding.AwayFromZero);
        if (importe <= 0m)
            return Plan.No($"La nota {nota.Folio} no tiene importe que revertir. No se canceló nada.");

        // A null result or null list counts as no ledger credits, which leads to the single charge
        // for the whole note amount.
        var abonosPorCompra = abonos?.PorCompra ?? Array.Empty<(int? IdCompra, decimal Abono)>();
        decimal porCompra = abonosPorCompra.Sum(x => x.Abono);

        List<Cargo> cargos;
        // The ledger credits replace the single charge only when they exist and their sum is
        // within one cent of the rounded note amount; e.g. credits of 600.00 and 399.995 sum to
        // 999.995, which matches a note of 1000.00, and each line is then rounded on its own, so
        // the total charged may differ from the note by that cent.
        if (abonosPorCompra.Count > 0 && Math.Abs(porCompra - importe) <= 0.01m)
        {
            // Los abonos del libro cuadran con el importe de la nota: una línea por
            // compra; los abonos sin compra van a la tienda donde se registró la nota.
            cargos = abonosPorCompra.Select(x => new Cargo(
                x.IdCompra,
                Math.Round(x.Abono, 2, MidpointRounding.AwayFromZero),
                x.IdCompra is null ? abonos.TiendaRegistro : null)).ToList();
        }
        else
            // Sin abonos que cuadren, un solo cargo por el importe de la nota en la
            // tienda donde se registró.
            cargos = new List<Cargo> { new Cargo(null, importe, abonos?.TiendaRegistro) };

        // Lo que cada compra recupera de lo que la nota le había bajado.
        List<(int IdCompra, decimal Monto)> restituir = apps
            .Where(a => a.Importe > 0m)
            .GroupBy(a => a.IdCompra)
            .Select(g => (g.Key, Math.Round(g.Sum(x => x.Importe), 2, MidpointRounding.AwayFromZero)))
            .Where(x => x.Item2 > 0m)
            .ToList();

        return new Plan(true, string.Empty, false, cargos, restituir);
    }

    public static string Resumen(Nota nota, Plan plan)
    {
        // A refused plan yields an empty summary; the refusal text is in Plan.Motivo.
        if (nota is null || plan is null || !plan.Procede) return string.Empty;
        if (plan.SoloMarcar)
            return $"Nota {nota.Folio} cancelada. Documentaba una devolución ya registrada, que es la que bajó lo que se le debe al proveedor: " +
                   "el estado de cuenta no cambia, y la devolución queda libre para ligarle la nota que la sustituya.";
        return $"Nota {nota.Folio} cancelada. Lo que se le debe al proveedor subió {Pesos(plan.TotalCargos)}" +
               $"{(plan.Restituir.Count > 0 ? $" y {plan.Restituir.Count} factura(s) recuperaron lo que la nota les había bajado" : "")}. " +
               "La nota sale de la DIOT y su póliza se anula en la siguiente contabilización automática.";
    }

    /// <summary>Nota de crédito del proveedor.</summary>
    public sealed record Nota(bool Existe, int IdProveedor, string Folio, decimal Importe,
        bool Cancelada, bool DocumentaDevolucion);

    /// <summary>Cuánto bajó esta nota a cada compra.</summary>
    public readonly record struct Aplicacion(int IdCompra, string FolioCompra,
        decimal Importe, bool CompraCancelada);

    /// <summary>
    /// Cargo que regresa al saldo del proveedor lo que la nota le había abonado.
    /// IdCompra nulo = cargo sin compra, asentado en la tienda <c>IdTiendaAsiento</c>.
    /// </summary>
    public readonly record struct Cargo(int? IdCompra, decimal Monto, int? IdTiendaAsiento);

    /// <summary>Decisión de cancelación.</summary>
    public sealed record Plan(bool Procede, string Motivo, bool SoloMarcar,
        IReadOnlyList<Cargo> Cargos, IReadOnlyList<(int IdCompra, decimal Monto)> Restituir)
    {
        /// <summary>
        /// Sum of the rounded lines; for a mark-only or refused plan there are no lines and the
        /// total is zero.
        /// </summary>
        public decimal TotalCargos => Cargos.Sum(c => c.Monto);

        /// <summary>
        /// Every refusal carries empty lists, so callers can read Cargos and Restituir without null
        /// checks.
        /// </summary>
        internal static Plan No(string motivo) =>
            new(false, motivo, false, Array.Empty<Cargo>(), Array.Empty<(int, decimal)>());
    }
}
