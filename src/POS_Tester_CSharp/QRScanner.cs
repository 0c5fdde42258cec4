/*
 * Drives a QR scanner over a serial port. Connect opens the port with the constructor's settings,
 * checks a handshake reply, stores the serial text and attaches SP_DataReceived, which joins each
 * incoming burst into IncomingText and raises QRReceived. CheckSN, BuzzerOn and ReadMode go
 * through sendCMD, which detaches that handler during the exchange so reply bytes are not reported
 * as scans, then reattaches it. Port must be set before Connect. Crc16 is a separate table-driven
 * checksum.
 */
using System;
using System.Linq;
using System.Text;
using System.Timers;
using System.IO.Ports;
using System.Threading;

namespace POS_Tester
{
    public class QRScanner
    {
        public event EventHandler QRReceived;

        public string get_version()
        {
            // LoadFrom resolves the name against the current directory and throws if the file is
            // missing.
            var assembly = System.Reflection.Assembly.LoadFrom("NIQRScanner.dll");
            return assembly.GetName().Version.ToString();
        }

        public string Port
        {
            get { return serialport.PortName; }
            // A new name while the port is open first detaches the handler and closes the port,
            // since SerialPort rejects a PortName change while open. Nothing reopens it, so
            // Connect must follow. Setting the same name again is ignored.
            set
            {
                if (value != serialport.PortName)
                {
                    if (serialport.IsOpen)
                    {
                        try
                        {
                            serialport.DataReceived -= new SerialDataReceivedEventHandler(SP_DataReceived);
                            serialport.Close();
                        }
                        catch (Exception)
                        { }
                    }
                    serialport.PortName = value;
                }
            }
        }

        public bool IsConnect
        {
            get { return serialport.IsOpen; }
        }

        private SerialPort serialport = new SerialPort();
        private string IncomingText = "";
        public string SN_Scanner = "";
        /// <summary>
        /// Holds the last command given to sendCMD; CMD_RESP holds the raw reply it read, echo
        /// included, even when the frame checks fail.
        /// </summary>
        public byte[] CMD_SEND = new byte[] { };
        public byte[] CMD_RESP = new byte[] { };

        public QRScanner()
        {
            serialport.WriteTimeout = 100;
            serialport.BaudRate = 115200;
            serialport.Parity = Parity.None;
            serialport.DataBits = 8;
            serialport.Handshake = Handshake.None;
        }

        /// <summary>
        /// Runs on the SerialPort event thread. It reads in rounds 50 ms apart so that a scan
        /// arriving in pieces is joined, stopping when a pause brings no bytes. The buffer starts
        /// at 255 bytes and grows only as needed: chunks of 200 then 100 give nCnt 300, so the
        /// second round resizes it to 300. The decoded text replaces IncomingText, and the event
        /// fires even if nothing was read.
        /// </summary>
        private void SP_DataReceived(object sender, SerialDataReceivedEventArgs e)
        { 
            int len = serialport.BytesToRead;
            byte[] RcvBytes = new byte[255];
            int nCnt = 0;
            while (len != 0)
            {
                Array.Resize(ref RcvBytes, Math.Max(RcvBytes.Length, nCnt + len));
                serialport.Read(RcvBytes, nCnt, len);
                nCnt += len;
                Thread.Sleep(50);

                len = serialport.BytesToRead;
            }

            IncomingText = Encoding.ASCII.GetString(RcvBytes, 0, nCnt);

            qrCodeReceived();
        }

        public string getIncomingText()
        {
            return IncomingText;
        }

        public void ClearQR()
        {
            IncomingText = string.Empty;
        }

