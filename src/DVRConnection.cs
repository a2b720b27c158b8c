using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using Landanix;



namespace VideoDLL
{
	/// <summary>
	/// Class that connects and sends data to Milestone
	/// </summary>
	class DVRConnection : IDisposable
	{
		protected class Login
		{
			public string sUserName;
			public string sPassword;
			public Login(string sUserName, string sPassword)
			{
				this.sUserName = sUserName;
				this.sPassword = sPassword;
			}
		}

		protected static List<UdpClient> clients = new List<UdpClient>();

		protected static UTF8Encoding UTF8 = new UTF8Encoding();

		protected bool m_bConnected;
		protected int m_nPort;
		protected string m__sIP;
		protected IPEndPoint m_ipSC;
		protected UdpClient m_client;
		protected Tea m_tea;
		protected uint m_dwKey0;
		protected string m__sUserName;
		protected string m__sPassword;



		// Always returns null
		protected UdpClient GetClient()
		{
			lock (clients)
			{
				foreach (UdpClient client in clients)
				{
				}
				return null;
			}
		}


		/// <summary>
		/// Constructor
		/// </summary>
		public DVRConnection()
		{}

		/// <summary>
		/// Disconnects
		/// </summary>
		void DestroyManaged()
		{
			Disconnect();
		}

		/// <summary>
		/// Disconnects
		/// </summary>
		void DestroyUnmanaged()
		{
			Disconnect();
		}

		/// <summary>
		/// Stores the connection parameters and disconnects
		/// </summary>
		/// <param name="pszIPAddress">The IP adress of the DVR we should try to connect to</param>
		/// <param name="pszUserName">Username</param>
		public unsafe void Init(sbyte* pszIPAddress, sbyte* pszUserName, sbyte* pszPassword, int nPort)
		{
			Trace.WriteLine("MILESTONE-Client init");

			m__sIP = new string(pszIPAddress);
			m__sUserName = new string(pszUserName);
			m__sPassword = new string(pszPassword);

			m_nPort = nPort;

			// Clears socket and endpoint so the next Connect uses the new address and port.
			Disconnect();
		}

		/// <summary>
		/// Gets port, see Init
		/// </summary>
		/// <returns>the port</returns>
		public int GetPort()
		{
			return m_nPort;
		}

		/// <summary>
		/// Gets IP address, see Init
		/// </summary>
		/// <returns>ip address</returns>
		public string GetIP()
		{
			return m__sIP;
		}

		/// <summary>
		/// Gets user name, see Init
		/// </summary>
		/// <returns>the user name</returns>
		public string GetUser()
		{
			return m__sUserName;
		}

		/// <summary>
		/// Gets password, see Init
		/// </summary>
		/// <returns>the password</returns>
		public String GetPwd()
		{
			return m__sPassword;
		}

		/// <summary>
		/// Checks if we are connected
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsConnected()
		{
			return m_client != null && m_bConnected;
		}

