namespace Hardware
{
	/// <summary>
	/// Values are fixed explicitly, so reordering the members does not change them.
	/// </summary>
	public enum DeviceTools
	{
		DevTools_UpgradeDeviceSoftware=0,
		DevTools_MG2UpgradeDeviceSoftware=1,
		DevTools_EditableParameters=2,
		DevTools_TransmitEditableParameters=3,
		DevTools_DatabaseBackup=4,
		DevTools_DatabaseRestore=5,
		DevTools_DGSProbeLibrary=6,
		DevTools_ScreenCapture=7,
		DevTools_UpdateTransducerTable=8,
		DevTools_CustomLanguage=9,
	}

	/// <summary>
	/// The listed codes share a pattern. The upper bytes hold 0x0007 for Epoch units and 0x0008 for
	/// gages, the next byte holds the family and the low byte the model. For example, 0x00080302 is
	/// family 03, model 02.
	/// </summary>
	public enum DeviceType
	{
		device_unknown       = 0x00000000,	// unknown (e.g. device is in legacy or boot mode)
		device_epoch4        = 0x00070202,  // Epoch 4 (Ultrasonic, Plastic)
		device_epoch4plus    = 0x00070203,  // Epoch 4 Plus (Ultrasonic, Plastic) 
		device_epochlt       = 0x00070204,	// Epoch LT (Ultrasonic, Plastic)
		device_epoch4b       = 0x00070205,	// Epoch 4 Basic (Ultrasonic, Plastic)
		device_36dlp         = 0x00080201,	// 36DL Plus (Ultrasonic, Everything)
		device_37dlp         = 0x00080202,	// 37DL Plus (Ultrasonic, Everything)
		device_mg2           = 0x00080203,  // Mag 2 (Ultrasonic, Everything)
		device_35            = 0x00080301,	// 35 (Ultrasonic, every transducer but 1 mm  TL/TL5/METL/DMxDL)
		device_35dl          = 0x00080302,	// 35DL (Ultrasonic, every transducer but 1 mm TL/METL/DMxDL if enabled)
		device_35dlhp        = 0x00080303,  // 35DL-HP (Ultrasonic, every transducer)
		device_25p           = 0x00080401,	// 25 Plus (Ultrasonic, every transducer but 1 mm TL/TL5/METL/DMxDL)
		device_25dlp         = 0x00080402,	// 25DL Plus(Ultrasonic, every transducer but 1 mm TL/METL/DMxDL)
		device_25hpdlp       = 0x00080403,	// 25DL-HP/M Plus (Ultrasonic, every transducer)
		device_25mmdlp       = 0x00080404,	// Mach25 (Ultrasonic, every transducer)
	}
}
