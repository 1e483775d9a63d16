// Stand-in for PowerPoint's object model: tables (Table, Rows/Row, Columns/Column, Cell). Columns keep
// their widths; a row is as high as it was set or as its text needs, whichever is more.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Table
    {
        internal readonly Shape Frame;
        internal readonly List<float> ColW = new List<float>();
        internal readonly List<float> RowH = new List<float>();
        private readonly Cell[,] _cells;
        private PpDirection _direction = PpDirection.ppDirectionLeftToRight;
        internal string StyleId = "{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}";

        internal Table(Shape frame, int rows, int cols, float colWidth, float rowHeight)
        {
            Frame = frame;
            for (int c = 0; c < cols; c++) ColW.Add(colWidth);
            for (int r = 0; r < rows; r++) RowH.Add(rowHeight);
            _cells = new Cell[rows + 1, cols + 1];
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                    _cells[r, c] = new Cell(this, r, c);
        }

        internal Table CloneFor(Shape frame)
        {
            var t = new Table(frame, RowH.Count, ColW.Count, 0f, 0f);
            for (int c = 0; c < ColW.Count; c++) t.ColW[c] = ColW[c];
            for (int r = 0; r < RowH.Count; r++) t.RowH[r] = RowH[r];
            t._direction = _direction;
            t.StyleId = StyleId;
            for (int r = 1; r <= RowH.Count; r++)
                for (int c = 1; c <= ColW.Count; c++)
                    t._cells[r, c].CopyFrom(_cells[r, c]);
            return t;
        }

        internal int RowCount { get { return RowH.Count; } }
        internal int ColCount { get { return ColW.Count; } }

        public Rows Rows { get { return new Rows(this); } }
        public Columns Columns { get { return new Columns(this); } }

        public Cell Cell(int Row, int Column)
        {
            if (Row < 1 || Row > RowCount || Column < 1 || Column > ColCount) throw Errors.OutOfRange();
            return _cells[Row, Column];
        }

        /// <summary>
        /// TableDirection can only be read in this stub, while PowerPoint's Table.TableDirection
        /// can also be set.
        /// </summary>
        public PpDirection TableDirection { get { return _direction; } }

        /// <summary>Records the table style; the stand-in draws no style.</summary>
        public void ApplyStyle(string StyleID = "", bool SaveFormatting = false)
        {
            // SaveFormatting is ignored in this stub, whereas PowerPoint uses it to decide whether
            // the table's existing formatting is kept when the new style is applied.
            if (!string.IsNullOrEmpty(StyleID)) StyleId = StyleID;
        }

        /// <summary>Stand-in extra: selects a block of cells, as dragging across them does.</summary>
        public void SelectCells(int FirstRow, int FirstColumn, int LastRow, int LastColumn)
        {
            var list = new List<int[]>();
            for (int r = Math.Min(FirstRow, LastRow); r <= Math.Max(FirstRow, LastRow); r++)
                for (int c = Math.Min(FirstColumn, LastColumn); c <= Math.Max(FirstColumn, LastColumn); c++)
                {
                    Cell(r, c);
                    list.Add(new[] { r, c });
                }
            Cell first = Cell(Math.Min(FirstRow, LastRow), Math.Min(FirstColumn, LastColumn));
            TextBody body = first.Shape.Frame.Body;
            Shape.WindowFor(Frame).Selection.SetCells(this, list, new TextRange(body, 0, body.Length, 1));
        }

        internal float TotalWidth()
        {
            return ColW.Sum();
        }

        internal float TotalHeight()
        {
            float h = 0f;
            for (int r = 1; r <= RowCount; r++) h += RowHeight(r);
            return h;
        }

        /// <summary>The row's height: as set, or what its single-row cells' text needs.</summary>
        internal float RowHeight(int r)
        {
            float h = RowH[r - 1];
            for (int c = 1; c <= ColCount; c++)
            {
                Cell cell = _cells[r, c];
                h = Math.Max(h, cell.OwnShape.Frame.NeededHeight(ColW[c - 1]));
            }
            return h;
        }

        internal void ScaleTo(float w, float h)
        {
            float tw = TotalWidth(), th = TotalHeight();
            if (tw > 0) for (int c = 0; c < ColCount; c++) ColW[c] = ColW[c] * w / tw;
            if (th > 0)
            {
                var eff = new List<float>();
                for (int r = 1; r <= RowCount; r++) eff.Add(RowHeight(r));
                for (int r = 0; r < RowCount; r++) RowH[r] = eff[r] * h / th;
            }
        }

        /// <summary>[left, top, width, height] of the block anchored at (r, c).</summary>
        internal float[] Box(int r, int c, int spanR, int spanC)
        {
            float before = 0f, w = 0f, top = 0f, h = 0f;
            for (int k = 1; k < c; k++) before += ColW[k - 1];
            for (int k = c; k < c + spanC; k++) w += ColW[k - 1];
            for (int k = 1; k < r; k++) top += RowHeight(k);
            for (int k = r; k < r + spanR; k++) h += RowHeight(k);
            float left = _direction == PpDirection.ppDirectionRightToLeft
                ? Frame.Left + TotalWidth() - before - w
                : Frame.Left + before;
            return new[] { left, Frame.Top + top, w, h };
        }

        internal Cell Raw(int r, int c)
        {
            return _cells[r, c];
        }
    }

    public class Cell
    {
        internal readonly Table Table;
        internal readonly int R, C;
        internal Shape OwnShape;

        internal Cell(Table table, int r, int c)
        {
            Table = table;
            R = r;
            C = c;
            OwnShape = Shape.CreateCell(table.Frame.Host, this);
        }

        internal void CopyFrom(Cell o)
        {
            OwnShape = o.OwnShape.CloneCellFor(this);
        }

        internal float[] Box()
        {
            return Table.Box(R, C, 1, 1);
        }

        public Shape Shape { get { return OwnShape; } }

        /// <summary>True when the table is selected as a shape, or this cell is among the selected cells.</summary>
        public bool Selected
        {
            get
            {
                Application app = Table.Frame.Host.Pres == null ? null : Table.Frame.Host.Pres.App;
                DocumentWindow win = app == null ? null : app.ActiveWindowOrNull;
                return win != null && win.Presentation == Table.Frame.Host.Pres && win.Selection.HasCell(Table, R, C);
            }
        }

    }

    /// <summary>
    /// This stub's Rows has no Add and cannot be enumerated, so a table keeps the row count it was
    /// made with, unlike PowerPoint's Rows collection, which supports both.
    /// </summary>
    public class Rows
    {
        private readonly Table _table;

        internal Rows(Table table)
        {
            _table = table;
        }

        public int Count { get { return _table.RowCount; } }

        public Row this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.OutOfRange();
                return new Row(_table, Index);
            }
        }
    }

    public class Row
    {
        private readonly Table _table;
        private readonly int _index;

        internal Row(Table table, int index)
        {
            _table = table;
            _index = index;
        }

        public float Height
        {
            get { return _table.RowHeight(_index); }
            set
            {
                if (value < 0) throw new ArgumentException("The specified value is out of range.");
                _table.RowH[_index - 1] = value;
            }
        }
    }

    /// <summary>
    /// Columns can be enumerated here but has no Add, unlike PowerPoint's Columns, so the column
    /// count is fixed at creation.
    /// </summary>
    public class Columns : IEnumerable<Column>
    {
        private readonly Table _table;

        internal Columns(Table table)
        {
            _table = table;
        }

        public int Count { get { return _table.ColCount; } }

        public Column this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Count) throw Errors.OutOfRange();
                return new Column(_table, Index);
            }
        }

        public IEnumerator<Column> GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return new Column(_table, i);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Column
    {
        private readonly Table _table;
        private readonly int _index;

        internal Column(Table table, int index)
        {
            _table = table;
            _index = index;
        }

        public float Width
        {
            get { return _table.ColW[_index - 1]; }
            set
            {
                if (value < 0) throw new ArgumentException("The specified value is out of range.");
                _table.ColW[_index - 1] = value;
            }
        }
    }
}
