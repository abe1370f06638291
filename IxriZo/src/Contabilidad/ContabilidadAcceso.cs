using System.Windows.Forms;

using IxriZo.Franquicias;

using DxMessages = DevExpress.XtraEditors.XtraMessageBox;

namespace IxriZo.Contabilidad;

// =====================================================================
// CONTROL DE ACCESO DE LA CONTABILIDAD
// =====================================================================
//
// La contabilidad es de TODA la empresa: las pólizas no guardan a qué
// tienda pertenecen, así que no existe un filtro por tienda. Por eso un
// usuario acotado a una franquicia no puede CONSULTARLA ni GENERARLA.
// Si no se pudo comprobar el alcance del usuario, tampoco se abre.
// =====================================================================

/// <summary>
/// Compuerta de la contabilidad para usuarios acotados a una franquicia:
/// no pueden verla ni generarla, porque las pólizas no guardan su tienda
/// de origen.
/// </summary>
public static class ContabilidadAcceso
{
	/// <summary>
	/// El porqué que se le muestra a un usuario de franquicia.
	/// </summary>
	public const string Motivo =
		"La contabilidad es de toda la empresa: las pólizas no "
		+ "guardan de qué tienda son, así que no se puede acotar a su "
		+ "franquicia. Por eso un usuario de franquicia no puede "
		+ "consultarla ni generarla. Si necesita esta información, pídasela "
		+ "al administrador de la empresa.";

	public const string MotivoSinLectura =
		"No se pudo comprobar si su usuario está acotado a una "
		+ "franquicia (falla al consultar la base), así que la contabilidad "
		+ "no se abre hasta poder comprobarlo. Vuelva a intentarlo en un "
		+ "momento; si persiste, revise la conexión con el servidor.";

	/// <summary>
	/// <c>true</c> si el usuario actual está acotado a una franquicia o si
	/// no se pudo comprobar.
	/// </summary>
	public static bool Restringido()
		=> FranquiciaReportGuard.AlcanceTiendas().Restringido;

	/// <summary>
	/// A failed read is explained separately, so the user isn't told they belong to a franchise
	/// when that couldn't be checked.
	/// </summary>
	public static string MotivoDe(FranquiciaReportGuard.Alcance a)
		=> a.SinLectura ? MotivoSinLectura : Motivo;

	/// <summary>
	/// Cierra una ventana de contabilidad si el usuario está acotado a una
	/// franquicia, avisando por qué. Devuelve <c>true</c> si la cerró.
	/// </summary>
	public static bool CerrarSiFranquicia(Form? ventana)
	{
		// Returns false without a window, so a null caller gets no check or message at all.
		if (ventana is null) return false;

		// The scope is read again on every call and isn't cached. A user whose franchise changes
		// is stopped on the next window or report.
		var alcance = FranquiciaReportGuard.AlcanceTiendas();
		if (!alcance.Restringido) return false;

		// When the scope couldn't be read, a warning icon is shown. For a franchise-restricted
		// user an information icon is shown. Both block access.
		DxMessages.Show(ventana, MotivoDe(alcance), ventana.Text, MessageBoxButtons.OK,
			alcance.SinLectura ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

		// Con el handle ya creado, el cierre se difiere al bucle de mensajes.
		if (ventana.IsHandleCreated) ventana.BeginInvoke(new Action(ventana.Close));
		else ventana.Close();

		return true;
	}

	/// <summary>
	/// Guardia de entrada para los reportes de contabilidad. Devuelve
	/// <c>true</c> si puede seguir.
	/// </summary>
	public static bool Permite(IWin32Window owner, string titulo)
	{
		var alcance = FranquiciaReportGuard.AlcanceTiendas();
		if (!alcance.Restringido) return true;

		DxMessages.Show(owner, MotivoDe(alcance), titulo, MessageBoxButtons.OK,
			alcance.SinLectura ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
		return false;
	}
}
