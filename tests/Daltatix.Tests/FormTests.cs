using System.Windows.Forms;
using Daltatix.Crypto;
using Xunit;

namespace Daltatix.Tests
{
    public class FormTests
    {
        [Fact]
        public void PinOfEightCharactersIsTakenAndClosesTheDialog()
        {
            using (Form1 form = new Form1())
            {
                form.Show();
                TextBox pin = (TextBox)form.Controls["txtPin"];
                Assert.True(pin.UseSystemPasswordChar);
                // The surrounding spaces are trimmed, leaving eight characters.
                pin.Text = "  12345678 ";

                ((Button)form.Controls["btInputPIN"]).PerformClick();
                // Lets the click's hiding of the form run before the checks.
                Application.DoEvents();

                Assert.Equal("12345678", form.pinCode);
                Assert.False(form.Visible);
                Assert.NotNull(form.Icon);
            }
        }
    }
}
