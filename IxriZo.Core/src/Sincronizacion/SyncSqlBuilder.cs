using System.Linq;

namespace IxriZo.Core.Sincronizacion;

/// <summary>
/// Constructor PURO del SQL para el espejado. No toca red ni archivos: solo arma el texto
/// de las sentencias (temporales, MERGE, INSERT de altas, lecturas de Change Tracking,
/// borrados y lotes del seed) para que otro componente las ejecute.
/// </summary>
public static class SyncSqlBuilder
{
    /// <summary>
    /// Marca de contexto con la que se escriben los cambios del espejado, para poder
    /// distinguirlos en Change Tracking.
    /// </summary>
    public const string ContextoSync = "MAPISYNC";

    /// <summary>Columna calculada que indica si la fila del CT todavía existe en la tabla (1) o no (0).</summary>
    public const string ColumnaExiste = "__Existe";

    /// <summary>Columnas que nunca se copian.</summary>
    public static readonly string[] ExcluidasSiempre = { "RowVer" };

    /// <summary>
    /// Columnas a copiar: las que existen en el ORIGEN y en el DESTINO, sin las excluidas
    /// y sin repetidas, con la PK siempre al frente.
    /// Devuelve vacío si la PK no está en ambos lados.
    /// </summary>
    public static System.Collections.Generic.List<string> ColumnasAplicables(
        string pk,
        System.Collections.Generic.IEnumerable<string> columnasOrigen,
        System.Collections.Generic.IEnumerable<string> columnasDestino,
        System.Collections.Generic.IEnumerable<string>? excluidasExtra = null)
    {
        var destino = new System.Collections.Generic.HashSet<string>(
            columnasDestino ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        var excluidas = new System.Collections.Generic.HashSet<string>(
            ExcluidasSiempre, System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in excluidasExtra ?? Enumerable.Empty<string>())
        {
            excluidas.Add(e);
        }

        var resultado = new System.Collections.Generic.List<string>();
        var pkVa = false;
        foreach (var col in columnasOrigen ?? Enumerable.Empty<string>())
        {
            // Both lookups are case-insensitive, so "Precio" in the origin matches "precio" in the
            // destination. The origin's spelling is kept.
            if (!destino.Contains(col) || excluidas.Contains(col))
            {
                continue;
            }
            // The PK is not added in the loop. It is inserted at index 0 at the end so it leads
            // even when it appears later in the origin list, and so it appears exactly once.
            if (string.Equals(col, pk, System.StringComparison.OrdinalIgnoreCase))
            {
                pkVa = true;
            }
            else if (!resultado.Contains(col, System.StringComparer.OrdinalIgnoreCase))
            {
                resultado.Add(col);
            }
        }

        // If the PK was filtered out, for example because it is missing in the destination or
        // excluded, the whole table is treated as not copyable and the result is empty rather than
        // a list without a key.
        if (!pkVa)
        {
            return new System.Collections.Generic.List<string>();
        }
        resultado.Insert(0, pk);
        return resultado;
    }

    /// <summary>
    /// La variante con la PK de nombre DISTINTO en cada lado. Devuelve la lista del origen
    /// y la del destino, cada una con su PK al frente y las mismas columnas comunes detrás.
    /// Devuelve listas vacías si falta la PK en alguno de los lados.
    /// </summary>
    public static (System.Collections.Generic.List<string> origen, System.Collections.Generic.List<string> destino) ColumnasAplicablesMapeadas(
        string pkOrigen,
        string pkDestino,
        System.Collections.Generic.IEnumerable<string> columnasOrigen,
        System.Collections.Generic.IEnumerable<string> columnasDestino,
        System.Collections.Generic.IEnumerable<string>? excluidasExtra = null)
    {
        var origen = new System.Collections.Generic.List<string>(columnasOrigen ?? Enumerable.Empty<string>());
        var destino = new System.Collections.Generic.HashSet<string>(
            columnasDestino ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        var excluidas = new System.Collections.Generic.HashSet<string>(
            ExcluidasSiempre, System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in excluidasExtra ?? Enumerable.Empty<string>())
        {
            excluidas.Add(e);
        }
        // Both PK names are excluded so neither is carried as a payload column. They are added
        // back separately at the front of each list.
        excluidas.Add(pkOrigen);
        excluidas.Add(pkDestino);

        // destino is case-insensitive, but origen is a plain list, so the origin check passes an
        // explicit comparer.
        if (!origen.Contains(pkOrigen, System.StringComparer.OrdinalIgnoreCase) || !destino.Contains(pkDestino))
        {
            return (new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>());
        }

        var acarreo = new System.Collections.Generic.List<string>();
        foreach (var col in origen)
        {
            if (destino.Contains(col) && !excluidas.Contains(col) && !acarreo.Contains(col, System.StringComparer.OrdinalIgnoreCase))
            {
                acarreo.Add(col);
            }
        }

        // The lists differ only in element 0. The payload columns are shared and in the same
        // order, so position i in one maps to position i in the other.
        var lOrigen = new System.Collections.Generic.List<string> { pkOrigen };
        lOrigen.AddRange(acarreo);
        var lDestino = new System.Collections.Generic.List<string> { pkDestino };
        lDestino.AddRange(acarreo);
        return (lOrigen, lDestino);
    }

    /// <summary>
    /// Columnas del ORIGEN que no existen en el destino y por eso no se pueden copiar.
    /// No incluye las excluidas (`RowVer` y las que se pasen), ni repetidas.
    /// </summary>
    public static System.Collections.Generic.List<string> ColumnasSinDestino(
        System.Collections.Generic.IEnumerable<string> origen,
        System.Collections.Generic.IEnumerable<string> destino,
        System.Collections.Generic.IEnumerable<string>? excluidas = null)
    {
        var dest = new System.Collections.Generic.HashSet<string>(
            destino ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        var ex = new System.Collections.Generic.HashSet<string>(
            ExcluidasSiempre, System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in excluidas ?? Enumerable.Empty<string>())
        {
            ex.Add(e);
        }

        var sinDestino = new System.Collections.Generic.List<string>();
        foreach (var col in origen ?? Enumerable.Empty<string>())
        {
            // Exclusions apply here too, so RowVer never shows up as "missing" even if the
            // destination lacks it.
            if (!dest.Contains(col) && !ex.Contains(col)
                && !sinDestino.Contains(col, System.StringComparer.OrdinalIgnoreCase))
            {
                sinDestino.Add(col);
            }
        }
        return sinDestino;
    }

    /// <summary>Tabla temporal LOCAL del lote (`#sync_tabla`).</summary>
    public static string NombreTemporal(string tabla) => "#sync_" + tabla;

    /// <summary>
    /// Crea la temporal del lote con la estructura de las columnas indicadas del destino,
    /// mediante `SELECT TOP 0 ... INTO`.
    /// </summary>
    public static string ConstruirCreateTemporal(string tabla, System.Collections.Generic.IReadOnlyList<string> columnas)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }

        var columnasTxt = string.Join(", ", columnas.Select(Corchetes));
        // TOP 0 with INTO copies only the column names and types from the destination table, with
        // no rows. The result is a local #temp table that lasts for the session.
        return $"SELECT TOP 0 {columnasTxt} INTO {NombreTemporal(tabla)} FROM dbo.{Corchetes(tabla)};";
    }

    /// <summary>Declara la variable con el contexto del espejado como varbinary(128).</summary>
    public static string DeclararContexto() =>
        "DECLARE @syncctx varbinary(128) = CAST('MAPISYNC' AS varbinary(128));";

    /// <summary>
    /// MERGE del lote desde la temporal hacia la tabla, con el contexto del espejado.
    /// Si no queda ninguna columna que actualizar se omite el WHEN MATCHED. Con PK identidad
    /// se envuelve en `SET IDENTITY_INSERT ... ON/OFF`.
    /// </summary>
    public static string ConstruirMerge(
        string tabla,
        string pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        bool pkEsIdentity,
        System.Collections.Generic.IReadOnlyCollection<string>? noActualizar = null)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        // The MERGE ON clause, the INSERT list order and the CT key projection all assume the PK
        // is at index 0. Lists from ColumnasAplicables satisfy this.
        if (!string.Equals(columnas[0], pk, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("La primera columna debe ser la PK (usar ColumnasAplicables).");
        }

        var temporal = NombreTemporal(tabla);
        // Columns listed in noActualizar are still inserted for new rows and are skipped only in
        // the UPDATE SET.
        var noPk = columnas.Skip(1).Where(c => !Contiene(noActualizar, c)).ToList();
        // Si no hay columnas que actualizar, el WHEN MATCHED se omite en lugar de dejar un
        // "UPDATE SET" vacío.
        var setOrigen = noPk.Count > 0
            ? string.Join(", ", noPk.Select(c => "d." + Corchetes(c) + " = o." + Corchetes(c)))
            : string.Empty;
        var listaDestino = string.Join(", ", columnas.Select(Corchetes));
        var listaOrigen = string.Join(", ", columnas.Select(c => "o." + Corchetes(c)));

        // The DECLARE must precede WITH CHANGE_TRACKING_CONTEXT in the same batch, because the
        // clause reads @syncctx. The DECLARE ends in ';', which is required before a WITH clause.
        var merge = DeclararContexto() +
            "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
            $"MERGE dbo.{Corchetes(tabla)} AS d\n" +
            $"USING {temporal} AS o ON d.{Corchetes(pk)} = o.{Corchetes(pk)}\n" +
            (setOrigen.Length > 0 ? "WHEN MATCHED THEN UPDATE SET " + setOrigen + "\n" : string.Empty) +
            $"WHEN NOT MATCHED BY TARGET THEN INSERT ({listaDestino}) VALUES ({listaOrigen});";

        if (!pkEsIdentity)
        {
            return merge;
        }
        // IDENTITY_INSERT is switched on only around this statement so explicit PK values can be
        // inserted. It is switched off again afterwards, because only one table per session can
        // have it on at a time.
        return $"SET IDENTITY_INSERT dbo.{Corchetes(tabla)} ON;\n{merge}\nSET IDENTITY_INSERT dbo.{Corchetes(tabla)} OFF;";
    }

    /// <summary>
    /// Modo de solo ALTAS: INSERT de las filas de la temporal cuya PK no existe aún en el
    /// destino, SIN tocar las filas existentes.
    /// </summary>
    public static string ConstruirInsertSoloAltas(
        string tabla,
        string pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        bool pkEsIdentity)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        if (!string.Equals(columnas[0], pk, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("La primera columna debe ser la PK (usar ColumnasAplicables).");
        }

        var listaDestino = string.Join(", ", columnas.Select(Corchetes));
        var listaOrigen = string.Join(", ", columnas.Select(c => "o." + Corchetes(c)));
        var insert = DeclararContexto() +
            "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
            $"INSERT INTO dbo.{Corchetes(tabla)} ({listaDestino})\n" +
            $"SELECT {listaOrigen} FROM {NombreTemporal(tabla)} AS o\n" +
            $"WHERE NOT EXISTS (SELECT 1 FROM dbo.{Corchetes(tabla)} AS d WHERE d.{Corchetes(pk)} = o.{Corchetes(pk)});";

        if (!pkEsIdentity)
        {
            return insert;
        }
        return $"SET IDENTITY_INSERT dbo.{Corchetes(tabla)} ON;\n{insert}\nSET IDENTITY_INSERT dbo.{Corchetes(tabla)} OFF;";
    }

    /// <summary>Cuántas filas del lote traen una PK que aún no existe en el destino (altas).</summary>
    public static string ConstruirConteoSoloAltas(string tabla, string pk) =>
        $"SELECT COUNT(*) FROM {NombreTemporal(tabla)} AS o " +
        $"WHERE NOT EXISTS (SELECT 1 FROM dbo.{Corchetes(tabla)} AS d WHERE d.{Corchetes(pk)} = o.{Corchetes(pk)});";

    /// <summary>
    /// El lote por marca: hasta `lote` filas con `RowVer` mayor que `@marca`, en orden
    /// ascendente de `RowVer`, que se pide aparte de las columnas.
    /// </summary>
    public static string ConstruirSelectLote(string tabla, System.Collections.Generic.IReadOnlyList<string> columnas, int lote)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        // TOP (0) or a negative value would return nothing or fail, so a batch size must be at
        // least 1.
        if (lote <= 0)
        {
            throw new System.ArgumentException("Lote inválido.");
        }

        var listaColumnas = string.Join(", ", columnas.Select(Corchetes));
        // RowVer is appended after the chosen columns so the caller can advance @marca from the
        // last row. The ascending order makes that last row the highest value.
        return $"SELECT TOP ({lote}) {listaColumnas}, RowVer FROM dbo.{Corchetes(tabla)} " +
            "WHERE RowVer > @marca ORDER BY RowVer ASC;";
    }

