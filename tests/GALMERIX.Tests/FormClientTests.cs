/*
 * Checks that FormClient.CorrectBounds pulls a window lying past the right and bottom of its
 * screen's working area back inside it and cuts its height to fit.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace BrineVex.Tests
{
    public class FormClientTests
    {
        [Fact]
        public void WindowPlacedOffScreenIsPulledBackIn()
        {
            using (FormClient form = new FormClient())
            {
                Rectangle working = Screen.FromControl(form).WorkingArea;
                form.Bounds = new Rectangle(working.Right - 100, working.Bottom + 500, 300, working.Height + 50);

                form.CorrectBounds();

                // The right edge sat 200 pixels past the area, so X becomes Right - 300. Y moves
                // to the top of the area, and the height, 50 pixels too tall, is cut to the area's
                // height.
                Assert.Equal(new Rectangle(working.Right - 300, working.Y, 300, working.Height), form.Bounds);
            }
        }
    }
}
