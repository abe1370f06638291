/*
 * Report form listing logged order actions (deleted, cancelled and returned dishes) for one store.
 * The constructor passes the SQL text, a store filter with a default store, and a key to the
 * generic query form base. It then fixes the store by calling FijarTiendaDeLaCaja with
 * TiendaRestauranteUi.Alcance().
 */
namespace IxriZo.Restaurante
{
    public sealed class FrmReporteAccionesComanda : IxriZo.Consultas.ConsultasGenericoFrm
    {
        public FrmReporteAccionesComanda()
            : base("Restaurante — Platillos eliminados / cancelados / devueltos",
                   Sql(), filtrarPorTienda: true, idTiendaDefault: Program.IdTienda, "rest_acciones_comanda")
        {
            InitializeComponent();
            FijarTiendaDeLaCaja(TiendaRestauranteUi.Alcance());
        }

        internal static string Sql()
        {
            // Filtro de fecha contra la fecha LOCAL de la tienda (Fecha + Desfase).
            return @"
SELECT
    DATEADD(MINUTE, z.Desfase, b.Fecha)            AS Fecha,
    b.Accion,
    ISNULL(b.Referencia, '')                       AS Mesa,
    ISNULL(b.Articulo, '')                         AS Articulo,
    b.Cantidad,
    b.Importe,
    ISNULL(b.Motivo, '')                           AS Motivo,
    ISNULL(me.Nombre, '')                          AS Mesero,
    ISNULL(us.Nombre, ISNULL(us.Usuario, ''))      AS Usuario,
    b.IdComanda,
    b.IdTienda
FROM dbo.BitacoraComandaAcciones b
CROSS JOIN (SELECT " + BitacoraComandaHora.SqlDesfaseMinutos() + @" AS Desfase) z
LEFT JOIN dbo.Meseros  me ON me.IdMesero  = b.IdMesero
LEFT JOIN dbo.Usuarios us ON us.IdUsuario = b.IdUsuario
WHERE b.Fecha >= DATEADD(MINUTE, -z.Desfase, @FechaInicio)
  AND b.Fecha <  DATEADD(MINUTE, -z.Desfase, DATEADD(DAY, 1, @FechaFin))
ORDER BY b.Fecha DESC";
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            ResumeLayout(false);
        }
    }
}
