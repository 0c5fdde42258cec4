/*
 * Test window for point-of-sale hardware: each button handler drives one device (card reader,
 * serial QR scanner, customer display, printer), logs the outcome to rtb_log and colours a status
 * label. Scanned text travels from the QRReceived event of QRS into str_QRBufferedData. A
 * DispatcherTimer then keeps launching BW_ReadScanner, which moves any buffered text into QRCode
 * and the log and empties the buffer. The display object lives in the static DisplayPOS field, so
 * it must be opened before lines are sent.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using POS_Tester;
using LRT_SUMSEL_LIB_DEV;
using System.ComponentModel;
using System.Management;


namespace POS_Tester
{
    public partial class MainWindow : Window
    {
        private string str_QRScannerException;

        #region "READER CARD"
        /// <summary>
        /// The constructor replaces this instance with one built with true.
        /// </summary>
        private NIRLK003.NIKenetics readerPOS = new NIRLK003.NIKenetics(false);
        #endregion

        #region "QR"
        /// <summary>
        /// Shared between threads: QRS_QRReceived writes it, and BW_ReadScanner_DoWork reads and
        /// empties it; empty means no scan is waiting.
        /// </summary>
        string str_QRBufferedData = string.Empty;
        string str_QRData = string.Empty;
        string QRCode;
        bool isGetQRCode = false;
        QRScanner QRS = new QRScanner();
        /// <summary>
        /// Set only from the result of QRS.Connect; once it is true, connect_scanner does nothing.
        /// </summary>
        bool isQRConnected = false;
        #endregion

        #region "THREADING"
        BackgroundWorker BW_ReadScanner = new BackgroundWorker();
        /// <summary>
        /// Its Tick runs on the UI thread and starts BW_ReadScanner only when the worker is idle,
        /// so at most one DoWork runs at a time.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer ReadQR = new System.Windows.Threading.DispatcherTimer();
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            readerPOS = new NIRLK003.NIKenetics(true);
            this.BW_ReadScanner.DoWork += new DoWorkEventHandler(BW_ReadScanner_DoWork);
            ReadQR.Tick += new EventHandler(ReadQR_Tick);
            this.QRS.QRReceived += new EventHandler(QRS_QRReceived);
        }

        #region "READER"
        /// <summary>
        /// Toggles the reader. When disconnected, it sets the port from ReaderPort and calls
        /// InitReader, treating 0 as success; when connected, it closes the reader. A failed
        /// connect leaves the button text unchanged.
        /// </summary>
        private void connectreader()
        {
            if (readerPOS.IsConnected == false)
            {
                readerPOS.SetPortReader(ReaderPort.Text);
                int nResult = -1;

                // nResult keeps the return code for the failure log, so a return of 5 logs
                // "Connect Reader Failed 5".
                if ((nResult = readerPOS.InitReader()) == 0)
                {
                    rtb_log.AppendText("Reader : Reader Connected" + Environment.NewLine);
                    btnReader.Content = "Disconnect";
                    ReaderStatus.Content = "Connected";
                    ReaderStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                }
                else
                {
                    rtb_log.AppendText("Reader : Connect Reader Failed " + nResult + Environment.NewLine);
                    ReaderStatus.Content = "Disconnected";
                    ReaderStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                }
            }
            else
            {
                readerPOS.CloseReader();
                ReaderStatus.Content = "Disconnected";
                ReaderStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                btnReader.Content = "Connect";
            }
        }
        /// <summary>
        /// Polls once: only a FindAllCard return of 1 shows the UID it filled in, any other code
        /// clears txb_UID, and both branches log the code.
        /// </summary>
        private void findcard()
        {
            int Ret = 0;
            string strUID = "";
            int nRet = readerPOS.FindAllCard(ref Ret, ref strUID);

            if (nRet == 1)
            {
                rtb_log.AppendText("Reader :Read Card " + nRet + " UID : " + strUID + Environment.NewLine);
                txb_UID.Text = strUID;
            }
            else
            {
                rtb_log.AppendText("Reader :Read Card " + nRet + " UID : " + strUID + Environment.NewLine);
                txb_UID.Text = "";
            }
        }

        private void btn_readCard(object sender, RoutedEventArgs e)
        {
            findcard();
        }

        private void btnConnectReader_click(object sender, RoutedEventArgs e)
        {
            connectreader();
        }
        #endregion

        #region "Scanner"
        private void btn_ConnectScanner(object sender, RoutedEventArgs e)
        {
            connect_scanner();
        }

        /// <summary>
        /// Setting QRS.Port closes a port that is open under another name; Connect then makes up to
        /// three attempts.
        /// </summary>
        private void connect_scanner()
        {
            if (!this.isQRConnected)
            {
                QRS.Port = ScannerPort.Text;
                isQRConnected = QRS.Connect();
                status_scanner(isQRConnected);
            }
        }
        private void status_scanner(bool status)
        {
            if (status == true)
            {
                rtb_log.AppendText("Scanner : Scanner Connected" + Environment.NewLine);
                ScannerStatus.Content = "Connected";
                ScannerStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            else
            {
                rtb_log.AppendText("Scanner : Connect Scanner Failed" + Environment.NewLine);
                ScannerStatus.Content = "Disconnected";
                ScannerStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }
        /// <summary>
        /// QRScanner raises this through delegate BeginInvoke, because the handler's target is this
        /// window rather than an Application. It therefore runs off the UI thread and has to go
        /// through Dispatcher.Invoke to update the text box.
        /// </summary>
        private void QRS_QRReceived(object sender, System.EventArgs e)
        {
            str_QRBufferedData = QRS.getIncomingText();
            this.Dispatcher.Invoke(() =>
            {
                txb_readQR.Text = str_QRBufferedData;
            });
        }


        private void btnReadQR(object sender, RoutedEventArgs e)
        {
            ReadQR.Start();
        }
        private void ReadQR_Tick(object sender, System.EventArgs e)
        {
            if (!BW_ReadScanner.IsBusy)
            {
                BW_ReadScanner.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread. With the scanner connected and a scan buffered, it clears
        /// the scanner's IncomingText, then Dispatcher.Invoke waits while the UI thread copies the
        /// buffer into QRCode, the text box and the log. The buffer is emptied on every pass, so a
        /// scan is logged only on the tick that first sees it.
        /// </summary>
        private void BW_ReadScanner_DoWork(object sender, DoWorkEventArgs e)
        {
            if (isQRConnected == true)
            {
                if (str_QRBufferedData != "" && str_QRBufferedData != string.Empty)
                {
                    QRS.ClearQR();

                    isGetQRCode = true;
                    this.Dispatcher.Invoke(() =>
                    {
                        QRCode = str_QRBufferedData;
                        txb_readQR.Text = QRCode;
                        rtb_log.AppendText("Scanner : Read QR" + Environment.NewLine);
                        rtb_log.AppendText(QRCode + Environment.NewLine);
                    });
                }
                str_QRBufferedData = string.Empty;
            }
        }
        #endregion

        #region "Display"
        /// <summary>
        /// A new display object replaces the static one on every click before its port is opened,
        /// so the field is non-null even after a failed open; on success a fixed two-line greeting
        /// is written through Line12.
        /// </summary>
        private void OpenPortDisplay(object sender, System.Windows.RoutedEventArgs e)
        {
            // Open COM Port
            DisplayPOS.classDisplayPOS = new ClassDisplayPOS();
            if (DisplayPOS.classDisplayPOS.OpenCOMPort(PortDisplay.Text) == false)
            {
                rtb_log.AppendText("Display POS : Failed Connect to Customer Display" + Environment.NewLine);
                DisplayStatus.Content = "Closed";
                DisplayStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else
            {
                rtb_log.AppendText("Display POS : Cutomer Display Connected" + Environment.NewLine);
                DisplayStatus.Content = "Open";
                DisplayStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                DisplayPOS.classDisplayPOS.Line12(false, false, "SELAMAT DATANG DI", "LRT GALVONIX");
            }
        }
        /// <summary>
        /// The null check catches only clicks made before any open attempt.
        /// </summary>
        private void addDisplayText(object sender, RoutedEventArgs e)
        {
            if (DisplayPOS.classDisplayPOS == null)
            {
                rtb_log.AppendText("Display POS : Customer Display Not Open" + Environment.NewLine);
                return;
            }
            this.Dispatcher.Invoke(() =>
            {
                DisplayPOS.classDisplayPOS.Line12(false, false, line1.Text, line2.Text);
                rtb_log.AppendText("Dipslay : " + line1.Text + " " + line2.Text + Environment.NewLine);
            });
        }
        #endregion


        #region "Printer"

        /// <summary>
        /// Queries WMI Win32_Printer for one exact DeviceID and looks only at the first match. It
        /// returns true when that match's WorkOffline value reads false, and false when nothing
        /// matches or the query throws.
        /// </summary>
        public Boolean Printer()
        {
            try
            {
                ManagementScope objManagementScope = new ManagementScope(@"\root\cimv2");
                objManagementScope.Connect();
                ManagementObjectSearcher objManagementObjectSearcher =
                new ManagementObjectSearcher("Select * from Win32_Printer where DeviceID='BIXOLON SRP-330II'");
                String strPrinterName = "";
                foreach (ManagementObject obj in objManagementObjectSearcher.Get())
                {
                    strPrinterName = obj["Name"].ToString().ToLower();
                    // WorkOffline is a boolean whose ToString gives True or False, hence the
                    // lower-casing before the comparison.
                    if (obj["WorkOffline"].ToString().ToLower().Equals("false"))
                    {
                        return true;
                    }
                    break;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only reports status; printing does not depend on this check.
        /// </summary>
        private void connectprinter(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Printer() == true)
            {
                rtb_log.AppendText("Printer : Printer Connected"+ Environment.NewLine);
                printerstatus.Content = "Connected";
                printerstatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            else
            {
                rtb_log.AppendText("Printer : Connect Printer Failed" + Environment.NewLine);
                printerstatus.Content = "Disconnected";
                printerstatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }

        private void prosesprint()
        {
            string text = PrintText.Text;
            Class_Print print = new Class_Print(text);
            print.print();
        }

        /// <summary>
        /// Printing runs synchronously, so the log lines appear after the page is sent, and an
        /// exception while printing skips them.
        /// </summary>
        private void btnPrint(object sender, RoutedEventArgs e)
        {
            prosesprint();
            rtb_log.AppendText("Printer : Print Page " + Environment.NewLine);
            rtb_log.AppendText(" Text : " + PrintText.Text + Environment.NewLine);
        }
        #endregion
    }
}
