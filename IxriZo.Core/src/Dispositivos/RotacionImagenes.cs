namespace IxriZo.Core.Dispositivos;

/// <summary>Decide cómo correr la presentación del monitor de publicidad, a partir de lo que el operador capturó.
/// El archivo del catálogo guarda las rutas separadas por el carácter '|' (no coma, porque las rutas de Windows en
/// inglés ya traen comas).
/// </summary>
/// <remarks>
/// <para>Es <b>puro</b> a propósito: separa, normaliza y sanea sin tocar el disco, para poder probar el criterio
/// sin una pantalla. Qué hace el ventanal con el resultado —cargar la imagen, animar el paso— vive en la
/// vista.</para>
/// <para>Se corre solo cuando hay <b>más de una</b> imagen: una sola se queda así, fija, sin gastar un reloj ni un
/// redibujado.</para>
/// </remarks>
public static class RotacionImagenes
{
    /// <summary>Separador del campo. El pique vertical nunca aparece en una ruta ni en una URL.</summary>
    public const char Separador = '|';

    /// <summary>Límites de duración por imagen, en segundos: pasada una hora ya no es una rotación, es estancarse.</summary>
    public const int SegundosMinimo = 3;
    /// <summary>
    /// The clamp below reports the change in the plan's message, so a value outside 3..3600 never
    /// reaches the timer silently.
    /// </summary>
    public const int SegundosMaximo = 3600;

    /// <summary>Cuántas imágenes se aceptan. Es un tope de una presentación legible: veinte ya es más de lo que el
    /// cliente alcanza a captar yendo y viniendo.</summary>
    public const int MaximoImagenes = 20;

    /// <summary>Revisa lo capturado y dice cómo queda eso en cajas. <paramref name="segundos"/> es lo que el
    /// operador puso en el campo "Dura…".</summary>
    public static PlanRotacion Revisar(string? capturado, int segundos)
    {
        // Duplicates are detected ignoring case, so "C:\a.png" and "c:\A.PNG" count as one image;
        // the first spelling captured is the one kept.
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var utiles = new List<string>();
        int repetidas = 0, sobrantes = 0;

        // A null capture becomes empty, splits into one empty token and ends in the "no images"
        // plan rather than throwing.
        foreach (var cruda in (capturado ?? string.Empty).Split(Separador))
        {
            var ruta = cruda.Trim();
            if (ruta.Length == 0) continue;

            // Repetida: se deja una. No es un detalle menor — repetirla la haría salir dos veces seguidas y el
            // cliente pensaría que el visor se quedó pegado.
            if (!vistas.Add(ruta)) { repetidas++; continue; }

            // The duplicate check runs before the cap, so a repeat past the twentieth image counts
            // as repeated, not as surplus.
            if (utiles.Count >= MaximoImagenes) { sobrantes++; continue; }

            utiles.Add(ruta);
        }

        var avisos = new List<string>();
        if (repetidas > 0)
            avisos.Add($"{repetidas} ruta(s) repetida(s) se dejaron fuera: se verían dos veces.");
        if (sobrantes > 0)
            avisos.Add($"{sobrantes} imagen(es) de más: el tope es {MaximoImagenes}.");

        // The three early returns all carry Segundos = 0, which makes Rota false; only the last
        // return can produce a rotating plan.
        if (utiles.Count == 0)
            return new PlanRotacion(utiles, 0, "Sin imágenes capturadas: la pantalla en reposo muestra el nombre del negocio." + Unir(avisos));

        if (utiles.Count == 1)
            return new PlanRotacion(utiles, 0, "Una sola imagen: se queda fija, como hasta ahora." + Unir(avisos));

        // Zero or negative duration with several images is treated as "not captured" and keeps the
        // first image, instead of being raised to the minimum.
        if (segundos <= 0)
            return new PlanRotacion(utiles, 0,
                $"Hay {utiles.Count} imágenes pero no se capturó la duración: se queda la primera. " +
                "Capture cuántos segundos dura cada una para que se alternen." + Unir(avisos));

        // Example: 1 becomes 3 with a warning, 7200 becomes 3600 with a warning, and 10 passes
        // unchanged.
        int s = segundos;
        if (s < SegundosMinimo) { avisos.Add($"La duración capturada ({segundos} s) es demasiado corta y se subió a {SegundosMinimo} s: delante de un cliente, cambiar más rápido es un parpadeo que no se alcanza a leer."); s = SegundosMinimo; }
        else if (s > SegundosMaximo) { avisos.Add($"La duración capturada ({segundos} s) se recortó a {SegundosMaximo} s: más allá ya no es una rotación, es la primera imagen fija."); s = SegundosMaximo; }

        return new PlanRotacion(utiles, s, $"{utiles.Count} imágenes, {s} segundos cada una.{Unir(avisos)}");
    }

