using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using IxriZo.Core.Bancos;

namespace IxriZo.Core.Contabilidad;

// ===================================================================== XML del SAT

/// <summary>
/// Lee pólizas para importarlas al libro: el XML de pólizas del periodo del SAT (Anexo 24), el archivo de pólizas de
/// CONTPAQi y la plantilla de captura. Resuelve sus cuentas contra el catálogo y arma el plan de la importación.
/// En el XML solo cuentan los nodos Poliza y Transaccion; lo demás se ignora.
/// </summary>
public static class ImportacionPolizas
{
    public const string NsPolizasSat = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo";

    public static LecturaPolizas LeerXmlSat(string xml)
    {
        XDocument doc;
        // Line information is kept so the messages can point to the line of each Poliza and
        // Transaccion; without it Linea returns 0.
        try { doc = XDocument.Parse(xml ?? "", LoadOptions.SetLineInfo); }
        catch (Exception ex) { return new([], ["El archivo no es un XML válido: " + ex.Message], [], null); }
        return LeerXmlSat(doc);
    }

    public static LecturaPolizas LeerXmlSat(byte[] contenido)
    {
        XDocument doc;
        try { using var ms = new MemoryStream(contenido ?? []); doc = XDocument.Load(ms, LoadOptions.SetLineInfo); }
        catch (Exception ex) { return new([], ["El archivo no es un XML válido: " + ex.Message], [], null); }
        return LeerXmlSat(doc);
    }

    private static LecturaPolizas LeerXmlSat(XDocument doc)
    {
        var errores = new List<string>();
        var avisos = new List<string>();
        var polizas = new List<PolizaImportada>();

        var raiz = doc.Root;
        if (raiz == null || raiz.Name.LocalName != "Polizas")
            return new(polizas, ["El XML no es de pólizas del periodo: su raíz no es «Polizas» (Anexo 24 del SAT)."], avisos, null);

        var rfc = (string?)raiz.Attribute("RFC");
        if (!raiz.Name.NamespaceName.Contains("PolizasPeriodo", StringComparison.OrdinalIgnoreCase))
            avisos.Add("El XML no declara el espacio de nombres de pólizas del SAT (" + raiz.Name.NamespaceName + "); se lee por los nombres de sus nodos.");

        int extranjeros = 0, sinTipo = 0;
        foreach (var poliza in raiz.Elements().Where(e => e.Name.LocalName == "Poliza"))
        {
            int renglon = Linea(poliza);
            var numero = ((string?)poliza.Attribute("NumUnIdenPol") ?? "").Trim();
            var concepto = ((string?)poliza.Attribute("Concepto") ?? "").Trim();

            // The date is parsed exactly as yyyy-MM-dd with no culture; a time or another format
            // causes the whole policy to be rejected and its transactions are not read.
            if (!DateTime.TryParseExact(((string?)poliza.Attribute("Fecha") ?? "").Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fecha))
            { errores.Add($"Renglón {renglon}: la póliza «{numero}» no trae una fecha válida (aaaa-mm-dd)."); continue; }

            var tipo = TipoDeIdentificador(numero);
            if (tipo == null) sinTipo++;

            var partidas = new List<PartidaImportada>();
            foreach (var t in poliza.Elements().Where(e => e.Name.LocalName == "Transaccion"))
            {
                int renglonT = Linea(t);
                var cuenta = ((string?)t.Attribute("NumCta") ?? "").Trim();
                var conceptoT = ((string?)t.Attribute("Concepto") ?? "").Trim();
                // If Debe or Haber is missing or not numeric, only that transaction is dropped;
                // the policy goes on with the rest and may fail to balance later in Planear.
                if (!Importe((string?)t.Attribute("Debe"), out var cargo) || !Importe((string?)t.Attribute("Haber"), out var abono))
                { errores.Add($"Renglón {renglonT}: la transacción de la cuenta «{cuenta}» no trae Debe y Haber numéricos."); continue; }

                // El comprobante que ampara el movimiento: solo el nacional (CompNal). Los demás comprobantes y formas
                // de pago se cuentan para el aviso.
                var comp = t.Elements().FirstOrDefault(e => e.Name.LocalName == "CompNal");
                extranjeros += t.Elements().Count(e => e.Name.LocalName is "CompNalOtr" or "CompExt" or "Cheque" or "Transferencia" or "OtrMetodoPago");

                decimal? montoCfdi = null;
                // A non-numeric MontoTotal is not an error: the line is kept without the CFDI
                // amount.
                if (comp != null && comp.Attribute("MontoTotal") is { } mt && Importe((string)mt!, out var m))
                    montoCfdi = m;

                partidas.Add(new PartidaImportada(cuenta, conceptoT, cargo, abono, renglonT,
                    ((string?)comp?.Attribute("UUID_CFDI"))?.Trim(),
                    ((string?)comp?.Attribute("RFC"))?.Trim(),
                    montoCfdi));
            }

            // A policy with no transactions is added here anyway; Planear rejects it for having no
            // lines.
            polizas.Add(new PolizaImportada(fecha, tipo ?? TipoPoliza.Diario, numero, concepto, partidas, renglon));
        }

        // The empty-file error is added only if there was no other error, so that it does not hide
        // the specific causes.
        if (polizas.Count == 0 && errores.Count == 0) errores.Add("El XML no trae ninguna póliza.");
        if (sinTipo > 0) avisos.Add($"{sinTipo} póliza(s) no dicen su tipo en el identificador (I-, E-, D-): entran como de diario.");
        if (extranjeros > 0) avisos.Add($"{extranjeros} comprobante(s) extranjeros, sin UUID, cheques o transferencias no se importan: solo el CFDI nacional (CompNal).");
        return new(polizas, errores, avisos, rfc);
    }

