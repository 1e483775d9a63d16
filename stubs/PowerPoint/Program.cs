// Stand-in for PowerPoint (the host program): the entry point, started with a deck file, and the
// controller's lines read from standard input, each run on the UI thread to its end before the next.
//   select <name>...      select those shapes on the current slide (no names: unselect)
//   click <button id>     click a ribbon button
//   key <chord>           press a chord in the window, e.g. Ctrl+Alt+Left
//   run <command>         run a command through the add-in's Automation object
//   show                  the current slide's shapes, one a line, then "ok"
//   save <file>           write the deck in the deck format
//   quit                  close PowerPoint
// One reply line per command: "ok", "ok true"/"ok false", or "error: ...".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using ObdeTor.Addin;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Host
{
    internal static class Program
    {
        private static HostForm _form;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: PowerPoint.exe <deck.json>");
                return 2;
            }
            // The stand-in PowerPoint over the deck, built through the object model; the window comes next.
            var app = new PowerPoint.Application();
            try { Deck.Build(app, Deck.Read(args[0])); }
            catch (Exception e)
            {
                Console.Error.WriteLine("PowerPoint: cannot open " + args[0] + ": " + e.Message);
                return 1;
            }
            _form = new HostForm(args[0], app);
            _form.Started += delegate { new Thread(ReadCommands) { IsBackground = true, Name = "controller" }.Start(); };
            Application.Run(_form);
            return 0;
        }

        /// <summary>Reads the controller's lines; each runs on the UI thread and replies before the next is read.</summary>
        private static void ReadCommands()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit")
                {
                    Console.Out.WriteLine("ok");
                    Console.Out.Flush();
                    try { _form.Invoke(new Action(_form.Close)); } catch (ObjectDisposedException) { }
                    return;
                }
                string reply;
                try { reply = (string)_form.Invoke(new Func<string>(() => Command(line))); }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) when (_form.IsDisposed || !_form.IsHandleCreated) { return; }
                Console.Out.WriteLine(reply);
                Console.Out.Flush();
            }
        }

        private static string Command(string line)
        {
            List<string> words = Split(line);
            string verb = words[0], rest = line.Substring(line.IndexOf(verb, StringComparison.Ordinal) + verb.Length).Trim();
            words.RemoveAt(0);
            try
            {
                switch (verb)
                {
                    case "select": return Select(words);
                    case "click":
                        if (words.Count != 1) return "error: click <ribbon button id>";
                        return _form.ClickButton(words[0]) ? "ok" : "error: no ribbon button " + words[0];
                    case "key":
                        if (words.Count != 1) return "error: key <chord such as Ctrl+Alt+Left>";
                        return _form.Chord(words[0]) ? "ok true" : "ok false";
                    case "run":
                        if (words.Count != 1) return "error: run <command name>";
                        bool done = ((IAutomation)_form.AddIn.Object).Run(words[0]);
                        return done ? "ok true" : "ok false";
                    case "show": return Show();
                    case "save":
                        if (rest.Length == 0) return "error: save <file>";
                        Deck.Write(Deck.From(_form.App), words.Count == 1 ? words[0] : rest);
                        return "ok";
                    default: return "error: unknown command " + verb + " (select, click, key, run, show, save, quit)";
                }
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                return "error: " + e.GetType().Name + ": " + OneLine(e.Message);
            }
            finally { _form.Redraw(); }
        }

        private static string Select(List<string> names)
        {
            PowerPoint.Slide slide = _form.CurrentSlide;
            if (names.Count == 0)
            {
                _form.App.ActiveWindow.Selection.Unselect();
                return "ok";
            }
            var known = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 1; i <= slide.Shapes.Count; i++) known.Add(slide.Shapes[i].Name);
            foreach (string n in names)
                if (!known.Contains(n)) return "error: no shape " + n + " on slide " + slide.SlideIndex;
            slide.Shapes.Range(names.ConvertAll(n => (object)n).ToArray()).Select(MsoTriState.msoTrue);
            return "ok";
        }

        /// <summary>The current slide's shapes, one a line: name, left, top, width, height, text, and "*" when selected, tab-separated; then "ok".</summary>
        private static string Show()
        {
            PowerPoint.Slide slide = _form.CurrentSlide;
            HashSet<string> selected = _form.SelectedNames();
            var sb = new StringBuilder();
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                PowerPoint.Shape s = slide.Shapes[i];
                sb.Append(s.Name).Append('\t').Append(Num(s.Left)).Append('\t').Append(Num(s.Top)).Append('\t')
                  .Append(Num(s.Width)).Append('\t').Append(Num(s.Height)).Append('\t').Append(OneLine(Deck.Text(s)));
                if (selected.Contains(s.Name)) sb.Append("\t*");
                sb.Append('\n');
            }
            return sb.Append("ok").ToString();
        }

        private static string Num(float f) { return f.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>Text on one line: a paragraph or line break as \n, a tab as \t, a backslash as \\.</summary>
        private static string OneLine(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n')
                            .Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>The words of a line; "double quotes" keep a name with spaces in one word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var w = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; }
                else { w.Append(c); any = true; }
            }
            if (any) words.Add(w.ToString());
            return words;
        }
    }
}
