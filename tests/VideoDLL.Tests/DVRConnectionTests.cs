/*
 * Tests exercise DVRConnection against a UdpClient bound to loopback, which plays the DVR server
 * over real datagrams. Create builds a connection from null-terminated UTF-8 strings. Connected
 * starts a one-shot server task that answers "DBML" with "DBMK" plus a chosen key, and only then
 * calls Connect. Later tests read the next datagram from the same socket to check its header, the
 * echoed key and the Tea-encrypted payload.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Landanix;
using Xunit;

namespace VideoDLL.Tests
{
	/// <summary>
	/// Tests DVRConnection against a UdpClient on 127.0.0.1 playing the DVR server
	/// </summary>
	public class DVRConnectionTests : IDisposable
	{
		/// <summary>
		/// Port 0 makes the OS pick a free port; xUnit builds a new instance for each test, so
		/// every test gets its own socket.
		/// </summary>
		UdpClient m_server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

		int Port => ((IPEndPoint)m_server.Client.LocalEndPoint).Port;

		public void Dispose()
		{
			m_server.Close();
		}

		static unsafe DVRConnection Create(string sIP, string sUser, string sPwd, int nPort)
		{
			byte[] ip = Encoding.UTF8.GetBytes(sIP + "\0"), user = Encoding.UTF8.GetBytes(sUser + "\0"), pwd = Encoding.UTF8.GetBytes(sPwd + "\0");
			DVRConnection conn = new DVRConnection();
			// The buffers are pinned only during Init; InitStoresSettings reads the values back
			// after this block has ended.
			fixed (byte* pIP = ip, pUser = user, pPwd = pwd)
			{
				conn.Init((sbyte*)pIP, (sbyte*)pUser, (sbyte*)pPwd, nPort);
			}
			return conn;
		}

		/// <summary>
		/// Connects while the server answers one "DBML" with "DBMK" + key
		/// </summary>
		async Task<DVRConnection> Connected(uint dwKey)
		{
			DVRConnection conn = Create("127.0.0.1", "user", "pwd", Port);
			// The task starts before Connect, so the "DBML" datagram is received and answered
			// inside the 2000 ms wait.
			Task server = Task.Run(() =>
			{
				IPEndPoint sender = null;
				byte[] recv = m_server.Receive(ref sender);
				Assert.Equal("DBML", Encoding.ASCII.GetString(recv));
				byte[] reply = new byte[8];
				Encoding.ASCII.GetBytes("DBMK").CopyTo(reply, 0);
				BitConverter.GetBytes(dwKey).CopyTo(reply, 4);
				m_server.Send(reply, reply.Length, sender);
			});
			Assert.True(conn.Connect(2000));
			// Awaiting rethrows any Assert failure raised inside the server task.
			await server;
			return conn;
		}

		[Fact]
		public void InitStoresSettings()
		{
			DVRConnection conn = Create("127.0.0.1", "user", "secret", 4711);
			Assert.Equal("127.0.0.1", conn.GetIP());
			Assert.Equal("user", conn.GetUser());
			Assert.Equal("secret", conn.GetPwd());
			Assert.Equal(4711, conn.GetPort());
		}

		[Fact]
		public async Task ConnectNeedsKeyReplyAndNoTildeUser()
		{
			using (DVRConnection conn = await Connected(0x12345678))
			{
				Assert.True(conn.IsConnected());
			}
			using (DVRConnection conn = Create("127.0.0.1", "~guest", "pwd", Port))
			{
				Assert.False(conn.Connect(100));
				// Available being 0 shows that no login datagram was sent for a user starting with
				// "~".
				Assert.Equal(0, m_server.Available);
			}
			using (DVRConnection conn = Create("127.0.0.1", "user", "pwd", Port))
			{
				// Nothing answers this time, so Connect gives up after 100 ms.
				Assert.False(conn.Connect(100));
			}
		}

		[Fact]
		public async Task DisplayPresetSendsEncryptedCommand()
		{
			using (DVRConnection conn = await Connected(0xCAFEBABE))
			{
				Assert.Equal("V1C2", conn.DisplayPreset(1, 2));
				IPEndPoint sender = null;
				byte[] recv = m_server.Receive(ref sender);
				Assert.Equal(new byte[] { (byte)'D', (byte)'B', (byte)'M', (byte)'P' }, recv[0..4]);
				Assert.Equal(0xCAFEBABE, BitConverter.ToUInt32(recv, 4));
				// "V1C2" is four bytes, so the payload after the 8-byte header is a single
				// zero-padded block.
				Assert.Equal(new Tea(new uint[4], 3).Encrypt(Encoding.UTF8.GetBytes("V1C2")), recv[8..]);
			}
		}

		[Fact]
		public void GetPaneNameNamesPane()
		{
			Assert.Equal("Pane3", new DVRConnection().GetPaneName(3));
		}

		[Fact]
		public async Task DisconnectEndsConnection()
		{
			DVRConnection conn = await Connected(1);
			conn.Disconnect();
			Assert.False(conn.IsConnected());
		}

		[Fact]
		public void TeaMatchesReferenceVector()
		{
			Tea tea = new Tea(new uint[4], 32);
			Assert.Equal(new byte[] { 0x0A, 0x3A, 0xEA, 0x41, 0x40, 0xA9, 0xBA, 0x94 }, tea.Encrypt(new byte[8]));
			// Four input bytes are padded with zeros to one 8-byte block.
			Assert.Equal(8, tea.Encrypt(new byte[4]).Length);
		}
	}
}
