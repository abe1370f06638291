using System;
using System.Diagnostics.CodeAnalysis;
using IxriZo.Configuracion;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Ventas;

/// <summary>
/// Políticas del POS sobre el vendedor: si la venta exige
/// vendedor asignado y cuál es el vendedor por default. Las llaves viven en
/// CONFIGURACION con default SEGURO: exige=false (nadie lo obliga a elegir),
/// defaultId=0 (sin default). Es una política del cajero, no de la importación.
/// </summary>
public static class VendedorPosConfig
{
    public const string ClaveExige    = "POS_EXIGE_VENDEDOR";
    public const string ClaveDefault  = "POS_VENDEDOR_DEFAULT";
    public const string ClaveConservaOrigen = "POS_CONSERVA_VENDEDOR_ORIGEN";
    /// <summary>
    /// One lock guards all three caches, so Refrescar cannot clear them while another thread is
    /// filling one.
    /// </summary>
    private static readonly object _lock = new();
    private static bool? _exige;
    private static bool? _conserva;
    private static int? _default;

    /// <summary>¿La venta exige elegir vendedor? Se lee UNA vez por sesión
    /// (TRUE / 1 / SI / SÍ = sí).</summary>
    public static bool Exige
    {
        get
        {
            lock (_lock)
            {
                // The value is cached after the first read, including a failed read that resolves
                // to the default, so configuration edits apply only after Refrescar.
                if (_exige != null) return _exige.Value;
                bool v = false;
                try
                {
                    string sv = (new ConfigService().Get(ClaveExige) ?? "").Trim().ToUpperInvariant();
                    // Matching is done after Trim and ToUpperInvariant, so " si " and "Sí" both
                    // count as yes; any other value, including blank, means no.
                    v = sv is "TRUE" or "1" or "SI" or "SÍ";
                }
                catch (Exception ex) { AppLogger.Debug($"[VendedorPosConfig] {ex.Message}"); }
                _exige = v;
                return v;
            }
        }
    }

    /// <summary>¿Conservar el vendedor del documento de origen en el importado/
    /// cotización derivado? Por default SÍ: el importado se crea con el MISMO
    /// vendedor que trae el documento que se abre, no con el IdUsuario de quien
    /// importa. Se lee UNA vez por sesión.</summary>
    public static bool ConservaOrigen
    {
        get
        {
            lock (_lock)
            {
                if (_conserva != null) return _conserva.Value;
                // If the read throws, conservation stays on (true) and the value is cached.
                bool v = true;
                try
                {
                    v = VendedorDocumentoOrigen.LeerConservar(new ConfigService().Get(ClaveConservaOrigen));
                }
                catch (Exception ex) { AppLogger.Debug($"[VendedorPosConfig] {ex.Message}"); }
                _conserva = v;
                return v;
            }
        }
    }

    /// <summary>IdUsuario del vendedor por default; 0 = sin default.</summary>
    public static int IdDefault
    {
        get
        {
            lock (_lock)
            {
                if (_default != null) return _default.Value;
                int id = 0;
                try
                {
                    // Text that is not an integer, or a negative number, ends as 0 (no default);
                    // for example "-3" and "abc" both give 0.
                    if (!int.TryParse((new ConfigService().Get(ClaveDefault) ?? "").Trim(),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out id)
                        || id < 0) id = 0;
                }
                catch (Exception ex) { AppLogger.Debug($"[VendedorPosConfig] {ex.Message}"); }
                _default = id;
                return id;
            }
        }
    }

    /// <summary>Limpia la caché (se llama al entrar a F1 con sesión nueva).</summary>
    public static void Refrescar()
    {
        // The next read of each property goes back to ConfigService.
        lock (_lock) { _exige = null; _default = null; _conserva = null; }
    }
}