    /// <summary>El tipo que va al inicio del identificador: IG/ING/I ingreso, EG/EGR/E egreso, DR/D diario, ORDEN/O orden.</summary>
    public static TipoPoliza? TipoDeIdentificador(string numero)
    {
        var n = Sin(numero).TrimStart();
        if (n.Length == 0) return null;
        // El código son las letras del comienzo; los números detrás, el folio.
        var letras = new string(n.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();
        return letras switch
        {
            "IG" or "ING" or "INGRESO" or "INGRESOS" or "I" => TipoPoliza.Ingreso,
            "EG" or "EGR" or "EGRESOS" or "EGRESO" or "E" => TipoPoliza.Egreso,
            "DR" or "DIARIO" or "D" => TipoPoliza.Diario,
            "ORDEN" or "O" => TipoPoliza.Orden,
            _ => null,
        };
    }

    /// <summary>
    /// Returns 0 when the document was loaded without line information.
    /// </summary>
    private static int Linea(XElement e) => e is IXmlLineInfo li && li.HasLineInfo() ? li.LineNumber : 0;

    // ---------------------------------------------------------------------- CONTPAQi

    /// <summary>
    /// Lee las pólizas de un archivo de texto de CONTPAQi Contabilidad. Cada póliza es una línea P (fecha aaaammdd,
    /// tipo numérico y número) seguida de sus renglones: M1 el movimiento — cuenta desde la columna 4, la
    /// naturaleza 0 cargo / 1 abono en la columna 66 y el importe desde la 68 — y AD el UUID del CFDI
    /// que lo ampara. Los demás renglones se ignoran y se avisa cuántos fueron.
    /// </summary>
    public static LecturaPolizas LeerContpaqi(IReadOnlyList<string> lineas)
    {
        var errores = new List<string>();
        var avisos = new List<string>();
        var polizas = new List<PolizaImportada>();

        // P: el concepto de la póliza, hasta 100 caracteres desde la columna 41.
        const int ColConceptoPoliza = 40, AnchoConceptoPoliza = 100;
        // M1: cuenta desde la columna 4; la naturaleza 0 cargo / 1 abono es la columna 66 y el
        // importe sigue en la 68.
        const int ColCuenta = 3, AnchoCuenta = 31, ColNaturaleza = 65, ColImporte = 67;

        // Las pólizas se arman línea a línea: la P abre una póliza, los M1 sus movimientos y los AD sus UUID.
        (DateTime Fecha, TipoPoliza Tipo, string Numero, string Concepto, List<PartidaImportada> Partidas, int Renglon)? actual = null;
        // Closes the open policy, even if it was rejected; the final filter discards those. It is
        // called at each P and once at the end so the last policy is not lost.
        void Cerrar()
        {
            if (actual is { } p) polizas.Add(new(p.Fecha, p.Tipo, p.Numero, p.Concepto, p.Partidas, p.Renglon));
            actual = null;
        }

        int otros = 0;
        for (int i = 0; i < (lineas?.Count ?? 0); i++)
        {
            // The \r of a file with Windows line endings would shift nothing but would stay in the
            // concept; it is removed before measuring columns.
            var linea = (lineas![i] ?? "").TrimEnd('\r', '\n');
            int renglon = i + 1;
            if (linea.Trim().Length == 0) continue;

            if (linea.StartsWith("P ", StringComparison.Ordinal))
            {
                Cerrar();
                // Splitting after the "P" yields date, type and number as the first three fields;
                // the concept is read separately by column because it can contain spaces.
                var c = linea[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (c.Length >= 3 && DateTime.TryParseExact(c[0], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var fp)
                    && TipoDeTexto(c[1]) is { } tp)
                {
                    // El concepto, si la línea llega a la columna 41.
                    var concepto = linea.Length > ColConceptoPoliza
                        ? linea.Substring(ColConceptoPoliza, Math.Min(AnchoConceptoPoliza, linea.Length - ColConceptoPoliza)).Trim() : "";
                    actual = (fp, tp, c[2], concepto, [], renglon);
                }
                else
                {
                    errores.Add($"Renglón {renglon}: el encabezado de póliza (P) no trae fecha aaaammdd, tipo y número.");
                    // Un encabezado que no se reconoce abre una póliza marcada con renglón negativo: sus movimientos
                    // se saltan y al final no se entrega.
                    actual = (default, TipoPoliza.Diario, "", "", [], -renglon);
                }
            }
            else if (linea.StartsWith("M1", StringComparison.Ordinal))
            {
                if (actual == null) { errores.Add($"Renglón {renglon}: un movimiento (M1) antes de cualquier póliza (P)."); continue; }
                // Los movimientos de un encabezado que no se reconoció se saltan.
                if (actual.Value.Renglon < 0) continue;
                // Checking Length > ColImporte first guarantees that index 65 exists before
                // linea[ColNaturaleza] is read, and that the slice from column 68 is not empty.
                if (linea.Length <= ColImporte || linea[ColNaturaleza] is not ('0' or '1'))
                { errores.Add($"Renglón {renglon}: el movimiento no tiene la forma del layout de CONTPAQi (la naturaleza 0/1 va en la columna {ColNaturaleza + 1})."); continue; }

                var cuenta = linea.Substring(ColCuenta, Math.Min(AnchoCuenta, linea.Length - ColCuenta)).Trim();
                // El importe es el primer campo desde la columna 68; lo que sigue a los números es el concepto.
                var resto = linea[ColImporte..];
                var campos = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Negative amounts are rejected here because the sign is carried by column 66 (0
                // debit, 1 credit), never by the number.
                if (campos.Length == 0 || !Importe(campos[0], out var importe) || importe < 0)
                { errores.Add($"Renglón {renglon}: el importe del movimiento no empieza en la columna {ColImporte + 1} o no es un número."); continue; }
                // Example: with the remainder "1500.00 1 Pago de renta", it skips "1500.00" and
                // "1" and returns "Pago de renta"; if everything is numeric it returns null and
                // the concept is left empty.
                var concepto = ConceptoTrasNumeros(resto) ?? "";
                bool abono = linea[ColNaturaleza] == '1';
                actual!.Value.Partidas.Add(new(cuenta, concepto, abono ? 0m : importe, abono ? importe : 0m, renglon, null, null, null));
            }
            else if (linea.StartsWith("AD", StringComparison.Ordinal))
            {
                // Partidas.Count == 0 also covers a rejected header, whose list stays empty
                // because its movements are skipped.
                if (actual == null || actual.Value.Partidas.Count == 0) { errores.Add($"Renglón {renglon}: un UUID (AD) sin movimiento al cual asociarlo."); continue; }
                var uuid = linea.Substring(2).Trim();
                var partidas = actual.Value.Partidas;
                // A records are bound to the last M1 seen; a second AD after the same movement
                // replaces the first UUID. A movement rejected above adds no entry, so its AD
                // falls on the previous valid movement.
                partidas[^1] = partidas[^1] with { Uuid = uuid };
            }
            else otros++;
        }
        Cerrar();

        if (otros > 0) avisos.Add($"{otros} renglón(es) que no son P, M1 ni AD se ignoraron.");
        if (polizas.Count == 0 && errores.Count == 0) errores.Add("El archivo no trae ninguna póliza (renglones P).");
        // Headers that failed to parse carry a negative Renglon, so this filter drops them; the
        // "no policies" check above still counts them, so a file with only bad P lines reports its
        // header errors and not the empty-file error.
        return new(polizas.Where(p => p.Renglon > 0).ToList(), errores, avisos, null);
    }

    /// <summary>Lo que viene después de los números del M1: el concepto del movimiento. Se saltan los campos
    /// numéricos; desde el primero que no es un número, lo que queda es el concepto.</summary>
    private static string? ConceptoTrasNumeros(string resto)
    {
        int i = 0;
        while (i < resto.Length)
        {
            while (i < resto.Length && resto[i] == ' ') i++;
            int desde = i;
            while (i < resto.Length && resto[i] != ' ') i++;
            var campo = resto[desde..i];
            // An empty field only occurs at the end of the text, after the trailing spaces are
            // skipped, so this is the exit with no concept.
            if (campo.Length == 0) break;
            if (!decimal.TryParse(campo, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                return resto[desde..].Trim();
        }
        return null;
    }

    // ---------------------------------------------------------------------- cuentas

    /// <summary>Una cuenta solo con letras y dígitos, en mayúsculas: «1020/0001234» y «102000001234» son la misma.</summary>
    public static string SinSeparadores(string cuenta) =>
        new string((cuenta ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Resuelve cada cuenta del archivo contra el catálogo del libro. Exacta por código; si no, por el código sin
    /// separadores — y solo si hay una sola cuenta así; la asignación hecha a mano manda sobre las dos. Lo que no se
    /// resuelve, o va a una cuenta de título o inactiva, lleva su problema.
    /// </summary>
    public static Dictionary<string, CuentaResuelta> ResolverCuentas(
        IEnumerable<string> origen, IReadOnlyList<CuentaCatalogoImportacion> catalogo, IReadOnlyDictionary<string, int>? asignadas)
    {
        var porId = catalogo.ToDictionary(c => c.IdCuenta);
        // If the catalog repeats a code (ignoring case and spaces) the first one is used; the
        // separator-free match instead keeps the list to detect ambiguity.
        var porCodigo = catalogo.GroupBy(c => c.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var porCodigoLimpio = catalogo.GroupBy(c => SinSeparadores(c.Codigo)).ToDictionary(g => g.Key, g => g.ToList());

        var resueltas = new Dictionary<string, CuentaResuelta>(StringComparer.OrdinalIgnoreCase);
        foreach (var codigoArchivo in origen.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var codigo = (codigoArchivo ?? "").Trim();
            // Two codes that differ only by surrounding spaces become the same key after Trim; the
            // first resolution stands.
            if (resueltas.ContainsKey(codigo)) continue;
            if (codigo.Length == 0) { resueltas[codigo] = new(codigo, null, null, ComoSeResolvio.SinResolver, "La partida no trae cuenta."); continue; }

            CuentaCatalogoImportacion? cuenta = null;
            var como = ComoSeResolvio.SinResolver;
            var problema = "";

            // A manual assignment is checked before the exact match, so it wins even when the code
            // does exist in the catalog.
            if (asignadas != null && asignadas.TryGetValue(codigo, out int idAsignada))
            {
                if (porId.TryGetValue(idAsignada, out var c)) { cuenta = c; como = ComoSeResolvio.Asignada; }
                else problema = "La cuenta a la que se asignó ya no existe en el catálogo: asígnela otra vez.";
            }
            else if (porCodigo.TryGetValue(codigo, out var exacta)) { cuenta = exacta; como = ComoSeResolvio.Exacta; }
            else if (porCodigoLimpio.TryGetValue(SinSeparadores(codigo), out var porLimpio))
            {
                // With more than one candidate nothing is chosen: "1020-01" and "10-2001" both
                // clean to "102001" and it is not guessed which one it is.
                if (porLimpio.Count == 1) { cuenta = porLimpio[0]; como = ComoSeResolvio.SinSeparadores; }
                else problema = $"Sin separadores coincide con {porLimpio.Count} cuentas del catálogo ({string.Join(", ", porLimpio.Select(x => x.Codigo))}): asígnela a mano.";
            }
            else problema = "No está en el catálogo: asígnela a una cuenta que sí exista.";

            // Title and inactive problems are checked even when the account came from a manual
            // assignment, so an assignment cannot be used to post to those accounts.
            if (cuenta != null)
            {
                if (cuenta.DeTitulo) problema = "Va a " + cuenta.Codigo + ", que es una cuenta de TÍTULO (acumula, no recibe partidas): asígnela a una de detalle.";
                else if (!cuenta.Activa) problema = "Va a " + cuenta.Codigo + ", que está INACTIVA: actívela en el catálogo o asígnela a otra.";
            }
            resueltas[codigo] = new(codigo, cuenta?.IdCuenta, cuenta?.Codigo, como, problema);
        }
        return resueltas;
    }

    /// <summary>La clave con que se reconoce que una póliza ya se importó: formato, fecha, tipo y número.</summary>
    public static string ClaveOrigen(FormatoImportacionPolizas formato, PolizaImportada p) =>
        $"{(int)formato}|{p.Fecha:yyyyMMdd}|{(int)p.Tipo}|{p.Numero.Trim().ToUpperInvariant()}";

    /// <summary>
    /// El plan de la importación: qué se captura, qué se salta como ya importado, los errores que no dejan cuadrar y
    /// las cuentas a resolver. Una póliza que no cuadra NO se captura ni se salta: es un error, se corrige el archivo.
    /// </summary>
    public static PlanImportacionPolizas Planear(
        FormatoImportacionPolizas formato, LecturaPolizas lectura, IReadOnlyList<CuentaCatalogoImportacion> catalogo,
        IReadOnlyDictionary<string, int>? asignadas, ISet<string> yaImportadas, string? rfcLibro = null)
    {
        var errores = new List<string>(lectura.Errores);

        // El XML del SAT trae el RFC: si no es el del libro, se están cargando las pólizas de
        // otra razón social.
        var rfcArchivo = (lectura.Rfc ?? "").Trim().ToUpperInvariant();
        var rfcDelLibro = (rfcLibro ?? "").Trim().ToUpperInvariant();
        // It is compared only when both RFCs are present; CONTPAQi and the template do not provide
        // one and always pass.
        if (rfcArchivo.Length > 0 && rfcDelLibro.Length > 0 && rfcArchivo != rfcDelLibro)
            errores.Add($"El archivo es del RFC {rfcArchivo} y el libro elegido es del RFC {rfcDelLibro}: elija la razón social de ese RFC.");

        var cuentas = ResolverCuentas(lectura.Polizas.SelectMany(p => p.Partidas).Select(x => x.Cuenta), catalogo, asignadas);
        // Ordered by code so the error list comes out the same on every run, whatever the
        // dictionary order.
        foreach (var c in cuentas.Values.Where(c => c.Problema.Length > 0).OrderBy(c => c.Origen, StringComparer.Ordinal))
            errores.Add("Cuenta «" + c.Origen + "»: " + c.Problema);

        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var aCapturar = new List<PolizaImportada>();
        var omitidas = new List<PolizaOmitida>();
        foreach (var p in lectura.Polizas)
        {
            var lugar = $"La póliza «{p.Numero}» del {p.Fecha.ToString("dd/MM/yyyy", Mx)} (renglón {p.Renglon})";
            var clave = ClaveOrigen(formato, p);
            // The key is the one from ClaveOrigen, so two policies with the same date, type and
            // number, in any case, count as duplicates, even if their lines differ.
            if (!vistas.Add(clave)) { errores.Add(lugar + " está DOS veces en el archivo."); continue; }
            if (p.Partidas.Count == 0) { errores.Add(lugar + " no tiene partidas."); continue; }

            // Cada partida lleva su importe en positivo y de un solo lado: cargo o abono.
            var negativa = p.Partidas.FirstOrDefault(x => x.Cargo < 0 || x.Abono < 0 || (x.Cargo != 0 && x.Abono != 0));
            if (negativa != null)
            { errores.Add($"{lugar}: el renglón {negativa.Renglon} trae un importe negativo o cargo Y abono a la vez; un contra-asiento se escribe con su lado, no con signo."); continue; }

            var descuadre = p.Cargos - p.Abonos;
            // With a 0.01 tolerance, debits 100.00 against credits 99.995 pass, while 100.00
            // against 99.99 is rejected because the difference reaches the limit.
            if (Math.Abs(descuadre) >= ToleranciaCuadre)
            { errores.Add($"{lugar} NO CUADRA: cargos {p.Cargos.ToString("N2", Mx)} contra abonos {p.Abonos.ToString("N2", Mx)} (diferencia {descuadre.ToString("N2", Mx)})."); continue; }

            // The already-imported check comes last: a file policy that does not balance is
            // reported as an error even if it was imported before.
            if (yaImportadas.Contains(clave)) omitidas.Add(new(p, "ya se importó antes (sigue en el libro)"));
            else aCapturar.Add(p);
        }

        return new(aCapturar, omitidas, errores, cuentas);
    }

    // ---------------------------------------------------------------------- huella

    /// <summary>La huella SHA-256 del archivo: si se abre la misma plantilla o el mismo XML otra vez, es el mismo.</summary>
    public static string Huella(byte[] contenido) => Convert.ToHexString(SHA256.HashData(contenido ?? []));

    private const decimal ToleranciaCuadre = 0.01m;
    private static readonly System.Globalization.CultureInfo Mx = System.Globalization.CultureInfo.GetCultureInfo("es-MX");

    // ---------------------------------------------------------------------- plantilla

    /// <summary>Los encabezados de la hoja de captura: una fila por partida, con la póliza a la que pertenece.</summary>
    public static readonly string[] EncabezadosPlantilla =
        ["Póliza", "Fecha", "Tipo", "Concepto de la póliza", "Cuenta", "Concepto", "Cargo", "Abono", "UUID", "RFC", "Monto del CFDI"];

    /// <summary>Las filas de ejemplo de la plantilla: una póliza de diario de nómina.</summary>
    public static IReadOnlyList<string[]> EjemploPlantilla() =>
    [
        new[] { "1", "31/01/2026", "Diario", "Nómina de la primera quincena", "601-01-000", "Sueldos", "10000.00", "", "", "", "" },
        new[] { "1", "31/01/2026", "Diario", "", "216-01-000", "ISR retenido", "", "850.00", "", "", "" },
        new[] { "1", "31/01/2026", "Diario", "", "102-01-000", "Pago de la nómina", "", "9150.00", "", "", "" },
    ];

    /// <summary>Lee la hoja de captura: una fila por partida, con su póliza, fecha y tipo. Las columnas se encuentran
    /// por su nombre, sin importar su orden ni las que sobren; si falta una indispensable, ni se intenta el resto
    /// del archivo.</summary>
    public static LecturaPolizas LeerPlantilla(IReadOnlyList<string[]> celdas)
    {
        string Celda(string[] lt, int c) => c < 0 || c >= lt.Length ? "" : (lt[c] ?? "").Trim();

        // El renglón de los nombres de las columnas: el primero, entre los 20 de arriba, que trae la columna Cuenta.
        int enc = -1;
        // Only the first 20 rows are searched; a header further down goes undetected and the file
        // is rejected whole.
        for (int i = 0; i < (celdas?.Count ?? 0) && i < 20; i++)
            if (celdas![i].Any(c => Llave(c) == "cuenta")) { enc = i; break; }
        if (enc < 0) return new([], ["No se encontró el renglón de encabezados: la plantilla necesita al menos las columnas Póliza, Fecha, Cuenta, Cargo y Abono."], [], null);

        var h = celdas![enc];
        // Cada columna se reconoce por cualquiera de sus nombres.
        int CI(params string[] nombres) { for (int i = 0; i < h.Length; i++) if (nombres.Contains(Llave(h[i]))) return i; return -1; }

        int cPoliza = CI("poliza", "numero", "numerodepoliza", "folio");
        int cFecha = CI("fecha");
        int cTipo = CI("tipo", "tipodepoliza");
        int cConceptoP = CI("conceptodelapoliza", "conceptopoliza", "conceptogeneral");
        int cCuenta = CI("cuenta", "numerodecuenta", "numcta");
        int cConcepto = CI("concepto", "conceptodelmovimiento", "conceptopartida", "descripcion");
        int cCargo = CI("cargo", "debe", "cargos");
        int cAbono = CI("abono", "haber", "abonos");
        int cUuid = CI("uuid", "foliofiscal");
        int cRfc = CI("rfc");
        int cMonto = CI("montodelcfdi", "montocfdi", "montototal");

        var faltan = new List<string>();
        if (cPoliza < 0) faltan.Add("Póliza");
        if (cFecha < 0) faltan.Add("Fecha");
        if (cCuenta < 0) faltan.Add("Cuenta");
        if (cCargo < 0) faltan.Add("Cargo");
        if (cAbono < 0) faltan.Add("Abono");
        if (faltan.Count > 0)
            return new([], ["A la plantilla le faltan las columnas: " + string.Join(", ", faltan) + "."], [], null);

        var errores = new List<string>();
        var avisos = new List<string>();
        // Los renglones no llegan agrupados: se juntan por póliza, tipo y fecha. El concepto de la póliza es el de
        // la primera fila que lo traiga.
        var grupos = new List<(string Llave, DateTime Fecha, TipoPoliza Tipo, string Num, string Concepto, List<PartidaImportada> Partidas, int Renglon)>();
        var idx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int vacias = 0;

        for (int i = enc + 1; i < celdas!.Count; i++)
        {
            var lt = celdas[i];
            int numRenglon = i + 1;
            // Blank rows are skipped without an error or a count, unlike rows that have data but
            // no amounts.
            if (lt.All(string.IsNullOrWhiteSpace)) continue;

            var numero = Celda(lt, cPoliza);
            var cuenta = Celda(lt, cCuenta);
            if (numero.Length == 0) { errores.Add($"Renglón {numRenglon}: no dice a qué póliza pertenece (columna Póliza)."); continue; }

            if (!EstadoCuentaLector.TryFecha(Celda(lt, cFecha), "dd/MM/yyyy", out var fecha))
            { errores.Add($"Renglón {numRenglon}: la fecha «{Celda(lt, cFecha)}» no es válida (día/mes/año)."); continue; }

            var tipo = TipoPoliza.Diario;
            var tipoTexto = Celda(lt, cTipo);
            if (tipoTexto.Length > 0)
            {
                if (TipoDeTexto(tipoTexto) is { } t) tipo = t;
                else { errores.Add($"Renglón {numRenglon}: el tipo «{tipoTexto}» no se reconoce (Ingreso, Egreso, Diario u Orden)."); continue; }
            }

            var varCargo = Celda(lt, cCargo);
            var varAbono = Celda(lt, cAbono);
            decimal cargo = 0, abono = 0;
            if (varCargo.Length > 0 && !ImporteTexto(varCargo, out cargo)) { errores.Add($"Renglón {numRenglon}: el cargo «{varCargo}» no es un importe."); continue; }
            if (varAbono.Length > 0 && !ImporteTexto(varAbono, out abono)) { errores.Add($"Renglón {numRenglon}: el abono «{varAbono}» no es un importe."); continue; }
            // Zero in both debit and credit counts as empty: "0.00" in both columns is also
            // skipped with only a notice.
            if (cargo == 0 && abono == 0) { vacias++; continue; }   // renglón sin cargo ni abono: se omite y se avisa

            decimal? monto = null;
            var varMonto = Celda(lt, cMonto);
            if (varMonto.Length > 0) { if (ImporteTexto(varMonto, out var m)) monto = m; else { errores.Add($"Renglón {numRenglon}: el monto del CFDI «{varMonto}» no es un importe."); continue; } }

            // Una póliza es lo que comparte número, tipo y fecha.
            string llave = $"{numero}|{(int)tipo}|{fecha:yyyyMMdd}";
            if (!idx.TryGetValue(llave, out int g)) { idx[llave] = g = grupos.Count; grupos.Add((llave, fecha, tipo, numero, Celda(lt, cConceptoP), [], numRenglon)); }
            else if (grupos[g].Concepto.Length == 0 && Celda(lt, cConceptoP).Length > 0) grupos[g] = grupos[g] with { Concepto = Celda(lt, cConceptoP) };

            grupos[g].Partidas.Add(new(cuenta, Celda(lt, cConcepto), cargo, abono, numRenglon,
                Celda(lt, cUuid) is { Length: > 0 } u ? u : null,
                Celda(lt, cRfc) is { Length: > 0 } r ? r : null, monto));
        }
        if (vacias > 0) avisos.Add($"{vacias} renglón(es) sin cargo ni abono se omitieron.");

        var polizas = grupos.Select(g => new PolizaImportada(g.Fecha, g.Tipo, g.Num,
            g.Concepto.Length > 0 ? g.Concepto : g.Partidas.FirstOrDefault()?.Concepto ?? "",
            g.Partidas, g.Renglon)).ToList();

        if (polizas.Count == 0 && errores.Count == 0) errores.Add("La plantilla no trae ninguna partida.");
        return new(polizas, errores, avisos, null);
    }

    /// <summary>«1»/«ingreso», «2»/«egreso», «3»/«diario», «4»/«orden» — o el identificador con su código al frente.</summary>
    public static TipoPoliza? TipoDeTexto(string texto)
    {
        // Llave removes hyphens and spaces before the switch, so "I-15" becomes "i15" and resolves
        // as Ingreso through its leading letters.
        var t = Llave(texto);
        return t switch
        {
            "1" => TipoPoliza.Ingreso,
            "2" => TipoPoliza.Egreso,
            "3" => TipoPoliza.Diario,
            "4" => TipoPoliza.Orden,
            _ => TipoDeIdentificador(t),
        };
    }

    // Los montos de la plantilla con los separadores de México: «1,234.56» — coma de miles, punto
    // de decimales. Una coma fuera de su lugar no se adivina: el importe se rechaza y
    // el renglón avisa.
    private static readonly System.Text.RegularExpressions.Regex ConMiles =
        new(@"^\d{1,3}(,\d{3})+(\.\d+)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool ImporteTexto(string? s, out decimal v)
    {
        v = 0;
        var t = (s ?? "").Trim().Replace("$", "").Replace(" ", "").Replace("\u00A0", "");
        // Example: "1,234.56" passes and becomes 1234.56; "1,23" or "12,34.5" are rejected.
        // Without a comma the text goes straight to TryImporte with '.' as the decimal point.
        if (t.Contains(','))
        {
            // The sign is removed only for the pattern check; it is kept in the text that gets
            // converted.
            var sinSigno = t.TrimStart('-', '+');
            if (!ConMiles.IsMatch(sinSigno)) return false;   // mal puesta: no se improvisa
            t = t.Replace(",", "");
        }
        return EstadoCuentaLector.TryImporte(t, '.', out v);
    }

    // ---------------------------------------------------------------------- lectura del texto

    private static bool Importe(string? s, out decimal v) =>
        decimal.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out v);

    private static string Sin(string? s) => (s ?? "").Trim();

    /// <summary>«Póliza» == «poliza»: sin acentos, sin espacios, sin mayúsculas, para reconocer el encabezado de la plantilla.</summary>
    public static string Llave(string? s)
    {
        var t = (s ?? "").Trim().Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(t.Length);
        // FormD splits "ó" into "o" plus an accent mark; the mark is discarded and any
        // non-alphanumeric character is dropped, so "Número de póliza" becomes "numerodepoliza".
        foreach (var c in t)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
        return b.ToString();
    }
}
