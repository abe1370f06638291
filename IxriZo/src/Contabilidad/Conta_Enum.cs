using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>Una fila del calculo, lista para mostrarse y auditarse.</summary>
public sealed record CuentaAjusteVista(
    string Cuenta, string Nombre, string Agrupador,
    ClaseAjusteInflacion Propuesta, string MotivoPropuesta,
    ClaseAjusteInflacion? Casilla, ClaseAjusteInflacion Clase, decimal Promedio);

/// <summary>El ajuste preparado de una razon social para un ejercicio.</summary>
public sealed record AjusteInflacionPreparado(
    int IdRazonSocial, string RazonSocial, int Ejercicio, int MesInicio,
    ResultadoAjusteInflacion Resultado,
    IReadOnlyList<CuentaAjusteVista> Cuentas,
    IReadOnlyList<string> Avisos, string? Rechazo);

/// <summary>Una partida conciliada a mano.</summary>
public sealed record PartidaConciliacionManual(
    int IdPartida, string Concepto, decimal Importe, bool EsIngreso,
    string Motivo, DateTime Fecha);
