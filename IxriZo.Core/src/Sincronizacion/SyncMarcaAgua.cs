namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Matemática de la marca del sincronizador: un <c>rowversion</c> SQL Server son 8 bytes
/// big-endian <b>sin signo</b> que solo avanza y nunca se reutiliza. La primera lección de un
/// sincronizador de esto mal hecho es comparar bytes con signo: ahí un 0x80… "es menor" que un
/// 0x00… y la marca retrocede sola.
/// </summary>
public static class SyncMarcaAgua
{
    /// <summary>La marca de una tabla que no ha tenido NINGÚN sync.</summary>
    public static byte[] Cero => new byte[8];

    /// <summary>
    /// Null, empty and eight zero bytes all count as zero.
    /// </summary>
    public static bool EsCero(byte[]? marca) => Comparar(marca, null) == 0;

    /// <summary>
    /// Compara como u64 big-endian sin signo. El orden de bytes en <see cref="BitConverter"/>
    /// depende de la arquitectura, así que aquí nunca se convierte: se recorre byte a byte, que es
    /// lo que define el contrato.
    /// </summary>
    public static int Comparar(byte[]? a, byte[]? b)
    {
        var x = Normalizar(a);
        var y = Normalizar(b);
        // Walks most-significant byte first. Example: 0x80 00… is greater than 0x7F FF… because
        // 0x80 (128) is greater than 0x7F (127) in the first byte.
        for (var i = 0; i < 8; i++)
        {
            if (x[i] != y[i])
            {
                return x[i] < y[i] ? -1 : 1;
            }
        }

        return 0;
    }

    /// <summary>La mayor de las dos marcas, sin asumir que ninguna pueda venir nula.</summary>
    public static byte[] Max(byte[]? a, byte[]? b) => Comparar(a, b) >= 0 ? Normalizar(a) : Normalizar(b);

    /// <summary>
    /// Avanza la marca a partir de lo traído: jamás baja, y con lote vacío o nulo la conserva.
    /// </summary>
    public static byte[] Avanzar(byte[]? marcaActual, IEnumerable<byte[]>? rowVersDelLote)
    {
        // Starts from the current mark, so if no value in the batch is greater, the result equals
        // the mark that came in.
        var mayor = Normalizar(marcaActual);
        if (rowVersDelLote is null)
        {
            return mayor;
        }

        foreach (var rv in rowVersDelLote)
        {
            // Each value is normalized inside Comparar: a null or empty value in the batch counts
            // as zero, and one whose length is not 8 throws midway through the loop.
            if (Comparar(rv, mayor) > 0)
            {
                mayor = Normalizar(rv);
            }
        }

        return mayor;
    }

    /// <summary>
    /// Vacío y nulo significan lo mismo (marca en cero) para que ninguna llamada reviente ni maltrate.
    /// Un largo distinto de 8 se rechaza: ningún rowversion mide otra cosa, así que ahí hubo un
    /// error al que no se le dobla la mano.
    /// </summary>
    private static byte[] Normalizar(byte[]? v)
    {
        if (v is null || v.Length == 0)
        {
            // Cero creates a new array on each call, so changing it does not affect other zeros.
            return Cero;
        }

        if (v.Length != 8)
        {
            throw new ArgumentException($"rowversion debe medir 8 bytes (llegó {v.Length}).");
        }

        // A valid array is returned as is, with no copy, so the caller shares the instance.
        return v;
    }

    /// <summary>
    /// Convierte una marca guardada como <c>bigint</c> a los 8 bytes big-endian del
    /// <c>rowversion</c>. Una versión negativa se rechaza.
    /// </summary>
    public static byte[] DeVersion(long version)
    {
        if (version < 0L)
        {
            throw new ArgumentException("versión negativa inválida.");
        }

        var bytes = new byte[8];
        // Writes from the last byte backwards, so the result is big-endian. Example: 258 (0x0102)
        // gives 00 00 00 00 00 00 01 02.
        for (var i = 7; i >= 0; i--)
        {
            bytes[i] = (byte)(version & 0xFFL);
            version >>= 8;
        }

        return bytes;
    }

