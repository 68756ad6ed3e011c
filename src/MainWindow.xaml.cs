/*
 * Updates a device's firmware over a serial port by sending an Intel HEX file one line at a time
 * as text commands. The user lists the ports, connects, picks a .hex file and presses UPDATE,
 * which loads the file and starts the step sequence. gsendidx holds the current step.
 * SendUpdateStep sends that step's command, and Response_at checks each received line against the
 * reply that step expects, moves gsendidx on and calls SendUpdateStep again. A 10 ms timer
 * assembles received lines, a timeout timer ends a stalled step, and a 500 ms timer copies the
 * shared log gtext into textBox2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Win32 = Microsoft.Win32;



namespace McSEIS_AT_UPDATE
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 変数

        // 常時監視タイマー
        DispatcherTimer tmSerial;
        /// <summary>
        /// Ends the update when no expected reply arrives in time. SendUpdateStep resets its
        /// interval to 10 seconds on every step, replacing the 5 seconds set in the constructor.
        /// </summary>
        DispatcherTimer tmout;
        /// <summary>
        /// Copies the log into textBox2 every 500 ms. It runs from construction on, whether or not
        /// a port is open.
        /// </summary>
        DispatcherTimer tmrefresh;

        // シリアルポート
        private SerialPort serialport;
        /// <summary>
        /// Holds the received characters of the current line until a CR or LF ends it. A partial
        /// line is kept between timer ticks.
        /// </summary>
        private StringBuilder gserialbuf = new StringBuilder();

        // 更新ファイル（Intelhex形式）
        private List<string> gIntelHex = new List<string>();

        // 応答シーケンス
        private int gsendidx = 0;   
        /// <summary>
        /// Reset to 0 each time a sequence starts, so every UPDATE sends the file from its first
        /// line.
        /// </summary>
        private int ghexidx = 0;    // ローディング中のインデックス

        // ログ記録文字列
        private StringBuilder gtext = new StringBuilder();


        /// <summary>
        /// At step 4, true sends LOADHEX ALL and false sends LOADHEX ON. It starts as true and
        /// follows the checkbox through CBox_WriteBoot_Click.
        /// </summary>
        private bool CBox_WBoot = true;

#endregion 変数


#region 初期化

        public MainWindow()
        {
            InitializeComponent();
            button1.Content = "Check COM";
            button2.Content = "Connect";
            button3.Content = "Select Folder";
            button4.Content = "UPDATE";
            button5.Content = "Log Clear";
            button6.Content = "SEND Msg";
            label1.Content = "";

            //
            // シリアルポート制御初期化
            //
            serialport = new SerialPort();

            //
            // 通信受信チェック
            //
            tmSerial = new DispatcherTimer(DispatcherPriority.Normal);
            // Polling runs only while a port is open: SerialOpen starts this timer and SerialClose
            // stops it.
            tmSerial.Interval = new TimeSpan(0, 0, 0, 0, 10);    // 10ms
            tmSerial.Tick += new EventHandler(TmSerial_Tick1);

            //
            // タイムアウト
            //
            tmout = new DispatcherTimer(DispatcherPriority.Normal);
            tmout.Interval = new TimeSpan(0, 0, 5); // 5秒
            tmout.Tick += new EventHandler(Tmout_Tick);

            //
            // 画面更新
            //
            tmrefresh = new DispatcherTimer(DispatcherPriority.Normal);
            tmrefresh.Interval = new TimeSpan(0, 0, 0, 0, 500); // 500ms
            tmrefresh.Tick += new EventHandler(Tmrefresh_Tick);
            tmrefresh.Start();

            // The starting folder is also the first path shown by the file dialog in
            // button3_Click.
            textBox1.Text = Directory.GetCurrentDirectory();

            textBox2.Text = "";
            textBox3.Text = "";
        }


#endregion 初期化



        #region Uiイベント

        /// <summary>
        /// Windowsからシリアルポート一覧を取得
        /// </summary>
        private string[] GetSerialPort()
        {
            Dictionary<string, string> pnplist = new Dictionary<string, string>();

            // Queries every Plug and Play device through WMI to build a map from port name to full
            // device name.
            ManagementClass cls = new ManagementClass("Win32_PnPEntity");
            foreach (ManagementObject mo in cls.GetInstances())
            {
                string name = (string)mo.GetPropertyValue("Name");
                if (name != null)
                {
                    // Takes the text from "(COM" to the end. For "USB Serial Port (COM3)" that is
                    // "(COM3)", and removing the brackets gives the key "COM3". Only names where
                    // "(COM" starts after the second character are kept.
                    int sindex = name.IndexOf("(COM");
                    if (sindex > 1)
                    {
                        Console.WriteLine(name);
                        // 名称とポート番号の取得
                        string comname = name.Substring(sindex);
                        comname = comname.Replace("(", "");
                        comname = comname.Replace(")", "");

                        pnplist.Add(comname, name);
                    }
                }
            }


            List<string> Ports = new List<string>();
            // The list of ports comes from GetPortNames. The WMI names only serve as labels for
            // them.
            string[] portnames = SerialPort.GetPortNames();

            foreach (var port in portnames)
            {
                string name = "";
                // A port with no WMI entry leaves name null, which joins as empty text and gives
                // "COM5 : ".
                pnplist.TryGetValue(port, out name);
                Ports.Add(port + " : " + name);
            }


            // The sort compares strings, so "COM10" comes before "COM2".
            Ports.Sort();
            return Ports.ToArray();
        }


        //
        //CHECK COM ボタン
        //
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            SetSerialPortList();

        }

        private void SetSerialPortList()
        {
            //
            // Windowコントロールのポートを再設定
            //
            comboBox1.Items.Clear();    // クリア
            string[] portnames = GetSerialPort();
            if (portnames.Length != 0)
            {
                int defindex = 0;
                //
                // ポート一覧を挿入
                //
                foreach (string sname in portnames)
                {

                    comboBox1.Items.Add(sname);

                }

                //
                // 先頭を選択状態にする
                //
                comboBox1.SelectedIndex = defindex;

            }
            else
            {
                MessageBox.Show("Not found Cominication port.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);

            }

        }


        //
        //connectボタン
        //
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // The caption of button2 also records the connection state. SerialOpen and SerialClose
            // change it, and button4_Click checks it.
            string selectport = "";

            //
            //Connect
            //
            if (button2.Content.ToString() == "Connect")
            {
                selectport = comboBox1.Text;

                if (selectport != "")
                {
                    // The port name is the text before the first space of an entry such as "COM3 :
                    // USB Serial Port (COM3)".
                    string[] dat = selectport.Split(' ');
                    SerialOpen(dat[0]);

                }
            }
            //
            //Disconnect
            //
            else
            {
                SerialClose();
            }
        }

        /// <summary>
        /// シリアルポートを開く
        /// </summary>
        private bool SerialOpen(string strCom)
        {
            bool ret = false;

            try
            {
                serialport.BaudRate = 3686400;
                serialport.PortName = strCom;
                serialport.Handshake = Handshake.None;
                // If Open throws, the catch shows the message, and both the caption and the
                // polling timer stay as they were.
                serialport.Open();

                // 更新受信用タイマー
                tmSerial.Start();

                button2.Content = "Disconnect";
                ret = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                MessageBox.Show(ex.Message, "COM Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            return ret;
        }
        //
        // Close
        //
        private void SerialClose()
        {
            // Polling stops before the port closes. TmSerial_Tick1 also returns early while the
            // port is closed.
            tmSerial.Stop();

            try
            {
                if (serialport.IsOpen == true)
                {
                    serialport.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            button2.Content = "Connect";
        }



        //
        //ファイル選択ボタン
        //
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Win32.OpenFileDialog();

            dialog.FilterIndex = 1;
            dialog.Filter = "HEXファイル(.hex)|*.hex";
            // The file name and the starting folder both take textBox1's text. That text is the
            // working directory at first and the last chosen file after that.
            dialog.FileName = dialog.InitialDirectory = textBox1.Text;

            if (dialog.ShowDialog() == true)
            {
                textBox1.Text = dialog.FileName;
            }

        }


        //
        //UPDATEボタン
        //
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            // A caption that still reads "Connect" means no port is open.
            if (button2.Content.ToString() == "Connect")
            {
                MessageBox.Show("STEP1 is not set correctly.", "COM No Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (File.Exists(textBox1.Text) == false)
            {
                MessageBox.Show("STEP2 is not set correctly.", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }


            //
            // Intel hex ファイルを読込み
            // 不要な情報は削除しリストに格納
            //
            try
            {
                using (StreamReader rm = new StreamReader(textBox1.Text))
                {
                    // The list is cleared only after the file opens, so a failed open keeps the
                    // previous list.
                    gIntelHex.Clear();

                    while (rm.EndOfStream == false)
                    {
                        string dat = rm.ReadLine();

                        // Keeps only lines that begin with a colon followed by hex characters.
                        // Each kept line is later sent unchanged with a CR added.
                        if ( Regex.IsMatch( dat, @"^:[0-9|A-F]+" ) == true)
                        {
                            gIntelHex.Add(dat);
                        }

                    }
                }

            }
            catch (Exception)
            {
                MessageBox.Show("The file could not be opened.", "File Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            //
            // ATリセット
            //
            SerialSend("\r");
            // After these two CR sends with pauses, SendUpdateStep(1) starts the sequence at step
            // 2 with ghexidx at 0.
            Thread.Sleep(1000);
            SerialSend("\r");
            Thread.Sleep(1000);

            //
            // ロードシーケンス開始
            //
            SendUpdateStep(1);
        }







        /// <summary>
        /// The byte overloads write without logging. Only the string overload adds sent text to
        /// gtext.
        /// </summary>
        private bool SerialSend( byte[] dat )
        {
            if ( serialport.IsOpen == false )
            {
                return false;
            }

            Console.WriteLine(BitConverter.ToString(dat));
            serialport.Write(dat, 0, dat.Length);
            return true;
        }

        private bool SerialSend(string str)
        {
            if (serialport.IsOpen == false)
            {
                return false;
            }
            // Sent text goes into gtext, so the log shows traffic in both directions.
            serialport.Write(str);

            gtext.Append(str);

            return true;
        }

        private bool SerialSend(byte[] dat, int len)
        {
            if (serialport.IsOpen == false)
            {
                return false;
            }
            serialport.Write(dat, 0, len);

            return true;
        }


        private void Tmout_Tick(object sender, EventArgs e)
        {
            MessageBox.Show("Timeout.Updete failed.", "Timeout", MessageBoxButton.OK, MessageBoxImage.Hand);

            // Step 0 matches no case in Response_at or SendUpdateStep, so later replies do nothing
            // until UPDATE is pressed again.
            gsendidx = 0;
            tmout.Stop();
        }

        private void TmSerial_Tick1(object sender, EventArgs e)
        {
            //
            // データチェック
            //
            if (serialport.IsOpen == false)
            {
                return;
            }

            // Reads as many characters as there were bytes waiting when this tick began.
            int leng = serialport.BytesToRead;

            if ( leng > 0 )
            {
                while (leng-- != 0)
                {
                    char c = (char)serialport.ReadChar();
                    gtext.Append(c.ToString());

                    // A CRLF pair produces a single line, because the second terminator finds the
                    // buffer empty and is skipped.
                    if (c == '\r' || c == '\n')
                    {
                        if (gserialbuf.Length > 0)
                        {
                            Response_at(gserialbuf.ToString());
                            gserialbuf.Clear();

                        }
                    }
                    else
                    {
                        gserialbuf.Append(c);
                    }
                }

            }


        }


        //
        // ロード中の処理
        // 開始時はstart=1 応答受信時はstart=0
        //
        private void SendUpdateStep( int start = 0 )
        {
            // Stopping the timer first means a reply that moved the step on cancels the pending
            // timeout. Each step that sends a command then restarts it.
            tmout.Stop();
            tmout.Interval = new TimeSpan(0, 0, 10); // 10秒

            //
            // 指定された時は強制リセット
            //
            if (start == 1)
            {
                // A start jumps straight to step 2, whatever step was current before.
                gsendidx = 2;
                ghexidx = 0;

            }

            switch (gsendidx)
            {
                case 1:  // AT応答待ち

                    break;
                case 2:  // AT強制アップデートモード
                    SerialSend("LOADHEX OFF\r");
                    tmout.Start();
                    break;
                case 3:  // Neoリコーディングオフ
                    SerialSend("NEO OFF\r");
                    tmout.Start();
                    break;
                case 4:  // LOADHEX ON 
                    if (CBox_WBoot)
                    {
                        SerialSend("LOADHEX ALL\r");
                    }
                    else
                    {
                        SerialSend("LOADHEX ON\r");
                    }
                    tmout.Start();
                    break;
                case 5:  // ファイル送信
                    // Each "OK [" reply calls this method again without changing gsendidx, so the
                    // next line goes out only after the previous one is acknowledged.
                    if (ghexidx < gIntelHex.Count)
                    {
                        SerialSend(gIntelHex[ghexidx] + "\r");

                        // The percentage uses the index before it is incremented. With 250 of 1000
                        // lines already sent, the label reads "00250 / 01000(25%)".
                        double per = (double)ghexidx / gIntelHex.Count;
                        label1.Content = ghexidx.ToString("00000") + " / " + gIntelHex.Count.ToString("00000") + "(" + per.ToString("0%") + ")";
                        ghexidx++;
                    }
                    else
                    {
                        // Once every line has been sent, WRITEHEX goes out and the step becomes 6.
                        // Step 6 sends nothing and waits for Response_at to see the help banner.
                        SerialSend("WRITEHEX\r");
                        Thread.Sleep(5000);
                        label1.Content = "";
                        gsendidx++;
                    }
                    tmout.Start();
                    break;
                case 6: // updateが終わった直後はnot executableが返ってくる　無視し次へ

                    break;
                case 7: // NEO RECORD開始
                    SerialSend("\r\rNEO ON\r");
                    tmout.Start();
                    break;
                case 8:
                    // The timeout was stopped at the top of this method, so the sequence ends with
                    // this message and no timeout follows.
                    MessageBox.Show("The update completed.", "The update completed.", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                default:
                    break;

            }
        }

        //
        // 画面更新
        //
        private void Tmrefresh_Tick(object sender, EventArgs e)
        {
            //
            // 少しでもログ表示の負荷を減らす。
            //
            if (textBox2.Text.Length != gtext.Length)
            {
                textBox2.Clear();

                // Once the log passes 5000 characters it is cut to its last 4000. At 5200
                // characters, the first 1200 are removed.
                if (gtext.Length > 5000)
                {
                    gtext.Remove(0, gtext.Length - 4000);
                }

                textBox2.Text = gtext.ToString();
                textBox2.Select(textBox2.Text.Length, 0);
                textBox2.ScrollToEnd();
            }
        }

        private void Response_at(string str)
        {
            // Set to 1 when the line matches the reply the current step expects. Any other line
            // leaves the step unchanged and the timeout running.
            int ok = 0;


            switch(gsendidx)
            {
                case 2: // 強制ロード
                    if (str == "LOADHEX OK")
                    {
                        gsendidx++;
                        ok = 1;
                    }
                    break;
                case 3:  // NEO RECORD OFF
                    // The match needs "Neo Off" to start after index 10, so a line that begins
                    // with that text is not accepted.
                    if  (str.IndexOf("Neo Off") > 10)
                    {
                        gsendidx++;
                        ok = 1;
                    }
                    break;
                case 4:  // LOADHEX ON
                    if (str == "LOADHEX OK")
                    {
                        gsendidx++;
                        ok = 1;

                        SerialSend("\r");
                        // ２セットしないと、先頭１行が送られない
                        Thread.Sleep(1000);
                        SerialSend("\r");
                        Thread.Sleep(1000);

                    }
                    break;
                case 5:  // WRITE
                    // The step stays at 5 here. SendUpdateStep moves it on after the last line has
                    // been sent.
                    if (str.IndexOf("OK [") >= 0 )
                    {
                        ok = 1;
                    }
                    break;
                case 6:  // WRITE完了
                    // After WRITEHEX, every other line is ignored until the device prints its help
                    // banner.
                    if ( str.IndexOf("For help, type") >= 0)
                    {
                        ok = 1;
                        gsendidx++;
                    }
                    break;
                case 7: // NEO RECORD ON
                    if (str.IndexOf("Neo Recording On")  >= 0)
                    {
                        ok = 1;
                        gsendidx++;
                    }
                    break;

                default:
                    break;
            }

            if ( ok == 1)
            {
                SendUpdateStep();

            }
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
            textBox2.Text = "";
            // gtext is cleared as well, so the refresh timer does not put the old text back.
            gtext.Clear();
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetSerialPortList();

        }



        private void button6_Click(object sender, RoutedEventArgs e)
        {
            // Typed commands go out with a CR and are logged like other sent text. Their replies
            // still pass through Response_at and can move an update on if they match the current
            // step.
            SerialSend(textBox3.Text + "\r");
            textBox3.Text = "";
        }


        /// <summary>
        /// // Enterボタンが押されたらキーをフック。
        /// e.Handledを設定しないと、戦士したしたときにメッセージボックス
        /// が表示される
        /// 
        /// </summary>
        private void textBox3_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SerialSend(textBox3.Text + "\r");
                textBox3.Text = "";
                e.Handled = true;
            }

        }




        private void CBox_WriteBoot_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void CBox_WriteBoot_Click(object sender, RoutedEventArgs e)
        {
            // Only the click event changes the flag. The Checked handler above does nothing.
            if (CBox_WriteBoot.IsChecked == true)
            {
                CBox_WBoot = true;
            }
            else
            {
                CBox_WBoot = false;
            }
        }






#endregion Uiイベント
    }
}
