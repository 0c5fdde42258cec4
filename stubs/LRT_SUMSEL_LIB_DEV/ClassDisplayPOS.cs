// Stand-in for the maker's LRT_SUMSEL_LIB_DEV library, which is not to be had: it drives a 2 x 20
// customer display on a serial port with the common ESC/POS display commands.
using System;
using System.IO.Ports;
using System.Text;

namespace LRT_SUMSEL_LIB_DEV
{
    public class ClassDisplayPOS
    {
        const int columns = 20;
        private SerialPort serialport;

        public bool OpenCOMPort(string port)
        {
            try
            {
                serialport = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
                serialport.Open();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error on connecting to Customer Display " + e.ToString());
                return false;
            }
        }

        public void Line12(bool isCenter1, bool isCenter2, string line1, string line2)
        {
            if (serialport != null && serialport.IsOpen)
            {
                // 0x0C clears the display, 0x1F 0x24 0x01 0x02 puts the cursor on column 1 of row 2
                byte[] data = Encoding.ASCII.GetBytes("\f" + Fit(line1, isCenter1) + "\x1F\x24\x01\x02" + Fit(line2, isCenter2));
                serialport.Write(data, 0, data.Length);
            }
        }

        private static string Fit(string line, bool isCenter)
        {
            if (line.Length > columns)
            {
                line = line.Substring(0, columns);
            }
            if (isCenter)
            {
                line = line.PadLeft((columns + line.Length) / 2);
            }
            return line.PadRight(columns);
        }
    }
}
