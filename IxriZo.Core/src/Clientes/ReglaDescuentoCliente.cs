namespace IxriZo.Core.Clientes;

/// <summary>
/// Un descuento del catálogo, colgado de un <see cref="AmbitoDescuento"/> concreto.
/// </summary>
/// <param name="IdAmbito">
/// Clave del ámbito: 0 en <see cref="AmbitoDescuento.CUENTA"/> (la global no apunta
/// a ninguno), el `IDCLIENTE` en CLIENTE, el `IDARTICULO` en ARTICULO, el `IDSECCION`
/// en SECCION y el `IDGRUPO` en GRUPO.
/// </param>
/// <param name="Porcentaje">0..100, ya validado al leer la tabla.</param>
public readonly record struct ReglaDescuentoCliente(
    int Id,
    AmbitoDescuento Ambito,
    int IdAmbito,
    decimal Porcentaje);

/// <summary>
/// El porcentaje que aplica a UN artículo ya resuelto entre los cuatro ámbitos, y
/// de dónde salió — el cajero debe poder saber POR QUÉ le rebajaron de más.
/// </summary>
/// <param name="Porcentaje">0 = no aplica ningún descuento (no es un error).</param>
/// <param name="Origen">Ámbito ganador; <see cref="AmbitoDescuento.NINGUNO"/> si no hay regla.</param>
/// <param name="IdRegla">`IDCLI_DESC` de la regla ganadora; 0 si no hay regla.</param>
/// <param name="Motivo">Texto LISTO para el cajero, en español sin jerga de tabla/ODBC.</param>
public readonly record struct DescuentoResuelto(
    decimal Porcentaje,
    AmbitoDescuento Origen,
    int IdRegla,
    string Motivo);
