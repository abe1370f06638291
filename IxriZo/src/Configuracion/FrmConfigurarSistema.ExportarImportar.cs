/*
 * Copies, exports and imports this till's effective configuration. Settings come from
 * ListarEfectivas for the store and till returned by ConfigService.ContextoScope, and keys flagged
 * by EsClaveNoExportable are dropped on every path. Copying previews the differences per chosen
 * till, asks for confirmation, then writes through ConfigAlcanceService.CopiarACajas. Export
 * writes escaped clave=valor lines under a commented header to a text file. Import parses such a
 * file, saves it to the scope picked in _rgAplicarA, and reloads the form so it shows the new
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;
using ExcelDataReader;
using DevExpress.Images;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using DevExpress.Utils.Menu;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Tile;
using DevExpress.XtraLayout;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using SystemThread = System.Threading.Thread;
using DevExpress.XtraTreeList;
using DevExpress.XtraPivotGrid;
using IxriZo.Compras;
using IxriZo.Helpers;
using IxriZo.Clientes;
using IxriZo.Cobranza;
using IxriZo.Reportes;
using IxriZo.Security;
using IxriZo.Ventas;
using ZkTecoFingerPrint;

namespace IxriZo.Configuracion
{
    public partial class FrmConfigurarSistema : XtraForm
    {
        private void CopiarConfiguracionACajas()
        {
            // The permission check runs before any data is read, so a denied user sees no dialog
            // or preview.
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_SISTEMA", "Copiar la configuración a otras cajas"))
                return;
            try
            {
                var (tienda, cajaActiva) = ConfigService.ContextoScope();
                // Lo que se copia es la configuración EFECTIVA de esta caja (lo que da la config que está corriendo),
                // menos las claves sensibles (Correo, PAC, HUELLA_KEY, terminales NetPay/MercadoPago), igual que en la importación.
                var efectivas = _configService.ListarEfectivas(tienda, cajaActiva)
                    .Where(p => !EsClaveNoExportable(p.Clave))
                    .Select(p => new KeyValuePair<string, string>(p.Clave, p.Valor))
                    .ToList();
                // The source is always described as this till, whatever the «Aplicar a» selector
                // says; only import honours that selector.
                var alcanceHoy = IxriZo.Core.Configuracion.AlcanceConfiguracion.Alcance.EstaCaja;
                string origen = ConfigAlcanceService.DescribirAlcance(alcanceHoy, tienda, cajaActiva, conNombreCaja: true);

                IReadOnlyList<int> cajasElegidas;
                using (var dlg = new FrmCopiarConfigCajas())
                {
                    dlg.Preparar(cajaActiva, origen, efectivas.Count);
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    cajasElegidas = dlg.CajasElegidas;
                }

                // The preview is built before any confirmation. Tills with no differing options
                // are left out of the per-till dictionary, which is why a missing entry below is
                // reported as already matching.
                var previa = ConfigAlcanceService.PrevisualizarCopia(efectivas, cajasElegidas.ToList());
                var porCaja = IxriZo.Core.Configuracion.AlcanceConfiguracion.OpcionesPorCaja(previa)
                    .ToDictionary(x => x.IdCaja, x => x.Opciones);
                var resumenPorCaja = cajasElegidas.Select(c =>
                {
                    // A till id with no catalogue name is still listed, as "Caja id N".
                    string nombre = IxriZo.Cajas.CatalogoCajas.NombreDe(c) ?? $"Caja id {c}";
                    return porCaja.TryGetValue(c, out int n)
                        ? "• " + nombre + ": " + (n == 1 ? "1 opción distinta" : $"{n} opciones distintas")
                        : "• " + nombre + ": ya tiene esta misma configuración";
                }).ToList();
                // An empty dictionary means no chosen till differs, so nothing is written and the
                // full summary is shown for information.
                if (porCaja.Count == 0)
                {
                    XtraMessageBox.Show(this, "Las cajas elegidas ya tienen esta misma configuración: no hay nada que copiar.\n\n" + string.Join("\n", resumenPorCaja),
                        "Copiar a otras cajas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // MessageBoxDefaultButton.Button2 makes "No" the default, so pressing Enter does
                // not overwrite the other tills.
                if (XtraMessageBox.Show(this,
                        $"Se copiará la configuración de {origen}:\n\n{string.Join("\n", resumenPorCaja)}\n\n"
                        + "En cada caja se reemplazan esas opciones por las de esta caja. ¿Copiar?",
                        "Copiar a otras cajas", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                var planCopia = ConfigAlcanceService.CopiarACajas(efectivas, cajasElegidas.ToList(),
                    "Configuración → Copiar a otras cajas", null);
                int cajasTocadas = planCopia.CajasAlcanzadas;
                // Counts distinct keys, ignoring case, rather than individual writes. For example,
                // two keys written to each of three tills make six writes but report 2 options.
                int opcionesAplicadas = planCopia.Escrituras
                    .Select(e => e.Clave)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                XtraMessageBox.Show(this,
                    $"Configuración copiada: {opcionesAplicadas} opción(es) en {(cajasTocadas == 1 ? "1 caja" : $"{cajasTocadas} cajas")}. "
                    + "Cada caja la toma al volver a leer su configuración (en el siguiente minuto, o al reiniciar IxriZo).",
                    "Copiar a otras cajas", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The exception is logged with full detail; the user sees only its message.
                AppLogger.Error("[FrmConfigurarSistema] copiar a otras cajas", ex);
                XtraMessageBox.Show(this, "No se copió la configuración: " + ex.Message + "\n\nNo quedó nada a medias.",
                    "Copiar a otras cajas", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void ExportarConfiguracion()
        {
            try
            {
                // Store and till can be null. The header then prints "-" for each, and the
                // suggested file name uses caja0.
                var (tienda, cajaActiva) = ConfigService.ContextoScope();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# IxriZo - Configuración exportada");
                sb.AppendLine("# Version formato: 1");
                sb.AppendLine($"# Fecha: {HorarioSistema.Ahora():yyyy-MM-dd HH:mm}");
                sb.AppendLine($"# Caja: {cajaActiva?.ToString() ?? "-"}   Tienda: {tienda?.ToString() ?? "-"}");
                sb.AppendLine("# NOTA: NO incluye secretos (correo, terminales NetPay/MercadoPago, HUELLA_KEY, CSD/PAC)");
                sb.AppendLine("#       ni POS_CAJA_DEFAULT (identifica a la caja origen). Config fiscal CFDI_* SÍ va:");
                sb.AppendLine("#       revísela si copia entre cajas de tiendas distintas.");
                sb.AppendLine("# Editar con cuidado. Se re-importa con \"Importar configuración\".");
                sb.AppendLine();

                // n counts only the keys actually written, so skipped secret keys are not included
                // in the success message.
                int n = 0;
                foreach (var (clave, valor) in _configService.ListarEfectivas(tienda, cajaActiva))
                {
                    if (EsClaveNoExportable(clave)) continue;
                    // Values go through EscaparValorConfig so import can restore them with
                    // DesescaparValorConfig; the two must stay symmetric.
                    sb.Append(clave).Append('=').AppendLine(EscaparValorConfig(valor));
                    n++;
                }

                using var sfd = new SaveFileDialog
                {
                    Filter = "Texto (*.txt)|*.txt|Todos los archivos|*.*",
                    Title = "Exportar configuración de esta caja",
                    FileName = $"config_caja{(cajaActiva?.ToString() ?? "0")}_{HorarioSistema.Ahora():yyyyMMdd_HHmm}.txt"
                };
                // The configuration text is built before the dialog opens, so a cancelled dialog
                // just discards it.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(true) writes a byte-order mark, which keeps accented characters
                // readable in editors that would otherwise guess the encoding.
                System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
                XtraMessageBox.Show($"Se exportaron {n} claves a:\n{sfd.FileName}", "Exportar configuración",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"No se pudo exportar la configuración:\n{ex.Message}", "Exportar configuración",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void ImportarConfiguracion()
        {
            try
            {
                using var ofd = new OpenFileDialog
                {
                    Filter = "Texto/CSV (*.txt;*.csv)|*.txt;*.csv|Todos los archivos|*.*",
                    Title = "Importar configuración a esta caja"
                };
                if (ofd.ShowDialog(this) != DialogResult.OK) return;

                var aplicar = new List<(string Clave, string Valor)>();
                int omitidas = 0;
                foreach (var raw in System.IO.File.ReadAllLines(ofd.FileName))
                {
                    // Leading whitespace is dropped first, so indented comments and indented keys
                    // are still recognised. Header lines starting with '#' are never imported.
                    string t = raw.TrimStart();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int eq = t.IndexOf('=');
                    // Lines with no '=', or with '=' as their first character (empty key), are
                    // silently skipped and not counted as omitted.
                    if (eq <= 0) continue;
                    string clave = t.Substring(0, eq).Trim();
                    // The split uses the first '=', so values may contain '='. The value keeps its
                    // leading spaces. For example, "  POS_X = a=b" gives key "POS_X" and raw value
                    // " a=b" before unescaping.
                    string valor = DesescaparValorConfig(t.Substring(eq + 1).TrimEnd('\r'));
                    // Secret keys are rejected on import too, so a hand-edited file cannot set
                    // them. Only these are counted in omitidas.
                    if (EsClaveNoExportable(clave)) { omitidas++; continue; }
                    aplicar.Add((clave, valor));
                }
                // A file containing nothing but comments, malformed lines or secret keys stops
                // here, before the scope is read or any confirmation is shown.
                if (aplicar.Count == 0)
                {
                    XtraMessageBox.Show($"El archivo no trae claves aplicables.\nOmitidas (secreto): {omitidas}.",
                        "Importar configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var (tienda, cajaActiva) = ConfigService.ContextoScope();
                // The destination comes from the form's «Aplicar a» selector, so the same file can
                // overwrite this till or a wider scope.
                var alcance = AlcanceConfigUi.Leer(_rgAplicarA);
                string destino = ConfigAlcanceService.DescribirAlcance(alcance, tienda, cajaActiva, conNombreCaja: true);
                if (XtraMessageBox.Show(
                        $"Se aplicarán {aplicar.Count} claves a {destino} (lo que diga «Aplicar a»).\n"
                        + (omitidas > 0 ? $"Se omitirán {omitidas} clave(s) de secreto.\n" : string.Empty)
                        + "\nEsto SOBRESCRIBE esa configuración. ¿Continuar?",
                        "Importar configuración", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

                var pares = aplicar.Select(p => new KeyValuePair<string, string>(p.Clave, p.Valor)).ToList();
                // If Guardar returns false, the method returns silently without reloading, leaving
                // the form as it was.
                if (!AlcanceConfigUi.Guardar(this, pares, alcance,
                        "Configuración → Importar", null, out var plan)) return;
                // A null plan is reported as zero applied keys.
                int aplicadas = plan?.Escrituras.Count ?? 0;

                // After saving, the built tabs are reloaded with forzar so editors show the
                // imported values instead of stale ones. CargarLegacyScope and TomarHuellas follow
                // in that order.
                CargarPestanasConstruidas(forzar: true);
                CargarLegacyScope();
                TomarHuellas();
                XtraMessageBox.Show($"Configuración importada.\nAplicadas: {aplicadas}   Omitidas (secreto): {omitidas}.",
                    "Importar configuración", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("No se pudo importar la configuración:\n" + ex.Message,
                    "Importar configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns fallback when hex is blank or when ColorTranslator.FromHtml throws. For example,
        /// " #FF0000 " is trimmed and parsed, while unparseable text is logged at debug level and
        /// yields fallback.
        /// </summary>
        private static Color ParseHexColor(string hex, Color fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(hex))
                    return ColorTranslator.FromHtml(hex.Trim());
            }
            catch (Exception _ex) { AppLogger.Debug("[FrmConfigurarSistema] " + _ex.Message, null); }
            return fallback;
        }

        /// <summary>
        /// Designer-style disposal: the components container is disposed only on explicit disposal,
        /// then the base form cleans up its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
