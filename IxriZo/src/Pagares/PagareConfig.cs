using IxriZo.Configuracion;
using IxriZo.Core.Pagares;
using IxriZo.Helpers;

namespace IxriZo.Pagares;

/// <summary>
/// Datos capturados por el negocio que alimentan el pagaré: los mismos para todo pagaré que se
/// emita hasta que el negocio los cambie. El beneficiario se toma de la identidad de la empresa
/// (<see cref="EmpresaIdentidad"/>); lo demás es propio del pagaré y se lee de la configuración
/// con el alcance de tienda y caja.
/// </summary>
public sealed class PagareConfig
{
    public const string ClaveLugarSuscripcion = "PAGARE_LUGAR_SUSCRIPCION";
    public const string ClaveLugarPago = "PAGARE_LUGAR_PAGO";
    public const string ClaveInteresMoratorio = "PAGARE_INTERES_MORATORIO";
    public const string ClaveNoNegociable = "PAGARE_NO_NEGOCIABLE";
    public const string ClaveParcialidades = "PAGARE_PARCIALIDADES";
    public const string ClaveDiasEntreParcialidades = "PAGARE_DIAS_ENTRE_PARCIALIDADES";

    /// <summary>Número de abonos por defecto.</summary>
    public const int ParcialidadesPredeterminadas = 1;

    /// <summary>Cadencia por defecto: mensual.</summary>
    public const int DiasEntreParcialidadesPredeterminados = 30;

    /// <summary>Ciudad donde se firma. Obligatoria para emitir.</summary>
    public string LugarSuscripcion { get; set; } = "";

    /// <summary>
    /// Ciudad donde el cliente debe pagar el pagaré. Si está vacía se usa el lugar de suscripción.
    /// </summary>
    public string LugarPago { get; set; } = "";

    /// <summary>
    /// Porcentaje de interés moratorio. Nulo cuando no se capturó ninguno.
    /// </summary>
    public decimal? InteresMoratorioPct { get; set; }

    /// <summary>
    /// Indica si el pagaré es no negociable. Encendido por defecto.
    /// </summary>
    public bool NoNegociable { get; set; } = true;

    /// <summary>Número de abonos del crédito. Entre 1 y 120.</summary>
    public int Parcialidades { get; set; } = ParcialidadesPredeterminadas;

    /// <summary>
    /// Alias of Parcialidades with no storage of its own; writing either one changes both.
    /// </summary>
    public int NumeroParcialidades
    {
        get => Parcialidades;
        set => Parcialidades = value;
    }

    /// <summary>Días entre un vencimiento y el siguiente abono. Solo importa con más de un abono.</summary>
    public int DiasEntreParcialidades { get; set; } = DiasEntreParcialidadesPredeterminados;

    /// <summary>
    /// Never read or written by Cargar or Guardar, so it keeps "MXN" unless code sets it.
    /// </summary>
    public string Moneda { get; set; } = "MXN";

    /// <summary>
    /// Lugar de pago; si está vacío, el de suscripción.
    /// </summary>
    public string LugarPagoEfectivo
        => string.IsNullOrWhiteSpace(LugarPago) ? (LugarSuscripcion ?? "").Trim() : LugarPago.Trim();

    /// <summary>Beneficiario tomado de la identidad de la empresa, leído una sola vez.</summary>
    public PagareBeneficiario Beneficiario => _beneficiario ??= ObtenerBeneficiario();

    /// <summary>Nombre del beneficiario.</summary>
    public string BeneficiarioNombre => Beneficiario.Nombre;

    /// <summary>RFC del beneficiario.</summary>
    public string BeneficiarioRFC => Beneficiario.RFC;

    /// <summary>Domicilio completo del beneficiario.</summary>
    public string BeneficiarioDomicilio => Beneficiario.Domicilio;

    /// <summary>
    /// Lo escrito en el interés moratorio no es un porcentaje: se distingue de “vacío”, cuyo
    /// significado de negocio es “sin interés moratorio”.
    /// </summary>
    public bool InteresNoLegible { get; private set; }

    private PagareBeneficiario? _beneficiario;

    /// <summary>Mensaje del error ocurrido al leer la configuración; vacío si se leyó bien.</summary>
    private string _errorCarga = "";

    /// <summary>Lee la configuración con el alcance de esta caja (contexto del proceso).</summary>
    public static PagareConfig Cargar()
    {
        (int? idTienda, int? idCaja) = ConfigService.ContextoScope();
        return CargarScoped(idTienda, idCaja);
    }

