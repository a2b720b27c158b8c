// Stand-in for the DVR server that VideoDLL talks to, which cannot be had here.
// It hands out session keys for "DBML" logins and decrypts and prints the commands.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DvrServer
{
	/// <summary>
	/// UDP server on 127.0.0.1:PORT, runs until it is ended
	/// </summary>
	class DvrServer
	{
		/// <summary>
		/// TEA decryption with the zero placeholder key and 3 cycles of DVRConnection.Connect
		/// </summary>
		static byte[] Decrypt(byte[] data, int nOffset)
		{
			byte[] buff = new byte[data.Length - nOffset];
			for (int n = 0; n + 8 <= buff.Length; n += 8)
			{
				uint v0 = BitConverter.ToUInt32(data, nOffset + n);
				uint v1 = BitConverter.ToUInt32(data, nOffset + n + 4);
				uint sum = unchecked(0x9E3779B9 * 3);
				for (int i = 0; i < 3; i++)
				{
					v1 -= (v0 << 4) ^ (v0 + sum) ^ (v0 >> 5);
					v0 -= (v1 << 4) ^ (v1 + sum) ^ (v1 >> 5);
					sum -= 0x9E3779B9;
				}
				Buffer.BlockCopy(BitConverter.GetBytes(v0), 0, buff, n, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(v1), 0, buff, n + 4, 4);
			}
			return buff;
		}

		static void Main(string[] args)
		{
			UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(args[0])));
			HashSet<uint> keys = new HashSet<uint>();
			Console.WriteLine("DVR server stand-in listening on " + server.Client.LocalEndPoint);

			while (true)
			{
				IPEndPoint sender = null;
				byte[] recv = server.Receive(ref sender);
				if (Encoding.ASCII.GetString(recv) == "DBML")
				{
					uint dwKey = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
					keys.Add(dwKey);
					byte[] reply = new byte[8];
					Encoding.ASCII.GetBytes("DBMK").CopyTo(reply, 0);
					BitConverter.GetBytes(dwKey).CopyTo(reply, 4);
					server.Send(reply, reply.Length, sender);
					Console.WriteLine("login from " + sender + ", key " + dwKey.ToString("X8"));
				}
				else if (recv.Length >= 8 && recv[0] == 'D' && recv[1] == 'B' && recv[2] == 'M')
				{
					if (!keys.Contains(BitConverter.ToUInt32(recv, 4)))
					{
						Console.WriteLine("unknown key from " + sender);
						continue;
					}
					string sText = Encoding.UTF8.GetString(Decrypt(recv, 8)).TrimEnd('\0');
					Console.WriteLine("command " + (char)recv[3] + ": " + sText);
				}
			}
		}
	}
}
