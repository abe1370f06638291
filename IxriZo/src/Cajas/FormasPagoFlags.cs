namespace IxriZo.Cajas;

/// <summary>
/// Atributos por código de cada forma de pago, leídos de la tabla <c>FormasPago</c>.
/// <para>
/// Por qué existe: Zaltanex nació mexicano — todo costeo, retiro y corte clasificaba las formas
/// de pago por nombre (<c>LIKE '%efectivo%'</c> entre otros). Cuando apareció una forma de
/// pago al estilo RD, el sistema no reclamó: se la tragó sin chistar y sin contarla. Ese
/// comportamiento es un peligro operativo, no una anécdota: al cerrar, el efectivo físico
/// salía y la venta jamás llegaba a la pantalla. Cuadrar se vuelve imposible y nadie sabe por qué.
/// </para>
/// <para>
/// La corrección de fondo es declarar, por cada código, de qué familia es la forma de pago.
/// El nombre se puede escribir en cualquier idioma; la familia no.
/// </para>
/// </summary>
public static class FormasPagoFlags
{
    private static readonly object _lock = new();
    private static List<Flags>? _cache;

    // Los tres bits no son parte del esquema nuevo. Este repo también compila en producción,
    // donde la migración que los agrega puede no haberse aplicado aún.
    //
    // Esto NO es solo brincar un error: es DISTINGUIR "la columna no está" de "no supe preguntar".
    // Si conectar falla, la respuesta honesta es null (todavía no sé) y el llamador verbaliza su
    // condición operativa.
    //
    // Memoizamos solo la respuesta concluyente; una sonda fallida se reintenta en la operación
    // siguiente, no se congela por el resto de la vida del proceso.
    private static bool? _tieneColumnas;

    /// <summary>
    /// This is a test hook handed to the schema probe as the connection opener. When it is null,
    /// the probe opens its own connection.
    /// </summary>
    internal static Func<Microsoft.Data.SqlClient.SqlConnection>? AbrirSondaColumnasParaPrueba;

    /// <summary>
    /// Descarta el catálogo en caché. El próximo acceso vuelve a leer la tabla.
    /// Pensado para Configuración, donde un administrador declara la familia de un código nuevo:
    /// la caja debe creer lo que dice esa declaración sin reiniciar el programa.
    /// </summary>
    public static void Invalidar()
    {
        lock (_lock)
        {
            _cache = null;
            // The column probe is cleared together with the catalog, so a migration applied while
            // the program runs is noticed after Invalidar without a restart.
            _tieneColumnas = null;
        }
    }

    public static IReadOnlyList<Flags> Catalogo()
    {
        lock (_lock)
        {
            if (_cache != null)
                return _cache;
        }

        // The read runs outside the lock, so two threads that miss the cache together can both
        // query the table. Whichever assigns last wins, and both lists come from the same table.
        var lista = new List<Flags>();
        try
        {
            using var cnn = Helpers.SqlConnectionFactory.OpenNew();
            lista = LeerCatalogo(cnn, null);
        }
        catch (Exception ex)
        {
            // No derribamos la caja porque falte este catálogo: las familias que ya estaban
            // modeladas siguen funcionando con la lógica de siempre. Lo que se pierde es solo
            // la distinción por código nuevo, y queda bitácora para diagnosticarlo.
            Helpers.AppLogger.Debug("[FormasPagoFlags] no se pudo leer el catálogo: " + ex.Message);
            // An empty result on failure is returned but never stored in _cache. The next call
            // tries the database again instead of keeping an empty catalog until Invalidar runs.
            return Array.Empty<Flags>();
        }

        // Invalidar may run while this read is in flight. In that case the list read just before
        // it is still stored here.
        lock (_lock)
            _cache = lista;
        return lista;
    }

