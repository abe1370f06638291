using System;

namespace IxriZo.Consultas;

/// <summary>
/// Una columna con su valor original, el valor publicado y la última vez que se observó.
/// </summary>
public sealed record ColumnaConocida(string Campo, string Original, string Publicado, DateTime UltimaVez);

/// <summary>
/// Un renglón de la bitácora: fecha, acción, campo, valores anterior y nuevo, y quién,
/// en qué caja y en qué equipo se registró.
/// </summary>
public sealed record RenglonBitacora(
    DateTime Fecha,
    string Accion,
    string Campo,
    string ValorAnterior,
    string ValorNuevo,
    int IdUsuario,
    int? IdCaja,
    string Equipo,
    string Clave,
    string Usuario = null);
