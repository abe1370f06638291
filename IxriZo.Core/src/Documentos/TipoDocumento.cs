using System.Text.RegularExpressions;

namespace IxriZo.Core.Documentos;

/// <summary>
/// <para>Receta de UNA clase de documento de Zaltanex Smart, TODO inerte.</para>
/// <para>
/// Todo lo que distingue a un «documento» de otro vive aquí y el código
/// genérico solo lo INTERPRETA: agregar un documento nuevo es una entrada
/// al catálogo (<see cref="CatalogoDocumentos"/>), no código — que es la
/// regla de documentos (<c>docs/subsistemas/documentos.md</c>).
/// </para>
/// <para>
/// <b>La <see cref="Clave"/> es INTOCABLE</b>: identifica a la clase para
/// siempre y es con lo que ya están en la nube los móviles. No se reordena
/// ni se renombra.
/// </para>
/// </summary>
public sealed record TipoDocumento
{
    /// <summary>
    /// One shared empty array is the default for every list property, so a recipe that never sets a
    /// list reads it as empty, never null.
    /// </summary>
    static readonly IReadOnlyList<string> Nada = Array.Empty<string>();

    // — Identidad ————————————————————————————————————————————

    /// <summary>Clave estable de la clase (<c>C</c>, <c>T</c>, <c>KMA</c>…). Intocable.</summary>
    public string Clave { get; init; } = "";

    /// <summary>Nombre para la UI y la terminal.</summary>
    public string Nombre { get; init; } = "";

    // — Del FOLIO (de dónde sale y a dónde va) ———————————————

    /// <summary>Series que identifican a la clase; vacío = una sola clase posible.</summary>
    public IReadOnlyList<string> Series { get; init; } = Nada;

    /// <summary>
    /// Patrones EXTRA con grupo <c>serie</c>, para los que no encajan en un
    /// folio simple (<c>GP-name</c>). Sin serie propia: <see cref="Series"/>.
    /// </summary>
    public IReadOnlyList<Regex> Patrones { get; init; } = Array.Empty<Regex>();

    /// <summary>De dónde vienen los datos.</summary>
    public FuenteDocumento Fuente { get; init; }

    /// <summary>Tabla de LA clase (cuando <see cref="Fuente"/> = <c>Cabecero</c>).</summary>
    public string Tabla { get; init; }

    /// <summary>Columnas donde vive el serie+folio.</summary>
    public IReadOnlyList<string> ColFolio { get; init; } = Nada;

    /// <summary>Columnas de la llave del documento (en orden).</summary>
    public IReadOnlyList<string> ColLlave { get; init; } = Nada;

    /// <summary>Tablas de la partida (lecturas de detalle/imprimir/eliminar).</summary>
    public IReadOnlyList<string> TablasPartidas { get; init; } = Nada;

    /// <summary>Columnas de la llave de la partida (en el mismo orden que la del cabecero).</summary>
    public IReadOnlyList<string> ColPartidaLlave { get; init; } = Nada;

    /// <summary>Columnas de la partida que dicen de QUÉ artículo viene (1.3).</summary>
    public IReadOnlyList<string> ColPartidaArticulo { get; init; } = Nada;

    /// <summary><c>kardex.origen</c> que le corresponden (<c>*</c> = los que no sean los de OTRA clase).</summary>
    public IReadOnlyList<string> OrigenesKardex { get; init; } = Nada;

    /// <summary>El documento «anda» en las <i>observaciones</i> del kardex, entre <c>*</c>.</summary>
    public bool FolioEnObservaciones { get; init; }

    /// <summary>Los movimientos NO se enlazan bien (devolución de compra): se identifica con las observaciones.</summary>
    public bool KardexSinEnlace { get; init; }

    /// <summary><c>true</c> si los movimientos del kardex se pueden contar POR documento (sección 1.3.1).</summary>
    public bool KardexLigable
        => Fuente == FuenteDocumento.Kardex || (!KardexSinEnlace && OrigenesKardex.Any(o => o != "*"));

    // — Del TEXTO (cliente/proveedor, fecha, referencia) —————

    /// <summary>Con qué (Cliente) o de QUIÉN (Proveedor) va el documento.</summary>
    public Contraparte Contraparte { get; init; }

