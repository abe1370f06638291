/*
 * Describes the three migration targets and, for each one, its table name, display name,
 * duplicate-check fields and destination fields with heuristic synonyms. Campos is the list the
 * other members read from: NombresCampos feeds the prompt and the reply validation, and the
 * synonyms drive MapeoLocal. Every switch sends any value other than Proveedores or Clientes,
 * including an undefined cast, to the Articulos metadata.
 */
namespace IxriZo.Migracion;

/// <summary>Tabla destino de la migración.</summary>
public enum EntidadMigracion { Articulos = 0, Proveedores = 1, Clientes = 2 }

/// <summary>
/// One destination field. Campo is the name a mapping stores and the name ParsearMapeo validates
/// against.
/// </summary>
public sealed class CampoMigracion
{
    /// <summary>Nombre del campo destino.</summary>
    public string Campo { get; init; } = "";
    public string Caption { get; init; } = "";
    public bool Numerico { get; init; }
    /// <summary>Sinónimos (normalizados en minúsculas, sin acentos) para mapeo heurístico.</summary>
    public string[] Sinonimos { get; init; } = Array.Empty<string>();
}

/// <summary>Metadatos de campos destino por entidad de migración (fuente de verdad del UI y la BD).</summary>
public static class MigracionEntidad
{
    /// <summary>
    /// Gives the unaccented identifier "Articulos" where Nombre gives a display label.
    /// </summary>
    public static string Tabla(EntidadMigracion e) => e switch
    {
        EntidadMigracion.Proveedores => "Proveedores",
        EntidadMigracion.Clientes    => "Clientes",
        _                            => "Articulos"
    };

    /// <summary>
    /// Returns the accented label "Artículos", which ConstruirPromptMapeo writes into the prompt.
    /// </summary>
    public static string Nombre(EntidadMigracion e) => e switch
    {
        EntidadMigracion.Proveedores => "Proveedores",
        EntidadMigracion.Clientes    => "Clientes",
        _                            => "Artículos"
    };

    /// <summary>Campos de detección de duplicados en BD.</summary>
    public static string[] DedupCampos(EntidadMigracion e) => e switch
    {
        EntidadMigracion.Proveedores => new[] { "RFC", "Nombre" },
        EntidadMigracion.Clientes    => new[] { "RFC", "Nombre" },
        _                            => new[] { "CodigoBarras", "Nombre" }
    };

