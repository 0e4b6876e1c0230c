using System.Windows.Forms;
using Xunit;

namespace dnschooser_winclient.Tests
{
    public class WindowTests : ClientTest
    {
        [Fact]
        public void StartOpensTheWindowWithItsModeAndVersion()
        {
            ApplicationForm form = OpenForm();

            Assert.Equal("DNSChooser客户端[" + (Program.IsInAdminMode ? "管理" : "查看") + "模式]", form.Text);
            Assert.StartsWith("DNSChooser v1.0.0 Windows客户端", Find<RichTextBox>(form, "aboutText").Text);
        }
    }
}
