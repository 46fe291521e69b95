/*
 * Holds the VT100 escape strings used for output and parses incoming CSI escape sequences into a
 * structured form. Entity is one typed piece of a sequence, a number or a symbol, and CsiCommand
 * holds the parameters, intermediate bytes and final byte. CsiParser is fed the sequence so far
 * after each received character and reports Incomplete until a final byte arrives, then either
 * Invalid or a CsiCommand. Static pattern commands, whose numbers can be wildcards, are compared
 * to parsed commands with Matches to classify keys such as arrows, Home, End and Delete.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    class VT100
    {
        public const char ESC_CHR = (char)0x1B;
        public const string ESC_STR = "\x1B";

        /// <summary>
        /// Every CSI sequence starts with these two characters; the constants below extend it.
        /// </summary>
        public const string CSI_PREFIX = "\x1B[";
        // Clear entire screen = ESC [ n J, n=2
        public const string CLEAR_SCREEN = "\x1B[2J";
        // Clears entire current line - no need to move cursor afterwards - cursor position is unchanged and no newline is printed.
        public const string CLEAR_LINE = "\x1B[2K";
        public const string CURSOR_UP = "\x1B[1A";
        public const string CURSOR_DOWN = "\x1B[1B";
        public const string CURSOR_FORWARD = "\x1B[1C";
        public const string CURSOR_BACKWARD = "\x1B[1D";
        public const string CURSOR_SAVE = "\x1B[s";
        public const string CURSOR_RESTORE = "\x1B[u";
        // ?25l hides text cursor = ESC [ ? 25 l.
        public const string CURSOR_HIDE = "\x1B[?25l";
        // ? 25 h shows text cursor = ESC [ ? 25 h.
        public const string CURSOR_SHOW = "\x1B[?25h";
        // Moves the cursor to the home position.
        public const string CURSOR_HOME = "\x1B[H";
        /// <summary>
        /// ESC c without '[' is the full terminal reset, not a CSI sequence.
        /// </summary>
        public const string RESET = "\u001Bc";
        public const string BOLD_ON = "\x1B[1m"; 
        public const string FORMATTING_OFF = "\x1B[0m"; // = ESC [ n m, n=0
        /// <summary>
        /// Asks the terminal to report the cursor as ESC [ row ; col R, the shape CursorPosPattern
        /// matches.
        /// </summary>
        public const string DEVICE_STATUS_REPORT = "\x1B[6n";
        public const string CURSOR_BLINKING_BAR = "\x1B[5 q"; // Sets the cursor to blink as a bar

        /// <summary>
        /// Rows and columns are 1-based in VT100, so CURSOR_POS(1, 1) is "\x1B[1;1H".
        /// </summary>
        public static string CURSOR_POS(int row, int col) => $"\x1B[{row};{col}H";
        public static string CURSOR_POS((int row, int col) pos) => $"\x1B[{pos.row};{pos.col}H";
    }
    enum EntityType
    {
        Number,
        Symbol
    }
    enum CsiResult
    {
        Success,
        Incomplete,
        Invalid
    }
    /// <summary>
    /// Value holds a boxed int for Number, a boxed char for Symbol, or null for a wildcard number.
    /// </summary>
    class Entity
    {
        public Entity(EntityType type)
        {
            Type = type;
            Value = null!;
        }
        public Entity(EntityType type, object value)
        {
            Type = type;
            Value = value;
        }
        public EntityType Type { get; set; }
        public object Value { get; set; }

        public static Entity NewNum(int value) => new Entity(EntityType.Number, value);
        public static Entity NewSymbol(char value) => new Entity(EntityType.Symbol, value);

        /// <summary>
        /// One shared null-valued number; Matches treats it as matching any number.
        /// </summary>
        public static readonly Entity EmptyNumEntity = new Entity(EntityType.Number, null!);

        /// <summary>
        /// Types must agree; symbols compare their chars, numbers match when either side is null or
        /// both are equal, e.g. EmptyNumEntity matches 7 but NewNum(0) does not.
        /// </summary>
        public bool Matches(Entity other)
        {
            if (Type != other.Type)
                return false;

            if (Type == EntityType.Symbol)
                return ((char)Value) == ((char)other.Value);
            else // EntityType.Number
                return Value == null || other.Value == null || ((int)Value) == ((int)other.Value);
        }

        /// <summary>
        /// A wildcard number prints as nothing.
        /// </summary>
        public override string ToString()
        {
            if (Value == null)
                return "";

            if (Type == EntityType.Symbol)
                return ((char)Value).ToString();

            return Value.ToString();
        }
    }
    class CsiCommand
    {
        public Entity Command { get; set; } = null!;
        public List<Entity> Parameters { get; set; } = new List<Entity>();
        public List<Entity> IntermediateBytes { get; set; } = new List<Entity>();

        /// <summary>
        /// An index past the end throws; a Symbol parameter fails the unboxing cast.
        /// </summary>
        public int GetParamNum(int index)
        {
            if (index >= Parameters.Count)
                throw new IndexOutOfRangeException();

            return ((int) Parameters[index].Value);
        }
        public char GetParamSymbol(int index)
        {
            if (index >= Parameters.Count)
                throw new IndexOutOfRangeException();

            return ((char)Parameters[index].Value);
        }

        /// <summary>
        /// R with two wildcards matches any cursor position report.
        /// </summary>
        public static CsiCommand CursorPosPattern = CsiCommand.Construct('R', Entity.EmptyNumEntity, Entity.EmptyNumEntity);
        /// <summary>
        /// A wildcard count lets both ESC [ D (parsed as [0]) and ESC [ 5 D match.
        /// </summary>
        public static CsiCommand CursorLeftPattern = CsiCommand.Construct('D', Entity.EmptyNumEntity);
        public static CsiCommand CursorRightPattern = CsiCommand.Construct('C', Entity.EmptyNumEntity);
        /// <summary>
        /// The Delete key's ESC [ 3 ~.
        /// </summary>
        public static CsiCommand CursorDelPattern = CsiCommand.Construct((char)0x7E, Entity.NewNum(3)); // '~' = 0x7E
        /// <summary>
        /// Requires 0, which the parser yields for a sequence with no parameter digits, e.g. ESC [
        /// H.
        /// </summary>
        public static CsiCommand CursorHomePattern = CsiCommand.Construct('H', Entity.NewNum(0));
        public static CsiCommand CursorEndPattern = CsiCommand.Construct('F', Entity.NewNum(0));
        /// <summary>
        /// Ctrl+Left sends ESC [ 1 ; 5 D, parsed as [1, 5]; the extra parameter keeps it from
        /// matching CursorLeftPattern.
        /// </summary>
        public static CsiCommand CtrlLeftPattern = CsiCommand.Construct('D', Entity.NewNum(1), Entity.NewNum(5));
        public static CsiCommand CtrlRightPattern = CsiCommand.Construct('C', Entity.NewNum(1), Entity.NewNum(5));

        public static CsiCommand CursorUpPattern = CsiCommand.Construct('A', Entity.NewNum(0));

        public static CsiCommand CursorDownPattern = CsiCommand.Construct('B', Entity.NewNum(0));

        public static CsiCommand ClearWholeLine = CsiCommand.Construct('K', Entity.NewNum(2));

        /// <summary>
        /// Overloads for zero to three parameters; the final byte is always a Symbol.
        /// </summary>
        public static CsiCommand Construct(char cmd) => new CsiCommand { Command = new Entity(EntityType.Symbol, cmd), };
        public static CsiCommand Construct(char cmd, Entity e1) => new CsiCommand { Command = new Entity(EntityType.Symbol, cmd), Parameters = { e1, } };
        public static CsiCommand Construct(char cmd, Entity e1, Entity e2) => new CsiCommand { Command = new Entity(EntityType.Symbol, cmd), Parameters = { e1, e2, } };
        public static CsiCommand Construct(char cmd, Entity e1, Entity e2, Entity e3) => new CsiCommand { Command = new Entity(EntityType.Symbol, cmd), Parameters = { e1, e2, e3, } };

        /// <summary>
        /// A ';' goes only between two consecutive numbers, so ClearWholeLine renders "\x1B[2K" and
        /// CursorPosPattern, whose wildcards print empty, renders "\x1B[;R".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // "\x1B["

            sb.Append(VT100.CSI_PREFIX);

            bool numCategory = false;
            foreach (var segment in Parameters)
            {
                if (segment.Type == EntityType.Number && numCategory == true)
                    sb.Append(';');

                sb.Append(segment.ToString());
                numCategory = (segment.Type == EntityType.Number);
            }
            foreach (var segment in IntermediateBytes)
            {
                sb.Append(segment.ToString());
            }

            sb.Append(Command.ToString());

            return sb.ToString();
        }

        /// <summary>
        /// Position by position, with equal lengths required for both lists, so parameter order and
        /// count matter.
        /// </summary>
        public bool Matches(CsiCommand other)
        {
            // A command without a final byte never matches.
            if (Command == null || other.Command == null)
                return false;

            if (Command.Matches(other.Command) == false)
                return false;

            if (Parameters.Count != other.Parameters.Count)
                return false;

            for (int i = 0; i < Parameters.Count; ++i)
            {
                if (Parameters[i].Matches(other.Parameters[i]) == false)
                    return false;
            }

            if (IntermediateBytes.Count != other.IntermediateBytes.Count)
                return false;

            for (int i = 0; i < IntermediateBytes.Count; ++i)
            {
                if (IntermediateBytes[i].Matches(other.IntermediateBytes[i]) == false)
                    return false;
            }

            return true;
        }


    }


    static class CsiParser
    {
        /// <summary>
        /// Called on a growing string: Incomplete asks for another character, while Success and
        /// Invalid both end the sequence.
        /// </summary>
        public static (CsiResult result, CsiCommand command) Parse(string sequence)
        {
            if (string.IsNullOrEmpty(sequence))
                return (CsiResult.Incomplete, null)!;

            // Check if input is just the prefix or incomplete
            if (sequence.Length == 1)
            {
                // A lone ESC may still become a sequence.
                if (sequence[0] == VT100.ESC_CHR)
                    return (CsiResult.Incomplete, null)!;
                else
                    return (CsiResult.Invalid, null)!;
            }

            if (sequence.Length == 2)
            {
                // Anything other than '[' after ESC is Invalid, so the editor drops those two
                // characters.
                if (sequence[0] == VT100.ESC_CHR && sequence[1] == '[')
                    return (CsiResult.Incomplete, null)!;
                else
                    return (CsiResult.Invalid, null)!;
            }

            // Check if we have a command character (final byte)
            if (!IsCommandChar(sequence[sequence.Length - 1]))
                return (CsiResult.Incomplete, null)!;

            // Regular expression to parse CSI sequences
            // Format: ESC [ <parameter bytes> <intermediate bytes> <final byte>
            string pattern = @"^\x1B\[(?<params>[0-9:;<=>?]*)?(?<intermediates>[ !""#$%&'()*+,-./]*)?(?<final>[@A-Za-z\[\]\\^_`{|}~])$";

            // The order must be parameters, intermediates, final; e.g. ESC [ ! 1 A ends in a final
            // byte but is Invalid.
            Match match = Regex.Match(sequence, pattern);

            if (!match.Success)
                return (CsiResult.Invalid, null)!;

            CsiCommand command = new CsiCommand();

            // Process parameter bytes
            Group paramGroup = match.Groups["params"];
            if (paramGroup.Success)
            {
                // Digits accumulate in base 10 and each ';' closes a number, e.g. "1;5" yields [1,
                // 5].
                int currentNumber = 0;
                string paramStr = paramGroup.Value;

                for (int i = 0; i < paramStr.Length; i++)
                {
                    char c = paramStr[i];

                    if (c == ';')
                    {
                        command.Parameters.Add(new Entity(EntityType.Number, currentNumber));
                        currentNumber = 0;
                    }
                    else if (char.IsDigit(c))
                    {
                        currentNumber = currentNumber * 10 + (c - '0');
                    }
                    else
                    {
                        // Private markers become symbols, e.g. "?25" yields [Symbol ?, Number 25].
                        command.Parameters.Add(new Entity(EntityType.Symbol, c));
                    }
                }

                // The last number is kept unless it is zero after earlier parameters: "" yields
                // [0], "3" yields [3], but "1;0" yields only [1].
                if (currentNumber != 0 || command.Parameters.Count == 0)
                {
                    command.Parameters.Add(new Entity(EntityType.Number, currentNumber));
                }
            }

            // Process intermediate bytes
            Group intermediatesGroup = match.Groups["intermediates"];
            if (intermediatesGroup.Success)
            {
                string intermediateStr = intermediatesGroup.Value;
                // E.g. ESC [ 5 SPACE q gives parameters [5], intermediates [' '], final 'q'.
                for (int i = 0; i < intermediateStr.Length; i++)
                {
                    char c = intermediateStr[i];
                    command.IntermediateBytes.Add(new Entity(EntityType.Symbol, c));
                }
            }

            // Process final byte
            command.Command = new Entity(EntityType.Symbol, match.Groups["final"].Value[0]);

            return (CsiResult.Success, command);
        }

        /// <summary>
        /// Same range as the regex parameter class.
        /// </summary>
        public static bool IsParameterChar(char c) => (c >= 0x30 && c <= 0x3F);
        public static bool IsIntermediateChar(char c) => (c >= 0x20 && c <= 0x2F);
        /// <summary>
        /// Used by Parse to decide whether the sequence has ended.
        /// </summary>
        public static bool IsCommandChar(char c) => (c >= 0x40 && c <= 0x7E);

    }
}
