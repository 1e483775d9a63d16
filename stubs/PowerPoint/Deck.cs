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
        /// <summary>The speaker notes.</summary>
        [DataMember(Name = "notes", Order = 2, EmitDefaultValue = false)] public string Notes;
        [DataMember(Name = "comments", Order = 3, EmitDefaultValue = false)] public List<string> Comments;
        [DataMember(Name = "hidden", Order = 4, EmitDefaultValue = false)] public bool Hidden;
    }

    [DataContract]
    public sealed class ShapeData
    {
        /// <summary>textbox, table, line, group, picture, a slide's footer, date or slideNumber placeholder,
        /// or an auto shape: rectangle, roundedRectangle, oval, pie...</summary>
        [DataMember(Name = "kind", Order = 1)] public string Kind;
        [DataMember(Name = "name", Order = 2, EmitDefaultValue = false)] public string Name;
        /// <summary>Left out: 0, or for a footer, date or slide number its layout's place.</summary>
        [DataMember(Name = "left", Order = 3)] public double? Left;
        [DataMember(Name = "top", Order = 4)] public double? Top;
        [DataMember(Name = "width", Order = 5)] public double? Width;
        [DataMember(Name = "height", Order = 6)] public double? Height;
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
                // A deck with no slides is refused here, whereas PowerPoint itself opens and saves
                // a presentation that has none.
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
                SlideData sd = deck.Slides[i];
                foreach (ShapeData s in sd.Shapes ?? new List<ShapeData>()) AddShape(slide, s);
                if (sd.Notes != null) NotesBody(slide).TextFrame.TextRange.Text = sd.Notes;
                // Each comment gets an empty author name and initials and sits at the slide's
                // top-left corner, while a comment made in PowerPoint carries its author.
                foreach (string c in sd.Comments ?? new List<string>()) slide.Comments.Add(0f, 0f, "", "", c);
                if (sd.Hidden) slide.SlideShowTransition.Hidden = MsoTriState.msoTrue;
            }
            foreach (AddinData a in deck.Addins ?? new List<AddinData>())
            {
                PowerPoint.AddIn addin = app.AddIns.Add(a.Name);
                addin.Loaded = a.Loaded ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            }
        }

        private static PowerPoint.Shape AddShape(PowerPoint.Slide slide, ShapeData d)
        {
            PowerPoint.Shapes shapes = slide.Shapes;
            string kind = (d.Kind ?? "rectangle").ToLowerInvariant();
            float left = (float)(d.Left ?? 0), top = (float)(d.Top ?? 0), width = (float)(d.Width ?? 0), height = (float)(d.Height ?? 0);
            PowerPoint.Shape s;
            if (FixedTypes.TryGetValue(kind, out PowerPoint.PpPlaceholderType fixedType))
            {
                PowerPoint.HeadersFooters parts = slide.HeadersFooters;
                (kind == "footer" ? parts.Footer : kind == "date" ? parts.DateAndTime : parts.SlideNumber).Visible = MsoTriState.msoTrue;
                s = Placeholder(shapes, fixedType);
                if (d.Left.HasValue) s.Left = left;
                if (d.Top.HasValue) s.Top = top;
                if (d.Width.HasValue) s.Width = width;
                if (d.Height.HasValue) s.Height = height;
            }
            else if (kind == "textbox")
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
                foreach (ShapeData m in d.Shapes ?? new List<ShapeData>()) names.Add(AddShape(slide, m).Name);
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

        /// <summary>The deck kinds of the slide's fixed elements, which HeadersFooters puts on a slide.</summary>
        private static readonly Dictionary<string, PowerPoint.PpPlaceholderType> FixedTypes = new Dictionary<string, PowerPoint.PpPlaceholderType>(StringComparer.OrdinalIgnoreCase)
        {
            { "footer", PowerPoint.PpPlaceholderType.ppPlaceholderFooter },
            { "date", PowerPoint.PpPlaceholderType.ppPlaceholderDate },
            { "slideNumber", PowerPoint.PpPlaceholderType.ppPlaceholderSlideNumber },
        };

        /// <summary>The first placeholder of that type among the shapes, or null.</summary>
        private static PowerPoint.Shape Placeholder(PowerPoint.Shapes shapes, PowerPoint.PpPlaceholderType type)
        {
            for (int i = 1; i <= shapes.Count; i++)
                if (shapes[i].Type == MsoShapeType.msoPlaceholder && shapes[i].PlaceholderFormat.Type == type) return shapes[i];
            return null;
        }

        /// <summary>The body placeholder of the slide's notes page, which holds the speaker notes.</summary>
        private static PowerPoint.Shape NotesBody(PowerPoint.Slide slide)
        {
            return Placeholder(slide.NotesPage.Shapes, PowerPoint.PpPlaceholderType.ppPlaceholderBody);
        }

        /// <summary>The presentation as it is now, in the deck format.</summary>
        public static DeckFile From(PowerPoint.Application app)
        {
            PowerPoint.Presentation pres = app.ActivePresentation;
            // This records only the slide size, each shape's kind, name, box, flips, text and
            // table cells, and each slide's notes, comments and hidden state, plus the add-ins.
            // Fonts, fills, colours, transitions and other formatting that a saved PowerPoint
            // presentation keeps are left out.
            var deck = new DeckFile { SlideWidth = Round(pres.PageSetup.SlideWidth), SlideHeight = Round(pres.PageSetup.SlideHeight) };
            for (int i = 1; i <= pres.Slides.Count; i++)
            {
                var sd = new SlideData();
                PowerPoint.Slide slide = pres.Slides[i];
                PowerPoint.Shapes shapes = slide.Shapes;
                for (int j = 1; j <= shapes.Count; j++) sd.Shapes.Add(Describe(shapes[j]));
                PowerPoint.Shape notes = NotesBody(slide);
                if (notes != null && notes.TextFrame.HasText == MsoTriState.msoTrue) sd.Notes = notes.TextFrame.TextRange.Text;
                if (slide.Comments.Count > 0) sd.Comments = new List<string>();
                for (int j = 1; j <= slide.Comments.Count; j++) sd.Comments.Add(slide.Comments[j].Text);
                sd.Hidden = slide.SlideShowTransition.Hidden == MsoTriState.msoTrue;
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
            // A picture's image file is not recorded, so after Build it comes back as a plain
            // rectangle, unlike PowerPoint, which keeps an embedded picture's image in the
            // presentation.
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

        /// <summary>The deck kind of a shape: textbox, table, line, group, picture, footer, date, slideNumber, or its auto shape type.</summary>
        public static string Kind(PowerPoint.Shape s)
        {
            if (s.Type == MsoShapeType.msoPlaceholder)
                foreach (KeyValuePair<string, PowerPoint.PpPlaceholderType> f in FixedTypes)
                    if (s.PlaceholderFormat.Type == f.Value) return f.Key;
            switch (s.Type)
            {
                // Any other placeholder, such as a title or body, is recorded as a textbox. After
                // a rebuild it is a plain text box, no longer a placeholder tied to the slide's
                // layout as it would be in PowerPoint.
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
