/*
 * Turns an SVG path string into polylines of window points for a drawing action. Parse walks the
 * string with a Scanner, keeping the pen position, the subpath start and the last curve control
 * point as shared local state. Each command appends points to the current stroke, and M stores
 * that stroke and starts a new one. Lines are split into short steps and curves are sampled, so
 * the result is dense point sequences. Limits apply to the input length and, after every command,
 * to the strokes and points produced.
 */
using System.Globalization;

namespace Zenvivia.Core.Screen;

/// <summary>Путь SVG как строковый аргумент рисунка: M, L, H, V, C, S, Q, T, Z; координаты — в точках окна сверху вниз.</summary>
internal static class StrokePath
{
    public const int MaxLength = 12_000;
    public const int MaxStrokes = 60;
    public const int MaxPoints = 3_000;
    public const double Step = 5;

    public static IReadOnlyList<IReadOnlyList<ScreenPoint>> Parse(string text)
    {
        if (ScreenText.Count(text) > MaxLength) throw new ScreenError(ScreenErrorCode.Unsupported, $"Запись рисунка слишком длинная: не больше {MaxLength} знаков. Упростите рисунок.");
        var scanner = new Scanner(text);
        var strokes = new List<IReadOnlyList<ScreenPoint>>();
        var current = new List<ScreenPoint>();
        var position = ScreenPoint.Zero;

        // Stores the current stroke only if it has points; the list object itself is kept, so a
        // fresh one must replace it.
        void Finish()
        {
            if (current.Count > 0) strokes.Add(current);
            current = [];
        }

        void LineTo(ScreenPoint end)
        {
            var span = ScreenMath.Distance(position, end);
            // One point per started 10 units, at least one: a line of length 25 gives points at
            // ratios 1/3, 2/3 and 1. The start is not re-added because it is already the stroke's
            // last point.
            var count = Math.Max(1, (int)Math.Ceiling(span / 10));
            for (var index = 1; index <= count; index++)
            {
                var ratio = (double)index / count;
                current.Add(new ScreenPoint(position.X + (end.X - position.X) * ratio, position.Y + (end.Y - position.Y) * ratio));
            }
            position = end;
        }

        void Cubic(ScreenPoint first, ScreenPoint second, ScreenPoint end)
        {
            var start = position;
            var span = ScreenMath.Distance(start, first) + ScreenMath.Distance(first, second) + ScreenMath.Distance(second, end);
            // One sample per 5 units of control-polygon length, clamped to 6..240: a polygon of
            // 100 gives 20 points, one of 2000 gives 240.
            var count = Math.Max(6, Math.Min(240, (int)Math.Ceiling(span / 5)));
            for (var index = 1; index <= count; index++)
            {
                var t = (double)index / count;
                var u = 1 - t;
                var x = u * u * u * start.X + 3 * u * u * t * first.X + 3 * u * t * t * second.X + t * t * t * end.X;
                var y = u * u * u * start.Y + 3 * u * u * t * first.Y + 3 * u * t * t * second.Y + t * t * t * end.Y;
                current.Add(new ScreenPoint(x, y));
            }
            position = end;
        }

        // Mirrors the previous control through the pen position; with none, the control equals the
        // pen position.
        ScreenPoint Reflected(ScreenPoint? control) => control is { } value ? new ScreenPoint(2 * position.X - value.X, 2 * position.Y - value.Y) : position;

        var start = ScreenPoint.Zero;
        ScreenPoint? lastControl = null;
        char? command = null;
        while (true)
        {
            scanner.SkipSeparators();
            if (scanner.IsAtEnd) break;
            // Without a letter the previous command repeats with the next coordinates, as in SVG.
            if (scanner.Letter() is { } letter)
            {
                command = letter;
                if (letter is 'Z' or 'z')
                {
                    if (current.Count == 0) throw Malformed("Z без начатой линии");
                    // Z draws back to the subpath start but keeps the same stroke, so the closing
                    // segment belongs to it.
                    LineTo(start);
                    lastControl = null;
                    continue;
                }
            }
            else if (command is null) throw Malformed("запись должна начинаться с M");
            var currentCommand = command ?? throw Malformed("нет команды");
            var isRelative = char.IsLower(currentCommand);
            // Relative points are offset from the pen position at reading time; curve commands
            // read all their points before the pen moves, so they share one origin.
            ScreenPoint Point() { var x = scanner.Number(); var y = scanner.Number(); return isRelative ? new ScreenPoint(position.X + x, position.Y + y) : new ScreenPoint(x, y); }
            switch (char.ToUpperInvariant(currentCommand))
            {
                case 'M':
                    Finish();
                    var moveTarget = Point();
                    position = moveTarget;
                    start = moveTarget;
                    current = [moveTarget];
                    lastControl = null;
                    // Further pairs after M without a letter are lines, in the same relative or
                    // absolute form.
                    command = isRelative ? 'l' : 'L';
                    break;
                case 'L':
                    if (current.Count == 0) throw Malformed("линия без начала: сначала M");
                    LineTo(Point());
                    lastControl = null;
                    break;
                case 'H':
                {
                    if (current.Count == 0) throw Malformed("линия без начала: сначала M");
                    var x = scanner.Number();
                    LineTo(new ScreenPoint(isRelative ? position.X + x : x, position.Y));
                    lastControl = null;
                    break;
                }
                case 'V':
                {
                    if (current.Count == 0) throw Malformed("линия без начала: сначала M");
                    var y = scanner.Number();
                    LineTo(new ScreenPoint(position.X, isRelative ? position.Y + y : y));
                    lastControl = null;
                    break;
                }
                case 'C':
                {
                    if (current.Count == 0) throw Malformed("кривая без начала: сначала M");
                    var first = Point();
                    var second = Point();
                    var end = Point();
                    Cubic(first, second, end);
                    lastControl = second;
                    break;
                }
                case 'S':
                {
                    if (current.Count == 0) throw Malformed("кривая без начала: сначала M");
                    var first = Reflected(lastControl);
                    var second = Point();
                    var end = Point();
                    Cubic(first, second, end);
                    lastControl = second;
                    break;
                }
                case 'Q':
                case 'T':
                {
                    if (current.Count == 0) throw Malformed("кривая без начала: сначала M");
                    var control = char.ToUpperInvariant(currentCommand) == 'Q' ? Point() : Reflected(lastControl);
                    var end = Point();
                    var from = position;
                    // The quadratic becomes an equal cubic whose controls lie 2/3 of the way from
                    // each end toward the quadratic control: from (0,0) via (30,0) to (30,30)
                    // gives (20,0) and (30,10).
                    Cubic(new ScreenPoint(from.X + (control.X - from.X) * 2 / 3, from.Y + (control.Y - from.Y) * 2 / 3), new ScreenPoint(end.X + (control.X - end.X) * 2 / 3, end.Y + (control.Y - end.Y) * 2 / 3), end);
                    lastControl = control;
                    break;
                }
                case 'A':
                    throw new ScreenError(ScreenErrorCode.Unsupported, "Дуги (A) в записи рисунка не поддерживаются: опишите их кривыми C или Q.");
                default:
                    throw Malformed($"неизвестная команда «{currentCommand}»");
            }
            // Only stored strokes are counted, so the check fires when the M starting stroke 61
            // stores stroke 60; the point limit also includes the stroke in progress.
            if (strokes.Count >= MaxStrokes) throw new ScreenError(ScreenErrorCode.Unsupported, $"В рисунке слишком много отдельных линий: не больше {MaxStrokes}.");
            if (strokes.Sum(stroke => stroke.Count) + current.Count > MaxPoints) throw new ScreenError(ScreenErrorCode.Unsupported, "Рисунок слишком длинный для одного действия. Разбейте его на две команды draw.");
        }
        Finish();
        if (strokes.Count == 0) throw Malformed("в записи нет ни одной линии");
        return strokes;
    }

