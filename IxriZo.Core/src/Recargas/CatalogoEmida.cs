using System.Xml.Linq;

namespace IxriZo.Core.Recargas;

/// <summary>Catálogo de productos del proveedor: refresco diario y validación de referencia, importe y servicios sin catálogo.</summary>
public static class CatalogoEmida
{
    /// <summary>Productos de grupos de uso exclusivo del proveedor o de su depósito de saldo: no se venden en la caja, no entran al catálogo ni a la sincronización.</summary>
    public static readonly IReadOnlyDictionary<string, string> ProductosDeDeposito = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["454"] = "Estado de una solicitud de pago (depósito de saldo): se consulta, no se vende.",
        ["813"] = "Solicitud de pago (aviso de depósito de saldo): no se vende.",
    };

    public const int HorasEntreActualizaciones = 24;

    public const int MinutosEntreRevisiones = 60;

    public static bool EsProductoDeDeposito(string productId)
        => ProductosDeDeposito.ContainsKey((productId ?? string.Empty).Trim());

    /// <summary>
    /// No saved date means refresh now; otherwise exactly 24 hours or more since the last refresh
    /// triggers one.
    /// </summary>
    public static bool TocaActualizar(DateTime? ultimaActualizacion, DateTime ahora)
        => !ultimaActualizacion.HasValue || (ahora - ultimaActualizacion.Value) >= TimeSpan.FromHours(HorasEntreActualizaciones);

    /// <summary>
    /// Excepción de seguridad del catálogo asignado: si lo descargado NO trae el asignado (solo la lista general, sin
    /// referencias ni montos) y el catálogo guardado sí lo tenía, NO se reemplaza — conservar uno desactualizado es
    /// preferible a dejar las operaciones sin validación (referencia, importe).
    /// </summary>
    public static string MotivoNoReemplazar(IReadOnlyList<ProductoEmida> descargado, bool guardadoTieneAsignados)
        => !guardadoTieneAsignados || descargado.Any(p => p.EnCatalogoAsignado)
            ? string.Empty
            : "El proveedor no devolvió el catálogo asignado a la terminal (solo la lista general, sin las reglas de la "
            + "referencia ni los montos); se conserva el catálogo guardado. Intente actualizarlo más tarde.";

    /// <summary>"NA"/"N/A" significan "no aplica": se tratan como vacío.</summary>
    public static string Valor(string? texto)
    {
        string valor = (texto ?? string.Empty).Trim();
        // "null" is also treated as empty, so a literal null text never becomes a product name or
        // id.
        return valor.Equals("NA", StringComparison.OrdinalIgnoreCase)
            || valor.Equals("N/A", StringComparison.OrdinalIgnoreCase)
            || valor.Equals("null", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : valor;
    }

    /// <summary>Productos del catálogo asignado (flujo) → parsers de pagos de servicios.</summary>
    public static List<ProductoEmida> LeerFlujo(XContainer raiz)
    {
        var lista = new List<ProductoEmida>();
        // Only Product elements with flow-style children count here; general-list products, which
        // carry CarrierId instead, are read by LeerLista.
        foreach (XElement elemento in raiz.Descendants().Where(e => Nombre(e) == "Product"
            && e.Elements().Any(h => Nombre(h) is "FlowType" or "ReferenceParameters" or "ProductCategory")))
        {
            string id = Valor(Hijo(elemento, "ProductId"));
            // A product with no id cannot be matched or sold, so it is skipped rather than stored
            // with an empty key.
            if (id.Length == 0)
            {
                continue;
            }
            var producto = new ProductoEmida
            {
                ProductId = id,
                Nombre = Valor(Hijo(elemento, "ProductName")),
                Importe = Decimal(Hijo(elemento, "Amount")).GetValueOrDefault(),
                CarrierName = Valor(Hijo(elemento, "CarrierName")),
                FlowType = Valor(Hijo(elemento, "FlowType")).ToUpperInvariant(),
                Categoria = Valor(Hijo(elemento, "ProductCategory")),
                Subcategoria = Valor(Hijo(elemento, "ProductSubCategory")),
                ComisionProveedor = Decimal(Hijo(elemento, "ProductUFee")),
                Moneda = Valor(Hijo(elemento, "CurrencyCode")),
                MontoMinimo = Positivo(Decimal(Hijo(elemento, "AmountMin"))),
                MontoMaximo = Positivo(Decimal(Hijo(elemento, "AmountMax"))),
                TipoPago = Valor(Hijo(elemento, "PaymentType")),
                EnCatalogoAsignado = true,
            };
            // The first ReferenceParameters element is the only one read; its children whose names
            // start with "Reference" become rules in document order.
            XElement? referencia = elemento.Elements().FirstOrDefault(e => Nombre(e) == "ReferenceParameters");
            if (referencia is not null)
            {
                int orden = 0;
                foreach (XElement regla in referencia.Elements().Where(e => Nombre(e).StartsWith("Reference", StringComparison.Ordinal)))
                {
                    ReglaReferencia r = LeerRegla(regla, ++orden);
                    // A rule counts only if it has a name or a length limit; an empty one gives
                    // back its number so Orden stays consecutive, e.g. rules 1, empty, 3 become 1
                    // and 2.
                    if (r.Nombre.Length > 0 || r.LongitudMinima is not null || r.LongitudMaxima is not null)
                    {
                        producto.Referencias.Add(r);
                    }
                    else
                    {
                        // Undoes the ++orden above so the next kept rule reuses this number.
                        orden--;
                    }
                }
            }
            lista.Add(producto);
        }
        return lista;
    }

    /// <summary>Productos de la lista general (recargas) → <see cref="RecargasEmida.CarrierCatalog"/>.</summary>
    public static List<ProductoEmida> LeerLista(XContainer raiz)
    {
        var lista = new List<ProductoEmida>();
        foreach (XElement elemento in raiz.Descendants().Where(e => Nombre(e) == "Product"
            && e.Elements().Any(h => Nombre(h) == "CarrierId")))
        {
            string id = Valor(Hijo(elemento, "ProductId"));
            if (id.Length == 0)
            {
                continue;
            }
            lista.Add(new ProductoEmida
            {
                ProductId = id,
                Nombre = Valor(Hijo(elemento, "Description")) is { Length: > 0 } descripcion ? descripcion : Valor(Hijo(elemento, "ProductName")),
                Importe = Decimal(Hijo(elemento, "Amount")).GetValueOrDefault(),
                CarrierId = Valor(Hijo(elemento, "CarrierId")),
            });
        }
        return lista;
    }

    /// <summary>
    /// Une ambas fuentes: la lista general aporta la cobertura completa (recargas y servicios que el proveedor comparte en
    /// ambos catálogos) y el flujo matiza los productos asignados (referencia, montos, comisión). El nombre de la flota sale
    /// de la lista; el del producto, del flujo.
    /// </summary>
    public static List<ProductoEmida> Unir(IEnumerable<ProductoEmida> lista, IEnumerable<ProductoEmida> flujo)
    {
        // Deposit products are removed from both sources before merging, so they never reach the
        // result.
        List<ProductoEmida> generales = (lista ?? Enumerable.Empty<ProductoEmida>()).Where(p => !EsProductoDeDeposito(p.ProductId)).ToList();
        List<ProductoEmida> asignados = (flujo ?? Enumerable.Empty<ProductoEmida>()).Where(p => !EsProductoDeDeposito(p.ProductId)).ToList();
        var generalesPorId = new Dictionary<string, ProductoEmida>(StringComparer.OrdinalIgnoreCase);
        foreach (ProductoEmida general in generales)
        {
            // TryAdd keeps the first general product per id, so a repeated id in the list never
            // overwrites it or throws.
            generalesPorId.TryAdd(general.ProductId.Trim(), general);
        }
        var nombreFlota = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (ProductoEmida asignado in asignados)
        {
            if (generalesPorId.TryGetValue(asignado.ProductId.Trim(), out ProductoEmida? general) && general.CarrierId.Length > 0 && asignado.CarrierName.Length > 0)
            {
                // The carrier name comes from the flow only, keyed by the list's CarrierId; the
                // first assigned product seen for a carrier sets it.
                nombreFlota.TryAdd(general.CarrierId, asignado.CarrierName);
            }
        }
        var resultado = new List<ProductoEmida>();
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ProductoEmida asignado in asignados)
        {
            // The first assigned product with a given id wins; later duplicates in the flow are
            // dropped, trimmed and compared ignoring case.
            if (!usados.Add(asignado.ProductId.Trim()))
            {
                continue;
            }
            if (generalesPorId.TryGetValue(asignado.ProductId.Trim(), out ProductoEmida? general))
            {
                // Flow products carry no CarrierId of their own, so it is borrowed from the
                // general product with the same id.
                if (asignado.CarrierId.Length == 0)
                {
                    asignado.CarrierId = general.CarrierId;
                }
                if (asignado.Nombre.Length == 0)
                {
                    asignado.Nombre = general.Nombre;
                }
            }
            resultado.Add(asignado);
        }
        foreach (ProductoEmida general in generales)
        {
            // Skips general products already added from the flow; this adds each id to usados, so
            // duplicates within the list are also dropped.
            if (!usados.Add(general.ProductId.Trim()))
            {
                continue;
            }
            if (general.CarrierName.Length == 0 && general.CarrierId.Length > 0 && nombreFlota.TryGetValue(general.CarrierId, out string? flota))
            {
                general.CarrierName = flota;
            }
            // Products that appear only in the general list carry no reference or amount rules, so
            // they are marked as outside the assigned catalog.
            general.EnCatalogoAsignado = false;
            resultado.Add(general);
        }
        return resultado;
    }

    /// <summary>Referencias distintas que pide el catálogo ("Referencia" o "Número de cuenta"), para las etiquetas de captura.</summary>
    public static string EtiquetaReferencia(IReadOnlyList<ReglaReferencia> reglas, string respaldo)
    {
        List<string> nombres = (reglas ?? Array.Empty<ReglaReferencia>()).Select(r => r.Nombre)
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return nombres.Count == 0 ? respaldo : string.Join(" o ", nombres);
    }

    /// <summary>Texto de ayuda: las pistas de las reglas (p.ej. "Cuenta a 10 dígitos"), sin repetir.</summary>
    public static string Ayuda(IReadOnlyList<ReglaReferencia> reglas)
        => string.Join(" · ", (reglas ?? Array.Empty<ReglaReferencia>()).Select(r => r.Ayuda).Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>Valida la referencia contra las reglas del producto (cualquiera que se cumpla) contando caracteres, no bytes.</summary>
    public static ReferenciaValidada ValidarReferencia(string referencia, IReadOnlyList<ReglaReferencia> reglas)
    {
        string valor = (referencia ?? string.Empty).Trim();
        IReadOnlyList<ReglaReferencia> aplicable = reglas ?? Array.Empty<ReglaReferencia>();
        if (valor.Length == 0)
        {
            return new ReferenciaValidada(false, null,
                "Escriba " + (aplicable.Count == 0 ? "la referencia" : EtiquetaReferencia(aplicable, "la referencia")) + ".");
        }
        // With no rules, any non-empty reference is accepted and no rule is returned, so no prefix
        // or extra data is applied.
        if (aplicable.Count == 0)
        {
            return new ReferenciaValidada(true, null, string.Empty);
        }
        foreach (ReglaReferencia regla in aplicable)
        {
            // Rules are alternatives: the first one the value meets is returned, so rule order
            // decides which prefix and extra data apply.
            if (Cumple(valor, regla.TipoCampo, regla.LongitudMinima, regla.LongitudMaxima))
            {
                return new ReferenciaValidada(true, regla, string.Empty);
            }
        }
        // Lists every accepted form, e.g. "Cuenta: 10 dígitos, o 12 dígitos", with duplicate
        // descriptions removed.
        string formas = string.Join(", o ", aplicable.Select(Describir).Distinct(StringComparer.OrdinalIgnoreCase));
        return new ReferenciaValidada(false, null,
            $"La referencia no tiene la forma que pide el proveedor para este servicio ({formas}); " +
            $"se capturaron {valor.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)} caracteres.");
    }

    /// <summary>Regla que exige dato adicional (<c>ExtraReference</c>) para la referencia capturada; null si no lo pide.</summary>
    public static ReglaReferencia? ReglaConExtra(string referencia, IReadOnlyList<ReglaReferencia> reglas)
    {
        IReadOnlyList<ReglaReferencia> aplicable = reglas ?? Array.Empty<ReglaReferencia>();
        if (aplicable.Count == 0)
        {
            return null;
        }
        ReferenciaValidada validada = ValidarReferencia(referencia, aplicable);
        if (validada.Valida)
        {
            return validada.Regla is { ExtraObligatoria: true } coincide ? coincide : null;
        }
        // Inválida: se usa cualquier regla que pida el dato adicional.
        return aplicable.FirstOrDefault(r => r.ExtraObligatoria);
    }

    /// <summary>Etiqueta de la referencia adicional (p.ej. "Número de operación"); respaldo si no viene.</summary>
    public static string NombreExtra(ReglaReferencia? regla) => regla?.ExtraNombre is { Length: > 0 } nombre ? nombre : "Dato adicional";

    /// <summary>Texto de ayuda de la referencia adicional ("Nombre: consejo").</summary>
    public static string AyudaExtra(ReglaReferencia? regla)
        => regla?.ExtraAyuda is { Length: > 0 } ayuda ? NombreExtra(regla) + ": " + ayuda : string.Empty;

    /// <summary>Mensaje de validación de la referencia adicional ("" si cumple o no se pide).</summary>
    public static string ValidarExtra(string extra, ReglaReferencia? regla)
    {
        if (regla is null || !regla.ExtraObligatoria)
        {
            return string.Empty;
        }
        string valor = (extra ?? string.Empty).Trim();
        string etiqueta = regla.ExtraNombre.Length > 0 ? regla.ExtraNombre : "el dato adicional";
        if (valor.Length == 0)
        {
            return "El proveedor pide " + etiqueta + " para esta referencia.";
        }
        return Cumple(valor, regla.ExtraTipoCampo, regla.ExtraLongitudMinima, regla.ExtraLongitudMaxima)
            ? string.Empty
            : Mayuscula(etiqueta) + " no tiene la forma que pide el proveedor (" + Describir(regla.ExtraTipoCampo, regla.ExtraLongitudMinima, regla.ExtraLongitudMaxima) + ").";
    }

    /// <summary>
    /// Referencia tal como la exige el proveedor en pagos de servicios: el prefijo de la regla (si lo hay) más la
    /// referencia y, si la regla pide dato adicional, también el prefijo y el valor de ese dato.
    /// </summary>
    public static string CuentaParaProveedor(string referencia, ReglaReferencia? regla, string extra)
    {
        // Pieces are joined with no separator: a prefix "01", reference "1234" and extra prefix
        // "9" with extra "55" give "0112349 55" without the space, "01123495 5" read as "0112349"
        // + "55".
        string cuenta = (regla?.Prefijo ?? string.Empty) + (referencia ?? string.Empty).Trim();
        if (regla?.ExtraObligatoria == true)
        {
            // ExtraPrefijo is non-null here because LeerRegla always sets it from Valor when an
            // extra element exists.
            cuenta += regla.ExtraPrefijo + (extra ?? string.Empty).Trim();
        }
        return cuenta;
    }

    /// <summary>"" si el monto cumple los límites (nulo = sin límite); de lo contrario, el aviso.</summary>
    public static string ValidarMonto(decimal monto, decimal? minimo, decimal? maximo)
    {
        // A zero or negative limit counts as no limit, so a catalog value of 0 never blocks an
        // amount.
        decimal? lo = Positivo(minimo);
        decimal? hi = Positivo(maximo);
        return (lo.HasValue && monto < lo.Value) || (hi.HasValue && monto > hi.Value)
            ? "El proveedor acepta para este servicio un monto " + DescribirRango(lo, hi) + "."
            : string.Empty;
    }

    /// <summary>Texto de ayuda con los medios de pago que acepta el proveedor ("" si no hay lista).</summary>
    public static string AyudaTipoPago(string tipoPago, bool esPagoDeServicio)
    {
        if (!esPagoDeServicio)
        {
            return string.Empty;
        }
        string limpio = string.Join(" ", (tipoPago ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The list is first collapsed to single spaces, so "  N/A " also counts as empty.
        foreach (string vacio in new[] { "NA", "N/A", "N.A.", "NULL" })
        {
            if (string.Equals(limpio, vacio, StringComparison.OrdinalIgnoreCase))
            {
                limpio = string.Empty;
            }
        }
        return limpio.Length == 0 ? string.Empty : "Pagos que acepta: " + limpio;
    }

    public static string DescribirRango(decimal? minimo, decimal? maximo)
    {
        decimal? lo = Positivo(minimo);
        decimal? hi = Positivo(maximo);
        if (lo.HasValue && hi.HasValue)
        {
            return "de " + Pesos(lo.Value) + " a " + Pesos(hi.Value);
        }
        return lo.HasValue ? "desde " + Pesos(lo.Value) : hi.HasValue ? "hasta " + Pesos(hi.Value) : string.Empty;
    }

    /// <summary>
    /// Aviso para el operador cuando la comisión que informa el proveedor es mayor que la que el negocio configura al cliente
    /// (Config → Emida): el negocio no cobraría la comisión del proveedor y absorbería la diferencia. "" si no aplica.
    /// </summary>
    public static string AvisoComision(decimal comisionCobrada, decimal? comisionProveedor)
    {
        decimal proveedor = comisionProveedor ?? 0m;
        // A negative charged commission counts as zero, e.g. -5 against a provider fee of 8 warns
        // "$0.00 … $8.00".
        decimal cobrada = comisionCobrada > 0m ? comisionCobrada : 0m;
        return proveedor > 0m && cobrada < proveedor
            ? $"Se cobra al cliente {Pesos(cobrada)} de comisión y el proveedor indica {Pesos(proveedor)} para este producto."
            : string.Empty;
    }

    /// <summary>
    /// Resumen de los productos asignados cuya comisión de proveedor sale mayor que la que hoy se cobra al cliente
    /// (Emida): el negocio no les cobra la comisión del proveedor y la absorbe. "" si no hay ninguno.
    /// </summary>
    public static string AvisoComisionCatalogo(IEnumerable<(string Nombre, decimal ComisionCliente, decimal? ComisionProveedor)>? productos)
    {
        List<(string Nombre, decimal ComisionCliente, decimal? ComisionProveedor)> afectados = (productos ?? Enumerable.Empty<(string, decimal, decimal?)>())
            .Where(p => AvisoComision(p.ComisionCliente, p.ComisionProveedor).Length > 0).ToList();
        if (afectados.Count == 0)
        {
            return string.Empty;
        }
        // Only the first 10 products are named; the rest are counted, e.g. 13 affected ends with
        // "; y 3 más".
        string lista = string.Join("; ", afectados.Take(10).Select(p =>
            $"{p.Nombre} (proveedor {Pesos(p.ComisionProveedor!.Value)}, se cobra {Pesos(p.ComisionCliente > 0m ? p.ComisionCliente : 0m)})"));
        if (afectados.Count > 10)
        {
            lista += "; y " + (afectados.Count - 10).ToString(System.Globalization.CultureInfo.InvariantCulture) + " más";
        }
        return (afectados.Count == 1 ? "1 producto tiene" : afectados.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " productos tienen")
            + " una comisión del proveedor mayor que la que se le cobra al cliente: " + lista
            + ". La comisión al cliente se captura en Configuración del sistema → Módulos → Emida (Recargas).";
    }

    // --- Internos ---

    private static bool Cumple(string valor, string? tipo, int? min, int? max)
    {
        // Lengths count UTF-16 chars after trimming; the type is checked only once both length
        // limits pass.
        if (min is not null && valor.Length < min.Value)
        {
            return false;
        }
        if (max is not null && valor.Length > max.Value)
        {
            return false;
        }
        // "NM" allows ASCII digits only and "AN" ASCII letters or digits; any other or empty type
        // accepts any character.
        return (tipo ?? string.Empty).ToUpperInvariant() switch
        {
            "NM" => valor.All(char.IsAsciiDigit),
            "AN" => valor.All(char.IsAsciiLetterOrDigit),
            _ => true,
        };
    }

    private static string Describir(ReglaReferencia r)
    {
        string rango = Describir(r.TipoCampo, r.LongitudMinima, r.LongitudMaxima);
        return r.Nombre.Length > 0 ? r.Nombre + ": " + rango : rango;
    }

    private static string Describir(string? tipo, int? min, int? max)
    {
        string n(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string etiqueta = (tipo ?? string.Empty).ToUpperInvariant() switch
        {
            "NM" => "dígitos",
            "AN" => "letras y números",
            _ => "caracteres",
        };
        return min is not null && max is not null ? (min == max ? n(min.Value) + " " + etiqueta : $"de {n(min.Value)} a {n(max.Value)} {etiqueta}")
            : min is not null ? "al menos " + n(min.Value) + " " + etiqueta
            : max is not null ? "hasta " + n(max.Value) + " " + etiqueta
            : etiqueta;
    }

    private static ReglaReferencia LeerRegla(XElement r, int orden)
    {
        var regla = new ReglaReferencia
        {
            Orden = orden,
            Nombre = Valor(Hijo(r, "ReferenceName")),
            TipoCampo = Valor(Hijo(r, "FieldType")).ToUpperInvariant(),
            LongitudMinima = Entero(Hijo(r, "LengthMin")),
            LongitudMaxima = Entero(Hijo(r, "LengthMax")),
            Prefijo = Valor(Hijo(r, "Prefix")),
            Ayuda = Valor(Hijo(r, "ToolTip")),
            UrlImagen = Valor(Hijo(r, "URLImage")),
        };
        XElement? extra = r.Elements().FirstOrDefault(e => Nombre(e).StartsWith("ExtraReference", StringComparison.Ordinal));
        if (extra is not null)
        {
            // Only "YES" or "SI", ignoring case, make the extra data mandatory; any other value,
            // or none, leaves it optional.
            regla.ExtraObligatoria = Valor(Hijo(extra, "Mandatory")).Equals("YES", StringComparison.OrdinalIgnoreCase)
                || Valor(Hijo(extra, "Mandatory")).Equals("SI", StringComparison.OrdinalIgnoreCase);
            regla.ExtraNombre = Valor(Hijo(extra, "ReferenceName"));
            regla.ExtraTipoCampo = Valor(Hijo(extra, "FieldType")).ToUpperInvariant();
            regla.ExtraLongitudMinima = Entero(Hijo(extra, "LengthMin"));
            regla.ExtraLongitudMaxima = Entero(Hijo(extra, "LengthMax"));
            regla.ExtraPrefijo = Valor(Hijo(extra, "Prefix"));
            regla.ExtraAyuda = Valor(Hijo(extra, "ToolTip"));
        }
        return regla;
    }

    /// <summary>Nombre del elemento sin el espacio de nombres (algunos catálogos lo traen con prefijo tipo tns:).</summary>
    private static string Nombre(XElement e) => e.Name.LocalName;

    /// <summary>
    /// The first child with that local name, ignoring case, wins; null when there is none, which
    /// Valor turns into "".
    /// </summary>
    private static string? Hijo(XElement e, string nombre)
        => e.Elements().FirstOrDefault(h => string.Equals(h.Name.LocalName, nombre, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Parsed with the invariant culture, so "12.50" is twelve and a half regardless of the
    /// terminal's locale.
    /// </summary>
    private static decimal? Decimal(string? texto)
        => decimal.TryParse(Valor(texto), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal v)
            ? v : null;

    /// <summary>
    /// Zero, negative or unparseable lengths become null, meaning no limit.
    /// </summary>
    private static int? Entero(string? texto)
        => int.TryParse(Valor(texto), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) && v > 0
            ? v : null;

    private static decimal? Positivo(decimal? v) => v.HasValue && v.Value > 0m ? v : null;

    /// <summary>
    /// Amounts are shown in es-MX currency format, e.g. 12.5 becomes "$12.50".
    /// </summary>
    private static string Pesos(decimal v) => v.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    private static string Mayuscula(string t)
        => t.Length == 0 ? t : char.ToUpper(t[0], System.Globalization.CultureInfo.GetCultureInfo("es-MX")) + t[1..];
}

/// <summary>Resultado de validar una referencia contra las reglas del proveedor.</summary>
public readonly record struct ReferenciaValidada(bool Valida, ReglaReferencia? Regla, string Motivo);
