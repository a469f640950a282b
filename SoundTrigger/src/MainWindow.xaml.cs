/*
 * Starts an AsyncServer or connects an AsyncClient, and sends sound files or text to speak as JSON
 * packets built with NetPackClass. The constructor loads the saved volume and handles one-shot
 * command-line sends, which close the window once the client raises OnCanBeClosed. Otherwise it
 * starts a server if serv.txt or servd.txt exists, or a client if neither does. While the client
 * is connected, a one-second timer pings, and reconnects when a send throws. Buttons send sounds
 * and text, save and test the volume, write launcher batch files and dump a wave file as text.
 * Hovering the canvas loops an embedded raw sound.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AsyncHandler;
using NAudio.Utils;
using System.IO;

namespace SoundTrigger
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private AsyncServer Server = new AsyncServer();
        private AsyncClient Client = new AsyncClient();
        int readVol = 100;
        bool server = false;
        /// <summary>
        /// Set by a command-line send so that the ping timer is not started for a window that is
        /// about to close.
        /// </summary>
        bool isOneTime = false;
        /// <summary>
        /// True while the mouse is over the canvas; each finished playback pass checks it to decide
        /// whether to loop.
        /// </summary>
        private bool whilePlay = false;
        /// <summary>
        /// Null whenever no pass is playing, which is how MouseEnter avoids starting a second
        /// player.
        /// </summary>
        WaveOut _waveOut;
        DispatcherTimer timer = new DispatcherTimer();
        public MainWindow()
        {
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += Timer_Tick;
            Closing += MainWindow_Closing;
            // server.cfg holds the volume as its first comma-separated field, so "75" and "75,x"
            // both give 75. A missing file is created with "100" and the default of 100 stays in
            // effect.
            if(System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/server.cfg"))
            {
                string ctx = System.IO.File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/server.cfg");
                readVol = int.Parse(ctx.Split(",")[0]);
                Volume.Value = readVol;
                Client.SetVolume(readVol);
            }
            else
            {
                System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "/server.cfg", "100");
            }
            EllConnected.Fill = new SolidColorBrush(Colors.Red);
            string[] args = Environment.GetCommandLineArgs();
            // Any argument beyond the executable path selects one-shot mode: the first matching
            // argument is sent and the window closes without starting the ping timer or a server.
            if(args.Length > 1)
            {
                bool failed = true;
                // The loop also visits args[0], the executable path, which matches neither branch.
                foreach(string arg in args)
                {
                    WindowState = WindowState.Minimized;
                    if(arg.EndsWith(".wav") || arg.EndsWith(".mp3"))
                    {
                        
                        // Only names relative to the Sounds folder are accepted; a .wav or .mp3
                        // argument without a file there falls through to the SAY| check and then
                        // to the next argument.
                        if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Sounds/" + arg))
                        {
                            string file = AppDomain.CurrentDomain.BaseDirectory + "/Sounds/" + arg;
                            Client.InitClient(false);
                            NetPackClass pack = new NetPackClass();
                            pack.Net_ID = 10;
                            pack.Net_Name = arg;
                            // The whole file is read into memory and sent base64-encoded in one
                            // packet with ID 10.
                            pack.Net_B64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
                            Client.SendData(pack.toJson());
                            failed = false;
                            Client.wasOneTimeSender = true;
                            isOneTime = true;
                            Client.OnCanBeClosed += Client_OnCanBeClosed;
                            Close();
                            return;
                        }
                    }
                    if(arg.StartsWith("SAY|"))
                    {
                        // Drops the four-character "SAY|" prefix, so "SAY|hello" sends "hello".
                        // The text goes in Net_B64 as plain text, not base64.
                        string text = arg.Remove(0, 4);
                        Client.InitClient(false);
                        NetPackClass pack = new NetPackClass();
                        pack.Net_ID = 1;
                        pack.Net_Name = "SAY|";
                        pack.Net_B64 = text;
                        Client.SendData(pack.toJson());
                        failed = false;
                        Client.wasOneTimeSender = true;
                        isOneTime = true;
                        Client.OnSayingText += Client_OnSayingText;
                        Client.OnCanBeClosed += Client_OnCanBeClosed;
                        Close();
                        return;
                    }
                }
                // Reached only when no argument matched, since both successful branches return;
                // the message lists every argument, the executable path included.
                if(failed)
                {
                    MessageBox.Show("File not found! " + string.Join(" | ", args));
                    Close();
                    return;
                }

            }
            // serv.txt takes precedence over servd.txt. Both server paths show the client count.
            // The client speaks SAY texts however it gets connected: at start-up or with Connect.
            Client.OnSayingText += Client_OnSayingText;
            if(System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/serv.txt"))
            {
                if(Server.InitServer(true))
                {
                    EllConnected.Fill = new SolidColorBrush(Colors.Green);
                    connect.IsEnabled = false;
                    Server.OnClientsChanged += Server_OnClientsChanged;
                }
            }
            else
            {
                if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/servd.txt"))
                {
                    // With debug.txt present the servd.txt path passes false to InitServer and the
                    // client path passes true, so the flag is inverted between the two.
                    bool debug = System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/debug.txt");
                    if (Server.InitServer(!debug))
                    {
                        EllConnected.Fill = new SolidColorBrush(Colors.Green);
                        connect.IsEnabled = false;
                        Server.OnClientsChanged += Server_OnClientsChanged;
                    }
                }
                else
                {
	                bool debug = System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/debug.txt");
	                if (Client.InitClient(debug))
	                {
	                    EllConnected.Fill = new SolidColorBrush(Colors.Green);
	                }
                }
            }
            if (Client.Connected && !isOneTime)
            {
                timer.Start();
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            timer.Stop();
        }

        /// <summary>
        /// Sends a packet with ID 0 each second; a throw from SendData is the only signal of a lost
        /// connection used here.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                NetPackClass pack = new NetPackClass();
                pack.Net_ID = 0;
                pack.Net_Name = "Ping";
                Client.SendData(pack.toJson());
            }
            catch (Exception)
            {
                // The timer is stopped before reconnecting so that no further ticks fire while
                // Reconnect runs.
                timer.Stop();
                EllConnected.Fill = new SolidColorBrush(Colors.Red);
                Reconnect();
            }
        }

        /// <summary>
        /// Exceptions from InitClient are swallowed and the timer is restarted whether or not the
        /// connection came back, so a failed reconnect is retried on the next failing ping about a
        /// second later.
        /// </summary>
        void Reconnect()
        {
           try
            {
                bool debug = System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/debug.txt");
                if (Client.InitClient(debug))
                {
                    EllConnected.Fill = new SolidColorBrush(Colors.Green);
                    
                }
            }
           catch (Exception) { }
            timer.Start();
        }

        private void Client_OnSayingText(object sender, string text)
        {
            // Speak blocks, and it runs on the UI thread through Invoke, so the window is
            // unresponsive until the text has been spoken. A new synthesizer is created per
            // message and disposed after it.
            Dispatcher.Invoke(() => {
                using System.Speech.Synthesis.SpeechSynthesizer talker = new System.Speech.Synthesis.SpeechSynthesizer();
                talker.SetOutputToDefaultAudioDevice();
                talker.Speak(text);
            });
        }

        private void Server_OnClientsChanged(object sender, int e)
        {
            // Invoke runs the update on the UI thread, which owns the label, whatever thread
            // raised the event.
            Dispatcher.Invoke(() => {
                CountClients.Content = e.ToString();
            });
        }

        private void Client_OnCanBeClosed(object sender, bool ok)
        {
            Dispatcher.Invoke(() => {
                Close();
            });
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Each exception text is appended without a separator, so consecutive entries run
            // together in log.txt.
            System.IO.File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "/log.txt", e.ExceptionObject.ToString());
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The manual connect always passes false and ignores debug.txt, unlike start-up and
            // Reconnect.
            if(Client.InitClient(false))
            {
                EllConnected.Fill = new SolidColorBrush(Colors.Green);
                timer.Start();
            }
            else
            {
                EllConnected.Fill = new SolidColorBrush(Colors.Red);
            }
            
        }



        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Only empty input is rejected. A name without a matching file under Sounds, or a
            // sound too large for one frame, is reported in a message box.
            if (sendd.Text.Length > 0)
            {
                try
                {
                    string file = AppDomain.CurrentDomain.BaseDirectory + "/Sounds/" + sendd.Text;
                    NetPackClass pack = new NetPackClass();
                    pack.Net_ID = 10;
                    pack.Net_Name = sendd.Text;
                    pack.Net_B64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
                    Client.SendData(pack.toJson());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Client.Connected) Client.CloseConnection();
            if (Server.Listen) Server.CloseConnection();
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes are applied only while connected and are not written to server.cfg; the test
            // button saves them.
            if (Client.Connected)
            {
                Client.SetVolume((int)e.NewValue);
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // The slider value as a fraction: 75 gives 0.75, passed to the test player.
            float vol = ((int)Volume.Value) / 100f;
            // Writes the integer alone with no comma; the constructor's Split(",")[0] reads it
            // back unchanged.
            System.IO.File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "/server.cfg", ((int)Volume.Value).ToString());
            Client.SetVolume((int)Volume.Value);
            Client.StartAudioPlayer(AppDomain.CurrentDomain.BaseDirectory + "/test.wav", vol);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // Sent with ID 1 and the "SAY|" name, the same packet as the SAY| command-line
            // argument.
            if(textsend.Text.Length > 0)
            {
                NetPackClass pack = new NetPackClass();
                pack.Net_ID = 1;
                pack.Net_Name = "SAY|";
                pack.Net_B64 = textsend.Text;
                Client.SendData(pack.toJson());
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Writes one batch file per file in Sounds; a batch launches the executable in its
            // parent folder with the sound name, which drives the command-line send path.
            foreach(string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "/Sounds/"))
            {
                FileInfo file = new FileInfo(f);
                if(!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Batches/"))
                {
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Batches/");
                }
                // Existing batch files are kept, so running this again only adds batches for new
                // sounds.
                if(!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Batches/" + file.Name + ".bat"))
                {
                    // The relative path ..\SoundTrigger.exe resolves against the working
                    // directory, so it finds the executable when the batch is run from the Batches
                    // folder.
                    File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "/Batches/" + file.Name + ".bat","start \"\" \"..\\SoundTrigger.exe\" \""+file.Name+"\"");
                }
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            DumpSound();
        }



        /// <summary>
        /// Writes the bytes of cyber.wav as comma-separated decimal values to cyber.txt;
        /// Button_Click_5 ignores the returned array.
        /// </summary>
        private byte[] DumpSound()
        {
            byte[] buf = File.ReadAllBytes(AppDomain.CurrentDomain.BaseDirectory + "cyber.wav");
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "cyber.txt",String.Join<byte>(",", buf));
            return buf;
        }

       

        private void Canvas_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            whilePlay = true;
            if (_waveOut == null) playing();
        }
        private void playing(){
            _waveOut = new WaveOut();
            // The embedded bytes are played as raw 8-bit mono PCM at 48000 Hz, with no header read
            // from the data.
            IWaveProvider provider = new NAudio.Wave.RawSourceWaveStream(new MemoryStream(PunkFile.punk), new NAudio.Wave.WaveFormat(48000, 8, 1));
            _waveOut.Init(provider);
            _waveOut.Play();
            // The handler is attached after Play starts; it replaces the player with a new one
            // when the pass ends and whilePlay is still set.
            _waveOut.PlaybackStopped += _waveOut_PlaybackStopped;
        }

        private void _waveOut_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // Leaving the canvas only stops the loop after the current pass finishes. A fresh
            // WaveOut is created per pass, and the one that played is disposed.
            _waveOut.Dispose();
            _waveOut = null;
            if(whilePlay)playing();
        }

        private void Canvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            whilePlay = false;
        }
    }
}
