// Stand-in for PowerPoint's object model: text (TextFrame, TextRange, Font, ParagraphFormat) kept per
// character, with runs, paragraphs, case changes and a plain line-layout rule for AutoSize.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>The formatting of one character (and of the end of the text).</summary>
    internal sealed class CharFormat
    {
        internal string Name = "+mn-lt";
        internal float Size = 18f;
        internal bool Bold;
        internal bool Italic;
        internal bool Underline;
        internal int Color;

        internal CharFormat Clone()
        {
            return (CharFormat)MemberwiseClone();
        }

        internal bool Same(CharFormat o)
        {
            return Name == o.Name && Size == o.Size && Bold == o.Bold && Italic == o.Italic
                && Underline == o.Underline && Color == o.Color;
        }
    }

    /// <summary>The text of one frame: characters, a format per character, the format at the end
    /// (what typing at the end or into an empty frame uses) and an alignment per paragraph.</summary>
    internal sealed class TextBody : ITextStore2
    {
        internal readonly StringBuilder Chars = new StringBuilder();
        internal readonly List<CharFormat> Formats = new List<CharFormat>();
        internal readonly List<PpParagraphAlignment> Align = new List<PpParagraphAlignment>();
        internal CharFormat EndFormat;
        internal TextFrame Frame;

        internal TextBody(CharFormat format, PpParagraphAlignment align)
        {
            EndFormat = format;
            Align.Add(align);
        }

        internal int Length { get { return Chars.Length; } }
        internal string Text { get { return Chars.ToString(); } }

        internal TextBody Clone()
        {
            var b = new TextBody(EndFormat.Clone(), PpParagraphAlignment.ppAlignLeft);
            b.Chars.Append(Chars.ToString());
            foreach (CharFormat f in Formats) b.Formats.Add(f.Clone());
            b.Align.Clear();
            b.Align.AddRange(Align);
            return b;
        }

        internal CharFormat FormatForInsert(int start, int length)
        {
            if (length > 0 && start < Formats.Count) return Formats[start];
            if (start > 0 && start <= Formats.Count && Chars[start - 1] != '\r') return Formats[start - 1];
            if (start < Formats.Count) return Formats[start];
            return EndFormat;
        }

        internal void Replace(int start, int length, string value)
        {
            value = value ?? "";
            start = Math.Max(0, Math.Min(start, Length));
            length = Math.Max(0, Math.Min(length, Length - start));
            CharFormat fmt = FormatForInsert(start, length).Clone();
            if (length > 0 && start + length == Length) EndFormat = fmt.Clone();

            int pStart = CountBreaks(0, start);
            int removed = CountBreaks(start, length);
            int added = 0;
            foreach (char c in value) if (c == '\r') added++;
            PpParagraphAlignment a = Align[Math.Min(pStart, Align.Count - 1)];
            Align.RemoveRange(pStart + 1, removed);
            for (int i = 0; i < added; i++) Align.Insert(pStart + 1, a);

            Chars.Remove(start, length);
            Chars.Insert(start, value);
            Formats.RemoveRange(start, length);
            for (int i = 0; i < value.Length; i++) Formats.Insert(start + i, fmt.Clone());
            Changed();
        }

        internal void SetChar(int index, char c)
        {
            Chars[index] = c;
        }

        internal void Apply(int start, int length, Action<CharFormat> change)
        {
            for (int i = start; i < start + length && i < Formats.Count; i++)
            {
                CharFormat f = Formats[i].Clone();
                change(f);
                Formats[i] = f;
            }
            if (start + length >= Length)
            {
                CharFormat e = EndFormat.Clone();
                change(e);
                EndFormat = e;
            }
            Changed();
        }

        /// <summary>The formats that speak for a range: its characters other than paragraph marks,
        /// or the format at its position when it holds none.</summary>
        internal List<CharFormat> FormatsOf(int start, int length)
        {
            var list = new List<CharFormat>();
            for (int i = start; i < start + length && i < Formats.Count; i++)
                if (Chars[i] != '\r') list.Add(Formats[i]);
            if (list.Count == 0) list.Add(FormatForInsert(start, 0));
            return list;
        }

        internal void Changed()
        {
            if (Frame != null) Frame.TextChanged();
        }

        private int CountBreaks(int start, int length)
        {
            int n = 0;
            for (int i = start; i < start + length && i < Chars.Length; i++) if (Chars[i] == '\r') n++;
            return n;
        }

        /// <summary>Paragraphs as [start, length], each with its closing "\r".</summary>
        internal List<int[]> ParagraphSpans()
        {
            var list = new List<int[]>();
            int s = 0;
            for (int i = 0; i < Chars.Length; i++)
            {
                if (Chars[i] != '\r') continue;
                list.Add(new[] { s, i + 1 - s });
                s = i + 1;
            }
            list.Add(new[] { s, Chars.Length - s });
            return list;
        }

        internal int ParagraphIndexAt(int pos)
        {
            return CountBreaks(0, Math.Min(pos, Length));
        }

        /// <summary>Runs as [start, length]: stretches of equal formatting inside a paragraph; a
        /// paragraph mark belongs to the run before it, and an empty paragraph holds no run.</summary>
        public List<int[]> RunSpans()
        {
            var list = new List<int[]>();
            int s = -1;
            for (int i = 0; i < Chars.Length; i++)
            {
                bool mark = Chars[i] == '\r';
                if (s >= 0 && !mark && (Chars[i - 1] == '\r' || !Formats[i].Same(Formats[s])))
                {
                    list.Add(new[] { s, i - s });
                    s = -1;
                }
                if (s < 0 && !mark) s = i;
                if (mark && s >= 0)
                {
                    list.Add(new[] { s, i + 1 - s });
                    s = -1;
                }
            }
            if (s >= 0) list.Add(new[] { s, Chars.Length - s });
            return list;
        }

        // ---- ITextStore2 (the Office text objects) ----

        public int TextLength { get { return Length; } }

        public string GetFontName(int start, int length)
        {
            List<CharFormat> f = FormatsOf(start, length);
            foreach (CharFormat x in f) if (x.Name != f[0].Name) return "";
            return f[0].Name;
        }

        public void SetFontName(int start, int length, string name)
        {
            Apply(start, length, f => f.Name = name ?? "");
        }

        public MsoVerticalAnchor Anchor
        {
            get { return Frame == null ? MsoVerticalAnchor.msoAnchorTop : Frame.VerticalAnchor; }
            set { if (Frame != null) Frame.VerticalAnchor = value; }
        }

        // ---- layout: a plain rule, enough for AutoSize and table rows ----

        internal const float LineSpacing = 1.2f;
        internal const float CharWidth = 0.5f;

        private float WidthOf(int i)
        {
            return Formats[i].Size * CharWidth;
        }

        /// <summary>The laid-out lines as [start, end) character spans.</summary>
        internal List<int[]> Lines(float avail)
        {
            var lines = new List<int[]>();
            int s = 0;
            for (int i = 0; i <= Chars.Length; i++)
            {
                bool end = i == Chars.Length;
                if (!end && Chars[i] != '\r' && Chars[i] != '\v' && Chars[i] != '\n') continue;
                Wrap(s, i, avail, lines);
                s = i + 1;
            }
            return lines;
        }

        private void Wrap(int a, int b, float avail, List<int[]> lines)
        {
            if (avail <= 0 || b <= a)
            {
                lines.Add(new[] { a, b });
                return;
            }
            int lineStart = a, lastBreak = -1;
            float x = 0f;
            for (int i = a; i < b; i++)
            {
                float w = WidthOf(i);
                if (x + w > avail && i > lineStart && Chars[i] != ' ')
                {
                    int cut = lastBreak > lineStart ? lastBreak : i;
                    lines.Add(new[] { lineStart, cut });
                    lineStart = cut;
                    lastBreak = -1;
                    x = 0f;
                    for (int k = lineStart; k < i; k++) x += WidthOf(k);
                }
                x += w;
                if (Chars[i] == ' ') lastBreak = i + 1;
            }
            lines.Add(new[] { lineStart, b });
        }

        internal float LineHeight(int[] line)
        {
            float size = 0f;
            for (int i = line[0]; i < line[1]; i++) if (Formats[i].Size > size) size = Formats[i].Size;
            if (size <= 0f) size = (line[1] < Formats.Count ? Formats[line[1]] : EndFormat).Size;
            return size * LineSpacing;
        }

        internal float LineWidth(int[] line)
        {
            float w = 0f;
            for (int i = line[0]; i < line[1]; i++) w += WidthOf(i);
            return w;
        }

        internal float TextHeight(float avail)
        {
            float h = 0f;
            foreach (int[] line in Lines(avail)) h += LineHeight(line);
            return h;
        }

        internal float TextWidth()
        {
            float w = 0f;
            foreach (int[] line in Lines(0f)) w = Math.Max(w, LineWidth(line));
            return w;
        }
    }

    public class TextFrame
    {
        internal readonly TextBody Body;
        internal readonly Shape Owner;
        private MsoTriState _wordWrap = MsoTriState.msoTrue;
        private PpAutoSize _autoSize = PpAutoSize.ppAutoSizeNone;
        private MsoVerticalAnchor _anchor;

        internal TextFrame(Shape owner, TextBody body, MsoVerticalAnchor anchor)
        {
            Owner = owner;
            Body = body;
            body.Frame = this;
            _anchor = anchor;
        }

        internal TextFrame CloneFor(Shape owner)
        {
            var f = new TextFrame(owner, Body.Clone(), _anchor);
            f._wordWrap = _wordWrap;
            f._autoSize = _autoSize;
            f.MarginLeft = MarginLeft;
            f.MarginRight = MarginRight;
            f.MarginTop = MarginTop;
            f.MarginBottom = MarginBottom;
            return f;
        }

        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;

        public MsoTriState HasText
        {
            get { return Body.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
        }

        public MsoTriState WordWrap
        {
            get { return _wordWrap; }
            set
            {
                MsoTriState v = value == MsoTriState.msoFalse ? MsoTriState.msoFalse : MsoTriState.msoTrue;
                if (v == _wordWrap) return;
                _wordWrap = v;
                Fit();
            }
        }

        /// <summary>Setting ppAutoSizeShapeToFitText fits the shape to its text at once; after that,
        /// changes of text, font and width keep it fitted.</summary>
        public PpAutoSize AutoSize
        {
            get { return _autoSize; }
            set
            {
                _autoSize = value == PpAutoSize.ppAutoSizeShapeToFitText ? value : PpAutoSize.ppAutoSizeNone;
                Fit();
            }
        }

        public MsoVerticalAnchor VerticalAnchor
        {
            get { return _anchor; }
            set { _anchor = value; }
        }

        public TextRange TextRange
        {
            get { return new TextRange(Body); }
        }

        internal void WordWrapRaw(MsoTriState value)
        {
            _wordWrap = value;
        }

        internal void AutoSizeRaw(PpAutoSize value)
        {
            _autoSize = value;
        }

        internal void TextChanged()
        {
            Fit();
        }

        /// <summary>Height (and, without word wrap, width) of the text plus margins.</summary>
        internal float NeededHeight(float width)
        {
            float avail = _wordWrap == MsoTriState.msoTrue ? Math.Max(1f, width - MarginLeft - MarginRight) : 0f;
            return Body.TextHeight(avail) + MarginTop + MarginBottom;
        }

        internal void Fit()
        {
            if (_autoSize != PpAutoSize.ppAutoSizeShapeToFitText || Owner == null || Owner.CellOwner != null) return;
            float l = Owner.X, t = Owner.Y, w = Owner.W, h = Owner.H;
            if (_wordWrap != MsoTriState.msoTrue)
            {
                float nw = Body.TextWidth() + MarginLeft + MarginRight;
                PpParagraphAlignment a = Body.Align[0];
                if (a == PpParagraphAlignment.ppAlignCenter) l += (w - nw) / 2f;
                else if (a == PpParagraphAlignment.ppAlignRight) l += w - nw;
                w = nw;
            }
            float nh = NeededHeight(w);
            if (_anchor == MsoVerticalAnchor.msoAnchorMiddle) t += (h - nh) / 2f;
            else if (_anchor == MsoVerticalAnchor.msoAnchorBottom || _anchor == MsoVerticalAnchor.msoAnchorBottomBaseLine) t += h - nh;
            Owner.SetBounds(l, t, w, nh);
        }

        internal string ResolveFont(string name)
        {
            return Owner == null ? name : Owner.ResolveFont(name);
        }
    }

    /// <summary>
    /// This stub's TextRange lacks PowerPoint's editing and search methods such as InsertAfter,
    /// InsertBefore, Find and Replace, so text changes here only through Text, ChangeCase and
    /// formatting.
    /// </summary>
    public class TextRange
    {
        internal readonly TextBody Body;
        private readonly bool _whole;
        private int _start;
        private int _length;
        private readonly int _count;

        internal TextRange(TextBody body)
        {
            Body = body;
            _whole = true;
            _count = 1;
        }

        internal TextRange(TextBody body, int start, int length, int count)
        {
            Body = body;
            _start = start;
            _length = length;
            _count = count;
        }

        internal int S { get { return _whole ? 0 : Math.Min(_start, Body.Length); } }
        internal int L { get { return _whole ? Body.Length : Math.Max(0, Math.Min(_length, Body.Length - S)); } }

        public string Text
        {
            get { return Body.Text.Substring(S, L); }
            set
            {
                int s = S;
                Body.Replace(s, L, value);
                _start = s;
                _length = (value ?? "").Length;
            }
        }

        /// <summary>How many paragraphs/runs/characters this range was made of (1 for a plain range).</summary>
        public int Count { get { return _count; } }

        public Font Font { get { return new Font(this); } }

        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(this); } }

        public TextRange Paragraphs(int Start = -1, int Length = -1)
        {
            return Units(Body.ParagraphSpans(), Start, Length, true);
        }

        public TextRange Runs(int Start = -1, int Length = -1)
        {
            return Units(Body.RunSpans(), Start, Length, false);
        }

        /// <summary>Characters(Start, Length), 1-based inside this range; Length 0 is a caret (real API).</summary>
        public TextRange Characters(int Start = -1, int Length = -1)
        {
            if (Start <= 0) return new TextRange(Body, S, L, L);
            int s = Math.Min(S + Start - 1, S + L);
            int n = Length < 0 ? 1 : Math.Min(Length, S + L - s);
            return new TextRange(Body, s, n, n);
        }

        private TextRange Units(List<int[]> all, int start, int length, bool keepEmpty)
        {
            int a = S, b = S + L;
            var spans = new List<int[]>();
            foreach (int[] u in all)
            {
                bool inside = u[0] < b && u[0] + u[1] > a;
                bool holdsCaret = L == 0 && u[0] <= a && a <= u[0] + u[1];
                bool emptyAt = keepEmpty && u[1] == 0 && a <= u[0] && u[0] <= b;
                if (inside || holdsCaret || emptyAt) spans.Add(u);
            }
            if (start <= 0)
            {
                if (spans.Count == 0) return new TextRange(Body, a, 0, 0);
                int last = spans[spans.Count - 1][0] + spans[spans.Count - 1][1];
                return new TextRange(Body, spans[0][0], last - spans[0][0], spans.Count);
            }
            if (start > spans.Count) return new TextRange(Body, b, 0, 0);
            int n = length <= 0 ? 1 : Math.Min(length, spans.Count - start + 1);
            int from = spans[start - 1][0];
            int to = spans[start - 2 + n][0] + spans[start - 2 + n][1];
            return new TextRange(Body, from, to - from, n);
        }

        public TextRange ChangeCase(PpChangeCase Type)
        {
            int s = S, n = L;
            string all = Body.Text;
            bool sentenceStart = true, wordStart = true;
            for (int i = s - 1; i >= 0; i--)
            {
                char p = all[i];
                if (char.IsWhiteSpace(p) && p != '\r' && p != '\v') continue;
                sentenceStart = p == '.' || p == '!' || p == '?' || p == '\r' || p == '\v';
                break;
            }
            if (s > 0) wordStart = char.IsWhiteSpace(all[s - 1]);
            for (int i = s; i < s + n; i++)
            {
                char c = all[i], r = c;
                switch (Type)
                {
                    case PpChangeCase.ppCaseUpper: r = char.ToUpperInvariant(c); break;
                    case PpChangeCase.ppCaseLower: r = char.ToLowerInvariant(c); break;
                    case PpChangeCase.ppCaseToggle: r = char.IsUpper(c) ? char.ToLowerInvariant(c) : char.ToUpperInvariant(c); break;
                    case PpChangeCase.ppCaseTitle: r = wordStart ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c); break;
                    case PpChangeCase.ppCaseSentence: r = sentenceStart && char.IsLetter(c) ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c); break;
                }
                Body.SetChar(i, r);
                if (char.IsLetterOrDigit(c)) sentenceStart = false;
                if (c == '.' || c == '!' || c == '?' || c == '\r' || c == '\v') sentenceStart = true;
                wordStart = char.IsWhiteSpace(c);
            }
            Body.Changed();
            return this;
        }

        /// <summary>Puts the text cursor (Length 0) or a text selection on this range.</summary>
        public TextRange Select()
        {
            Shape owner = Body.Frame == null ? null : Body.Frame.Owner;
            if (owner == null) throw Errors.Invalid("TextRange.Select", "this text cannot be selected.");
            Shape.WindowFor(owner).Selection.SetText(owner, new TextRange(Body, S, L, 1));
            return this;
        }
    }

    /// <summary>
    /// This stub's Font carries only name, size, bold, italic, underline and color; PowerPoint's
    /// Font also has members such as Shadow, Subscript and Superscript.
    /// </summary>
    public class Font
    {
        private readonly TextRange _range;
        private readonly CharFormat _own;
        private readonly Func<string, string> _resolve;

        internal Font(TextRange range)
        {
            _range = range;
        }

        internal Font(CharFormat own, Func<string, string> resolve)
        {
            _own = own;
            _resolve = resolve;
        }

        private List<CharFormat> Formats()
        {
            return _own != null ? new List<CharFormat> { _own } : _range.Body.FormatsOf(_range.S, _range.L);
        }

        private void Set(Action<CharFormat> change)
        {
            if (_own != null) change(_own);
            else _range.Body.Apply(_range.S, _range.L, change);
        }

        private MsoTriState Tri(Func<CharFormat, bool> get)
        {
            List<CharFormat> f = Formats();
            bool first = get(f[0]);
            foreach (CharFormat x in f) if (get(x) != first) return MsoTriState.msoTriStateMixed;
            return first ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        }

        private static bool On(MsoTriState v)
        {
            return v == MsoTriState.msoTrue || v == MsoTriState.msoCTrue;
        }

        /// <summary>The font's face; theme references ("+mj-lt", "+mn-lt") read as the theme's fonts.</summary>
        public string Name
        {
            get
            {
                List<CharFormat> f = Formats();
                foreach (CharFormat x in f) if (x.Name != f[0].Name) return "";
                return _own != null ? _resolve(f[0].Name) : _range.Body.Frame == null ? f[0].Name : _range.Body.Frame.ResolveFont(f[0].Name);
            }
            set { Set(x => x.Name = value ?? ""); }
        }

        public float Size
        {
            get
            {
                List<CharFormat> f = Formats();
                foreach (CharFormat x in f) if (x.Size != f[0].Size) return -2f;
                return f[0].Size;
            }
            set
            {
                if (value < 1f || value > 4000f) throw new ArgumentException("The specified value is out of range.");
                Set(x => x.Size = value);
            }
        }

        public MsoTriState Bold
        {
            get { return Tri(x => x.Bold); }
            set { Set(x => x.Bold = On(value)); }
        }

        public MsoTriState Italic
        {
            get { return Tri(x => x.Italic); }
            set { Set(x => x.Italic = On(value)); }
        }

        public MsoTriState Underline
        {
            get { return Tri(x => x.Underline); }
            set { Set(x => x.Underline = On(value)); }
        }

        public ColorFormat Color
        {
            get { return new ColorFormat(() => Formats()[0].Color, v => Set(x => x.Color = v)); }
        }
    }

    /// <summary>
    /// This stub's ParagraphFormat holds only Alignment, while PowerPoint's also covers line and
    /// paragraph spacing, bullets and other paragraph settings.
    /// </summary>
    public class ParagraphFormat
    {
        private readonly TextRange _range;

        internal ParagraphFormat(TextRange range)
        {
            _range = range;
        }

        private IEnumerable<int> Paragraphs()
        {
            TextBody b = _range.Body;
            int first = b.ParagraphIndexAt(_range.S);
            int last = b.ParagraphIndexAt(Math.Max(_range.S, _range.S + _range.L - 1));
            if (_range.L == 0) last = first;
            for (int i = first; i <= last && i < b.Align.Count; i++) yield return i;
        }

        public PpParagraphAlignment Alignment
        {
            get
            {
                PpParagraphAlignment? a = null;
                foreach (int i in Paragraphs())
                {
                    PpParagraphAlignment x = _range.Body.Align[i];
                    if (a == null) a = x;
                    else if (a != x) return PpParagraphAlignment.ppAlignmentMixed;
                }
                return a ?? PpParagraphAlignment.ppAlignLeft;
            }
            set
            {
                foreach (int i in Paragraphs()) _range.Body.Align[i] = value;
                _range.Body.Changed();
            }
        }
    }
}
