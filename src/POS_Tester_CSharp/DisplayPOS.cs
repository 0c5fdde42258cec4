/*
 * Static holder for the display object that MainWindow opens and writes to.
 */
using LRT_SUMSEL_LIB_DEV;

namespace POS_Tester
{
    public class DisplayPOS
    {
        public static ClassDisplayPOS classDisplayPOS;
    }
}
