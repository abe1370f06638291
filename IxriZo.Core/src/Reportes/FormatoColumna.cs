using System.Globalization;
using System.Text;

namespace IxriZo.Core.Reportes;

/// <summary>
/// Decide, por el nombre y el tipo CLR de una columna, que significa el dato y con que
/// formato y totales se trata.
///
/// Un DataTable solo sabe TIPOS (decimal, DateTime). El motor va encima del entendimiento
/// de negocio: el nombre de la columna le dice si el decimal es dinero, una cantidad, un
/// porcentaje o un identificador. Por eso quien crea un reporte jamas pone formatos a mano.
/// </summary>
public static class FormatoColumna
{
    public const string ClaveConfig = "RPT_FORMATO_NATURALEZA";

    public const string FormatoDinero      = "$#,##0.00";
    public const string FormatoPorcentaje  = "#,##0.00' %'";
    public const string FormatoCantidad    = "#,##0.###";
    public const string FormatoEntero      = "#,##0";
    public const string FormatoDecimal     = "#,##0.00";
    public const string FormatoFecha       = "dd/MM/yyyy";
    public const string FormatoFechaHora   = "dd/MM/yyyy HH:mm";

    public static NaturalezaDato Detectar(string nombre, Type tipo)
        => Detectar(nombre, null, tipo);

    /// <summary>Mira el nombre NOMBRE y, si trae otra pista, el del ALIAS.</summary>
    public static NaturalezaDato Detectar(string nombre, string? alias, Type tipo)
    {
        // Date types are decided before any name rule, so a DateTime column named "Importe" still
        // comes out as a date and never as money.
        if (EsFecha(tipo))
        {
            return DiceHora(Normalizar(nombre)) || DiceHora(Normalizar(alias))
                ? NaturalezaDato.FechaHora
                : NaturalezaDato.Fecha;
        }

        // Anything that is neither a date nor one of the numeric CLR types is text, whatever its
        // name says.
        if (!EsNumerico(tipo)) return NaturalezaDato.Texto;

        // Manda el mas especifico de los dos que se lean.
        var porNombre = PorNombre(Normalizar(nombre));
        var porAlias  = PorNombre(Normalizar(alias));

        // A percentage read from the alias beats whatever the name says, so a column "Importe"
        // aliased "% Margen" is averaged, not summed.
        if (porAlias == NaturalezaDato.Porcentaje) return porAlias;
        // Otherwise the name wins, and the alias is used only when the name yields nothing more
        // specific than Numero.
        return porNombre != NaturalezaDato.Numero ? porNombre
             : porAlias  != NaturalezaDato.Numero ? porAlias
             : NaturalezaDato.Numero;
    }

    private static NaturalezaDato PorNombre(string n)
    {
        // Normalizar turns null, blank or all-symbol names into an empty string, and that reads as
        // a plain number.
        if (n.Length == 0) return NaturalezaDato.Numero;

        // Antes que nada descartar las banderas: "esperado" empieza por "es", pero es dinero.
        if (EsBandera(n)) return NaturalezaDato.Texto;
        // The order of these checks is the priority: "preciototal" hits EsDinero, but
        // "numpartidas" stops at EsConteo first and "tasaiva" stops at EsPorcentaje before "iva"
        // can make it money.
        if (EsIdentificador(n)) return NaturalezaDato.Identificador;
        if (EsPorcentaje(n)) return NaturalezaDato.Porcentaje;
        if (EsConteo(n)) return NaturalezaDato.Entero;
        if (EsCantidad(n)) return NaturalezaDato.Cantidad;
        if (EsDinero(n)) return NaturalezaDato.Dinero;
        return NaturalezaDato.Numero;
    }

