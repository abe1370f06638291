namespace IxriZo.Core.Vistas;

/// <summary>
/// Mensajes que recorren más de una pantalla sobre Personalizar. Se dicen en un solo sitio en lugar de repetirse en cada una.
/// </summary>
public static class TextosVistas
{
    /// <summary>
    /// The "Yes"/"No" answers in this question must match the buttons of the dialog that asks it:
    /// "Yes" creates a new view, and "No" overwrites the shared one.
    /// </summary>
    public const string PreguntaVistaNueva =
        "¿Guardar como una vista NUEVA?\n\n" +
        "Sí: se crea otra vista con otro nombre en el mismo grupo del menú; la original no cambia.\n" +
        "No: se reemplaza esta vista para todos los usuarios.";

    public const string GuardadaSoloParaUsted =
        "Vista guardada solo para usted.";

    public const string SinConexionNoSePublica =
        "Sin conexión con la central no se publica para todos.";

    public const string PreguntaEncabezadosSinGuardar = "¿Guardar los encabezados?";

    public const string BotonGuardarParaTodos = "Guardar para todos";
    public const string BotonCancelar = "Cancelar";

    /// <summary>
    /// Acción que nunca aparece en la bitácora que ve el usuario.
    /// </summary>
    public const string AccionPublicacion = "Publicacion";

    /// <summary>
    /// Una sola traducción del código a texto que ve el humano, para gestor y gaveta.
    /// </summary>
    public static string Accion(string codigo) => codigo switch
    {
        "PublicarLayout" => "Guardó el acomodo de columnas para todos",
        "RegresarAnterior" => "Regresó la versión anterior para todos",
        "RegresarOriginal" => "Regresó a la original para todos",
        "Renombrar" => "Renombró un encabezado",
        "RestaurarNombre" => "Restauró el nombre de la pantalla",
        "CrearVista" => "Creó la vista nueva",
        "DesactivarVista" => "Eliminó la vista",
        "ReactivarVista" => "Reactivó la vista",
        _ => codigo ?? string.Empty,
    };

    /// <summary>
    /// Indica si una acción de la bitácora se le muestra al usuario.
    /// </summary>
    public static bool AccionVisible(string codigo) =>
        !string.Equals(codigo, AccionPublicacion, StringComparison.Ordinal);

    /// <summary>
    /// Aviso que se muestra antes de publicar una vista para todos los usuarios.
    /// </summary>
    public static string AvisoPublicar(string tituloPantalla, int usuariosConVistaPropia)
    {
        // The title goes in as given. A null title leaves the guillemets empty.
        var aviso = $"La vista de «{tituloPantalla}» cambiará para todos los usuarios.";
        // Zero or a negative count gives only the base warning, so a bad count never prints "0
        // usuarios".
        if (usuariosConVistaPropia <= 0) return aviso;

        // One user takes the singular verb and pronoun, and any higher count takes the plural. For
        // example, 1 gives "1 usuario tiene", and 3 gives "3 usuarios tienen".
        return usuariosConVistaPropia == 1
            ? aviso + $" {usuariosConVistaPropia} usuario tiene su propia vista y no verá el cambio hasta presionar Restablecer."
            : aviso + $" {usuariosConVistaPropia} usuarios tienen su propia vista y no verán el cambio hasta presionar Restablecer.";
    }
}
