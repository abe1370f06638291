using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Los canales de pedido SIN mesa — para llevar, domicilio y las plataformas de Deliverect — para la caja
/// chica: los botones, sus ayudas y los avisos que los acompañan.
/// <para>
/// Los identificadores de servicio (para llevar → TipoServicio 2, domicilio → 3, plataformas → 4) son los
/// del <c>TipoServicio</c> de la ficha.
/// </para>
/// </summary>
public static class CanalesPedido
{
    /// <summary>Para llevar — el <c>TipoServicio</c> de la ficha (2).</summary>
    public const int TipoParaLlevar = 2;
    /// <summary>Domicilio — el <c>TipoServicio</c> de la ficha (3).</summary>
    public const int TipoDomicilio = 3;
    /// <summary>Plataforma — el <c>TipoServicio</c> de la ficha (4); el <c>IdPlataforma</c> sale del catálogo de <c>Plataformas</c>.</summary>
    public const int TipoPlataforma = 4;

    /// <summary>
    /// Los botones del tablero de canales: los dos canales propios (Para llevar y Domicilio) y uno por cada
    /// plataforma activa, cada uno con su lista de precios.
    /// </summary>
    /// <param name="listaLlevar">La lista de «Para llevar», ya resuelta.</param>
    /// <param name="listaDomicilio">La lista de «Domicilio», ya resuelta del mismo modo.</param>
    /// <param name="recargoDomicilioPct">El recargo a domicilio, en porcentaje; se anuncia en la ayuda del botón de Domicilio.</param>
    /// <param name="plataformas">Las plataformas activas, con su lista de precios ya resuelta.</param>
    public static IReadOnlyList<Boton> Botones(
        string listaLlevar,
        string listaDomicilio,
        decimal recargoDomicilioPct,
        IEnumerable<Plataforma> plataformas)
    {
        // The two own channels always come first, with IdPlataforma 0. The platforms follow in the
        // order they are given, so any ordering has to be done by the caller.
        var botones = new List<Boton>
        {
            new(TipoParaLlevar, 0, "Para llevar", "➕ Para llevar",
                "Abre un pedido para llevar. Cobra con " + NombreLista(listaLlevar) + "."),
            new(TipoDomicilio, 0, "Domicilio", "➕ Domicilio",
                AyudaDomicilio(listaDomicilio, recargoDomicilioPct)),
        };
        // A null sequence is treated as empty, which still yields the two own-channel buttons.
        foreach (var plataforma in plataformas ?? [])
        {
            // A platform with no name is labelled by its key, so its button is never blank.
            var nombre = NombrePlataforma(plataforma.IdPlataforma, plataforma.Nombre);
            // A blank list means the till's list applies, and the help text says so explicitly
            // instead of naming an empty list.
            var ayuda = string.IsNullOrWhiteSpace(plataforma.Lista)
                // una plataforma sin lista cobra con la lista de la caja, y el botón lo anuncia
                ? $"Abre un pedido de {nombre}. Cobra con la lista de la caja: la plataforma no tiene una lista activa asignada."
                : $"Abre un pedido de {nombre}. Cobra con {NombreLista(plataforma.Lista)}.";
            // Platform buttons carry their catalogue key, which is what tells them apart from the
            // own channels.
            botones.Add(new Boton(TipoPlataforma, plataforma.IdPlataforma, nombre, "➕ " + nombre, ayuda));
        }
        return botones;
    }

