// Stand-in for the maker's shared library (Core): antifraud enums.
namespace Core.Antifraud
{
    /// <summary>What a fraud report points at. Callers name the same kinds differently, hence the aliases.</summary>
    public enum FraudReportEntityType
    {
        CustomerId,
        DocumentId,
        FiscalDriveNumber,
        Inn,
        ReceiptId = DocumentId,
        FiscalDrive = FiscalDriveNumber,
        UserInn = Inn,
    }
}

namespace Core.Antifraud.Models
{
    public enum VisibilityModifierType
    {
        Default,
        Administrator,
    }
}
