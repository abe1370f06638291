using System.Data;

namespace IxriZo.Restaurante;

/// <summary>La comanda de una mesa (o de un pedido sin mesa): su apertura y el estado que comparten las piezas.</summary>
public partial class FrmComanda
{
    private readonly ComandaService _service = new();
    // Partidas de la comanda tal como se muestran en la rejilla.
    private DataTable _dtDetalle = new();
    private decimal _tasaIva;
    private int _idMesero;
    private string _nombreMesero = "";
    private string _textoMesaBase = "";
    private string _nombreClienteLealtad = "";
    private string _obsGuardada = "";
    // Diferencia entre el reloj del servidor y el de la caja.
    private TimeSpan _desfaseServidor;
    private bool _pedirNotas;

    /// <summary>La pantalla se abre solo para cobrar: el cobro arranca al mostrarse.</summary>
    public bool ForzarCobro { get; set; }

    /// <summary>El mesero ya identificado por quien abre la comanda: no se le vuelve a preguntar.</summary>
    public IdentidadMesero.Mesero MeseroIdentificado { get; set; }

    /// <param name="mesa">IdMesa; 0 = pedido sin mesa.</param>
    /// <param name="idComanda">La comanda que se abre.</param>
    /// <param name="encabezado">El rótulo de la cuenta (mesa, para llevar, domicilio…).</param>
    public FrmComanda(int mesa, int idComanda, string encabezado)
    {
        InitializeComponent();
        _idMesa = mesa;
        _idComanda = idComanda;
        _textoMesaBase = encabezado ?? "";
        // Al cerrar, el mesero adoptado deja de ser quien actúa.
        FormClosed += (_, _) => SoltarActor();
    }
}