		/// <summary>
		/// Makes the connection using UDP.
		/// </summary>
		/// <param name="nMaxTime">max time in milliseconds to wait for a reply</param>
		/// <returns>False if we failed opening port, didn't get right IP, didn't get
		///   return from other end after sending special command. True if we now
		///   are connected.</returns>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Connect(int nMaxTime)
		{
			byte[] data, recv = null;
			int sended;
			IPEndPoint sender = null;

			if (IsConnected())
			{
				return true;
			}

			// User names starting with '~' never connect, so every command for them is dropped.
			if (m__sUserName.StartsWith("~"))
				return false;

			if (m__sIP == null)
				return false;

			// TEA encryption key (placeholder values)
			UInt32[] key = {0u, 0u, 0u, 0u};

			// The cipher is rebuilt on every attempt, so it exists whenever Connect returns true.
			m_tea = new Tea(key, 3);

			try
			{
				// Open a port if we haven't got one already
				if (m_client == null)
				{
					m_client = new UdpClient();
				}

				// Resolve the endpoint if we haven't got one already
				if (m_ipSC == null)
				{
					try
					{
						m_ipSC = null;
						IPAddress ip;
						if (IPAddress.TryParse(m__sIP, out ip))
						{
							m_ipSC = new IPEndPoint(ip, m_nPort);
							m_client.Connect(ip, m_nPort);
						}
						else
						{
							IPHostEntry host = System.Net.Dns.GetHostEntry(m__sIP);
							IPAddress[] ipa = host.AddressList;
							// Addresses are tried in resolver order, and the first one the socket
							// accepts becomes the endpoint. If none is accepted, m_ipSC stays null
							// and Connect returns false.
							for (int i = 0; i < ipa.Length; i++)
							{
								IPAddress ipOld = ipa[i];

								try
								{
									m_client.Connect(ipOld, m_nPort);
									m_ipSC = new IPEndPoint(ipOld, m_nPort);
									break;
								}
								catch (Exception)
								{
								}
							}
						}
					}
					catch (Exception e)
					{
						Trace.WriteLine(e);
					}

					if (m_ipSC == null)
					{
						return false;
					}
				}

				// Empty all data
				while (m_client.Available > 0)
				{
					recv = m_client.Receive(ref sender);
					// A reply already queued from an earlier attempt is accepted as the handshake.
					// Any later datagrams are thrown away and no new request is sent. A reply
					// shorter than eight bytes throws, and the outer catch disconnects.
					if (recv[0] == 'D' && recv[1] == 'B' && recv[2] == 'M' && recv[3] == 'K')
					{
						while (m_client.Available > 0)
						{
							m_client.Receive(ref sender);
						}
						// Bytes 4 to 7 are read in machine byte order, and SendCommand writes them
						// back the same way, so the key travels back unchanged. On little-endian,
						// 01 00 00 00 gives 1.
						m_dwKey0 = (uint)BitConverter.ToInt32(recv, 4);
						m_bConnected = true;
						return true;
					}
				}

				string sSendData = "DBML";
				data = UTF8.GetBytes(sSendData);

				// Send connection request
				sended = m_client.Send(data, data.Length);
				if (sended == data.Length)
				{
					// Wait up to nMaxTime milliseconds for a reply
					DateTime s = DateTime.Now;
					// Spins until a datagram arrives or nMaxTime elapses. With zero or a negative
					// value nothing is awaited, and only a reply that has already arrived counts.
					while ((DateTime.Now - s).TotalMilliseconds < nMaxTime && m_client.Available <= 0)
					{
					}

					if (m_client.Available > 0)
					{
						recv = m_client.Receive(ref sender);
						if (recv[0] == 'D' && recv[1] == 'B' && recv[2] == 'M' && recv[3] == 'K')
						{
							m_dwKey0 = (uint)BitConverter.ToInt32(recv, 4);
							m_bConnected = true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				Disconnect();
			}

			return (IsConnected());
		}

		/// <summary>
		/// Disconnects
		/// </summary>
		public void Disconnect()
		{
			UdpClient client = m_client;
			if (client != null)
			{
				client.Close();
				m_client = null;
			}

			m_ipSC = null;

			m_bConnected = false;
		}

		/// <summary>
		///  Send command to server
		/// </summary>
		/// <param name="cCommand">command byte</param>
		/// <param name="sData">string data, converted to UTF8 and encrypted by client</param>
		public void SendCommand(byte cCommand, string sData)
		{
			// Waits at most 100 ms for a handshake. If none comes, the command is dropped without
			// notice.
			if (!Connect(100))
				return;

			DVMessage dv = new DVMessage();
			byte[] data = null;
			byte[] dataOut = null;

			try
			{
				dataOut = m_tea.Encrypt(UTF8.GetBytes(sData));

				// Frame layout is 'D', 'B', 'M', the command byte, the four key bytes, then the
				// encrypted payload. For example, 16 encrypted bytes make a 24-byte datagram.
				data = new byte[dataOut.Length + 8];
				data[0] = (byte)'D';
				data[1] = (byte)'B';
				data[2] = (byte)'M';
				data[3] = cCommand;

				Buffer.BlockCopy(BitConverter.GetBytes(m_dwKey0), 0, data, 4, 4);
				Array.Copy(dataOut, 0, data, 8, dataOut.Length);
				
				m_client.Send(data, dataOut.Length + 8);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				// Only the flag is cleared, so the next SendCommand reuses the socket and endpoint
				// and handshakes again.
				m_bConnected = false;
			}

			return;
		}

		
		/// <summary>
		/// Selects a preset for a pane.
		/// </summary>
		/// <param name="nPane">the pane</param>
		/// <param name="nPreset">the preset</param>
		/// <returns>the command data, sent only when connected</returns>
		public string DisplayPreset(int nPane, int nPreset)
		{
			// Pane 2, preset 5 gives "V2C5". It is returned even when nothing was sent.
			string sSeq = "V" + (nPane) + "C" + nPreset;
			SendCommand((byte)'P', sSeq);
			return sSeq;
		}

		/// <summary>
		/// Gets the name of a pane.
		/// </summary>
		/// <param name="nPane">the pane</param>
		/// <returns>the pane name</returns>
		public string GetPaneName(int nPane)
		{
			return "Pane" + (nPane);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				Disconnect();
			}
			else
			{
				Disconnect();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

	}
}
