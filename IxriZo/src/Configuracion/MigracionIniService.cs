using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Pagos.NetPay;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
    /// <summary>
    /// Copia la configuración por caja — hoy en el <c>conexion.ini</c> — a las tablas de configuración de
    /// la base (<c>ConfiguracionSistemaScope</c>), que son las que el resto de la caja ya lee y guarda.
    /// <para>
    /// Corre <b>al arrancar</b> y también en forma manual desde la pantalla de Configuración
    /// (→ Importar del conexion.ini), con la misma lógica.
    /// </para>
    /// </summary>
    internal static class MigracionIniService
    {
        internal const string OrigenArranque = "Migración del conexion.ini al arrancar";
        internal const string OrigenPantalla = "Configuración → Importar del conexion.ini";

        /// <summary>Prueba: se invoca DENTRO del candado de la caja.</summary>
        internal static Action PruebaDentroDelCandado;
        /// <summary>Prueba: migra sin tomar el candado de aplicación.</summary>
        internal static bool PruebaSinCandadoAplicacion;
        /// <summary>
        /// This is the wait for the register lock, in milliseconds. CommandTimeout in TomarCandado
        /// must stay above it.
        /// </summary>
        private const int EsperaCandadoMs = 15000;
        private static int _avisoSinCaja;
        private static int _avisoLocal;
        private static int _avisoDllConfig;
        internal const string OrigenDllConfig = "Migración del IxriZo.dll.config al arrancar";
        /// <summary>Prueba: reemplaza el cifrado de los secretos al volver a cifrarlos.</summary>
        internal static Func<string, string> PruebaProtect;

        /// <summary>
        /// Corre al arrancar y decide sola: en modo local no migra y lo avisa una vez; sin <c>IdCaja</c> válido
        /// no migra y lo avisa una vez. Si la caja ya está migrada solo completa lo del DLL.config y el NetPay
        /// del conexion.ini que falte; si no, migra todo el conexion.ini.
        /// </summary>
        public static void MigrarSiFalta()
        {
            try
            {
                if (ConexionRouter.EnModoLocal)
                {
                    // This is logged once per process, even when startup migration is called
                    // again.
                    if (Interlocked.Exchange(ref _avisoLocal, 1) == 0)
                    {
                        AppLogger.Info(
                            "[MigracionIni] la caja arrancó en modo local (sin la nube): el conexion.ini se " +
                            "copiará a la base en el siguiente arranque con conexión.");
                    }
                    return;
                }
                var (tienda, idCaja) = ConfigService.ContextoScope();
                if (idCaja is null or <= 0)
                {
                    if (Interlocked.Exchange(ref _avisoSinCaja, 1) == 0)
                    {
                        AppLogger.Warn(
                            "[MigracionIni] el conexion.ini no tiene IdCaja válido en [General]: su " +
                            "configuración no se copia a la base y la caja sigue leyendo las claves movidas de " +
                            "su conexion.ini.");
                    }
                    return;
                }
                var svc = new ConfigService();
                if (svc.EstaCajaMigrada(idCaja))
                {
                    MigrarDllConfigSiFalta(tienda, idCaja.Value);
                    var netPayIni = LeerNetPayIni();
                    // This runs only when the ini has a complete NetPay setup and
                    // NETPAY_INI_MIGRADO is missing. Only the NetPay dictionary is passed. With
                    // the general mark set and soloSiFalta true, only NetPay gets planned.
                    if (NetPayCompletoEnIni(netPayIni) && !svc.EstaCajaMarcada(idCaja, "NETPAY_INI_MIGRADO"))
                        Anotar(Migrar(ConexionRouter.CadenaActiva(), tienda, idCaja, netPayIni, soloSiFalta: true,
                            OrigenArranque), idCaja.Value);
                    return;
                }
                Anotar(Migrar(ConexionRouter.CadenaActiva(), tienda, idCaja, LeerIni(), soloSiFalta: true,
                    OrigenArranque), idCaja.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    "[MigracionIni] no se pudo copiar el conexion.ini a la base; la caja sigue " +
                    "leyendo su conexion.ini y se reintenta en el siguiente arranque", ex);
            }
        }

        /// <summary>
        /// Migra el DLL.config a la base cuando trae algo que la base todavía no tiene; la escritura no es
        /// <c>soloSiFalta</c>.
        /// </summary>
        private static void MigrarDllConfigSiFalta(int? tienda, int idCaja)
        {
            var ini = LeerDllConfigCompleto();
            if (ini.Count == 0) return;

            //Prueba previa sin candado ni transacción: si no hay nada por escribir, no se toma el candado.
            var cadena = ConexionRouter.CadenaActiva();
            // The preview is taken without a lock or transaction and only decides whether to enter
            // Migrar. Migrar plans again under the lock, so it can still write nothing.
            if (!MigracionIniService.PrevisualizarEn(cadena, tienda, idCaja, ini).Any(e => e.Escribir))
                return;
            // soloSiFalta is false because this runs only on registers already marked. With true,
            // the CFG_INI_MIGRADO mark would skip the general keys and nothing would be written.
            Anotar(Migrar(cadena, tienda, idCaja, ini, soloSiFalta: false, OrigenDllConfig), idCaja);
        }

        /// <summary>
        /// Qué pasaría con este conexion.ini, sin escribir: lee de la base los valores que estarían
        /// vigentes y reparte cada línea entre <b>Copiar</b> y el <b>motivo</b> por el que no.
        /// </summary>
        internal static IReadOnlyList<EscrituraIni> Previsualizar()
        {
            var (tienda, idCaja) = ConfigService.ContextoScope();
            return PrevisualizarEn(ConexionRouter.CadenaActiva(), tienda, idCaja, LeerIni());
        }

        /// <summary>
        /// Aplica esa misma lógica desde la pantalla, sin respetar la marca de las generales.
        /// </summary>
        public static Resultado Aplicar(
            IReadOnlyList<EscrituraIni> plan,
            DecisionNetPay decisionNetPay = DecisionNetPay.Automatica)
        {
            var (tienda, idCaja) = ConfigService.ContextoScope();
            //Por clave; lo de NetPay se vuelve a leer del conexion.ini.
            var genPlan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null plan is treated as empty.
            foreach (var p in plan ?? Array.Empty<EscrituraIni>())
            {
                // NetPay rows from the screen plan are dropped and read again from the ini just
                // below. The plan cannot change NetPay values.
                if (NetPayConfiguracion.EsDestino(p.Clave)) continue;
                genPlan[p.Clave] = p.ValorIni;
            }
            foreach (var kv in LeerNetPayIni())
                genPlan[kv.Key] = kv.Value;
            var r = Migrar(ConexionRouter.CadenaActiva(), tienda, idCaja, genPlan,
                soloSiFalta: false, OrigenPantalla, decisionNetPay);
            // Migrar returns early without a valid register, so there is nothing to log per
            // register.
            if (idCaja is > 0)
                Anotar(r, idCaja.Value);
            return r;
        }

        /// <summary>
        /// Las claves movidas del <c>conexion.ini</c> (y, si vienen vacías, del DLL.config cuando viven ahí),
        /// más el NetPay de la caja.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> LeerIni()
        {
            var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in ClavesMovidas.Todas)
            {
                //Lo de NetPay se lee por su lado.
                if (NetPayConfiguracion.EsDestino(c.Clave)) continue;
                var valor = AppConfig.GetGeneral(c.Clave, string.Empty) ?? string.Empty;
                // DLL.config is used only when the ini value is blank and the key is one of
                // DelDllConfig.
                if (string.IsNullOrWhiteSpace(valor) && ClavesMovidas.DelDllConfig.Contains(c.Clave))
                    valor = LeerDllConfig(c.Clave);
                if (!string.IsNullOrWhiteSpace(valor)) ini[c.Clave] = valor;
            }
            foreach (var kv in LeerNetPayIni())
                ini[kv.Key] = kv.Value;
            return ini;
        }

        /// <summary>
        /// La terminal <b>como la cobra hoy la caja</b>, leída del propio <c>conexion.ini</c>.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> LeerNetPayIni()
        {
            return NetPayOptions.LeerIni();
        }

        /// <summary>
        /// Si el <c>conexion.ini</c> trae con qué cobrar con NetPay.
        /// </summary>
        private static bool NetPayCompletoEnIni(IReadOnlyDictionary<string, string> ini)
        {
            return NetPayConfiguracion.Completa(NetPayOptions.EfectivosDelIni(ini));
        }

        /// <summary>
        /// Valor de una clave del <c>IxriZo.dll.config</c>; si no se puede leer, se toma como vacío.
        /// </summary>
        internal static string LeerDllConfig(string clave)
        {
            // Only keys listed in DelDllConfig are accepted. Callers in this class check that
            // first.
            if (!ClavesMovidas.DelDllConfig.Contains(clave))
                throw new ArgumentException(
                    $"La clave «{clave}» no vivía en IxriZo.dll.config (ver ClavesMovidas.DelDllConfig).", nameof(clave));
            try
            {
                return (ConfigurationManager.AppSettings[clave] ?? string.Empty).Trim();
            }
            catch (Exception ex)
            {
                // This is logged once per process. Every later read failure just returns empty.
                if (Interlocked.Exchange(ref _avisoDllConfig, 1) == 0)
                {
                    AppLogger.Warn(
                        $"[MigracionIni] no se pudo leer IxriZo.dll.config ({ex.Message}); se toma como si no " +
                        "trajera la configuración de la IA.");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Lo que el <c>IxriZo.dll.config</c> trae para copiar, por el mismo nombre de clave.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> LeerDllConfigCompleto()
        {
            var ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var clave in ClavesMovidas.DelDllConfig)
            {
                var valor = LeerDllConfig(clave);
                if (!string.IsNullOrWhiteSpace(valor)) ini[clave] = valor;
            }
            return ini;
        }

        internal static IReadOnlyList<EscrituraIni> PrevisualizarEn(
            string cadena, int? idTienda, int? idCaja, IReadOnlyDictionary<string, string> ini)
        {
            //Lo que se ve tiene que ser lo que se copiaría AHORA: lo que la base ya tenga gana, con su alcance.
            new ConfigService(cadena);
            using (var cnn = new SqlConnection(cadena))
            {
                cnn.Open();
                var estado = ConfigAlcanceService.Leer(cnn, null, ClavesMovidas.Todas.Select(c => c.Clave), false);
                var plan = MigracionIni.Planear(ini, BaseDeLaCaja(estado, idTienda, idCaja),
                    SecretProtector.HayLlaveDeDespliegue());
                //Previsualizar no escribe
                var ilegibles = Ilegibles(plan, out var recifrados, out var sinCifrar);
                plan = MigracionIni.SinRecifrar(MigracionIni.SinDescifrar(plan, ilegibles), sinCifrar);
                // NetPay is previewed only for a valid register whose NetPay mark is still
                // missing. No locks are taken.
                if (idCaja is > 0 && TraeNetPay(ini) && !MarcaDeLaCaja(cnn, null, idCaja.Value,
                        "NETPAY_INI_MIGRADO", false))
                {
                    //No escribe; la decisión se muestra para que el gerente la vea antes de elegir.
                    var netPay = PlanearNetPayEn(cnn, null, idTienda, idCaja.Value, ini, DecisionNetPay.Automatica,
                        bloquear: false);
                    plan = plan.Concat(netPay.Plan.Renglones).ToList();
                }
                return plan;
            }
        }

        /// <summary>
        /// Todo del conexion.ini contra la base en una sola transacción, bajo el candado de la caja: se vuelve a
        /// leer lo vigente, se escribe lo que falta, y la marca <c>CFG_INI_MIGRADO</c> queda puesta sólo si no
        /// quedó nada pendiente y la caja existe en la base.
        /// </summary>
        internal static Resultado Migrar(
            string cadena,
            int? idTienda,
            int? idCaja,
            IReadOnlyDictionary<string, string> ini,
            bool soloSiFalta,
            string origen,
            DecisionNetPay decisionNetPay = DecisionNetPay.Automatica)
        {
            EscrituraIni[] vacio = Array.Empty<EscrituraIni>();
            if (idCaja is null or <= 0)
            {
                return new Resultado(false, false, 0, vacio,
                    "Esta computadora no tiene caja en su conexion.ini ([General] IdCaja): no se copió nada a la base.");
            }
            var caja = idCaja.Value;
            // A shop id of zero or less is stored as NULL.
            int? tienda = idTienda is > 0 ? idTienda : null;
            new ConfigService(cadena);
            using var cnn = new SqlConnection(cadena);
            cnn.Open();
            using var trx = cnn.BeginTransaction();
            try
            {
                //La prueba contra la marca se hace DESPUÉS de tomar el candado.
                if (!PruebaSinCandadoAplicacion) TomarCandado(cnn, trx, caja);
                // The CFG_INI_MIGRADO mark short-circuits only when soloSiFalta is true. The
                // screen and the DLL.config paths pass false, so they always plan the general keys
                // again.
                bool generalesListas = soloSiFalta && MarcaDeLaCaja(cnn, trx, caja, "CFG_INI_MIGRADO", false);
                // When the ini brings no NetPay value, NetPay counts as done. This is so a
                // register without a terminal is not left unfinished.
                bool netPayListo = !TraeNetPay(ini) ||
                                    MarcaDeLaCaja(cnn, trx, caja, "NETPAY_INI_MIGRADO", false);
                if (generalesListas && netPayListo)
                {
                    // This is the test hook inside the lock. Here it runs before the commit of the
                    // "already migrated" path.
                    PruebaDentroDelCandado?.Invoke();
                    trx.Commit();
                    return new Resultado(false, true, 0, vacio, "La caja ya estaba migrada.");
                }
                // Current values are read again under the lock, and held with locks, so the plan
                // matches what will be written in this transaction.
                var estado = ConfigAlcanceService.Leer(cnn, trx, ClavesMovidas.Todas.Select(c => c.Clave), true);
                PruebaDentroDelCandado?.Invoke();
                // The register must exist in the Cajas catalog. Otherwise everything is rolled
                // back and nothing is marked.
                if (!estado.Cajas.Contains(caja))
                {
                    trx.Rollback();
                    return new Resultado(false, false, 0, vacio,
                        "La caja de esta computadora (IdCaja " +
                        $"{caja.ToString(CultureInfo.InvariantCulture)} en su conexion.ini) no existe en el " +
                        "catálogo de Cajas: no se copió nada a la base. Corrija el IdCaja del conexion.ini o dé de " +
                        "alta esa caja en Catálogos → Cajas.");
                }
                IReadOnlyList<EscrituraIni> plan = vacio;
                var captura = new List<KeyValuePair<string, string>>();
                if (!generalesListas)
                {
                    plan = MigracionIni.Planear(ini, BaseDeLaCaja(estado, tienda, caja),
                        SecretProtector.HayLlaveDeDespliegue());
                    var ilegibles = Ilegibles(plan, out var recifrados, out var sinCifrar);
                    plan = MigracionIni.SinRecifrar(MigracionIni.SinDescifrar(plan, ilegibles), sinCifrar);
                    //Los secretos se escriben con el cifrado nuevo de esta computadora.
                    captura.AddRange(MigracionIni.Captura(plan).Select(kv =>
                        recifrados.TryGetValue(kv.Key, out var recifrado)
                            ? new KeyValuePair<string, string>(kv.Key, recifrado)
                            : kv));
                }
                var netPay = netPayListo
                    ? new NetPayEnBase(new PlanNetPay(vacio, IxriZo.Core.Configuracion.EstadoNetPay.SinConfiguracion, false),
                        new List<KeyValuePair<string, string>>())
                    : PlanearNetPayEn(cnn, trx, tienda, caja, ini, decisionNetPay, bloquear: true);
                captura.AddRange(netPay.Captura);
                // The returned plan lists the general rows first and the NetPay rows after them.
                IReadOnlyList<EscrituraIni> todo = netPay.Plan.Renglones.Count != 0
                    ? plan.Concat(netPay.Plan.Renglones).ToList()
                    : plan;
                // Keys flagged as secret are passed so Aplicar can treat them as secrets.
                var secretos = new HashSet<string>(
                    ClavesMovidas.Todas.Where(c => c.EsSecreto).Select(c => c.Clave), StringComparer.OrdinalIgnoreCase);
                int escritas = 0, escritasNetPay = 0;
                if (captura.Count > 0)
                {
                    var r1 = ConfigAlcanceService.Aplicar(cnn, trx, captura,
                        AlcanceConfiguracion.Alcance.EstaCaja, tienda, caja, origen, secretos);
                    // A rejection rolls back the whole transaction. No general key, NetPay key or
                    // mark survives.
                    if (r1.Rechazado)
                    {
                        trx.Rollback();
                        return new Resultado(false, false, 0, todo, r1.Rechazo, netPay.Plan.Estado);
                    }
                    escritas = r1.Escrituras.Count;
                    escritasNetPay = r1.Escrituras.Count(e => NetPayConfiguracion.EsDestino(e.Clave));
                }
                bool pendiente = !generalesListas && MigracionIni.QuedaPendiente(plan);
                // The mark is read again here with UPDLOCK/HOLDLOCK. If it already exists, it is
                // not written a second time and no second audit entry is added. It is written only
                // when nothing is pending, so unreadable or non-re-encryptable secrets keep the
                // register reading its ini.
                if (!generalesListas && !pendiente && !MarcaDeLaCaja(cnn, trx, caja, "CFG_INI_MIGRADO", true))
                    EscribirMarca(cnn, trx, tienda, caja, plan, escritas - escritasNetPay, origen);
                if (netPay.Plan.EscribirMarca && !MarcaDeLaCaja(cnn, trx, caja, "NETPAY_INI_MIGRADO", true))
                    EscribirMarcaNetPay(cnn, trx, tienda, caja, netPay.Plan, escritasNetPay, origen);
                trx.Commit();
                //Al confirmarse la escritura se invalidan los caches de configuración.
                ConfigAlcanceService.InvalidarCaches();
                // This is true when the general mark could be completed, or when the NetPay plan
                // asks for its mark.
                bool aplicado = (!generalesListas && !pendiente) || netPay.Plan.EscribirMarca;
                string aviso = netPay.Plan.Estado == IxriZo.Core.Configuracion.EstadoNetPay.Conflicto
                    ? "La base ya tiene otra configuración de NetPay para esta caja; debe elegirse en «Importar del conexion.ini»."
                    : string.Empty;
                if (pendiente)
                {
                    // This matches the exact Motivo text set by MigracionIni for keys that could
                    // not be re-encrypted. If that text changes, the list here comes out empty.
                    string sinRecifrar = string.Join(", ", plan
                        .Where(e => !e.Escribir && e.Motivo ==
                            "Se pudo leer, pero no se pudo volver a cifrar en esta computadora; no se copió, sigue vigente en el conexion.ini y se reintentará en el siguiente arranque.")
                        .Select(e => e.Clave));
                    aviso = (aviso.Length > 0 ? aviso + " " : string.Empty) +
                        $"No se pudo volver a cifrar en esta computadora: {sinRecifrar}. No se escribió la marca CFG_INI_MIGRADO: " +
                        "la caja sigue leyendo esas credenciales de su conexion.ini y la copia se reintentará en el siguiente arranque.";
                }
                return new Resultado(aplicado, false, escritas, todo, aviso, netPay.Plan.Estado);
            }
            catch
            {
                // Rollback may throw when the transaction is already aborted. That error is
                // swallowed so the original exception is the one rethrown.
                try { trx.Rollback(); } catch { /* ya está abortada */ }
                throw;
            }
        }

        /// <summary>Si el conexion.ini trae alguna clave de NetPay con valor.</summary>
        private static bool TraeNetPay(IReadOnlyDictionary<string, string> ini)
        {
            return ini?.Any(kv => NetPayConfiguracion.EsClaveIni(kv.Key) && !string.IsNullOrEmpty(kv.Value)) == true;
        }

        /// <summary>
        /// Decide qué hacer con el NetPay del conexion.ini frente al de la base y arma la captura a escribir,
        /// con los secretos cifrados en esta computadora.
        /// </summary>
        private static NetPayEnBase PlanearNetPayEn(
            SqlConnection cnn,
            SqlTransaction trx,
            int? tienda,
            int caja,
            IReadOnlyDictionary<string, string> ini,
            DecisionNetPay decision,
            bool bloquear)
        {
            var delIni = new Dictionary<string, ValorLeido>(StringComparer.OrdinalIgnoreCase);
            foreach (var par in NetPayConfiguracion.Mapa)
            {
                var kv = ini.FirstOrDefault(kv => kv.Key.Equals(par.ClaveIni, StringComparison.OrdinalIgnoreCase));
                var crudo = kv.Value;
                if (string.IsNullOrEmpty(crudo)) continue;
                string? limpio = crudo;
                if (par.EsSecreto)
                    limpio = SecretProtector.TryUnprotect(crudo, out var claro, out _) ? claro : null;
                delIni[par.ClaveIni] = new ValorLeido(crudo, limpio);
            }

            var delBase = new Dictionary<string, ValorLeido>(StringComparer.OrdinalIgnoreCase);
            var consultas = NetPayConfiguracion.Mapa.Select(m => m.ClaveBase)
                .Concat(new[] { "NETPAY_HABILITADA", "TERMINAL_PROVEEDOR", "NETPAY_TIMEOUT_SEG" }).ToList();
            var estado = ConfigAlcanceService.Leer(cnn, trx, consultas, bloquear);
            var cifradas = new HashSet<string>(
                NetPayConfiguracion.Mapa.Where(m => m.EsSecreto).Select(m => m.ClaveBase), StringComparer.OrdinalIgnoreCase);
            foreach (var consulta in consultas)
            {
                var r = AlcanceConfiguracion.Resolver(consulta, estado.Filas, estado.ValoresBase, tienda, caja);
                // Keys resolved only to their default value do not count as present in the
                // database.
                if (r.Origen == AlcanceConfiguracion.Origen.SinCapturar) continue;
                var bruto = r.Valor ?? string.Empty;
                var limpio = bruto;
                if (cifradas.Contains(consulta) && bruto.Length > 0)
                    limpio = SecretProtector.TryUnprotect(bruto, out var claro, out _) ? claro : null;
                delBase[consulta] = new ValorLeido(bruto, limpio);
            }

            var plan = MigracionIni.PlanearNetPay(delIni, delBase, SecretProtector.HayLlaveDeDespliegue(), decision);

            var captura = new List<KeyValuePair<string, string>>();
            // Only the Delegada state produces rows to write. Any other state returns the plan
            // with an empty capture, so nothing of NetPay is written.
            if (plan.Estado != IxriZo.Core.Configuracion.EstadoNetPay.Migrar)
                return new NetPayEnBase(plan, captura);

            var efectivos = NetPayConfiguracion.Efectivos(k => delIni.TryGetValue(k, out var v) ? v.EnClaro : null);
            foreach (var e in plan.Renglones.Where(x => x.Escribir))
            {
                //No es secreto: se escribe tal cual.
                if (!cifradas.Contains(e.Clave))
                { captura.Add(new KeyValuePair<string, string>(e.Clave, e.ValorIni)); continue; }
                //En claro vacío → la clave vacía, no el cifrado del vacío.
                var enClaro = efectivos.TryGetValue(e.Clave, out var limpio) ? limpio ?? string.Empty : string.Empty;
                // An empty plain-text secret is stored as an empty value, not as the encryption of
                // an empty string.
                if (enClaro.Length == 0)
                { captura.Add(new KeyValuePair<string, string>(e.Clave, string.Empty)); continue; }
                //Si no se pudo cifrar, no se copia nada del NetPay.
                var protegida = SecretProtector.Protect(enClaro);
                // A Protect result that is empty or equal to the plain text counts as failure.
                // Then no NetPay key is copied: every row is turned off, the state becomes
                // Ninguno, no mark is written, and the register keeps charging with its ini.
                if (string.IsNullOrEmpty(protegida) || protegida == enClaro)
                {
                    AppLogger.Warn(
                        $"[MigracionIni] caja {caja.ToString(CultureInfo.InvariantCulture)}: no se pudo cifrar {e.Clave} en " +
                        "esta computadora; el NetPay del conexion.ini no se copia a la base y la caja sigue cobrando con él.");
                    return new NetPayEnBase(new PlanNetPay(plan.Renglones.Select(x => x with { Escribir = false })
                        .ToList(), IxriZo.Core.Configuracion.EstadoNetPay.SinConfiguracion, false), new List<KeyValuePair<string, string>>());
                }
                captura.Add(new KeyValuePair<string, string>(e.Clave, protegida));
            }
            return new NetPayEnBase(plan, captura);
        }

        /// <summary>
        /// Qué tiene la base para la caja en cada clave movida, resuelto por alcance (tienda o caja); las claves
        /// que sólo tienen su valor por defecto no cuentan.
        /// </summary>
        private static Dictionary<string, string> BaseDeLaCaja(ConfigAlcanceService.EstadoConfig estado,
            int? idTienda, int? idCaja)
        {
            var bduo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var clave in ClavesMovidas.Todas)
            {
                var r = AlcanceConfiguracion.Resolver(clave.Clave, estado.Filas, estado.ValoresBase, idTienda, idCaja);
                if (r.Origen != AlcanceConfiguracion.Origen.SinCapturar) bduo[clave.Clave] = r.Valor;
            }
            return bduo;
        }

        /// <summary>
        /// Reparte los secretos del plan: los que no se pueden descifrar (se devuelven), los que se pudieron volver
        /// a cifrar en esta computadora (<paramref name="recifrados"/>) y los que no (<paramref name="sinCifrar"/>).
        /// </summary>
        private static HashSet<string> Ilegibles(IReadOnlyList<EscrituraIni> plan,
            out Dictionary<string, string> recifrados, out HashSet<string> sinCifrar)
        {
            var ilegibles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            sinCifrar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            recifrados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // PruebaProtect, when set, replaces the real encryption.
            var cifrar = PruebaProtect ?? SecretProtector.Protect;
            foreach (var e in plan)
            {
                if (!e.Escribir || ClavesMovidas.Buscar(e.Clave)?.EsSecreto != true) continue;
                // A secret that does not decrypt, or decrypts to empty, is reported as unreadable
                // and is not re-encrypted.
                if (!SecretProtector.TryUnprotect(e.ValorIni, out var claro, out _) || string.IsNullOrEmpty(claro))
                {
                    ilegibles.Add(e.Clave);
                    continue;
                }
                string recifrado;
                // An exception from encryption is logged and treated as an empty result, so it
                // ends up in sinCifrar instead of aborting the transaction.
                try { recifrado = cifrar(claro); }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[MigracionIni] no se pudo volver a cifrar {e.Clave}: {ex.Message}");
                    recifrado = string.Empty;
                }
                // The same failure test as in NetPay applies here. An empty result or an unchanged
                // plain text leaves the key in sinCifrar, which later keeps the CFG_INI_MIGRADO
                // mark unwritten.
                if (string.IsNullOrEmpty(recifrado) || recifrado == claro)
                {
                    sinCifrar.Add(e.Clave);
                }
                else
                {
                    recifrados[e.Clave] = recifrado;
                }
            }
            return ilegibles;
        }

        /// <summary>
        /// Candado exclusivo por caja, dueño la transacción, para que dos sesiones de la misma caja no migren a la vez.
        /// </summary>
        private static void TomarCandado(SqlConnection cnn, SqlTransaction trx, int caja)
        {
            using var cmd = new SqlCommand(
                @"
DECLARE @r INT;
EXEC @r = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @espera;
SELECT @r;", cnn, trx);
            cmd.Parameters.Add("@res", System.Data.SqlDbType.NVarChar, 255).Value =
                "IxriZo_CFG_INI_MIGRADO_" + caja.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.Add("@espera", System.Data.SqlDbType.Int).Value = EsperaCandadoMs;
            // This must stay above EsperaCandadoMs (15000 ms). Then a busy lock comes back as a
            // negative return code, not as a client-side command timeout.
            cmd.CommandTimeout = 30; //por encima de la espera del candado
            int rc = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on
            // timeout, cancel, deadlock or error. Any negative code aborts the migration, and the
            // outer catch rolls back.
            if (rc < 0)
                throw new InvalidOperationException(
                    "Otra sesión de esta caja está copiando el conexion.ini a la base y no terminó a tiempo. " +
                    "Vuelva a intentarlo en un momento.");
        }

        /// <summary>Si la base ya tiene para esta caja la marca indicada.</summary>
        private static bool MarcaDeLaCaja(SqlConnection cnn, SqlTransaction trx, int caja, string claveMarca, bool bloquear)
        {
            // With bloquear, the row or range read stays locked until the transaction ends. A
            // concurrent session cannot insert or change the mark in between.
            string bloqueo = bloquear ? " WITH (UPDLOCK, HOLDLOCK)" : string.Empty;
            using var cmd = new SqlCommand(
                "SELECT TOP 1 Valor, IdCaja FROM dbo.ConfiguracionSistemaScope" + bloqueo +
                " WHERE Clave = @Clave AND IdCaja = @IdCaja ORDER BY IdConfiguracionScope DESC", cnn, trx);
            cmd.Parameters.Add("@Clave", System.Data.SqlDbType.NVarChar, 150).Value = claveMarca;
            cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = caja;
            using var dr = cmd.ExecuteReader();
            if (!dr.Read()) return false;
            return LecturaConfigCaja.MarcaDeEstaCaja(caja, dr.IsDBNull(1) ? (int?)null : dr.GetInt32(1),
                dr.IsDBNull(0) ? null : dr.GetString(0));
        }

        /// <summary>
        /// Escribe (o actualiza) la marca por caja con valor 1.
        /// </summary>
        private static void EscribirRenglonDeMarca(SqlConnection cnn, SqlTransaction trx, int? tienda, int caja, string claveMarca)
        {
            using var cmd = new SqlCommand(@"
IF EXISTS (SELECT 1 FROM dbo.ConfiguracionSistemaScope WITH (UPDLOCK, HOLDLOCK) WHERE Clave = @Clave AND IdCaja = @IdCaja)
    UPDATE dbo.ConfiguracionSistemaScope SET Valor = @Valor, FechaModificacion = " + HorarioSistema.SqlAhora() + @"
     WHERE Clave = @Clave AND IdCaja = @IdCaja;
ELSE
    INSERT INTO dbo.ConfiguracionSistemaScope (Clave, Valor, IdTienda, IdCaja) VALUES (@Clave, @Valor, @IdTienda, @IdCaja);", cnn, trx);
            cmd.Parameters.Add("@Clave", System.Data.SqlDbType.NVarChar, 150).Value = claveMarca;
            cmd.Parameters.Add("@Valor", System.Data.SqlDbType.NVarChar, -1).Value = "1";
            cmd.Parameters.Add("@IdTienda", System.Data.SqlDbType.Int).Value = (object?)tienda ?? DBNull.Value;
            cmd.Parameters.Add("@IdCaja", System.Data.SqlDbType.Int).Value = caja;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Marca <c>CFG_INI_MIGRADO</c> de la caja, con su registro en la bitácora.
        /// </summary>
        private static void EscribirMarca(SqlConnection cnn, SqlTransaction trx, int? tienda,
            int caja, IReadOnlyList<EscrituraIni> plan, int escritas, string origen)
        {
            EscribirRenglonDeMarca(cnn, trx, tienda, caja, "CFG_INI_MIGRADO");
            // This counts kept values by the exact Motivo text. It stays correct only while
            // MigracionIni uses this same wording.
            int queQuedaron = plan.Count(e => !e.Escribir && e.Motivo == "La base ya tiene un valor para esta caja.");
            var copiadasSinEn = MigracionIni.NoMigradas(plan).Select(e => e.Clave).ToList();
            string detalle =
                $"Caja {caja.ToString(CultureInfo.InvariantCulture)}: el conexion.ini pasó a la base. " +
                $"{escritas.ToString(CultureInfo.InvariantCulture)} " +
                $"valor(es) copiado(s); {queQuedaron.ToString(CultureInfo.InvariantCulture)} " +
                "que la base ya tenía se conservaron." +
                (copiadasSinEn.Count > 0
                    ? " Secretos que no se pudieron descifrar en esta computadora y NO se copiaron: " +
                      string.Join(", ", copiadasSinEn) + "."
                    : string.Empty) +
                " Marca CFG_INI_MIGRADO = 1: desde aquí la caja lee estas claves de la base y su conexion.ini " +
                "ya no cuenta.";
            AuditLogService.LogEnTrx(cnn, trx, "Config",
                "Configuración del conexion.ini copiada a la base",
                detalle,
                "Configuracion", "CFG_INI_MIGRADO", "Info",
                origen.Length > 120 ? origen[..120] : origen);
        }

        /// <summary>
        /// Marca <c>NETPAY_INI_MIGRADO</c> de la caja, con su registro en la bitácora.
        /// </summary>
        private static void EscribirMarcaNetPay(SqlConnection cnn, SqlTransaction trx, int? tienda,
            int caja, PlanNetPay plan, int escritas, string origen)
        {
            EscribirRenglonDeMarca(cnn, trx, tienda, caja, "NETPAY_INI_MIGRADO");
            string c = caja.ToString(CultureInfo.InvariantCulture);
            var copiadasSin = MigracionIni.NoMigradas(plan.Renglones).Select(e => e.Clave).ToList();
            string det =
                $"Caja {c}: la configuración de NetPay del conexion.ini pasó a la base con los valores con los " +
                "que la caja cobraba (host, rutas y credenciales). " +
                $"{escritas.ToString(CultureInfo.InvariantCulture)} valor(es) copiado(s).";
            // The ModoEjecucionServicio state means the database NetPay configuration was kept and
            // the ini one was discarded.
            bool conservada = plan.Estado == IxriZo.Core.Configuracion.EstadoNetPay.ConservarBase;
            if (conservada)
                det = $"Caja {c}: se conservó la configuración de NetPay de la base; la del conexion.ini se descartó " +
                    "por decisión en «Importar del conexion.ini».";
            if (!conservada && copiadasSin.Count > 0)
                det += " Secretos que no se pudieron descifrar en esta computadora y NO se copiaron: " +
                    string.Join(", ", copiadasSin) + ".";
            det += " Marca NETPAY_INI_MIGRADO = 1: desde aquí la caja cobra con la configuración de NetPay de la base " +
                "(Configuración → Integración de terminales) y su conexion.ini ya no cuenta para NetPay.";
            AuditLogService.LogEnTrx(cnn, trx, "Config", "Configuración de NetPay del conexion.ini resuelta",
                det, "Configuracion", "NETPAY_INI_MIGRADO", "Info",
                origen.Length > 120 ? origen[..120] : origen);
        }

        /// <summary>
        /// This lives for the whole process and is guarded by lock. Each register's NetPay conflict
        /// is logged at most once.
        /// </summary>
        private static readonly HashSet<int> _avisoConflictoNetPay = new();

        /// <summary>
        /// Deja en el visor el resultado de una migración; el conflicto de NetPay se avisa una sola vez por caja.
        /// </summary>
        private static void Anotar(Resultado r, int caja)
        {
            string ct = caja.ToString(CultureInfo.InvariantCulture);
            if (r.Aplicado)
            {
                AppLogger.Info($"[MigracionIni] caja {ct}: {r.Escritas} valor(es) del conexion.ini copiados a la base y marca(s) escrita(s).");
                var irreparables = MigracionIni.NoMigradas(r.Plan).Select(e => e.Clave).ToList();
                if (irreparables.Count > 0)
                {
                    AppLogger.Warn($"[MigracionIni] caja {ct}: secretos que no se pudieron descifrar en esta " +
                        $"computadora y no se copiaron: {string.Join(", ", irreparables)}. " +
                        "Vuelva a capturarlos en su pantalla de configuración.");
                }
                if (MigracionIni.QuedaPendiente(r.Plan))
                    AppLogger.Warn($"[MigracionIni] caja {ct}: {r.Motivo}");
            }
            else if (!r.YaMigrada && r.NetPay != IxriZo.Core.Configuracion.EstadoNetPay.Conflicto)
            {
                AppLogger.Warn($"[MigracionIni] caja {ct}: no se copió el conexion.ini a la base. {r.Motivo}");
            }
            if (r.NetPay == IxriZo.Core.Configuracion.EstadoNetPay.Conflicto)
            {
                lock (_avisoConflictoNetPay)
                {
                    // Later conflicts for the same register are silent. Any other warnings for it
                    // were already logged above.
                    if (!_avisoConflictoNetPay.Add(caja)) return;
                }
                AppLogger.Warn($"[MigracionIni] caja {ct}: la base ya tiene otra configuración de NetPay para esta caja; la caja " +
                    "sigue cobrando con su conexion.ini hasta que se elija en Configuración → Generales → " +
                    "«Importar del conexion.ini».");
            }
        }

        internal sealed record Resultado(
            bool Aplicado, bool YaMigrada, int Escritas, IReadOnlyList<EscrituraIni> Plan, string Motivo,
            IxriZo.Core.Configuracion.EstadoNetPay NetPay = IxriZo.Core.Configuracion.EstadoNetPay.SinConfiguracion);

        private sealed record NetPayEnBase(
            PlanNetPay Plan, List<KeyValuePair<string, string>> Captura);
    }
}
