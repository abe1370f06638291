using System;
using System.Collections.Generic;

namespace IxriZo.Core.Inventario;

// Caso del dominio de inventario: el doble conteo a ciegas. Toda decision vive aqui: la base de datos solo entrega la
// linea y guarda el veredicto.

// ── Lo que un conteo dice, y lo que cada uno debe ver ───────────────────────────────────────────────────────────────

/// Un conteo de una magnitud: la existencia del sistema, la captura del primer contador y la del segundo.
public readonly record struct MagnitudConteo(decimal ExistenciaSistema, decimal? Conteo1, decimal? Conteo2);

/// Un renglon del conteo: la magnitud base, la auxiliar si la hay, y quien hizo cada captura.
public readonly record struct LineaDobleConteo(
    MagnitudConteo Base,
    MagnitudConteo? Auxiliar = null,
    int? IdUsuario1 = null,
    int? IdUsuario2 = null);

// ── La politica, y lo que de ella sale ──────────────────────────────────────────────────────────────────────────────

/// Que pide esta sucursal. Exigir = false apaga el doble conteo.
public record struct PoliticaDobleConteo(
    bool Exigir,
    AlcanceDobleConteo Alcance = AlcanceDobleConteo.Diferencias,
    decimal Tolerancia = 0m,
    bool ExigeOtroContador = false,
    bool CeroNoCapturado = false);

/// Lo que la linea terminó siendo: el estado, si se aplica, el motivo y las cantidades que se aplican.
public readonly record struct VeredictoDobleConteo(
    EstadoVerificacion Estado,
    bool SeAplica,
    string Motivo,
    decimal? CantidadBaseAplicable = null,
    decimal? CantidadAuxAplicable = null);

/// El doble conteo a ciegas: dos contadores cuentan sin ver lo que puso el otro, y nada se aplica hasta que coinciden.
public static class ConteoDobleCaptura
{
    /// Como se nombra en la base la captura de cada magnitud en cada pasada. Cada valor sale de una lista cerrada: el
    /// nombre jamas viene de un usuario.
    public static string ColumnaDeCaptura(MagnitudCaptura magnitud, int pasada)
    {
        // Only passes 1 and 2 map to a column; anything else would otherwise fall into the
        // catch-all and name the auxiliary second-pass column.
        if (pasada is not (1 or 2))
        {
            throw new ArgumentOutOfRangeException(nameof(pasada), pasada, "Solo existen la primera captura y su verificación.");
        }

        // The catch-all only covers (Auxiliar, 2), given the check above and the two magnitudes
        // mapped here.
        return (magnitud, pasada) switch
        {
            (MagnitudCaptura.Base, 1) => "CantidadContada",
            (MagnitudCaptura.Base, 2) => "CantidadContada2",
            (MagnitudCaptura.Auxiliar, 1) => "CantidadContadaAuxiliar",
            _ => "CantidadContada2Auxiliar",
        };
    }

    /// La captura de la primera pasada. Si falta, vale cero cuando la politica cuenta lo no capturado como cero, y
    /// null en otro caso.
    public static decimal? CapturaEfectiva(MagnitudConteo m, bool ceroNoCapturado)
        => m.Conteo1 ?? (ceroNoCapturado ? 0m : null);

    /// Mueve el stock: la captura efectiva existe y difiere de la existencia del sistema.
    private static bool Moveria(MagnitudConteo m, bool ceroNoCapturado)
    {
        // With CeroNoCapturado, a missing first count becomes zero, so an item with nonzero system
        // stock and no capture counts as moving stock.
        var eff = CapturaEfectiva(m, ceroNoCapturado);
        return eff is { } value && value != m.ExistenciaSistema;
    }

    private static bool EnAlcance(MagnitudConteo m, PoliticaDobleConteo p)
        => p.Alcance == AlcanceDobleConteo.Todo
            ? CapturaEfectiva(m, p.CeroNoCapturado) is not null
            : Moveria(m, p.CeroNoCapturado);

