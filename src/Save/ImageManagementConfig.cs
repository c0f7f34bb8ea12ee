namespace PublisherBackend.Scans.Save;

public class ImageManagementConfig
{
	/// <summary>
	/// Configuration section these settings are bound from.
	/// </summary>
	public const string ConfigPath = "scanprocessing.imageManagement";
	
	/// <summary>
	/// Specifies if stitch images into one before save to google cloud storage is enabled
	/// </summary>
	public bool IsStitchImagesEnabled { get; set; }

	
	/// <summary>
	/// Specifies if searching and recognition of QR-codes on scanned images is enabled
	/// </summary>
	public bool EnableQrImageSearchAndRecognition { get; set; }
}
