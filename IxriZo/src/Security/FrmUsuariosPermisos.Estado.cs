using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using DevExpress.XtraTab;
using IxriZo.Edicion;
using IxriZo.Franquicias;

namespace IxriZo.Security
{
    /// <summary>
    /// Entrada, estado de la pantalla de usuarios y permisos y sus textos fijos.
    /// </summary>
    public partial class FrmUsuariosPermisos
    {
        private const string Titulo = "Usuarios y permisos";
        private const string SinFranquiciatario = "(Sin franquiciatario)";
        private const string AvisoUsuarioInexistente = "El usuario pedido ya no existe o no está en la lista.";
        private const string LeyendaAdministrador = "El puesto Administrador tiene todos los permisos; no se pueden quitar aquí.";
        private const string LeyendaCajasAdministrador = "El Administrador opera todas las cajas; no se le asignan cajas.";
        private const string LeyendaCajasConservadas = "Las cajas marcadas son las que la persona puede operar; sus asignaciones a cajas desactivadas se conservan.";
        private const string TextoExencionCajas = "La persona tiene acceso a todas las tiendas: las cajas marcadas no la restringen.";
        private const string LineaDatosSinTiendaTexto = "La persona no tiene tienda asignada; elija una.";
        private const string LineaPuestoSoloAdministrador = "Solo un usuario con el puesto Administrador puede cambiar el puesto de un Administrador.";
        private const string AyudaDatosAlta = "Capture el usuario, el nombre y la contraseña de la persona nueva; el puesto se elige en la pestaña Permisos.";
        private const string AyudaDatosEdicion = "Los cambios se aplican al presionar Guardar.";
        private const string AyudaContrasenaEdicion = "Déjela vacía para conservar la contraseña actual.";
        private const string TextoHistorialAlta = "El historial se podrá consultar cuando la persona quede guardada.";

        /// <summary>Usuario a seleccionar al abrir (null: ninguno).</summary>
        internal int? IdUsuarioInicial { get; }

        /// <summary>Área de permisos a enfocar al abrir con un usuario.</summary>
        internal string? AreaInicial { get; }

        /// <summary>El último aviso mostrado al usuario (barra de estado o cuadro de mensaje).</summary>
        internal string? UltimoAviso { get; private set; }

        /// <summary>Cuántas veces se intentó escribir «Otros datos».</summary>
        internal int EscriturasDeOtrosDatos { get; private set; }

        /// <summary>El usuario cuya ficha está en pantalla.</summary>
        internal int? UsuarioMostrado => _ficha?.IdUsuario;

        private readonly string _textoInicialHistorial;
        private readonly string _leyendaCajasNormal;
        private readonly Dictionary<int, HashSet<string>> _permisosDePuesto = new();
        private (bool Borrar, bool Desactivar)? _respuestasBaja;

        private UsuariosPermisosService.FichaUsuario? _ficha;
        private List<UsuariosPermisosService.UsuarioResumen> _usuarios = new();
        private List<UsuariosPermisosService.UsuarioResumen> _visibles = new();
        private List<PuestosService.PuestoResumen> _puestos = new();
        private List<FranquiciatariosService.Franquiciatario> _franquiciatarios = new();
        private IReadOnlyList<IxriZo.Core.Security.PermisosPorArea.Funcion> _funciones = Array.Empty<IxriZo.Core.Security.PermisosPorArea.Funcion>();
        private UsuariosPermisosService.OpcionesDeDatos? _opciones;
        private CatalogoComplemento? _otrosDatos;
        private XtraTabPage? _tabOtrosDatos;
        private IReadOnlyList<(string Columna, object? Valor)> _otrosAlCargar = Array.Empty<(string, object?)>();
        private HashSet<int> _cajasOfrecidas = new();
        private DataTable? _tablaCajas;
        private DataTable? _historial;

        private bool _ajustando;
        private bool _sinPreguntar;
        private bool _modoAlta;
        private bool _altaComoAdmin;
        private bool _lecturaFallida;
        private bool _franquiciaVisible;
        private bool _puedeAbrirPuestos;
        private bool _modeloMesas;
        private bool _mesasManual;
        private bool _tieneCaja;
        private bool _tieneVendedor;
        private bool _tieneRepartidor;

        private string _huellaPuesto = string.Empty;
        private string _huellaMesas = string.Empty;
        private string _huellaCajas = string.Empty;
        private string _huellaFranquicia = string.Empty;
        private string _huellaDatos = string.Empty;
        private string _huellaOtros = string.Empty;

        private string _textoAyudaContrasena = string.Empty;
        private string _lineaDatosSoloLectura = string.Empty;
        private string _lineaDatosSinTienda = string.Empty;
        private string _lineaDatosSinCifrado = string.Empty;
        private string _lineaCajasDesactivadas = string.Empty;
        private string _lineaCajasExencion = string.Empty;
        private string _lineaFranquiciaApagada = string.Empty;

        public FrmUsuariosPermisos() : this(null, null) { }

        public FrmUsuariosPermisos(int? idUsuarioInicial, string? areaInicial)
        {
            InitializeComponent();
            IdUsuarioInicial = idUsuarioInicial;
            AreaInicial = areaInicial;
            // Los textos que pone el diseñador son los de reposo de cada bloque.
            _textoInicialHistorial = lblHistorialEstado.Text;
            _leyendaCajasNormal = lblCajasAyuda.Text;
        }

        /// <summary>
        /// Abre la pantalla (modal), con un usuario elegido y un área enfocada si se piden.
        /// Devuelve true si se guardaron cambios, para que el menú se redibuje.
        /// </summary>
        public static bool Abrir(IWin32Window? owner, int? idUsuario = null, string? areaInicial = null)
        {
            using var f = new FrmUsuariosPermisos(idUsuario, areaInicial);
            bool guardo = false;
            // Corre después de BtnGuardar_Click: sin cambios pendientes tras el clic, se guardó.
            f.btnGuardar.Click += (_, _) => guardo |= f._ficha is not null && !f.HayCambios;
            f.ShowDialog(owner);
            return guardo;
        }
    }
}
