// Stand-in for PowerPoint (the host program): the deck file, a plain JSON list of slides and their shapes,
// built into the stand-in object model through its own members (as a user would make it) and saved back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Host
{
    [DataContract]
    public sealed class DeckFile
    {
        [DataMember(Name = "slideWidth", Order = 1, EmitDefaultValue = false)] public double SlideWidth;
        [DataMember(Name = "slideHeight", Order = 2, EmitDefaultValue = false)] public double SlideHeight;
        [DataMember(Name = "addins", Order = 3, EmitDefaultValue = false)] public List<AddinData> Addins;
        [DataMember(Name = "slides", Order = 4)] public List<SlideData> Slides = new List<SlideData>();
    }

    [DataContract]
    public sealed class AddinData
    {
        [DataMember(Name = "name", Order = 1)] public string Name;
        [DataMember(Name = "loaded", Order = 2)] public bool Loaded;
    }

    [DataContract]
    public sealed class SlideData
    {
        [DataMember(Name = "shapes", Order = 1)] public List<ShapeData> Shapes = new List<ShapeData>();
    }

    [DataContract]
    public sealed class ShapeData
    {
        /// <summary>textbox, table, line, group, or an auto shape: rectangle, roundedRectangle, oval, pie...</summary>
        [DataMember(Name = "kind", Order = 1)] public string Kind;
        [DataMember(Name = "name", Order = 2, EmitDefaultValue = false)] public string Name;
        [DataMember(Name = "left", Order = 3)] public double Left;
        [DataMember(Name = "top", Order = 4)] public double Top;
        [DataMember(Name = "width", Order = 5)] public double Width;
        [DataMember(Name = "height", Order = 6)] public double Height;
        [DataMember(Name = "text", Order = 7, EmitDefaultValue = false)] public string Text;
        [DataMember(Name = "rows", Order = 8, EmitDefaultValue = false)] public int Rows;
        [DataMember(Name = "columns", Order = 9, EmitDefaultValue = false)] public int Columns;
        /// <summary>A table's cell texts, row by row (optional).</summary>
        [DataMember(Name = "cells", Order = 10, EmitDefaultValue = false)] public List<List<string>> Cells;
        /// <summary>A group's members.</summary>
        [DataMember(Name = "shapes", Order = 11, EmitDefaultValue = false)] public List<ShapeData> Shapes;
        /// <summary>A line that runs right to left / bottom to top.</summary>
        [DataMember(Name = "flipH", Order = 12, EmitDefaultValue = false)] public bool FlipH;
        [DataMember(Name = "flipV", Order = 13, EmitDefaultValue = false)] public bool FlipV;
        /// <summary>A picture's image file; without one (or when it is missing) the picture is a plain rectangle.</summary>
        [DataMember(Name = "file", Order = 14, EmitDefaultValue = false)] public string File;
    }

    internal static class Deck
    {
        public static DeckFile Read(string path)
        {
            using (FileStream f = File.OpenRead(path))
            {
                DeckFile d = (DeckFile)new DataContractJsonSerializer(typeof(DeckFile)).ReadObject(f);
                if (d.Slides == null || d.Slides.Count == 0) throw new InvalidDataException(path + ": the deck has no slides");
                return d;
            }
        }

        public static void Write(DeckFile deck, string path)
        {
            using (FileStream f = File.Create(path))
            using (XmlDictionaryWriterHolder w = new XmlDictionaryWriterHolder(f))
            {
                new DataContractJsonSerializer(typeof(DeckFile)).WriteObject(w.Writer, deck);
            }
            File.AppendAllText(path, "\n");
        }

        private sealed class XmlDictionaryWriterHolder : IDisposable
        {
            public readonly System.Xml.XmlDictionaryWriter Writer;
            public XmlDictionaryWriterHolder(Stream s) { Writer = JsonReaderWriterFactory.CreateJsonWriter(s, new UTF8Encoding(false), false, true, "  "); }
            public void Dispose() { Writer.Flush(); Writer.Dispose(); }
        }

        /// <summary>Builds the deck in the application's presentation through the object model.</summary>
        public static void Build(PowerPoint.Application app, DeckFile deck)
        {
            PowerPoint.Presentation pres = app.ActivePresentation;
            if (deck.SlideWidth > 0) pres.PageSetup.SlideWidth = (float)deck.SlideWidth;
            if (deck.SlideHeight > 0) pres.PageSetup.SlideHeight = (float)deck.SlideHeight;
            for (int i = 0; i < deck.Slides.Count; i++)
            {
                PowerPoint.Slide slide = i < pres.Slides.Count ? pres.Slides[i + 1] : pres.Slides.Add(i + 1, PowerPoint.PpSlideLayout.ppLayoutBlank);
                foreach (ShapeData s in deck.Slides[i].Shapes ?? new List<ShapeData>()) AddShape(slide.Shapes, s);
            }
            foreach (AddinData a in deck.Addins ?? new List<AddinData>())
            {
                PowerPoint.AddIn addin = app.AddIns.Add(a.Name);
                addin.Loaded = a.Loaded ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            }
        }

        private static PowerPoint.Shape AddShape(PowerPoint.Shapes shapes, ShapeData d)
        {
            string kind = (d.Kind ?? "rectangle").ToLowerInvariant();
            float left = (float)d.Left, top = (float)d.Top, width = (float)d.Width, height = (float)d.Height;
            PowerPoint.Shape s;
            if (kind == "textbox")
                s = shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
            else if (kind == "line")
                s = shapes.AddLine(d.FlipH ? left + width : left, d.FlipV ? top + height : top,
                                   d.FlipH ? left : left + width, d.FlipV ? top : top + height);
            else if (kind == "picture" && !string.IsNullOrEmpty(d.File) && System.IO.File.Exists(d.File))
                s = shapes.AddPicture(d.File, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top, width, height);
            else if (kind == "picture")
                s = shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width, height);
            else if (kind == "table")
            {
                s = shapes.AddTable(Math.Max(1, d.Rows), Math.Max(1, d.Columns), left, top, width, height);
                for (int r = 0; d.Cells != null && r < d.Cells.Count && r < s.Table.Rows.Count; r++)
                    for (int c = 0; d.Cells[r] != null && c < d.Cells[r].Count && c < s.Table.Columns.Count; c++)
                        s.Table.Cell(r + 1, c + 1).Shape.TextFrame.TextRange.Text = d.Cells[r][c] ?? "";
            }
            else if (kind == "group")
            {
                var names = new List<object>();
                foreach (ShapeData m in d.Shapes ?? new List<ShapeData>()) names.Add(AddShape(shapes, m).Name);
                if (names.Count < 2) throw new InvalidDataException("group " + d.Name + ": a group needs two shapes or more");
                s = shapes.Range(names.ToArray()).Group();
            }
            else if (Enum.TryParse("msoShape" + d.Kind, true, out MsoAutoShapeType type))
                s = shapes.AddShape(type, left, top, width, height);
            else
                throw new InvalidDataException("shape " + d.Name + ": unknown kind \"" + d.Kind + "\"");

            if (!string.IsNullOrEmpty(d.Name)) s.Name = d.Name;
            if (d.Text != null && kind != "table" && kind != "group" && kind != "line") s.TextFrame.TextRange.Text = d.Text;
            return s;
        }

        /// <summary>The presentation as it is now, in the deck format.</summary>
        public static DeckFile From(PowerPoint.Application app)
        {
            PowerPoint.Presentation pres = app.ActivePresentation;
            var deck = new DeckFile { SlideWidth = Round(pres.PageSetup.SlideWidth), SlideHeight = Round(pres.PageSetup.SlideHeight) };
            for (int i = 1; i <= pres.Slides.Count; i++)
            {
                var sd = new SlideData();
                PowerPoint.Shapes shapes = pres.Slides[i].Shapes;
                for (int j = 1; j <= shapes.Count; j++) sd.Shapes.Add(Describe(shapes[j]));
                deck.Slides.Add(sd);
            }
            if (app.AddIns.Count > 0) deck.Addins = new List<AddinData>();
            for (int i = 1; i <= app.AddIns.Count; i++)
                deck.Addins.Add(new AddinData { Name = app.AddIns[i].Name, Loaded = app.AddIns[i].Loaded == MsoTriState.msoTrue });
            return deck;
        }

        private static double Round(float f) { return Math.Round((double)(decimal)f, 2); }

        private static ShapeData Describe(PowerPoint.Shape s)
        {
            var d = new ShapeData { Kind = Kind(s), Name = s.Name, Left = Round(s.Left), Top = Round(s.Top), Width = Round(s.Width), Height = Round(s.Height) };
            if (d.Kind == "line")
            {
                d.FlipH = s.HorizontalFlip == MsoTriState.msoTrue;
                d.FlipV = s.VerticalFlip == MsoTriState.msoTrue;
            }
            if (d.Kind == "table")
            {
                PowerPoint.Table t = s.Table;
                d.Rows = t.Rows.Count;
                d.Columns = t.Columns.Count;
                d.Cells = new List<List<string>>();
                for (int r = 1; r <= d.Rows; r++)
                {
                    var row = new List<string>();
                    for (int c = 1; c <= d.Columns; c++) row.Add(t.Cell(r, c).Shape.TextFrame.TextRange.Text);
                    d.Cells.Add(row);
                }
            }
            else if (d.Kind == "group")
            {
                d.Shapes = new List<ShapeData>();
                for (int i = 1; i <= s.GroupItems.Count; i++) d.Shapes.Add(Describe(s.GroupItems[i]));
            }
            else if (s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue)
                d.Text = s.TextFrame.TextRange.Text;
            return d;
        }

        /// <summary>The deck kind of a shape: textbox, table, line, group, or its auto shape type.</summary>
        public static string Kind(PowerPoint.Shape s)
        {
            switch (s.Type)
            {
                case MsoShapeType.msoTextBox: case MsoShapeType.msoPlaceholder: return "textbox";
                case MsoShapeType.msoTable: return "table";
                case MsoShapeType.msoLine: return "line";
                case MsoShapeType.msoGroup: return "group";
                case MsoShapeType.msoPicture: return "picture";
            }
            string n = s.AutoShapeType.ToString();
            if (s.AutoShapeType == MsoAutoShapeType.msoShapeMixed || !n.StartsWith("msoShape") || n.Length <= 8) return "rectangle";
            return char.ToLowerInvariant(n[8]) + n.Substring(9);
        }

        /// <summary>A shape's text for the show command: a table's cells as "a|b" rows joined by "\n".</summary>
        public static string Text(PowerPoint.Shape s)
        {
            if (s.HasTable == MsoTriState.msoTrue)
            {
                var rows = new List<string>();
                PowerPoint.Table t = s.Table;
                for (int r = 1; r <= t.Rows.Count; r++)
                {
                    var cells = new List<string>();
                    for (int c = 1; c <= t.Columns.Count; c++) cells.Add(t.Cell(r, c).Shape.TextFrame.TextRange.Text);
                    rows.Add(string.Join("|", cells));
                }
                return string.Join("\n", rows);
            }
            if (s.HasTextFrame == MsoTriState.msoTrue) return s.TextFrame.TextRange.Text;
            return "";
        }
    }
}
