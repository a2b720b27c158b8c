using System;
using System.Text;
using VideoDLL;

namespace PresetExample
{
	/// <summary>
	/// Connects to a DVR and selects a preset for a pane.
	/// Usage: IP PORT USER PASSWORD PANE PRESET
	/// </summary>
	class PresetExample
	{
		static unsafe int Main(string[] args)
		{
			byte[] ip = Encoding.UTF8.GetBytes(args[0] + "\0");
			byte[] user = Encoding.UTF8.GetBytes(args[2] + "\0");
			byte[] pwd = Encoding.UTF8.GetBytes(args[3] + "\0");
			int nPane = int.Parse(args[4]);

			using (DVRConnection conn = new DVRConnection())
			{
				fixed (byte* pIP = ip, pUser = user, pPwd = pwd)
				{
					conn.Init((sbyte*)pIP, (sbyte*)pUser, (sbyte*)pPwd, int.Parse(args[1]));
				}
				if (!conn.Connect(1000))
				{
					Console.WriteLine("Could not connect to " + args[0] + ":" + args[1]);
					return 1;
				}
				Console.WriteLine(conn.GetPaneName(nPane));
				Console.WriteLine(conn.DisplayPreset(nPane, int.Parse(args[5])));
				conn.Disconnect();
			}
			return 0;
		}
	}
}
