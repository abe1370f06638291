using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Ventas;

/// <summary>
/// El límite de los combos: una promoción o un precio especial puede tener tope de piezas por ticket.
/// Alcanza el combo mientras le quede en el ticket y, pasado el tope, las demás partidas vuelven a su
/// precio. La partida que no cabe entera se parte cuando se puede: el pedazo que alcanza va a precio de
/// combo y el resto en su propio renglón a precio normal.
///
/// Toda esta regla es una CUENTA con el límite y lo ya ganado en el ticket, no con lo que se vea en cada
/// renglón.
/// </summary>
public static class ComboLimite
{
    /// <summary>
    /// Cuánto más puede entrar del combo: el límite menos lo que ya alcanzó. Null cuando el combo no topa.
    /// </summary>
    public static decimal? Disponible(int? limite, decimal yaBeneficiado)
    {
        // A null, zero or negative limit means the combo has no cap, not a cap of zero.
        if (limite == null || limite.Value <= 0) return null;
        // A negative amount already benefited is treated as zero, so it can never add room.
        // Example: limit 5, already 3 gives 2.
        var disponible = limite.Value - Math.Max(0, yaBeneficiado);
        // Once the cap is passed, the result is 0 rather than negative, so Repartir never hands
        // out a negative combo share.
        return disponible > 0 ? disponible : 0;
    }

    /// <summary>
    /// Cuánto toca: la captura al combo mientras le quepa en el tope, el resto a precio normal. Sin tope,
    /// todo va al combo.
    /// </summary>
    public static RepartoCombo Repartir(decimal cantidad, int? limite, decimal yaBeneficiado)
    {
        // A zero or negative quantity gets no combo; the original quantity is returned as the
        // normal-price part unchanged.
        if (cantidad <= 0) return new RepartoCombo(0, cantidad);
        var disponible = Disponible(limite, yaBeneficiado);
        if (disponible == null) return new RepartoCombo(cantidad, 0);
        // Example: quantity 4 with 2 left gives 2 at combo price and 2 at normal price.
        var alCombo = Math.Min(cantidad, disponible.Value);
        return new RepartoCombo(alCombo, cantidad - alCombo);
    }

    /// <summary>¿El combo le cabe entero a la captura?</summary>
    public static bool CabeCompleta(decimal cantidad, int? limite, decimal yaBeneficiado)
        => cantidad > 0 ? Repartir(cantidad, limite, yaBeneficiado).SinCombo == 0 : false;

    /// <summary>
    /// ¿El combo del renglón es el mismo que el de la captura? Cero o negativo cuentan como sin combo.
    /// </summary>
    public static bool SeJuntan(int comboDelRenglon, int comboDeLaCaptura)
        => Math.Max(0, comboDelRenglon) == Math.Max(0, comboDeLaCaptura);

