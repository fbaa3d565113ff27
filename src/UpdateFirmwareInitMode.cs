/*
 * Firmware update starting modes; default(UpdateFirmwareInitMode) is Undefined, which is zero.
 */
namespace calravia.DrariVel
{
	public enum UpdateFirmwareInitMode
	{
		Undefined = 0,
		WorkingMode = 1,
		DeviceAlreadyInBootloaderMode = 2,
		ForceEnterInBootloaderMode = 3
	}
}