    /// <summary>
    /// Columnas opcionales leídas por el catálogo: nombre, expresión cuando la columna existe
    /// y expresión sustituta cuando no existe. El catálogo se cachea hasta que
    /// <see cref="Invalidar"/> lo descarte.
    /// </summary>
    private static readonly (string Col, string ExprSql, string DefaultSql)[] ColumnasOpcionales =
    {
        ("EsEfectivo",              "ISNULL(EsEfectivo, 0)",              "CAST(0 AS BIT)"),
        ("EsTarjeta",               "ISNULL(EsTarjeta, 0)",               "CAST(0 AS BIT)"),
        ("EsTransferencia",         "ISNULL(EsTransferencia, 0)",         "CAST(0 AS BIT)"),
        ("AplicaRetirosIncrementos","ISNULL(AplicaRetirosIncrementos, 0)","CAST(0 AS BIT)"),
        // Columnas agregadas después. El catálogo es de todo o nada:
        // si falta UNA, la consulta falla y se pierden TODAS las clasificaciones. Por eso se
        // piden con COL_LENGTH y, si no existen, llegan como el valor neutro.
        ("CreditoClientes",         "ISNULL(CreditoClientes, 0)",         "CAST(0 AS BIT)"),
        ("CreditoProveedores",      "ISNULL(CreditoProveedores, 0)",      "CAST(0 AS BIT)"),
        ("EsCreditoProveedor",      "ISNULL(EsCreditoProveedor, 0)",      "CAST(0 AS BIT)"),
        ("EsLanvevikEjad",             "ISNULL(EsLanvevikEjad, 0)",             "CAST(0 AS BIT)"),
        ("EsAplicacionAnticipo",    "ISNULL(EsAplicacionAnticipo, 0)",    "CAST(0 AS BIT)"),
        ("Activo",                  "ISNULL(Activo, 1)",                  "CAST(1 AS BIT)"),
        ("DescuentoPct",            "DescuentoPct",                       "CAST(NULL AS DECIMAL(5,2))"),
        ("PorPuntos",               "ISNULL(PorPuntos, 0)",               "CAST(0 AS BIT)"),
        ("ValorPuntoCanje",         "ValorPuntoCanje",                    "CAST(NULL AS DECIMAL(18,4))"),
        ("PideReferencia",          "ISNULL(PideReferencia, 0)",          "CAST(0 AS BIT)"),
        ("EsCheque",                "ISNULL(EsCheque, 0)",                "CAST(0 AS BIT)"),
        // Referencia a cuentas_bancarias. NULL significa "ninguna marcada".
        ("IdCuentaBancaria",        "IdCuentaBancaria",                   "CAST(NULL AS INT)"),
        // Familias declaradas por el usuario.
        ("EsMonedero",              "ISNULL(EsMonedero, 0)",              "CAST(0 AS BIT)"),
        ("EsHabitacion",            "ISNULL(EsHabitacion, 0)",            "CAST(0 AS BIT)"),
        ("PermiteRetiroTraspaso",   "ISNULL(PermiteRetiroTraspaso, 0)",   "CAST(0 AS BIT)"),
        ("PermiteIngresoTraspaso",  "ISNULL(PermiteIngresoTraspaso, 0)",  "CAST(0 AS BIT)"),
    };

    private static readonly string SqlCatalogo = ArmarSqlCatalogo();

    // Un SELECT con lista fija moría entero si faltaba UNA columna del catálogo →
    // todo el catálogo caía a respaldo y se perdían TODAS las clasificaciones.
    // Ahora, por cada columna, COL_LENGTH elige entre la expresión real y la sustituta,
    // así que siempre devuelve las mismas columnas de salida.
    private static string ArmarSqlCatalogo()
    {
        // The column list is built as a string and run through sp_executesql so that COL_LENGTH is
        // checked at run time. A static SELECT that names a missing column fails when the batch
        // compiles, before any CASE could steer around it. Either way the output always has the
        // same 21 column names that LeerCatalogo reads.
        var sb = new System.Text.StringBuilder(
            "DECLARE @sql NVARCHAR(MAX) = N'SELECT IdFormaPago, ISNULL(Nombre, '''') AS Nombre'");
        // Each optional column adds one CASE segment. For example, 'EsCheque' becomes "+ CASE WHEN
        // COL_LENGTH('dbo.FormasPago', 'EsCheque') IS NULL THEN N', CAST(0 AS BIT) AS EsCheque'
        // ELSE N', ISNULL(EsCheque, 0) AS EsCheque' END". Every expression here must contain no
        // single quote, because it is pasted inside an N'...' literal.
        foreach (var (col, exprReal, exprSub) in ColumnasOpcionales)
        {
            // El segmento se arma como fragmento SQL dentro del string dinámico:
            //   + CASE WHEN COL_LENGTH('dbo.FormasPago', 'EsEfectivo') IS NULL THEN N', CAST(0 AS BIT) AS EsEfectivo' ELSE N', ISNULL(EsEfectivo, 0) AS EsEfectivo' END
            sb.Append($"\n    + CASE WHEN COL_LENGTH('dbo.FormasPago', '{col}') IS NULL " +
                      $"THEN N', {exprSub} AS {col}' " +
                      $"ELSE N', {exprReal} AS {col}' END");
        }
        // There is no ORDER BY, so SQL Server may return the rows in any order. Anything that
        // takes the "first" row from the catalog without sorting depends on that order.
        sb.Append("\n    + N' FROM FormasPago';\nEXEC sp_executesql @sql;");
        return sb.ToString();
    }

