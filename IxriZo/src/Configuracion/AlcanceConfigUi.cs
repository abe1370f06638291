using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// El selector "¿A qué aplica al guardar?" que comparten las pantallas de
    /// configuración:
    ///
    ///   - <see cref="AlcanceConfigUi"/> (este archivo) arma el CONTROL y le da un
    ///     valor por omisión antes de que el operador toque nada.
    ///   - <see cref="ConfigService"/> calcula a QUÉ filas se escribe
    ///     (<see cref="AlcanceConfiguracion.Planear"/>).
    ///
    /// Con caja registrada se asume su caja; con solo tienda, la tienda; sin
    /// ninguna de las dos (instalación nueva), todas las cajas.
    /// </summary>
    internal static class AlcanceConfigUi
    {
        /// <summary>Crea el selector con su texto y su valor por omisión operativo.</summary>
        internal static RadioGroup CrearSelector()
        {
            RadioGroup rg = new RadioGroup();

            rg.Properties.Items.Add(new RadioGroupItem((int)AlcanceConfiguracion.Alcance.EstaCaja, "Esta caja"));
            rg.Properties.Items.Add(new RadioGroupItem((int)AlcanceConfiguracion.Alcance.EstaTienda, "Esta tienda"));
            rg.Properties.Items.Add(new RadioGroupItem((int)AlcanceConfiguracion.Alcance.TodasLasCajas, "Todas las cajas"));
            rg.Properties.Columns = 3;
            // The value is stored as int because Leer only accepts an int that maps to a defined
            // Alcance.
            rg.EditValue = (int)PorOmision();

            rg.ToolTip =
                "A qué cajas se aplica lo que CAMBIE al guardar. La pantalla enseña lo que usa ESTA caja; lo que no toque no se escribe en ninguna parte." + Environment.NewLine +
                Environment.NewLine +
                "Esta caja: solo la caja de esta computadora (la del conexion.ini)." + Environment.NewLine +
                "Esta tienda: cada caja de la tienda de esta computadora recibe lo que cambió." + Environment.NewLine +
                "Todas las cajas: cada caja de la base recibe lo que cambió." + Environment.NewLine +
                Environment.NewLine +
                "Siempre se guarda en el renglón de cada caja; lo que no cambió no se toca en ninguna.";

            return rg;
        }

        /// <summary>
        /// El alcance con el que abre una pantalla, antes de que el operador toque
        /// nada. Con caja, la caja de esta computadora; sin caja pero con tienda, la
        /// tienda; sin ninguna (instalación nueva), todas las cajas.
        /// </summary>
        internal static AlcanceConfiguracion.Alcance PorOmision()
        {
            (int? tienda, int? caja) = ConfigService.ContextoScope();
            // Zero or negative ids count as absent, as in TextoDeEstaComputadora, so the default
            // and the text beside the selector agree.
            if (caja.HasValue && caja.Value > 0)
            {
                return AlcanceConfiguracion.Alcance.EstaCaja;
            }
            return tienda.HasValue && tienda.Value > 0
                ? AlcanceConfiguracion.Alcance.EstaTienda
                : AlcanceConfiguracion.Alcance.TodasLasCajas;
        }

        /// <summary>El alcance escogido. Con un control sin valor válido, el de <see cref="PorOmision"/>.</summary>
        internal static AlcanceConfiguracion.Alcance Leer(RadioGroup rg)
        {
            object valor = rg != null ? rg.EditValue : null;
            // Anything that is not a defined Alcance int, including null from a missing control,
            // falls back to the default instead of throwing.
            return valor is int v && Enum.IsDefined(typeof(AlcanceConfiguracion.Alcance), v)
                ? (AlcanceConfiguracion.Alcance)v
                : PorOmision();
        }

        /// <summary>
        /// Lo que de verdad usa ESTA computadora, para escribirlo a un lado del
        /// selector.
        /// </summary>
        internal static string TextoDeEstaComputadora()
        {
            (int? tienda, int? caja) = ConfigService.ContextoScope();
            bool conCaja = caja.HasValue && caja.Value > 0;
            bool conTienda = tienda.HasValue && tienda.Value > 0;
            if (!conCaja && !conTienda)
            {
                return "Esta computadora no tiene caja ni tienda en su conexion.ini: lo que guarde aquí solo puede aplicarse a todas las cajas.";
            }

            string origen = ConfigAlcanceService.DescribirAlcance(AlcanceConfiguracion.Alcance.EstaCaja, tienda, caja, true);
            string tiend = conTienda ? " de la tienda " + tienda.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            // A store with no register skips origen, which describes the register scope.
            if (!conCaja)
            {
                return "La pantalla enseña lo que usa esta computadora: la tienda " +
                       tienda.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                       " (sin caja en su conexion.ini). Al guardar, lo que cambie se aplica a:";
            }

            return "La pantalla enseña lo que usa esta computadora: " + origen + tiend + ". Al guardar, lo que cambie se aplica a:";
        }

        /// <summary>
        /// Guarda de una vez, sin escrituras globales.
        ///
        /// <paramref name="clavesSecretas"/> son las claves que solo se guardan
        /// cifradas; el aviso las revisa antes de escribir.
        /// </summary>
        internal static bool Guardar(
            IWin32Window dueno,
            IReadOnlyCollection<KeyValuePair<string, string>> captura,
            AlcanceConfiguracion.Alcance alcance,
            string origen,
            ISet<string> clavesSecretas,
            out AlcanceConfiguracion.Plan plan)
        {
            return Guardar(dueno, captura, alcance, origen, clavesSecretas, null, out plan, out _);
        }

        /// <summary>
        /// La forma que además escribe el alcance GLOBAL. Las escrituras globales
        /// van en la misma transacción que las de tienda y caja.
        /// </summary>
        internal static bool Guardar(
            IWin32Window dueno,
            IReadOnlyCollection<KeyValuePair<string, string>> captura,
            AlcanceConfiguracion.Alcance alcance,
            string origen,
            ISet<string> clavesSecretas,
            IReadOnlyCollection<ConfigAlcanceService.EscrituraGlobal> globales,
            out AlcanceConfiguracion.Plan plan,
            out int globalesEscritas)
        {
            plan = null;
            globalesEscritas = 0;

            // A null or empty globales list counts as no global writes, so a capture with no keys
            // and no globals returns true without opening a connection.
            bool hayGlobales = globales != null && globales.Count > 0;
            if (captura.Count == 0 && !hayGlobales)
            {
                return true;
            }

            try
            {
                ConfigService cfg = new ConfigService();
                (int? tiendaScope, int? cajaScope) = ConfigService.ContextoScope();

                using (Microsoft.Data.SqlClient.SqlConnection conn =
                    IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                {
                    ConfigAlcanceService.EstadoConfig estado =
                        ConfigAlcanceService.Leer(
                            conn, null, captura.Select(p => p.Key), incluirGlobal: false);

                    // The preliminary plan is computed from a read outside any transaction. It
                    // only decides whether to refuse early or skip the transaction, and it is
                    // never written.
                    AlcanceConfiguracion.Plan pl0 = AlcanceConfiguracion.Planear(
                        captura, tiendaScope, cajaScope, alcance,
                        estado.Filas, estado.ValoresBase, estado.TiendaDeCaja, estado.Cajas);

                    if (pl0.Rechazado)
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            dueno, pl0.Rechazo, "Aplicar configuración",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // The secret check runs on the preliminary plan before any transaction opens,
                    // so an impossible secret write is refused without holding locks.
                    string motivo0 = MotivoSecretos(pl0, alcance, clavesSecretas);
                    if (motivo0.Length > 0)
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            dueno, motivo0, "Aplicar configuración",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // Sin cambios ni escrituras globales no se abre la transacción.
                    if (!pl0.HayCambios && !hayGlobales)
                    {
                        plan = pl0;
                        return true;
                    }

                    using (Microsoft.Data.SqlClient.SqlTransaction tx =
                        conn.BeginTransaction())
                    {
                        try
                        {
                            plan = ConfigAlcanceService.Aplicar(
                                conn, tx, captura, alcance, tiendaScope, cajaScope,
                                origen, clavesSecretas);

                            // The guard runs a second time on the plan that Aplicar really built
                            // inside the transaction, because the rows it read may differ from the
                            // ones read before. A rejection here rolls back before anything is
                            // committed.
                            string motivoSecretos = plan.Rechazado
                                ? plan.Rechazo
                                : MotivoSecretos(plan, alcance, clavesSecretas);
                            if (motivoSecretos.Length > 0)
                            {
                                tx.Rollback();
                                DevExpress.XtraEditors.XtraMessageBox.Show(
                                    dueno, motivoSecretos, "Aplicar configuración",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                plan = null;
                                return false;
                            }

                            // Global writes go after the secret check and in the same transaction,
                            // so a rejected secret also discards every global write.
                            globalesEscritas = ConfigAlcanceService.AplicarGlobales(
                                conn, tx, globales, origen);

                            tx.Commit();
                        }
                        catch
                        {
                            // A failed rollback is swallowed so that the original exception, not
                            // the rollback error, reaches the outer catch.
                            try { tx.Rollback(); } catch { }
                            throw;
                        }

                        // Solo después del commit: si se abandonara antes, las cachés
                        // contarían cambios que nadie llegó a escribir.
                        ConfigAlcanceService.InvalidarCaches();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The out values are reset here because an exception may have happened after plan
                // was already assigned inside the transaction.
                plan = null;
                globalesEscritas = 0;
                IxriZo.Helpers.AppLogger.Error(
                    "[AlcanceConfigUi] no se pudo guardar la configuración", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    dueno,
                    "No se guardó la configuración: " + ex.Message +
                    Environment.NewLine + Environment.NewLine +
                    "No quedó nada a medias: el guardado se hace completo o no se hace.",
                    "Aplicar configuración", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// El motivo por el que no se pueden escribir las claves secretas del plan
        /// con este alcance; vacío si no hay impedimento.
        /// </summary>
        private static string MotivoSecretos(
            AlcanceConfiguracion.Plan plan,
            AlcanceConfiguracion.Alcance alcance,
            ISet<string> clavesSecretas)
        {
            // With no secret keys or no writes there is nothing to guard, and an empty string
            // means no objection.
            if (clavesSecretas == null || clavesSecretas.Count == 0 || plan.Escrituras.Count == 0)
            {
                return string.Empty;
            }

            return IxriZo.Core.Configuracion.GuardiaSecretoAlcance.Motivo(
                alcance,
                plan.Escrituras.Select(e => new KeyValuePair<string, string>(e.Clave, e.Valor)),
                clavesSecretas,
                SecretProtector.HayLlaveDeDespliegue());
        }

        /// <summary>
        /// El valor de un secreto listo para guardar. Si lo almacenado ya equivale
        /// a lo capturado, se conserva tal cual; si no, se protege lo capturado.
        /// </summary>
        internal static string ValorSecreto(string almacenado, string plano)
        {
            string enBase = almacenado ?? string.Empty;
            // The captured value is trimmed before both the comparison and protection, so
            // surrounding spaces are never part of a stored secret.
            string capturado = (plano ?? string.Empty).Trim();

            string enBasePlano = string.Empty;
            try { enBasePlano = SecretProtector.Unprotect(enBase) ?? string.Empty; }
            catch (Exception ex)
            {
                // Ilegible: se guarda de nuevo con el valor capturado.
                IxriZo.Helpers.AppLogger.Debug("[AlcanceConfigUi] secreto ilegible: " + ex.Message);
            }

            // The stored text is kept only when it is non-empty and decrypts to exactly the
            // captured value (ordinal, after trim). Otherwise it is protected again, so an
            // unreadable stored value is always replaced.
            return (enBase.Length > 0 && string.Equals(enBasePlano, capturado, StringComparison.Ordinal))
                ? enBase
                : SecretProtector.Protect(capturado);
        }
    }
}
