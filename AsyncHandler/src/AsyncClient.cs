using Newtonsoft.Json;
using NAudio.Wave;
using System;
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
	/// One TCP connection to the relay on port 3781. Each frame is the body's UTF-8 byte length as
	/// six zero-padded digits, a "|", then the JSON body.
	/// </summary>
	public class AsyncClient
	{
		string conStr = "203.0.113.10";

		TcpClient client;
		public bool Connected = false;

		public delegate void CanBeClosed(object sender, bool ok);
		public event CanBeClosed OnCanBeClosed;

		public delegate void OnTextSay(object sender, string text);
		public event OnTextSay OnSayingText;

		public bool InitClient(bool debug = false)
		{
			IPAddress ip = debug ? IPAddress.Parse("127.0.0.1") : IPAddress.Parse(conStr);
			client = new TcpClient();
			client.Client.ReceiveBufferSize = 9999999;
			try
			{
				client.SendTimeout = 2000;
				client.ReceiveTimeout = 5000;

				client.Connect(ip, 3781);
				Connected = true;
				// The zero-byte receive only signals that data is readable. DataReceived then
				// reads the whole frame synchronously.
				client.Client.BeginReceive(new byte[0], 0, 0, SocketFlags.None, DataReceived, client);
			}
			catch (Exception)
			{
				Connected = false;
				return false;
			}
			return true;
		}

		public void SendData(string json)
		{
			byte[] sendBytes = Encoding.UTF8.GetBytes(json);
			if (sendBytes.Length > 999999)
				throw new InvalidDataException("Frame too large.");
			// The length counts bytes, not characters. A 42-byte body gives the header "000042|",
			// and in "Grüße" the ü and ß count two bytes each.
			string sendString = fillString(sendBytes.Length.ToString()) + "|" + json;
			sendBytes = Encoding.UTF8.GetBytes(sendString);
			client.Client.Send(sendBytes);
		}
		string fillString(string n)
		{
			string padded = n;
			for (int i = n.Length; i < 6; i++)
				padded = "0" + padded;
			return padded;
		}

		void DataReceived(IAsyncResult ar)
		{
			Debug.WriteLine("Incomming from server");
			TcpClient cl = ar.AsyncState as TcpClient;
			if (cl == null) return;
			if (cl.Available > 0)
			{
				byte[] s = new byte[7];
				cl.Client.Receive(s, 0, 7, SocketFlags.None);
				// The header is always 7 bytes: six digits plus the "|" that is stripped before
				// parsing.
				string sizestring = Encoding.ASCII.GetString(s).Trim().Replace("|", "");
				if (!int.TryParse(sizestring, out int size) || size < 0 || size > 999999)
				{
					Connected = false;
					return;
				}
				byte[] data = new byte[size];

				int AvailableTimes = 10;
				int received = 0;
				int waitTimes = 500;
				// This waits up to 500 × 10 ms = 5 s for most of the body. A 50-byte body waits
				// until 40 bytes are readable, and a body of 10 bytes or less does not wait at
				// all.
				while (cl.Available < size - 10 && waitTimes-- > 0)
					Thread.Sleep(10);

				// Reading stops once the body is complete or after ten empty polls of 10 ms each.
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
				NetPackClass pack;
				try
				{
					pack = JsonConvert.DeserializeObject<NetPackClass>(enc) ?? throw new InvalidDataException("Invalid frame.");
				}
				catch (Exception)
				{
					Connected = false;
					return;
				}
				// The pack is handled on its own thread, so a blocking event handler or playback
				// does not delay the next BeginReceive.
				Thread th = new Thread(() => SwitchPack(pack));
				th.Start();
			}
			else
			{
				// A completed receive with nothing to read is taken as the peer closing.
				Connected = false;
				return;
			}
			try
			{
				// The receive is re-armed only after the frame has been read. Frames already
				// queued behind it complete the next receive at once.
				cl.Client.EndReceive(ar);
				cl.Client.BeginReceive(new byte[0], 0, 0, SocketFlags.None, DataReceived, cl);
			}
			catch (Exception)
			{
				Connected = false;
			}
		}
		public void CloseConnection()
		{
			client.Close();
			client.Dispose();
			Connected = false;
		}

		void SwitchPack(NetPackClass pack)
		{
			switch (pack.Net_ID)
			{
				case 0:
					Debug.WriteLine(pack.Net_Name);
					break;
				case 1:
					OnSayingText?.Invoke(this, pack.Net_B64);
					break;
				case 10:
					byte[] sound = Convert.FromBase64String(pack.Net_B64);
					// GetFileName keeps only the last path segment of the received name, so the
					// file always lands directly under Sounds. An existing file of that name is
					// played as it is and not overwritten.
					string fileName = AppDomain.CurrentDomain.BaseDirectory + "/Sounds/" + Path.GetFileName(pack.Net_Name);
					try
					{
						if (!File.Exists(fileName))
							File.WriteAllBytes(fileName, sound);
					}
					catch (Exception)
					{
						return;
					}
					PlaySound(fileName);
					break;
				default:
					break;
			}
		}
		void PlaySound(string named)
		{
			// The volume 0 to 100 becomes a 0.0 to 1.0 gain, so 50 gives 0.5.
			StartAudioPlayer(named, currentVolume / 100f);
		}
		public PlaybackStopTypes PlaybackStopType
		{
			get;
			set;
		}
		public int currentVolume = 50;
		public void SetVolume(int vol)
		{
			currentVolume = vol;
		}
		AudioFileReader _audioFileReader;
		DirectSoundOut _output;
		public bool wasOneTimeSender = false;
		public void StartAudioPlayer(string filepath, float volume)
		{
			// A one-shot sender signals here as playback starts and again from the stop handler.
			if (wasOneTimeSender)
				OnCanBeClosed?.Invoke(this, true);

			Console.WriteLine("Sound play :" + filepath);
			PlaybackStopType = PlaybackStopTypes.PlaybackStoppedReachingEndOfFile;
			_audioFileReader = new AudioFileReader(filepath);
			_audioFileReader.Volume = volume;
			// The argument is the DirectSound latency in milliseconds.
			_output = new DirectSoundOut(50);

			_output.PlaybackStopped += _output_PlaybackStopped;
			AudioFileReader reader = _audioFileReader;
			// The local copy makes this handler dispose the reader of this playback, even after a
			// later call has replaced _audioFileReader.
			_output.PlaybackStopped += (s, e) => reader.Dispose();

			WaveChannel32 wc = new WaveChannel32(_audioFileReader);
			// Without padding, the channel ends at the end of the file, so PlaybackStopped fires.
			wc.PadWithZeroes = false;

			_output.Init(wc);
			_output.Play();
		}

		public enum PlaybackStopTypes
		{
			PlaybackStoppedByUser,
			PlaybackStoppedReachingEndOfFile
		}

		void _output_PlaybackStopped(object? sender, StoppedEventArgs e)
		{
			((DirectSoundOut)sender).Dispose();
			Thread.Sleep(100);
			if (wasOneTimeSender)
				OnCanBeClosed?.Invoke(this, true);
		}
	}
}
