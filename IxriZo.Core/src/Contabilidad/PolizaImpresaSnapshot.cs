namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Encabezado de una póliza de diario para impresión e informe.
/// Incluye fecha, folio, origen, concepto, capturista, aprobador y anulación.
/// </summary>
public sealed record EncabezadoPolizaImpresa
{
    public int IdPoliza { get; init; }
    /// <summary>
    /// Tipo and Numero are nullable, so printing must handle a header that has neither.
    /// </summary>
    public int? Tipo { get; init; }
    public int? Numero { get; init; }
    public DateTime Fecha { get; init; }
    public bool EnAjuste { get; init; }
    /// <summary>
    /// Text fields default to an empty string, so a header built without them prints blanks instead
    /// of failing on null, unless an initializer sets null explicitly.
    /// </summary>
    public string Folio { get; init; } = string.Empty;
    public string Modulo { get; init; } = string.Empty;
    public string Origen { get; init; } = string.Empty;
    public int? IdDocumento { get; init; }
    public string Concepto { get; init; } = string.Empty;
    public string Estatus { get; init; } = string.Empty;
    /// <summary>
    /// The totals are carried as given; this record does not compute them from the
    /// PartidaPolizaImpresa lines.
    /// </summary>
    public decimal TotalCargos { get; init; }
    public decimal TotalAbonos { get; init; }
    public string Tienda { get; init; } = string.Empty;
    public string RazonSocial { get; init; } = string.Empty;
    public string Rfc { get; init; } = string.Empty;
    public string CapturadaPor { get; init; } = string.Empty;
    /// <summary>
    /// Capture, approval and cancellation dates are nullable, separately from their user names,
    /// which default to empty.
    /// </summary>
    public DateTime? FechaCaptura { get; init; }
    public string AprobadaPor { get; init; } = string.Empty;
    public DateTime? FechaAprobacion { get; init; }
    /// <summary>
    /// IdPoliza de la contra-póliza, no nulo cuando la póliza fue anulada.
    /// </summary>
    public int? ContraAsiento { get; init; }
    /// <summary>
    /// IdPoliza de la póliza que esta anula, no nulo cuando esta es la contra-póliza.
    /// </summary>
    public int? AnulaA { get; init; }
    public string MotivoAnulacion { get; init; } = string.Empty;
    public DateTime? FechaAnulacion { get; init; }
    public string AnuladaPor { get; init; } = string.Empty;
}

/// <summary>Renglón de cargo/abono de una póliza de diario.</summary>
public sealed record PartidaPolizaImpresa(
    string Cuenta,
    string NombreCuenta,
    string Concepto,
    decimal Cargo,
    decimal Abono);

/// <summary>Un CFDI concreto que ancla una póliza al comprobante SAT.</summary>
public sealed record ComprobantePolizaImpresa(string Uuid, string Rfc, decimal Monto);
