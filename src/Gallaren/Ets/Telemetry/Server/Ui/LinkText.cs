/*
 * Applies theme colours and fonts to a LinkLabel that sizes itself to its text, and can make the
 * value substituted into a format template its one link.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    public sealed class LinkText : LinkLabel
    {
        public LinkText()
        {
            LinkColor = DarkTheme.Link;
            ActiveLinkColor = DarkTheme.LinkHover;
            VisitedLinkColor = DarkTheme.Link;
            LinkBehavior = LinkBehavior.HoverUnderline;
            ForeColor = DarkTheme.TextMuted;
            Font = DarkTheme.Small;
            AutoSize = true;
            BackColor = Color.Transparent;
        }

        // displays "{0}"-style text with the substituted value rendered as a link
        public void SetWithLink(string template, string linkText)
        {
            string text = string.Format(template, linkText);
            Text = text;
            // The value is found by searching the formatted text, so its first occurrence is
            // linked; a null, empty or unfound value leaves an empty link area.
            int start = string.IsNullOrEmpty(linkText) ? -1 : text.IndexOf(linkText, System.StringComparison.Ordinal);
            LinkArea = start < 0 ? new LinkArea(0, 0) : new LinkArea(start, linkText.Length); // reset clears earlier registrations
        }
    }
}
