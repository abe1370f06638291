namespace IxriZo.Core.Ventas;

/// <summary>
/// Completa un kit con sus artículos fijos: cada hueco amarrado a un artículo aporta ese
/// artículo, y los huecos que se preguntan aportan lo elegido. Un fijo que no existe, está
/// inactivo o es a su vez un kit no sale; se devuelve aparte con su motivo.
/// </summary>
public static class KitFijos
{
    /// <summary>Los componentes del kit en el orden de sus huecos (lo elegido en ranuras que
    /// no son del kit va al final) y los fijos que no se pudieron usar.</summary>
    public static KitCompleto Completar(IReadOnlyList<HuecoKit> huecos, IReadOnlyList<ComponenteKit> elegidos)
    {
        var componentes = new List<ComponenteKit>();
        var noUsables = new List<FijoNoUsable>();
        foreach (HuecoKit h in huecos)
        {
            if (h.SePregunta)
            {
                componentes.AddRange(elegidos.Where(c => c.IdKitSlot == h.IdKitSlot));
                continue;
            }
            int id = h.IdArticuloFijo!.Value;
            MotivoFijoNoUsable? motivo = !h.FijoExiste ? MotivoFijoNoUsable.NoExiste
                : !h.FijoActivo ? MotivoFijoNoUsable.Inactivo
                : h.FijoEsKit ? MotivoFijoNoUsable.EsKit
                : null;
            if (motivo is { } m)
                noUsables.Add(new FijoNoUsable(h.IdKitSlot, id, h.NombreFijo, m));
            else
                componentes.Add(new ComponenteKit(h.IdKitSlot, id, h.NombreFijo, h.Cantidad, h.Etiqueta));
        }
        var ranuras = new HashSet<int>(huecos.Select(h => h.IdKitSlot));
        componentes.AddRange(elegidos.Where(c => !ranuras.Contains(c.IdKitSlot)));
        return new KitCompleto(componentes, noUsables);
    }

    /// <summary>Aviso para la caja: el kit no se puede vender por ese fijo.</summary>
    public static string Mensaje(string nombreKit, FijoNoUsable fijo)
        => $"El kit \"{nombreKit}\" no se puede vender: {Causa(fijo)}.\n\nCorrija el kit en el catálogo.";

    /// <summary>Texto para la bitácora de una orden de plataforma: el platillo salió sin ese fijo.</summary>
    public static string AvisoPlataforma(string descripcion, FijoNoUsable fijo)
        => $"{descripcion}: se agregó sin su componente fijo porque {Causa(fijo)}.";

    private static string Causa(FijoNoUsable f)
    {
        string art = f.Nombre.Length > 0 ? $"el artículo \"{f.Nombre}\" (#{f.IdArticulo})" : $"el artículo #{f.IdArticulo}";
        return f.Motivo switch
        {
            MotivoFijoNoUsable.NoExiste => $"{art} ya no existe",
            MotivoFijoNoUsable.Inactivo => $"{art} está inactivo",
            _ => $"{art} es a su vez un kit",
        };
    }
}
