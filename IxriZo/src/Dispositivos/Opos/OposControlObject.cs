using System;
using System.Runtime.InteropServices;
using IxriZo.Helpers;

namespace IxriZo.Dispositivos.Opos
{
    /// <summary>
    ///     Base de los controles OPOS: todos los dispositivos usan la misma secuencia
    ///     Open → ClaimDevice → DeviceEnabled → operar → liberar → cerrar, y verifican
    ///     ResultCode (con ResultCodeExtended en el error) en cada llamada relevante.
    ///     Si el control OPOS no se puede instanciar se informa un error claro.
    ///
    ///     El control se instancia por su ProgId y se usa por enlace tardío (COM).
    /// </summary>
    internal abstract class OposControlObject : IDisposable
    {
        private readonly string _progId;
        /// <summary>
        /// Late-bound COM object; null until Activar and again after Dispose.
        /// </summary>
        protected object _co;
        protected Type _type;
        /// <summary>
        /// These three flags record how far the start sequence got, so Dispose undoes only the
        /// steps that succeeded.
        /// </summary>
        protected bool _claimed;
        protected bool _enabled;
        protected bool _opened;

        protected OposControlObject(string progId) => _progId = progId;

        /// <summary>Instancia la interfaz OPOS vía late-binding COM.</summary>
        protected void Activar()
        {
            if (_co != null) return;
            _type = Type.GetTypeFromProgID(_progId, false);
            if (_type == null)
                throw new OposNoDisponibleException(_progId);
            try
            {
                // Any COM creation failure becomes OposNoDisponibleException, so callers handle a
                // single error type for a missing driver.
                _co = Activator.CreateInstance(_type) ?? throw new OposNoDisponibleException(_progId);
            }
            catch (Exception ex) when (ex is not OposNoDisponibleException)
            {
                throw new OposNoDisponibleException(_progId);
            }
        }

        protected object Get(string propiedad) => _type.InvokeMember(propiedad, System.Reflection.BindingFlags.GetProperty, null, _co, null);
        /// <summary>
        /// A null property value reads as 0.
        /// </summary>
        protected int GetInt(string propiedad) => Convert.ToInt32(Get(propiedad) ?? 0);
        protected void Set(string propiedad, object valor) => _type.InvokeMember(propiedad, System.Reflection.BindingFlags.SetProperty, null, _co, new[] { valor });
        protected int Llamar(string metodo, params object[] args) => Convert.ToInt32(_type.InvokeMember(metodo, System.Reflection.BindingFlags.InvokeMethod, null, _co, args) ?? 0);

        // OPOS devuelve 0 (OPOS_SUCCESS) cuando todo salió bien; cualquier otro
        // código es un error.
        protected void VerificarResultado(string operacion, int rc)
        {
            if (rc != 0)
                throw new OposResultException(operacion, rc, SafeInt("ResultCodeExtended"));
        }

        protected int SafeInt(string prop)
        {
            try { return GetInt(prop); } catch { return 0; }
        }

        /// <summary>
        ///     Secuencia OPOS estándar de inicio: Open → ClaimDevice → DeviceEnabled.
        /// </summary>
        protected void AbrirReclamarHabilitar(string nombreLogico, int claimTimeoutMs = 3000)
        {
            Activar();
            int rc = Llamar("Open", nombreLogico);
            VerificarResultado("Open('" + nombreLogico + "')", rc);
            // Each flag is set right after its step succeeds; if a later step throws, Dispose
            // still closes what was already opened.
            _opened = true;

            rc = Llamar("ClaimDevice", claimTimeoutMs);
            VerificarResultado("ClaimDevice", rc);
            _claimed = true;

            Set("DeviceEnabled", true);
            _enabled = true;
        }

        public virtual void Dispose()
        {
            try
            {
                if (_co == null || _type == null) return;
                // Teardown runs in the reverse order of the start sequence, and each step swallows
                // its own error so the later ones still run.
                try { if (_enabled) Set("DeviceEnabled", false); } catch { }
                try { if (_claimed) Llamar("ReleaseDevice"); } catch { }
                try { if (_opened) Llamar("Close"); } catch { }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[OPOS] Dispose: " + ex.Message);
            }
            finally
            {
                // The COM reference is released even when teardown fails, so the driver process is
                // not left held.
                try { if (_co != null) Marshal.FinalReleaseComObject(_co); } catch { }
                _co = null;
                _type = null;
                _enabled = _claimed = _opened = false;
            }
        }
    }
}
