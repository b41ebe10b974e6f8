/*
 * Holds the pattern the OK handler checks the serial number against: exactly six hexadecimal
 * digits, in either case.
 */
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;

namespace Quatezo.Emulator
{
    public partial class EmulationSettingsDialog : Form
    {
        static readonly System.Text.RegularExpressions.Regex _serialNumberRE = new System.Text.RegularExpressions.Regex(@"^[0-9a-fA-F]{6}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