    /// <summary>
    /// Cambios desde la versión `@ver` según Change Tracking: `__Pk` y `__Op` al frente, y
    /// las demás columnas de la fila actual (NULL si ya se borró). Con
    /// `excluirContextoSync` se descartan los cambios escritos con el contexto del espejado.
    /// </summary>
    public static string ConstruirSelectCambiosCT(
        string tabla,
        string pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        bool excluirContextoSync = false)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        if (!string.Equals(columnas[0], pk, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("La primera columna debe ser la PK (usar ColumnasAplicables).");
        }

        var listaCt = string.Join(", ", columnas.Skip(1).Select(c => "t." + Corchetes(c)));
        // Rows with no context (NULL) are kept explicitly. Without the IS NULL test, "<> value"
        // would evaluate to unknown and drop every change not written through this builder.
        var filtro = excluirContextoSync
            ? " WHERE (ct.SYS_CHANGE_CONTEXT IS NULL OR ct.SYS_CHANGE_CONTEXT <> CAST('MAPISYNC' AS varbinary(128)))"
            : string.Empty;
        // The LEFT JOIN keeps deleted rows, whose payload columns come back NULL. The key is read
        // from ct rather than t, so __Pk is always filled even after a delete.
        return
            $"SELECT ct.{Corchetes(pk)} AS __Pk, ct.SYS_CHANGE_OPERATION AS __Op" +
            (listaCt.Length > 0 ? ", " + listaCt : string.Empty) +
            $" FROM CHANGETABLE(CHANGES dbo.{Corchetes(tabla)}, @ver) AS ct" +
            $" LEFT JOIN dbo.{Corchetes(tabla)} AS t ON t.{Corchetes(pk)} = ct.{Corchetes(pk)}{filtro};";
    }

