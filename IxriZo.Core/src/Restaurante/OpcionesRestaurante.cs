using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Opciones RELATIVAS AL RESTAURANTE (comanda, monitor de cocina, cuentas, paquetes), con el prefijo REST_. El catálogo es UNO solo y trae
/// casillas, números (enteros, decimales, puntos de impresión) y textos: el monitor pregunta la estación y los segundos, la propina el mínimo
/// de personas.
/// </summary>
public static class OpcionesRestaurante
{
    /// <summary>Grupo de las opciones para cancelar y eliminar partidas.</summary>
    public const string GrupoCancelar = "Cancelar y eliminar partidas";

    /// <summary>Grupo de las opciones de la cocina y de los papeles antes de imprimir la cuenta.</summary>
    public const string GrupoCocina = "Cocina y antes de imprimir la cuenta";

    /// <summary>Grupo de las opciones del ticket de venta del restaurante.</summary>
    public const string GrupoTicket = "El ticket de venta del restaurante";

    /// <summary>Grupo del monitor de cocina.</summary>
    public const string GrupoMonitor = "Monitor de cocina";

    /// <summary>Grupo de la propina y el mensaje del día.</summary>
    public const string GrupoPiso = "Propina y mensaje del día";

    /// <summary>Grupo de la venta a domicilio (el recargo de los platillos).</summary>
    public const string GrupoDomicilio = "Venta a domicilio";

    /// <summary>Grupo del ENVÍO A COCINA y el surtido automáticos (los REST_ORDENA_* / REST_SURTE_*).</summary>
    public const string GrupoOrdenado = "Envío a cocina y surtido automáticos";

    /// <summary>Grupo de los TIEMPOS de ordenado (entrada, fuerte, postre…), claves REST_TIEMPO*.</summary>
    public const string GrupoTiempos = "Tiempos de ordenado (entrada, fuerte, postre…)";

    /// <summary>Grupo de cómo se enseña la comanda en pantalla y de los clientes.</summary>
    public const string GrupoPantalla = "La pantalla de la comanda y los clientes";

    /// <summary>Grupo de los papeles de paquetes y etiquetas, y del ticket de surtido a mano.</summary>
    public const string GrupoImpresionExtra = "Paquetes, etiquetas y surtido en papel";

    /// <summary>
    /// Grupo de la COMANDA POR COMENSAL (cada persona se lleva su parte) y de la cuenta por comensal que de ella se imprime.
    /// </summary>
    public const string GrupoComensal = "Comanda por comensal";

    /// <summary>Clave del mínimo de personas para sugerir la propina.</summary>
    public const string ClavePropinaMinPersonas = "REST_PROPINA_MIN_PERSONAS";

    /// <summary>Clave de la casilla que OCULTA el campo de propina al cobrar.</summary>
    public const string ClavePropinaOculta = "REST_PROPINA_OCULTA";

    /// <summary>
    /// Clave que enseña los botones de caja (habilitar, movimiento, arqueo, corte X y corte Z) a la vista en el plano de mesas. Lleva el valor
    /// «TRUE» por omisión.
    /// </summary>
    public const string ClaveCajaEnPlano = "REST_CAJA_EN_PLANO";

    /// <summary>
    /// ¿La clave es entera?
    /// </summary>
    /// <param name="t">Tipo de la opción en el catálogo.</param>
    /// <returns>Verdadero para los enteros y los puntos de impresión.</returns>
    public static bool EsEntero(TipoOpcionRestaurante t) => t == TipoOpcionRestaurante.Entero || t == TipoOpcionRestaurante.PuntoImpresion;

    /// <summary>¿La clave es numérica (entera o decimal)?</summary>
    /// <param name="t">Tipo de la opción en el catálogo.</param>
    /// <returns>Verdadero para los enteros, los puntos de impresión y los decimales.</returns>
    public static bool EsNumero(TipoOpcionRestaurante t) => EsEntero(t) || t == TipoOpcionRestaurante.Decimal;

