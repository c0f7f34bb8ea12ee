namespace PublisherBackend.FraudReportManagement.FraudReports.Enums;

/// <summary>What a stored report points at, in the order of Core.Antifraud.FraudReportEntityType.</summary>
public enum FraudReportType
{
    Customer,
    Receipt,
    FiscalDrive,
    Inn,
}