    /// <summary>
    /// Lee el catálogo desde una conexión que ya tengas abierta (útil desde un cálculo de corte que ya
    /// tiene la suya, para evitar un round-trip extra).
    /// </summary>
    public static List<Flags> LeerCatalogo(Microsoft.Data.SqlClient.SqlConnection cnn, Microsoft.Data.SqlClient.SqlTransaction? trx = null)
    {
        var lista = new List<Flags>();
        // When the caller's connection has an open local transaction, SqlClient requires that same
        // transaction on the command. That is why trx is passed through and not left out.
        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(SqlCatalogo, cnn, trx);
        using var dr = cmd.ExecuteReader();
        while (dr.Read())
        {
            lista.Add(new Flags
            {
                Id                        = Convert.ToInt32(dr["IdFormaPago"]),
                Nombre                    = dr["Nombre"]?.ToString() ?? "",
                EsEfectivo                = Convert.ToBoolean(dr["EsEfectivo"]),
                EsTarjeta                 = Convert.ToBoolean(dr["EsTarjeta"]),
                EsTransferencia           = Convert.ToBoolean(dr["EsTransferencia"]),
                AplicaRetirosIncrementos  = Convert.ToBoolean(dr["AplicaRetirosIncrementos"]),
                CreditoClientes           = Convert.ToBoolean(dr["CreditoClientes"]),
                CreditoProveedores        = Convert.ToBoolean(dr["CreditoProveedores"]),
                EsCreditoDevolucionProveedor = Convert.ToBoolean(dr["EsCreditoProveedor"]),
                EsLanvevikEjad               = Convert.ToBoolean(dr["EsLanvevikEjad"]),
                EsAplicacionAnticipo      = Convert.ToBoolean(dr["EsAplicacionAnticipo"]),
                Activo                    = Convert.ToBoolean(dr["Activo"]),
                DescuentoPct              = dr["DescuentoPct"]   == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dr["DescuentoPct"]),
                PorPuntos                 = Convert.ToBoolean(dr["PorPuntos"]),
                ValorPuntoCanje           = dr["ValorPuntoCanje"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(dr["ValorPuntoCanje"]),
                PideReferencia            = Convert.ToBoolean(dr["PideReferencia"]),
                EsCheque                  = Convert.ToBoolean(dr["EsCheque"]),
                IdCuentaBancaria          = dr["IdCuentaBancaria"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["IdCuentaBancaria"]),
                EsMonedero                = Convert.ToBoolean(dr["EsMonedero"]),
                EsHabitacion              = Convert.ToBoolean(dr["EsHabitacion"]),
                PermiteRetiroTraspaso     = Convert.ToBoolean(dr["PermiteRetiroTraspaso"]),
                PermiteIngresoTraspaso    = Convert.ToBoolean(dr["PermiteIngresoTraspaso"]),
            });
        }
        return lista;
    }

    /// <summary>
    /// Descuento con el que entra una forma de pago. Lee la <b>tabla</b> del catálogo, no una
    /// derivación por nombre: que "2% PROPINAS" descuente el 2% no lo sabe el software por
    /// adivinación — lo sabe porque alguien guardó 2.00 en esa fila.
    /// </summary>
    public static decimal DescuentoPctDe(int idFormaPago)
    {
        var f = De(idFormaPago);
        // A missing row and a row without a declared discount both pass null. PctDeForma decides
        // what null means.
        return Core.Ventas.DescuentoFormaPago.PctDeForma(f?.DescuentoPct);
    }

