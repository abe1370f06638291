using IxriZo.Core.Clientes;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Lo que la pantalla de la comanda decide mirando dos o más cosas reunidas
/// (la pantalla no debe "recordar a quién atiende");
/// juntarlas vive en el core, donde se prueba sin el WinForm ni la base. La
/// cabecera siempre DICE el mesero/supervisor de lo que se está mirando,
/// para que no se edite la cuenta de otro pensando que es de uno.
/// </summary>
public static class PantallaComanda
{
    /// <summary>Clave del catálogo de configuración para mostrar el almacén
    /// en la pantalla de la comanda: encendida le dice a la persona en qué
    /// almacén trabaja.</summary>
    public const string ClaveAlmacen = "REST_MUESTRA_ALMACEN";

    /// <summary>Cuántos dígitos teclea la persona en la caja para entrar
    /// 0 (o no configurado) significa que no se
    /// configuró.</summary>
    public const string ClaveDigitosClave = "REST_CLAVE_DIGITOS";

    /// <summary>La cabecera de la comanda dice, siempre, a quién se le está
    /// levantando esta mesa: el mesero o el supervisor que entró, y, si entró
    /// un supervisor, lo dice. Lo mismo en «Mis comandas»:
    /// un solo significado para la misma advertencia, no dos cadenas
    /// que puedan volver a divergir.</summary>
    public static string TextoAtiende(
        string? mesero, bool entroSupervisor, int? folioMesero, string? almacen,
        string? listaPrecios = null)
    {
        // A blank waiter is never shown empty: the placeholder keeps the header telling whose
        // account it is.
        string atiende = string.IsNullOrWhiteSpace(mesero) ? "(sin mesero)" : mesero.Trim();
        var sb = new System.Text.StringBuilder("Atiende: ").Append(atiende);
        // El folio por mesero viaja en la cuenta: se pinta siempre que la
        // cuenta lo trae.
        if (folioMesero is > 0)
            sb.Append("   ·   su comanda ").Append(folioMesero.Value.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
        // Segments appear in a fixed order: waiter, folio, supervisor, warehouse, price list. Each
        // one shows only when it has a value.
        if (entroSupervisor) sb.Append("   ·   entró un supervisor");
        if (!string.IsNullOrWhiteSpace(almacen))
            sb.Append("   ·   Almacén: ").Append(almacen.Trim());
        // La lista de precios de la cuenta, cuando la trae.
        if (!string.IsNullOrWhiteSpace(listaPrecios))
            sb.Append("   ·   Precios: lista «").Append(listaPrecios.Trim()).Append('»');
        return sb.ToString();
    }

    /// <summary>
    /// El aviso de que la lista de precios de UNA CUENTA ya no coincide con
    /// la de la mesa de DESTINO, o <c>null</c> si coinciden.
    ///
    /// La lista se captura a nivel de CUENTA: mover la cuenta a otra
    /// mesa no cambia sus precios. Es un aviso, no una decisión; una lista
    /// sin id positivo cuenta como la lista de la caja.
    /// </summary>
    public static string? AvisoListaCambioMesa(
        int? idListaCuenta, string? listaCuenta,
        int? idListaDestino, string? listaDestino, string? mesaDestino)
    {
        // Zero, a negative value and null all mean the till's list, so they compare as equal and
        // give no warning.
        int? cuenta = idListaCuenta is > 0 ? idListaCuenta : null;
        int? mesa = idListaDestino is > 0 ? idListaDestino : null;
        // Only the ids are compared: the same id with different names does not warn.
        if (cuenta == mesa) return null;

        string aDonde = string.IsNullOrWhiteSpace(mesaDestino)
            ? "La mesa nueva"
            : "La mesa " + mesaDestino.Trim();
        // The list names use the normalised ids, so a list with id 0 reads as "la lista de la
        // caja".
        return $"Esta cuenta sigue cobrando con {Nombre(cuenta, listaCuenta)}, la de la mesa " +
               "donde se abrió: lo ya capturado y lo " +
               $"que se capture después conservan esos precios. {aDonde} cobra con {Nombre(mesa, listaDestino)} en las cuentas " +
               "que se abran en ella.";
    }

    /// <summary>
    /// Without a name, the id is shown as "#7", using the invariant culture so it does not depend
    /// on the till's settings.
    /// </summary>
    internal static string Nombre(int? id, string? nombre)
        => id is not null ? "la lista «" + (string.IsNullOrWhiteSpace(nombre)
            ? "#" + id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : nombre.Trim()) + "»" : "la lista de la caja";

    /// <summary>
    /// ¿Con lo que se teclea en la caja alcanza para entrar? Sólo cuando el
    /// negocio configuró el largo (<c>digitos</c> mayor que 0) y ya se
    /// tecleó al menos ese número de dígitos; 0 significa que no se
    /// configuró.
    /// </summary>
    public static bool PadAceptaSolo(int digitos, int tecleados)
        => digitos > 0 && tecleados >= digitos;

    /// <summary>
    /// ¿El cliente se queda sin poder escogerse? Sí, cuando su tipo está en
    /// la lista de tipos ocultos, salvo que sea el cliente de la cuenta.
    /// </summary>
    public static bool ClienteSeOculta(string? tipoCliente, string? lista, bool esElDeLaCuenta = false)
    {
        // The account's own client is never hidden, even when its type is in the list.
        if (esElDeLaCuenta) return false;
        IReadOnlyCollection<string> tipos = PuntosPorTipoCliente.Tipos(lista);
        // An empty or missing list hides nobody.
        if (tipos.Count == 0) return false;
        // A type that normalises to empty never matches, so clients without a type are always
        // shown.
        string tipo = TipoClienteNormalizador.Normalizar(tipoCliente);
        return tipo.Length > 0 && tipos.Contains(tipo);
    }

    /// <summary>Clave del catálogo de configuración para pedirle el cliente a
    /// quien aplica un descuento a la cuenta. Apagada,
    /// el descuento se aplica como siempre.</summary>
    public const string ClaveDescuentoPideCliente = "REST_DESCUENTO_PIDE_CLIENTE";

    /// <summary>Clave del catálogo de configuración con los tipos de cliente
    /// que se ocultan; el cliente ligado a la CUENTA siempre se
    /// muestra.</summary>
    public const string ClaveTiposOcultos = "REST_CLIENTES_TIPOS_OCULTOS";

    /// <summary>
    /// Si, estando pedido el cliente para el descuento, falta: el motivo de
    /// por qué no se aplica, o <c>null</c> si se deja seguir. Sólo el id
    /// importa — el nombre no prueba nada, pudo haberse quedado del
    /// descuento anterior.
    /// </summary>
    public static string? MotivoDescuentoSinCliente(bool exigeCliente, int idCliente)
    {
        // A client name without an id does not count: only a positive id lets the discount
        // through.
        if (!exigeCliente || idCliente > 0) return null;
        return "Para dar un descuento a la cuenta hay que decir a qué CLIENTE (así lo configuró el negocio): " +
               "sin él, después no se sabe a quién se le descontó.";
    }

    /// <summary>
    /// La nota con el cliente: el nombre antepuesto a lo que el mesero haya
    /// escrito, normalizada por <see cref="MotivoPartida"/>. No mira la base
    /// ni la pantalla.
    /// </summary>
    public static string NotaConCliente(string? nota, string? cliente)
    {
        // Examples: client "Ana" with note "sin sal" gives "Cliente: Ana · sin sal"; no client
        // returns the note alone; both empty returns "" if Normalizar gives null.
        string c = (cliente ?? "").Trim();
        string n = (nota ?? "").Trim();
        return MotivoPartida.Normalizar(
            c.Length == 0 ? n : n.Length == 0 ? "Cliente: " + c : "Cliente: " + c + " · " + n) ?? "";
    }
}