    /// <summary>La ayuda del botón de Domicilio: nombra la lista con la que va a cobrar de verdad.</summary>
    public static string AyudaDomicilio(string listaDomicilio, decimal recargoPct)
    {
        // The clamp to 0–100 only shapes the displayed number; the conditions below test the raw
        // value. For example, 12.5 shows as "12.5 %" and 150 shows as "100 %". A negative or zero
        // surcharge is never mentioned.
        var porciento = Math.Max(0m, Math.Min(100m, recargoPct)).ToString("0.##",
            CultureInfo.InvariantCulture) + " %";
        // With no delivery list the sale uses the till's list, and the surcharge is added on top.
        if (string.IsNullOrWhiteSpace(listaDomicilio))
        {
            return "Abre un pedido a domicilio con envío propio. Cobra con la lista de la caja"
                   + (recargoPct > 0 ? " más el " + porciento + " de recargo a domicilio." : ".");
        }
        // With its own list, delivery does not get the surcharge, because that list already
        // carries the price. The help text warns that the percentage is left out.
        return "Abre un pedido a domicilio con envío propio. Cobra con " + NombreLista(listaDomicilio)
               + (recargoPct > 0 ? ", sin el " + porciento + " de recargo a domicilio: la lista ya trae su precio." : ".");
    }

    /// <summary>«la lista «Mayoreo»» / «la lista de la caja» — en los avisos se escribe en minúscula, a media oración.</summary>
    public static string NombreLista(string? lista) =>
        !string.IsNullOrWhiteSpace(lista) ? "la lista «" + lista.Trim() + "»" : "la lista de la caja";

    /// <summary>La lista de la ficha, ya con «La de la caja» cuando no tiene.</summary>
    public static string CeldaLista(string? lista) =>
        !string.IsNullOrWhiteSpace(lista) ? lista.Trim() : "La de la caja";

    /// <summary>El nombre de la plataforma — si no lo tenía escrito, se nombra por su <c>IdPlataforma</c>.</summary>
    public static string NombrePlataforma(int idPlataforma, string? nombre) =>
        !string.IsNullOrWhiteSpace(nombre) ? nombre.Trim() : "Plataforma #" + idPlataforma.ToString(CultureInfo.InvariantCulture);

    /// <summary>El servicio de una orden en texto — «Para llevar», «Domicilio» o «Plataforma».</summary>
    public static string Servicio(int tipoServicio) => tipoServicio switch
    {
        TipoParaLlevar => "Para llevar",
        TipoDomicilio => "Domicilio",
        TipoPlataforma => "Plataforma",
        _ => "—",
    };

    /// <summary>El canal de venta de una orden: el servicio, y a una plataforma su nombre (no el servicio).</summary>
    public static string Canal(int tipoServicio, string? nombrePlataforma) =>
        tipoServicio == TipoPlataforma
            ? (!string.IsNullOrWhiteSpace(nombrePlataforma) ? nombrePlataforma.Trim() : "Plataforma")
            : Servicio(tipoServicio);

    /// <summary>
    /// Una línea del historial de cambio de lista: «2025-01-05 15:30 · Para llevar · (quien): de «Catálogo» a la lista de la caja».
    /// </summary>
    public static string RenglonHistorial(string fecha, string canal, string? quien, string? listaAntes, string? listaDespues, string? autoriza)
    {
        // Each part falls back to a fixed text, so a line never shows an empty field.
        var canalTexto = string.IsNullOrWhiteSpace(canal) ? "Canal" : canal.Trim();
        var personaTexto = string.IsNullOrWhiteSpace(quien) ? "(usuario no registrado)" : quien.Trim();
        // The "autorizó" part appears only when someone authorised the change; otherwise nothing
        // is added after the lists.
        var autorizoTexto = string.IsNullOrWhiteSpace(autoriza) ? string.Empty : " · autorizó " + autoriza.Trim();
        return $"{fecha} · {canalTexto} · {personaTexto}: de {ListaCorta(listaAntes)} a {ListaCorta(listaDespues)}{autorizoTexto}";
    }

    /// <summary>««x»» o «la lista de la caja» — la mitad del renglón.</summary>
    private static string ListaCorta(string? lista) =>
        !string.IsNullOrWhiteSpace(lista) ? "«" + lista.Trim() + "»" : "la lista de la caja";