        /// <summary>
        /// Makes up to three attempts, each only while the port is closed, so a port already open
        /// on entry yields false. The finally block closes the port after a failed attempt so that
        /// the next attempt reopens it.
        /// </summary>
        public bool Connect()
        {
            bool bResult = false;
            int nRetry = 0;
            while (nRetry < 3)
            {
                nRetry++;
                if (serialport.IsOpen == false)
                {
                    try
                    {
                        serialport.Open();

                        serialport.DiscardInBuffer();
                        ////send command STARTSCAN (Default Keyboard data transfer)
                        byte[] SCAN = new byte[] { 0x3B, 0x3E, 0x50, 0x41, 0x31, 0x0D };
                        serialport.Write(SCAN, 0, SCAN.Length);

                        Thread.Sleep(100);
                        ////first command [ CRC でエラーが出るときはここでSCANをClear ]
                        serialport.DiscardInBuffer();
                        byte[] CMD = new byte[] { 0x49, 0x0D };
                        serialport.Write(CMD, 0, CMD.Length);

                        int len = serialport.BytesToRead;
                        byte[] ReceivedBytes = new byte[255];

                        int nWaitingResponseCnt = 0;

                        // Waits at most 20 × 5 ms, about 100 ms, for the first reply byte; the
                        // next loop drains the rest with 50 ms pauses.
                        while (len == 0 && nWaitingResponseCnt < 20)
                        {
                            len = serialport.BytesToRead;

                            Thread.Sleep(5);
                            nWaitingResponseCnt++;
                        }

                        int nCnt = 0;
                        while (len != 0)
                        {
                            serialport.Read(ReceivedBytes, nCnt, len);
                            nCnt += len;
                            Thread.Sleep(50);

                            len = serialport.BytesToRead;
                        }

                        // The reply begins with the echoed command, so the checks start at offset
                        // CMD.Length; the serial text is 10 ASCII bytes at offset 2+7+12 = 21.
                        if ((ReceivedBytes[CMD.Length + 0] == 0x01) &&
                            (ReceivedBytes[CMD.Length + 1] == 0x58) &&
                            (ReceivedBytes[CMD.Length + 2] == 0x1E) &&
                            (ReceivedBytes[nCnt - 2] == 0x00) &&
                            (ReceivedBytes[nCnt - 1] == 0x04))
                        {
                            /* +0x01, +0x58, +0x1E,
                             *  0x00, 
                             *  0x43, 0x46, 0x4B, 0x31, 0x31, 0x4E, 0x4C, 0x30, 0x30, 0x34, 0x38,
                             *  0x00, 0x04
                             */
                            SN_Scanner = Encoding.ASCII.GetString(ReceivedBytes, CMD.Length + 7 + 12, 10);
                            // Attached only after a valid handshake, so no scans are reported
                            // before Connect succeeds; bResult being true keeps the finally block
                            // from closing the port.
                            serialport.DataReceived += new SerialDataReceivedEventHandler(SP_DataReceived);
                            bResult = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error on connecting to SerialPort " + e.ToString());
                    }
                    finally
                    {
                        if (!bResult)
                        {
                            serialport.Close();
                        }
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// On success it reads 10 ASCII bytes at payload offset 12, which is raw offset 2+7+12 =
        /// 21, the same bytes Connect reads. A failed echo resends the start command and leaves
        /// SerialNumber unchanged. An echo that passes while the frame checks fail leaves r as the
        /// zero-filled buffer created here.
        /// </summary>
        public bool CheckSN(ref string SerialNumber)
        {
            bool bRet = false;
            if (serialport.IsOpen)
            {
                try
                {
                    byte[] CMD = new byte[] { 0x49, 0x0D };
                    byte[] r = new byte[255];
                    bRet = sendCMD(CMD, ref r);
                    //bits   2   1    10
                    //       ++--+++-----+
                    // 0x 01 58 1E 00 43 46 4B 31 31 4E 4C 30 30 34 38 00 04
                    //raw (byte to binary)
                    //00000001 01011000 00011110 00000000 01000011 01000110 01001011 00110001 00110001 01001110 01001100 00110000 00110000 00110100 00111000 00000000 00000100

                    //[READING SN]
                    //char data        1    X    0x1E 0 C F K 1 1 N L 0 0 4 8 0x0 EOT
                    //hex         1    0    1    1   43 46 4B 31 31 4E 4C 30 30 34 38  0    4
                    //offset      0    1    2    3   4   5   6  7  8  9  10 11 12 13 14 15 16
                    if (bRet)
                    {
                        SerialNumber = Encoding.ASCII.GetString(r, 12, 10);
                    }
                    else
                    {
                        ////send command STARTSCAN (Default Keyboard data transfer)
                        serialport.DiscardInBuffer();
                        byte[] SCAN = new byte[] { 0x3B, 0x3E, 0x50, 0x41, 0x31, 0x0D };
                        serialport.Write(SCAN, 0, SCAN.Length);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error on Check SN" + e.ToString());
                }
            }
            return bRet;
        }

        /// <summary>
        /// The cast keeps only the low 8 bits: 3 sends 3, and 257 sends 1.
        /// </summary>
        public bool BuzzerOn(int buzzTimes)
        {
            bool bRet = false;
            if (serialport.IsOpen)
            {
                try
                {
                    byte[] BUZZ = new byte[] { 0x23, (byte)buzzTimes, 0x0D };
                    byte[] r = new byte[255];
                    bRet = sendCMD(BUZZ, ref r);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error on Buzzer " + e.ToString());
                }
            }

            return bRet;
        }

        public bool ReadMode(bool isRead)
        {
            bool bRet = false;
            if (serialport.IsOpen)
            {
                try
                {
                    byte[] CMD = new byte[] { 0x48, 0x35, 0x28, 0x69, 0x6E, 0x29, 0x00, 0x0D };
                    // Only byte 6 varies with isRead; the rest of the command is fixed.
                    CMD[6] = isRead ? (byte)0x32 : (byte)0x30;
                    byte[] r = new byte[255];
                    bRet = sendCMD(CMD, ref r);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error on Setting Mode " + e.ToString());
                }
            }
            return bRet;
        }

        /// <summary>
        /// Disconnte SerialPort when it had connected to QR Scanner
        /// </summary>
        public void Disconnect()
        {
            if (serialport != null)
            {
                if (serialport.IsOpen)
                {
                    try
                    {
                        serialport.DataReceived -= new SerialDataReceivedEventHandler(SP_DataReceived);
                        serialport.Close();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error on disconnecting from SerialPort " + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the reply starts with an exact echo of cmd; rsp is replaced only
        /// if the frame header and trailer also match. The finally block reattaches SP_DataReceived
        /// on every path, early returns and exceptions included.
        /// </summary>
        private bool sendCMD(byte[] cmd, ref byte[] rsp)
        {
            if (serialport.IsOpen)
            {
                try
                {
                    CMD_SEND = cmd;
                    // Detaching keeps SP_DataReceived from consuming the reply, and discarding the
                    // input buffer keeps stale bytes from arriving ahead of the echo.
                    serialport.DataReceived -= new SerialDataReceivedEventHandler(SP_DataReceived);
                    bool bCmdOK = true;
                    serialport.DiscardInBuffer();
                    serialport.Write(cmd, 0, cmd.Length);

                    int len = serialport.BytesToRead;
                    byte[] ReceivedBytes = new byte[255];

                    int nWaitingResponseCnt = 0;

                    while (len == 0 && nWaitingResponseCnt < 20)
                    {
                        len = serialport.BytesToRead;

                        Thread.Sleep(5);
                        nWaitingResponseCnt++;
                    }
                    
                    int nCnt = 0;
                    bool bRcvFinished = false;
                    nWaitingResponseCnt = 0;
                    // Reads while bytes keep arriving or 0x04 is not yet the last byte, capped at
                    // 20 rounds of 50 ms, about one second.
                    while ((len != 0 || !bRcvFinished) && nWaitingResponseCnt < 20)
                    {
                        serialport.Read(ReceivedBytes, nCnt, len);
                        nCnt += len;
                        Thread.Sleep(50);

                        nWaitingResponseCnt++;
                        len = serialport.BytesToRead;

                        if(nCnt > 2) {
                            // if EOT is received.
                            if(ReceivedBytes[nCnt - 1] == 0x04)
                                bRcvFinished = true;
                        }
                    }

                    // The reply is too short for a full echo; the finally block still runs.
                    if (nCnt < cmd.Length)
                    {
                        return false;
                    }

                    for (int i = 0; i < cmd.Length; i++)
                    {
                        if (ReceivedBytes[i] != cmd[i])
                        {
                            bCmdOK = false;
                        }
                    }
                    if ((ReceivedBytes[cmd.Length + 0] == 0x01) &&
                        (ReceivedBytes[cmd.Length + 1] == 0x58) &&
                        (ReceivedBytes[cmd.Length + 2] == 0x1E) &&
                        (ReceivedBytes[nCnt - 2] == 0x00) &&
                        (ReceivedBytes[nCnt - 1] == 0x04))
                    {
                        // A 2-byte command with nCnt 30 gives rsp_len 30 - 11 = 19, copied from
                        // offset 9, so bytes 9 to 27.
                        int rsp_len = nCnt - (cmd.Length + 5 + 4);
                        rsp = new byte[rsp_len];
                        Buffer.BlockCopy(ReceivedBytes, cmd.Length + 7, rsp, 0, rsp_len);
                    }
                    CMD_RESP = new byte[nCnt];
                    Buffer.BlockCopy(ReceivedBytes, 0, CMD_RESP, 0, nCnt);

                    return bCmdOK;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error SerialPort " + e.ToString());
                }
                finally
                {
                    serialport.DataReceived += new SerialDataReceivedEventHandler(SP_DataReceived);
                }
            }

            return false;
        }


        /// <summary>
        /// Target is the last subscriber's object. For a WPF Application the event is posted to its
        /// dispatcher; otherwise delegate BeginInvoke runs it on a thread-pool thread, so
        /// subscribers must marshal UI work themselves. Exceptions here are swallowed.
        /// </summary>
        private void qrCodeReceived()
        {
            try
            {
                if (QRReceived != null)
                {
                    var objAsTarget = QRReceived.Target as System.Windows.Application;
                    if (objAsTarget != null)
                        objAsTarget.Dispatcher.BeginInvoke(QRReceived, new object[] { this, new EventArgs() });
                    else
                        QRReceived?.BeginInvoke(this, new EventArgs(), null, null);
                }
            }
            catch (Exception)
            {

            }
        }

    }


    public static class Crc16
    {
        const ushort polynomial = 0xA001;
        static readonly ushort[] table = new ushort[256];

        /// <summary>
        /// For each byte, the table is indexed by the low byte of crc XOR the input, and the entry
        /// is XORed into crc shifted right by 8. For example, {0x01} gives index 1 and the result
        /// table[1] = 0xC0C1.
        /// </summary>
        public static ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        /// <summary>
        /// Fills all 256 entries once. Eight times per index, if the low bit of value XOR temp is
        /// set, value shifts right and takes the polynomial; otherwise it just shifts. For index 1,
        /// every step takes the polynomial, ending at 0xC0C1.
        /// </summary>
        static Crc16()
        {
            ushort value;
            ushort temp;
            for (ushort i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }

    }
}