    // Una columna "esCancelado" no es dinero aunque termine en Do: es un Si/No.
    private static bool EsBandera(string n)
    {
        if (n.StartsWith("tiene", StringComparison.Ordinal)
         || n.StartsWith("aplica", StringComparison.Ordinal)
         || n.StartsWith("permite", StringComparison.Ordinal)
         || n.StartsWith("requiere", StringComparison.Ordinal)
         || n.StartsWith("activ", StringComparison.Ordinal)
         || n.StartsWith("inactiv", StringComparison.Ordinal)
         || n.StartsWith("bloquea", StringComparison.Ordinal)
         || n == "cancelado" || n == "vigente")
        {
            return true;
        }

        // A bare "es" is not a flag; any other "es..." name is a flag unless it starts with one of
        // the NoSonBandera words.
        if (!n.StartsWith("es", StringComparison.Ordinal) || n.Length <= 2) return false;
        foreach (var prefijo in NoSonBandera)
        {
            if (n.StartsWith(prefijo, StringComparison.Ordinal)) return false;
        }
        return true;
    }

    private static bool EsIdentificador(string n)
    {
        foreach (var x in IdExactos)
        {
            if (n == x) return true;
        }
        foreach (var x in IdContiene)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return true;
        }
        // Any name that starts or ends with "id" is an identifier, so "ventaid" never reaches the
        // money rules.
        return (n.StartsWith("id", StringComparison.Ordinal) && n.Length > 2)
            || (n.EndsWith("id", StringComparison.Ordinal) && n.Length > 2);
    }

    private static bool EsPorcentaje(string n)
    {
        // A name holding "cuota", such as "tasaocuota", may be a fixed fee and is not a
        // percentage; only "alicuota", itself a percentage word, still counts.
        if (n.Contains("cuota", StringComparison.Ordinal) && !n.Contains("alicuota", StringComparison.Ordinal)) return false;
        foreach (var x in PorcentajeContiene)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static bool EsConteo(string n)
    {
        if (n == "reg" || n == "regs") return true;
        // Every name starting with "num" is a count here, so "numerario" is an Entero, not money.
        if (n.StartsWith("num", StringComparison.Ordinal)) return true;
        if (n.StartsWith("conteo", StringComparison.Ordinal)) return true;

        foreach (var x in ConteoPrefijos)
        {
            if (n.StartsWith(x, StringComparison.Ordinal)) return true;
        }
        foreach (var x in ConteoContiene)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static bool EsCantidad(string n)
    {
        foreach (var x in CantidadExactos)
        {
            if (n == x) return true;
        }
        foreach (var x in CantidadContiene)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static bool EsDinero(string n)
    {
        // These exclusions run before the money list, so "activo" is not caught by "iva" and
        // "tipocambio" is not caught by "cambio"-like words.
        foreach (var x in DineroNunca)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return false;
        }
        foreach (var x in DineroContiene)
        {
            if (n.Contains(x, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Cadena de formato para una naturaleza, o null si no aplica y va crudo.</summary>
    public static string? Formato(NaturalezaDato naturaleza, Type? tipo = null) => naturaleza switch
    {
        NaturalezaDato.Dinero        => FormatoDinero,
        NaturalezaDato.Porcentaje    => FormatoPorcentaje,
        NaturalezaDato.Cantidad      => EsEntero(tipo) ? FormatoEntero : FormatoCantidad,
        NaturalezaDato.Entero        => EsEntero(tipo) ? FormatoEntero : FormatoCantidad,
        NaturalezaDato.Fecha         => FormatoFecha,
        NaturalezaDato.FechaHora     => FormatoFechaHora,
        NaturalezaDato.Numero        => EsEntero(tipo) ? null : FormatoDecimal,
        _                            => null
    };

    /// <summary>
    /// El formato ya listo para usarse como {0:#,##0.00} dentro de un compuesto. Un numero
    /// sin formato cae en #,##0.00: un .0000095 en pantalla no le dice nada a nadie.
    /// </summary>
    public static string FormatoCompuesto(NaturalezaDato naturaleza, Type? tipo = null)
    {
        // A null format means the value is written raw with "{0}"; this happens for identifiers,
        // text and integer Numero columns.
        var f = Formato(naturaleza, tipo);
        return f is null ? "{0}" : "{0:" + f + "}";
    }

    public static string? FormatoDe(string nombre, Type tipo)
        => Formato(Detectar(nombre, tipo), tipo);

    /// <summary>Las que tiene sentido sumar. Los identificadores, jamas.</summary>
    public static bool SeTotaliza(NaturalezaDato naturaleza) => naturaleza switch
    {
        NaturalezaDato.Dinero        => true,
        NaturalezaDato.Cantidad      => true,
        NaturalezaDato.Entero        => true,
        NaturalezaDato.Numero        => true,
        _                            => false
    };

    /// <summary>
    /// Only percentages are averaged; all other kinds either add up or are left without a total.
    /// </summary>
    public static bool SePromedia(NaturalezaDato naturaleza)
        => naturaleza == NaturalezaDato.Porcentaje;

    // ---- costos por unidad: no se suman aunque "costo" haga dinero el resto ----

    /// <summary>El nombre o el alias dicen que es un precio por unidad de presentacion.</summary>
    public static bool EsUnitario(string nombre, string? alias = null)
        => DiceUnitario(Normalizar(nombre)) || DiceUnitario(Normalizar(alias));

    private static bool DiceUnitario(string n)
    {
        if (n.Length == 0) return false;
        // "unit" also matches "unitario", and the shorter test catches English or abbreviated
        // names.
        if (n.Contains("unitario", StringComparison.Ordinal)
         || n.Contains("unit", StringComparison.Ordinal)) return true;
        if (CostosPorUnidad.Contains(n)) return true;

        // "PrecioVenta" is per unit, but "PrecioTotal" and "PrecioImporte" are sums and fall
        // through to normal money totals.
        return n.StartsWith("precio", StringComparison.Ordinal)
            && !n.Contains("total", StringComparison.Ordinal)
            && !n.Contains("importe", StringComparison.Ordinal);
    }

    /// <summary>El nombre o el alias dicen que es un promedio.</summary>
    public static bool EsPromedio(string nombre, string? alias = null)
        => DicePromedio(Normalizar(nombre)) || DicePromedio(Normalizar(alias));

    private static bool DicePromedio(string n)
    {
        if (n.Length == 0) return false;
        if (n.Contains("promedio", StringComparison.Ordinal)) return true;
        // "ventaprom" ends in "prom" and counts; a name starting "promo" such as "promocion" does
        // not.
        if (n.EndsWith("prom", StringComparison.Ordinal)) return true;
        return n.StartsWith("prom", StringComparison.Ordinal)
            && !n.StartsWith("promo", StringComparison.Ordinal);
    }
    // ---- tipo CLR ----

    public static bool EsNumerico(Type? t)
    {
        t = Subyacente(t);
        return t == typeof(decimal) || t == typeof(double) || t == typeof(float)
            || t == typeof(int) || t == typeof(long) || t == typeof(short)
            || t == typeof(byte) || t == typeof(sbyte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort);
    }

    public static bool EsEntero(Type? t)
    {
        t = Subyacente(t);
        return t == typeof(int) || t == typeof(long) || t == typeof(short)
            || t == typeof(byte) || t == typeof(sbyte)
            || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort);
    }

    public static bool EsFecha(Type? t)
    {
        t = Subyacente(t);
        return t == typeof(DateTime) || t == typeof(DateTimeOffset);
    }

    /// <summary>
    /// Nullable types are unwrapped so that int? and DateTime? classify like int and DateTime.
    /// </summary>
    private static Type? Subyacente(Type? t) => t is null ? null : Nullable.GetUnderlyingType(t) ?? t;

    // ---- auxiliar: aplana acentos, mayusculas y todo lo que no sea letra ----

    private static string Normalizar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;

        // FormD splits "ñ" and accented vowels into a base letter plus marks; the marks are
        // dropped below, so "Año" becomes "ano".
        var sinAcentos = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var limpio = new StringBuilder(sinAcentos.Length);

        foreach (var c in sinAcentos)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Only ascii letters, digits and '%' survive: "% Desc." becomes "%desc" and
            // "Costo_Último" becomes "costoultimo".
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '%')
            {
                limpio.Append(c);
            }
        }
        return limpio.ToString();
    }

    private static bool DiceHora(string n)
        => n.Contains("hora", StringComparison.Ordinal)
        || n.Contains("timestamp", StringComparison.Ordinal)
        || n.Contains("horario", StringComparison.Ordinal);

    // ================= listas =================

    // "es..." sirve para marcar banderas (EsCredito), pero comparte prefijo con palabras que SI
    // son de dinero: esperado, estimado, estado... Estas se excluyen antes de la regla "es".
    private static readonly string[] NoSonBandera =
        ["esperado", "estimado", "escala", "esquema", "estatus", "estado", "escalon"];

    // Lo que nunca se suma y se muestra crudo
    private static readonly string[] IdExactos =
    [
        "id", "dia", "mes", "anio", "ano", "ejercicio", "eje", "orden", "clave", "serie",
        "numero", "num", "no", "consecutivo", "periodo", "semana", "trimestre", "nivel",
        "caja", "tienda", "almacen", "sucursal", "linea", "renglon", "partida", "posicion",
        "referencia", "ticket", "cuenta", "mesa"
    ];

    /// <summary>
    /// These are matched by substring, so any name holding "folio" or "sku" is an identifier even
    /// if it also says "total".
    /// </summary>
    private static readonly string[] IdContiene =
    [
        "folio", "codigobarras", "codbarras", "codigodebarras", "numeroserie", "noserie",
        "numserie", "sku", "upc", "ean"
    ];

    private static readonly string[] PorcentajeContiene =
        ["%", "porcentaje", "porciento", "porc", "pct", "pje", "tasa", "alicuota"];

    /// <summary>
    /// Matched as prefixes only, so "horasextra" is a count while "costohora" is not.
    /// </summary>
    private static readonly string[] ConteoPrefijos =
        ["dias", "meses", "semanas", "horas"]; // DiasAtesoramiento es un conteo, no dinero

    private static readonly string[] ConteoContiene =
    [
        "numero", "cantidadde", "tickets", "partidas", "lineas", "renglones", "operaciones",
        "movimientos", "documentos", "registros", "clientesunicos", "veces", "frecuencia"
    ];

    /// <summary>
    /// Matched only as whole names; "pesoventa" would not be a quantity and falls on to the money
    /// list.
    /// </summary>
    private static readonly string[] CantidadExactos =
        ["peso", "pesoneto", "pesobruto", "kg", "kgs", "qty", "cant", "minimo", "maximo",
         "minima", "maxima", "empaque", "capas", "tara"];

    private static readonly string[] CantidadContiene =
    [
        "cantidad", "existencia", "exist", "stock", "unidades", "piezas", "pzas", "kilos",
        "litros", "gramos", "mililitros", "merma", "factor", "sugerido", "sugerida",
        "porsurtir", "surtida", "surtidas"
    ];

    // Estos contienen letras de dinero pero no son dinero: "activa" y "derivar" contienen -iva-.
    private static readonly string[] DineroNunca = ["activ", "deriv", "priva", "nativ", "motiv", "tipocambio", "paridad"];

    /// <summary>
    /// Matched by substring, so these are tried last and only after the identifier, percentage,
    /// count and quantity lists fail.
    /// </summary>
    private static readonly string[] DineroContiene =
    [
        "importe", "total", "subtotal", "precio", "costo", "monto", "saldo", "abono", "abonado",
        "cargo", "pago", "cobro", "cobrado", "deposito", "retiro", "efectivo", "impuesto", "iva",
        "ieps", "isr", "retencion", "retenido", "traslad", "descuento", "utilidad", "ganancia",
        "perdida", "venta", "compra", "propina", "anticipo", "comision", "adeudo", "deuda",
        "credito", "valor", "neto", "bruto", "gravado", "exento", "fondo", "faltante", "sobrante",
        "recargo", "interes", "enganche", "pendiente", "ingreso", "egreso", "gasto", "ticketpromedio",
        "promedioticket", "ticketprom", "vencido", "porvencer", "inmovilizado", "aportacion", "dinero",
        "caratula", "erogacion", "fiado"
    ];

    // Un costo por unidad de presentacion NO se suma entre renglones, aunque contenga la
    // palabra costo y por eso se trate como dinero. Sumar el ultimo costo de dos productos da
    // un numero absurdo. El costo que SI se suma es el total:
    // CostoTotal, VMTrasladado, Importe.
    private static readonly HashSet<string> CostosPorUnidad = new(StringComparer.Ordinal)
    {
        "costoultimo", "ultimocosto", "costopeps", "costoreposicion", "costoactual",
        "costoanterior", "costoant", "costohora", "costoultimopond", "costoultimoalm"
    };
}