    /// <summary>Columnas del cliente del documento.</summary>
    public IReadOnlyList<string> ColCliente { get; init; } = Nada;

    /// <summary>Columnas del proveedor del documento.</summary>
    public IReadOnlyList<string> ColProveedor { get; init; } = Nada;

    /// <summary>Contraparte que va en UNA sola columna, pero una de dos (el
    /// <see cref="Contraparte"/> dice cuál): <c>APARTADOS.cliente</c>, etc.</summary>
    public IReadOnlyList<string> ColContraparte { get; init; } = Nada;

    /// <summary>Tienda del documento (1.3.1 la dirige a la <c>datostienda</c> real).</summary>
    public IReadOnlyList<string> ColTienda { get; init; } = Nada;

    /// <summary>Almacén del documento.</summary>
    public IReadOnlyList<string> ColAlmacen { get; init; } = Nada;

    /// <summary>Caja del documento.</summary>
    public IReadOnlyList<string> ColCaja { get; init; } = Nada;

    /// <summary>Quién hizo el documento.</summary>
    public IReadOnlyList<string> ColUsuario { get; init; } = Nada;

    /// <summary>Vendedor del documento.</summary>
    public IReadOnlyList<string> ColVendedor { get; init; } = Nada;

    /// <summary>Fecha.</summary>
    public IReadOnlyList<string> ColFecha { get; init; } = Nada;

    /// <summary>Hora (cuando vive separada de la fecha).</summary>
    public IReadOnlyList<string> ColHora { get; init; } = Nada;

    /// <summary>Referencia EXTERNA del documento — la Orden de Compra en <c>ORDENES_CP</c> (puertos 3016/3105); «»/0 = sin referencia.</summary>
    public IReadOnlyList<string> ColReferencia { get; init; } = Nada;

    /// <summary>Estado del documento.</summary>
    public IReadOnlyList<string> ColEstado { get; init; } = Nada;

    /// <summary>
    /// Estados ENUMERADOS («1=Pausado», «1=Pausado;3=Entregado»).
    /// En <c>VENTAS_P</c> la columna guarda el código y Zaltanex muestra el NOMBRE: sin
    /// esto un documento PAUSADO salía como «Cerrada» en la nube y el móvil NO podía
    /// retomarlo.
    /// </summary>
    public IReadOnlyDictionary<int, string>? EstadosNumericos { get; init; }

    /// <summary>
    /// Traduce el crudo del cabecero a su texto ("1" en VENTAS_P → «Pausado»).
    /// Si no es un código enumerado conocido, lo DEJA ESTAR: nada se rompe (93.23).
    /// </summary>
    public string? TextoEstado(string? guardado)
    {
        // A null map leaves every stored value as it is, so classes without enumerated states pass
        // their raw text through unchanged; a null input stays null.
        if (EstadosNumericos is null || guardado is null) { return guardado; }
        // The value is trimmed and parsed with the invariant culture, so " 1" still maps to its
        // name. Text that is not an integer, or a code missing from the map, comes back exactly as
        // stored, never an empty string. For example, with {1: "Pausado"}, "1" gives "Pausado"
        // while "7" and "Cerrada" are returned untouched.
        return int.TryParse(guardado.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var codigo)
            && EstadosNumericos.TryGetValue(codigo, out var nombre)
                ? nombre : guardado;
    }

    /// <summary>Booleano/bit de cancelado (VFP guarda el <b>número</b> ILIKE <c>'1'</c>). Vacío = sin cancelar.</summary>
    public IReadOnlyList<string> ColCancelada { get; init; } = Nada;

    /// <summary>Booleano/bit de activo (1 = vigente). Vacío = siempre activo.</summary>
    public IReadOnlyList<string> ColActivo { get; init; } = Nada;

    /// <summary>Monto sin transformar (antes de descuentos). Vacío = cero.</summary>
    public IReadOnlyList<string> ColSubtotal { get; init; } = Nada;

    /// <summary>Descuento.</summary>
    public IReadOnlyList<string> ColDescuento { get; init; } = Nada;

    /// <summary>IEPS.</summary>
    public IReadOnlyList<string> ColIeps { get; init; } = Nada;

