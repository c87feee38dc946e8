/*
 * Shows the supplied text in a read-only, non-wrapping monospace box that fills a resizable
 * window, and UpdateText can replace the text while it is open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AirClip.Tray;

internal sealed class RunningConfigDialog : Form
{
    private readonly TextBox _textBox = new();

    public RunningConfigDialog(string text)
    {
        Text = "AirClip Running Config";
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = true;
        MaximizeBox = true;
        ShowInTaskbar = true;
        ClientSize = new Size(640, 520);

        _textBox.Multiline = true;
        _textBox.ReadOnly = true;
        _textBox.ScrollBars = ScrollBars.Both;
        _textBox.WordWrap = false;
        _textBox.Font = new Font(FontFamily.GenericMonospace, 9);
        _textBox.Dock = DockStyle.Fill;
        _textBox.Text = text;

        Controls.Add(_textBox);
    }

    public void UpdateText(string text)
    {
        _textBox.Text = text;
        // Clears any selection left over from the previous text and puts the caret at the start.
        _textBox.SelectionStart = 0;
        _textBox.SelectionLength = 0;
    }
}
