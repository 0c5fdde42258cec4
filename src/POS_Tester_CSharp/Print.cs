/*
 * Prints one test receipt on the default printer. The constructor keeps the text, print() sets
 * narrow margins and prints synchronously, and Print_page draws a logo, a title, and the text
 * between two rule lines.
 */
using System.Drawing;
using System.Drawing.Printing;

namespace POS_Tester
{
    class Class_Print
    {
        string strtext;
        /// <summary>
        /// Left x offset for every body line.
        /// </summary>
        const float x_startindex_text = 13;

        public Class_Print(string text)
        {
            strtext = text;
        }
        public void print()
        {
            PrintDocument PD = new PrintDocument();
            PD.PrintController = new StandardPrintController();
            // Margins are in hundredths of an inch: 0.01 inch at the sides, none at the top and
            // 0.05 inch at the bottom.
            PD.DefaultPageSettings.Margins.Left = 1;
            PD.DefaultPageSettings.Margins.Right = 1;
            PD.DefaultPageSettings.Margins.Top = 0;
            PD.DefaultPageSettings.Margins.Bottom = 5;
            PD.PrintPage += new PrintPageEventHandler(Print_page);
            PD.Print();
        }
        /// <summary>
        /// Draws a single page, since HasMorePages stays false. Each row advances YPosition by 15:
        /// the first rule is at 125, the text row at 140 with its label at x 13 and the value at
        /// 13+103 = 116, and the closing rule at 155. The logo sits at (75,25) sized 104×50, and
        /// the title box is at (70,80).
        /// </summary>
        private void Print_page(object sender, PrintPageEventArgs e)
        {
            float YPosition = 125;
            float x_index_line = 103f;

            Font normalFont = new Font("Newsgoth BT", 7, FontStyle.Regular);
            Font boldFont = new Font("Newsgoth BT", 7, FontStyle.Bold);
            Font MidBoldFont = new Font("Newsgoth BT", 10, FontStyle.Bold);

            StringFormat drawFormat = new StringFormat();
            SolidBrush blackBrush = new SolidBrush(Color.Black);

            e.Graphics.DrawImage(Properties.Resources.icon_newlogokaibw3, 75, 25, 104, 50);

            RectangleF rectangle1 = new RectangleF(70, 80, 250, 25);
            e.Graphics.DrawString("LRT GALVONIX", MidBoldFont, blackBrush, rectangle1, drawFormat);

            e.Graphics.DrawString("=====================================", boldFont,
                        Brushes.Black, x_startindex_text, YPosition, StringFormat.GenericTypographic);
            YPosition += 15;

            e.Graphics.DrawString("TEST PRINT", normalFont, Brushes.Black,
                            x_startindex_text, YPosition, StringFormat.GenericTypographic);
            e.Graphics.DrawString(": " + strtext, normalFont, Brushes.Black,
                            x_startindex_text + x_index_line, YPosition, StringFormat.GenericTypographic);
            YPosition += 15;
            e.Graphics.DrawString("=====================================", boldFont,
                       Brushes.Black, x_startindex_text, YPosition, StringFormat.GenericTypographic);
            YPosition += 15;
        }
    }
}
