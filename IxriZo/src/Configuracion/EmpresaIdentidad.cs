/*
 * Builds the issuer identity for documents by resolving every field once in the constructor. RFC
 * and business name take the fiscal master value when it is non-blank and otherwise fall back to
 * configuration keys. Tax regime and place of issue come only from the master, and the other
 * fields come only from configuration. Configuration lookups check the system settings first, then
 * a local settings service created on first need.
 */
using IxriZo.Fiscal;
using IxriZo.Helpers;

namespace IxriZo.Configuracion;

/// <summary>Identidad del emisor para documentos (PDF/CFDI): maestro SAT + gestión del sistema.</summary>
internal sealed class EmpresaIdentidad
{
    public string RFC { get; }
    public string RazonSocial { get; }
    public string? NombreComercial { get; }
    public string RegimenFiscal { get; }
    public string LugarExpedicion { get; }
    public string DomicilioExpedicion { get; }
    public string Direccion { get; }
    public string Telefono { get; }
    public string Correo { get; }

    public EmpresaIdentidad() : this(new FiscalConfig(), null) { }

    public EmpresaIdentidad(FiscalConfig fiscal, SystemConfigService cfg)
    {
        // Without a supplied service, a new system configuration is created and loaded here; the
        // parameterless constructor always takes this path.
        var sistema = cfg ?? CargarSistema();
        ConfigService respaldo = null;

        string Maestro(string maestro, string respaldo)
        {
            if (string.IsNullOrWhiteSpace(maestro)) return respaldo?.Trim() ?? string.Empty;
            return maestro.Trim();
        }

        RFC = Maestro(fiscal?.RFC, Opcional("GEN_RFC", "RFC"));
        RazonSocial = Maestro(fiscal?.RazonSocial, Opcional("GEN_RAZON_SOCIAL", "RPT_NOMBRE_EMPRESA", "RAZON_SOCIAL"));
        NombreComercial = Opcional("GEN_NOMBRE_COMERCIAL");
        DomicilioExpedicion = Opcional("GEN_DOMICILIO_EXPEDICION");
        RegimenFiscal = (fiscal?.RegimenFiscal ?? string.Empty).Trim();
        LugarExpedicion = (fiscal?.LugarExpedicion ?? string.Empty).Trim();
        Direccion = Opcional("GEN_DIRECCION", "RPT_DIRECCION", "EMPRESA_DIRECCION", "DIRECCION");
        Telefono = Opcional("GEN_TELEFONO", "RPT_TELEFONO", "EMPRESA_TELEFONO", "TELEFONO");
        Correo = Opcional("GEN_CORREO", "RPT_CORREO", "EMPRESA_CORREO", "CORREO");

        static SystemConfigService CargarSistema()
        {
            var c = new SystemConfigService();
            c.Load();
            return c;
        }

        ConfigService Local() => respaldo ??= new ConfigService();

        string Opcional(params string[] llaves)
        {
            // Keys are tried in order, system before local for each, so RFC checks GEN_RFC system,
            // GEN_RFC local, RFC system, then RFC local; the first non-blank value wins.
            foreach (var k in llaves)
            {
                var v = sistema.Get(k);
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                try
                {
                    // A failing local lookup is logged at debug level and the search continues
                    // with the next key; system lookups are not wrapped.
                    var l = Local().Get(k);
                    if (!string.IsNullOrWhiteSpace(l)) return l.Trim();
                }
                catch (Exception ex) { AppLogger.Debug($"[EmpresaIdentidad] {k}: {ex.Message}"); }
            }
            return string.Empty;
        }
    }
}
