/*
 * Carries a fixed message saying the remote PC did not recognise this device's key.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

namespace TaltaVo.Services;

public sealed class DeviceKeyRefusedException : Exception
{
	public DeviceKeyRefusedException()
		: base("The remote PC did not recognise this device's key.") { }
}
