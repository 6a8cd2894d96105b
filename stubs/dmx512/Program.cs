// Stand-in for the DMX512 chip and the LED driver at the other end of the COM port: it serves the
// device end of a socat pty pair (see start.sh), keeps a 256-byte memory and 512 channel levels,
// and prints in hex each thing it receives (RX) and each reply (TX).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dmx512Device
{
    class Program
    {
        const int Pause = 10; //ms：同步字节、DMX512数据包以停顿结束
        static byte[] memory = new byte[256];
        static byte[] levels = new byte[512];
        static BlockingCollection<byte> input = new BlockingCollection<byte>();
        static FileStream port; //写应答；读取另用一个流，两线程不共用缓冲

        static void Main(string[] args)
        {
            port = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            Thread reader = new Thread(ReadPort);
            reader.IsBackground = true;
            reader.Start(args[0]);
            bool chip = false; //收到同步字节0x00后，下一帧发给DMX512芯片
            while (true)
            {
                List<byte> packet = new List<byte>();
                byte b = input.Take();
                packet.Add(b);
                if (b == 0x3A)
                {
                    while (!(packet.Count > 2 && packet[packet.Count - 2] == 0x0D && packet[packet.Count - 1] == 0x0A) && input.TryTake(out b, 100))
                    {
                        packet.Add(b);
                    }
                    Print("RX", packet);
                    Answer(packet, chip);
                    chip = false;
                }
                else
                {
                    while (input.TryTake(out b, Pause))
                    {
                        packet.Add(b);
                    }
                    Print("RX", packet);
                    chip = packet.Count == 1 && packet[0] == 0x00;
                    if (packet.Count > 1 && packet[0] == 0x00)
                    {
                        //DMX512数据：起始码0，然后通道1、2…
                        for (int i = 1; i < packet.Count && i <= levels.Length; i++)
                        {
                            levels[i - 1] = packet[i];
                        }
                        int channel = Math.Min(packet.Count - 1, levels.Length);
                        Console.WriteLine("DMX512 channel " + channel + " = " + levels[channel - 1]);
                    }
                }
            }
        }

        static void ReadPort(object path)
        {
            FileStream stream = new FileStream((string)path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] buf = new byte[256];
            int n;
            while ((n = stream.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < n; i++)
                {
                    input.Add(buf[i]);
                }
            }
        }

        static void Answer(List<byte> frame, bool chip)
        {
            int n = frame.Count;
            if (n < 7 || frame[n - 1] != 0x0A || Sum(frame.GetRange(1, n - 4)) != frame[n - 3])
            {
                Console.WriteLine("bad frame: no reply");
                return;
            }
            byte code = frame[1];
            byte addr = frame[2];
            bool header = true; //芯片的读应答不带帧头3A
            List<byte> reply = new List<byte>();
            reply.Add(0x3A);
            reply.Add((byte)(code + 1));
            if (code == 0x99 && n > 7)
            {
                int count = frame[4];
                reply.Add(addr);
                if (addr + count > memory.Length)
                {
                    reply.Add(0x01);
                    reply.Add(0xAA); //错误帧
                }
                else
                {
                    reply.Add((byte)count);
                    for (int i = 0; i < count; i++)
                    {
                        reply.Add(memory[addr + i]);
                    }
                    header = !chip;
                }
            }
            else
            {
                if (code == 0x97)
                {
                    for (int i = 4; i < n - 3 && addr + i - 4 < memory.Length; i++)
                    {
                        memory[addr + i - 4] = frame[i];
                    }
                }
                reply.AddRange(frame.GetRange(2, n - 5));
            }
            byte cs = Sum(reply.GetRange(1, reply.Count - 1));
            if (!header)
            {
                reply.RemoveAt(0);
            }
            reply.Add(cs);
            reply.Add(0x0D);
            reply.Add(0x0A);
            Print("TX", reply);
            port.Write(reply.ToArray(), 0, reply.Count);
            port.Flush();
        }

        //校验和：字节和的低字节
        static byte Sum(List<byte> bytes)
        {
            byte sum = 0;
            foreach (byte b in bytes)
            {
                sum += b;
            }
            return sum;
        }

        static void Print(string what, List<byte> bytes)
        {
            Console.WriteLine(what + " " + BitConverter.ToString(bytes.ToArray()).Replace('-', ' '));
        }
    }
}
