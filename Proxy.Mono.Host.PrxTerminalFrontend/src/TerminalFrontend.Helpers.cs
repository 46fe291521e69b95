using System.Text;
using System.Text.RegularExpressions;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// The lines entered so far, walked from the newest back with Older and forth with Newer.
    /// </summary>
    class LineHistory
    {
        private List<string> Lines = new List<string>();
        private int Position = 0;

        public void Add(string line)
        {
            Lines.Add(line);
            Position = Lines.Count;
        }

        /// <summary>
        /// The line before the one shown, or null at the oldest.
        /// </summary>
        public string? Older()
        {
            if (Position == 0)
                return null;
            return Lines[--Position];
        }

        /// <summary>
        /// The line after the one shown; past the newest an empty line, and then null.
        /// </summary>
        public string? Newer()
        {
            if (Position >= Lines.Count)
                return null;
            Position++;
            return Position < Lines.Count ? Lines[Position] : "";
        }
    }

    /// <summary>
    /// Text wrapped at a width, whole words to a line, inside a left margin; lines end with "\r\n".
    /// </summary>
    class PrettyPrinter
    {
        private int Width;
        private int Margin = 0;
        private StringBuilder Text = new StringBuilder();

        public PrettyPrinter(int width)
        {
            Width = width;
        }

        public void AppendMargin(int size)
        {
            Margin += size;
        }

        public void RemoveMargin(int size)
        {
            Margin -= size;
        }

        public void AppendEmptyLine()
        {
            Text.Append("\r\n");
        }

        public void AppendLine(string text)
        {
            var line = new StringBuilder().Append(' ', Margin);
            int length = Margin;
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Formatting sequences take no room on the screen.
                int wordLength = Regex.Replace(word, @"\x1B\[[0-9;]*m", "").Length;
                if (length > Margin && length + 1 + wordLength > Width)
                {
                    Text.Append(line).Append("\r\n");
                    line.Clear().Append(' ', Margin);
                    length = Margin;
                }
                if (length > Margin)
                {
                    line.Append(' ');
                    length++;
                }
                line.Append(word);
                length += wordLength;
            }
            Text.Append(line).Append("\r\n");
        }

        public override string ToString()
        {
            return Text.ToString();
        }
    }

    /// <summary>
    /// Reads one line from the terminal until Enter. What is typed is echoed (nothing for a
    /// password) and edited in place with Backspace, Delete, Left, Right, Home, End, Ctrl+Left and
    /// Ctrl+Right by word; Up and Down bring back the history's lines. Any other escape sequence,
    /// such as a cursor-position report, is consumed.
    /// </summary>
    class LineEditor
    {
        private ITerminalServices Terminal;
        private bool IsPassword;
        private LineHistory? History;
        private string Line = "";
        private int Cursor = 0;

        public LineEditor(ITerminalServices terminal, bool isPassword, LineHistory? history)
        {
            Terminal = terminal;
            IsPassword = isPassword;
            History = history;
        }

        public async Task<string> GetLine()
        {
            string sequence = "";
            while (true)
            {
                char c = await Terminal.GetChar();
                if (sequence.Length > 0 || c == VT100.ESC_CHR)
                {
                    sequence += c;
                    var (result, command) = CsiParser.Parse(sequence);
                    if (result == CsiResult.Incomplete)
                        continue;
                    sequence = "";
                    if (result == CsiResult.Success)
                        await ExecuteKey(command);
                }
                else if (c == '\r')
                {
                    await Terminal.WriteOutput("\r\n");
                    return Line;
                }
                else if (c == '\b' || c == (char)0x7F)
                {
                    if (Cursor > 0)
                        await Update(Line.Remove(Cursor - 1, 1), Cursor - 1);
                }
                else if (!char.IsControl(c))
                {
                    await Update(Line.Insert(Cursor, c.ToString()), Cursor + 1);
                }
            }
        }

        private async Task ExecuteKey(CsiCommand key)
        {
            if (CsiCommand.CursorLeftPattern.Matches(key))
                await MoveTo(Math.Max(Cursor - 1, 0));
            else if (CsiCommand.CursorRightPattern.Matches(key))
                await MoveTo(Math.Min(Cursor + 1, Line.Length));
            else if (CsiCommand.CursorHomePattern.Matches(key))
                await MoveTo(0);
            else if (CsiCommand.CursorEndPattern.Matches(key))
                await MoveTo(Line.Length);
            else if (CsiCommand.CtrlLeftPattern.Matches(key))
                await MoveTo(WordStart(Cursor));
            else if (CsiCommand.CtrlRightPattern.Matches(key))
                await MoveTo(WordEnd(Cursor));
            else if (CsiCommand.CursorDelPattern.Matches(key) && Cursor < Line.Length)
                await Update(Line.Remove(Cursor, 1), Cursor);
            else if (History != null && CsiCommand.CursorUpPattern.Matches(key))
                await Recall(History.Older());
            else if (History != null && CsiCommand.CursorDownPattern.Matches(key))
                await Recall(History.Newer());
        }

        private async Task Recall(string? line)
        {
            if (line != null)
                await Update(line, line.Length);
        }

        private int WordStart(int position)
        {
            while (position > 0 && Line[position - 1] == ' ')
                position--;
            while (position > 0 && Line[position - 1] != ' ')
                position--;
            return position;
        }

        private int WordEnd(int position)
        {
            while (position < Line.Length && Line[position] == ' ')
                position++;
            while (position < Line.Length && Line[position] != ' ')
                position++;
            return position;
        }

        /// <summary>
        /// Redraws the line from its first changed character, blanks what is left of a longer old
        /// line, and puts the cursor at the given position.
        /// </summary>
        private async Task Update(string line, int cursor)
        {
            int from = 0;
            while (from < Line.Length && from < line.Length && Line[from] == line[from])
                from++;
            await MoveTo(from);
            string tail = line.Substring(from) + new string(' ', Math.Max(Line.Length - line.Length, 0));
            await Write(tail);
            Cursor = from + tail.Length;
            Line = line;
            await MoveTo(cursor);
        }

        private async Task MoveTo(int position)
        {
            if (position < Cursor)
                await Write(string.Concat(Enumerable.Repeat(VT100.CURSOR_BACKWARD, Cursor - position)));
            else if (position > Cursor)
                await Write(string.Concat(Enumerable.Repeat(VT100.CURSOR_FORWARD, position - Cursor)));
            Cursor = position;
        }

        private async Task Write(string text)
        {
            if (!IsPassword && text.Length > 0)
                await Terminal.WriteOutput(text);
        }
    }
}
