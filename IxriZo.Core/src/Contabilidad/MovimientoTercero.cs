using IxriZo.Core.Compras;

namespace IxriZo.Core.Contabilidad;

/// <summary>Movimiento de un tercero en el libro, con su origen y su liga.</summary>
public readonly record struct MovimientoTercero(long IdMovimiento, int IdTercero, string NombreTercero,
    DateTime Fecha, string Concepto, DireccionLibro Direccion, decimal Monto, string Referencia,
    DestinoPagoProveedor? Destino = null, DateTime? FechaDocumento = null, string? AsentadoPor = null,
    bool YaLigado = false, int? IdCaja = null, int? IdTienda = null, int? IdDocumentoOrigen = null,
    bool CruzaRazonSocial = false, bool EsPropinaHabitacion = false, int? RzDinero = null,
    bool SoloDinero = false);
