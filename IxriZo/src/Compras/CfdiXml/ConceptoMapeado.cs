namespace IxriZo.Compras.CfdiXml;

/// <summary>
/// Pairs one XML line with the catalog article it was matched to and records how the match was
/// made.
/// </summary>
public sealed class ConceptoMapeado
{
    public CfdiConcepto ConceptoXml { get; set; } = new();

    /// <summary>
    /// Zero or less means no article is linked; MarcarManual relies on this to decide the state.
    /// </summary>
    public int IdArticulo { get; set; }
    public int ScoreCoincidencia { get; set; }
    public string ClaveArticulo { get; set; } = string.Empty;
    public string NombreArticulo { get; set; } = string.Empty;

    public EstadoMapeo Estado { get; set; } = EstadoMapeo.SinCoincidencia;
    public string ComoSeLigo { get; set; } = string.Empty;

    /// <summary>
    /// Both default to on, so every unmatched line is offered to the AI and every confirmed code is
    /// learned unless switched off.
    /// </summary>
    public bool BuscarConIA { get; set; } = true;
    public bool AprenderCodigo { get; set; } = true;
    /// <summary>
    /// Fraction from 0 to 1; EstadoTexto shows it as a percent, e.g. 0.87 shows as "87 %".
    /// </summary>
    public double Confianza { get; set; }

    /// <summary>
    /// El mapeo automatico se ligo por el codigo de proveedor (<c>CodigoProveedor</c>).
    /// </summary>
    public bool PorCodigoProveedor { get; set; }

    /// <summary>
    /// Grupo de variantes de talla/color del articulo ligado; NULL si se ligo
    /// contra un articulo suelto o a mano.
    /// </summary>
    public int? IdArticuloTalla { get; set; }

    /// <summary>Talla del articulo de catalogo.</summary>
    public string Talla { get; set; } = string.Empty;

    /// <summary>Por que quedo sin coincidencia (captura manual obligatoria).</summary>
    public string Razon { get; set; } = string.Empty;

    /// <summary>
    /// Registra un mapeo puesto a mano por el usuario. Sin id de articulo
    /// conocido el mapeo queda sin coincidencia.
    /// </summary>
    /// <param name="comoSeLigo">Texto que se mostrara en la columna del reporte, ej: "escrito: 7501064123456" o "cliqueado: COCA-COLA 1L".</param>
    public void MarcarManual(string comoSeLigo)
    {
        // Without a positive article id, a manual mark leaves the line unmatched and clears the
        // link text.
        Estado = IdArticulo > 0 ? EstadoMapeo.Manual : EstadoMapeo.SinCoincidencia;
        ComoSeLigo = IdArticulo > 0 ? comoSeLigo : string.Empty;
        // Resets everything the automatic matcher set, so a manual link never keeps a stale
        // supplier-code flag, size group or score.
        PorCodigoProveedor = false;
        IdArticuloTalla = null;
        Talla = string.Empty;
        ScoreCoincidencia = 0;
    }

    /// <summary>
    /// Any state not listed, including SinCoincidencia, shows as "Sin coincidencia".
    /// </summary>
    public string EstadoTexto => Estado switch
    {
        EstadoMapeo.Automatico => "Automático",
        EstadoMapeo.AutomaticoParcial => "Auto (parcial)",
        EstadoMapeo.Manual => "Manual",
        EstadoMapeo.SugerenciaIA => $"IA ({Confianza:P0})",
        _ => "Sin coincidencia",
    };
}

/// <summary>Proveedor cargado desde la BD con su RFC.</summary>
public sealed class ProveedorInfo
{
    public int IdProveedor { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string RFC { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
}

/// <summary>Artículo del catálogo local usado como objetivo de mapeo.</summary>
public sealed class ArticuloInfo
{
    public int IdArticulo { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal Costo { get; set; }
}
