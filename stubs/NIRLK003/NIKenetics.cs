// Stand-in for the card reader vendor's NIRLK003.dll, which is not to be had. The vendor's protocol is
// not known: this one speaks its own line protocol on the serial port. "F" + CR asks for the cards in the
// reader's field; the reader answers one line, ended by CR, with their UIDs in hex separated by spaces,
// or an empty line when there is none. A real reader needs the vendor's DLL in its place.
using System;
using System.IO.Ports;

namespace NIRLK003
{
    public class NIKenetics
    {
        private SerialPort serialport = new SerialPort();
        private bool isLog;

        public NIKenetics(bool log)
        {
            isLog = log;
            serialport.BaudRate = 9600;
            serialport.Parity = Parity.None;
            serialport.DataBits = 8;
            serialport.StopBits = StopBits.One;
            serialport.NewLine = "\r";
            serialport.ReadTimeout = 500;
        }

        public bool IsConnected
        {
            get { return serialport.IsOpen; }
        }

        public void SetPortReader(string port)
        {
            serialport.PortName = port;
        }

        public int InitReader()
        {
            try
            {
                serialport.Open();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error on connecting to Reader " + e.ToString());
                return -1;
            }
        }

        public void CloseReader()
        {
            serialport.Close();
        }

        public int FindAllCard(ref int count, ref string uid)
        {
            count = 0;
            uid = "";
            if (!serialport.IsOpen)
            {
                return -1;
            }
            try
            {
                serialport.DiscardInBuffer();
                serialport.Write("F\r");
                if (isLog)
                {
                    Console.WriteLine("Reader request : F");
                }
                string reply = serialport.ReadLine();
                if (isLog)
                {
                    Console.WriteLine("Reader reply : " + reply);
                }
                string[] uids = reply.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                count = uids.Length;
                if (count == 0)
                {
                    return 0;
                }
                uid = uids[0];
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error on Find Card " + e.ToString());
                return -2;
            }
        }
    }
}
