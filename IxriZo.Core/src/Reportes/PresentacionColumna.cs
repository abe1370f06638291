using IxriZo.Core.Seguridad;
using System.Text;

namespace IxriZo.Core.Reportes;

/// <summary>
/// <para>
/// DEC_00339 — cómo se llama una columna, y si se muestra.
/// </para>
///
/// <para>
/// Las columnas de la base de datos se escriben tal como se deciden allí
/// (<c>Clave</c>, <c>IdFactura</c>, <c>Subtotal</c>, <c>Cantidad_SAT</c>) —
/// es un convenio técnico, y el código lo necesita así. Pero esas mismas
/// columnas se le están mostrando a una persona, y el nombre técnico es
/// inteligible para quien lo decidió y para nadie más. <em>UUID</em> es
/// <em>el folio fiscal</em>.
/// </para>
///
/// <para>
/// El título sale primero del diccionario fijo (<see cref="Titulos"/>). Para
/// la columna que no está ahí, se deriva del nombre: se parte en palabras, se
/// respetan las siglas y se acentúa con el léxico.
/// </para>
/// </summary>
public static class PresentacionColumna
{
    /// <summary>
    /// Columnas que se le ocultan a una persona porque estorban: el XML del
    /// CFDI, las representaciones impresas, las rutas locales, el sello, el
    /// certificado, los campos de auditoría de la base de datos.
    ///
    /// <para>
    /// Los secretos (una contraseña, un <c>api-key</c>) los decide aparte
    /// <c>ColumnasCredenciales</c>, que se consulta antes que esta lista
    /// (DEC_00636).
    /// </para>
    /// </summary>
    private static readonly HashSet<string> Ocultas = new(StringComparer.OrdinalIgnoreCase)
    {
        "XMLTimbrado", "XmlTimbrado", "XML", "Xml", "XmlOriginal",
        "AcuseCancelacion", "AcuseXML", "CadenaOriginal", "SelloCFD",
        "SelloSAT", "SelloDigital", "CertificadoSAT", "NoCertificado",
        "NoCertificadoSAT", "QRCode", "CodigoQR", "RutaXML", "RutaPDF",
        "RutaArchivo", "RowVer", "RowVersion", "RowGuid", "Timestamp",
    };

