using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Unicode;
using System.Threading;

namespace AsyncHandler
{
	/// <summary>
	/// Accepts clients on port 3781 and relays SAY (1) and sound (10) frames to every client,
	/// including the sender. Pings (0) only go to the debug output.
	/// </summary>
	public class AsyncServer
	{
		TcpListener listener;
		public bool Listen = false;

		List<TcpClient> AllClients = new List<TcpClient>();

		public delegate void OnClientChanged(object sender, int e);
		public event OnClientChanged OnClientsChanged;

		public bool InitServer(bool isServer = false)
		{
			try
			{
				Listen = true;
				// The isServer flag chooses the fixed public address, and false chooses loopback.
				IPAddress ip = isServer ? IPAddress.Parse("203.0.113.10") : IPAddress.Parse("127.0.0.1");
				// A previous listener is stopped first so that InitServer can run again on the
				// same port after CloseConnection.
				if (listener != null)
				{
					listener.Stop();
					listener.Server.Dispose();
				}
				listener = new TcpListener(ip, 3781);
				listener.Server.ReceiveBufferSize = 999999999;

				listener.Start();

				// The thread polls Pending every 10 ms instead of blocking in Accept, so it
				// rechecks Listen between polls.
				Thread th = new Thread(() =>
				{
					try
					{
						while (Listen)
						{
							Thread.Sleep(10);
							if (listener.Pending())
								ListenerAccepts(listener.AcceptTcpClient());
						}
					}
					catch (Exception)
					{
						// CloseConnection stopped the listener while this thread slept.
					}
				});
				th.Start();
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
		public void WriteLog(string text)
		{
			try
			{
				File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "/log.txt", text + Environment.NewLine);
			}
			catch (Exception)
			{
			}
		}

		public void CloseConnection()
		{
			if (Listen)
			{
				Listen = false;
				listener.Stop();
				listener.Server.Dispose();
			}
		}

		void ListenerAccepts(TcpClient cl)
		{
			try
			{
				if (cl == null) return;
				if (!AllClients.Contains(cl))
				{
					AllClients.Add(cl);
					OnClientsChanged?.Invoke(this, AllClients.Count);
				}
				cl.Client.BeginReceive(new byte[0], 0, 0, SocketFlags.None, DataReceived, cl);
				WriteLog("client accepted");
			}
			catch (Exception ex)
			{
				WriteLog(ex.Message);
			}
		}

		void DataReceived(IAsyncResult ar)
		{
			try
			{
				TcpClient cl = ar.AsyncState as TcpClient;
				if (cl == null)
				{
					cl.Client.EndReceive(ar);
					cl.Client.Dispose();
					OnClientsChanged?.Invoke(this, AllClients.Count);
					return;
				}
				if (cl.Available > 0)
				{
					byte[] s = new byte[7];
					cl.Client.Receive(s, 0, 7, SocketFlags.None);
					string sizestring = Encoding.ASCII.GetString(s).Trim().Replace("|", "");
					// The throw sends control to the catch below, which drops this client, raises
					// the count and logs the message.
					if (!int.TryParse(sizestring, out int size) || size < 0 || size > 999999)
						throw new InvalidDataException("Invalid frame length.");
					byte[] data = new byte[size];

					int AvailableTimes = 10;
					int received = 0;
					int waitTimes = 500;
					while (cl.Available < size - 10 && waitTimes-- > 0)
						Thread.Sleep(10);

					while (AvailableTimes > 0 && received < size)
					{
						if (cl.Available > 0)
						{
							received += cl.Client.Receive(data, received, size - received, SocketFlags.None);
						}
						else
						{
							Thread.Sleep(10);
							AvailableTimes--;
						}
					}
					string enc = Encoding.UTF8.GetString(data).Trim();
					NetPackClass pack = JsonConvert.DeserializeObject<NetPackClass>(enc) ?? throw new InvalidDataException("Invalid frame.");
					// The original JSON text goes along so that the relay resends the received
					// body unchanged, not re-serialized.
					Thread th = new Thread(() => SwitchPack(pack, enc));
					th.Start();
				}
				else
				{
					cl.Client.EndReceive(ar);
					AllClients.Remove(cl);
					cl.Client.Dispose();
					OnClientsChanged?.Invoke(this, AllClients.Count);
					return;
				}
				if (!cl.Connected) return;
				cl.Client.EndReceive(ar);
				// The next frame is awaited only after this one has been read off the socket.
				cl.Client.BeginReceive(new byte[0], 0, 0, SocketFlags.None, DataReceived, cl);
			}
			catch (Exception g)
			{
				TcpClient cl = ar.AsyncState as TcpClient;
				AllClients.Remove(cl);
				cl.Client.Dispose();
				OnClientsChanged?.Invoke(this, AllClients.Count);
				// Only this exact message text is kept out of the log, and the match depends on
				// the system language.
				if (g.Message != "Eine vorhandene Verbindung wurde vom Remotehost geschlossen.")
					WriteLog(g.Message);
			}
		}

		string fillString(string n)
		{
			string padded = n;
			for (int i = n.Length; i < 6; i++)
				padded = "0" + padded;
			return padded;
		}

		void SwitchPack(NetPackClass pack, string data)
		{
			List<TcpClient> failedClients = new List<TcpClient>();
			WriteLog("Pack In: "+pack.Net_Name);
			switch (pack.Net_ID)
			{
				case 0:
					Debug.WriteLine(pack.Net_Name);
					break;
				case 1:
					// A copy is iterated because the receive threads may change AllClients during
					// the sends.
					foreach (TcpClient cl in AllClients.ToArray())
					{
						try
						{
							// The header is built as in AsyncClient.SendData. The body already
							// passed the 999999-byte check on receipt.
							byte[] sendBytes = Encoding.UTF8.GetBytes(data);
							string sendString = fillString(sendBytes.Length.ToString()) + "|" + data;
							sendBytes = Encoding.UTF8.GetBytes(sendString);
							cl.Client.Send(sendBytes);
						}
						catch (Exception)
						{
							failedClients.Add(cl);
						}
					}
					foreach (TcpClient cl in failedClients)
						AllClients.Remove(cl);
					break;
				case 10:
					foreach (TcpClient cl in AllClients.ToArray())
					{
						try
						{
							byte[] sendBytes = Encoding.UTF8.GetBytes(data);
							string sendString = fillString(sendBytes.Length.ToString()) + "|" + data;
							sendBytes = Encoding.UTF8.GetBytes(sendString);
							cl.Client.Send(sendBytes);
						}
						catch (Exception)
						{
							failedClients.Add(cl);
						}
					}
					foreach (TcpClient cl in failedClients)
					{
						AllClients.Remove(cl);
					}
					break;
				default:
					break;
			}
		}
	}
}
