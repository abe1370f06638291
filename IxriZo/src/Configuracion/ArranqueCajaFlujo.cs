/*
 * Runs the startup check that decides whether this computer's register lets IxriZo open. Asegurar
 * loops through the delegates in FuentesArranqueCaja: it reads the current context and asks
 * ArranqueCaja.Decidir for a decision. From that decision it enters, rereads silently, asks the
 * user, or opens the register selector, and it ends with Entrar, Reiniciar or Salir.
 * AsegurarAlArrancar binds those delegates to the real dialogs: the selector, two warning
 * questions and the connection-only configuration form. Each path that goes on to read again first
 * calls Invalidar, through Releer or directly.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Configuracion
{
    internal static partial class ArranqueCajaFlujo
    {
        /// <summary>
        /// Upper bound on passes through the loop. Silent rereads, user retries and selector rounds
        /// each use one pass. After 20 passes without Entrar, Asegurar returns Salir.
        /// </summary>
        internal const int MaximoIntentos = 20;

        /// <summary>
        /// Decide si la caja de esta computadora permite entrar. El programa sigue
        /// corriendo el arranque normal; los detalles del ini y la prueba de la base
        /// viven en <c>ArranqueCaja</c> y en <c>FuentesArranqueCaja</c>.
        /// </summary>
        internal static SalidaArranqueCaja Asegurar(FuentesArranqueCaja f)
        {
            // Counts only the silent rereads done after a SinBase decision. ReintentarSinPreguntar
            // uses this count, with reachability, to decide whether another reread may happen
            // without asking the user.
            int reIntento = 0;
            for (int intento = 0; intento < MaximoIntentos; intento++)
            {
                var contexto = f.Actual();
                var decision = ArranqueCaja.Decidir(contexto.Estado, f.BaseAlcanzable);

                if (decision == DecisionArranqueCaja.Entrar)
                    return SalidaArranqueCaja.Entrar;

                if (decision == DecisionArranqueCaja.SinBase)
                {
                    // «No puedo leer en este intento» no es «la caja está vacía»: si la
                    // base contestó, la relectura sale bien y se entra sin molestar.
                    if (ArranqueCaja.ReintentarSinPreguntar(f.BaseAlcanzable, reIntento))
                    {
                        // Incremented before the reread, so the next SinBase decision sees one
                        // more silent attempt.
                        reIntento++;
                        AppLogger.Warn("[Arranque] la caja de esta computadora contestó «sin base» con la base alcanzable (" +
                                       contexto.Motivo + "); se vuelve a leer.");
                        Releer(f);
                        continue;
                    }

                    var motivo = MotivoSinBase(contexto, f.BaseAlcanzable);
                    // The dialog offers connection setup only as
                    // ArranqueCaja.OfrecerConfigurarConexion decides from LecturaFallida.
                    // TrasSinBase then turns the user's answer, together with reachability, into a
                    // PasoSinBase.
                    var paso = ArranqueCaja.TrasSinBase(f.PreguntarSinBase(motivo,
                        ArranqueCaja.OfrecerConfigurarConexion(contexto.LecturaFallida)), f.BaseAlcanzable);
                    if (paso == PasoSinBase.Reintentar) { Releer(f); continue; }
                    if (paso == PasoSinBase.Reiniciar)
                        return SalidaArranqueCaja.Reiniciar;
                    if (paso == PasoSinBase.AbrirConexion)
                    {
                        // If the connection dialog ends without a saved connection, startup ends
                        // with Salir instead of restarting with the old data.
                        if (!f.ConfigurarConexion())
                            return SalidaArranqueCaja.Salir;
                        // Los datos de la conexión se leen al abrirse el programa:
                        // con la conexión nueva guardada, el arranque se repite.
                        return SalidaArranqueCaja.Reiniciar;
                    }
                    // Any other step ends startup without entering.
                    return SalidaArranqueCaja.Salir;
                }

                // Only decisions other than Entrar and SinBase reach this point, so the selector
                // opens for them.
                AppLogger.Warn($"[Arranque] caja de esta computadora: {contexto.Estado}. {contexto.Motivo} Se abre el selector.");
                f.AbrirSelector();
                // Called after the selector so that the following Actual call checks the state
                // left by the user's choice.
                f.Invalidar();

                var tras = f.Actual();
                if (tras.Estado == EstadoCaja.Valida)
                    return SalidaArranqueCaja.Entrar;

                // SinBase after the selector goes straight to the next pass without a question.
                // For any other state that is not Valida, answering No returns Salir, and
                // answering Yes loops back to the selector.
                if (tras.Estado != EstadoCaja.SinBase
                    && !f.PreguntarSinCaja(tras.Motivo))
                    return SalidaArranqueCaja.Salir;
            }

            AppLogger.Warn($"[Arranque] la caja de esta computadora sigue sin servir tras {MaximoIntentos} intentos: no se entra.");
            return SalidaArranqueCaja.Salir;
        }

        /// <summary>
        /// OlvidarCaidas runs before Invalidar, so the reread starts after both calls have run.
        /// </summary>
        private static void Releer(FuentesArranqueCaja f)
        {
            f.OlvidarCaidas();
            f.Invalidar();
        }

        /// <summary>
        /// Lo que ve el usuario: el motivo leído cuando la base es alcanzable; si no,
        /// el aviso de que no hay conexión con la base de datos.
        /// </summary>
        internal static string MotivoSinBase(ResultadoContextoCaja r, bool baseAlcanzable)
            => (baseAlcanzable && r.Estado == EstadoCaja.SinBase && r.LecturaFallida)
                || (r.Estado != EstadoCaja.SinBase && baseAlcanzable)
                    ? r.Motivo
                    : "No fue posible leer la caja de esta computadora porque no hay conexión con la base de datos.";

        /// <summary>
        /// The baseAlcanzable and detalleSinBase arguments are captured by the lambdas. For
        /// example, with ofrecerConexion true and baseAlcanzable false, the message explains that
        /// «Reintentar» reopens IxriZo. With ofrecerConexion false, it says that «Reintentar» only
        /// rereads the register.
        /// </summary>
        internal static SalidaArranqueCaja AsegurarAlArrancar(bool baseAlcanzable, string detalleSinBase) =>
            Asegurar(new FuentesArranqueCaja
            {
                BaseAlcanzable = baseAlcanzable,
                AbrirSelector = () => FrmElegirCaja.Elegir(null, ModoEleccionCaja.AntesDelLogin),
                PreguntarSinCaja = motivo => Preguntar(
                    motivo + "\n\nSin una caja asignada IxriZo no puede abrir: la caja decide la tienda, el almacén, los folios y el corte. La asigna un usuario con permiso de configuración del sistema.",
                    "Caja de esta computadora", "Elegir la caja", "Salir de IxriZo"),
                PreguntarSinBase = (motivo, ofrecerConexion) => PreguntarSinBase(
                    ofrecerConexion
                        ? motivo + "\n\n" + detalleSinBase + "\n\nSin base de datos no se puede asignar la caja ni iniciar sesión. " +
                          (baseAlcanzable
                              ? "«Reintentar» vuelve a leer la caja; si el servidor sigue sin responder, corrija los datos de la conexión."
                              : "«Reintentar» vuelve a abrir IxriZo para probar otra vez la conexión; si el servidor sigue sin responder, corrija los datos de la conexión.")
                        : motivo + "\n\nSin la ficha de la caja no se puede iniciar sesión. «Reintentar» vuelve a leerla.",
                    ofrecerConexion ? "Sin conexión a la base de datos" : "No se pudo leer la caja de esta computadora",
                    ofrecerConexion),
                ConfigurarConexion = () =>
                {
                    // The form is limited to the connection data. It is disposed by the using
                    // block even when it returns early.
                    using (var dlg = new ConfiguracionFrm { SoloConexion = true, ReiniciaElArranque = true })
                    {
                        dlg.ShowDialog();
                        // A false result here makes Asegurar return Salir. A true result, after
                        // the notice, makes it return Reiniciar.
                        if (!dlg.ConexionGuardada) return false;
                        XtraMessageBox.Show(dlg.ResumenGuardado +
                            "\n\nIxriZo se volverá a abrir para preparar la base de datos con la conexión nueva.",
                            "IxriZo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return true;
                    }
                },
            });

        /// <summary>
        /// Shows a warning box with Yes and No buttons and returns true only when the user picks
        /// Yes.
        /// </summary>
        private static bool Preguntar(string texto, string titulo, string si, string no)
        {
            var args = new XtraMessageBoxArgs(null, texto, titulo,
                new[] { DialogResult.Yes, DialogResult.No }, SystemIcons.Warning, 0);
            // The buttons are relabelled in Showing, before the box appears, so the dialog results
            // stay Yes and No.
            args.Showing += (_, e) =>
            {
                e.Buttons[DialogResult.Yes].Text = si;
                e.Buttons[DialogResult.No].Text = no;
            };
            return XtraMessageBox.Show(args) == DialogResult.Yes;
        }
    }
}
