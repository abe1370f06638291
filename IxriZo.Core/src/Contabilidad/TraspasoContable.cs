using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Una venta que salió de traspaso, con lo que va al mayor de ella: folio, fecha, cajas y tiendas
/// de origen y destino, forma de pago y monto.
/// </summary>
public sealed record TraspasoContable(
    int Id,
    string Folio,
    DateTime Fecha,
    int IdCajaOrigen,
    int IdTiendaOrigen,
    int IdCajaDestino,
    int IdTiendaDestino,
    string FormaPago,
    bool FormaEsEfectivo,
    decimal Monto);
