namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una póliza ya registrada que se va a anular, con sus partidas y si ya tiene contra-asiento.
/// </summary>
public sealed record PolizaParaAnular(
    int                       IdPoliza,
    string                    Modulo,
    string                    Origen,
    string                    Folio,
    DateTime                  Fecha,
    string                    Concepto,
    string                    Estatus,
    bool                      EsContraAsiento,
    IReadOnlyList<PartidaIngreso> Partidas,
    bool                      YaTieneContraAsiento = false);

/// <summary>
/// El contra-asiento que ANULA una póliza: sus partidas, fecha, concepto, totales y motivo.
/// Emite cuando tiene partidas; cuadra cuando cargos y abonos difieren en menos de medio
/// centavo.
/// </summary>
public sealed record PlanAnulacion(
    IReadOnlyList<PartidaIngreso> Partidas,
    DateTime                      Fecha,
    string                        Concepto,
    decimal                       TotalCargos,
    decimal                       TotalAbonos,
    bool                          CambiaDePeriodo,
    string                        Motivo)
{
    /// <summary>
    /// A void with no lines is not issued, whatever its totals say.
    /// </summary>
    public bool   Emite     => Partidas.Count > 0;
    /// <summary>
    /// The difference is rounded to four places before comparison, which drops noise below 0.0001.
    /// </summary>
    public decimal Descuadre => Math.Round(TotalCargos - TotalAbonos, 4);
    /// <summary>
    /// Strict comparison: a difference of exactly 0.005 does not balance, while 0.0049 does.
    /// </summary>
    public bool   Cuadra    => Math.Abs(Descuadre) < 0.005m;
}
