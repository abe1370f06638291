/*
 * Holds the fixed catalogue of permission areas, each with a key, display name, description and
 * sort order, plus helpers that map a permission key to an area and to its display text. Buscar
 * falls back to the last catalogue entry for unknown keys. AreaSinCatalogo and TextoSinCatalogo
 * handle keys outside the catalogue: keys carrying the view or module prefix go to Acceso, and
 * view keys get their stored text rewritten into the current menu-group wording.
 */
namespace IxriZo.Core.Security;

/// <summary>
/// Catálogo vigente de funciones de negocio del carrito. La columna Area en
/// sesx_funcion usa estas mismas claves y nombres para que el cuadro de
/// permisos muestre los textos actualizados sin depender de la base anterior.
/// </summary>
public static class AreasPermiso
{
    /// <summary>
    /// The keys are compared ordinally and case-sensitively by Existe and Buscar, so "caja" does
    /// not match this area.
    /// </summary>
    public const string Caja = "CAJA";
    public const string Ventas = "VENTAS";
    public const string Descuentos = "DESCUENTOS";
    public const string Cancelaciones = "CANCELACIONES";
    public const string Facturacion = "FACTURACION";
    public const string Clientes = "CLIENTES";
    public const string Compras = "COMPRAS";
    public const string Bancos = "BANCOS";
    public const string Inventario = "INVENTARIO";
    public const string Articulos = "ARTICULOS";
    public const string Gastos = "GASTOS";
    public const string Reportes = "REPORTES";
    public const string Restaurante = "RESTAURANTE";
    public const string Produccion = "PRODUCCION";
    public const string Nominas = "NOMINAS";
    public const string Lavanderia = "LAVANDERIA";
    public const string Estacionamiento = "ESTACIONAMIENTO";
    public const string Farmacia = "FARMACIA";
    public const string Recargas = "RECARGAS";
    public const string Contabilidad = "CONTABILIDAD";
    public const string Franquicias = "FRANQUICIAS";
    public const string Acceso = "ACCESO";
    public const string Administracion = "ADMINISTRACION";
    public const string SinClasificar = "SIN_CLASIFICAR";

    /// <summary>
    /// The older view wording is recognised in stored texts and replaced. The current wording opens
    /// with TextoVistaInicio and is closed with "»" by TextoGrupoVista.
    /// </summary>
    private const string TextoVistaAnterior = "Ver el grupo de vistas: ";
    private const string TextoVistaInicio = "Acceso al grupo de menú «";
    /// <summary>
    /// Both prefixes are matched ignoring case, so "func_vista_compras" counts as a view key.
    /// </summary>
    public const string PrefijoVista = "FUNC_VISTA_";
    public const string PrefijoModulo = "FUNC_MODULO_";

    /// <summary>
    /// Orden drives display order. Values step by ten with gaps, such as Bancos at 75 between 70
    /// and 80, and SinClasificar at 990 so it sorts last.
    /// </summary>
    public sealed record Area(string Clave, string Nombre, string Descripcion, int Orden);

    /// <summary>
    /// Buscar uses Todas[^1] as its fallback, so SinClasificar must stay the final element.
    /// Appending an area after it would send every unknown key to that new area.
    /// </summary>
    public static readonly IReadOnlyList<Area> Todas =
    [
        new(Caja, "Caja y cortes", "Apertura, movimientos, arqueo y cortes de caja", 10),
        new(Ventas, "Ventas y cobro", "Registro de ventas, cotizaciones, pedidos y puntos de lealtad", 20),
        new(Descuentos, "Descuentos y precios en punto de venta", "Rebajas, cambios de precio y excepciones autorizadas al cobrar", 30),
        new(Cancelaciones, "Cancelaciones y devoluciones", "Cancelación de ventas y devolución de mercancía", 40),
        new(Facturacion, "Facturación", "Facturas, complementos de pago, notas de crédito y Carta Porte", 50),
        new(Clientes, "Clientes y cobranza", "Clientes, cuentas por cobrar, puntos de lealtad y CRM", 60),
        new(Compras, "Compras y proveedores", "Compras, órdenes de compra y cuentas por pagar", 70),
        new(Bancos, "Bancos y tesorería", "Cuentas bancarias del negocio y cheques a proveedores", 75),
        new(Inventario, "Inventario y almacén", "Movimientos, traspasos, conteos, lotes, básculas y faltantes", 80),
        new(Articulos, "Artículos y precios", "Catálogo de artículos, listas de precios, ofertas y promociones", 90),
        new(Gastos, "Gastos", "Registro, cancelación y reporte de gastos", 100),
        new(Reportes, "Reportes y costos", "Reportes, estadísticas y visibilidad del costo de la mercancía", 110),
        new(Restaurante, "Restaurante", "Comandas, mesas, cocina, propinas y plataformas de entrega", 120),
        new(Produccion, "Producción", "Registros y órdenes de producción, recetas y planeación", 130),
        new(Nominas, "Nóminas", "Empleados, recibos y periodos de nómina", 140),
        new(Lavanderia, "Lavandería", "Recepción, entrega y catálogos de lavandería", 150),
        new(Estacionamiento, "Estacionamiento", "Boletos, cobro y tarifas del estacionamiento", 160),
        new(Farmacia, "Farmacia", "Recetas médicas, medicamentos controlados y libro de control", 170),
        new(Recargas, "Recargas y servicios", "Venta de recargas, pago de servicios y su reporte", 180),
        new(Contabilidad, "Contabilidad", "Pólizas, cuentas, periodos y contabilidad electrónica", 190),
        new(Franquicias, "Franquicias", "Operación de la fábrica con sus franquicias", 200),
        new(Acceso, "Acceso a módulos y menú", "Módulos que el usuario puede abrir y grupos del menú que puede ver", 210),
        new(Administracion, "Administración del sistema", "Configuración, usuarios, permisos y respaldos", 220),
        new(
            SinClasificar,
            "Funciones sin clasificar",
            "Funciones registradas en esta base que no pertenecen al catálogo vigente",
            990)
    ];