    /// <summary>Lee la configuración para una caja y tienda explícitas (la pantalla de captura).</summary>
    public static PagareConfig CargarScoped(int? idTienda, int? idCaja)
    {
        PagareConfig c = new();
        try
        {
            ConfigService config = new();
            string Leer(string clave) => (config.GetScoped(clave, idTienda, idCaja) ?? "").Trim();

            c.LugarSuscripcion = Leer(ClaveLugarSuscripcion);
            c.LugarPago = Leer(ClaveLugarPago);
            // Both outputs are kept: null with ilegible false means no late interest, while null
            // with ilegible true means unreadable text, which blocks issuing.
            c.InteresMoratorioPct = ParsearPorcentaje(Leer(ClaveInteresMoratorio), out bool ilegible);
            c.InteresNoLegible = ilegible;
            c.NoNegociable = EsVerdadero(Leer(ClaveNoNegociable), predeterminado: true);
            c.Parcialidades = ParsearEntero(Leer(ClaveParcialidades), ParcialidadesPredeterminadas);
            c.DiasEntreParcialidades = ParsearEntero(Leer(ClaveDiasEntreParcialidades), DiasEntreParcialidadesPredeterminados);
            // LugarPago is filled with the signing city here, so Guardar after Cargar writes that
            // city under ClaveLugarPago; an empty payment city does not survive a load and save.
            if (c.LugarPago.Length == 0)
            {
                c.LugarPago = c.LugarSuscripcion;
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown: the caller still gets an instance with the values
            // read up to the failure, and ValidarConfiguracion blocks issuing until the read
            // succeeds.
            c._errorCarga = ex.Message;
            AppLogger.Error("[PagareConfig.CargarScoped] no se pudo leer la configuración del pagaré", ex);
        }
        return c;
    }

    /// <summary>Guarda con el alcance de la tienda de esta caja (contexto del proceso).</summary>
    public void Guardar()
    {
        (int? idTienda, _) = ConfigService.ContextoScope();
        // The parameterless save always writes at store scope with a null till, even though Cargar
        // reads with both store and till.
        Guardar(idTienda, idCaja: null);
    }

    /// <summary>
    /// Guarda con el alcance que se eligió en la pantalla.
    /// </summary>
    public void Guardar(int? idTienda, int? idCaja)
    {
        ConfigService config = new();
        // Late interest is written with invariant culture and at most four decimals, so 3.5 is
        // stored as "3.5", which ParsearPorcentaje reads back through its invariant branch.
        foreach (KeyValuePair<string, string> par in ParesParaGuardar())
        {
            // The trailing false is passed to SetScoped on every key; the same flag applies to the
            // whole set of pairs.
            config.SetScoped(par.Key, par.Value ?? string.Empty, idTienda, idCaja, false);
        }
    }

    /// <summary>Las claves y valores que escribe <see cref="Guardar()"/>.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> ParesParaGuardar() =>
    [
        new(ClaveLugarSuscripcion, (LugarSuscripcion ?? "").Trim()),
        new(ClaveLugarPago, (LugarPago ?? "").Trim()),
        new(
            ClaveInteresMoratorio,
            InteresMoratorioPct.HasValue
                ? InteresMoratorioPct.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                : ""),
        new(ClaveNoNegociable, NoNegociable ? "1" : "0"),
        new(ClaveParcialidades, Parcialidades.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        new(ClaveDiasEntreParcialidades, DiasEntreParcialidades.ToString(System.Globalization.CultureInfo.InvariantCulture))
    ];

    /// <summary>
    /// Beneficiario de la identidad de la empresa, normalizado. Si no se puede leer, uno vacío.
    /// </summary>
    public static PagareBeneficiario ObtenerBeneficiario()
    {
        try
        {
            EmpresaIdentidad empresa = new();
            return new PagareBeneficiario
            {
                Nombre = (empresa.RazonSocial ?? "").Trim(),
                RFC = (empresa.RFC ?? "").Trim(),
                Domicilio = (empresa.Direccion ?? "").Trim()
            };
        }
        catch (Exception ex)
        {
            AppLogger.Error("[PagareConfig.ObtenerBeneficiario] no se pudo leer la identidad de la empresa", ex);
            // An empty payee is returned on failure, so the caller is not interrupted;
            // ValidarConfiguracion then reports the missing company name.
            return new PagareBeneficiario();
        }
    }

    /// <summary>Datos que impiden emitir; vacía cuando la configuración alcanza para un pagaré en regla.</summary>
    public IReadOnlyList<string> ValidarConfiguracion(PagareBeneficiario? beneficiario = null)
    {
        List<string> problemas = new();
        if (_errorCarga.Length > 0) { problemas.Add("No se pudo leer la configuración del pagaré: " + _errorCarga); return problemas; }
        // A payee passed in replaces the cached one, so the same check applies to whichever payee
        // AplicarA would write.
        if (!(beneficiario ?? Beneficiario).EstaCompleto)
        {
            problemas.Add("Falta la razón social de la empresa (el beneficiario del pagaré: a quién se le paga). " +
                "Se captura en Configuración → Generales, sección Datos de empresa.");
        }
        if (string.IsNullOrWhiteSpace(LugarSuscripcion))
        {
            problemas.Add("Falta la ciudad donde se firma el pagaré. Se captura en Configuración → Generales, sección Pagaré (ciudad donde se firma).");
        }
        if (string.IsNullOrWhiteSpace(LugarPagoEfectivo))
        {
            problemas.Add("Falta la ciudad donde el cliente debe pagar. Se captura en Configuración → Generales, sección Pagaré (ciudad donde se paga).");
        }
        if (Parcialidades is < 1 or > 120)
        {
            problemas.Add("El número de pagos del crédito debe estar entre 1 y 120.");
        }
        // The checks are exclusive: with a negative spacing only that error appears, and zero days
        // is rejected only when there is more than one instalment.
        if (DiasEntreParcialidades < 0)
        {
            problemas.Add("Los días entre pagos no pueden ser negativos: el último abono vencería antes que el primero.");
        }
        else if (Parcialidades > 1 && DiasEntreParcialidades == 0)
        {
            problemas.Add("Con más de un pago hay que indicar cuántos días van entre uno y otro; con cero, todos los pagarés vencerían el mismo día.");
        }
        if (InteresMoratorioPct.HasValue && InteresMoratorioPct.Value < 0)
        {
            problemas.Add("El interés moratorio no puede ser negativo.");
        }
        if (InteresNoLegible)
        {
            problemas.Add("El interés moratorio capturado no se entiende. Escríbalo como número (por ejemplo 3 o 3.5) o déjelo vacío si no se pacta ninguno. Se captura en Configuración → Generales, sección Pagaré.");
        }
        // Only the length is checked here; AplicarA trims and upper-cases the code, so "mxn "
        // reaches the request as "MXN".
        if (string.IsNullOrWhiteSpace(Moneda) || Moneda.Trim().Length != 3)
        {
            problemas.Add("La moneda del pagaré debe ser un código de tres letras (MXN).");
        }
        return problemas;
    }

    public IReadOnlyList<string> Validar() => ValidarConfiguracion(null);

    public bool SePuedeEmitir(PagareBeneficiario? beneficiario = null) => ValidarConfiguracion(beneficiario).Count == 0;

    /// <summary>Vuelca estos datos sobre una solicitud de impresión, para un crédito en particular.</summary>
    public void AplicarA(PagareSolicitud solicitud, PagareBeneficiario? beneficiario = null)
    {
        // Checked before any field is written, so a null request leaves nothing half-filled.
        if (solicitud is null)
        {
            throw new ArgumentNullException(nameof(solicitud));
        }
        PagareBeneficiario efectivo = beneficiario ?? Beneficiario;
        solicitud.LugarSuscripcion = (LugarSuscripcion ?? "").Trim();
        solicitud.LugarPago = LugarPagoEfectivo;
        solicitud.Moneda = (Moneda ?? "").Trim().ToUpperInvariant();
        solicitud.InteresMoratorioPct = InteresMoratorioPct;
        solicitud.NoNegociable = NoNegociable;
        solicitud.NumeroParcialidades = Parcialidades;
        solicitud.DiasEntreParcialidades = DiasEntreParcialidades;
        solicitud.BeneficiarioNombre = efectivo.Nombre;
        solicitud.BeneficiarioRFC = efectivo.RFC;
        solicitud.BeneficiarioDomicilio = efectivo.Domicilio;
    }

    /// <summary>
    /// Porcentaje tolerante a lo que se captura: admite el símbolo “%” y se lee con la cultura
    /// invariante o, si no, con la actual.
    /// </summary>
    private static decimal? ParsearPorcentaje(string valor, out bool ilegible)
    {
        ilegible = false;
        // A trailing "%" is dropped, so "3.5 %" and "3.5" give the same value; an empty result
        // means no late interest rather than an unreadable one.
        string crudo = (valor ?? "").Trim().TrimEnd('%').Trim();
        if (crudo.Length == 0)
        {
            return null;
        }
        // Invariant culture is tried first, so "3.5" reads as 3.5 everywhere; only text it
        // rejects, such as "3,5", falls back to the current culture.
        if (decimal.TryParse(crudo, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal invariante)
            || decimal.TryParse(crudo, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out invariante))
        {
            return invariante;
        }
        ilegible = true;
        AppLogger.Warn("[PagareConfig] interés moratorio ilegible ('" + crudo + "'): no se emitirá hasta corregirlo.", null);
        return null;
    }

    private static int ParsearEntero(string valor, int predeterminado)
    {
        string crudo = (valor ?? "").Trim();
        if (crudo.Length == 0)
        {
            return predeterminado;
        }
        // Text that does not parse gives the default, not an error, so "abc" gives one instalment
        // every 30 days; out-of-range numbers such as 0 or 500 pass through and are rejected by
        // ValidarConfiguracion.
        return int.TryParse(crudo, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parseado)
            ? parseado
            : predeterminado;
    }

    private static bool EsVerdadero(string valor, bool predeterminado)
    {
        string crudo = (valor ?? "").Trim();
        if (crudo.Length == 0)
        {
            return predeterminado;
        }
        if (crudo == "1" || crudo.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || crudo.Equals("SI", StringComparison.OrdinalIgnoreCase) || crudo.Equals("SÍ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Anything other than these words, such as "maybe", returns the default below, so the
        // non-negotiable flag stays on unless it is switched off explicitly.
        if (crudo == "0" || crudo.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
            || crudo.Equals("NO", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Un valor que no se entiende no decide por nadie.
        return predeterminado;
    }
}
