/*
 * Removes the task panes and web extension parts of a fixed set of add-in identifiers from an
 * Office zip package, and deletes one named property from the web extension parts that remain.
 * Strip reads the content types, the root relationships, each task-panes part and its
 * relationships, edits them in memory, and records part names to drop and documents to replace.
 * Only after the read archive is closed does Rewrite copy every other entry into a temporary zip
 * and then over the original. A package that needs no change is never rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace ObdeTor.Addin.Commands
{
    // Removes the task pane parts that belong to our add-ins without disturbing anything else.
    // Only our own parts are removed; whatever else is in the package is left exactly as it was.
    internal static class PanelParts
    {
        /// <summary>
        /// Value of the property's name attribute that RemoveLicence deletes; the comparison is
        /// exact and case-sensitive.
        /// </summary>
        public const string LicenceSetting = "ss_license_v1";

        /// <summary>
        /// Matched case-insensitively against a reference id once IsOurs has trimmed whitespace and
        /// braces.
        /// </summary>
        static readonly HashSet<string> OurIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "wa200010944",
            "07fc9551-d28c-44fb-830c-7b8b217af4a7",
            "f51bcefa-17ee-4cd0-9094-7aeff8ba70af",
            "b3c5d8d5-8187-4948-95aa-fa351a6a0034",
            "b27b18b3-b20b-4e60-b594-29ac90a76da9",
            "b78b6d50-8f2e-4d40-ae82-bb40edf7f137",
        };

        /// <summary>
        /// Relationship and content types that lead from the root to the task-panes part, and from
        /// it to each web extension part.
        /// </summary>
        const string TaskpanesRelType = "http://schemas.microsoft.com/office/2011/relationships/webextensiontaskpanes";
        const string WebExtensionRelType = "http://schemas.microsoft.com/office/2011/relationships/webextension";
        const string WebExtensionType = "application/vnd.ms-office.webextension+xml";

        /// <summary>
        /// Namespaces used by GetElementsByTagName, so elements are matched by namespace and local
        /// name, whatever prefix the package uses.
        /// </summary>
        const string RelsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        const string CtNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        const string WeNs = "http://schemas.microsoft.com/office/webextensions/webextension/2010/11";
        const string WetpNs = "http://schemas.microsoft.com/office/webextensions/taskpanes/2010/11";
        const string RNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        const string ContentTypes = "[Content_Types].xml";
        const string RootRels = "_rels/.rels";

        /// <summary>
        /// Returns a summary message; a missing or malformed part makes the XML load throw, and
        /// because nothing is written until the archive is closed, the file stays unchanged.
        /// </summary>
        public static string Strip(string path)
        {
            var drop = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var replace = new Dictionary<string, XmlDocument>(System.StringComparer.OrdinalIgnoreCase);
            int removed = 0, licences = 0;

            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var zip = new ZipArchive(file, ZipArchiveMode.Read))
            {
                var ct = Load(zip, ContentTypes);
                var root = Load(zip, RootRels);
                if (ct == null || root == null) return "not an Office package: unchanged";

                bool ctChanged = false, rootChanged = false;

                // Rels returns a list, so removing rel from the document inside this loop does not
                // disturb the iteration.
                foreach (XmlElement rel in Rels(root, TaskpanesRelType))
                {
                    // Root relationships resolve against the package root, so the base directory
                    // is empty.
                    string tpPath = Resolve("", rel.GetAttribute("Target"));
                    string tpRels = RelsName(tpPath);
                    var tp = Load(zip, tpPath);
                    var tpr = Load(zip, tpRels);
                    // A taskpanes part without its own relationships part cannot point at any
                    // extension, so it is skipped.
                    if (tp == null || tpr == null) continue;

                    bool ours = false;
                    foreach (XmlElement re in Rels(tpr, WebExtensionRelType))
                    {
                        string wePath = Resolve(DirOf(tpPath), re.GetAttribute("Target"));
                        var we = Load(zip, wePath);
                        if (we == null || !IsOurs(we)) continue;

                        // Removes every taskpane whose webextensionref points at this relationship
                        // Id before the relationship itself goes, so no pane is left dangling.
                        foreach (XmlElement pane in PanesReferring(tp, re.GetAttribute("Id")))
                            pane.ParentNode.RemoveChild(pane);
                        re.ParentNode.RemoveChild(re);

                        drop.Add(wePath);
                        // The extension's relationships name is dropped even if it does not exist;
                        // Rewrite only skips entries that are present.
                        drop.Add(RelsName(wePath));
                        ctChanged |= RemoveOverride(ct, wePath);
                        removed++;
                        ours = true;
                    }
                    if (!ours) continue;

                    // The part is dropped only if no taskpane is left after our removals;
                    // otherwise the edited part and its relationships are kept for rewriting.
                    if (tp.GetElementsByTagName("taskpane", WetpNs).Count == 0)
                    {
                        drop.Add(tpPath);
                        drop.Add(tpRels);
                        ctChanged |= RemoveOverride(ct, tpPath);
                        rel.ParentNode.RemoveChild(rel);
                        rootChanged = true;
                    }
                    else
                    {
                        replace[tpPath] = tp;
                        replace[tpRels] = tpr;
                    }
                }

                // Parts already marked for dropping are skipped, so the licence count covers only
                // extensions that stay.
                foreach (string p in Overrides(ct, WebExtensionType))
                {
                    if (drop.Contains(p)) continue;
                    var doc = Load(zip, p);
                    if (doc != null && RemoveLicence(doc))
                    {
                        replace[p] = doc;
                        licences++;
                    }
                }

                if (ctChanged) replace[ContentTypes] = ct;
                if (rootChanged) replace[RootRels] = root;
            }

            // The read archive is closed by now; this matters because Rewrite overwrites the same
            // file.
            if (drop.Count > 0 || replace.Count > 0) Rewrite(path, drop, replace);
            return string.Format("removed {0} panel part(s); {1} other licence setting(s)", removed, licences);
        }

        static void Rewrite(string path, HashSet<string> drop, Dictionary<string, XmlDocument> replace)
        {
            // The whole new package is built beside the original, so a failure before the copy
            // leaves the original untouched.
            string tmp = path + ".ss-tmp";
            try
            {
                using (var input = new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read))
                using (var output = new ZipArchive(new FileStream(tmp, FileMode.Create, FileAccess.Write), ZipArchiveMode.Create))
                {
                    foreach (ZipArchiveEntry e in input.Entries)
                    {
                        string name = Norm(e.FullName);
                        if (drop.Contains(name)) continue;

                        // Keeps the entry's original name and timestamp, and entry order follows
                        // the input archive.
                        var fresh = output.CreateEntry(e.FullName, CompressionLevel.Optimal);
                        fresh.LastWriteTime = e.LastWriteTime;
                        using (Stream o = fresh.Open())
                        {
                            XmlDocument doc;
                            if (replace.TryGetValue(name, out doc))
                            {
                                WriteXml(o, doc);
                            }
                            else
                            {
                                using (Stream i = e.Open()) { i.CopyTo(o); }
                            }
                        }
                    }
                }
                // The output archive must be disposed first so its central directory is written;
                // only then is the temp copy a complete zip.
                File.Copy(tmp, path, true);
            }
            finally
            {
                // Cleanup runs on success and on failure; an error while deleting is ignored so it
                // cannot hide the real result or exception.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        static bool IsOurs(XmlDocument we)
        {
            foreach (XmlElement r in we.GetElementsByTagName("reference", WeNs))
            {
                // An id such as "{...}" with spaces or braces is reduced to the bare identifier
                // before the lookup.
                string id = r.GetAttribute("id").Trim().Trim('{', '}');
                if (OurIds.Contains(id)) return true;
            }
            return false;
        }

        static bool RemoveLicence(XmlDocument we)
        {
            bool changed = false;
            // ToList takes a snapshot, because the node list is live and removing from it while
            // iterating would skip elements.
            foreach (XmlElement p in we.GetElementsByTagName("property", WeNs).Cast<XmlElement>().ToList())
            {
                if (p.GetAttribute("name") != LicenceSetting) continue;
                p.ParentNode.RemoveChild(p);
                changed = true;
            }
            return changed;
        }

        static List<XmlElement> PanesReferring(XmlDocument tp, string relId)
        {
            var result = new List<XmlElement>();
            foreach (XmlElement r in tp.GetElementsByTagName("webextensionref", WetpNs))
            {
                // Compares the relationships-namespace id attribute with the relationship's Id;
                // only a webextensionref directly under a taskpane counts.
                if (r.GetAttribute("id", RNs) != relId) continue;
                var pane = r.ParentNode as XmlElement;
                if (pane != null && pane.LocalName == "taskpane" && pane.NamespaceURI == WetpNs) result.Add(pane);
            }
            return result;
        }

        static List<XmlElement> Rels(XmlDocument rels, string type)
        {
            // External targets are skipped because they do not name parts inside the package.
            return rels.GetElementsByTagName("Relationship", RelsNs).Cast<XmlElement>()
                .Where(r => r.GetAttribute("Type") == type && r.GetAttribute("TargetMode") != "External").ToList();
        }

        static List<string> Overrides(XmlDocument ct, string contentType)
        {
            return ct.GetElementsByTagName("Override", CtNs).Cast<XmlElement>()
                .Where(o => string.Equals(o.GetAttribute("ContentType"), contentType, System.StringComparison.OrdinalIgnoreCase))
                .Select(o => Norm(o.GetAttribute("PartName"))).ToList();
        }

        static bool RemoveOverride(XmlDocument ct, string partName)
        {
            bool changed = false;
            // Removes every matching Override, duplicates included, from a snapshot of the live
            // list.
            foreach (XmlElement o in ct.GetElementsByTagName("Override", CtNs).Cast<XmlElement>().ToList())
            {
                if (!string.Equals(Norm(o.GetAttribute("PartName")), partName, System.StringComparison.OrdinalIgnoreCase)) continue;
                o.ParentNode.RemoveChild(o);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// For example "/word/a.xml" becomes "word/a.xml", the form zip entry names use.
        /// </summary>
        static string Norm(string name) { return name.Replace('\\', '/').TrimStart('/'); }

        static string DirOf(string name)
        {
            int i = name.LastIndexOf('/');
            // "word/webextensions/taskpanes.xml" gives "word/webextensions/"; a name without a
            // slash gives "".
            return i < 0 ? "" : name.Substring(0, i + 1);
        }

        static string RelsName(string name)
        {
            string dir = DirOf(name);
            // "word/webextensions/taskpanes.xml" gives
            // "word/webextensions/_rels/taskpanes.xml.rels", and a root-level "x.xml" gives
            // "_rels/x.xml.rels".
            return dir + "_rels/" + name.Substring(dir.Length) + ".rels";
        }

        // The Target of a relationship is relative to its source part.
        static string Resolve(string baseDir, string target)
        {
            string t = System.Uri.UnescapeDataString(target.Replace('\\', '/'));
            var parts = new List<string>();
            // A target starting with "/" ignores baseDir; otherwise baseDir "word/" and
            // "../a/b.xml" give "a/b.xml", and a ".." at the root is dropped.
            if (!t.StartsWith("/")) parts.AddRange(baseDir.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries));
            foreach (string s in t.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (s == ".") continue;
                if (s == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
                parts.Add(s);
            }
            return string.Join("/", parts);
        }

        static XmlDocument Load(ZipArchive zip, string name)
        {
            // Picks the first entry whose normalised name matches case-insensitively; null means
            // the part is absent.
            ZipArchiveEntry e = zip.Entries.FirstOrDefault(x => string.Equals(Norm(x.FullName), name, System.StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            // No resolver, so a hostile package cannot use external XML entities here.
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (Stream s = e.Open()) { doc.Load(s); }
            return doc;
        }

        static void WriteXml(Stream o, XmlDocument doc)
        {
            // Writes UTF-8 without a byte order mark.
            var s = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(o, s)) { doc.Save(w); }
        }
    }
}
