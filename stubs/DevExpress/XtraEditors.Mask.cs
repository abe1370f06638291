// Stand-in for DevExpress (not served by any registry here): only the types and members 001_IxriZo calls.
namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None = 0, DateTime = 1, DateTimeAdvancingCaret = 2, Numeric = 3, RegEx = 4, Regular = 5, Simple = 6, Custom = 7, TimeSpan = 8 }

    /// <summary>Máscara de captura.</summary>
    public partial class MaskProperties
    {
        public MaskType MaskType { get; set; }
        public string EditMask { get; set; } = "";
        public bool UseMaskAsDisplayFormat { get; set; }
        public bool BeepOnError { get; set; }
        public bool IgnoreMaskBlank { get; set; } = true;
        public bool ShowPlaceHolders { get; set; } = true;
        public char PlaceHolder { get; set; } = '_';
        public bool SaveLiteral { get; set; } = true;
        public AutoCompleteType AutoComplete { get; set; }
        public System.Globalization.CultureInfo Culture { get; set; }
    }

    public enum AutoCompleteType { Default = 0, None = 1, Strong = 2, Optimistic = 3 }
}