    private static ScreenError Malformed(string what) => new(ScreenErrorCode.Unsupported, "Запись рисунка не разобрана: " + what + ". Нужен путь SVG: M x y L x y C x1 y1 x2 y2 x y Q x1 y1 x y Z, координаты — в точках от левого верхнего угла окна.");

    private sealed class Scanner(string text)
    {
        private int index;

        public bool IsAtEnd => index >= text.Length;

        public void SkipSeparators() { while (index < text.Length && (char.IsWhiteSpace(text[index]) || text[index] == ',')) index++; }

        public char? Letter()
        {
            // E and e never become commands, so they reach Number and are reported as a bad
            // number.
            if (index >= text.Length || !char.IsAsciiLetter(text[index]) || text[index] is 'E' or 'e') return null;
            index++;
            return text[index - 1];
        }

        public double Number()
        {
            SkipSeparators();
            var start = index;
            // A sign is taken only first and a second dot ends the number, so 10-5 reads as 10 and
            // -5, and 1.5.5 as 1.5 and .5.
            if (index < text.Length && (text[index] is '+' or '-')) index++;
            var dot = false;
            while (index < text.Length)
            {
                var character = text[index];
                if (char.IsAsciiDigit(character)) index++;
                else if (character == '.' && !dot) { dot = true; index++; }
                else break;
            }
            var raw = text[start..index];
            // Rejects a lone sign or dot and any magnitude of 100000 or more; the error quotes up
            // to 12 characters from the number's start.
            if (!raw.Any(char.IsAsciiDigit) || !double.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                || !double.IsFinite(value) || Math.Abs(value) >= 100_000) throw Malformed("на месте числа стоит «" + text[start..Math.Min(text.Length, start + 12)] + "»");
            return value;
        }
    }
}
