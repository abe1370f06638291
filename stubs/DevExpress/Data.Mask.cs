// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.Data.Mask
{
    /// <summary>Marca de máscara numérica (se nombra con typeof).</summary>
    public partial class NumericMaskManager { }

    /// <summary>Marca de máscara de fecha (se nombra con typeof).</summary>
    public partial class DateTimeMaskManager { }
}

namespace DevExpress.Data.Mask.Internal
{
    /// <summary>Ajustes de máscara por nombre; "mask" y "MaskManagerType" van a la máscara del editor.</summary>
    public partial class MaskSettings<T>
    {
        private readonly DevExpress.XtraEditors.Mask.MaskProperties _mascara;
        private readonly Dictionary<string, object> _valores = new Dictionary<string, object>();

        public MaskSettings(DevExpress.XtraEditors.Mask.MaskProperties mascara) { _mascara = mascara; }

        public string MaskExpression => _mascara.EditMask;
        public Type MaskManagerType => _valores.TryGetValue("MaskManagerType", out var t) ? (Type)t : null;

        public void Set(string nombre, object valor)
        {
            _valores[nombre] = valor;
            if (nombre == "mask") _mascara.EditMask = Convert.ToString(valor);
            else if (nombre == "MaskManagerType")
                _mascara.MaskType = (Type)valor == typeof(NumericMaskManager) ? DevExpress.XtraEditors.Mask.MaskType.Numeric
                    : (Type)valor == typeof(DateTimeMaskManager) ? DevExpress.XtraEditors.Mask.MaskType.DateTime : _mascara.MaskType;
        }
    }
}
