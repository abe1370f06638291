using System;

namespace IxriZo.Pagos.NetPay;

/// <summary>Lo que la ventana entrega: qué cobro (una venta puede tener más de uno), cuánto y quién lo autoriza.<br></br>Origen distingue si la pidió el cajero o la propone el repartidor antes de cambiar: el repartidor solo propone, no es quien mueve el dinero.<br></br>Folio de la solicitud de origen (si la hay) — la búsqueda al cerrar la - la usa para acotarse.</summary>
public sealed record PeticionDevolucionNetPay(Guid ZaltanexTxnId, decimal Monto, string Motivo, string Origen, int? IdVenta, string FolioVenta, string FolioDevolucion, int? IdFormaPago, int IdTienda, int? IdCaja, int? IdUsuario, int? IdUsuarioAutoriza = null, int? IdRepartidor = null, int? IdSolicitudAnterior = null);
