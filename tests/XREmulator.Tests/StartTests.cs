using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Quatezo.Emulator.Tests
{
    [Collection("Emulator")]
    public class StartTests
    {
        readonly Emulator _emulator;

        public StartTests(Emulator emulator)
        {
            _emulator = emulator;
        }

        [Fact]
        public void StartOpensTheWindowAndServesIndexOnTheSavedPorts()
        {
            Assert.Equal("QuatezoXR Emulator - " + Flavor.PrettyName + " Edition", _emulator.Ui(() => _emulator.Form.Text));
            Assert.Contains("<h1>" + Flavor.PrettyName + "</h1>", _emulator.GetString("/"));
        }
    }
}
