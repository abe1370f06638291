namespace IxriZo.Core.Security;

/// <summary>
/// El catálogo de lo que el administrador del piso decide a mano, y la aritmética de <i>conceder a la persona</i>.
/// Un mesero no es un carácter: el gerente le concede cancelar un platillo, aplicar cortesía, mover una partida,
/// sin cambiarle el rol; y a la vez le <i>niega</i> lo que su rol ya le daba.
///
/// <para><b>El catálogo es curado.</b> Son las funciones que un <i>mesero</i> de verdad podría necesitar, agrupadas
/// en palabras suyas. Las demás no se pierden — no son del piso, y eso se dice — pero no se le ofrecen a quien no
/// las va a usar.</para>
///
/// <para>La escritura es borrar y reinsertar las excepciones de las funciones del catálogo.</para>
/// </summary>
public static class PermisosMesero
{
    /// <summary>
    /// El encabezado de cada grupo de <see cref="DelPiso"/>.
    /// </summary>
    public const string GrupoCuenta = "La cuenta";
    /// <inheritdoc cref="GrupoCuenta"/>
    public const string GrupoPartidas = "Las partidas";
    /// <inheritdoc cref="GrupoCuenta"/>
    public const string GrupoDinero = "Dinero: rebajas y precio";
    /// <inheritdoc cref="GrupoCuenta"/>
    public const string GrupoMesas = "Mesas y meseros";
    /// <inheritdoc cref="GrupoCuenta"/>
    public const string GrupoConsulta = "Consultas y tableros";

    /// <summary>
    /// El prefijo de las claves de función del restaurante.
    /// </summary>
    public const string Prefijo = "FUNC_REST_";

    /// <summary>
    /// Las funciones que un mesero de piso puede necesitar, en el orden en que conviene mostrarlas.
    ///
    /// <para><b>Lo que no entró es deliberado</b>, y <see cref="FueraDelPiso"/> lo dice con su porqué.</para>
    /// </summary>
    public static readonly IReadOnlyList<Funcion> DelPiso =
    [
        new($"{Prefijo}COMANDA", GrupoCuenta),
        new($"{Prefijo}ABRIR_MESA", GrupoCuenta),
        new($"{Prefijo}ORDENAR", GrupoCuenta),
        new($"{Prefijo}SURTIR", GrupoCuenta),
        new($"{Prefijo}CERRAR_MESA", GrupoCuenta),
        new($"{Prefijo}PROPINA", GrupoCuenta),
        new($"{Prefijo}REIMPRIMIR", GrupoCuenta),
        new($"{Prefijo}CANCELAR_COMANDA", GrupoCuenta),
        new($"{Prefijo}REABRIR_COMANDA", GrupoCuenta),
        new($"{Prefijo}ORDENES_PLATAFORMA", GrupoCuenta),

        new($"{Prefijo}EDITAR_LINEA", GrupoPartidas),
        new($"{Prefijo}ELIMINAR_LINEA", GrupoPartidas),
        new($"{Prefijo}CANCELAR_LINEA", GrupoPartidas),
        new($"{Prefijo}DEVOLVER_PLATILLO", GrupoPartidas),
        new($"{Prefijo}CORREGIR_ENVIADA", GrupoPartidas),
        new($"{Prefijo}DIVIDIR_PLATILLO", GrupoPartidas),
        new($"{Prefijo}MOVER_PARTIDA", GrupoPartidas),

        new($"{Prefijo}CORTESIA", GrupoDinero),
        new($"{Prefijo}DESCUENTO_CUENTA", GrupoDinero),

        new($"{Prefijo}JUNTAR_CUENTA", GrupoMesas),
        new($"{Prefijo}DIVIDIR_CUENTA", GrupoMesas),
        new($"{Prefijo}TRANSFERIR_MESA", GrupoMesas),
        new($"{Prefijo}CAMBIAR_MESERO", GrupoMesas),
        new($"{Prefijo}SUPERVISOR_MESA", GrupoMesas),

        new($"{Prefijo}DISPONIBILIDAD", GrupoConsulta),
        new($"{Prefijo}KDS", GrupoConsulta),
        new($"{Prefijo}RESERVAS", GrupoConsulta),
    ];

