/*
 * Drives a serial link to lighting drivers and DMX512 chips by building checksummed command
 * frames, writing them byte by byte and polling for replies. A command frame is 0x3A, a command
 * code, an address, a length or data bytes, a GetCS checksum over every byte after 0x3A, then 0x0D
 * 0x0A. The DMX512 methods and ReadDriverFrame first send a single 0x00 at 57600 baud, then close
 * the port and reopen it at 256000 baud before the command; the driver and end-of-download methods
 * use the shared static BaudRate instead. Replies are collected by Receive, which stops at a CR LF
 * frame with a valid checksum, or by ReceiveData, which waits for Sendlen bytes; both poll
 * delay_occur, which the timer1 Elapsed handler raises on timeout. Helpers convert between bytes,
 * hex text and little-endian integers, map error codes to messages, log to an Access table and
 * pick a date pattern for the current culture.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using CommonClass;
using System.Data.OleDb;
using System.Timers;
using System.Windows.Forms;
namespace communication
{
    /// <summary>
    /// Raised by Send after a whole frame has been written, so a listener can count frames.
    /// </summary>
    public delegate void ChangedEventHandler();	//触发帧数一次加1
    /// <summary>
    /// One instance owns one SerialPort, and its methods share delay_occur, timer1,
    /// receivedDataList and Sendlen without locking, so two calls running at once would disturb
    /// each other's state.
    /// </summary>
    public class Comport
    {
        /// <summary>
        /// Set true by the timer1 Elapsed handler when a reply wait runs out; Receive and
        /// ReceiveData clear it before waiting and poll it to stop.
        /// </summary>
        private bool delay_occur = false; //1:发送数据成功后,有延时20ms,防止太快发送数据失败  2:延时指定时间，取消接收
        /// <summary>
        /// Timeout timer shared by Receive and ReceiveData; each call sets its Interval to that
        /// call's delay.
        /// </summary>
        private System.Timers.Timer timer1 = new System.Timers.Timer();
        private System.Timers.Timer timer2 = new System.Timers.Timer();
        /// <summary>
        /// The one port every method uses; the methods themselves switch its baud rate between
        /// 57600, 256000 and BaudRate.
        /// </summary>
        private SerialPort com = new SerialPort();
        /// <summary>
        /// Bytes gathered by Receive; returned as a whole when no valid frame is found in time.
        /// </summary>
        List<byte> receivedDataList = new List<byte>();
        /// <summary>
        /// Byte count ReceiveData waits for before reading; WritetoDriver sets it to the request
        /// length and ReadfromDriver to the expected reply length.
        /// </summary>
        private int Sendlen = 0;
        /// <summary>
        /// Written into the Username column of every WriteLog row; null until a caller assigns it.
        /// </summary>
        public static string Username = null; //用户名

        //构造参数一次加1
        public event ChangedEventHandler FrameCountAdd; //某帧
        /// <summary>
        /// Leaves the port at SerialPort defaults until Setcom configures it.
        /// </summary>
        public Comport()
        {

        }

        /// <summary>
        /// Marks the timeout and disables timer1 so it fires once per wait; System.Timers.Timer
        /// raises Elapsed on a thread-pool thread while the receive loop polls the flag.
        /// </summary>
        private void OnTimedEvent(Object sender, EventArgs e)
        {
            delay_occur = true;
            timer1.Enabled = false;
        }

        private void OnTimedEvent2(Object sender, EventArgs e)
        {
            delay_occur = true;
            timer2.Enabled = false;
        }


        //把字节数组转换为字符串
        private string ByteToString(Byte[] abBytes)
        {
            // Encoding.Default makes the byte-to-text mapping depend on the machine's default code
            // page; StringToByte below has the same dependency.
            return Encoding.Default.GetString(abBytes);
        }

        //把字符串转换为字节数组
        private byte[] StringToByte(string str)
        {
            return Encoding.Default.GetBytes(str);
        }


        private int StrToBaud(string Baudrates)
        {
            // Maps the index strings "0" to "6" to 300 through 19200 baud; any other string, null
            // included, keeps 300.
            int baudrates = 300;
            switch (Baudrates)
            {
                case "0": baudrates = 300;
                    break;
                case "1": baudrates = 600;
                    break;
                case "2": baudrates = 1200;
                    break;
                case "3": baudrates = 2400;
                    break;
                case "4": baudrates = 4800;
                    break;
                case "5": baudrates = 9600;
                    break;
                case "6": baudrates = 19200;
                    break;
            }
            return baudrates;
        }

        /// <summary>
        /// Waits 20 ms, discards both port buffers so leftover input cannot be taken for the next
        /// reply, then writes SendDt one byte per Write call with a 1 ms pause between bytes, so a
        /// 10-byte frame takes at least 30 ms. Returns true and raises FrameCountAdd once all bytes
        /// are written; any exception, such as a closed port, gives false and no event.
        /// </summary>
        private bool Send(byte[] SendDt)
        {
            bool flag = false;

            #region 通过串口发送数据
            try
            {
                List<byte> sendDataList = new List<byte>();
                System.Threading.Thread.Sleep(20);
                com.DiscardOutBuffer();
                com.DiscardInBuffer();
                
                timer2.Enabled = false;
                for (int n=0;n<SendDt.Length;n++)
                {
                    sendDataList.Add(SendDt[n]);
                    // Writes only element 0 of the one-item list, which is the current byte.
                    com.Write(sendDataList.ToArray(), 0, 1);
                    sendDataList.Clear();
                    System.Threading.Thread.Sleep(1);
                }
                flag = true;
                //通信监视窗口的帧数自动加1
                if(FrameCountAdd!=null)
                {
                    FrameCountAdd();
                }
            }
            catch (Exception ex)
            {
                flag = false;
            }
            #endregion
            return flag;
        }

       
        //读：
        //DelayTime：接收数据的延时时间，从发送数据完成起始，单位为ms。
        //Errflag = "Ok":过程成功
        private byte[] Receive(int delaytime, ref string Errflag)
        {
            // Errflag ends as "Ok" for a frame with a matching checksum or "Over time" when timer1
            // fires first, and stays null if an exception is caught.
            bool flag = false;
            Errflag = null;
            // The list is reused across calls, so it is emptied here; the array finally returned
            // by ToArray is a copy of it.
            receivedDataList.Clear();
            delay_occur = false;

            #region 通过串口接收数据
            try
            {
                // The timeout counts from here, and the polling loop starts only after a further
                // 100 ms sleep.
                timer1.Interval = delaytime;
                delay_occur = false;
                timer1.Enabled = true;//启用定时器
                timer1.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                System.Threading.Thread.Sleep(100);
                // Polls without sleeping: each pass appends any waiting bytes and rescans the
                // whole list from index 0 for a 0x0D 0x0A pair.
                while ((!delay_occur) && (!flag))
                {
                    #region 接收数据
                    int RxCount = com.BytesToRead;
                    byte[] buf = new byte[RxCount];
                    if (RxCount > 0)//串口接收缓冲区中有数据时退出循环
                    {
                        com.Read(buf, 0, RxCount);
                        receivedDataList.AddRange(buf);

                        // A frame needs at least the CR LF pair, so fewer than two bytes just
                        // keeps waiting.
                        if (receivedDataList.Count < 2)
                        {
                            flag = false;
                        }
                        else
                        {
                            for (int i = 0; i < receivedDataList.Count; i++)
                            {
                                // A 0x0A preceded by 0x0D ends a candidate frame, and the checksum
                                // byte sits just before the 0x0D, at i - 2.
                                if (receivedDataList[i] == 0x0A)
                                {
                                    if (receivedDataList[i - 1] == 0x0D)	
                                    {
                                        //去掉帧头:和换行符，得到要求的最小帧,如：	20 42 05 20 01 10 00 01 27(也可能 43 42 06 06 00 02 01 00 01 35等等

                                        int Ignore;
                                        // A leading 0x3A is skipped so the checksum covers the
                                        // same bytes the senders sum. Example: 3A 98 05 01 10 AE
                                        // 0D 0A gives i = 7, Ignore = 1 and needcheck = 98 05 01
                                        // 10, whose sum 0xAE matches the byte at index 5.
                                        if (receivedDataList[0] == 0x3A)
                                            Ignore = 1;
                                        else Ignore = 0;
                                        byte[] needcheck = new byte[i - 2 - Ignore];
                                        for (int index = 0; index < i - 2 - Ignore; index++)
                                        {
                                            needcheck[index] = receivedDataList[index + Ignore];
                                        }

                                        //计算出checksum
                                        byte checksum = GetCS(needcheck);

                                        // On a mismatch the scan goes on, so a later CR LF in the
                                        // buffer, or more incoming bytes, can still complete a
                                        // valid frame.
                                        if (checksum == receivedDataList[i - 2])
                                        {
                                            Errflag = "Ok";
                                            flag = true;
                                            // Without a leading 0x3A the first three checked bytes
                                            // are dropped too; with it, code, address and length
                                            // stay at indices 0 to 2, so the first data byte is at
                                            // index 3.
                                            if (receivedDataList[0] != 0x3A)
                                            {
                                                byte[] needcheck_3 = new byte[needcheck.Length - 3];
                                                for (int index = 0; index < needcheck.Length - 3; index++)
                                                {
                                                    needcheck_3[index] = needcheck[index + 3];
                                                }
                                                return needcheck_3;
                                            }
                                            return needcheck;
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        flag = false;
                    }
                    #endregion
                    // A timeout ends the loop with Errflag "Over time", and the raw bytes gathered
                    // so far are returned after the loop.
                    if (delay_occur)
                    {
                        Errflag = "Over time";
                        flag = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only printed; Errflag then stays null and the partial buffer is
                // returned.
                Console.WriteLine(ex.ToString());
            }
            #endregion
            timer1.Enabled = false;//停止timer
            return receivedDataList.ToArray();
        }








        /// <summary>
        /// Sets RTS high, the port name, parity (1 None, 2 Odd, 3 Even, 4 Mark, 5 Space), data bits
        /// and stop bits (1 or 2); other parity or stop-bit codes keep the previous setting. Baud
        /// rate is not set here, and any exception, such as data bits outside 5 to 8, closes the
        /// port instead of reaching the caller.
        /// </summary>
        public void Setcom(string comname, int parity, int databits, int stopbits)//设置串口参数
        {
            try
            {
                com.RtsEnable = true;
                com.PortName = comname;
                switch (parity)
                {
                    case 1:
                        com.Parity = Parity.None;
                        break;
                    case 2:
                        com.Parity = Parity.Odd;
                        break;
                    case 3:
                        com.Parity = Parity.Even;
                        break;
                    case 4:
                        com.Parity = Parity.Mark;
                        break;
                    case 5:
                        com.Parity = Parity.Space;
                        break;
                }
                com.DataBits = databits;
                switch (stopbits)
                {
                    case 1:
                        com.StopBits = StopBits.One;
                        break;
                    case 2:
                        com.StopBits = StopBits.Two;
                        break;
                }
            }
            catch (Exception)
            {
                com.Close();
            }
        }

        /// <summary>
        /// Baud rate for the end frames, ResetFrame, WritetoDriver and ReadfromDriver; static, so
        /// every instance shares it.
        /// </summary>
        public static int BaudRate = 57600; //波特率
        /// <summary>
        /// Reopens the port if it is already open; exceptions from SerialPort.Open, such as a port
        /// held by another program, reach the caller.
        /// </summary>
        public void Open_port()//打开串口
        {
            if (com.IsOpen)
            {
                com.Close();
            }
            com.Open();
        }

        public void Close_port()//关闭串口
        {
            com.Close();
        }

        public bool PortStateIsOpen()//查看串口是否打开
        {
            return com.IsOpen;
        }


        /// <summary>
        /// Sends command 0x97 with addr, a length byte and data, then waits up to 5000 ms in
        /// Receive. Returns rbuf[3], the first data byte of a 0x3A-framed reply, when Errflag is
        /// "Ok", otherwise 0xFF.
        /// </summary>
        public byte WriteDMX512EEPROM(byte addr, byte[] data, ref string Errflag)//写DMX512专用EEPROM,返回CodeID
        {
            ////波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }
            //向DMX512芯片发送同步数据
            List<byte> send = new List<byte>();
            // The sync byte goes out at 57600 baud, and its Send result is not checked.
            com.BaudRate = 57600;
            send.Add(0x00);
            Send(send.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if(!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送通讯指令
            send.Clear();
            send.Add(0x3A);
            send.Add(0x97);
            send.Add(addr);
            // The (byte) cast keeps only the low 8 bits, so lengths over 255 wrap; 300 bytes of
            // data send 0x2C.
            send.Add((byte)data.Length);
            for (int n = 0; n < data.Length; n++)
            {
                send.Add(data[n]);
            }
            List<byte> listsend = new List<byte>();
            // Copies every byte after the 0x3A header, so GetCS sums code, address, length and
            // data but not 0x3A.
            for (int n = 0; n < send.Count - 1; n++)
            {
                listsend.Add(send[n + 1]);
            }

            byte cs = GetCS(listsend.ToArray());

            send.Add(cs);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            // The 50 ms pause lets the reply begin arriving; Receive does not discard input, so
            // those bytes are kept.
            System.Threading.Thread.Sleep(50);

            //收取返回指令
            byte[] rbuf = new byte[256];
            delay_occur = false;
            timer1.Enabled = false;

            if (!delay_occur)
            {
                rbuf = Receive(5000, ref Errflag);
                if (Errflag == "Ok")
                {
                    return (rbuf[3]);
                }
                else
                {
                    return 0xFF;
                }
            }
            else return 0xFF;
        }



        /// <summary>
        /// Asks for datalen bytes at addr with command cmd; unlike the other DMX methods it returns
        /// null with a message if the port cannot be opened. It returns the Receive result only
        /// when the checksum matched and its length equals datalen, otherwise null with Errflag
        /// "ERR" or the Receive status.
        /// </summary>
        public byte[] ReadDMX512(byte cmd, byte addr, int datalen, ref string Errflag)//读取DMX512芯片的值
        {
            ////波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {
                    Errflag = "Please check if COM port occupied by other application!";
                    return null;
                }
            }
            //向DMX512芯片发送同步数据
            List<byte> send = new List<byte>();
            com.BaudRate = 57600;
            send.Add(0x00);
            Send(send.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if (!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送通讯指令
            send.Clear();
            send.Add(0x3A);
            send.Add(cmd);
            send.Add(addr);
            // The frame is 3A cmd addr 01 datalen, then the checksum over cmd, addr, 1 and
            // datalen, then 0D 0A.
            send.Add(0x01);
            send.Add((byte)datalen);
            List<byte> listsend = new List<byte>();
            for (int n = 0; n < send.Count - 1; n++)
            {
                listsend.Add(send[n + 1]);
            }

            byte cs = GetCS(listsend.ToArray());

            send.Add(cs);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());//数据发送
            System.Threading.Thread.Sleep(50);

           //收取返回指令
            delay_occur = false;
            timer1.Enabled = false;
            byte[] rbuf = null;

            if (!delay_occur)
            {
                rbuf = Receive(5000, ref Errflag);
                try
                {
                    if (rbuf == null)
                        Errflag = "ERR";
                    else
                    {
                        // A four-byte reply with 1 at index 2 and 0xAA at index 3 counts as an
                        // error answer; with a 0x3A header those are the length and the single
                        // data byte.
                        if (rbuf.Length == 4 && rbuf[3] == 0xaa && rbuf[2] == 1)
                        {
                            Errflag = "ERR"; //错误指令
                        }
                        else if (rbuf.Length != datalen)
                        {
                            // datalen is compared with the whole returned array, including any
                            // code, address and length bytes Receive kept.
                            Errflag = "ERR";
                        }
                    }
                }
                catch (Exception ex)
                {
                    Errflag = "ERR";
                }
                if (Errflag == "Ok")
                {
                    return rbuf;
                }
                else
                {
                    return null;
                }
            }
            else return null;
        }




        /// <summary>
        /// 发送数据   
        /// </summary>
        /// <param name="addr">写数据的地址</param>
        /// <param name="dimValue">写数据的值</param>
        public void SendDMX512Dimming(int addr, byte dimValue)
        {
            ////波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {
                    // Only shows a message; execution goes on, and the writes below then fail
                    // inside Send, which returns false.
                    MessageBox.Show(TransCtr.Translate("Please check if COM port occupied by other application!")); ;
                }
            }
            //向DMX512芯片发送同步数据
            List<byte> sendDataList = new List<byte>();
            com.BaudRate = 57600;
            sendDataList.Add(0x00);
            Send(sendDataList.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if (!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送数据 
            sendDataList.Clear();
            // Runs addr + 1 times, so addr 2 sends 00 00 00 and then dimValue at index 3; a
            // negative addr sends dimValue alone. No checksum, CR LF or reply is used.
            for (int n = 0; n <= addr; n++)
            {
                sendDataList.Add(0x00);
            }
            sendDataList.Add(dimValue);
            Send(sendDataList.ToArray());
        }


        /// <summary>
        /// The frame is 3A cmd addr_h addr_l 00, the checksum over cmd, addr_h, addr_l and 0, then
        /// 0D 0A; returns the checked reply from Receive, or null unless Errflag is "Ok".
        /// </summary>
        public byte[] WriteDMX512Addr(byte cmd, byte addr_h, byte addr_l, ref string Errflag)//写DMX512地址
        {
            ////波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }
            //向DMX512芯片发送同步数据
            List<byte> send = new List<byte>();
            com.BaudRate = 57600;
            send.Add(0x00);
            Send(send.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if (!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送通讯指令
            send.Clear();
            send.Add(0x3A);
            send.Add(cmd);
            send.Add(addr_h);
            send.Add(addr_l);
            send.Add(0x00);
            List<byte> listsend = new List<byte>();
            for (int n = 0; n < send.Count - 1; n++)
            {
                listsend.Add(send[n + 1]);
            }

            byte cs = GetCS(listsend.ToArray());

            send.Add(cs);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);

            //收取返回指令
            delay_occur = false;
            timer1.Enabled = false;
            byte[] rbuf = new byte[256];
            if (!delay_occur)
            {
                rbuf = Receive(5000, ref Errflag);
                if (Errflag == "Ok")
                {
                    return rbuf;
                }
                else
                {
                    return null;
                }
            }
            else return null;
        }



        /// <summary>
        /// Builds the same frame as WriteDMX512EEPROM with a caller-chosen command, and returns the
        /// whole checked reply instead of one byte, or null unless Errflag is "Ok".
        /// </summary>
        public byte[] WriteDMX512(byte cmd, byte addr, byte[] data, ref string Errflag)//写DMX512
        {
            ////波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }
            //向DMX512芯片发送同步数据
            List<byte> send = new List<byte>();
            com.BaudRate = 57600;
            send.Add(0x00);
            Send(send.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if (!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送通讯指令
            send.Clear();
            send.Add(0x3A);
            send.Add(cmd);
            send.Add(addr);
            send.Add((byte)data.Length);
            for (int n = 0; n < data.Length; n++)
            {
                send.Add(data[n]);
            }
            List<byte> listsend = new List<byte>();
            for (int n = 0; n < send.Count - 1; n++)
            {
                listsend.Add(send[n + 1]);
            }

            byte cs = GetCS(listsend.ToArray());

            send.Add(cs);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);

            //收取返回指令
            delay_occur = false;
            timer1.Enabled = false;
            byte[] rbuf = new byte[256];
            if (!delay_occur)
            {
                rbuf = Receive(5000, ref Errflag);
                if (Errflag == "Ok")
                {
                    return rbuf;
                }
                else
                {
                    return null;
                }
            }
            else return null;
        }

        /// <summary>
        /// After the sync sequence, sends a fixed frame with command 0x99, address 0x0C, length 1,
        /// data 0x04 and checksum 0xAA (0x99 + 0x0C + 0x01 + 0x04). No reply is read here, and the
        /// port is left open at 256000 baud.
        /// </summary>
        public void ReadDriverFrame()//读整盘物料
        {
            //向DMX512芯片发送同步数据
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }
            //波特率不正确，尝试关闭再打开串口
            List<byte> send = new List<byte>();
            List<byte> frame = new List<byte>();
            com.BaudRate = 57600;
            send.Add(0x00);
            Send(send.ToArray());
            com.Close();
            //通讯波特率切换前关闭一次串口再开启，防止没有切换波特率
            com.BaudRate = 256000;
            if (!com.IsOpen)
            {
                try { com.Open(); }
                catch (Exception ex) { }
            }
            //发送通讯指令
            frame.Add(0x3A);
            frame.Add(0x99);
            frame.Add(0x0C);
            frame.Add(0x01);
            frame.Add(0x04);
            frame.Add(0xAA);
            frame.Add(0x0D);
            frame.Add(0x0A);
            Send(frame.ToArray());
            System.Threading.Thread.Sleep(50);

            delay_occur = false;
            timer1.Enabled = false;
        }



        /// <summary>
        /// 整盘结束帧
        /// </summary>
        public void EndFarme()
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }

            List<byte> send = new List<byte>();
            // Uses the shared BaudRate with no sync byte; the frame is command 0x21, address 0,
            // length 1, data 2, checksum 36 = 0x21 + 0 + 1 + 2. After 50 ms the port is closed,
            // and the next method call reopens it.
            com.BaudRate = Comport.BaudRate;
            send.Add(0x3A);
            send.Add(0x21);
            send.Add(0x00);
            send.Add(1);
            send.Add(2);
            send.Add(36);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);
            if (com.IsOpen)
            {
                com.Close();
            }

        }

        /// <summary>
        /// Command 0x39, address 0, length 1, data 0; the checksum 0x3A is 0x39 + 1. Unlike the end
        /// frames it does not wait and leaves the port open.
        /// </summary>
        public void ResetFrame()//使第二组电子镇流器复位
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }
            List<byte> send = new List<byte>();
            //发送通讯指令
            com.BaudRate = Comport.BaudRate;
            send.Add(0x3A);
            send.Add(0x39);
            send.Add(0x00);
            send.Add(0x01);
            send.Add(0x00);
            send.Add(0x3A);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
        }

        /// <summary>
        /// 信息下载结束帧
        /// </summary>
        public void EndCommandFarme()
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }

            List<byte> send = new List<byte>();
            // The 0xF0 end frames differ only in their data byte (EndOffLineFarme 0, EndLineFarme
            // 1, this one 2, ErrEndLineFarme 3), and each checksum is 0xF0 + 1 + data, here 0xF0 +
            // 1 + 2 = 243.
            com.BaudRate = Comport.BaudRate;

            send.Add(0x3A);
            send.Add(0xF0);
            send.Add(0x00);
            send.Add(1);
            send.Add(2);
            send.Add(243);
            send.Add(0x0D);
            send.Add(0x0A);
            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);
            if (com.IsOpen)
            {
                com.Close();
            }



        }


        /// <summary>
        /// 单盘下载结束帧
        /// </summary>
        public void EndLineFarme()
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }

            List<byte> send = new List<byte>();
            com.BaudRate = Comport.BaudRate;

            send.Add(0x3A);
            send.Add(0xF0);
            send.Add(0x00);
            send.Add(1);
            // Data byte 1, so the checksum is 0xF0 + 1 + 1 = 242.
            send.Add(1);
            send.Add(242);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);
            if (com.IsOpen)
            {
                com.Close();
            }
        }

        /// <summary>
        /// EN57046单盘结束帧
        /// </summary>
        public void ErrEndLineFarme()
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }

            List<byte> send = new List<byte>();
            com.BaudRate = Comport.BaudRate;

            send.Add(0x3A);
            send.Add(0xF0);
            send.Add(0x00);
            send.Add(1);
            // Data byte 3, so the checksum is 0xF0 + 1 + 3 = 244.
            send.Add(3);
            send.Add(244);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);
            if (com.IsOpen)
            {
                com.Close();
            }
        }


        /// <summary>
        /// 离线下载结束帧
        /// </summary>
        public void EndOffLineFarme()
        {
            //波特率不正确，尝试关闭再打开串口
            if (!com.IsOpen)
            {
                try
                {
                    com.Open();
                }
                catch (Exception ex)
                {

                }
            }

            List<byte> send = new List<byte>();
            com.BaudRate = Comport.BaudRate;

            send.Add(0x3A);
            send.Add(0xF0);
            send.Add(0x00);
            send.Add(1);
            // Data byte 0, so the checksum is 0xF0 + 1 + 0 = 241.
            send.Add(0);
            send.Add(241);
            send.Add(0x0D);
            send.Add(0x0A);

            Send(send.ToArray());
            System.Threading.Thread.Sleep(50);
            if (com.IsOpen)
            {
                com.Close();
            }
        }

        /// <summary>
        /// Set by WritetoDriver and ReadfromDriver to the parsed command code of their latest
        /// request.
        /// </summary>
        private byte SendCode;//保存通讯指令码
        #region  下面通讯指令返回的都是值（除非特别注明），在窗口用label显示
        /// <summary>
        /// 写数据到驱动器
        /// </summary>
        /// <param name="CodeID">通讯指令位(16)</param>
        /// <param name="offsetAdd">偏移地址(10)</param>
        /// <param name="Data">数据(16)</param>
        /// <param name="Errflag">返回通讯状态标识符(string)</param>
        /// <returns>返回数据首字节，失败返回0xFF</returns>
        public byte WritetoDriver(string CodeID, int offsetAdd, string Data, ref string Errflag)//写数据到驱动器
        {
            try
            {
                // Success leaves Errflag as the empty string, not "Ok" as in the DMX methods; a
                // reply with the wrong code still returns its first data byte with Errflag holding
                // the "Respone error" text, and other failures return 0xFF.
                Errflag = "";
                if (!com.IsOpen)
                {
                    try { com.Open(); }
                    catch (Exception ex)
                    {
                        Errflag = "Com is error!";
                        return 0xFF;
                    }
                }

                com.BaudRate = Comport.BaudRate;
                List<byte> send = new List<byte>();
                List<byte> listsend = new List<byte>();
                byte[] sendbyte = null;
                bool sendflag = false;

                send.Add(0x3A);
                // CodeID is hex text, so "10" gives 0x10; non-hex text throws and ends in the
                // outer catch.
                send.Add(System.Convert.ToByte(CodeID, 16));
                byte codeid = System.Convert.ToByte(CodeID, 16);
                SendCode = codeid;
                // The offset must fit one byte: GetIntegerBytes returns null above 255, and
                // indexing that null throws into the catch; 0 and negative values become 0x00.
                sendbyte = this.GetIntegerBytes(offsetAdd, 1);
                send.Add(sendbyte[0]);
                // The length byte counts hex pairs in Data, so "0102" gives 2, while
                // GetHexStringBytes returns an empty array for non-hex text. Example: CodeID "10",
                // offset 5 and Data "0102" build 3A 10 05 02 01 02 1A 0D 0A, where 0x1A = 0x10 + 5
                // + 2 + 1 + 2.
                sendbyte = this.GetIntegerBytes(Data.Length / 2, 1);
                send.Add(sendbyte[0]);
                sendbyte = Comport.GetHexStringBytes(Data);
                send.AddRange(sendbyte);

                for (int i = 0; i < send.Count - 1; i++)
                {
                    listsend.Add(send[i + 1]);
                }
                byte cs = GetCS(listsend.ToArray());

                send.Add(cs);
                send.Add(0x0D);
                send.Add(0x0A);

                sendflag = this.Send(send.ToArray());

                // ReceiveData waits for as many bytes as this request holds, 9 in the example
                // above.
                this.Sendlen = send.Count;

                if (!sendflag)
                {
                    Errflag = "Send data failed!";
                    com.Close();
                    return 0xFF;
                }

                // Waits up to 8000 ms for the reply, against 5000 ms in ReadfromDriver and the DMX
                // methods.
                byte[] receiveData = this.ReceiveData(8000, codeid, offsetAdd, ref Errflag);


                // An empty result covers every ReceiveData failure, and its more specific message
                // is replaced here by "No response!".
                if (receiveData.Length > 0)
                {
                    return receiveData[0];
                }
                else
                {
                    Errflag = "No response!";
                    return 0xFF;
                }
            }
            catch
            {
                Errflag = "Exception error!";
                return 0xFF;
            }
        }

        /// <summary>
        /// 从驱动器读取数据
        /// </summary>
        /// <param name="CodeID">通讯指令位(16)</param>
        /// <param name="offsetAdd">偏移地址(10)</param>
        /// <param name="Data">数据(16)</param>
        /// <param name="ErrFlag">错误返回标识符</param>
        /// <returns>返回读取数据的16进制字符串，失败返回空</returns>
        public string ReadfromDriver(string CodeID, int offsetAdd, string Data, ref string ErrFlag)
        {
            try
            {
                ErrFlag = "";
                com.BaudRate = Comport.BaudRate;
                if (!com.IsOpen)
                {
                    try { com.Open(); }
                    catch
                    {
                        ErrFlag = "Open Comm error";
                        com.Close();
                        return string.Empty;
                    }
                }
                List<byte> send = new List<byte>();
                List<byte> sendcs = new List<byte>();
                byte[] sendbyte = null;
                string result = string.Empty;



                send.Add(0x3A);
                send.Add(System.Convert.ToByte(CodeID, 16));
                string j;
                byte codeID = System.Convert.ToByte(CodeID, 16);
                sendbyte = GetIntegerBytes(offsetAdd, 1);
                send.Add(sendbyte[0]);

                sendbyte = GetIntegerBytes(Data.Length / 2, 1);
                send.Add(sendbyte[0]);

                sendbyte = GetHexStringBytes(Data);
                send.AddRange(sendbyte);

                for (int i = 0; i < send.Count - 1; i++)
                {
                    sendcs.Add(send[i + 1]);
                }
                byte cs = GetCS(sendcs.ToArray());

                send.Add(cs);
                send.Add(0x0D);
                send.Add(0x0A);
                // Here Data is the hex count of bytes to read, and the target is the reply length
                // ReceiveData parses: request length + count - 1. Data "04" makes an 8-byte
                // request (3A code offset 01 04 cs 0D 0A), so Sendlen = 11 = 3A, code + 1, offset,
                // count, 4 data bytes, cs, 0D, 0A.
                this.Sendlen = send.Count + Convert.ToInt16(Data, 16) - 1;
                SendCode = codeID;
                // One Write call for the whole frame, so unlike Send there is no 20 ms pause, no
                // buffer discard and no FrameCountAdd event.
                com.Write(send.ToArray(), 0, send.Count);

                byte[] receiveData = ReceiveData(5000, codeID, offsetAdd, ref ErrFlag);

                for (int i = 0; i < receiveData.Length; i++)
                {
                    // Convert.ToString(b, 16) gives lowercase hex without padding, so single
                    // digits are padded: 0x0A becomes "0a". The result has two characters per data
                    // byte and is empty when ReceiveData returns nothing.
                    j = Convert.ToString(receiveData[i], 16);
                    if (j.Length < 2)
                    {
                        j = "00" + j;
                        j = j.Substring(j.Length - 2, 2);
                    }
                    result += j;
                }
                return result;
            }
            catch
            {
                ErrFlag = "Exception error!";
                return "";
            }
        }

        /// <summary>
        /// 根据通信协议从驱动器读取数据
        /// </summary>
        /// <param name="delaytime">延时时间</param>
        /// <param name="codeID">码值</param>
        /// <param name="Offset">偏移地址</param>
        /// <param name="ErrFlag">错误标识返回值</param>
        /// <returns>数据返回代入字节数组</returns>
        private byte[] ReceiveData(int delaytime, byte codeID, int Offset, ref string ErrFlag)//读数据到驱动器
        {
            // Parses a reply laid out as 3A, codeID + 1, offset, count n, n data bytes, checksum,
            // 0D 0A, and returns the n data bytes; failures other than a wrong reply code return
            // this empty array with ErrFlag set.
            byte[] result = new byte[0];
            try
            {
                byte[] rbuf = null;
                int rbufcode = 0;
                delay_occur = false;
                timer1.Enabled = false;
                timer1.Interval = delaytime;
                timer1.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                timer1.Enabled = true;//等待应答帧收齐或超时
                // Polls every 1 ms until Sendlen bytes are buffered or timer1 fires, then reads
                // whatever is available, which may be more or fewer than Sendlen.
                while ((!delay_occur) && (com.BytesToRead < Sendlen))
                {
                    System.Threading.Thread.Sleep(1);
                }
                timer1.Enabled = false;
                rbuf = new byte[com.BytesToRead];
                if (rbuf.Length > 0)
                {
                    com.Read(rbuf, 0, rbuf.Length);
                }

                // Fewer than 8 bytes, the size of a reply with one data byte, is reported as a
                // timeout.
                if (rbuf.Length < 8)
                {
                    ErrFlag = "Over time!";
                    return result;
                }
                // A wrong reply code only records a message with the first three bytes in hex;
                // parsing continues and may still return data.
                if (rbuf[1] != codeID + 0x01)
                {
                    ErrFlag = "Respone error" + GetHexString(rbuf).Substring(0, 6);
                }
                rbufcode = rbuf[3];
                // Only the low byte of Offset is compared; above 255 GetIntegerBytes returns null,
                // and the exception text from indexing it becomes ErrFlag.
                byte[] offset = this.GetIntegerBytes(Offset, 1);
                if (rbuf[2] != offset[0])
                {
                    ErrFlag = "Address is error!";
                    return result;
                }
                // The checksum covers bytes 1 to Length - 4 and is read third from the end, so
                // extra trailing bytes move it and fail the check; rbuf[0] itself is never
                // checked.
                byte[] rcs = new byte[rbuf.Length - 4];
                int index = 0;
                for (; index < rbuf.Length - 4; index++)
                {
                    rcs[index] = rbuf[index + 1];
                }
                if (GetCS(rcs) != rbuf[rbuf.Length - 3])
                {
                    ErrFlag = "CS is error!";
                    return result;
                }
                // Copies count bytes from index 4; a count larger than the bytes received throws,
                // and the exception text becomes ErrFlag.
                byte[] data = new byte[rbufcode];
                for (int i = 0; i < rbufcode; i++)
                {
                    data[i] = rbuf[i + 4];
                }
                return data;
            }
            catch (Exception ex)
            {
                ErrFlag = ex.ToString();
                return result;
            }
        }

        /// <summary>
        /// 获取计算校验和
        /// </summary>
        /// <param name="bytes">需要计算校验的字节数组</param>
        /// <returns>校验和</returns>
        private static byte GetCS(byte[] bytes)
        {
            // Byte addition wraps modulo 256 in the default unchecked context, so 0xF0 + 0x20
            // gives 0x10; an empty array gives 0.
            byte sum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                sum += bytes[i];
            }

            return sum;
        }

        /// <summary>
        /// 获得16进制的字符串
        /// </summary>
        /// <param name="sendByteList">字节</param>
        /// <returns>16进制的字符串</returns>
        public string GetHexString(List<byte> sendByteList)
        {
            // Each byte becomes two uppercase hex digits, high nibble first, with no separators;
            // 65 is 'A', so 0x3A gives "3A" and 0x05 gives "05".
            String strHexString = String.Join("", sendByteList.ConvertAll<string>(delegate(byte a)
            {
                int temp1 = a >> 4;
                int temp0 = a % 16;
                string ss1 = temp1 >= 10 ? System.Convert.ToString(System.Convert.ToChar(temp1 - 10 + 65)) : temp1.ToString();
                string ss0 = temp0 >= 10 ? System.Convert.ToString(System.Convert.ToChar(temp0 - 10 + 65)) : temp0.ToString();
                return ss1 + ss0;
            }).ToArray());
            return strHexString;
        }

        /// <summary>
        /// 获得16进制的字符串
        /// </summary>
        /// <param name="sendBytes">字节数组</param>
        /// <returns>返回16字符的字符串</returns>
        public string GetHexString(byte[] sendBytes)
        {
            return this.GetHexString(new List<byte>(sendBytes));
        }

        /// <summary>
        /// 把整形数字转换为指定长度的byte数组
        /// </summary>
        /// <param name="dataInteger">整数值</param>
        /// <param name="byteLength">字节长度</param>
        /// <returns>返回字节类型的数组低位为数组第0位</returns>
        public byte[] GetIntegerBytes(int dataInteger, int byteLength)
        {
            // Emits bytes lowest first, then pads with zeros to byteLength: 300 with length 2
            // gives 2C 01. A value needing more bytes than byteLength returns null, and 0 or a
            // negative value gives byteLength zero bytes.
            try
            {
                List<byte> intByteList = new List<byte>();
                while ((dataInteger) > 0)
                {
                    intByteList.Add(Convert.ToByte(dataInteger % 256)); //低位在前
                    dataInteger >>= 8;
                }
                if (intByteList.Count > byteLength)
                {
                    System.Diagnostics.Debug.WriteLine("GetIntegerBytes--Length Larger than specific:" + byteLength);
                    return null;
                }

                
                int tempCount = intByteList.Count;
                for (int i = 0; i < (byteLength - tempCount); i++)
                {
                    intByteList.Add(0);
                }
                
                return intByteList.ToArray();

            }
            catch
            {
                return new byte[0];
            }

        }

        /// <summary>
        /// (对参数进行处理)16进制的字符串转为byte数组
        /// </summary>
        /// <param name="hexString">字符串</param>
        /// <returns>返回字节类型的数组</returns>
        public static byte[] GetHexStringBytes(string hexString)
        {
            try
            {
                // Spaces are removed and letters uppercased before parsing, so "3a 0F" yields 3A
                // 0F; an odd last digit is dropped, and any non-hex character makes the call
                // return an empty array.
                hexString = hexString.Trim().Replace(" ", "").ToUpper();
                char[] hexChar = hexString.ToCharArray();
                bool firstChar = true;
                byte tempByte = 0;
                List<byte> tempBytes = new List<byte>();
                foreach (char oneChar in hexChar)
                {
                    int temp16 = 0;
                    if ((oneChar >= 'A') && (oneChar <= 'F'))
                    {
                        temp16 = oneChar - 'A' + 10;
                    }
                    else if ((oneChar >= '0') && (oneChar <= '9'))
                    {
                        temp16 = oneChar - '0';
                    }
                    else
                    {
                        throw new Exception("invaild input :" + hexString);
                    }

                    if (firstChar)
                    {
                        tempByte = (byte)(16 * temp16);
                        firstChar = false;
                    }
                    else
                    {
                        tempByte += (byte)temp16;
                        tempBytes.Add(tempByte);
                        firstChar = true;

                    }
                }
                return tempBytes.ToArray();
            }
            catch (Exception ex)
            {
                return new byte[0];
            }
        }

        #endregion

        #region 通信相关函数

        /// <summary>
        /// 通信错误次数转换为文字信息
        /// </summary>
        /// <param name="ErrFlag"></param>
        /// <returns></returns>
        public string MessageEr(string ErrFlag)
        {
            string MSG = "";
            // Trim is called on ErrFlag, so a null argument throws NullReferenceException; any
            // text other than Er1 to Er7 maps to the generic message.
            if (ErrFlag.Trim() == "Er1")
            {
                MSG= "Failed!";
            }
            else if (ErrFlag.Trim() == "Er2")
            {
                MSG = "No response!";
            }
            else if (ErrFlag.Trim() == "Er3")
            {
                MSG = "Password error!";
            }
            else if (ErrFlag.Trim() == "Er4")
            {
                MSG = "ID code error!";
            }
            else if (ErrFlag.Trim() == "Er5")
            {
                MSG = "Checkout error!";
            }
            else if (ErrFlag.Trim() == "Er6")
            {
                MSG = "Over time!";
            }
            else if (ErrFlag.Trim() == "Er7")
            {
                MSG = "not enough right,failed!";
            }
            else
            {
                MSG = "Communication failed!";
            }
            return MSG;
        }
        #endregion

        /// <summary>
        /// 事件：时间，事件结果，备注
        /// </summary>
        /// <param name="result"></param>
        /// <param name="action"></param>
        /// <param name="remark"></param>
        public static void WriteLog(string action,string result,string remark)
        {
            // Each call opens hxdb.mdb from the current working directory through the Jet 4.0
            // provider and inserts one PCLog row; any failure is swallowed, and the finally block
            // closes the connection.
            OleDbConnection con = new OleDbConnection();
            try
            {
                con.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=hxdb.mdb";
                con.Open();
                OleDbCommand inCommand = new OleDbCommand();
                inCommand.Connection = con;
                inCommand.CommandText = "Insert into PCLog ([DateTime],Username,Event,Result,Remark) Values(@Datetime,@Username,@Action,@Result,@Remark)";
                // OleDb binds parameters by position, not by name, so these AddWithValue calls
                // must stay in the order of the INSERT placeholders; the time is stored as text in
                // the current culture's format.
                inCommand.Parameters.AddWithValue("@Datetime", DateTime.Now.ToString());
                inCommand.Parameters.AddWithValue("@Username", Username);
                inCommand.Parameters.AddWithValue("@Action", action);
                inCommand.Parameters.AddWithValue("@Result", result);
                inCommand.Parameters.AddWithValue("@Remark", remark);
                inCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (con.State != System.Data.ConnectionState.Closed)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// 获取当前日期格式
        /// </summary>
        /// <param name="type">0 返回MM-dd</param>
        /// <param name="type">1 返回yyyy-MM-dd</param>
        /// <param name="type">2 返回yyyy-MM-dd HH:mm:ss</param>
        /// <param name="type">3 返回yy-MM-dd HH:mm:ss</param>
        /// <returns></returns>
        public string GetDateFormat(int type)
        {
            // Returns a format pattern, not a formatted date: a fixed sample date is printed with
            // the current culture, and the positions of its year, month and day text set the
            // order. A month/day/year culture such as en-US puts the month first, the day next and
            // the year last, so type 1 gives "MM-dd-yyyy", and a year/month/day culture gives
            // "yyyy-MM-dd".
            int yyyy = 2007;
            int MM = 4;
            int dd = 15;

            DateTime date = new DateTime(yyyy, MM, dd);
            string strdate = date.ToString();
            string retDate = "";
            string dateformat = "";
            string shortdateformat = "";
            int idxyy = strdate.IndexOf("2007");
            int idxMM = strdate.IndexOf("4");
            int idxdd = strdate.IndexOf("15");

            if (idxyy > idxMM && idxMM > idxdd)
            {
                dateformat = "dd-MM-yyyy";
                shortdateformat = "dd-MM";
            }
            else if (idxyy > idxdd && idxdd > idxMM)
            {
                dateformat = "MM-dd-yyyy";
                shortdateformat = "MM-dd";
            }
            else if (idxMM > idxyy && idxyy > idxdd)
            {
                dateformat = "dd-yyyy-MM";
                shortdateformat = "dd-MM";
            }
            else if (idxMM > idxdd && idxdd > idxyy)
            {
                dateformat = "yyyy-dd-MM";
                shortdateformat = "dd-MM";
            }
            else if (idxdd > idxyy && idxyy > idxMM)
            {
                dateformat = "MM-yyyy-dd";
                shortdateformat = "MM-dd";
            }
            else if (idxdd > idxMM && idxMM > idxyy)
            {
                dateformat = "yyyy-MM-dd";
                shortdateformat = "MM-dd";
            }
            else
            {
                dateformat = "dd-MM-yyyy";
                shortdateformat = "dd-MM";
            }
            // Type 0 gives the short day and month pattern, 1 the full date, 2 the full date plus
            // " HH:mm:ss", and 3 the same with a two-digit year; any other type gives an empty
            // string.
            switch (type)
            {
                case 0: //MM-dd
                    retDate = shortdateformat;
                    break;
                case 1: //yyyyMMdd
                    retDate = dateformat;
                    break;
                case 2: //yyyyMMdd HH:mm:ss
                    retDate = dateformat + " HH:mm:ss";
                    break;
                case 3://yyMMdd HH:mm:ss
                    retDate = dateformat + " HH:mm:ss";
                    retDate=retDate.Replace("yyyy","yy");
                    break;
                default: retDate = "";
                    break;
            }
            return retDate;
        }
    }
}
