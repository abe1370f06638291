using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Franquicias;
using IxriZo.Helpers;

namespace IxriZo.Bancos;

// Las cuentas bancarias y los cheques no guardan de qué tienda son, así que no se pueden acotar a
// una franquicia. Por eso Bancos queda fuera de un usuario de franquicia: abre, muestra el motivo
// y se cierra. También se cierra si la base todavía no tiene las tablas.
public static class BancosAcceso
{
    public const string MotivoFranquicia =
        "Las cuentas bancarias y los cheques son de toda la empresa: no guardan de qué tienda " +
        "son, así que no se pueden acotar a una franquicia. Por eso un usuario de franquicia no " +
        "puede consultarlos ni emitirlos. Si necesita esta información, solicítela al " +
        "administrador de la empresa.";

    // No se pudo averiguar si el usuario está acotado: en duda, la pantalla no se abre.
    public const string MotivoSinLectura =
        "No se pudo comprobar si su usuario está acotado a una franquicia (falla al consultar la " +
        "base), así que Bancos no se abre hasta poder comprobarlo. Vuelva a intentarlo en un " +
        "momento; si persiste, revise la conexión con el servidor.";

    // Se nombra lo pendiente y se cierra la ventana en vez de armar media pantalla inútil.
    public const string MotivoEsquema =
        "Esta base todavía no tiene las cuentas bancarias ni los cheques: falta aplicarle la " +
        "actualización de la base (V636). Se aplica sola al entrar a Administración con esta " +
        "versión, o con «Verificar/Reparar tablas».";

    // Una sola forma de resolver si el usuario está acotado, si se pudo averiguar y si las tablas
    // que la pantalla va a tocar existen. Devuelve true cuando la ventana se cierra.
    public static bool CerrarSiNoProcede(Form ventana)
    {
        // A null form returns false, meaning nothing was closed.
        if (ventana == null)
            return false;

        FranquiciaReportGuard.Alcance alcance = FranquiciaReportGuard.AlcanceTiendas();
        // The franchise check runs before the schema probe. A restricted user gets the franchise
        // reason even when the tables exist, and a failed read counts as restricted.
        if (alcance.Restringido)
            return Cerrar(ventana, alcance.SinLectura ? MotivoSinLectura : MotivoFranquicia);

        ResultadoSonda esquema = ChequeService.SondearEsquema();
        if (!esquema.Disponible)
        {
            SondaEsquema.Avisar(ventana, esquema, "BancosAcceso.Esquema", MotivoEsquema,
                ventana.Text, MessageBoxIcon.Information);

            // Without a created handle, BeginInvoke cannot be used, so the form is closed
            // directly.
            if (ventana.IsHandleCreated)
                ventana.BeginInvoke(new Action(ventana.Close));
            else
                ventana.Close();
            // True tells the caller the window is closing and it should stop building the screen.
            return true;
        }

        return false;
    }

    private static bool Cerrar(Form ventana, string motivo)
    {
        // The message is shown before the close is queued, so the user sees the reason while the
        // form is still open.
        XtraMessageBox.Show(ventana, motivo, ventana.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Cerrar desde dentro de Load choca con la apertura a medias; se difiere apenas se
        // procesen los mensajes de ventana pendientes.
        if (ventana.IsHandleCreated)
            ventana.BeginInvoke(new Action(ventana.Close));
        else
            ventana.Close();
        return true;
    }
}

// El banco rechazó el cheque.
public sealed class ChequeRechazadoException : Exception
{
    public ChequeRechazadoException(string mensaje) : base(mensaje)
    {
    }
}