    /// <summary>
    /// Existe reports only exact, case-sensitive matches, while Buscar never fails and returns the
    /// unclassified area instead.
    /// </summary>
    public static bool Existe(string clave) => Todas.Any(a => a.Clave == clave);

    /// <summary>
    /// Devuelve el área cuando se conoce; cuando no se conoce, regresa
    /// "Funciones sin clasificar" en vez de mezclarla con otra área.
    /// </summary>
    public static Area Buscar(string clave)
        => Todas.FirstOrDefault(a => a.Clave == clave) ?? Todas[^1];

    /// <summary>
    /// Acceso a módulo o vista de menú sin función propia —p. ej. FUNC_VISTA_COMPRAS—.
    /// No es una tercera área: son entradas del mismo sesx_funcion.
    /// </summary>
    public static string AreaSinCatalogo(string clavePermiso)
    {
        // A null key is treated as empty and surrounding spaces are removed before the prefix
        // test, so null yields SinClasificar.
        var clave = (clavePermiso ?? string.Empty).Trim();
        // Only the prefix is checked, not the rest of the key, so "FUNC_MODULO_X" maps to Acceso
        // whatever X is.
        return clave.StartsWith(PrefijoVista, StringComparison.OrdinalIgnoreCase)
            || clave.StartsWith(PrefijoModulo, StringComparison.OrdinalIgnoreCase)
                ? Acceso
                : SinClasificar;
    }

    /// <summary>Texto canónico del acceso a un grupo de menú.</summary>
    public static string TextoGrupoVista(string grupo)
        => TextoVistaInicio + (grupo ?? string.Empty).Trim() + "»";

    /// <summary>Texto que conviene poner a la clave sin catálogo, con la arquitectura vigente.</summary>
    public static string TextoSinCatalogo(string clavePermiso, string textoDeLaBase)
    {
        // Both inputs are normalised the same way, so a null stored text behaves like an empty
        // one.
        var clave = (clavePermiso ?? string.Empty).Trim();
        var texto = (textoDeLaBase ?? string.Empty).Trim();

        // Only view keys have their text rewritten. Module keys and all other keys fall through to
        // the stored text.
        if (clave.StartsWith(PrefijoVista, StringComparison.OrdinalIgnoreCase))
        {
            // Text already in the current wording is returned unchanged. This check is
            // case-sensitive, unlike the old-wording check below.
            if (texto.StartsWith(TextoVistaInicio, StringComparison.Ordinal))
                return texto;

            // The old prefix is stripped and the group name is kept, so "Ver el grupo de vistas:
            // Compras" becomes "Acceso al grupo de menú «Compras»".
            if (texto.StartsWith(TextoVistaAnterior, StringComparison.OrdinalIgnoreCase))
                return TextoGrupoVista(texto[TextoVistaAnterior.Length..]);

            // With no usable text, the group name comes from the key itself:
            // "FUNC_VISTA_NOTAS_CREDITO" becomes "Acceso al grupo de menú «NOTAS CREDITO»".
            return TextoGrupoVista(clave[PrefijoVista.Length..].Replace('_', ' '));
        }

        // Non-view keys keep their stored text, falling back to the key itself when that text is
        // empty.
        return texto.Length > 0 ? texto : clave;
    }
}