    /// <summary>
    /// La contabilidad del combo sobre todo el ticket: qué renglón va a precio de combo, cuál se parte y cuál
    /// se suelta. Primero se revisan las partidas que ya traían combo y después las candidatas, en el orden
    /// del ticket. No toca ningún renglón: solo devuelve las acciones.
    /// </summary>
    public static IReadOnlyList<AccionCombo> Planear(
        IReadOnlyList<LineaCombo> lineas, IReadOnlyDictionary<int, BeneficioLimite>? beneficios,
        bool combosEnEstaCaja, bool consultaFallo)
    {
        var acciones = new List<AccionCombo>();
        if (lineas == null || lineas.Count == 0) return acciones;
        // Tickets are processed in line order, so earlier lines use up the cap first.
        var orden = lineas.OrderBy(l => l.Indice).ToList();

        if (!combosEnEstaCaja)
        {
            // La caja no aplica combos: las partidas que los traen vuelven a su precio.
            foreach (var l in orden)
                if (l.ComboId > 0) acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Soltar, l.ComboId, 0, l.Cantidad,
                    "Esta caja no aplica promociones ni combos: la partida vuelve a su precio."));
            return acciones;
        }

        // Sin las reglas de combo no hay con qué repartir.
        if (consultaFallo || beneficios == null) return acciones;

        // Running total per combo id, shared by both passes, so the candidates only get what the
        // existing combo lines left over.
        var beneficiado = new Dictionary<int, decimal>();
        decimal Ya(int idCombo) => beneficiado.TryGetValue(idCombo, out var q) ? q : 0;
        void Sumar(int idCombo, decimal q) => beneficiado[idCombo] = Ya(idCombo) + q;

        // Las partidas que ya traen combo: si ya no les toca o ya no les queda, se sueltan; si les alcanza
        // solo un pedazo, se parten cuando se puede.
        var repartido = new HashSet<int>();
        foreach (var l in orden)
        {
            if (l.ComboId <= 0) continue;
            // A rule that is missing for the item, or now points to another combo, releases the
            // line even if the cap would still allow it.
            if (!beneficios.TryGetValue(l.IdArticulo, out var ben) || ben.IdCombo != l.ComboId)
            { acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Soltar, l.ComboId, 0, l.Cantidad,
                "El combo ya no le toca a esta partida —salió su disparador, venció o quedó fuera de su alcance—: vuelve a su precio."));
              // Released lines are recorded so the second pass can reconsider them as candidates,
              // perhaps under a different combo.
              repartido.Add(l.Indice); continue; }
            if (l.Cantidad <= 0) continue;
            var rep = Repartir(l.Cantidad, ben.Limite, Ya(ben.IdCombo));
            // A line that fits completely keeps its combo with no action; it only adds to the
            // consumed total.
            if (rep.SinCombo == 0) Sumar(ben.IdCombo, rep.ConCombo);
            else if (rep.ConCombo > 0 && l.SePuedePartir)
            { acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Partir, ben.IdCombo, rep.ConCombo, rep.SinCombo,
                $"El combo alcanza a {Q(rep.ConCombo)} de {Q(l.Cantidad)}: {Q(rep.SinCombo)} van en su propio renglón a precio normal."));
              Sumar(ben.IdCombo, rep.ConCombo); }
            else
            { acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Soltar, l.ComboId, 0, l.Cantidad,
                rep.ConCombo > 0
                    ? $"El combo solo alcanza a {Q(rep.ConCombo)} de {Q(l.Cantidad)} y esta partida no se puede partir " +
                      "(rollo, lote, caja, kit, receta o venta por importe): va completa a precio normal."
                    : "El combo ya llegó a su límite en este ticket: esta partida vuelve a su precio."));
              // A line that cannot be split, or has nothing left, is released whole, and its
              // quantity is not counted against the cap.
              repartido.Add(l.Indice); }
        }

        // Las candidatas sin combo y las soltadas: si el combo les cabe entero se aplica; si les alcanza
        // para un pedazo, se parte y el resto a precio normal.
        foreach (var l in orden)
        {
            // Lines that kept their combo in the first pass are skipped here, so their quantity is
            // not counted twice.
            if (l.ComboId > 0 && !repartido.Contains(l.Indice)) continue;
            if (!l.EsCandidata || l.Cantidad <= 0) continue;
            if (!beneficios.TryGetValue(l.IdArticulo, out var ben) || ben.IdCombo <= 0) continue;
            var rep = Repartir(l.Cantidad, ben.Limite, Ya(ben.IdCombo));
            // With no room left, the candidate is left untouched; a line that cannot be split and
            // only partly fits is also skipped.
            if (rep.ConCombo <= 0) continue;
            if (rep.SinCombo == 0)
            { acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Aplicar, ben.IdCombo, rep.ConCombo, 0,
                $"La partida recibe el combo ({Q(rep.ConCombo)}).")); Sumar(ben.IdCombo, rep.ConCombo); }
            else if (l.SePuedePartir)
            { acciones.Add(new AccionCombo(l.Indice, TipoAccionCombo.Partir, ben.IdCombo, rep.ConCombo, rep.SinCombo,
                $"El combo alcanza a {Q(rep.ConCombo)} de {Q(l.Cantidad)}: {Q(rep.SinCombo)} van en su propio renglón a precio normal."));
              Sumar(ben.IdCombo, rep.ConCombo); }
        }
        return acciones;
    }

    /// <summary>
    /// Invariant culture, so quantities in the messages always use a dot as the decimal separator,
    /// whatever the till's culture.
    /// </summary>
    private static string Q(decimal q) => q.ToString("0.####", CultureInfo.InvariantCulture);
}
