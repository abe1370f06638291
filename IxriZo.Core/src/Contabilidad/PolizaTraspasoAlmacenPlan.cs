using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El movimiento contable de un traspaso entre almacenes: las partidas del libro de la tienda de
/// origen, las del libro de la tienda de destino y, si no hay nada que asentar, el motivo.
/// </summary>
public sealed record PlanPolizaTraspasoAlmacen(
    IReadOnlyList<PartidaIngreso> LibroOrigen,
    IReadOnlyList<PartidaIngreso> LibroDestino,
    string Motivo,
    bool NadaQueAsentar = false)
{
    /// <summary>Hay algo que asentar: sin motivo y con partidas en alguno de los dos libros.</summary>
    public bool Emite => Motivo.Length == 0 && (LibroOrigen.Count > 0 || LibroDestino.Count > 0);

    /// <summary>Las dos pólizas llevan asiento.</summary>
    public bool DosLibros => LibroOrigen.Count > 0 && LibroDestino.Count > 0;

    /// <summary>
    /// The larger of the two books' debit totals; with both books filled each holds the same
    /// amount, so this is the moved value rather than a doubled one.
    /// </summary>
    public decimal Importe => Math.Max(Suma(LibroOrigen), Suma(LibroDestino));
    private static decimal Suma(IReadOnlyList<PartidaIngreso> p) { decimal s = 0; foreach (var x in p) s += x.Cargo; return s; }
}

