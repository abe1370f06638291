using System.Globalization;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// La FORMA del monitor de cocina: lo que MIDE el sistema, separado
/// de la ventana que lo PINTA, para probarlo sin interfaz.
/// </summary>
public static class MonitorCocina
{
    /// <summary>
    /// Llaves de configuración, definidas UNA sola vez.
    /// </summary>
    public const string ClaveEstacion = "REST_KDS_ESTACION";

    public const string ClaveSegundos = "REST_KDS_SEGUNDOS";

    /// <summary>
    /// Si la tarjeta pone el folio antes que la mesa.
    /// </summary>
    public const string ClaveFolioPrimero = "REST_KDS_FOLIO_PRIMERO";

    public const string ClaveKitUnRenglon = "REST_KDS_KIT_UN_RENGLON";

    /// <summary>
    /// Qué poner EN LAS DOS LÍNEAS de arriba de una tarjeta, según el orden que eligió quien
    /// opera. Sin folio, la mesa va arriba.
    /// </summary>
    public static (string Arriba, string Abajo) Encabezado(string? mesa, string? folio, bool folioPrimero)
    {
        var m = (mesa ?? string.Empty).Trim();
        var f = (folio ?? string.Empty).Trim();
        // Folio first is honored only when a folio exists. Otherwise the table goes on top and the
        // bottom line is empty.
        if (!folioPrimero || f.Length == 0)
        {
            return (m, f);
        }
        return (f, m);
    }

    /// <summary>
    /// Qué estación mostrar al abrir: la guardada si todavía existe, o null.
    /// Busca en toda la lista de estaciones vivas.
    /// </summary>
    public static int? EstacionInicial(int guardada, IEnumerable<int> estacionesVivas)
    {
        // Zero or negative means nothing was saved.
        if (guardada <= 0)
        {
            return null;
        }
        // The sequence is read only until the first match. A saved station that is no longer in
        // the list gives null.
        foreach (var id in estacionesVivas)
        {
            if (id == guardada)
            {
                return guardada;
            }
        }
        return null;
    }

    /// <summary>
    /// El texto de la línea complementaria de un kit: los componentes de UNA unidad del kit.
    ///
    /// <para>Cada cantidad se divide entre <paramref name="cantidadKit"/> (1 si no es positiva);
    /// un componente por unidad sale solo con su nombre, los demás con la cantidad delante.
    /// Los componentes sin nombre se omiten.</para>
    /// </summary>
    public static string TextoKit(IEnumerable<(string? Nombre, decimal Cantidad)> componentes, decimal cantidadKit)
    {
        var partes = new List<string>();
        // Example: 2 kits with 4 fries and 2 sodas give "2 fries, soda", because the soda is
        // exactly 1 per unit.
        var div = cantidadKit <= 0 ? 1m : cantidadKit;
        foreach (var (nombre, cantidad) in componentes)
        {
            var n = (nombre ?? string.Empty).Trim();
            if (n.Length == 0)
            {
                continue;
            }
            var porUnidad = cantidad / div;
            // Cultura invariante: la misma forma del número en cualquier máquina.
            partes.Add(porUnidad == 1m ? n : porUnidad.ToString("0.##", CultureInfo.InvariantCulture) + " " + n);
        }
        return string.Join(", ", partes);
    }
}