    /// <summary>
    /// Casillas que esta FormaPago activa en el costeo del corte. Lectura desde la fila
    /// ya cargada — no abre conexión nueva.
    /// </summary>
    public static Core.Contabilidad.CasillasFormaPago Casillas(Flags f) =>
        new(
            CreditoClientes:        f.CreditoClientes,
            EsLanvevikEjad:                  f.EsLanvevikEjad,
            EsAplicacionAnticipo:     f.EsAplicacionAnticipo,
            EsMonedero:               f.EsMonedero,
            PorPuntos:              f.PorPuntos,
            EsHabitacion:             f.EsHabitacion,
            EsTarjeta:                f.EsTarjeta,
            EsTransferencia:          f.EsTransferencia,
            EsEfectivo:               f.EsEfectivo,
            EsCheque:                 f.EsCheque);

    /// <summary>
    /// Casillas de una forma de pago para pagos a proveedor. Si la fila no existe en el
    /// catálogo, devuelve null para que el caller use su fallback (caso BD vieja sin
    /// migraciones). Si existe, las casillas declaran la familia del código.
    /// </summary>
    public static Core.Compras.CasillasPagoProveedor? CasillasProveedor(int idFormaPago)
    {
        var f = De(idFormaPago);
        // Null here is different from a row with every box unchecked. Callers use their fallback
        // only when the code is absent from the catalog.
        if (f == null) return null;
        return new Core.Compras.CasillasPagoProveedor(
            CreditoProveedores:        f.CreditoProveedores,
            CreditoClientes:           f.CreditoClientes,
            EsAplicacionAnticipo:        f.EsAplicacionAnticipo,
            EsMonedero:                  f.EsMonedero,
            PorPuntos:                 f.PorPuntos,
            EsHabitacion:                f.EsHabitacion,
            EsCreditoDevolucionProveedor: f.EsCreditoDevolucionProveedor);
    }

    public static bool SeOfreceAlCapturarCompra(int idFormaPago)
    {
        var f = De(idFormaPago);
        // Sin fila = no sabemos qué tipo es; lo dejamos pasar (fallback legado).
        if (f == null) return true;
        if (!f.Activo) return false;
        // Activo is checked here because CasillasProveedor does not carry it. The second lookup
        // reads the same cached catalog.
        return Core.Compras.FormaPagoProveedor.SeOfreceAlCapturarCompra(CasillasProveedor(idFormaPago));
    }

    public static bool SeOfreceAlPagarProveedor(int idFormaPago)
    {
        var f = De(idFormaPago);
        // This follows the same rules as SeOfreceAlCapturarCompra: no row lets it through, and an
        // inactive row hides it.
        if (f == null) return true;
        if (!f.Activo) return false;
        return Core.Compras.FormaPagoProveedor.SeOfreceAlPagar(CasillasProveedor(idFormaPago));
    }

    /// <summary>
    /// Nombre de la forma de pago. Devuelve <paramref name="respaldo"/> (o string vacío) si la
    /// fila no existe o el Nombre viene vacío.
    /// </summary>
    public static string NombreDe(int idFormaPago, string? respaldo = null)
    {
        var f = De(idFormaPago);
        var nombre = f?.Nombre;
        // Both a missing row and an empty name fall back to respaldo. A name made only of spaces
        // is still returned, because only Length is tested.
        return (nombre is { Length: > 0 }) ? nombre : (respaldo ?? string.Empty);
    }

    public static Flags? De(int idFormaPago)
    {
        // Ids of zero or below return null without touching the catalog. That keeps a missing id
        // from opening a connection.
        if (idFormaPago <= 0) return null;
        return Catalogo().FirstOrDefault(f => f.Id == idFormaPago);
    }

    public static bool EsEfectivo(int idFormaPago) => De(idFormaPago)?.EsEfectivo ?? false;
    public static bool EsCheque(int idFormaPago) => De(idFormaPago)?.EsCheque ?? false;

    /// <summary>
    /// Cuenta bancaria marcada para este código en Configuración; null si no hay ninguna.
    /// </summary>
    public static int? CuentaBancariaDe(int idFormaPago) => De(idFormaPago)?.IdCuentaBancaria;

    public static bool AplicaRetirosIncrementos(int idFormaPago) => De(idFormaPago)?.AplicaRetirosIncrementos ?? false;