    /// <summary>Temporal de PKs a BORRAR, independiente de la del upsert.</summary>
    public static string NombreTemporalBajas(string tabla) => "#syncdel_" + tabla;

    /// <summary>Crea la temporal de bajas con solo la columna de la PK.</summary>
    public static string ConstruirCreateTemporalBajas(string tabla, string pk) =>
        $"SELECT TOP 0 {Corchetes(pk)} INTO {NombreTemporalBajas(tabla)} FROM dbo.{Corchetes(tabla)};";

    /// <summary>
    /// Borra del destino las filas cuya PK está en la temporal de bajas, con el contexto
    /// del espejado.
    /// </summary>
    public static string ConstruirDeleteDesdeTemporal(string tabla, string pk) =>
        DeclararContexto() +
        "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
        $"DELETE d FROM dbo.{Corchetes(tabla)} AS d " +
        $"JOIN {NombreTemporalBajas(tabla)} AS x ON x.{Corchetes(pk)} = d.{Corchetes(pk)};";

    /// <summary>
    /// Un lote del seed en orden ascendente de la PK: el primero desde el principio, los
    /// demás con la PK mayor que `@desde`. Con `sinRango` se omiten las filas cuya PK esté
    /// entre `@rangoDesde` y `@rangoHasta`.
    /// </summary>
    public static string ConstruirSeedLote(
        string tabla,
        string pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        int lote,
        bool primerLote = false,
        bool sinRango = false)
    {
        if (columnas == null || columnas.Count == 0)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        if (lote <= 0)
        {
            throw new System.ArgumentException("Lote inválido.");
        }
        if (!string.Equals(columnas[0], pk, System.StringComparison.OrdinalIgnoreCase))
        {
            throw new System.ArgumentException("La primera columna debe ser la PK (usar ColumnasAplicables).");
        }

        var listaDestino = string.Join(", ", columnas.Select(Corchetes));
        // The trailing space is needed because the ORDER BY is concatenated directly after this
        // text.
        var donde = primerLote ? string.Empty : "WHERE " + Corchetes(pk) + " > @desde ";
        if (sinRango)
        {
            // On the first batch there is no "@desde" condition, so the range filter has to open
            // its own WHERE. On later batches it is joined with AND, giving "WHERE [pk] > @desde
            // AND NOT ([pk] BETWEEN ...)".
            donde = (primerLote ? "WHERE " : donde + "AND ") +
                "NOT (" + Corchetes(pk) + " BETWEEN @rangoDesde AND @rangoHasta) ";
        }
        return $"SELECT TOP ({lote}) {listaDestino} FROM dbo.{Corchetes(tabla)} {donde}ORDER BY {Corchetes(pk)} ASC;";
    }

