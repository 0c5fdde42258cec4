/*
 * Tests QRScanner against a scripted scanner on a Linux pseudo-terminal: FakeScanner opens
 * /dev/ptmx, gives the slave device's path to QRScanner as its port, and on a background thread
 * answers each CR-terminated command with a reply frame. The tests cover connecting and reading
 * the serial number, failing when no reply comes, checking that each reply echoes its command, and
 * receiving a scanned code whole by calling the data handler directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using POS_Tester;
using Xunit;

namespace POS_Tester.Tests
{
    public class QRScannerTests
    {
        const string SerialNumber = "CFK11NL004";

        // The scanner's answer: the echo of the command, 0x01 0x58 0x1E, filler,
        // the serial number at byte 21, then 0x00 0x04
        static byte[] Frame(byte[] echo)
        {
            // For a 3-byte command such as 0x23 1 0x0D the list holds 6 bytes here, so 15 zero
            // bytes pad it to 21; an echo longer than 18 bytes would make the count negative and
            // throw.
            var frame = new List<byte>(echo) { 0x01, 0x58, 0x1E };
            frame.AddRange(new byte[21 - frame.Count]);
            frame.AddRange(Encoding.ASCII.GetBytes(SerialNumber));
            frame.AddRange(new byte[] { 0x00, 0x04 });
            return frame.ToArray();
        }

        [Fact]
        public void ConnectReadsTheSerialNumber()
        {
            using (var scanner = new FakeScanner(Frame))
            {
                // QRScanner opens the pseudo-terminal's slave path as if it were a serial device.
                var QRS = new QRScanner { Port = scanner.Port };
                Assert.True(QRS.Connect());
                Assert.Equal(SerialNumber, QRS.SN_Scanner);
                QRS.Disconnect();
            }
        }

        [Fact]
        public void ConnectFailsAndClosesThePortWhenTheScannerNeverAnswers()
        {
            // With no answer function no thread reads the master, so no command is ever answered.
            using (var scanner = new FakeScanner(null))
            {
                var QRS = new QRScanner { Port = scanner.Port };
                Assert.False(QRS.Connect());
                Assert.False(QRS.IsConnect);
            }
        }

        [Fact]
        public void CommandsReadTheAnswerAndCheckTheEcho()
        {
            // the scanner echoes every command but the buzzer's for 2 beeps
            using (var scanner = new FakeScanner(cmd => Frame(cmd[0] == 0x23 && cmd[1] == 2 ? new byte[] { 0x23, 9, 0x0D } : cmd)))
            {
                var QRS = new QRScanner { Port = scanner.Port };
                Assert.True(QRS.Connect());
                string strSN = "";
                Assert.True(QRS.CheckSN(ref strSN));
                Assert.Equal(SerialNumber, strSN);
                Assert.True(QRS.BuzzerOn(1));
                // The fake answers this command with an echo of 0x23 9 instead of 0x23 2, so the
                // echo check makes the call fail.
                Assert.False(QRS.BuzzerOn(2));
                QRS.Disconnect();
                Assert.False(QRS.IsConnect);
            }
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Assert.Equal("1.0.0.0", new QRScanner().get_version());
        }

        [Fact]
        public void AScannedQRCodeIsReadWhole()
        {
            // A 300-character code checks that a long scan comes back whole.
            string qr = new string('Q', 300);
            using (var scanner = new FakeScanner(Frame))
            {
                var QRS = new QRScanner { Port = scanner.Port };
                Assert.True(QRS.Connect());
                // The code is written straight to the master with no trailing CR, so QRScanner
                // gets it as unprompted input rather than as a reply.
                scanner.Send(Encoding.ASCII.GetBytes(qr));
                // The pause lets the bytes reach the slave end before the handler reads them.
                Thread.Sleep(100);
                // Mono's SerialPort never raises DataReceived: call the handler as the port would.
                // Its last step, QRReceived, needs PresentationFramework, which Mono lacks.
                try
                {
                    // Sender and event arguments are both null, so the handler must not depend on
                    // them.
                    typeof(QRScanner).GetMethod("SP_DataReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(QRS, new object[] { null, null });
                }
                catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException)
                {
                }
                // The text gathered by the handler must be complete even though its last step
                // failed.
                Assert.Equal(qr, QRS.getIncomingText());
                QRS.Disconnect();
            }
        }

        // Plays the scanner on the master end of a pseudo-terminal; QRScanner opens its slave end
        class FakeScanner : IDisposable
        {
            /// <summary>
            /// grantpt and unlockpt make the slave device usable, and ptsname gives its path.
            /// </summary>
            [DllImport("libc")] static extern int grantpt(int fd);
            [DllImport("libc")] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);

            /// <summary>
            /// A buffer size of 1 turns off FileStream buffering, so each reply reaches the
            /// pseudo-terminal at once.
            /// </summary>
            readonly FileStream master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            public readonly string Port;

            // answer gives the reply to each command (its bytes up to CR); null: the scanner never answers
            public FakeScanner(Func<byte[], byte[]> answer)
            {
                // The libc calls work on the raw descriptor of the master.
                int fd = (int)master.SafeFileHandle.DangerousGetHandle();
                grantpt(fd);
                unlockpt(fd);
                Port = Marshal.PtrToStringAnsi(ptsname(fd));
                if (answer != null)
                {
                    // A background thread cannot keep the test process alive while its Read is
                    // blocked on the master.
                    new Thread(() => Play(answer)) { IsBackground = true }.Start();
                }
            }

            void Play(Func<byte[], byte[]> answer)
            {
                var command = new List<byte>();
                var buffer = new byte[255];
                try
                {
                    int n;
                    // Bytes are gathered across reads, since one command may arrive split over
                    // several.
                    while ((n = master.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            command.Add(buffer[i]);
                            // At each CR the bytes so far, the CR included, form one command and
                            // get exactly one reply.
                            if (buffer[i] == 0x0D)
                            {
                                byte[] reply = answer(command.ToArray());
                                master.Write(reply, 0, reply.Length);
                                command.Clear();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // the test closed the port or the pseudo-terminal
                }
            }

            public void Send(byte[] data)
            {
                master.Write(data, 0, data.Length);
            }

            public void Dispose()
            {
                // Closing the master makes the blocked Read in Play return or throw, which ends
                // its thread.
                master.Dispose();
            }
        }
    }
}
