using IxriZo.Actualizacion;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo
{
    /// <summary>Acciones que comparten varias pantallas.</summary>
    internal static class SharedFormActions
    {
        /// <summary>
        /// Busca una versión nueva y ofrece instalarla sobre la ventana activa; la búsqueda manual
        /// avisa también cuando no hay nada que instalar.
        /// </summary>
        internal static Task ComprobarYOfrecerActualizacionAsync(Cursor cursor, bool manual)
        {
            Control owner = Form.ActiveForm;
            if (manual) ActualizacionService.BuscarAhora(owner);
            else ActualizacionService.VerificarEnSegundoPlano(owner);
            return Task.CompletedTask;
        }
    }
}
