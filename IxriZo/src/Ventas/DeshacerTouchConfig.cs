/*
 * Caches whether touch undo is enabled, read once from configuration under a lock and read again
 * after Refrescar.
 */
using System;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
	public static class DeshacerTouchConfig
	{
		public const string Clave = "POS_TOUCH_DESHACER";

		public const bool DeFabrica = true;

		private static readonly object _lock = new object();

		private static bool? _activo;

		public static bool Activo
		{
			get
			{
				lock (_lock)
				{
					if (_activo.HasValue)
					{
						return _activo.Value;
					}
					bool flag = Leer();
					_activo = flag;
					return flag;
				}
			}
		}

		public static void Refrescar()
		{
			lock (_lock)
			{
				_activo = null;
			}
		}

		private static bool Leer()
		{
			try
			{
				ConfigService configService = new ConfigService();
				// A missing or blank value counts as enabled, as does a read error below. Other
				// text enables it only if it is TRUE, 1 or SI in any letter case, so "NO" or "yes"
				// disable it.
				string text = (configService.Get("POS_TOUCH_DESHACER") ?? string.Empty).Trim();
				if (text.Length == 0)
				{
					return true;
				}
				return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("1", StringComparison.OrdinalIgnoreCase) || text.Equals("SI", StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[DeshacerTouchConfig] " + ex.Message);
				return true;
			}
		}
	}
}