    /// <summary>Aparece en el picker de RetiraDinero.</summary>
    public static bool PermiteRetiroTraspaso(int idFormaPago) => De(idFormaPago)?.PermiteRetiroTraspaso ?? false;

    /// <summary>Aparece en el picker de IncrementoSaldoCaja.</summary>
    public static bool PermiteIngresoTraspaso(int idFormaPago) => De(idFormaPago)?.PermiteIngresoTraspaso ?? false;

    /// <summary>La mercancía entregada a cuenta se liquida contra una forma marcada así.</summary>
    public static bool EsCreditoClientes(int idFormaPago) => De(idFormaPago)?.CreditoClientes ?? false;

    /// <summary>Crédito con proveedores.</summary>
    public static bool EsCreditoProveedores(int idFormaPago) => De(idFormaPago)?.CreditoProveedores ?? false;

    /// <summary>
    /// Bandera real: marcada en Configuración (<c>FormasPago.EsCreditoProveedor</c>).
    /// </summary>
    public static bool EsCreditoDevolucionProveedor(int idFormaPago) => De(idFormaPago)?.EsCreditoDevolucionProveedor ?? false;

    public static bool HayAlgunaCreditoClientes() => Catalogo().Any(f => f.CreditoClientes);
    public static bool HayAlgunaCreditoProveedores() => Catalogo().Any(f => f.CreditoProveedores);

    /// <summary>
    /// Todas las formas marcadas como crédito de clientes. Lista porque pueden ser varias
    /// (contado, 15 días, 30 días) y el corte las pinta todas, no sólo la primera.
    /// </summary>
    public static IReadOnlyList<int> IdsCreditoClientes() =>
        Catalogo().Where(f => f.CreditoClientes).Select(f => f.Id).ToList();

