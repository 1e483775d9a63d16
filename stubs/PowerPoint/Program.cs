// Stand-in for PowerPoint (the host program): the entry point, started with a deck file, and the
// controller's lines read from standard input, each run on the UI thread to its end before the next.
//   select <name>...      select those shapes on the current slide (no names: unselect)
//   click <button id>     click a ribbon button
//   key <chord>           press a chord in the window, e.g. Ctrl+Alt+Left
//   run <command>         run a command through the add-in's Automation object
//   call <member> [<arg>...]  call a member of the add-in's Automation object (IAutomation), but SetKeyboardHook
//   cells <table> <row> <column> [<row2> <column2>]  select a cell, or a block of cells, of a table
//   show                  the current slide's shapes, one a line, then "ok"
//   host                  what the stand-in did in PowerPoint's place: print jobs and built-in commands, then "ok"
//   save <file>           write the deck in the deck format
//   quit                  close PowerPoint
// One reply line per command: "ok", "ok true"/"ok false", "ok <result>" or "error: ...".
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
                    case "call":
                        if (words.Count == 0) return "error: call <member> [<arg>...]";
                        return Call(words[0], words.GetRange(1, words.Count - 1));
                    case "cells": return Cells(words);
                    case "show": return Show();
                    case "host": return HostLog();
                    case "save":
                        if (rest.Length == 0) return "error: save <file>";
                        Deck.Write(Deck.From(_form.App), words.Count == 1 ? words[0] : rest);
                        return "ok";
                    default: return "error: unknown command " + verb + " (select, click, key, run, call, cells, show, host, save, quit)";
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

        /// <summary>Calls a member of the add-in's automation object as an outside controller does, each argument
        /// converted to its parameter's type; a property with no arguments is read.</summary>
        private static string Call(string name, List<string> args)
        {
            // The licence check stays in force: this switch would turn the keyboard shortcuts on without it.
            if (name == nameof(IAutomation.SetKeyboardHook)) return "error: " + name + " is not open to the controller (the keyboard shortcuts wait for a licence)";
            object automation = _form.AddIn.Object, result;
            PropertyInfo property = typeof(IAutomation).GetProperty(name);
            if (property != null)
            {
                if (args.Count > 0) return "error: " + name + " is a property: call it with no arguments";
                result = property.GetValue(automation);
            }
            else
            {
                MethodInfo method = typeof(IAutomation).GetMethod(name);
                if (method == null || method.IsSpecialName) return "error: IAutomation has no member " + name;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != args.Count) return "error: " + name + " takes " + parameters.Length + " argument(s)";
                var values = new object[args.Count];
                for (int i = 0; i < args.Count; i++) values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                result = method.Invoke(automation, values);
                if (method.ReturnType == typeof(void)) return "ok";
            }
            if (result is bool b) return b ? "ok true" : "ok false";
            return "ok " + OneLine(Convert.ToString(result, CultureInfo.InvariantCulture));
        }

        /// <summary>Selects one cell, or the block from the first cell to the second, of a table on the current slide.</summary>
        private static string Cells(List<string> words)
        {
            if (words.Count != 3 && words.Count != 5) return "error: cells <table> <row> <column> [<row2> <column2>]";
            PowerPoint.Slide slide = _form.CurrentSlide;
            PowerPoint.Shape table = null;
            for (int i = 1; i <= slide.Shapes.Count; i++)
                if (slide.Shapes[i].Name == words[0]) table = slide.Shapes[i];
            if (table == null || table.HasTable != MsoTriState.msoTrue) return "error: no table " + words[0] + " on slide " + slide.SlideIndex;
            List<int> n = words.GetRange(1, words.Count - 1).ConvertAll(w => int.Parse(w, CultureInfo.InvariantCulture));
            table.Table.SelectCells(n[0], n[1], n[n.Count - 2], n[n.Count - 1]);
            return "ok";
        }

        /// <summary>What the stand-in did in PowerPoint's place and does not draw, one a line: each print job
        /// (its slides, output type and colour) and each built-in command run through ExecuteMso; then "ok".</summary>
        private static string HostLog()
        {
            var sb = new StringBuilder();
            foreach (PowerPoint.PrintJob job in _form.App.PrintJobs)
                sb.Append("print\tslides ").Append(string.Join(",", job.Slides)).Append('\t').Append(job.OutputType)
                  .Append('\t').Append(job.PrintColorType).Append('\n');
            foreach (string idMso in _form.App.CommandBars.Executed) sb.Append("ExecuteMso\t").Append(idMso).Append('\n');
            return sb.Append("ok").ToString();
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

        /// <summary>The words of a line; "double quotes" keep a name with spaces in one word, and \" is a double quote in a word.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var w = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\' && i + 1 < line.Length && line[i + 1] == '"') { w.Append('"'); any = true; i++; }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; }
                else { w.Append(c); any = true; }
            }
            if (any) words.Add(w.ToString());
            return words;
        }
    }
}
