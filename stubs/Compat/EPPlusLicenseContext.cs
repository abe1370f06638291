// Compat: EPPlus 5+ asks for ExcelPackage.LicenseContext before use; EPPlus 4.5.3.3 (the version the project
// uses) has no such setting. This keeps the value the code sets and does nothing else.
using OfficeOpenXml;

namespace OfficeOpenXml
{
    /// <summary>La licencia que declara el programa al usar EPPlus.</summary>
    public enum LicenseContext
    {
        NonCommercial,
        Commercial,
    }
}

/// <summary>El <c>ExcelPackage.LicenseContext</c> de EPPlus 5+ (en el espacio global, para que se vea aunque el
/// llamador escriba <c>OfficeOpenXml.ExcelPackage</c> completo).</summary>
public static class ExcelPackageLicencia
{
    private static LicenseContext? _licencia;

    extension(ExcelPackage)
    {
        /// <summary>La licencia declarada; EPPlus 4 no la pide.</summary>
        public static LicenseContext? LicenseContext { get => _licencia; set => _licencia = value; }
    }
}
