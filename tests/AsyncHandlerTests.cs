using AsyncHandler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AsyncHandler.Tests
{
	// All tests share the fixed port 3781, so they stay in this one class and run one after another.
	// Server and clients are joined as MainWindow joins them on the debug path (127.0.0.1).
	public class AsyncHandlerTests : IDisposable
	{
		/// <summary>
		/// The count stays -1 until the server raises its first client-count event.
		/// </summary>
		AsyncServer server = new AsyncServer();
		List<AsyncClient> clients = new List<AsyncClient>();
		/// <summary>
		/// These are disposed after the clients and before the server stops, in Dispose.
		/// </summary>
		List<IDisposable> sockets = new List<IDisposable>();
		int count = -1;

		public AsyncHandlerTests()
		{
			server.OnClientsChanged += (s, e) => count = e;
		}

		public void Dispose()
		{
			foreach (AsyncClient client in clients)
				client.CloseConnection();
			foreach (IDisposable socket in sockets)
				socket.Dispose();
			server.CloseConnection();
		}

		AsyncClient Connect()
		{
			AsyncClient client = new AsyncClient();
			clients.Add(client);
			// The true argument connects to 127.0.0.1.
			Assert.True(client.InitClient(true));
			return client;
		}

		TcpClient ConnectRaw()
		{
			TcpClient raw = new TcpClient();
			sockets.Add(raw);
			raw.Connect(IPAddress.Loopback, 3781);
			return raw;
		}

		static bool WaitFor(Func<bool> done, int tries = 500)
		{
			// Polls every 10 ms, so the default 500 tries allow about 5 s.
			for (int i = 0; i < tries && !done(); i++)
				Thread.Sleep(10);
			return done();
		}

		[Fact]
		public void ClientsConnectAndTheCountFollowsThem()
		{
			Assert.True(server.InitServer(false));
			AsyncClient first = Connect();
			AsyncClient second = Connect();
			Assert.True(WaitFor(() => count == 2));

			first.CloseConnection();
			Assert.True(WaitFor(() => count == 1));
			second.CloseConnection();
			Assert.True(WaitFor(() => count == 0));
		}

		[Fact]
		public void SayReachesEveryClientAndPingIsNotRelayed()
		{
			Assert.True(server.InitServer(false));
			AsyncClient sender = Connect();
			AsyncClient other = Connect();
			List<string> senderHeard = new List<string>();
			List<string> otherHeard = new List<string>();
			sender.OnSayingText += (s, text) => { lock (senderHeard) senderHeard.Add(text); };
			other.OnSayingText += (s, text) => { lock (otherHeard) otherHeard.Add(text); };
			TcpClient watcher = ConnectRaw();
			Assert.True(WaitFor(() => count == 3));

			// Frames right after each other on one socket, to the server and back from it.
			NetPackClass say = new NetPackClass { Net_ID = 1, Net_Name = "SAY|", Net_B64 = "Grüße an alle" };
			sender.SendData(new NetPackClass { Net_ID = 0, Net_Name = "Ping" }.toJson());
			sender.SendData(say.toJson());
			sender.SendData(say.toJson());
			Assert.True(WaitFor(() => senderHeard.Count == 2 && otherHeard.Count == 2));
			// The pause lets any unexpected extra delivery arrive before the exact-list
			// assertions.
			Thread.Sleep(200);
			Assert.Equal(new[] { say.Net_B64, say.Net_B64 }, senderHeard);
			Assert.Equal(new[] { say.Net_B64, say.Net_B64 }, otherHeard);
			// The watcher never read before this point, so every frame relayed to it has piled up
			// in its receive buffer.
			byte[] seen = new byte[watcher.Available];
			watcher.Client.Receive(seen);
			string relayed = Encoding.UTF8.GetString(seen);
			Assert.Contains("Grüße an alle", relayed);
			Assert.DoesNotContain("Ping", relayed);
		}

		[Fact]
		public void SoundIsRelayedSavedAndPlayed()
		{
			string saved = AppDomain.CurrentDomain.BaseDirectory + "/Sounds/relayed.wav";
			// The file is deleted first because the client never overwrites an existing sound
			// file, which would defeat the check below.
			File.Delete(saved);
			byte[] sound = File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + "/Sounds/silence.wav");
			Assert.True(server.InitServer(false));
			// The one-shot sender of MainWindow sends right on connecting; it hears its own sound and
			// may then be closed.
			AsyncClient client = Connect();
			int canBeClosed = 0;
			client.OnCanBeClosed += (s, ok) => canBeClosed++;
			client.wasOneTimeSender = true;
			// A frame too long for the length field is refused before anything is sent.
			Assert.Throws<InvalidDataException>(() => client.SendData(new string('A', 1000000)));
			client.SendData(new NetPackClass { Net_ID = 10, Net_Name = "relayed.wav", Net_B64 = Convert.ToBase64String(sound) }.toJson());
			// Once as playback starts, once as it stops.
			Assert.True(WaitFor(() => canBeClosed == 2));
			Assert.Equal(sound, File.ReadAllBytes(saved));
			File.Delete(saved);
		}

		[Fact]
		public void AFrameWithoutALengthIsRefused()
		{
			string log = AppDomain.CurrentDomain.BaseDirectory + "/log.txt";
			File.Delete(log);
			Assert.True(server.InitServer(false));
			TcpClient raw = ConnectRaw();
			Assert.True(WaitFor(() => count == 1));
			// "abcdefg" fills the 7-byte header but is not a number.
			raw.Client.Send(Encoding.ASCII.GetBytes("abcdefg{}"));
			Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Invalid frame length.")));
			Assert.True(WaitFor(() => count == 0));
			// The server is stopped so the fake listener can bind the same port.
			server.CloseConnection();

			TcpListener fakeServer = new TcpListener(IPAddress.Loopback, 3781);
			sockets.Add(fakeServer);
			fakeServer.Start();
			AsyncClient client = Connect();
			// Connect already returned, because the connection waits in the listener's backlog
			// until it is accepted here.
			TcpClient accepted = fakeServer.AcceptTcpClient();
			sockets.Add(accepted);
			accepted.Client.Send(Encoding.ASCII.GetBytes("abcdefg{}"));
			Assert.True(WaitFor(() => !client.Connected));
		}

		[Fact]
		public void ACutShortOrBrokenFrameOrAClosedPeerDropsTheConnection()
		{
			// The body never comes: the server gives up waiting for it and drops the sender.
			Assert.True(server.InitServer(false));
			TcpClient raw = ConnectRaw();
			Assert.True(WaitFor(() => count == 1));
			// The header announces 50 bytes that never follow. The server waits about 5.1 s before
			// giving up, within the 10 s given below.
			raw.Client.Send(Encoding.ASCII.GetBytes("000050|"));
			raw.Close();
			Assert.True(WaitFor(() => count == 0, 1000));
			server.CloseConnection();

			TcpListener fakeServer = new TcpListener(IPAddress.Loopback, 3781);
			sockets.Add(fakeServer);
			fakeServer.Start();
			// A body that is not JSON, a body that never comes, a server that closes: the client stops.
			foreach (string frame in new[] { "000003|{]}", "000050|", "" })
			{
				AsyncClient client = Connect();
				TcpClient accepted = fakeServer.AcceptTcpClient();
				sockets.Add(accepted);
				accepted.Client.Send(Encoding.ASCII.GetBytes(frame));
				accepted.Close();
				// The frame text is the failure message, so a failing case names itself.
				Assert.True(WaitFor(() => !client.Connected, 1000), frame);
			}
		}

		[Fact]
		public void AStoppedServerRefusesClientsAndCanStartAgain()
		{
			Assert.True(server.InitServer(false));
			server.CloseConnection();
			// Time for the accept thread to wake on the stopped listener; the process must live on.
			Thread.Sleep(100);
			// With no listener on the port the connection is refused, and InitClient returns
			// false.
			Assert.False(new AsyncClient().InitClient(true));

			Assert.True(server.InitServer(false));
			Connect();
		}
	}
}