    /// <summary>
    /// La clave de la plataforma anterior (<paramref name="paso"/> negativo) o siguiente, dadas las claves
    /// ya en el orden del menú. Sin elección, la primera o la última; al final de la lista, ninguna.
    /// </summary>
    public static int? Vecino(IReadOnlyList<int> claves, int? actual, int paso)
    {
        // A step of 0 has no direction, so it returns nothing rather than the current key.
        if (claves == null || claves.Count == 0 || paso == 0)
        {
            return null;
        }
        if (!actual.HasValue)
        {
            // With nothing selected, moving forward lands on the first key and moving back lands
            // on the last.
            return paso > 0 ? claves[0] : claves[^1];
        }
        var indice = -1;
        for (var i = 0; i < claves.Count; i++)
        {
            if (claves[i] == actual.Value)
            {
                indice = i;
                break;
            }
        }
        // A current key that is not in the list gives no neighbour instead of jumping to an end.
        if (indice < 0)
        {
            return null;
        }
        // Only the sign of the step counts. With keys [4, 7, 9], current 7 and step 5, the result
        // is 9, not out of range. Going past either end gives null; it does not wrap around.
        var nuevo = indice + Math.Sign(paso);
        return nuevo >= 0 && nuevo < claves.Count ? claves[nuevo] : null;
    }

    /// <summary>
    /// El aviso al DESACTIVAR una plataforma que recibe órdenes de Deliverect por sus canales: desactivada,
    /// la caja ya no puede aceptar sus órdenes. <c>null</c> si no tiene canales.
    /// </summary>
    public static string? AvisoDesactivarConCanal(string? plataforma, IReadOnlyCollection<int> canales)
    {
        // Without channels there is nothing to warn about. That also guarantees ListaCanales never
        // receives an empty set.
        if (canales == null || canales.Count == 0)
        {
            return null;
        }
        // A named platform is quoted because it starts the sentence; an unnamed one uses a
        // capitalised generic subject.
        var quien = string.IsNullOrWhiteSpace(plataforma) ? "La plataforma" : "«" + plataforma.Trim() + "»";
        return $"{quien} recibe órdenes de Deliverect ({ListaCanales(canales)}). Desactivada, la caja no puede aceptar sus órdenes: se quedan en la bandeja mientras la aplicación las espera. Para dejar de recibir órdenes un rato está «⏸ Pausar plataformas» en el plano de mesas.";
    }

    /// <summary>
    /// El aviso cuando la plataforma tiene un canal: en la aplicación de la plataforma el precio cambia
    /// hasta que se publica de nuevo la carta. <c>null</c> si no había canal.
    /// </summary>
    public static string? AvisoCartaPorPublicar(string? plataforma, IReadOnlyCollection<int> canales)
    {
        if (canales == null || canales.Count == 0)
        {
            return null;
        }
        // Here the name sits mid-sentence, so it is not quoted and the fallback is lowercase.
        var quien = string.IsNullOrWhiteSpace(plataforma) ? "la plataforma" : plataforma.Trim();
        return $"En la aplicación de {quien} el precio cambia hasta publicar de nuevo la carta: plano de mesas → Configuración → «Enlace con Deliverect…» → «Publicar carta…».";
    }

    /// <summary>«canal 8366» / «canales 8366, 8369» — los canales, sin repetidos y en orden.</summary>
    private static string ListaCanales(IReadOnlyCollection<int> canales)
    {
        // Duplicates are removed before counting, so [8366, 8366] reads "canal 8366" in the
        // singular. Numbers are written with the invariant culture so they carry no group
        // separators.
        var unicos = canales.Distinct().OrderBy(c => c).Select(c => c.ToString(CultureInfo.InvariantCulture)).ToList();
        return unicos.Count == 1 ? "canal " + unicos[0] : "canales " + string.Join(", ", unicos);
    }

