using System;
using System.Reflection;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Control OPOS de la báscula: abre, reclama y habilita el dispositivo y lee
    ///     un peso con <c>ReadWeight</c>.
    /// </summary>
    internal sealed class OposScaleDevice : OposControlObject
    {
        public const string ProgIdDefault = "OPOS.Scale";

        // WeightUnit de OPOS: gramos, onzas, libras (2 = kilogramos, sin conversión).
        private const int SCAL_WU_GRAM = 1, SCAL_WU_OUNCE = 3, SCAL_WU_POUND = 4;

        public OposScaleDevice(string progId = null)
            : base(string.IsNullOrWhiteSpace(progId) ? ProgIdDefault : progId)
        {
        }

        public void Iniciar(string nombreLogico) => AbrirReclamarHabilitar(nombreLogico);

        /// <summary>
        ///     Lee un peso (espera hasta <paramref name="timeoutMs"/>) y lo devuelve en kilogramos.
        ///     OPOS entrega el peso en milésimas de la unidad del aparato.
        /// </summary>
        public decimal LeerPeso(int timeoutMs)
        {
            var args = new object[] { 0, timeoutMs };
            var porRef = new ParameterModifier(2);
            porRef[0] = true;
            int rc = Convert.ToInt32(_type.InvokeMember("ReadWeight", BindingFlags.InvokeMethod, null, _co, args,
                new[] { porRef }, null, null) ?? 0);
            VerificarResultado("ReadWeight", rc);

            decimal cantidad = Convert.ToInt32(args[0]) / 1000m;
            return SafeInt("WeightUnit") switch
            {
                SCAL_WU_GRAM => cantidad / 1000m,
                SCAL_WU_OUNCE => cantidad * 0.028349523125m,
                SCAL_WU_POUND => cantidad * 0.45359237m,
                _ => cantidad, // SCAL_WU_KILOGRAM
            };
        }

        /// <summary>
        ///     Atajo: iniciar → leer un peso → liberar. Null si no hubo peso, el aparato no
        ///     está disponible o faltan los drivers.
        /// </summary>
        public static decimal? LeerPesoUnaVez(string nombreLogico, string progId, int timeoutMs)
        {
            try
            {
                using var bascula = new OposScaleDevice(progId);
                bascula.Iniciar(nombreLogico);
                return bascula.LeerPeso(timeoutMs);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] Scale LeerPesoUnaVez: " + ex.Message);
                return null;
            }
        }
    }
}