    /// <summary>
    /// Correspondencia de vuelta del <see cref="DeVersion"/>: lee los 8 bytes como entero
    /// big-endian. Por encima de 2^63 la cifra ya no cabe en <c>bigint</c> y se rechaza.
    /// </summary>
    public static long AVersion(byte[] marca)
    {
        var b = Normalizar(marca);
        long v = 0;
        for (var i = 0; i < 8; i++)
        {
            // Accumulates big-endian. If the first byte is 0x80 or more, the bit lands on the sign
            // and v comes out negative.
            v = (v << 8) | b[i];
        }

        if (v < 0L)
        {
            // Más allá de Int64.MaxValue ya no cabe en bigint: se rechaza.
            throw new ArgumentException("marca fuera del rango de bigint.");
        }

        return v;
    }
}

/// <summary>
/// El modo del sistema (<c>CONFIGURACION_SISTEMA.SYNC_MODO</c>) decide cuándo una escritura
/// intenta subir. Se interpreta aquí, en un solo lugar, para que un valor desconocido se
/// responda siempre de la misma manera.
/// </summary>
public static class SyncModo
{
    public const string Clave = "SYNC_MODO";

    public const string ValorAzure = "AZURE";
    public const string ValorHibrido = "HIBRIDO";
    public const string ValorLocalSiempre = "LOCAL_SIEMPRE";

    /// <summary>
    /// Comparison ignores case and surrounding spaces: " hibrido " reads as Hibrido.
    /// </summary>
    public static ModoSync Leer(string? valor)
    {
        var v = (valor ?? string.Empty).Trim();

        if (v.Equals(ValorLocalSiempre, StringComparison.OrdinalIgnoreCase))
        {
            return ModoSync.LocalSiempre;
        }

        if (v.Equals(ValorHibrido, StringComparison.OrdinalIgnoreCase))
        {
            return ModoSync.Hibrido;
        }

        if (v.Equals(ValorAzure, StringComparison.OrdinalIgnoreCase))
        {
            return ModoSync.Azure;
        }

        // Vacío, nulo o desconocido: no declarado.
        return ModoSync.SinDeclarar;
    }

    /// <summary>
    /// Conocido significa vacío (sin declarar) o uno de los tres valores declarados; cualquier
    /// otra cadena no lo es.
    /// </summary>
    public static bool EsValorConocido(string? valor)
    {
        // Whitespace-only counts as known, because it is the same as undeclared, but an
        // unrecognized text also reads as SinDeclarar and is not known.
        return string.IsNullOrWhiteSpace(valor)
               || Leer(valor) != ModoSync.SinDeclarar;
    }
}

/// <summary>
/// Decisión pura del reintento ante interbloqueo: cuándo repetir y cuánto esperar antes.
/// </summary>
public static class SyncReintento
{
    /// <summary>1205: la transacción se eligió víctima del interbloqueo.</summary>
    public const int NumeroInterbloqueo = 1205;

    /// <summary>Intentos totales: el primero y tres repeticiones, con espera creciente entre ellos.</summary>
    public const int Intentos = 4;

    public static bool Repetir(int numeroSql, int intento)
    {
        // intento counts from 1. With Intentos = 4, it repeats after attempts 1, 2 and 3 and never
        // after the fourth. Zero or negative values never repeat, and other SQL errors are not
        // retried.
        return numeroSql == NumeroInterbloqueo && intento < Intentos && intento >= 1;
    }

    /// <summary>
    /// Milisegundos a esperar después del intento <paramref name="intento"/> (1, 2, 3…) antes del
    /// siguiente. El deadlock se deshace casi siempre solo; pero sin espera, dos lotes que se
    /// topan dos veces seguidas terminan peleando de frente sin descanso.
    /// </summary>
    public static int EsperaMs(int intento)
    {
        // Linear wait: 200, 400 and 600 ms after attempts 1 to 3. For zero or negative it returns
        // 0.
        return intento >= 1 ? 200 * intento : 0;
    }
}
