using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DevExpress.XtraEditors;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
	/// <summary>
	/// Almacén predeterminado de los combos de almacén.
	///
	/// - El combo de almacén de esas pantallas debe abrir posicionado en el almacén
	///   de la caja activa.
	/// - Si la config correspondiente está prendida, el catálogo se acota al
	///   almacén de la caja.
	/// </summary>
	public static class AlmacenPredeterminado
	{
		/// <summary>
		/// Config (DESHABILITADO por defecto) que acota la venta al almacén de la caja.
		/// </summary>
		public const string ClaveAcotarVenta = "POS_SOLO_ALMACEN_DE_LA_CAJA";

		/// <summary>
		/// Config (DESHABILITADO por defecto) que acota al almacén de la caja
		/// los utilitarios de inventario.
		/// </summary>
		public const string ClaveAcotarInventario = "INV_SOLO_ALMACEN_DE_LA_CAJA";

		/// <summary>Almacén de la caja activa, según la sesión vigente; null si no se puede resolver.</summary>
		public static int? DeLaCaja
		{
			get
			{
				try
				{
					// Only a positive register warehouse counts; zero, negative or null means no
					// warehouse can be resolved.
					return Program.IdAlmacen is > 0 ? Program.IdAlmacen : null;
				}
				catch (Exception ex)
				{
					// A failure reading the session is logged and treated as "no register
					// warehouse", so screens still open with the catalog's first row.
					AppLogger.Debug("[AlmacenPredeterminado] resolver el de la caja: " + ex.Message);
					return null;
				}
			}
		}

		/// <summary>
		/// El id del almacén que debe quedar seleccionado: el de la caja si el catálogo
		/// lo contiene; si no, el PRIMERO del catálogo tal como vino cargado — nunca se
		/// inventa un almacén que no está ahí.
		/// </summary>
		public static object Elegir(DataTable catalogo, string columnaId = "IdAlmacen")
		{
			// An empty or null catalog returns null, and Aplicar then leaves the combo untouched.
			if (catalogo == null || catalogo.Rows.Count == 0)
				return null;
			if (string.IsNullOrWhiteSpace(columnaId) || !catalogo.Columns.Contains(columnaId))
				return null;

			int? deCaja = DeLaCaja;
			if (deCaja is int id)
			{
				foreach (DataRow r in catalogo.Rows)
				{
					// Deleted rows would throw on read and null ids can't match, so both are
					// skipped.
					if (r.RowState == DataRowState.Deleted || r[columnaId] == DBNull.Value)
						continue;
					try
					{
						// Each row's id is compared as an integer, so decimal or long id columns
						// still match; a row whose value won't convert is skipped.
						if (Convert.ToInt32(r[columnaId]) == id)
							return r[columnaId];
					}
					catch
					{
					}
				}
			}

			// Fallback is row zero exactly as loaded, even if that row is deleted or null.
			return catalogo.Rows[0][columnaId];
		}

		/// <summary>
		/// Pone el combo en el almacén predeterminado. Devuelve true si terminó
		/// seleccionando el almacén de la caja, false si se tuvo que conformar con el
		/// primero del catálogo.
		/// </summary>
		public static bool Aplicar(LookUpEdit combo, DataTable catalogo, string columnaId = "IdAlmacen",
			RolAlmacen rol = RolAlmacen.CualquieraOperable)
		{
			if (combo == null)
				return false;
			// Narrowing happens before choosing, so the chosen warehouse is always one the
			// narrowed catalog still contains.
			catalogo = AcotarCatalogo(catalogo, columnaId, rol, AcotarActivo());
			object eleccion = Elegir(catalogo, columnaId);
			if (eleccion == null)
				return false;
			combo.EditValue = eleccion;

			int? deCaja = DeLaCaja;
			try
			{
				// True only when the selection equals the register warehouse; a non-numeric
				// selection counts as false.
				return deCaja.HasValue && Convert.ToInt32(eleccion) == deCaja.Value;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Saca del catálogo los almacenes vedados, si la config está prendida. Con la
		/// config apagada (el default) devuelve el mismo DataTable intacto, sin tocarlo.
		/// </summary>
		private static DataTable AcotarCatalogo(DataTable catalogo, string columnaId, RolAlmacen rol, bool activo)
		{
			try
			{
				if (catalogo == null || catalogo.Rows.Count == 0)
					return catalogo;
				if (!catalogo.Columns.Contains(columnaId))
					return catalogo;
				// With the flag off the same instance is returned, so callers may compare
				// references to detect no narrowing.
				if (!activo)
					return catalogo;

				var ids = new List<int>();
				foreach (DataRow r in catalogo.Rows)
				{
					if (r.RowState == DataRowState.Deleted)
						continue;
					object v = r[columnaId];
					if (v != null && v != DBNull.Value)
						ids.Add(Convert.ToInt32(v));
				}

				// The list holds every live id in the catalog, which lets the resolver decide
				// against what is actually offered.
				AlcanceAlmacen alc = AlmacenAcotado.Resolver(true, DeLaCaja, ids, rol);
				if (!alc.Acotado)
					return catalogo;

				// Clone copies the schema only; the rows that pass are imported so the source
				// table stays unchanged.
				DataTable acotado = catalogo.Clone();
				foreach (DataRow r in catalogo.Rows)
				{
					if (r.RowState == DataRowState.Deleted)
						continue;
					object v = r[columnaId];
					if (v == null || v == DBNull.Value)
						continue;
					if (alc.Permitidos.Contains(Convert.ToInt32(v)))
						acotado.ImportRow(r);
				}

				// Un catálogo vacío dejaría el combo sin nada que elegir y las pantallas
				// dependientes sin cargar; mejor el completo.
				return acotado.Rows.Count > 0 ? acotado : catalogo;
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[AlmacenPredeterminado] acotar: " + ex.Message);
				// Any error, such as a non-numeric id, falls back to the full catalog instead of
				// blocking the screen.
				return catalogo;
			}
		}

		/// <summary>Lectura tolerante de <see cref="ClaveAcotarInventario"/>.</summary>
		private static bool AcotarActivo()
		{
			return LeerBandera(ClaveAcotarInventario);
		}

		/// <summary>
		/// El catálogo de almacenes ya cargado, acotado para VENDER en esta caja.
		/// </summary>
		public static DataTable AcotarParaVenta(DataTable catalogo, string columnaId = "IdAlmacen")
		{
			// Sale and inventory use separate flags and roles, so one can be narrowed while the
			// other isn't.
			return AcotarCatalogo(catalogo, columnaId, RolAlmacen.Venta, LeerBandera(ClaveAcotarVenta));
		}

		/// <summary>
		/// El catálogo de almacenes ya cargado, acotado para los utilitarios de inventario.
		/// </summary>
		public static DataTable AcotarParaInventario(DataTable catalogo, string columnaId = "IdAlmacen")
		{
			return AcotarCatalogo(catalogo, columnaId,
				RolAlmacen.CualquieraOperable, AcotarActivo());
		}

		/// <summary>
		/// Lee una bandera 1/0 de Config; ante cualquier error de lectura devuelve false
		/// (nada se restringe).
		/// </summary>
		private static bool LeerBandera(string clave)
		{
			try
			{
				string valor = (new IxriZo.Configuracion.ConfigService().Get(clave)
					?? "").Trim();
				// Only "1" or "true" in any case enables it; "yes", "0", blank or a missing key
				// all read as false.
				return valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}
	}
}
