/*
 * Checks that ReportLackOfQueryTitles answers the action of whichever button is pressed on the
 * form it shows, and that closing the form without a button press answers Cancel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MascotErrorTolerantSearchMsmsReader;
using Xunit;

namespace Tests
{
    public class ReportFormTests
    {
        /// <summary>
        /// Presses the button with the given text on the form, or closes the form when there is none.
        /// </summary>
        internal static void Press(Form form, string button)
        {
            // SingleOrDefault throws if two buttons share the text; a null text matches no button,
            // so the form is closed instead.
            var pressed = Descendants(form).OfType<Button>().SingleOrDefault(b => b.Text == button);
            if (pressed == null)
            {
                form.Close();
            }
            else
            {
                pressed.PerformClick();
            }
        }

        internal static IEnumerable<Control> Descendants(Control control)
        {
            // Recursion yields each control before its own children, so buttons nested inside
            // panels or other containers are found too.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Theory]
        [InlineData("Continue anyway", ContinuationAction.ContinueAnyway)]
        [InlineData("Choose other files", ContinuationAction.ChooseOtherFiles)]
        [InlineData("Cancel", ContinuationAction.Cancel)]
        [InlineData(null, ContinuationAction.Cancel)]
        public void AnswersTheActionOfTheButtonPressed(string button, ContinuationAction expected)
        {
            using (var form = new ReportSomeMissingQueryTitlesForm(new List<string> { "a.xml" }))
            {
                // Pressing waits for Shown, so it happens only once ReportLackOfQueryTitles has
                // displayed the form.
                form.Shown += (sender, e) => Press(form, button);

                Assert.Equal(expected, form.ReportLackOfQueryTitles());
            }
        }
    }
}