    /// <summary>IVA.</summary>
    public IReadOnlyList<string> ColIva { get; init; } = Nada;

    /// <summary>Total del documento.</summary>
    public IReadOnlyList<string> ColTotal { get; init; } = Nada;

    // — De los efectos (lo que se escribe al confirmar) ———————

    /// <summary>De dónde sale la mercancía que se mueve.</summary>
    public AlmacenDocumento Almacen { get; init; }

    /// <summary><c>NOMBRE_MOVTO</c> en los movimientos del kardex («ENTRADA(S)»/«SALIDA(S)»/«VENTA(S)»); vacío si no mueve mercancía.</summary>
    public string VerboAlmacen { get; init; } = "";

    /// <summary>De dónde sale el dinero que se mueve.</summary>
    public DineroDocumento Dinero { get; init; }

    /// <summary>Pestañas que el documento mueve.</summary>
    public PestanasDocumento Pestanas { get; init; }

    // — De ACCIONES (pendientes marcados, fuera del MVP) —————

    /// <summary>
    /// Permiso VFP (o política) con que COMPRAS/PEDIDOS/ORDENES abren «Compra con OC». Si
    /// <b>no</b> se concede, NO se consulta ningún detalle — la política del usuario la
    /// define en la terminal, nunca aquí. Seguro = no dejarlo.
    /// </summary>
    public string Permiso { get; init; } = "";

    /// <summary>
    /// PROC/POR de VFP que reabre el documento para EDITAR (<c>docs/subsistemas/documentos.md</c> 2.3).
    /// PRIVADO (94.7): nombre de automatización del ERP — jamás va a disco ni a la nube.
    /// </summary>
    public string Abrir { get; init; }

    /// <summary>
    /// Para QUÉ no abre <see cref="Abrir"/>. En TRASPASO 1.3/1.4 recibe y CORRIGE dentro
    /// de la misma consulta, no reabre. Privado → solo este aviso genérico.
    /// </summary>
    public string SinAbrirMotivo { get; init; }

    /// <summary>
    /// La base real no tiene en SU catálogo algunos de los índices que Zaltanex usa de
    /// copia de seguridad. En <c>GUARDA_VENTA</c>/<c>GUARDARDOCTO</c> un LOCATE por folio
    /// que no encuentra <b>aborta a media escritura</b> en la línea 32 — y el .exe `Zaltanex5`
    /// no mostró ningún aviso (comprobado). Así que esos documentos NO se escriben ahí.
    /// </summary>
    public bool SinIndiceFolio { get; init; }

    // — Consultas ————————————————————————————————————————————

    /// <summary>Cada nombre de tabla y de columna que esta receta promete exista.</summary>
    public IEnumerable<string> NombresSql()
    {
        // Every column list of the recipe must be named here, or a column it uses would be left
        // out of the names this method reports. Tabla, Patrones and the effect fields are not
        // column lists and are handled apart or not at all.
        IEnumerable<IReadOnlyList<string>> listas =
        [
            ColFolio, ColLlave, TablasPartidas, ColPartidaLlave, ColPartidaArticulo,
            ColCliente, ColProveedor, ColContraparte, ColTienda, ColAlmacen, ColCaja, ColUsuario, ColVendedor, ColFecha, ColHora, ColReferencia, ColEstado, ColCancelada, ColActivo,
            ColSubtotal, ColDescuento, ColIeps, ColIva, ColTotal,
        ];

        // Tabla is only set when the data comes from a header table, so a null or empty value is
        // skipped rather than reported as a name.
        if (!string.IsNullOrEmpty(Tabla))
        {
            yield return Tabla;
        }
        // The lists are flattened in the order given above, after Tabla. Duplicates are not
        // removed, so a column shared by two lists is yielded twice.
        foreach (var name in listas.SelectMany(l => l))
        {
            // Blank entries inside a list are dropped, so a list such as ColFolio can keep an
            // empty slot without producing an empty name.
            if (!string.IsNullOrEmpty(name))
            {
                yield return name;
            }
        }
    }

    /// <summary>La clave — todo lo demás se lee en la tabla.</summary>
    public override string ToString() => Clave;
}
