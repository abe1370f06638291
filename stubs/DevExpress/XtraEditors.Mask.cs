// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None = 0, DateTime = 1, DateTimeAdvancingCaret = 2, Numeric = 3, RegEx = 4, Regular = 5, Simple = 6, Custom = 7, TimeSpan = 8 }

    /// <summary>Máscara de captura.</summary>
    public partial class MaskProperties
    {
        public MaskType MaskType { get; set; }
        public string EditMask { get; set; } = "";
        public bool UseMaskAsDisplayFormat { get; set; }
    }

}