    /// <summary>
    /// La razón por la que no se publicó la carta: las plataformas cuya lista de precios está desactivada
    /// o ya no existe, cada una con su nombre y su lista. <c>null</c> si no hay ninguna.
    /// </summary>
    public static string? MotivoNoPublicarCarta(IEnumerable<(string? Nombre, string? Lista)> conListaInactiva)
    {
        // A null sequence counts as none. Passing key 0 only matters for unnamed entries, which
        // show as "Plataforma #0".
        var nombres = (conListaInactiva ?? Enumerable.Empty<(string?, string?)>())
            .Select(x => NombrePlataforma(0, x.Nombre) + " (lista " + (string.IsNullOrWhiteSpace(x.Lista) ? "que ya no existe" : "«" + x.Lista!.Trim() + "»") + ")")
            .ToList();
        // With no platform to report, publishing is not blocked.
        if (nombres.Count == 0)
        {
            return null;
        }
        // Articles and verbs follow the count, so the sentence agrees with one platform or
        // several.
        return "No se publicó la carta: " + (nombres.Count == 1 ? "la plataforma " : "las plataformas ")
               + string.Join(", ", nombres) + (nombres.Count == 1 ? " tiene su lista de precios desactivada" : " tienen su lista de precios desactivada")
               + ", y la aplicación cobraría precios que la caja ya no cobra. Hay que elegirle otra lista o «La de la caja» en «Para llevar, domicilio y plataformas», o activar la lista en Listas de precios, y volver a publicar.";
    }

    /// <summary>
    /// Si a un canal se le asigna una lista de precios desactivada, la razón que se le muestra a quien lo
    /// está editando; <c>null</c> si puede guardarse.
    /// Un canal sin lista (la de la caja) y el que ya traía esa lista no son motivo: lo que se previene
    /// es una lista NUEVA desactivada. <paramref name="idListaElegida"/> es la lista que el canal
    /// trae en el catálogo que se está guardando; <paramref name="idListaActual"/> la que ya tenía.
    /// </summary>
    public static string? MotivoNoAsignar(string canal, int? idListaElegida, bool listaElegidaActiva, int? idListaActual)
    {
        // A null or non-positive id means the till's list, which is always accepted. An active
        // list is also always accepted.
        if (idListaElegida is not > 0 || listaElegidaActiva)
        {
            return null;
        }
        // Keeping the list the channel already had is allowed even if it is now inactive. Only a
        // newly chosen inactive list is refused.
        if (idListaActual == idListaElegida)
        {
            return null;
        }
        return "La lista elegida para " + canal
               + " está desactivada: con ella el canal cobraría con la lista de la caja. Hay que elegir una lista activa o «La de la caja», o activar la lista en Listas de precios.";
    }

    /// <summary>
    /// Los prefijos de las columnas que apuntan al catálogo de <c>Plataformas</c>: donde aparezca
    /// <c>… IdPlataforma</c> o <c>… id_plataforma</c>, es un <b>uso</b> de la plataforma.
    /// </summary>
    public static readonly IReadOnlyList<string> PrefijosUsoPlataforma = ["IdPlataforma", "id_plataforma"];

    /// <summary>
    /// Las <c>Tabla.Columna</c> que casan con <see cref="PrefijosUsoPlataforma"/> pero <b>no</b> son un
    /// uso de la plataforma: la bitácora de cambios de lista solo guarda historial.
    /// </summary>
    public static readonly IReadOnlyList<string> ColumnasQueNoSonUso = ["BitacoraListaPrecioCanal.IdPlataforma"];

    /// <summary>Una plataforma activa, con su lista de precios ya resuelta.</summary>
    /// <param name="IdPlataforma">La clave en el catálogo de <c>Plataformas</c>.</param>
    /// <param name="Nombre">El nombre de la plataforma.</param>
    /// <param name="Lista">La lista de precios con la que cobra; vacía, la de la caja.</param>
    public sealed record Plataforma(int IdPlataforma, string? Nombre, string? Lista);

    /// <summary>Un botón del tablero de canales.</summary>
    /// <param name="TipoServicio">El servicio que abre.</param>
    /// <param name="IdPlataforma">La plataforma, o 0 en los canales propios.</param>
    /// <param name="Nombre">El nombre del canal.</param>
    /// <param name="Texto">El texto del botón.</param>
    /// <param name="Ayuda">La ayuda del botón.</param>
    public sealed record Boton(int TipoServicio, int IdPlataforma, string Nombre, string Texto, string Ayuda);
}
