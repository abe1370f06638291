// Stand-in for DevExpress (not served by any registry here): only the types and members IxriZo calls.
namespace DevExpress.XtraPrinting.BarCode
{
    /// <summary>Simbología de un código de barras.</summary>
    public partial class BarCodeGeneratorBase { }

    /// <summary>Código QR.</summary>
    public partial class QRCodeGenerator : BarCodeGeneratorBase
    {
        public QRCodeCompactionMode CompactionMode { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
    }

    public enum QRCodeCompactionMode { AlphaNumeric, Numeric, Byte }
    public enum QRCodeErrorCorrectionLevel { L, M, Q, H }

    /// <summary>Código 128.</summary>
    public partial class Code128Generator : BarCodeGeneratorBase
    {
        public Code128Charset CharacterSet { get; set; }
    }

    public enum Code128Charset { CharsetAuto }
}
