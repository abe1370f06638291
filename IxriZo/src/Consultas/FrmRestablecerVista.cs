namespace IxriZo.Consultas;

/// Pregunta qué vista se restablece: 'quitar mi vista personal', 'regresar la anterior para
/// todos' o 'regresar la original para todos'.
///
/// No consulta la base y conoce Core solo para nombrar su enum: las opciones se reciben ya
/// listas, para poder probar el diálogo sin una base.
public partial class FrmRestablecerVista : DevExpress.XtraEditors.XtraForm { }
