/*
 * Fills a DevExpress combo with 'clave - descripcion' items from a SAT catalog query, filtered by
 * the allowed and excluded keys. When no item is added, the combo gets the fallback items instead.
 * Cargar then tries to reselect the previous key (taken from the text with ClaveDe), then the
 * preferred key, then the first item.
 */
using System;
using System.Data;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.CFDI
{
    internal static class SatComboHelper
    {
        /// <param name="clavesPermitidas">Si se indica, solo se cargan estas claves.</param>
        /// <param name="clavesExcluidas">Claves a omitir aunque estén en el catálogo.</param>
        public static void Cargar(
            ComboBoxEdit combo,
            Func<SatCatalogService, DataTable> obtener,
            object[] fallback,
            string clavePreferida,
            string[] clavesPermitidas = null,
            string[] clavesExcluidas = null)
        {
            string seleccionadaActual = ClaveDe(combo.Text);
            combo.Properties.Items.Clear();
            try
            {
                DataTable dt = obtener(new SatCatalogService());
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        string clave = r["clave"]?.ToString()?.Trim() ?? string.Empty;
                        if (clave.Length == 0) continue;
                        // A null or empty allowed list means no restriction. Exclusions are
                        // checked afterwards, so a key found in both lists is left out.
                        if (clavesPermitidas != null && clavesPermitidas.Length > 0 &&
                            !clavesPermitidas.Any(c => string.Equals(c, clave, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        if (clavesExcluidas != null && clavesExcluidas.Length > 0 &&
                            clavesExcluidas.Any(c => string.Equals(c, clave, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        combo.Properties.Items.Add($"{clave} - {r["descripcion"]}");
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[SatComboHelper] catálogo SAT: " + ex.Message);
            }
            // The fallback also applies when the query succeeded but the filters removed every
            // row.
            if (combo.Properties.Items.Count == 0)
                combo.Properties.Items.AddRange(fallback);

            if (!Seleccionar(combo, seleccionadaActual))
                if (!Seleccionar(combo, clavePreferida))
                    if (combo.Properties.Items.Count > 0)
                        combo.SelectedIndex = 0;
        }

        public static bool Seleccionar(ComboBoxEdit combo, string clave)
        {
            if (string.IsNullOrWhiteSpace(clave)) return false;
            for (int i = 0; i < combo.Properties.Items.Count; i++)
            {
                // Matching is by prefix, so a key of '60' selects the first item that starts with
                // it, such as '601 - ...'.
                if ((combo.Properties.Items[i]?.ToString() ?? "").StartsWith(clave, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        public static string ClaveDe(string texto)
        {
            string valor = (texto ?? string.Empty).Trim();
            int separador = valor.IndexOf(' ');
            // '601 - General de Ley' gives '601'. Text without a space, including empty text,
            // comes back whole after trimming.
            return separador > 0 ? valor.Substring(0, separador) : valor;
        }
    }
}