    /// <summary>
    /// Las que el catálogo <b>no</b> ofrece, con el porqué — que es también lo que la pantalla le tiene que decir al
    /// administrador cuando una ya concedida a alguien no aparece.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FueraDelPiso =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [$"{Prefijo}MESEROS"] = "catálogo de meseros: quien lo administra no es quien atiende mesas",
            [$"{Prefijo}KITS"] = "catálogo de kits y paquetes: es la carta, no el servicio",
            [$"{Prefijo}MODIFICADORES"] = "catálogo de modificadores: es la carta, no el servicio",
            [$"{Prefijo}MOTIVOS_AJUSTE"] = "catálogo de motivos de cortesía: define las razones, no las aplica",
            [$"{Prefijo}PUNTOS_IMPRESION"] = "configuración de a dónde sale cada comanda",
            [$"{Prefijo}MESAS"] = "catálogo de mesas y editor del mapa: configuración del salón",
            [$"{Prefijo}PRECIOS_MESA"] = "asignar listas de precio a las mesas: política de precios, no servicio",
            [$"{Prefijo}PLATAFORMAS"] = "catálogo de plataformas de delivery",
            [$"{Prefijo}DOMICILIO"] = "catálogo de repartidores y zonas de envío",
            [$"{Prefijo}COMISIONES"] = "tarifas de comisión: quien las cobra no puede ser quien las fija",
            [$"{Prefijo}REPARTO_PROPINAS"] = "reparto de propinas entre el staff: lo hace quien cierra la caja",
            [$"{Prefijo}AJUSTE_PROPINAS"] = "ajuste de un reparto ya hecho: corrige dinero ya entregado al staff",
            [$"{Prefijo}MONEDERO_ADMIN"] = "alta, recarga y ajuste de monederos: dinero del negocio, no del servicio",
            [$"{Prefijo}HABITACIONES"] = "check-in y check-out de habitaciones: recepción, no piso",
            [$"{Prefijo}REPORTES"] = "reportes del módulo: supervisión sobre los meseros, no una función de ellos",
            [$"{Prefijo}REPORTE_ACCIONES"] = "reporte de eliminados, cancelados y devueltos: supervisión sobre el piso",
            [$"{Prefijo}MERMA"] = "reporte de merma de insumos: supervisión de cocina",
        };

    /// <summary>
    /// <c>true</c> cuando la clave es del catálogo curado, sin importar mayúsculas ni blancos alrededor.
    /// <para>El <see cref="string.Trim"/> no es cosmético: una llave rellenada con blancos quedaría fuera y
    /// ocultaría lo ya concedido.</para>
    /// </summary>
    public static bool EsDelPiso(string? clave) =>
        !string.IsNullOrWhiteSpace(clave)
        && DelPiso.Any(f => string.Equals(f.Clave, clave.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Una función del catálogo curado.
    /// </summary>
    public sealed record Funcion(string Clave, string Grupo);

    /// <summary>
    /// El nivel <b>Efectivo</b> de una función: la excepción de la persona si la hay y, si no, lo que le da su rol.
    /// </summary>
    public static bool Efectivo(bool porRol, bool? explicito) => explicito ?? porRol;

    /// <summary>
    /// Lo que el administrador dice de una función. Hace falta esta tercera opción además de conceder y quitar:
    /// <i>no decir nada</i> es la única que <b>no escribe</b>, y una persona a la que solo le dan por rol no debe
    /// acabar con una fila de excepción por haber abierto y cerrado la pantalla.
    /// </summary>
    public enum Ajuste
    {
        /// <summary>No decir nada. Es la que no escribe.</summary>
        Ninguno,
        /// <summary>Concederlo a esta persona.</summary>
        Conceder,
        /// <summary>Negárselo, aunque su rol se lo dé.</summary>
        Denegar,
    }

    /// <summary>
    /// El ajuste que sale de una casilla: si lo marcado es lo que el rol ya da, no se dice nada; marcar lo que el
    /// rol no da lo concede y desmarcar lo que sí da lo niega.
    /// </summary>
    public static Ajuste Decidir(bool porRol, bool marcado)
    {
        // A mark that equals the role yields no exception. For example, role true and marked true
        // gives Ninguno, so opening and saving the screen unchanged leaves no rows behind.
        if (porRol == marcado)
            return Ajuste.Ninguno;
        // Only the two differing cases reach here. Role false and marked true gives Conceder; role
        // true and marked false gives Denegar.
        return marcado ? Ajuste.Conceder : Ajuste.Denegar;
    }

    /// <summary>
    /// Lo que el administrador dejó puesto. <c>true</c> es conceder, <c>false</c> es negar y <c>null</c> es no decir
    /// nada.
    /// </summary>
    public static bool? ExplicitoDe(Ajuste ajuste) => ajuste switch
    {
        Ajuste.Conceder => true,
        Ajuste.Denegar => false,
        _ => null,
    };

    /// <summary>
    /// El texto que explica de dónde viene el nivel de cada casilla.
    /// </summary>
    public static string Origen(bool porRol, bool? explicito) => explicito switch
    {
        false => "Quitado a esta persona",
        true when !porRol => "Concedido a esta persona",
        true => "Concedido (su rol ya lo daba)",
        null when porRol => "Por su rol",
        null => "",
    };

    /// <summary>
    /// Lo que hay que escribir, ya decidido. <c>ClavesQueSeBorran</c> se borra entera por cada usuario y
    /// <c>Filas</c> se inserta encima: la ausencia de fila y la fila con <c>0</c> no son lo mismo.
    /// </summary>
    public sealed record PlanEscritura(IReadOnlyList<string> ClavesQueSeBorran, IReadOnlyList<(string Clave, bool Permitido)> Filas);

    /// <summary>
    /// Qué se borra y qué se inserta. <c>Filas</c> toma solo las casillas cuyo marcado difiere de lo que da el rol;
    /// una clave repetida cuenta una vez.
    ///
    /// <para>Una casilla de una clave fuera del catálogo <b>se ignora y no se borra</b>. No se le quita lo que no se
    /// muestra.</para>
    /// </summary>
    public static PlanEscritura Planear(IEnumerable<Casilla> casillas)
    {
        var filas = new List<(string, bool)>();
        // The set ignores case, matching EsDelPiso, which also ignores case when it checks the
        // catalog.
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null sequence is treated as empty. The plan still deletes every catalog key and
        // inserts no rows, so every catalog exception the user had is cleared.
        foreach (var c in casillas ?? [])
        {
            // EsDelPiso rejects null, blank and unknown keys, so the Trim on the next line never
            // runs on null. A box for a key outside the catalog is skipped without error.
            if (!EsDelPiso(c.Clave))
                continue;
            // Keys are stored trimmed and in upper case. This keeps the inserted rows matching the
            // catalog spelling used in the delete list, and the dedupe set compares
            // case-insensitively as well. For example, " func_rest_kds " becomes "FUNC_REST_KDS".
            var clave = c.Clave.Trim().ToUpperInvariant();
            // Only the first box for a key counts, even if a later duplicate is marked
            // differently. Without this, one user could end up with two rows for the same key
            // after the delete.
            if (!vistas.Add(clave))
                continue;
            // Ninguno maps to null, so a box that matches the role writes nothing. Conceder writes
            // true and Denegar writes false; both are real rows after the delete.
            if (ExplicitoDe(Decidir(c.PorRol, c.Marcado)) is { } permitido)
                filas.Add((clave, permitido));
        }
        // Every catalog key is deleted, not only the keys that produced rows. A box left equal to
        // its role therefore clears an earlier exception on that key. Keys outside the catalog are
        // never in this list, so exceptions granted on them survive the rewrite.
        return new PlanEscritura(DelPiso.Select(f => f.Clave).ToList(), filas);
    }

    /// <summary>
    /// Lo marcado y lo que el rol ya daba, lado a lado: la decisión y sus dos entradas.
    /// </summary>
    public sealed record Casilla(string Clave, bool PorRol, bool Marcado);
}
