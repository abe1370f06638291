using System.Globalization;
using System.Text;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Exige tells whether the withdrawal must be covered by stock; Razon tells which rule decided it.
/// </summary>
public readonly struct DecisionExistencia
{
    public bool Exige { get; }
    public RazonExistencia Razon { get; }

    /// <summary>
    /// Only an already-occurred consumption asks for a negative-stock warning after posting.
    /// </summary>
    public bool AvisaSiQuedaNegativo => Razon == RazonExistencia.ConsumoOcurrido;

    internal DecisionExistencia(bool exige, RazonExistencia razon)
    {
        Exige = exige;
        Razon = razon;
    }
}

public readonly struct RequerimientoSalida
{
    public int IdArticulo { get; }
    public int? IdArticuloTalla { get; }
    public decimal Cantidad { get; }
    public string Descripcion { get; }

    public RequerimientoSalida(int idArticulo, decimal cantidad, int? idArticuloTalla, string descripcion)
    {
        IdArticulo = idArticulo;
        Cantidad = cantidad;
        IdArticuloTalla = idArticuloTalla;
        Descripcion = descripcion;
    }
}

public readonly struct FaltanteExistencia
{
    public int IdArticulo { get; }
    public int? IdArticuloTalla { get; }
    public string Descripcion { get; }
    public decimal Disponible { get; }
    public decimal Requerido { get; }
    /// <summary>
    /// Negative availability counts as zero, so the shortage is never smaller than the request
    /// minus zero. E.g. available -2, required 5 gives 5.
    /// </summary>
    public decimal Falta => Requerido - (Disponible > 0m ? Disponible : 0m);

    public FaltanteExistencia(int idArticulo, int? idArticuloTalla, string descripcion, decimal disponible, decimal requerido)
    {
        IdArticulo = idArticulo;
        IdArticuloTalla = idArticuloTalla;
        Descripcion = descripcion;
        Disponible = disponible;
        Requerido = requerido;
    }
}

public readonly struct NegativoAsentado
{
    public int IdArticulo { get; }
    public int? IdArticuloTalla { get; }
    public string Descripcion { get; }
    public decimal ExistenciaFinal { get; }

    public NegativoAsentado(int idArticulo, int? idArticuloTalla, string descripcion, decimal existenciaFinal)
    {
        IdArticulo = idArticulo;
        IdArticuloTalla = idArticuloTalla;
        Descripcion = descripcion;
        ExistenciaFinal = existenciaFinal;
    }
}

/// <summary>
/// El candado en la salida del almacén: decide si una salida exige existencia, junta los
/// faltantes de los renglones que la exigen y arma los avisos que se le muestran al usuario.
/// </summary>
public static class ExistenciaSalida
{
    /// <summary>Clave común de los permisos que autorizan sacar mercancía sin ella: el de la caja del POS y el del nivel de acceso.</summary>
    public const string ClaveCajaPermiteNegativo = "MOV_PERMITIR_NEGATIVO";

    /// <summary>Decimales con los que se comparan las cantidades, también la suma de renglones del mismo artículo.</summary>
    public const int Decimales = 4;

    /// <summary>Cuántos renglones se enumeran en un aviso antes de resumir el resto.</summary>
    public const int MaximoRenglonesAviso = 8;

    /// <summary>El camino para seguir con que cierran los avisos de faltante.</summary>
    public const string Caminos =
        "Para seguir: capture primero la entrada de esa mercancía, o marque el artículo con " +
        "«Permite venta sin existencia» (ficha del artículo → Configuración), o encienda " +
        "«Permitir inventario negativo» (Configuración → Movimientos → Inventario).";

