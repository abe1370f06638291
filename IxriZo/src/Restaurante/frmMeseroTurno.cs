namespace IxriZo.Restaurante;

/// <summary>Un mesero seleccionable, con su PIN y la tienda a la que pertenece. IdTienda NULL = sin tienda.</summary>
public sealed record MeseroSeleccion(int IdMesero, string Nombre, bool TienePin,
    int? IdTienda = null, bool EsAdministrador = false,
    bool BaseConTienda = false, bool EnTodas = false);

/// <summary>Cuenta de un usuario con sus datos de mesero, puesto operativo y tienda.</summary>
public sealed record UsuarioMesero(int IdUsuario, string Usuario, string Nombre, bool EsMesero, bool TienePin, bool Activo,
    int? IdPuestoOperativo = null, string PuestoNombre = "", int? IdTienda = null, bool EnTodas = false);