    /// <summary>
    /// Como <see cref="ColumnasAplicables"/> pero con PK compuesta: todas las columnas de
    /// la llave al frente, en su orden. Devuelve vacío si alguna falta en origen o destino.
    /// </summary>
    public static System.Collections.Generic.List<string> ColumnasAplicablesCompuesta(
        System.Collections.Generic.IReadOnlyList<string> pk,
        System.Collections.Generic.IEnumerable<string> columnasOrigen,
        System.Collections.Generic.IEnumerable<string> columnasDestino,
        System.Collections.Generic.IEnumerable<string>? excluidasExtra = null)
    {
        var origen = new System.Collections.Generic.List<string>(columnasOrigen ?? Enumerable.Empty<string>());
        var destino = new System.Collections.Generic.HashSet<string>(
            columnasDestino ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
        // A null or empty key yields an empty list, the same result as a missing key column.
        if (pk == null || pk.Count == 0)
        {
            return new System.Collections.Generic.List<string>();
        }
        foreach (var p in pk)
        {
            if (!origen.Contains(p, System.StringComparer.OrdinalIgnoreCase) || !destino.Contains(p))
            {
                return new System.Collections.Generic.List<string>();
            }
        }
        var excluidas = new System.Collections.Generic.HashSet<string>(
            ExcluidasSiempre, System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in excluidasExtra ?? Enumerable.Empty<string>())
        {
            excluidas.Add(e);
        }
        // Key columns are excluded so they are not repeated after the key block already placed at
        // the front.
        foreach (var p in pk)
        {
            excluidas.Add(p);
        }

        // The key is copied as given, with the caller's spelling and order, and the payload
        // follows in origin order. For example, pk (A, B) with origin (X, B, A, Y) gives (A, B, X,
        // Y).
        var resultado = new System.Collections.Generic.List<string>(pk);
        foreach (var col in origen)
        {
            if (destino.Contains(col) && !excluidas.Contains(col)
                && !resultado.Contains(col, System.StringComparer.OrdinalIgnoreCase))
            {
                resultado.Add(col);
            }
        }
        return resultado;
    }

    /// <summary>
    /// MERGE con PK compuesta. La columna identidad, si la hay, no se actualiza y la
    /// sentencia se envuelve en `SET IDENTITY_INSERT ... ON/OFF`.
    /// </summary>
    public static string ConstruirMergeCompuesta(
        string tabla,
        System.Collections.Generic.IReadOnlyList<string> pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        string? columnaIdentity = null,
        System.Collections.Generic.IReadOnlyCollection<string>? noActualizar = null)
    {
        var merge = MergeCompuesta(tabla, pk, columnas, columnaIdentity, noActualizar);
        // A null columnaIdentity means no identity column, so the statement is returned without
        // the IDENTITY_INSERT wrapper.
        if (columnaIdentity == null)
        {
            return merge;
        }
        return $"SET IDENTITY_INSERT dbo.{Corchetes(tabla)} ON;\n{merge}\nSET IDENTITY_INSERT dbo.{Corchetes(tabla)} OFF;";
    }

    /// <summary>
    /// Returns false for a null list, meaning there is nothing to skip.
    /// </summary>
    private static bool Contiene(System.Collections.Generic.IReadOnlyCollection<string>? lista, string columna) =>
        lista != null && lista.Any(x => string.Equals(x, columna, System.StringComparison.OrdinalIgnoreCase));

    private static string MergeCompuesta(
        string tabla,
        System.Collections.Generic.IReadOnlyList<string> pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        string? columnaIdentity,
        System.Collections.Generic.IReadOnlyCollection<string>? noActualizar)
    {
        ExigirLlaveAlFrente(pk, columnas);
        var temporal = NombreTemporal(tabla);
        // The identity column cannot be the target of an UPDATE, so it is removed from SET here.
        // It is still included in the INSERT list, which relies on IDENTITY_INSERT from the
        // caller.
        var noPk = columnas.Skip(pk.Count)
            .Where(c => columnaIdentity == null || !string.Equals(c, columnaIdentity, System.StringComparison.OrdinalIgnoreCase))
            .Where(c => !Contiene(noActualizar, c)).ToList();

        var onMas = string.Join(" AND ", pk.Select(k => "d." + Corchetes(k) + " = o." + Corchetes(k)));
        var setOrigen = noPk.Count > 0
            ? string.Join(", ", noPk.Select(c => "d." + Corchetes(c) + " = o." + Corchetes(c)))
            : string.Empty;
        var listaDestino = string.Join(", ", columnas.Select(Corchetes));
        var listaOrigen = string.Join(", ", columnas.Select(c => "o." + Corchetes(c)));

        return DeclararContexto() +
            "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
            $"MERGE dbo.{Corchetes(tabla)} AS d\n" +
            $"USING {temporal} AS o ON {onMas}\n" +
            (setOrigen.Length > 0 ? "WHEN MATCHED THEN UPDATE SET " + setOrigen + "\n" : string.Empty) +
            $"WHEN NOT MATCHED BY TARGET THEN INSERT ({listaDestino}) VALUES ({listaOrigen});";
    }

    /// <summary>
    /// Cambios de Change Tracking para una tabla con PK compuesta: las columnas de la llave
    /// del CT, `__Op`, <see cref="ColumnaExiste"/> (1 si la fila sigue existiendo) y las
    /// demás columnas de la fila actual.
    /// </summary>
    public static string ConstruirSelectCambiosCTCompuesta(
        string tabla,
        System.Collections.Generic.IReadOnlyList<string> pk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        bool excluirContextoSync = false)
    {
        ExigirLlaveAlFrente(pk, columnas);
        // Key columns are aliased to their bare names so the reader can find them under the same
        // names as in the table.
        var llaves = string.Join(", ", pk.Select(k => "ct." + Corchetes(k) + " AS " + Corchetes(k)));
        var acarreo = string.Join(", ", columnas.Skip(pk.Count).Select(c => "t." + Corchetes(c)));
        var onMas = string.Join(" AND ", pk.Select(k => "t." + Corchetes(k) + " = ct." + Corchetes(k)));
        var filtro = excluirContextoSync
            ? " WHERE (ct.SYS_CHANGE_CONTEXT IS NULL OR ct.SYS_CHANGE_CONTEXT <> CAST('MAPISYNC' AS varbinary(128)))"
            : string.Empty;
        return
            $"SELECT {llaves}, ct.SYS_CHANGE_OPERATION AS __Op, " +
            $"CASE WHEN t.{Corchetes(pk[0])} IS NULL THEN 0 ELSE 1 END AS {ColumnaExiste}" +
            (acarreo.Length > 0 ? ", " + acarreo : string.Empty) +
            $" FROM CHANGETABLE(CHANGES dbo.{Corchetes(tabla)}, @ver) AS ct" +
            $" LEFT JOIN dbo.{Corchetes(tabla)} AS t ON {onMas}{filtro};";
    }

    public static string ConstruirCreateTemporalBajasCompuesta(string tabla, System.Collections.Generic.IReadOnlyList<string> pk) =>
        $"SELECT TOP 0 {string.Join(", ", pk.Select(Corchetes))} INTO {NombreTemporalBajas(tabla)} FROM dbo.{Corchetes(tabla)};";

    public static string ConstruirDeleteDesdeTemporalCompuesta(string tabla, System.Collections.Generic.IReadOnlyList<string> pk) =>
        DeclararContexto() +
        "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
        $"DELETE d FROM dbo.{Corchetes(tabla)} AS d JOIN {NombreTemporalBajas(tabla)} AS x " +
        "ON " + string.Join(" AND ", pk.Select(k => "x." + Corchetes(k) + " = d." + Corchetes(k))) + ";";

    public static string ConstruirSeedLoteCompuesta(
        string tabla,
        System.Collections.Generic.IReadOnlyList<string> pk,
        System.Collections.Generic.IReadOnlyList<string> tiposPk,
        System.Collections.Generic.IReadOnlyList<string> columnas,
        int lote,
        bool primerLote)
    {
        ExigirLlaveAlFrente(pk, columnas);
        if (lote <= 0)
        {
            throw new System.ArgumentException("Lote inválido.");
        }
        // The cursor predicate indexes tiposPk[i] for every key column, so a shorter list would
        // throw partway through building the text.
        if (tiposPk == null || tiposPk.Count != pk.Count)
        {
            throw new System.ArgumentException("Falta el tipo de cada columna de la llave.");
        }

        var listaDestino = string.Join(", ", columnas.Select(Corchetes));

        // Orden ascendente por todas las columnas de la llave, en su orden.
        var orden = string.Join(", ", pk.Select(k => Corchetes(k) + " ASC"));

        var donde = string.Empty;
        if (!primerLote)
        {
            // Comparación de tuplas desplegada en OR: para cada i, las columnas anteriores
            // iguales y la i-ésima mayor. Cada parámetro se convierte al tipo de su columna.
            var disyuntiva = new System.Collections.Generic.List<string>();
            for (var i = 0; i < pk.Count; i++)
            {
                var conj = new System.Collections.Generic.List<string>();
                for (var j = 0; j < i; j++)
                {
                    // @d0..@dN are cast to the key column types so each comparison uses the
                    // column's type rather than the parameter's. That is why tiposPk must line up
                    // one to one with pk.
                    conj.Add(Corchetes(pk[j]) + " = CAST(@d" + j + " AS " + tiposPk[j] + ")");
                }
                conj.Add(Corchetes(pk[i]) + " > CAST(@d" + i + " AS " + tiposPk[i] + ")");
                // Each branch i says "the first i key columns equal the cursor and column i
                // greater". For a key (A, B) this gives (A > @d0) OR (A = @d0 AND B > @d1), which
                // means the tuple is strictly greater than (@d0, @d1). This matches the ORDER BY,
                // so batches neither overlap nor skip rows.
                disyuntiva.Add("(" + string.Join(" AND ", conj) + ")");
            }
            donde = " WHERE " + string.Join(" OR ", disyuntiva);
        }
        return $"SELECT TOP ({lote}) {listaDestino} FROM dbo.{Corchetes(tabla)}{donde} ORDER BY {orden};";
    }

    /// <summary>Temporal con las llaves leídas durante el seed.</summary>
    public static string NombreTemporalSeed(string tabla) => "#syncseed_" + tabla;

    public static string ConstruirCreateTemporalSeed(string tabla, System.Collections.Generic.IReadOnlyList<string> pk) =>
        $"SELECT TOP 0 {string.Join(", ", pk.Select(Corchetes))} INTO {NombreTemporalSeed(tabla)} FROM dbo.{Corchetes(tabla)};";

    /// <summary>Borra del destino las filas cuya llave no está en la temporal del seed.</summary>
    public static string ConstruirDeleteFueraDelSeed(string tabla, System.Collections.Generic.IReadOnlyList<string> pk) =>
        DeclararContexto() +
        "\nWITH CHANGE_TRACKING_CONTEXT (@syncctx)\n" +
        $"DELETE d FROM dbo.{Corchetes(tabla)} AS d WHERE NOT EXISTS " +
        $"(SELECT 1 FROM {NombreTemporalSeed(tabla)} AS s WHERE " +
        string.Join(" AND ", pk.Select(k => "s." + Corchetes(k) + " = d." + Corchetes(k))) + ");";

    /// <summary>Exige que las primeras columnas sean las de la llave, en su orden.</summary>
    private static void ExigirLlaveAlFrente(System.Collections.Generic.IReadOnlyList<string> pk, System.Collections.Generic.IReadOnlyList<string> columnas)
    {
        if (pk == null || pk.Count == 0)
        {
            throw new System.ArgumentException("Sin llave.");
        }
        // The list must hold at least the key columns. Extra columns are optional.
        if (columnas == null || columnas.Count < pk.Count)
        {
            throw new System.ArgumentException("Sin columnas.");
        }
        for (var i = 0; i < pk.Count; i++)
        {
            if (!string.Equals(columnas[i], pk[i], System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.ArgumentException("Las primeras columnas deben ser la llave, en su orden (usar ColumnasAplicablesCompuesta).");
            }
        }
    }

    /// <summary>
    /// The name is wrapped in brackets, and any "]" is doubled so it stays inside the identifier.
    /// For example, a]b becomes [a]]b].
    /// </summary>
    private static string Corchetes(string n) => "[" + n.Replace("]", "]]") + "]";
}
