namespace IxriZo.Core.Ventas;

/// <summary>
/// Fotografía que el formulario le toma a la <i>banda de entrada</i> antes de clasificar
/// una captura.
/// </summary>
/// <remarks>
/// Estado plano para que el formulario lo calcule una vez y la clasificación lo lea en
/// vez de suponerlo.
/// </remarks>
public sealed record EntradaCaptura
{
	/// <summary>Si la franja de entrada está encendida.</summary>
	public bool FranjaEncendida { get; init; }

	/// <summary>Si la captura entra a una compra.</summary>
	public bool EsCompra { get; init; }

	/// <summary>Si la captura abriría una ventana de edición.</summary>
	public bool AbririaVentana { get; init; }

	/// <summary>
	/// Si se muestra el campo de cantidad. No dice si la captura <i>entra</i> a ese campo.
	/// </summary>
	public bool PideCantidad { get; init; }

	/// <summary>Si el campo de precio se muestra y es <b>editable</b>.</summary>
	public bool PrecioEditable { get; init; }

	/// <summary>Si se muestra el campo de descuento en porcentaje.</summary>
	public bool PideDescuento { get; init; }

	/// <summary>Si se muestra el campo de IVA.</summary>
	public bool PideIva { get; init; }

	/// <summary>Si se muestra el campo de IEPS.</summary>
	public bool PideIeps { get; init; }

	/// <summary>Si el artículo es <b>pesable</b>.</summary>
	public bool EsPesable { get; init; }

	/// <summary>Si el campo de <b>cantidad</b> del formulario ya trae un número.</summary>
	public bool CantidadPrecapturada { get; init; }

	/// <summary>
	/// Si el recipiente del artículo <b>tiene tara</b>, y por tanto la lectura es
	/// <b>bruto-tara</b> en vez de un solo número.
	/// </summary>
	public bool ManejaTara { get; init; }

	/// <summary>Si el artículo se registra por su código auxiliar.</summary>
	public bool ManejaAuxiliar { get; init; }

	/// <summary>Si el producto <b>ofrece unidad de entrada</b>.</summary>
	public bool OfreceUnidadEntrada { get; init; }

	/// <summary>Si el artículo sólo se captura por ventana.</summary>
	public bool SoloVentana { get; init; }

	/// <summary>
	/// Si la <b>superficie tiene altura para el panel de abajo</b>. Encendido por omisión.
	/// </summary>
	public bool PantallaDisponible { get; init; } = true;
}