    /// <summary>
    /// ¿Se le PREGUNTA la propina al cobrar? La casilla «propina en la cuenta» prende la propina en el cobro, salvo que «propina
    /// oculta» la mande al cero (el negocio no la maneja en la caja).
    /// </summary>
    /// <param name="propinaEnCuenta">La casilla «propina en la cuenta» estaba encendida.</param>
    /// <param name="propinaOculta">La casilla «propina oculta» estaba encendida.</param>
    /// <returns>Verdadero si se le sugiere la propina al cliente.</returns>
    public static bool SugierePropinaEnCuenta(bool propinaEnCuenta, bool propinaOculta) => propinaEnCuenta && !propinaOculta;

    /// <summary>
    /// Busca una opción del catálogo por su clave (sin distinguir mayúsculas).
    /// </summary>
    /// <param name="clave">Clave (REST_*) que viene de la configuración guardada.</param>
    /// <returns>La opción del catálogo, o null si la clave no existe allí.</returns>
    public static OpcionRestaurante? Buscar(string clave)
        => Todas.FirstOrDefault(o => string.Equals(o.Clave, clave, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lee el valor capturado de una casilla, con el criterio único del catálogo (TRUE, 1, SI o SÍ).
    /// </summary>
    /// <param name="valor">Texto capturado.</param>
    /// <param name="porOmision">Lo que toca si está vacío.</param>
    /// <returns>Verdadero o falso.</returns>
    public static bool LeerCasilla(string? valor, string porOmision)
    {
        // A null value and a blank or all-space value both count as empty, so surrounding spaces
        // never stop a stored "TRUE" from reading as on.
        string t = (valor ?? string.Empty).Trim();
        // The default is read with the same rules as a captured value, so a catalog default of
        // "TRUE" and a stored "1" give the same answer. A null default reads as off.
        if (t.Length == 0) t = porOmision ?? string.Empty;
        // Only TRUE, SI and SÍ ignore case; "1" is compared exactly. Any other text, such as
        // "FALSE", "0", "NO" or "yes", reads as false.
        return t.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t.Equals("1", StringComparison.Ordinal)
            || t.Equals("SI", StringComparison.OrdinalIgnoreCase) || t.Equals("SÍ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lee el valor capturado de una clave numérica: cae al del catálogo si está vacío o no se lee, recorta al rango y redondea si es entero.
    /// </summary>
    /// <param name="valor">Texto capturado (invariante).</param>
    /// <param name="o">Opción del catálogo.</param>
    /// <returns>El número ya aplicado.</returns>
    public static decimal LeerNumero(string? valor, OpcionRestaurante o)
    {
        // A catalog default that does not parse (the empty default of a text option, for instance)
        // falls back to zero, so this never throws.
        decimal def = decimal.TryParse(o.PorOmision, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
        // Parsing is invariant: "2.5" reads as two and a half, while "2,5" fails and drops to the
        // default. Values must be stored with a dot.
        if (!decimal.TryParse((valor ?? string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n))
            n = def;
        // The clamp only applies when the range is real. Options created without a Maximo above
        // their Minimo, as casillas and texts are, pass through unclamped. Example for
        // REST_KDS_SEGUNDOS (3 to 120): "1" becomes 3 and "500" becomes 120.
        if (o.Maximo > o.Minimo) n = Math.Min(o.Maximo, Math.Max(o.Minimo, n));
        // Rounding comes after the clamp and rounds halves away from zero, so "7.5" seconds
        // becomes 8. The clamp bounds are whole numbers in the catalog, so rounding cannot push a
        // value out of range.
        if (EsEntero(o.Tipo)) n = Math.Round(n, 0, MidpointRounding.AwayFromZero);
        return n;
    }

    /// <summary>
    /// Prepara para guardar lo que se capturó de una opción: la casilla en TRUE/FALSE y los números en su forma canónica.
    /// </summary>
    /// <param name="o">Opción del catálogo.</param>
    /// <param name="capturado">Lo capturado (Boolean, Decimal, int, double o texto).</param>
    /// <returns>El texto a guardar.</returns>
    public static string AGuardar(OpcionRestaurante o, object? capturado)
    {
        // Only a real bool true is saved as TRUE. The string "TRUE", a 1 or null all save as
        // FALSE, so callers must pass the checkbox state itself.
        if (o.Tipo == TipoOpcionRestaurante.Casilla)
            return capturado is bool b1 && b1 ? "TRUE" : "FALSE";
        // This list matches EsNumero but is spelled out here; a new numeric type must be added in
        // both places.
        if (o.Tipo == TipoOpcionRestaurante.Entero || o.Tipo == TipoOpcionRestaurante.Decimal || o.Tipo == TipoOpcionRestaurante.PuntoImpresion)
        {
            // Known numeric types are taken directly. Anything else, including null or text, goes
            // through LeerNumero and falls back to the catalog default when it cannot be read.
            decimal d = capturado switch
            {
                decimal dd => dd,
                int i => i,
                double x => (decimal)x,
                _ => LeerNumero(Convert.ToString(capturado, CultureInfo.InvariantCulture), o)
            };
            // The value is passed through LeerNumero again so it is clamped and rounded before
            // saving. Integers are written without decimals, and decimals keep up to four places
            // without trailing zeros; 12.50 is saved as "12.5".
            return LeerNumero(d.ToString(CultureInfo.InvariantCulture), o).ToString(EsEntero(o.Tipo) ? "0" : "0.####", CultureInfo.InvariantCulture);
        }
        // Text options are saved trimmed. A null capture saves as an empty string, which for
        // REST_MENSAJE_DIARIO and REST_CLIENTES_TIPOS_OCULTOS means "none" and "all" respectively.
        return (Convert.ToString(capturado, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
    }

    /// <summary>
    /// Todas las opciones RELATIVAS AL RESTAURANTE del sistema.
    /// </summary>
    public static readonly IReadOnlyList<OpcionRestaurante> Todas = new List<OpcionRestaurante>
    {
        new("REST_MOTIVO_CANCELAR_OBLIGATORIO", GrupoCancelar, "Pedir el MOTIVO obligatorio al cancelar o devolver un platillo ya ordenado", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_MOTIVO_ELIMINAR_OBLIGATORIO", GrupoCancelar, "Pedir el MOTIVO obligatorio al eliminar una partida que aún no se envía a cocina", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_MUESTRA_CANCELADOS", GrupoCancelar, "Botón «Quitados» en la comanda: enseña lo eliminado, cancelado y devuelto de la cuenta, con motivo y quién", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_COCINA_OBS_COMANDA", GrupoCocina, "La observación GENERAL de la comanda sale en el papel de cocina (no solo las notas de cada platillo)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_COMANDA_OBS_CLIENTE", GrupoCocina, "La comanda enseña y deja capturar las observaciones que el cliente dicta al mesero para toda la mesa", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_COCINA_AVISA_CANCELADO", GrupoCocina, "Al CANCELAR un platillo que la cocina ya recibió, imprimir el aviso «CANCELADO — NO PREPARAR» en su estación", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_CUENTA_EXIGE_ENVIADO", GrupoCocina, "No imprimir la cuenta ni la pre-cuenta mientras haya partidas sin enviar a cocina (ofrece enviarlas)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_CUENTA_IMPRIME_FECHA", GrupoCocina, "La cuenta y la pre-cuenta imprimen la fecha y la hora", TipoOpcionRestaurante.Casilla, "TRUE"),
        new("REST_TICKET_MESA", GrupoTicket, "El ticket imprime la MESA (o «para llevar» / «domicilio»)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TICKET_COMENSALES", GrupoTicket, "El ticket imprime el número de PERSONAS", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TICKET_OBSERVACIONES", GrupoTicket, "El ticket imprime las OBSERVACIONES de la comanda y las notas de cada platillo", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TICKET_KIT_DETALLE", GrupoTicket, "El ticket imprime lo que traía cada PAQUETE (los componentes elegidos, bajo su renglón)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_KDS_ESTACION", GrupoMonitor, "Estación con la que abre el monitor en esta caja («Todas» = sin filtro). Elegirla en el monitor la guarda aquí", TipoOpcionRestaurante.PuntoImpresion, "0", 0, 999999),
        new("REST_KDS_SEGUNDOS", GrupoMonitor, "Cada cuántos segundos se refresca el monitor", TipoOpcionRestaurante.Entero, "10", 3, 120),
        new("REST_KDS_FOLIO_PRIMERO", GrupoMonitor, "La tarjeta enseña el FOLIO en grande y la mesa de apoyo (mostrador: el cliente espera por su número)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_KDS_KIT_UN_RENGLON", GrupoMonitor, "El PAQUETE sale como un solo renglón con sus componentes debajo (no un renglón por componente)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_PROPINA_MIN_PERSONAS", GrupoPiso, "Sugerir la propina solo en mesas de al menos este número de personas (0 = en todas)", TipoOpcionRestaurante.Entero, "0", 0, 99),
        new("REST_PROPINA_OCULTA", GrupoPiso, "NO enseñar el campo de propina al cobrar (el negocio no la maneja en la caja; queda en cero)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_MENSAJE_DIARIO", GrupoPiso, "Mensaje del día: se enseña al abrir el plano de mesas, una vez por día en cada terminal (vacío = ninguno)", TipoOpcionRestaurante.Texto, ""),
        new("REST_DOMICILIO_RECARGO_PCT", GrupoDomicilio, "Porcentaje de AUMENTO a los platillos en la venta a domicilio (sube el precio; 0 = sin aumento)", TipoOpcionRestaurante.Decimal, "0", 0, 100),
        new("REST_ORDENA_AL_CAPTURAR", GrupoOrdenado, "Enviar a cocina cada platillo al CAPTURARLO (sin presionar «Enviar a cocina»)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_SURTE_AL_CAPTURAR", GrupoOrdenado, "Enviar Y dar por ENTREGADO cada platillo al capturarlo (barra sin cocina; manda sobre la anterior)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_ORDENA_AL_SALIR", GrupoOrdenado, "Al cerrar la ventana de la comanda, enviar a cocina lo que quedó pendiente", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_ORDENA_AL_COBRAR", GrupoOrdenado, "Al cobrar, enviar a cocina lo pendiente antes de la ventana de pago", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_SURTE_AL_CERRAR", GrupoOrdenado, "Al cobrar la cuenta, dar por ENTREGADO todo lo que seguía pendiente o en cocina", TipoOpcionRestaurante.Casilla, "FALSE"),
        // --- Tiempos de ordenado ---
        new("REST_TIEMPOS_ORDENADO", GrupoTiempos, "Manejar TIEMPOS de ordenado: «Enviar a cocina» manda solo lo de los tiempos llamados; lo demás se queda hasta «Mandar …» el siguiente (los tiempos son un catálogo)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TIEMPO_ASIGNA_ULTIMO", GrupoTiempos, "El platillo sin tiempo propio toma el de la ÚLTIMA partida capturada (si no, el primer tiempo)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TIEMPO_PREGUNTAR", GrupoTiempos, "PREGUNTAR el tiempo con botones al agregar cada platillo (propone el del artículo)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TIEMPO_CANCELAR_AGREGA", GrupoTiempos, "Si se cierra la pregunta del tiempo sin elegir, AGREGAR el platillo con el tiempo propuesto (apagada: no se agrega)", TipoOpcionRestaurante.Casilla, "FALSE"),
        // --- Comanda por comensal (cada persona se lleva su parte) ---
        new("REST_COMANDA_POR_COMENSAL", GrupoComensal, "Tomar la comanda POR COMENSAL: botón «Comensal» en la comanda; lo que se ordena va al comensal activo (1, 2, 3… o compartido)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_PREGUNTA_COMENSAL", GrupoComensal, "PREGUNTAR el comensal en cada platillo que se captura (manda sobre la anterior; propone el activo)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_AGREGA_COMENSALES", GrupoComensal, "Permitir AGREGAR comensales a una cuenta ya abierta desde la comanda por comensal («+ Comensal»)", TipoOpcionRestaurante.Casilla, "TRUE"),
        new("REST_TICKET_POR_COMENSAL", GrupoComensal, "Botón «Cuenta por comensal»: imprime una pre-cuenta (no fiscal) por cada comensal, sin cobrar ni separar la cuenta", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_MUESTRA_ALMACEN", GrupoPantalla, "La comanda enseña el ALMACÉN del que sale la cuenta, junto a quien atiende", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_FOLIO_MESERO", GrupoPantalla, "Numerar las comandas POR MESERO (1, 2, 3… cada día), además del folio; sale en pantalla, en cocina y en la cuenta", TipoOpcionRestaurante.Casilla, "FALSE"),
        // Con la clave numérica del mesero, el pad acepta solo al llegar a este número de dígitos. 0 = con Enter.
        new("REST_CLAVE_DIGITOS", GrupoPantalla, "Con la clave numérica del mesero, el pad acepta solo al teclear este número de dígitos (0 = con Enter)", TipoOpcionRestaurante.Entero, "0", 0, 12),
        new("REST_DESCUENTO_PIDE_CLIENTE", GrupoPantalla, "El descuento a la cuenta PIDE el cliente al que se le da (queda en la bitácora y en la venta)", TipoOpcionRestaurante.Casilla, "FALSE"),
        // Tipos de cliente que NO se ofrecen al elegir el cliente de la cuenta. Nombres separados por coma; vacío = se ofrecen todos.
        new("REST_CLIENTES_TIPOS_OCULTOS", GrupoPantalla, "Tipos de cliente que NO se ofrecen al elegir el cliente de la cuenta (separados por coma; vacío = todos)", TipoOpcionRestaurante.Texto, ""),
        // Botones de caja (habilitar, movimiento, arqueo, corte X y corte Z) a la vista en el plano; predeterminado ENCENDIDO.
        new("REST_CAJA_EN_PLANO", GrupoPantalla, "El plano de mesas enseña a la vista, junto a «Pagos», los botones de caja: habilitar, movimiento, arqueo, corte X y corte Z", TipoOpcionRestaurante.Casilla, "TRUE"),
        // --- Paquetes, etiquetas y surtido en papel ---
        new("REST_KIT_UNA_IMPRESORA", GrupoImpresionExtra, "El PAQUETE va completo a la estación del paquete (no cada componente a la de su categoría)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_COCINA_SOLO_SIN_MESA", GrupoImpresionExtra, "El papel de cocina se imprime SOLO de lo que no tiene mesa (para llevar, domicilio, plataforma); las mesas se preparan desde el monitor", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_ETIQUETA_PRODUCTO", GrupoImpresionExtra, "Al mandar a cocina, imprimir una ETIQUETA por pieza (en la impresora del documento «Etiqueta de producto»)", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TICKET_SURTIDO", GrupoImpresionExtra, "Al marcar platillos como SURTIDOS a mano, imprimir el ticket de surtido en la impresora de tickets de la caja", TipoOpcionRestaurante.Casilla, "FALSE"),
        new("REST_TICKET_SURTIDO_DESCRIPCION", GrupoImpresionExtra, "El ticket de surtido lleva el NOMBRE del platillo (si no, su clave)", TipoOpcionRestaurante.Casilla, "TRUE"),
    };

    /// <summary>
    /// Grupos en el orden en que aparecen en el catálogo.
    /// </summary>
    /// <returns>Cada grupo del catálogo, sin repetir.</returns>
    public static IEnumerable<string> Grupos() => Todas.Select(o => o.Grupo).Distinct();
}