    /// <summary>
    /// Títulos fijos de las columnas conocidas.
    /// </summary>
    private static readonly Dictionary<string, string> Titulos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UUID"] = "Folio fiscal (UUID)", ["IdFactura"] = "Factura (id)", ["IdVenta"] = "Ticket (id)",
        ["IdCliente"] = "Cliente (id)", ["IdTienda"] = "Tienda (id)", ["IdCaja"] = "Caja (id)",
        ["IdAlmacen"] = "Almacén (id)", ["IdUsuario"] = "Usuario (id)",
        ["ClienteClave"] = "Clave del cliente", ["ClienteNombre"] = "Cliente",
        ["TiendaClave"] = "Clave de tienda", ["TiendaNombre"] = "Tienda",
        ["IVA"] = "IVA", ["IEPS"] = "IEPS", ["Subtotal"] = "Subtotal", ["Total"] = "Total",
        ["Estatus"] = "Estatus", ["EstatusSAT"] = "Estatus ante el SAT",
        ["MetodoPago"] = "Método de pago", ["FormaPago"] = "Forma de pago",
        ["UsoCFDI"] = "Uso del CFDI", ["RegimenFiscal"] = "Régimen fiscal",
        ["EsFacturaGlobal"] = "Es factura global", ["GlobalPeriodicidad"] = "Periodicidad (global)",
        ["GlobalMeses"] = "Meses (global)", ["GlobalAnio"] = "Año (global)",
        ["FechaTimbrado"] = "Timbrada el", ["FechaCancelacion"] = "Cancelada el",
        ["FechaSolicitudCancelacion"] = "Cancelación solicitada el",
        ["EstatusCancelacion"] = "Estatus de la cancelación",
        ["MotivoCancelacion"] = "Motivo de cancelación", ["Cancelada"] = "Cancelada",
        ["IdClienteDeudor"] = "Deudor (id, si se cedió)", ["DocumentoOrigenId"] = "Documento de origen",
        ["TipoDocumentoOrigen"] = "Tipo de documento de origen",
        ["Serie"] = "Serie", ["Folio"] = "Folio", ["Fecha"] = "Fecha",
        ["PiezasEnCombos"] = "En combos", ["TotalPiezas"] = "Total de piezas",
        ["PorcentajeDeLosCombos"] = "% de los combos", ["PorcentajeDelHueco"] = "% del hueco",
        ["PorcentajeEnCombos"] = "% en combos", ["PorcentajeVentaTotal"] = "% de la venta total",
        ["CombosConLaOpcion"] = "Combos con esta opción", ["PiezasDeLaOpcion"] = "Piezas de esta opción",
    };

    /// <summary>
    /// <para>¿Se muestra esta columna?</para>
    ///
    /// <para>
    /// DEC_00636 — hay dos preguntas distintas, y ninguna responde la otra: si
    /// la columna <em>estorba</em> (se pregunta con la lista de columnas) y
    /// si es un <em>secreto</em>, que no debe verse en la pantalla de nadie. Una
    /// contraseña puede ser una columna muy visible.
    /// </para>
    /// </summary>
    public static bool SeOculta(string columna)
    {
        // A null name is treated as empty. An empty or whitespace-only name is always hidden,
        // because there is nothing to title.
        var c = (columna ?? string.Empty).Trim();
        if (c.Length == 0)
            return true;

        // Secretos: no "estorban", comprometen.
        if (ColumnasCredenciales.Es(c))
            return true;

        // Credentials are checked before this, so a secret is hidden even if it is missing from
        // this list. The lookup ignores case, so "xmltimbrado" is hidden too.
        return Ocultas.Contains(c);
    }

    /// <summary>
    /// <para>
    /// DEC_00341 — referencias a registros <em>de afuera</em>. Terminan en
    /// <c>Id</c>, pero su clave es dato de negocio, y <see cref="EsIdInterno"/>
    /// no las trata como clave interna.
    /// </para>
    /// </summary>
    static readonly HashSet<string> ReferenciasExternas = new(StringComparer.OrdinalIgnoreCase)
    {
        "TransactionId",
        "OrderId", "ChargeId", "TerminalId", "MerchantId", "ClerkId", "ClientId",
        "ProductId", "TenantId", "ZaltanexTxnId", "PaymentId", "ReferenceId",
    };

    /// <summary>¿Es una clave interna?</summary>
    public static bool EsIdInterno(string columna)
    {
        // Null becomes empty and surrounding spaces are trimmed, so " IdVenta " is judged as
        // "IdVenta".
        var c = (columna ?? string.Empty).Trim();
        // A name shorter than two characters cannot carry an "id" mark, and the camelCase check
        // below reads c[^3].
        if (c.Length < 2)
            return false;

        // «id» solo es clave interna.
        if (c.Equals("id", StringComparison.OrdinalIgnoreCase))
            return true;

        // Una referencia de afuera es dato de negocio, no clave interna. Se
        // decide antes de mirar los afijos para que nadie la oculte por error.
        if (ReferenciasExternas.Contains(c))
            return false;

        // Acrónimo al inicio: IdFactura, IdVenta, IdTransaccion, ID_Cliente, IdVentaReporte
        if (TienePrefijoId(c))
            return true;

        // Underscore forms ignore case: "ID_CLIENTE" and "cliente_ID" both count as internal keys.
        if (c.StartsWith("id_", StringComparison.OrdinalIgnoreCase))
            return true;
        if (c.EndsWith("_id", StringComparison.OrdinalIgnoreCase))
            return true;

        // Sufijo camelCase: FacturaId/facturaID, con minúscula antes del sufijo.
        // No aplica a palabras que casualmente terminan en "id" (rapid, valid).
        if (c.Length > 2
            && char.IsLower(c[^3])
            && (c.EndsWith("Id", StringComparison.Ordinal) || c.EndsWith("ID", StringComparison.Ordinal)))
            return true;

        // Anything else is a normal column, including "Idioma" (lowercase after "Id") and "valid"
        // (lowercase "id").
        return false;
    }

    /// <summary>¿Acrónimo de <c>Id</c> al comienzo: <c>IdFactura</c>, <c>ID_Cliente</c>?</summary>
    private static bool TienePrefijoId(string c)
    {
        // "Id" alone is only caught by the exact "id" check in EsIdInterno, never here.
        if (c.Length <= 2 || (c[0] != 'I' && c[0] != 'i'))
            return false;
        if (c[1] != 'd' && c[1] != 'D')
            return false;
        // The third character must open a new word. So "IdFactura", "Id2" and "ID_Cliente" match,
        // while "Idioma" does not.
        return char.IsUpper(c[2]) || char.IsDigit(c[2]) || c[2] == '_';
    }

    /// <summary>
    /// <para>¿Qué se le dice a la persona?</para>
    ///
    /// <para>
    /// Primero el diccionario fijo. Un nombre con espacios ya es una etiqueta
    /// escrita a propósito y se respeta tal cual. Después, el respaldo léxico.
    /// </para>
    /// </summary>
    public static string Titulo(string columna)
    {
        // Same normalisation as SeOculta: null is treated as empty, trimmed, and an empty name
        // gives an empty title.
        var c = (columna ?? string.Empty).Trim();
        if (c.Length == 0)
            return string.Empty;

        // The fixed dictionary wins over every derivation rule. "IdFactura" becomes "Factura (id)"
        // from the table, not through the id branch.
        if (Titulos.TryGetValue(c, out var titulo))
            return titulo;

        // Un nombre con espacios ya es una etiqueta escrita a propósito.
        if (c.IndexOf(' ') >= 0)
            return c;

        // Una clave interna se nombra por su concepto, con la marca «(id)».
        if (EsIdInterno(c) && !c.Equals("id", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "IdTransaccion" becomes "Transaccion", then "Transacción (id)".
            // "cliente_id" becomes "Cliente (id)".
            var llave = QuitarMarcaId(c);
            // "id_" and "_id" leave nothing after the mark. They fall through to the rules below
            // instead of producing a bare " (id)".
            if (llave.Length > 0)
                return Derivar(llave) + " (id)";
        }

        // «…Nombre» se nombra por el concepto dueño de la columna, como
        // «ClienteCobrarNombre»; «…Clave» como «Clave de» ese concepto.
        if (TieneSufijo(c, "Nombre", out var duenoNombre))
            return Derivar(duenoNombre);
        // Example: "ProveedorClave" becomes "Clave de proveedor". MinusculaInicial keeps an
        // acronym owner, such as "Clave de IVA", in capitals.
        if (TieneSufijo(c, "Clave", out var duenoClave))
            return "Clave de " + MinusculaInicial(Derivar(duenoClave));

        // Plain derivation, used when no table entry, label, id mark or owner suffix applies.
        return Derivar(c);
    }

    /// <summary>
    /// <para>
    /// ¿Qué se le dice a quien recibe el documento?
    /// </para>
    ///
    /// <para>
    /// DEC_00339 — aparte de <see cref="Titulo"/>: no consulta el diccionario
    /// fijo. Un nombre con espacios se respeta y el resto se deriva del nombre
    /// de la columna.
    /// </para>
    /// </summary>
    public static string TituloLiteral(string columna)
    {
        // The name is cleaned the same way as in Titulo. Titulos is never consulted, so "UUID"
        // stays "UUID" here, not "Folio fiscal (UUID)".
        var c = (columna ?? string.Empty).Trim();
        if (c.Length == 0)
            return string.Empty;
        // Con espacios ya viene como etiqueta escrita.
        if (c.IndexOf(' ') >= 0)
            return c;
        // Id marks and Nombre/Clave suffixes are not interpreted here. "IdVenta" becomes "Id
        // venta".
        return Derivar(c);
    }

    /// <summary>
    /// ¿Termina en <paramref name="sufijo"/> precedido de otra palabra?
    ///
    /// La condición es letra minúscula antes del sufijo: <c>imgNombre</c> lo
    /// cumple y el <c>Nombre</c> solo no.
    /// </summary>
    private static bool TieneSufijo(string c, string sufijo, out string dueno)
    {
        // dueno is always assigned, so callers can read it even when the method returns false.
        dueno = string.Empty;
        // The ordinal comparison makes the suffix case-sensitive: "ClienteNOMBRE" does not match.
        // A name equal to the suffix fails the length test.
        if (c.Length <= sufijo.Length || !c.EndsWith(sufijo, StringComparison.Ordinal))
            return false;
        // Example: "ClienteCobrarNombre" leaves "ClienteCobrar", which Derivar turns into "Cliente
        // cobrar".
        var raiz = c[..^sufijo.Length];
        // The owner must end in a lowercase letter. "IVANombre" is therefore rejected and derived
        // as a whole.
        if (!char.IsLower(raiz[^1]))
            return false;
        dueno = raiz;
        return true;
    }

    /// <summary>
    /// Baja la mayúscula del inicio salvo que abra una sigla —
    /// <c>IVA</c> sigue siendo «IVA». (DEC_00339)
    /// </summary>
    private static string MinusculaInicial(string s)
        => s.Length == 0 || (s.Length >= 2 && char.IsUpper(s[1])) ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// <para>¿Viene el encabezado <em>sin</em> nombrar?</para>
    ///
    /// <para>
    /// DEC_00339 — un encabezado vacío, o identificable como el propio nombre
    /// de la columna, no es un nombre escrito a propósito.
    /// </para>
    ///
    /// <para>
    /// La comparación se hace quitando espacios y guiones bajos, para que
    /// <c>Cantidad_SAT</c>, registrado como «Cantidad SAT», cuente como la
    /// variante y no como un nombre escrito.
    /// </para>
    /// </summary>
    public static bool EsEncabezadoCrudo(string encabezado, string columna)
    {
        // Only the header is trimmed before comparing. Inner spaces and underscores are removed on
        // both sides by Compactar.
        var e = (encabezado ?? string.Empty).Trim();
        if (e.Length == 0)
            return true;
        // Example: "Cantidad SAT" and "Cantidad_SAT" both compact to "CantidadSAT", so the header
        // counts as raw. Case is ignored.
        return string.Equals(Compactar(e), Compactar(columna), StringComparison.OrdinalIgnoreCase);
    }

    private static string Compactar(string s)
    {
        var b = new StringBuilder();
        // A null column compacts to empty, so it can only equal a header that has no non-space,
        // non-underscore characters.
        foreach (var ch in s ?? string.Empty)
            if (ch is not (' ' or '_'))
                b.Append(ch);
        return b.ToString();
    }

    // ================================================================
    //  Respaldo: derivar el título de la columna
    // ================================================================

    /// Quita la marca de identificador para dejar la palabra del concepto.
    private static string QuitarMarcaId(string c)
    {
        // The branches run in the same order as the tests in EsIdInterno. Callers only pass names
        // already judged internal, so there are at least two characters to cut.
        if (c.StartsWith("id_", StringComparison.OrdinalIgnoreCase))
            return c[3..];
        if (c.EndsWith("_id", StringComparison.OrdinalIgnoreCase))
            return c[..^3];
        // Example: "ID_Cliente" is already taken by the "id_" branch. "IdVenta" gives "Venta".
        // "Id_2" gives "2" after the leading underscore is trimmed.
        if (TienePrefijoId(c))
            return c[2..].TrimStart('_');
        // Only the camelCase suffix case reaches this line, so the last two characters are the
        // mark.
        return c[..^2]; // sufijo camelCase: FacturaId -> Factura
    }

    private static string Derivar(string columna)
    {
        var palabras = new List<string>();
        // RemoveEmptyEntries drops doubled or edge underscores. "__" yields no words.
        foreach (var trozo in columna.Split('_', StringSplitOptions.RemoveEmptyEntries))
            PartirCamel(trozo, palabras);

        // With no words, the raw name is returned rather than an empty title.
        if (palabras.Count == 0)
            return columna;

        var b = new StringBuilder(columna.Length + 8);
        foreach (var w in palabras)
        {
            // Palabra decides case per word: acronyms in capitals, everything else lowercase. Only
            // the first letter of the whole title is raised afterwards.
            var p = Palabra(w);
            if (p.Length == 0)
                continue;
            if (b.Length > 0)
                b.Append(' ');
            b.Append(p);
        }

        // Example: "fecha_ultima_modif" gives "fecha última modificación", then "Fecha última
        // modificación".
        var titulo = b.ToString().Trim();
        if (titulo.Length == 0)
            return columna;

        // Inicial en mayúscula: es factura global -> Es factura global
        return char.ToUpperInvariant(titulo[0]) + titulo[1..];
    }

    /// <summary>
    /// Entries are lowercase and compared ordinally, because Palabra looks them up with the
    /// lowercased word.
    /// </summary>
    private static readonly HashSet<string> Siglas = new(StringComparer.Ordinal)
    {
        "sat", "iva", "ieps", "isr", "rfc", "cfdi", "uuid", "plu", "xml",
        "pdf", "qr", "utc", "curp", "nss", "imss", "sku", "url", "api", "sms",
        "pin", "nip", "kds", "pos", "cfe", "sct", "ppd", "pue", "rep", "csd", "pac",
        "opos", "emida",
    };

    /// <summary>
    /// Palabras de columna con su forma acentuada, y abreviaturas con su forma
    /// completa. Se consulta antes de la regla de «…ción».
    /// </summary>
    private static readonly Dictionary<string, string> Lexico = new(StringComparer.Ordinal)
    {
        // ----- a
        ["accion"] = "acción", ["actualizacion"] = "actualización", ["alineacion"] = "alineación",
        ["almacen"] = "almacén", ["analisis"] = "análisis", ["anio"] = "año",
        ["aplicacion"] = "aplicación", ["articulo"] = "artículo", ["articulos"] = "artículos",
        ["asignacion"] = "asignación", ["autorizacion"] = "autorización",
        ["automatico"] = "automático", ["automatica"] = "automática",

        // ----- b c d
        ["bascula"] = "báscula", ["basico"] = "básico", ["cancelacion"] = "cancelación",
        ["caracter"] = "carácter", ["categoria"] = "categoría", ["categorias"] = "categorías",
        ["cedula"] = "cédula", ["clasificacion"] = "clasificación", ["codigo"] = "código",
        ["codigos"] = "códigos", ["comision"] = "comisión", ["compania"] = "compañía",
        ["conciliacion"] = "conciliación", ["condicion"] = "condición",
        ["configuracion"] = "configuración", ["conexion"] = "conexión",
        ["contrasena"] = "contraseña", ["cotizacion"] = "cotización", ["credito"] = "crédito",
        ["creditos"] = "créditos", ["debito"] = "débito", ["deposito"] = "depósito",
        ["depuracion"] = "depuración", ["descripcion"] = "descripción", ["despues"] = "después",
        ["devolucion"] = "devolución", ["dia"] = "día", ["dias"] = "días",
        ["diagnostico"] = "diagnóstico", ["dimension"] = "dimensión", ["direccion"] = "dirección",
        ["duracion"] = "duración",

        // ----- e f g
        ["ejecucion"] = "ejecución", ["electronico"] = "electrónico",
        ["electronica"] = "electrónica", ["emision"] = "emisión", ["envio"] = "envío",
        ["estadistica"] = "estadística", ["estandar"] = "estándar", ["excepcion"] = "excepción",
        ["facturacion"] = "facturación", ["fisico"] = "físico", ["fisica"] = "física",
        ["fraccion"] = "fracción", ["funcion"] = "función", ["garantia"] = "garantía",
        ["genero"] = "género", ["grafica"] = "gráfica",

        // ----- h i
        ["habitacion"] = "habitación", ["historico"] = "histórico",
        ["identificacion"] = "identificación", ["imagenes"] = "imágenes",
        ["informacion"] = "información", ["inscripcion"] = "inscripción",

        // ----- l m
        ["lavanderia"] = "lavandería", ["liquidacion"] = "liquidación", ["mas"] = "más",
        ["maxima"] = "máxima", ["maximo"] = "máximo", ["medico"] = "médico",
        ["mercancia"] = "mercancía", ["metodo"] = "método", ["minima"] = "mínima",
        ["minimo"] = "mínimo", ["modificacion"] = "modificación", ["modulo"] = "módulo",
        ["movil"] = "móvil",

        // ----- n o
        ["nomina"] = "nómina", ["notificacion"] = "notificación", ["numero"] = "número",
        ["numeros"] = "números", ["observacion"] = "observación", ["operacion"] = "operación",
        ["opcion"] = "opción", ["ordenes"] = "órdenes",

        // ----- p q r
        ["pagare"] = "pagaré", ["pagina"] = "página", ["pais"] = "país", ["poliza"] = "póliza",
        ["polizas"] = "pólizas", ["posicion"] = "posición", ["precision"] = "precisión",
        ["produccion"] = "producción", ["promocion"] = "promoción", ["proxima"] = "próxima",
        ["proximo"] = "próximo", ["publico"] = "público", ["rapido"] = "rápido", ["razon"] = "razón",
        ["recepcion"] = "recepción", ["region"] = "región", ["regimen"] = "régimen",
        ["relacion"] = "relación", ["reservacion"] = "reservación", ["resolucion"] = "resolución",
        ["retencion"] = "retención",

        // ----- s t
        ["sabado"] = "sábado", ["seccion"] = "sección", ["sesion"] = "sesión",
        ["sincronizacion"] = "sincronización", ["situacion"] = "situación",
        ["suscripcion"] = "suscripción", ["tamano"] = "tamaño", ["tecnico"] = "técnico",
        ["telefono"] = "teléfono", ["telefonos"] = "teléfonos", ["termino"] = "término",
        ["titulo"] = "título", ["transaccion"] = "transacción",

        // ----- u v
        ["ubicacion"] = "ubicación", ["ultima"] = "última", ["ultimo"] = "último",
        ["unica"] = "única", ["unico"] = "único", ["util"] = "útil", ["validacion"] = "validación",
        ["vehiculo"] = "vehículo", ["version"] = "versión", ["via"] = "vía",

        // ----- con tilde en la raíz
        ["ambar"] = "ámbar", ["ambito"] = "ámbito", ["aplico"] = "aplicó", ["atendio"] = "atendió",
        ["autorizo"] = "autorizó", ["bitacora"] = "bitácora", ["boton"] = "botón",
        ["calculo"] = "cálculo", ["clinica"] = "clínica", ["comunico"] = "comunicó",
        ["cortesia"] = "cortesía", ["critico"] = "crítico", ["fabrica"] = "fábrica",
        ["formula"] = "fórmula", ["generico"] = "genérico", ["guia"] = "guía",
        ["huerfano"] = "huérfano", ["huerfanos"] = "huérfanos", ["huesped"] = "huésped",
        ["interes"] = "interés", ["leido"] = "leído", ["ligo"] = "ligó", ["limite"] = "límite",
        ["linea"] = "línea", ["menu"] = "menú", ["modulos"] = "módulos",
        ["paqueteria"] = "paquetería", ["parametros"] = "parámetros", ["prestamo"] = "préstamo",
        ["regimenes"] = "regímenes", ["renglon"] = "renglón", ["surtio"] = "surtió",
        ["ultimos"] = "últimos", ["ultimas"] = "últimas", ["union"] = "unión",

        // ----- abreviaturas de columna
        ["acum"] = "acumulado", ["cod"] = "código", ["cotiz"] = "cotización", ["doc"] = "documento",
        ["internac"] = "internacional", ["inv"] = "inventario", ["modif"] = "modificación",
        ["ord"] = "orden", ["rend"] = "rendimiento", ["serv"] = "servicio", ["sug"] = "sugerido",
        ["tiem"] = "tiempo", ["transp"] = "transporte", ["abrev"] = "abreviatura",
        ["mov"] = "movimiento", ["movs"] = "movimientos", ["cant"] = "cantidad", ["cve"] = "clave",
        ["cta"] = "cuenta", ["aux"] = "auxiliar", ["alm"] = "almacén", ["depto"] = "departamento",
        ["ini"] = "inicial", ["pct"] = "%", ["num"] = "núm.", ["cp"] = "C.P.",
    };

    /// <summary>
    /// <para>
    /// Partir una palabra camelCase: <c>IdFactura</c> → Id, Factura.
    /// </para>
    ///
    /// <para>
    /// Una mayúscula abre palabra si sigue a una minúscula, o si va seguida de
    /// una minúscula: de <c>IMSSTotal</c> salen <c>IMSS</c> y <c>Total</c>.
    /// También se separan letras de dígitos: <c>SKU123</c> da <c>SKU</c> y
    /// <c>123</c>.
    /// </para>
    /// </summary>
    private static void PartirCamel(string trozo, List<string> palabras)
    {
        // Called once per underscore-separated piece. Words are appended to the caller's list in
        // order.
        var actual = new StringBuilder();

        for (int i = 0; i < trozo.Length; i++)
        {
            var ch = trozo[i];
            // Example: in "IMSSTotal", the "T" follows a capital but precedes a lowercase "o", so
            // it opens "Total". In "SKU123", the letter-to-digit change splits off "123".
            if (i > 0
                && ((char.IsUpper(ch) && (!char.IsUpper(trozo[i - 1]) || (i + 1 < trozo.Length && char.IsLower(trozo[i + 1]))))
                    || char.IsDigit(ch) != char.IsDigit(trozo[i - 1]))
                && actual.Length > 0)
            {
                // The actual.Length check keeps empty words out of the list.
                palabras.Add(actual.ToString());
                actual.Clear();
            }
            actual.Append(ch);
        }

        // Flushes the last word, since the loop only emits a word when the next one starts.
        if (actual.Length > 0)
            palabras.Add(actual.ToString());
    }

    /// Respaldo + capitalización.
    private static string Palabra(string w)
    {
        // Lowercase is the lookup key for both tables and the default output.
        var baja = w.ToLowerInvariant();

        // Acronyms are checked before the lexicon, so "iva" is always "IVA", never a lexicon form.
        if (Siglas.Contains(baja))
            return w.ToUpperInvariant();

        // The lexicon is consulted before the -ción/-sión rule. This covers words that rule would
        // get wrong or miss, and expands abbreviations, for example "cant" to "cantidad".
        if (Lexico.TryGetValue(baja, out var acentuada))
            return acentuada;

        // La ción/sión se acentúa de forma sistemática. Queda como respaldo
        // para las que no están enumeradas arriba.
        if (baja.Length > 4 && (baja.EndsWith("cion", StringComparison.Ordinal) || baja.EndsWith("sion", StringComparison.Ordinal)))
            return baja[..^2] + "ón";

        // Las palabras totalmente en mayúscula se respetan: son marcas,
        // no palabras corrientes.
        if (w.Length >= 2 && w.ToUpperInvariant() == w && !char.IsDigit(w[0]))
            return w;

        // A lowercased word. Derivar raises only the title's first letter.
        return baja;
    }
}
