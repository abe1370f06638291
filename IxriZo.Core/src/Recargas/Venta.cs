namespace IxriZo.Core.Recargas;

/// <summary>Una recarga tal como se lee.</summary>
public readonly record struct RecargaLeida(
	int Id,
	int? IdVenta,
	decimal Monto,
	bool EsPagoServicio,
	string Estatus,
	DateTime? FechaRegistro,
	DateTime? FechaActualizacion
);

/// <summary>Una venta tal como se lee.</summary>
public readonly record struct VentaLeida(DateTime Fecha, bool Cancelada);
