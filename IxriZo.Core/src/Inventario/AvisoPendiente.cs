namespace IxriZo.Core.Inventario;


/// <summary>
/// Un aviso para el operador.
/// </summary>
/// <param name="Tipo">Clave estable del aviso.</param>
/// <param name="Titulo">Encabezado corto.</param>
/// <param name="Mensaje">Explicación y, si aplica, la instrucción de qué hacer.</param>
/// <param name="Nivel">Severidad del aviso.</param>
/// <param name="Modulo">A qué parte del sistema corresponde.</param>
public readonly record struct AvisoPendiente(
	string Tipo,
	string Titulo,
	string Mensaje,
	NivelAviso Nivel,
	string Modulo);