/// <summary>
/// El planeador del asiento de un traspaso entre almacenes, puro y probado aparte.
/// </summary>
public static class PolizaTraspasoAlmacenPlan
{
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// El folio de la póliza de entrada de un traspaso: el prefijo <b>TRA</b> y el número del renglón.
    /// </summary>
    public static string FolioEntrada(long id) => "TRA-" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>La del pase de pérdida del camino. Ver <see cref="FolioEntrada"/>.</summary>
    public static string FolioPerdida(long id) => "TRP-" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Si las dos cuentas son la misma, sin espacios ni mayúsculas de por medio.
    /// </summary>
    public static bool MismaCuenta(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A cómo se valúa la mercancía. El promedio manda y el último costo es el respaldo; sin
    /// ninguno de los dos el costo es cero, salvo que no haya costo congelado, y entonces no hay costo.
    /// </summary>
    public static decimal? CostoUnitario(TraspasoAlmacenContable? t)
    {
        if (t is null) return null;
        if (t.CostoPromedio is { } p && p > 0) return p;
        if (t.CostoUltimo   is { } u && u > 0) return u;
        // A missing or non-positive cost still values at zero when the exit carried its frozen
        // cost; only an exit written without one yields null, so today's cost is never used in its
        // place.
        if (!t.SinCostoCongelado) return 0m;
        return null;
    }

    /// <summary>Si hacen falta las cuentas: pérdida en el camino, razones sociales distintas o tiendas distintas.</summary>
    public static bool NecesitaCuentas(TraspasoAlmacenContable? t, int? razonOrigen, int? razonDestino)
        => t is not null && (t.EsPerdida || razonOrigen != razonDestino || t.IdTiendaOrigen != t.IdTiendaDestino);

    /// <summary>
    /// El concepto del asiento: el traspaso y la fecha en que se recibió o se cerró.
    /// </summary>
    public static string Concepto(string folio, DateTime dia, bool perdida)
        => (perdida ? "Pérdida en el camino del traspaso " : "Traspaso entre tiendas ")
         + Limpio(folio) + ", " + (perdida ? "cerrado" : "recibido") + " el "
         + dia.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank or missing folios read as "sin folio" in messages and descriptions, and the rest are
    /// trimmed.
    /// </summary>
    private static string Limpio(string? s) => string.IsNullOrWhiteSpace(s) ? "sin folio" : s.Trim();

    public static PlanPolizaTraspasoAlmacen Planear(
        TraspasoAlmacenContable? t, int? razonOrigen, int? razonDestino, CuentasTraspasoAlmacen? cuentas)
    {
        PartidaIngreso[] vacio = Array.Empty<PartidaIngreso>();
        // Every failure returns both books empty; the flag separates "nothing to post" from a
        // reason that needs the user to act.
        PlanPolizaTraspasoAlmacen No(string m, bool nada = false) => new(vacio, vacio, m, nada);

        if (t is null) return No("No se recibió el renglón del traspaso.");

        // El número del renglón tiene que caber en un entero del libro de pólizas.
        if (t.Id <= 0 || t.Id > int.MaxValue)
            return No("El número del renglón no cabe en el libro de pólizas; capture su póliza a mano.");

        var folio = Limpio(t.Folio);

        if (t.SinSalida)
            return No("No se encontró la salida del traspaso " + folio + " en el kardex del almacén "
                + "de origen: no se sabe con qué costo viajó la mercancía. Capture su póliza a mano.");

        var unit = CostoUnitario(t);
        if (unit is null)
            return No("La salida del traspaso " + folio + " no trae el costo que tenía el almacén "
                + "de origen (se escribió antes de que el kardex lo guardara): no se valúa con el de "
                + "hoy. Capture su póliza a mano.");

        // Rounded half away from zero to two decimals before any check, so 3 units at 0.333 give
        // 1.00 and 1 unit at 0.004 gives 0.00, which is then treated as nothing to post.
        var monto = R(t.Cantidad * unit.Value);

        // A zero unit cost and a zero quantity both land here; the reason names whichever applies,
        // and the plan is flagged as nothing to post rather than as an error.
        if (monto <= 0)
            return No(unit.Value == 0m
                ? "El almacén de origen del traspaso " + folio + " no tenía costo para ese artículo: no hay valor que mover."
                : "El renglón del traspaso " + folio + " no tiene cantidad: no hay nada que asentar.", true);

        // Loss is checked before the legal-entity comparison, so a lost shipment is always posted
        // only in the sending book as shrinkage, even between two entities.
        if (t.EsPerdida)
        {
            // The null-conditional guard covers a missing accounts object; once it passes, the
            // later plain member accesses on the accounts object are reached only with it
            // non-null.
            if (string.IsNullOrWhiteSpace(cuentas?.InventariosOrigen))
                return No(MotivoSinInventarios(t.IdTiendaOrigen));
            if (string.IsNullOrWhiteSpace(cuentas.MermasOrigen))
                return No("Falta la cuenta contable de MERMAS de la tienda que envió (lo que se perdió "
                    + "en el camino es su pérdida). Captúrela en el catálogo.");
            var cc = Concepto(t.Folio, t.Fecha, perdida: true);
            return new(
                new PartidaIngreso[] { new(cuentas.MermasOrigen.Trim(), cc, monto, 0m),
                                       new(cuentas.InventariosOrigen.Trim(), cc, 0m, monto) },
                vacio, "");
        }

        var c = Concepto(t.Folio, t.Fecha, perdida: false);

        // Nullable comparison: two nulls count as the same entity, while null against a value
        // counts as different and takes the related-party route.
        if (razonOrigen != razonDestino)
        {
            // Entre dos razones sociales: cada libro asienta su mitad contra las cuentas de partes
            // relacionadas, deudores en el de origen y acreedores en el de destino.
            if (string.IsNullOrWhiteSpace(cuentas?.InventariosOrigen)) return No(MotivoSinInventarios(t.IdTiendaOrigen));
            if (string.IsNullOrWhiteSpace(cuentas.InventariosDestino)) return No(MotivoSinInventarios(t.IdTiendaDestino));
            if (string.IsNullOrWhiteSpace(cuentas.DeudoresPartesRelacionadas)
                || string.IsNullOrWhiteSpace(cuentas.AcreedoresPartesRelacionadas))
                return No(MotivoPartesRelacionadas(folio));

            // Each book balances on its own: debit and credit are both the same amount, with
            // origin debiting receivables and destination crediting payables.
            return new(
                new PartidaIngreso[] { new(cuentas.DeudoresPartesRelacionadas.Trim(), c, monto, 0m),
                                       new(cuentas.InventariosOrigen.Trim(), c, 0m, monto) },
                new PartidaIngreso[] { new(cuentas.InventariosDestino.Trim(), c, monto, 0m),
                                       new(cuentas.AcreedoresPartesRelacionadas.Trim(), c, 0m, monto) },
                "");
        }

        // Reubicación dentro de la misma razón y la misma tienda: no hay nada que asentar.
        if (t.IdTiendaOrigen == t.IdTiendaDestino)
            return No("Las dos tiendas son la misma: el inventario se queda en su cuenta.", true);

        if (string.IsNullOrWhiteSpace(cuentas?.InventariosOrigen)) return No(MotivoSinInventarios(t.IdTiendaOrigen));
        if (string.IsNullOrWhiteSpace(cuentas.InventariosDestino)) return No(MotivoSinInventarios(t.IdTiendaDestino));

        // Si las dos tiendas asientan su inventario en la misma cuenta no hay nada que mover.
        if (MismaCuenta(cuentas.InventariosOrigen, cuentas.InventariosDestino))
            return No("Las dos tiendas asientan su inventario en la misma cuenta ("
                + cuentas.InventariosDestino!.Trim() + "): no hay nada que mover.", true);

        // El inventario del almacén de origen baja y el de destino sube por el mismo monto, dentro
        // de la misma razón.
        return new(vacio,
            new PartidaIngreso[] { new(cuentas.InventariosDestino.Trim(), c, monto, 0m),
                                   new(cuentas.InventariosOrigen.Trim(), c, 0m, monto) },
            "");
    }

    /// <summary>
    /// A null store drops the store number from the message rather than printing an empty one.
    /// </summary>
    public static string MotivoSinInventarios(int? tienda)
        => "Falta la cuenta contable de INVENTARIOS" + (tienda is { } i ? " de la tienda " + i.ToString(CultureInfo.InvariantCulture) : "")
           + " (su categoría tampoco la tiene). Captúrela en el catálogo.";

    public static string MotivoPartesRelacionadas(string folio)
        => "El traspaso " + folio + " pasa mercancía entre dos razones sociales, y cada libro asienta "
           + "su mitad contra las cuentas de partes relacionadas (roles DEUDORES_PARTES_RELACIONADAS, "
           + "107.03, y ACREEDORES_PARTES_RELACIONADAS, 205.04), que el catálogo no tiene. Agréguelas "
           + "con «Sembrar catálogo base».";
}