    /// <summary>
    /// Returns a new list on each call. Synonyms are matched as substrings of normalized headers,
    /// so they must be lowercase letters and digits only, and the longest matching synonym across
    /// all fields wins. "Clave SAT" becomes "clavesat", which matches ClaveProdServ before Clave's
    /// "clave". "Precio compra" matches Costo's "preciocompra" before PrecioVenta's "precio", while
    /// plain "Precio" goes to PrecioVenta. For synonyms of equal length the stable sort keeps this
    /// list's order, so the earlier field wins.
    /// </summary>
    public static List<CampoMigracion> Campos(EntidadMigracion e) => e switch
    {
        EntidadMigracion.Proveedores => new List<CampoMigracion>
        {
            new() { Campo="Nombre",       Caption="Nombre / Razón social", Sinonimos=new[]{"nombre","razonsocial","proveedor"} },
            new() { Campo="Clave",        Caption="Clave",                 Sinonimos=new[]{"clave","codigo","cveprov","sku"} },
            new() { Campo="RFC",          Caption="RFC",                   Sinonimos=new[]{"rfc"} },
            new() { Campo="Email",        Caption="Email",                 Sinonimos=new[]{"email","correo","mail","correoelectronico"} },
            new() { Campo="Telefono",     Caption="Teléfono",              Sinonimos=new[]{"telefono","tel","celular","movil"} },
            new() { Campo="Contacto",     Caption="Contacto",              Sinonimos=new[]{"contacto","atencion"} },
            new() { Campo="Direccion",    Caption="Dirección",             Sinonimos=new[]{"direccion","domicilio","calle"} },
            new() { Campo="Ciudad",       Caption="Ciudad",                Sinonimos=new[]{"ciudad","municipio","poblacion"} },
            new() { Campo="CP",           Caption="C.P.",                  Sinonimos=new[]{"cp","codigopostal"} },
            new() { Campo="DiasCredito",  Caption="Días crédito", Numerico=true, Sinonimos=new[]{"diascredito","credito","diasdecredito"} },
        },
        EntidadMigracion.Clientes => new List<CampoMigracion>
        {
            new() { Campo="Nombre",        Caption="Nombre / Razón social", Sinonimos=new[]{"nombre","razonsocial","cliente"} },
            new() { Campo="Clave",         Caption="Clave",                 Sinonimos=new[]{"clave","codigo","cvecli","sku"} },
            new() { Campo="RFC",           Caption="RFC",                   Sinonimos=new[]{"rfc"} },
            new() { Campo="Email",         Caption="Email",                 Sinonimos=new[]{"email","correo","mail"} },
            new() { Campo="Telefono",      Caption="Teléfono",              Sinonimos=new[]{"telefono","tel","celular","movil"} },
            new() { Campo="Direccion",     Caption="Dirección",             Sinonimos=new[]{"direccion","domicilio","calle"} },
            new() { Campo="Ciudad",        Caption="Ciudad",                Sinonimos=new[]{"ciudad","municipio","poblacion"} },
            new() { Campo="CP",            Caption="C.P.",                  Sinonimos=new[]{"cp","codigopostal"} },
            new() { Campo="RegimenFiscal", Caption="Régimen SAT",           Sinonimos=new[]{"regimenfiscal","regimen"} },
            new() { Campo="UsoCFDI",       Caption="Uso CFDI",              Sinonimos=new[]{"usocfdi","uso"} },
            new() { Campo="LimiteCredito", Caption="Límite crédito", Numerico=true, Sinonimos=new[]{"limitecredito","limite"} },
        },
        _ => new List<CampoMigracion>
        {
            new() { Campo="Nombre",        Caption="Nombre",        Sinonimos=new[]{"descripcion","nombre","articulo","producto"} },
            new() { Campo="Clave",         Caption="Clave",         Sinonimos=new[]{"clave","codigo","sku","cveart"} },
            new() { Campo="CodigoBarras",  Caption="Cód. barras",   Sinonimos=new[]{"codigobarras","codigodebarras","barras","ean","upc"} },
            new() { Campo="Marca",         Caption="Marca",         Sinonimos=new[]{"marca"} },
            new() { Campo="PrecioVenta",   Caption="P. venta",  Numerico=true, Sinonimos=new[]{"preciopublico","precioventa","pventa","pvp","precio"} },
            new() { Campo="Costo",         Caption="Costo",     Numerico=true, Sinonimos=new[]{"costo","pcompra","preciocompra","ultimocosto"} },
            new() { Campo="ClaveProdServ", Caption="Clave SAT",     Sinonimos=new[]{"claveprodserv","clavesat","prodserv"} },
            new() { Campo="ClaveUnidad",   Caption="Unidad SAT",    Sinonimos=new[]{"claveunidad","unidadsat"} },
            new() { Campo="TasaIVA",       Caption="IVA",       Numerico=true, Sinonimos=new[]{"iva"} },
            new() { Campo="TasaIEPS",      Caption="IEPS",      Numerico=true, Sinonimos=new[]{"ieps"} },
        }
    };

    /// <summary>
    /// Returns field names in list order. The prompt offers only these plus "(ignorar)", and
    /// ParsearMapeo accepts only these, so renaming a Campo changes both what is offered and what
    /// is accepted.
    /// </summary>
    public static string[] NombresCampos(EntidadMigracion e) => Campos(e).Select(c => c.Campo).ToArray();
}
