using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TaltaVo.Services;

/// <summary>Send a magic packet to wake a sleeping machine.
/// Wired is preferred: on some Wi-Fi adapters the NIC stops responding
/// when the PC sleeps, so a Wake-on-LAN packet on Wi-Fi hits a deaf
/// radio while the wired port is still listening.</summary>
public static class WakeOnLan
{
	/// <summary>Where the packets go instead of the broadcast addresses' ports 9 and 7: a test's listener on this machine.</summary>
	public static IPEndPoint? Target { get; set; }

	/// <summary>
	/// Returns up to four MACs as "00:1A:2B:3C:4D:5E", wired first; if enumeration fails, whatever
	/// was already collected is returned.
	/// </summary>
	public static List<string> LocalMacs()
	{
		var macs = new List<string>();
		try
		{
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up) continue;
				if (nic.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
					or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.Wireless80211
					or NetworkInterfaceType.GigabitEthernet)) continue;
				var mac = nic.GetPhysicalAddress().GetAddressBytes();
				if (mac.Length != 6 || mac.All(b => b == 0)) continue;
				if (nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
					|| nic.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)) continue;
				var s = string.Join(":", mac.Select(b => b.ToString("X2")));
				// Wired goes to the front, so Take(4) drops Wi-Fi entries first.
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
					macs.Add(s); // wifi only as a shrug
				else
					macs.Insert(0, s);
			}
		}
		catch { }
		return macs.Distinct().Take(4).ToList();
	}

	public static async Task<int> SendAsync(IEnumerable<string> macs)
	{
		// Strings without exactly 12 hex digits are dropped here.
		var packets = macs.Select(Packet).Where(p => p != null).Cast<byte[]>().ToList();
		if (packets.Count == 0) return 0;

		var targets = new List<IPAddress> { IPAddress.Broadcast };
		try
		{
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (var ua in nic.GetIPProperties().UnicastAddresses)
				{
					if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
					var ip = ua.Address.GetAddressBytes();
					var mask = ua.IPv4Mask.GetAddressBytes();
					var bc = new byte[4];
					for (int i = 0; i < 4; i++) bc[i] = (byte)(ip[i] | ~mask[i]);
					targets.Add(new IPAddress(bc));
				}
			}
		}
		catch { }

		// Counts successful sends, not woken machines: one packet, three targets and two ports
		// give up to 6.
		int sent = 0;
		using var udp = new UdpClient { EnableBroadcast = true };
		foreach (var p in packets)
		foreach (var t in Target is { } only ? [only.Address] : targets.Distinct())
		foreach (var port in Target is { } at ? [at.Port] : new[] { 9, 7 })
		{
			try { await udp.SendAsync(p, p.Length, new IPEndPoint(t, port)).ConfigureAwait(false); sent++; }
			catch { }
		}
		return sent;
	}

	private static byte[]? Packet(string mac)
	{
		// Separators are ignored, so "00-1A-2B-3C-4D-5E" and "001a2b3c4d5e" give the same packet.
		var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
		if (hex.Length != 12) return null;
		var m = Convert.FromHexString(hex);
		// Six 0xFF bytes, then the MAC repeated 16 times: 102 bytes.
		var p = new byte[6 + 16 * 6];
		for (int i = 0; i < 6; i++) p[i] = 0xFF;
		for (int i = 0; i < 16; i++) m.CopyTo(p, 6 + i * 6);
		return p;
	}
}
