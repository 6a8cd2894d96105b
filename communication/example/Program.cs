/*
 * Opens the serial port named by the first argument and runs a fixed sequence of Comport calls
 * against a DMX512 device. It writes three EEPROM bytes at 0x10 and reads them back, then sends
 * one dimming level. It then writes ten driver bytes at 0x20 and reads them back. Finally it
 * closes the port and logs the outcome together with the count of frames that FrameCountAdd
 * reported.
 */
using System;
using communication;

namespace Example
{
    //用法：Example.exe <串口名>，例如 DMX512 设备替身的 PC 端
    class Program
    {
        static void Main(string[] args)
        {
            int frames = 0;
            string Errflag = "";
            Comport port = new Comport();
            // The handler is attached before the first send, so frames counts each frame reported
            // from here on.
            port.FrameCountAdd += delegate { frames++; };
            port.Setcom(args[0], 1, 8, 1);
            port.Open_port();
            Console.WriteLine("Open: " + port.PortStateIsOpen());

            byte[] data = { 0x12, 0x34, 0x56 };
            byte first = port.WriteDMX512EEPROM(0x10, data, ref Errflag);
            Console.WriteLine("WriteDMX512EEPROM 10: " + port.GetHexString(data) + " -> " + first.ToString("X2") + " " + Errflag);
            // This reads back the same number of bytes that were written. A failed read gives
            // null, which is why it is printed as "null" instead of being passed to GetHexString.
            byte[] read = port.ReadDMX512(0x99, 0x10, data.Length, ref Errflag);
            Console.WriteLine("ReadDMX512 10: " + (read == null ? "null" : port.GetHexString(read)) + " " + Errflag);

            port.SendDMX512Dimming(4, 200);
            Console.WriteLine("SendDMX512Dimming 4 (channel 5): 200");

            first = port.WritetoDriver("97", 0x20, "0102030405060708090A", ref Errflag);
            Console.WriteLine("WritetoDriver 20: 0102030405060708090A -> " + first.ToString("X2") + " " + Errflag);
            // The count "0A" asks for ten bytes, matching the ten-byte hex string written above.
            string hex = port.ReadfromDriver("99", 0x20, "0A", ref Errflag);
            Console.WriteLine("ReadfromDriver 20: " + hex + " " + Errflag);

            port.EndFarme();
            port.Close_port();
            Console.WriteLine("Open: " + port.PortStateIsOpen() + ", frames: " + frames);
            // Username is a static property that WriteLog records with each row, so it has to be
            // set before the call.
            Comport.Username = Environment.UserName;
            // ReadfromDriver returns lower-case hex, so success is judged against the lower-case
            // form of the written string.
            Comport.WriteLog("Example " + args[0], hex == "0102030405060708090a" ? "Ok" : "Failed", "frames: " + frames); //写入工作目录的 hxdb.mdb
        }
    }
}