    /// <summary>Qué imagen toca, según cuánto tiempo lleva corriendo la presentación.</summary>
    /// <remarks>Se calcula a partir del <b>tiempo transcurrido</b> y no acumulando ticks: así, si el equipo se
    /// duerme, la pantalla hibernó o un cobro dejó al visor parado un minuto, al despertar cae en la imagen que
    /// le corresponde al reloj y no en la que seguía cuando se durmió.</remarks>
    public static int IndiceActual(int cuantas, int segundos, TimeSpan transcurrido)
    {
        // -1 means there is nothing to show; callers must check for it before indexing.
        if (cuantas <= 0) return -1;
        if (cuantas == 1 || segundos <= 0) return 0;
        // A zero or negative elapsed time (for example, a clock set backwards) falls back to the
        // first image rather than producing a negative index.
        if (transcurrido <= TimeSpan.Zero) return 0;

        // Example: 3 images at 5 s each with 23 s elapsed gives floor(23/5) = 4, and 4 % 3 = 1,
        // the second image. Adding cuantas before the second modulo keeps the result non-negative.
        return (int)(Math.Floor(transcurrido.TotalSeconds / segundos) % cuantas + cuantas) % cuantas;
    }

    /// <summary>Índice de la próxima imagen que SÍ se puede cargar, empezando por <paramref name="desde"/>. -1 si
    /// ninguna.</summary>
    /// <remarks>
    /// <para>Una imagen borrada, movida o de un disco desconectado no trae nada que mostrar. Se <b>salta a la
    /// siguiente</b> en vez de quedar negro: la rotación no se interrumpe por una ruta mala.</para>
    /// <para><paramref name="puedeCargar"/> recibe la ruta y dice si se pudo abrir.</para>
    /// </remarks>
    public static int SiguienteQueCarga(IReadOnlyList<string> imagenes, int desde, Func<string, bool> puedeCargar)
    {
        // With no list, an empty list or no loader, the result is -1, the same as "none could
        // load".
        if (imagenes == null || imagenes.Count == 0 || puedeCargar == null) return -1;

        int n = imagenes.Count;
        // A negative start restarts from the first image; a start past the end wraps, for example
        // desde 7 with 5 images starts at 2.
        int inicio = desde < 0 ? 0 : desde % n;

        // Each image is tried at most once, so a list where every path fails ends in -1 instead of
        // looping forever.
        for (int i = 0; i < n; i++)
        {
            int candidato = (inicio + i) % n;
            bool ok;
            // A loader that throws is treated the same as one that returns false, so one bad file
            // cannot stop the rotation.
            try { ok = puedeCargar(imagenes[candidato]); }
            catch { ok = false; }
            if (ok) return candidato;
        }
        return -1;
    }

    /// <summary>Junta las rutas con el separador, saltándose las vacías. Dejarlo así antes de guardar es lo
    /// que mantiene el archivo legible a mano.</summary>
    public static string Guardar(IEnumerable<string> rutas)
        => string.Join(Separador.ToString(), (rutas ?? Enumerable.Empty<string>())
            .Select(r => (r ?? string.Empty).Trim())
            .Where(r => r.Length > 0));

    /// <summary>
    /// Each warning is preceded by two spaces so it can be appended directly after the main
    /// sentence of the message.
    /// </summary>
    private static string Unir(List<string> avisos)
        => avisos.Count == 0 ? string.Empty : "  " + string.Join("  ", avisos);
}

/// <summary>Lo que queda de lo capturado, ya saneado.</summary>
public readonly struct PlanRotacion
{
    /// <summary>Las imágenes que sí se van a alternar, en el orden capturado, sin repetidas ni vacías y sin pasarse
    /// del tope.</summary>
    public IReadOnlyList<string> Imagenes { get; }

    /// <summary>Cada cuántos segundos cambia de imagen. 0 cuando no corre la rotación (ya sea porque hay una sola o
    /// porque no se capturó la duración): en ese caso se queda la primera y punto.</summary>
    public int Segundos { get; }

    /// <summary>True solo si hay algo que alternar: más de una imagen Y una duración válida.</summary>
    public bool Rota => Imagenes.Count > 1 && Segundos > 0;

    /// <summary>Lo que se le muestra al que lo está capturando: qué se va a mostrar y, si se tuvo que corregir algo,
    /// qué y de cuánto.</summary>
    public string Motivo { get; }

    /// <summary>
    /// Internal so that a plan only comes from Revisar, which guarantees the list is cleaned and
    /// the seconds are within range or 0.
    /// </summary>
    internal PlanRotacion(IReadOnlyList<string> imagenes, int segundos, string motivo)
    {
        Imagenes = imagenes;
        Segundos = segundos;
        Motivo = motivo;
    }
}