    /// Lo que la linea aplica, o la razon por la que no se aplica. La base y la auxiliar se revisan aparte.
    public static VeredictoDobleConteo Evaluar(LineaDobleConteo linea, PoliticaDobleConteo pol)
    {
        var base1 = CapturaEfectiva(linea.Base, pol.CeroNoCapturado);
        var aux1 = linea.Auxiliar is { } a ? CapturaEfectiva(a, pol.CeroNoCapturado) : null;
        // The line counts as having moved if either magnitude would change stock; one changed
        // auxiliary is enough even when the base matches the system.
        var llego = Moveria(linea.Base, pol.CeroNoCapturado) || linea.Auxiliar is { } x && Moveria(x, pol.CeroNoCapturado);

        // With the policy off, whatever moves stock applies straight from the first pass and the
        // second count is ignored.
        if (!pol.Exigir)
        {
            return new VeredictoDobleConteo(
                EstadoVerificacion.NoRequeria,
                llego,
                string.Empty,
                llego ? base1 : null,
                llego ? aux1 : null);
        }

        // Discrepancy is checked before missing second counts, so a line where both base counts
        // disagree is reported as discrepant even if the auxiliary still lacks its second count.
        var disc = PrimeraDiscrepancia(linea, pol);
        if (disc is not null)
        {
            return new VeredictoDobleConteo(EstadoVerificacion.Discrepante, false, disc, null, null);
        }

        if (EnAlcance(linea.Base, pol) && linea.Base.Conteo2 is null)
        {
            return new VeredictoDobleConteo(
                EstadoVerificacion.FaltaSegunda,
                false,
                "Falta la segunda captura: nadie ha verificado esta cantidad.",
                null,
                null);
        }

        if (linea.Auxiliar is { } aux && EnAlcance(aux, pol) && aux.Conteo2 is null)
        {
            return new VeredictoDobleConteo(
                EstadoVerificacion.FaltaSegunda,
                false,
                "Falta la segunda captura de la existencia auxiliar.",
                null,
                null);
        }

        // Reached only when every in-scope count has its second capture; a line that moves nothing
        // ends here with no reason and nothing applied.
        if (!llego)
        {
            return new VeredictoDobleConteo(EstadoVerificacion.SinDiferencia, false, string.Empty, null, null);
        }

        // The same-person rule only fires when both ids are present; a missing id on either
        // capture lets the line through to Verificado.
        if (pol.ExigeOtroContador && linea.IdUsuario1 is { } u1 && linea.IdUsuario2 is { } u2 && u1 == u2)
        {
            return new VeredictoDobleConteo(
                EstadoVerificacion.MismoUsuario,
                false,
                "Las dos capturas son de la misma persona: contarse a uno mismo no verifica nada.",
                null,
                null);
        }

        return new VeredictoDobleConteo(EstadoVerificacion.Verificado, true, string.Empty, base1, aux1);
    }

    // La primera discrepancia: primero la magnitud base y luego la auxiliar.
    private static string? PrimeraDiscrepancia(LineaDobleConteo linea, PoliticaDobleConteo pol)
        => Desacuerdo(linea.Base, pol, "") ?? (linea.Auxiliar is { } aux ? Desacuerdo(aux, pol, " (auxiliar)") : null);

    private static string? Desacuerdo(MagnitudConteo m, PoliticaDobleConteo pol, string sufijo)
    {
        var base1 = CapturaEfectiva(m, pol.CeroNoCapturado);
        // With no first capture, or no second, there is nothing to compare; whether that blocks
        // the line is decided later by EnAlcance and the FaltaSegunda checks.
        if (base1 is null || m.Conteo2 is null)
        {
            return null;
        }

        // A negative tolerance acts like its absolute value. Example: tolerance 0.5, counts 10 and
        // 10.4 agree; 10 and 10.6 do not.
        var tol = Math.Abs(pol.Tolerancia);
        return Math.Abs(base1.Value - m.Conteo2.Value) <= tol
            ? null
            : $"Los dos conteos no coinciden{sufijo}: {base1.Value:0.####} contra {m.Conteo2.Value:0.####}. Hay que volver a contarlo.";
    }

    /// Las columnas que delatarian el primer conteo a quien hace el segundo.
    public static IReadOnlyList<string> ColumnasQueDelatanElPrimerConteo { get; } = new[]
    {
        "CantidadContada",
        "CantidadContadaAuxiliar",
        "Diferencia",
        "DiferenciaAuxiliar",
        "ExistenciaSistema",
        "ExistenciaSistemaAuxiliar",
    };
}
