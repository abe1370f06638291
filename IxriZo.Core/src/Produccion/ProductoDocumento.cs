/*
 * Immutable record for one article under a folio: quantity, unit cost, nullable Caducidad, and
 * Insumos.
 */
using System;
using System.Collections.Generic;
namespace IxriZo.Core.Produccion;
public sealed record ProductoDocumento(string FolioOrden, int IdArticulo, string Clave, string Nombre, string Unidad, decimal Cantidad, decimal CostoUnitario, DateTime? Caducidad, IReadOnlyList<InsumoDocumento> Insumos);
