using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using IxriZo.Consultas;

using IxriZo.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Trazabilidad;

/// <summary>
/// Filtros del árbol de existencias (Artículo → Piezas).
/// <see cref="SoloConPiezas"/> y <see cref="ConVentas"/> arrancan
/// marcados.
/// </summary>
public sealed class FiltroPiezas
{
    public string Texto { get; init; }
    public int? IdFamilia { get; init; }
    public int? IdSubfamilia { get; init; }
    public int? IdCategoria { get; init; }
    public int? IdAlmacen { get; init; }
    public int? IdTienda { get; init; }
    public int? IdProveedor { get; init; }
    public bool IncluirAgotadas { get; init; }
    /// <summary>
    /// Both flags start true. A filter created with no initializer already hides articles without
    /// pieces and includes sales.
    /// </summary>
    public bool SoloConPiezas { get; init; } = true;
    public bool ConVentas { get; init; } = true;
    public EstadoPiezaFiltro Estado { get; init; }
}

/// <summary>
/// Las tarjetitas de arriba del árbol y sus nodos.
/// </summary>
public sealed class ExistenciasPorPieza
{
    public int Articulos { get; init; }
    public int Piezas { get; init; }
    public int Ventas { get; init; }
    public decimal TotalExistencia { get; init; }
    public decimal TotalEnPiezas { get; init; }
    /// <summary>Artículos cuya suma de piezas rebasa su existencia.</summary>
    public int ConDiferencia { get; init; }
    public int AlmacenesDescuadrados { get; init; }
    public int ConDescuadreEscondido { get; init; }
    public DataTable Nodos { get; init; } = new DataTable();
    public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
    /// <summary>
    /// El error de la consulta, si lo hubo.
    /// </summary>
    public string Error { get; init; } = string.Empty;
    /// <summary>
    /// These flags tell a schema without fabric tables apart from a failed query. In both cases
    /// Nodos stays an empty table, never null.
    /// </summary>
    public bool EsquemaSinTela { get; init; }
    public bool FalloConsulta { get; init; }
}
