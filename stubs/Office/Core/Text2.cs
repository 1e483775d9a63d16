// Stand-in for PowerPoint's object model: the Office text objects (TextFrame2, TextRange2, Font2) over a
// shape's text, which the PowerPoint part keeps (ITextStore2).
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    /// <summary>What a text frame offers the Office text objects; implemented by the PowerPoint part.</summary>
    internal interface ITextStore2
    {
        int TextLength { get; }
        /// <summary>The runs, as [start, length] pairs (0-based) over the whole text.</summary>
        List<int[]> RunSpans();
        /// <summary>The font name stored for the text, as written (theme references like "+mn-lt" stay so).</summary>
        string GetFontName(int start, int length);
        void SetFontName(int start, int length, string name);
        MsoVerticalAnchor Anchor { get; set; }
    }

    public class TextFrame2
    {
        private readonly ITextStore2 _store;

        internal TextFrame2(ITextStore2 store)
        {
            _store = store;
        }

        public MsoVerticalAnchor VerticalAnchor
        {
            get { return _store.Anchor; }
            set { _store.Anchor = value; }
        }

        public TextRange2 TextRange
        {
            get { return new TextRange2(_store, 0, _store.TextLength, 1); }
        }
    }

    public class TextRange2
    {
        private readonly ITextStore2 _store;
        private readonly int _start;
        private readonly int _length;
        private readonly int _count;

        internal TextRange2(ITextStore2 store, int start, int length, int count)
        {
            _store = store;
            _start = start;
            _length = length;
            _count = count;
        }

        public int Count { get { return _count; } }
        public int Length { get { return Math.Max(0, Math.Min(_length, _store.TextLength - _start)); } }
        public Font2 Font { get { return new Font2(this); } }
        public TextRange2Runs Runs { get { return new TextRange2Runs(this); } }

        internal ITextStore2 Store { get { return _store; } }
        internal int Start { get { return _start; } }

        /// <summary>The runs inside this range, clipped to it.</summary>
        internal List<int[]> RunsInside()
        {
            var list = new List<int[]>();
            int end = _start + Length;
            foreach (int[] r in _store.RunSpans())
            {
                int a = Math.Max(r[0], _start), b = Math.Min(r[0] + r[1], end);
                if (b > a) list.Add(new[] { a, b - a });
            }
            return list;
        }
    }

    /// <summary>TextRange2.Runs(Start, Length), COM's indexed property, as an indexer.</summary>
    public class TextRange2Runs
    {
        private readonly TextRange2 _range;

        internal TextRange2Runs(TextRange2 range)
        {
            _range = range;
        }

        public TextRange2 this[int Start, int Length]
        {
            get
            {
                List<int[]> runs = _range.RunsInside();
                if (Start <= 0)
                {
                    int len = 0, from = runs.Count > 0 ? runs[0][0] : _range.Start;
                    foreach (int[] r in runs) len = r[0] + r[1] - from;
                    return new TextRange2(_range.Store, from, len, runs.Count);
                }
                if (Start > runs.Count) throw new ArgumentException("The specified value is out of range.");
                int n = Length <= 0 ? 1 : Math.Min(Length, runs.Count - Start + 1);
                int s = runs[Start - 1][0];
                int e = runs[Start - 2 + n][0] + runs[Start - 2 + n][1];
                return new TextRange2(_range.Store, s, e - s, n);
            }
        }
    }

    public class Font2
    {
        private readonly TextRange2 _range;

        internal Font2(TextRange2 range)
        {
            _range = range;
        }

        public string Name
        {
            get { return _range.Store.GetFontName(_range.Start, _range.Length); }
            set { _range.Store.SetFontName(_range.Start, _range.Length, value); }
        }
    }
}
