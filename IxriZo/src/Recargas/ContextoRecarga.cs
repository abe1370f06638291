namespace IxriZo.Recargas;

/// <summary>
/// Caja, tienda y cajero que usaron la terminal en el momento de una recarga.
/// </summary>
public readonly record struct ContextoRecarga(
    int? IdCaja, int? IdTienda, int? IdUsuario)
{
    /// <summary>
    /// El contexto del momento en curso: la caja del usuario actual o, si no
    /// la tiene, la caja activa. Ante cualquier error se devuelve vacío.
    /// </summary>
    public static ContextoRecarga Actual()
    {
        // Building the context must never stop a sale, so any failure reading the user, till or
        // shop yields an all-null context instead of an exception.
        try
        {
            return new ContextoRecarga(
                Program.UsuarioActual?.IdCaja ?? Cajas.CajaService.CajaActual,
                Program.IdTienda,
                Program.UsuarioActual?.IdUsuario);
        }
        catch
        {
            return new ContextoRecarga(null, null, null);
        }
    }
}