    /// <summary>
    /// Reads a setting value as a flag; anything not in this list, including blank, is false.
    /// </summary>
    public static bool EsVerdadero(string valor)
    {
        string limpio = (valor ?? string.Empty).Trim();
        if (limpio.Length == 0) return false;
        return limpio.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || limpio == "1"
            || limpio.Equals("SI", StringComparison.OrdinalIgnoreCase)
            || limpio.Equals("SÍ", StringComparison.OrdinalIgnoreCase)
            || limpio.Equals("YES", StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="momento">
    /// <see cref="MomentoSalida.Compromiso"/> (por defecto) exige la existencia cuando nada
    /// exceptúa la salida. <see cref="MomentoSalida.ConsumoOcurrido"/> es para la salida que ya
    /// ocurrió: no la detiene, pero pide avisar si el artículo queda en negativo.
    /// </param>
    public static DecisionExistencia Decidir(
        bool manejaInventario,
        bool permiteVentaSinExistencia,
        bool cajaPermiteNegativo,
        MomentoSalida momento = MomentoSalida.Compromiso)
    {
        // The order sets the reported reason: an item without inventory control wins over item and
        // register permissions, and those win over the moment.
        if (!manejaInventario) return new DecisionExistencia(false, RazonExistencia.NoManejaInventario);
        if (permiteVentaSinExistencia) return new DecisionExistencia(false, RazonExistencia.ArticuloPermite);
        if (cajaPermiteNegativo) return new DecisionExistencia(false, RazonExistencia.CajaPermite);
        // Consumption that already happened is never blocked; only a commitment demands stock.
        return momento == MomentoSalida.ConsumoOcurrido
            ? new DecisionExistencia(false, RazonExistencia.ConsumoOcurrido)
            : new DecisionExistencia(true, RazonExistencia.Exige);
    }

    /// <summary>
    /// Si la consulta previa detiene la salida: con la existencia leída, cuando no alcanza; sin
    /// ella, solo si no hay una revisión con candado que la vuelva a mirar al escribir.
    /// </summary>
    public static bool PreviaDetiene(decimal? existenciaLeida, decimal cantidad, bool hayRevisionConCandado)
    {
        // A value read from stock decides by itself, whatever the later check is.
        if (existenciaLeida is decimal leida)
        {
            return leida < cantidad;
        }

        // With no reading, the request is stopped only when no later locked check will look again
        // at write time.
        return !hayRevisionConCandado;
    }

    /// <summary>
    /// Junta por artículo y variante: una venta puede traer varios renglones del mismo artículo.
    /// Los renglones sin artículo o sin cantidad se ignoran, y también los que suman cero o menos.
    /// </summary>
    public static IReadOnlyList<RequerimientoSalida> Agrupar(IEnumerable<RequerimientoSalida> requerimientos)
    {
        if (requerimientos == null) return Array.Empty<RequerimientoSalida>();

        var orden = new List<(int IdArticulo, int? IdArticuloTalla)>();
        var cantidades = new Dictionary<(int, int?), decimal>();
        var descripciones = new Dictionary<(int, int?), string>();

        foreach (RequerimientoSalida requerimiento in requerimientos)
        {
            // Negative quantities are kept here so they can offset positive lines of the same
            // item; only exact zero is skipped.
            if (requerimiento.IdArticulo <= 0 || requerimiento.Cantidad == 0m) continue;

            var clave = (requerimiento.IdArticulo, requerimiento.IdArticuloTalla);
            if (!cantidades.ContainsKey(clave))
            {
                // The order list keeps first-appearance order so the result follows the sale's
                // line order.
                cantidades[clave] = 0m;
                descripciones[clave] = string.Empty;
                orden.Add(clave);
            }

            cantidades[clave] += requerimiento.Cantidad;
            // The first non-empty description wins; later lines do not overwrite it.
            if (descripciones[clave].Length == 0 && requerimiento.Descripcion.Length > 0)
            {
                descripciones[clave] = requerimiento.Descripcion;
            }
        }

        var agrupados = new List<RequerimientoSalida>(orden.Count);
        foreach (var clave in orden)
        {
            // Rounding to four places before the test keeps tiny sums from offsets out of the
            // result. E.g. 2 + (-2) + 0.00001 rounds to 0 and is dropped.
            decimal total = Math.Round(cantidades[clave], Decimales, MidpointRounding.AwayFromZero);
            if (total <= 0m) continue;

            agrupados.Add(new RequerimientoSalida(clave.IdArticulo, total, clave.IdArticuloTalla, descripciones[clave]));
        }

        return agrupados;
    }

    /// <summary>
    /// Los renglones, ya agrupados, cuyo artículo exige existencia y cuya cantidad pasa de la que
    /// hay. <paramref name="existencia"/> y <paramref name="decision"/> las da el llamador; aquí
    /// solo se decide. <paramref name="soloDe"/> recorta el cálculo a esos renglones.
    /// </summary>
    public static IReadOnlyList<FaltanteExistencia> Faltantes(
        IEnumerable<RequerimientoSalida> requerimientos,
        Func<int, int?, decimal> existencia,
        Func<int, DecisionExistencia> decision,
        IEnumerable<RequerimientoSalida> soloDe = null)
    {
        if (existencia == null) throw new ArgumentNullException(nameof(existencia));
        if (decision == null) throw new ArgumentNullException(nameof(decision));

        // The filter is keyed by item and variant after grouping, so the same zero or negative
        // rules apply to it.
        HashSet<(int, int?)> filtro = null;
        if (soloDe != null)
        {
            filtro = new HashSet<(int, int?)>();
            foreach (RequerimientoSalida requerimiento in Agrupar(soloDe))
            {
                filtro.Add((requerimiento.IdArticulo, requerimiento.IdArticuloTalla));
            }
        }

        var exenciones = new Dictionary<int, DecisionExistencia>();
        var faltantes = new List<FaltanteExistencia>();

        foreach (RequerimientoSalida requerimiento in Agrupar(requerimientos))
        {
            if (filtro != null && !filtro.Contains((requerimiento.IdArticulo, requerimiento.IdArticuloTalla)))
            {
                continue;
            }

            // The decision is cached per item, not per variant, so it is asked once even with
            // several sizes.
            if (!exenciones.TryGetValue(requerimiento.IdArticulo, out DecisionExistencia ex))
            {
                exenciones[requerimiento.IdArticulo] = ex = decision(requerimiento.IdArticulo);
            }
            if (!ex.Exige) continue;

            decimal disponible = existencia(requerimiento.IdArticulo, requerimiento.IdArticuloTalla);
            // Equal quantity and stock pass; only strictly more than available is a shortage.
            if (requerimiento.Cantidad <= disponible) continue;

            faltantes.Add(new FaltanteExistencia(
                requerimiento.IdArticulo,
                requerimiento.IdArticuloTalla,
                requerimiento.Descripcion,
                disponible,
                requerimiento.Cantidad));
        }

        return faltantes;
    }

    /// <summary>
    /// El texto del aviso previo: un renglón por faltante, a lo más <see cref="MaximoRenglonesAviso"/>,
    /// y al final los caminos para seguir.
    /// </summary>
    public static string Aviso(IReadOnlyList<FaltanteExistencia> faltantes, string queSeIntenta)
    {
        if (faltantes == null || faltantes.Count == 0) return string.Empty;

        string accion = string.IsNullOrWhiteSpace(queSeIntenta) ? "continuar" : queSeIntenta.Trim();
        var texto = new StringBuilder();

        texto.AppendLine(faltantes.Count == 1
            ? "No hay existencia suficiente para " + accion + ":"
            : $"No hay existencia suficiente de {faltantes.Count} artículos para {accion}:");
        texto.AppendLine();

        // Lists at most MaximoRenglonesAviso items; the rest are summarised as a count. E.g. 11
        // shortages show 8 and "… y 3 más."
        foreach (FaltanteExistencia faltante in faltantes.Take(MaximoRenglonesAviso))
        {
            texto.AppendLine($"   • {Nombre(faltante.IdArticulo, faltante.Descripcion)}: hay {Num(faltante.Disponible)} y se requieren {Num(faltante.Requerido)}");
        }

        if (faltantes.Count > MaximoRenglonesAviso)
        {
            texto.AppendLine($"   … y {faltantes.Count - MaximoRenglonesAviso} más.");
        }

        texto.AppendLine();
        texto.Append(Caminos);
        return texto.ToString();
    }

    /// <summary>El mensaje de un solo artículo cuya salida se negó, con los caminos para seguir.</summary>
    public static string MensajeSalida(int idArticulo, string descripcion, decimal disponible, decimal requerido)
    {
        return "No hay existencia suficiente de «" + Nombre(idArticulo, descripcion) + "»: hay " + Num(disponible) +
            " y se requieren " + Num(requerido) + ". " + Caminos;
    }

    /// <summary>
    /// El aviso de los renglones que sí se asentaron y dejaron el artículo en negativo: la salida
    /// no se detuvo porque el consumo ya había ocurrido, y solo queda capturar la entrada.
    /// </summary>
    public static string AvisoAsentado(IReadOnlyList<NegativoAsentado> negativos, string queSeAsento)
    {
        if (negativos == null || negativos.Count == 0) return string.Empty;

        string contenido = string.IsNullOrWhiteSpace(queSeAsento) ? "Lo que se cobró" : queSeAsento.Trim();
        var texto = new StringBuilder();

        texto.AppendLine(negativos.Count == 1
            ? contenido + " sacó del almacén un artículo que el sistema no tenía, y quedó en negativo:"
            : $"{contenido} sacó del almacén {negativos.Count} artículos que el sistema no tenía, y quedaron en negativo:");
        texto.AppendLine();

        foreach (NegativoAsentado negativo in negativos.Take(MaximoRenglonesAviso))
        {
            texto.AppendLine($"   • {Nombre(negativo.IdArticulo, negativo.Descripcion)}: quedó en {Num(negativo.ExistenciaFinal)}");
        }

        if (negativos.Count > MaximoRenglonesAviso)
        {
            texto.AppendLine($"   … y {negativos.Count - MaximoRenglonesAviso} más.");
        }

        texto.AppendLine();
        texto.Append("No se detuvo porque el consumo ya había ocurrido. Capture la entrada de esa mercancía: " +
            "el sistema dice que hay menos de lo que de verdad había.");
        return texto.ToString();
    }

    /// <summary>
    /// Si los lotes cubrieron menos de lo requerido, sin contar diferencias de redondeo de
    /// media diezmilésima o menos.
    /// </summary>
    public static bool LoteNoCubre(decimal requerido, decimal cubierto)
    {
        // Shortfalls of 0.00005 or less are rounding noise from four-decimal quantities and are
        // not reported; negative coverage counts as zero.
        return requerido - (cubierto > 0m ? cubierto : 0m) > 0.00005m;
    }

    /// <summary>El aviso cuando parte de la salida se fue del almacén sin lote.</summary>
    public static string AvisoLoteNoCubre(int idArticulo, string descripcion, decimal requerido, decimal cubierto)
    {
        // Negative coverage is shown as zero so the uncovered part never exceeds the requirement.
        decimal cubiertoUtil = cubierto > 0m ? cubierto : 0m;

        return "«" + Nombre(idArticulo, descripcion) + "»: los lotes con existencia cubrieron " + Num(cubiertoUtil) +
            " de " + Num(requerido) + ", y " + Num(requerido - cubiertoUtil) + " salieron del almacén sin lote. " +
            "Registre la entrada de su lote o ajuste los lotes del artículo.";
    }

    private static string Nombre(int idArticulo, string descripcion) =>
        string.IsNullOrWhiteSpace(descripcion) ? "Artículo " + idArticulo : descripcion.Trim();

    private static string Num(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);
}

/// <summary>Un almacén con su existencia y lo que suman sus piezas.</summary>
public readonly struct ExistenciaAlmacen
{
    public ExistenciaAlmacen(int idAlmacen, string almacen, decimal existencia, decimal enPiezas, int piezas, bool almacenConocido)
    {
        IdAlmacen = idAlmacen;
        Almacen = almacen ?? string.Empty;
        Existencia = existencia;
        EnPiezas = enPiezas;
        Piezas = piezas;
        AlmacenConocido = almacenConocido;
    }

    /// <summary>Cero cuando el renglón no trae el almacén.</summary>
    public int IdAlmacen { get; }

    /// <summary>El nombre del almacén.</summary>
    public string Almacen { get; }

    /// <summary>Lo que el almacén tiene según su existencia.</summary>
    public decimal Existencia { get; }

    /// <summary>Lo que suman las piezas del almacén — el otro lado del cuadre.</summary>
    public decimal EnPiezas { get; }

    /// <summary>Cuántos renglones de piezas se contaron para el almacén.</summary>
    public int Piezas { get; }

    /// <summary>Falso cuando los renglones no traen el id del almacén.</summary>
    public bool AlmacenConocido { get; }

    /// <summary>La existencia menos lo que suman las piezas, redondeada.</summary>
    public decimal Diferencia => ExistenciasPorAlmacen.Redondear(Existencia - EnPiezas);

    /// <summary>
    /// Compares the rounded difference, so noise below four decimals still balances.
    /// </summary>
    public bool Cuadra => Diferencia == 0m;
}

/// <summary>La existencia y las piezas de un artículo, repartidas por almacén.</summary>
public sealed class RepartoExistencias
{
    public decimal Existencia => ExistenciasPorAlmacen.Redondear(Almacenes.Sum(a => a.Existencia));

    public decimal EnPiezas => ExistenciasPorAlmacen.Redondear(Almacenes.Sum(a => a.EnPiezas));

    public int Piezas => Almacenes.Sum(a => a.Piezas);

    public decimal Diferencia => ExistenciasPorAlmacen.Redondear(Existencia - EnPiezas);

    /// <summary>Cuántos almacenes no cuadran.</summary>
    public int AlmacenesDescuadrados => Almacenes.Count(a => !a.Cuadra);

    /// <summary>
    /// El total cuadra pero algún almacén no: las diferencias con signo de los almacenes se
    /// cancelan entre sí.
    /// </summary>
    public bool DescuadreEscondido => Diferencia == 0m && AlmacenesDescuadrados > 0;

    /// <summary>Hay mercancía de un almacén que el renglón no quiso nombrar.</summary>
    public bool HayAlmacenDesconocido => Almacenes.Any(a => !a.AlmacenConocido);

    public List<ExistenciaAlmacen> Almacenes { get; } = new();
}

/// <summary>
/// Reparte la existencia de un artículo y lo que suman sus piezas entre los almacenes, para
/// que cada uno se cuadre aparte.
/// </summary>
public static class ExistenciasPorAlmacen
{
    /// <summary>Decimales en que se comparan las existencias, igual que en las cantidades.</summary>
    public const int Decimales = 4;

    /// <summary>El nombre de los renglones de piezas que no traen almacén.</summary>
    public const string SinAlmacen = "(sin almacén)";

    public static decimal Redondear(decimal v) => Math.Round(v, Decimales, MidpointRounding.AwayFromZero);

    /// <summary>El renglón de la página de existencias del artículo: un almacén y su existencia.</summary>
    public readonly struct FilaExistencia
    {
        public FilaExistencia(int idAlmacen, decimal existencia)
        {
            IdAlmacen = idAlmacen;
            Existencia = existencia;
        }

        public int IdAlmacen { get; }
        public decimal Existencia { get; }
    }

    /// <summary>El renglón de la página de las piezas: el almacén y la cantidad.</summary>
    public readonly struct FilaPieza
    {
        public FilaPieza(int idAlmacen, string almacen, decimal cantidad)
        {
            IdAlmacen = idAlmacen;
            Almacen = almacen ?? string.Empty;
            Cantidad = cantidad;
        }

        public int IdAlmacen { get; }
        public string Almacen { get; }
        public decimal Cantidad { get; }
    }

    /// <param name="nombres">
    /// Los nombres que el llamador traiga ya resueltos, por id, para los almacenes que los
    /// renglones no nombran.
    /// </param>
    public static RepartoExistencias Repartir(
        IEnumerable<FilaExistencia> existencias,
        IEnumerable<FilaPieza> piezas,
        IReadOnlyDictionary<int, string> nombres = null)
    {
        var reparto = new RepartoExistencias();
        var porId = new Dictionary<int, Acumulado>();
        // Rows without an id are grouped by trimmed name, ignoring case, so "Central" and "
        // central " share a bucket.
        var porNombre = new Dictionary<string, Acumulado>(StringComparer.OrdinalIgnoreCase);
        var orden = new List<Acumulado>();

        Acumulado Bucket(int id, string nombre, bool conocido)
        {
            if (id > 0)
            {
                if (!porId.TryGetValue(id, out Acumulado encontrado))
                {
                    encontrado = new Acumulado(id, Nombre(id, nombre, nombres), true);
                    porId[id] = encontrado;
                    orden.Add(encontrado);
                }
                else if (encontrado.Nombre.Length == 0 && nombre.Length > 0)
                {
                    encontrado.Nombre = nombre;
                }

                return encontrado;
            }

            string limpio = (nombre ?? string.Empty).Trim();
            if (!porNombre.TryGetValue(limpio, out Acumulado sinId))
            {
                // An empty name makes a single "(sin almacén)" bucket for every row lacking both
                // id and name.
                sinId = new Acumulado(0, limpio.Length > 0 ? limpio : SinAlmacen, conocido);
                porNombre[limpio] = sinId;
                orden.Add(sinId);
            }

            return sinId;
        }

        foreach (FilaExistencia existencia in existencias ?? Array.Empty<FilaExistencia>())
        {
            // Stock rows carry no name, so a known id is named later from the piece rows or from
            // nombres.
            Bucket(existencia.IdAlmacen, string.Empty, existencia.IdAlmacen > 0).Existencia += existencia.Existencia;
        }

        foreach (FilaPieza pieza in piezas ?? Array.Empty<FilaPieza>())
        {
            Acumulado bucket = Bucket(pieza.IdAlmacen, pieza.Almacen, pieza.IdAlmacen > 0);
            // Negative or zero piece quantities are left out of the sum but still counted as rows.
            if (pieza.Cantidad > 0m) bucket.EnPiezas += pieza.Cantidad;
            bucket.Piezas++;
        }

        // Primero los almacenes conocidos; luego por nombre y por id.
        foreach (Acumulado x in orden.OrderBy(x => !x.Conocido ? 1 : 0).ThenBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.IdAlmacen))
        {
            reparto.Almacenes.Add(new ExistenciaAlmacen(
                x.IdAlmacen, x.Nombre, Redondear(x.Existencia), Redondear(x.EnPiezas), x.Piezas, x.Conocido));
        }

        return reparto;
    }

    private static string Nombre(int id, string nombre, IReadOnlyDictionary<int, string> nombres)
    {
        // A name on the row beats the caller's lookup, which beats the fallback "Almacén " plus
        // the id.
        if (!string.IsNullOrWhiteSpace(nombre)) return nombre.Trim();
        string conocido;
        if (nombres is not null && nombres.TryGetValue(id, out conocido) && !string.IsNullOrWhiteSpace(conocido)) return conocido.Trim();
        return "Almacén " + id;
    }

    private sealed class Acumulado
    {
        public Acumulado(int idAlmacen, string nombre, bool conocido)
        {
            IdAlmacen = idAlmacen;
            Nombre = nombre ?? string.Empty;
            Conocido = conocido;
        }

        public int IdAlmacen { get; }
        public string Nombre { get; set; }
        public bool Conocido { get; }
        public decimal Existencia { get; set; }
        public decimal EnPiezas { get; set; }
        public int Piezas { get; set; }
    }
}
