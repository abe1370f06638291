using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Destino contable de un movimiento de caja.
/// </summary>
public enum DestinoCajaContable
{
    Gasto,
    CuentaCorrienteCliente,
    Otro,
}

/// <param name="Destino">A qué cuenta va el movimiento.</param>
/// <param name="Signo">Signo con que el monto afecta a la caja.</param>
/// <param name="Motivo">Por qué se clasificó así.</param>
public sealed record ClaseCaja(DestinoCajaContable Destino, int Signo, string Motivo);

/// <summary>
/// The amount's effect on the register comes from Clase.Signo, not from the amount's own sign.
/// </summary>
public sealed record MovimientoCajaContable(int Id, decimal Monto, ClaseCaja Clase);

/// <summary>
/// Datos de un corte de caja para la póliza.
/// </summary>
public sealed record CorteContable(
    int IdCorte,
    string Folio,
    DateTime Fecha,
    int? IdTienda,
    int? IdCaja,
    decimal FondoInicial,
    bool FondoEsEfectivo,
    decimal EfectivoEsperado,
    decimal EfectivoReal,
    bool HuboRetiroZ,
    bool ArqueoPendiente);

/// <summary>
/// These are account codes for the register, the vault, and cash overages and shortages found at
/// closing.
/// </summary>
public sealed record CuentasCorteCaja(string Caja, string Boveda, string Sobrantes, string Faltantes);