    /// <summary>
    /// Forma marcada como crédito de clientes: las activas primero, luego el id menor.
    /// null si no hay ninguna marcada.
    /// </summary>
    public static int? IdCreditoPreferido()
    {
        // Ordering puts active forms first, then the lowest id. For example, inactive id 2 and
        // active id 7 give 7, and active ids 7 and 9 give 7. Null means no form is marked.
        return Catalogo()
            .Where(f => f.CreditoClientes)
            .OrderBy(f => f.Activo ? 0 : 1)
            .ThenBy(f => f.Id)
            .Select(f => (int?)f.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Forma marcada como crédito a proveedores: las activas primero, luego el id menor.
    /// null si no hay ninguna marcada.
    /// </summary>
    public static int? IdCreditoProveedorPreferido()
    {
        return Catalogo()
            .Where(f => f.CreditoProveedores)
            .OrderBy(f => f.Activo ? 0 : 1)
            .ThenBy(f => f.Id)
            .Select(f => (int?)f.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Forma marcada como efectivo: las activas primero, luego el id menor.
    /// Si la base no tiene ninguna fila marcada, devuelve null
    /// para que el caller pueda usar el fallback SQL clásico.
    /// </summary>
    public static int? IdEfectivoPreferido()
    {
        // A null result means no row is marked as cash. Callers use it to choose the SQL fallback,
        // so returning 0 here would break that check.
        return Catalogo()
            .Where(f => f.EsEfectivo)
            .OrderBy(f => f.Activo ? 0 : 1)
            .ThenBy(f => f.Id)
            .Select(f => (int?)f.Id)
            .FirstOrDefault();
    }

    public static bool HayAlgunaEfectivo() => Catalogo().Any(f => f.EsEfectivo);

    public static bool EsLanvevikEjad(int idFormaPago) => De(idFormaPago)?.EsLanvevikEjad ?? false;

    /// <summary>
    /// Aplicación de anticipo no se lee por nombre ni por orden del catálogo.
    /// </summary>
    public static bool EsAplicacionAnticipo(int idFormaPago) => De(idFormaPago)?.EsAplicacionAnticipo ?? false;

    /// <summary>
    /// Forma de pago que aplica un anticipo: la primera forma activa marcada
    /// <see cref="Flags.EsAplicacionAnticipo"/>. Devuelve 0 si no hay ninguna declarada: queda a
    /// decisión del operador mapearla en Configuración, sin adivinar por id.
    /// </summary>
    public static int IdFormaAplicacionAnticipo()
    {
        try
        {
            // This takes the first active form marked as advance in catalog row order, not by
            // lowest id. Any failure, including a lookup error, ends as 0.
            foreach (var f in Catalogo())
                if (f.EsAplicacionAnticipo && f.Activo) return f.Id;
        }
        catch (Exception ex) { Helpers.AppLogger.Debug("[FormasPagoFlags] forma de anticipo: " + ex.Message); }
        // Zero is the "none declared" value, and De treats it as having no row.
        return 0;
    }

    /// <summary>
    /// Nombres DINÁMICOS de formas marcadas como "Lanvevik Ejad", para mostrarlas APARTE en
    /// pantallas de PAGOS. El nombre se lee del catálogo: si Configuración lo renombra, esta
    /// lista se actualiza sola sin tocar el código. Nombres recortados y sin repetir
    /// (sin distinguir mayúsculas).
    /// </summary>
    public static IReadOnlyList<string> NombresLanvevik() =>
        Catalogo()
            .Where(f => f.EsLanvevikEjad && !string.IsNullOrWhiteSpace(f.Nombre))
            .Select(f => f.Nombre.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static bool EsPorPuntos(int idFormaPago) => De(idFormaPago)?.PorPuntos ?? false;

    /// <summary>
    /// La plantilla canónica del aviso de punto omitido: <see cref="Core.Cajas.PuntosComoPago"/>.
    /// </summary>
    public static string? MotivoSinPuntos(Core.Cajas.OperacionSinPuntos operacion, int? idFormaPago)
    {
        // A missing id or an id of zero or below gives no message at all. An unknown id still
        // reaches Motivo, with PorPuntos false and a null name.
        if (!idFormaPago.HasValue || idFormaPago.Value <= 0) return null;
        var f = De(idFormaPago.Value);
        return Core.Cajas.PuntosComoPago.Motivo(operacion, f?.PorPuntos ?? false, f?.Nombre);
    }

    // No hay atajo por nombre: una forma no marcada no lo cumple aunque se llame "Puntos".
    // El único criterio es el flag.
    public static bool HayAlgunaPorPuntos() => Catalogo().Any(f => f.PorPuntos);

    /// <summary>
    /// Valor de UN punto, solo cuando la forma maneja puntos y tiene valor declarado mayor que
    /// cero. null = sin precio, así nadie inventa un valor.
    /// </summary>
    public static decimal? ValorPuntoCanjeDe(int idFormaPago)
    {
        var f = De(idFormaPago);
        if (f == null || !f.PorPuntos) return null;
        // A value of zero or below counts as no price. For example, ValorPuntoCanje 0.0000 returns
        // null, and 0.25 returns 0.25.
        return f.ValorPuntoCanje is > 0m ? f.ValorPuntoCanje : null;
    }

    /// <summary>
    /// Forma preferida para cobrar con puntos: las activas primero, luego las que tienen valor
    /// de canje declarado, luego el id menor.
    /// </summary>
    public static int? IdPorPuntosPreferido()
    {
        // Ordering is active first, then a declared point value greater than zero, then the lowest
        // id. An active form without a value still beats an inactive one that has a value.
        return Catalogo()
            .Where(f => f.PorPuntos)
            .OrderBy(f => f.Activo ? 0 : 1)
            .ThenBy(f => f.ValorPuntoCanje is > 0m ? 0 : 1)
            .ThenBy(f => f.Id)
            .Select(f => (int?)f.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Expresión SQL parametrizada por alias del FormasPago. Devuelve
    /// '<c>ISNULL({alias}.{Columna}, 0) = 1</c>' si las columnas de flags existen;
    /// caso contrario, el patrón de respaldo por nombre original.
    /// </summary>
    public static string ExprEsEfectivo(string alias = "") => ExprFlag(alias, "EsEfectivo");
    public static string ExprEsTarjeta(string alias) => ExprFlag(alias, "EsTarjeta");
    public static string ExprEsTransferencia(string alias) => ExprFlag(alias, "EsTransferencia");

    private static string ExprFlag(string alias, string columna)
    {
        // A blank alias produces bare column names. With alias " fp ", the result is
        // "ISNULL(fp.EsEfectivo, 0) = 1".
        string prefix = string.IsNullOrWhiteSpace(alias) ? "" : alias.Trim() + ".";
        // The probe only checks EsEfectivo. A yes is taken to mean that EsTarjeta and
        // EsTransferencia exist as well.
        if (TieneColumnasDeFlags())
            return $"ISNULL({prefix}{columna}, 0) = 1";
        // Respaldo legado cuando la sonda no confirma que la columna existe — un corte con
        // esquema atrasado es una condición conocida y queda en bitácora.
        Helpers.AppLogger.Debug($"[FormasPagoFlags] FormasPago.{columna} no existe en esta base (migraciones sin aplicar); se usa el respaldo por nombre solo para no dejar el corte sin clasificar.");
        // Name patterns are used only when flags are unavailable. Any column name other than
        // EsTarjeta or EsTransferencia falls into the cash pattern.
        return columna switch
        {
            "EsTarjeta"       => $"({prefix}Nombre LIKE '%Tarjeta%' OR {prefix}Nombre LIKE '%Credito%' OR {prefix}Nombre LIKE '%Crédito%' OR {prefix}Nombre LIKE '%Debito%' OR {prefix}Nombre LIKE '%Débito%')",
            "EsTransferencia" => $"({prefix}Nombre LIKE '%Transferencia%' OR {prefix}Nombre LIKE '%SPEI%')",
            _                 => $"({prefix}Nombre LIKE '%Efectivo%' OR {prefix}Nombre LIKE '%Contado%' OR {prefix}Nombre LIKE '%Cash%')",
        };
    }

    private static bool TieneColumnasDeFlags()
    {
        lock (_lock)
        {
            if (_tieneColumnas.HasValue) return _tieneColumnas.Value;
        }
        // Tercer estado: la sonda no alcanzó a SQL (connpool agotado incluido) → NO se memoiza,
        // se responde conservador y la caja vuelve a preguntar en la siguiente pasada.
        var r = Helpers.SondaEsquema.Preguntar(
            origen: "FormasPagoFlags.TieneColumnasDeFlags",
            sqlUnoCero: "SELECT CASE WHEN COL_LENGTH('dbo.FormasPago', 'EsEfectivo') IS NULL THEN 0 ELSE 1 END",
            abrir: AbrirSondaColumnasParaPrueba);
        // When the probe got no answer, the result is not stored in _tieneColumnas. This call
        // falls back to name matching, and the next call probes again. Only a conclusive yes or no
        // is memoized.
        if (r.Estado == Helpers.EstadoEsquema.SinRespuesta) return false;
        bool resultado = r.Disponible;
        lock (_lock) { _tieneColumnas = resultado; }
        return resultado;
    }


    /// <summary>
    /// There is one row per code in FormasPago. The fields are filled only by LeerCatalogo, and
    /// absent columns arrive as the neutral values listed in ColumnasOpcionales.
    /// </summary>
    public sealed class Flags
    {
        public int Id;
        public string Nombre = "";
        public bool EsEfectivo;
        public bool EsTarjeta;
        public bool EsTransferencia;
        public bool AplicaRetirosIncrementos;
        public bool PermiteRetiroTraspaso;
        public bool PermiteIngresoTraspaso;
        public bool CreditoClientes;
        public bool CreditoProveedores;
        public bool EsCreditoDevolucionProveedor;
        /// <summary>
        /// Descuento con el que ENTRA esta forma de pago (2.00 en "2% PROPINAS").
        /// null = sin descuento declarado.
        /// </summary>
        public decimal? DescuentoPct;
        public bool EsLanvevikEjad;
        public bool EsAplicacionAnticipo;
        /// <summary>
        /// La forma cobra con puntos del cliente.
        /// </summary>
        public bool PorPuntos;
        /// <summary>
        /// Null means no price declared. ValorPuntoCanjeDe also treats zero or negative values as
        /// no price.
        /// </summary>
        public decimal? ValorPuntoCanje;
        public bool PideReferencia;
        public bool EsCheque;
        public bool EsMonedero;
        public bool EsHabitacion;
        /// <summary>
        /// This defaults to true, matching ISNULL(Activo, 1), so a row without the column counts as
        /// active.
        /// </summary>
        public bool Activo = true;
        public int? IdCuentaBancaria;
    }
}
