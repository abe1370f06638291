using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Articulos;
using IxriZo.Core.Restaurante;
using IxriZo.Security;

namespace IxriZo.Restaurante;

/// <summary>La comanda: escala de la carta, fotos, parte fiscal de los botones, quién actúa y la carga al abrir.</summary>
public partial class FrmComanda
{
    // Escala de la pantalla (tarjetas, modos, divisor); 0 hasta la primera medición.
    private float _escala;
    private MedidasCuadriculaGrupos _cuadricula;
    private OpcionesCuadriculaGrupos _cuadriculaOp = OpcionesCuadriculaGrupos.Automatica;
    // Botones de modo (categorías / familias / subfamilias); su Tag es el ModoAgrupacion.
    private readonly List<SimpleButton> _btnsModo = new();
    // Fotos ya leídas: de agrupador y de artículo, por id (null = sin foto).
    private readonly Dictionary<int, Image> _fotoCat = new();
    private readonly Dictionary<int, Image> _fotoArt = new();
    // Parte fiscal por artículo: tasa de IVA, tasa de IEPS, cuota de IEPS y si el precio ya incluye impuestos.
    private readonly Dictionary<int, (decimal, decimal, decimal, bool)> _fiscalArt = new();
    // Comensal al que va lo que se captura (0 = al centro).
    private int _comensalActivo;

    /// <summary>El usuario que actúa en la comanda: el mesero adoptado o, sin él, el de la sesión.</summary>
    private int? IdUsuarioActor => RoleGuard.UsuarioEvaluado?.IdUsuario;

    /// <summary>Los permisos se evalúan sobre <paramref name="usuario"/> mientras la comanda esté abierta.</summary>
    private void AdoptarActor(UsuarioActual usuario) => _ambitoActor = RoleGuard.ComoActor(usuario);

    /// <summary>Suelta el usuario adoptado: se vuelve al de la sesión.</summary>
    private void SoltarActor()
    {
        _ambitoActor?.Dispose();
        _ambitoActor = null;
    }

    /// <summary>Tabla, llave y columna de artículos del modo de agrupación, y su título.</summary>
    private (string tabla, string colId, string columna, string titulo) Agrup() => _modoAgrupacion switch
    {
        ModoAgrupacion.Familia => ("Familias", "IdFamilia", CartaFamilias.ColumnaFamilia, "Familias"),
        ModoAgrupacion.Subfamilia => ("Subfamilias", "IdSubfamilia", CartaFamilias.ColumnaSubfamilia, "Subfamilias"),
        _ => ("Categorias", "IdCategoria", "IdCategoria", "Categorías"),
    };

    /// <summary>Lee de una vez la parte fiscal de los artículos que aún no la tienen.</summary>
    private void PrecargarFiscal(SqlConnection cn, IEnumerable<int> ids)
    {
        var pendientes = ids.Where(id => id > 0 && !_fiscalArt.ContainsKey(id)).Distinct().ToList();
        if (pendientes.Count == 0) return;
        var perfiles = new IxriZo.Fiscal.PerfilFiscalService().Resolver(pendientes);
        foreach (int id in pendientes)
        {
            var snap = ArticuloCache.Obtener(id);
            decimal tasaIeps = 0m, cuotaIeps = 0m;
            // IEPS solo con objeto de impuesto 02 y factor no exento, como en la comanda.
            if (perfiles.TryGetValue(id, out var p) && string.Equals(p.ObjetoImp, "02", StringComparison.OrdinalIgnoreCase)
                && p.TieneIeps && p.IepsTipoFactor != IxriZo.Fiscal.Motor.TipoFactor.Exento && p.IepsTasaOCuota > 0)
            {
                if (p.IepsTipoFactor == IxriZo.Fiscal.Motor.TipoFactor.Cuota) cuotaIeps = p.IepsTasaOCuota;
                else tasaIeps = p.IepsTasaOCuota;
            }
            _fiscalArt[id] = (ComandaService.TasaIvaDeArticulo(snap), tasaIeps, cuotaIeps, snap.PrecioIncluyeImpuesto);
        }
    }

    /// <summary>El precio con impuestos que muestra la tarjeta: el de lista si ya los incluye.</summary>
    private decimal PrecioNetoArticulo(int idArticulo, decimal precio)
        => _fiscalArt.TryGetValue(idArticulo, out var f) && !f.Item4
            ? CalculosPrecio.NetoDesdeBase(precio, f.Item1, f.Item2, f.Item3)
            : precio;

    /// <summary>Al abrir: arma la pantalla, adopta al mesero identificado y carga la comanda y la carta.</summary>
    private void FrmComanda_Load(object sender, EventArgs e)
    {
        ConfigurarDiseno();
        InicializarGridDetalle();
        ConfigurarBusquedaArticulo();
        ConstruirObsCliente();
        ConstruirBarraLealtad();
        ConstruirBotonesDeMesa();
        ConstruirBotonQuitados();
        ConstruirBotonesTiempo();
        ConstruirBarraComanda();
        ConstruirBotonesComensal();
        ConfigurarLogoGridComanda();
        _pedirNotas = Casilla("REST_PEDIR_NOTAS", "TRUE");
        _pedirCantidad = Casilla("REST_PEDIR_CANTIDAD", "FALSE");

        AdoptarActor(MeseroIdentificado?.Usuario);
        CargarMeseroComanda();
        // Una cuenta con dueño que se abre sin mesero identificado: la retoma su mesero o quien se autorice.
        if (MeseroIdentificado == null && _idMesero > 0 && !RetomarCuenta()) return;
        CargarDetalleComanda();
        CargarCategorias();
        CargarArticulos();
        RefrescarObsCliente();
        RefrescarEtiquetaLealtad();
        ConstruirCobroTiempo();
        AjustarAnchoArticulos();
    }

    /// <summary>
    /// Entra a la cuenta de otro mesero con su contraseña o con un supervisor (<see cref="IdentidadMesero.Retomar"/>);
    /// quien la retoma actúa en la comanda. Sin acceso, la ventana se cierra.
    /// </summary>
    private bool RetomarCuenta()
    {
        var acceso = IdentidadMesero.Retomar(this, _idMesero, _nombreMesero);
        if (!acceso.Permitido)
        {
            _noEnviarAlSalir = true;
            BeginInvoke(new Action(Close));
            return false;
        }
        _entroSupervisor = acceso.PorSupervisor;
        AdoptarActor(acceso.Actor);
        return true;
    }

    /// <summary>
    /// Casilla de la comanda (REST_PEDIR_NOTAS: preguntar las notas de cada partida; REST_PEDIR_CANTIDAD:
    /// la cantidad); vacía o sin leer, lo que propone la configuración.
    /// </summary>
    private static bool Casilla(string clave, string porOmision)
    {
        try { return OpcionesRestaurante.LeerCasilla(new IxriZo.Configuracion.ConfigService().Get(clave), porOmision); }
        catch { return OpcionesRestaurante.LeerCasilla(null, porOmision); }
    }
}
