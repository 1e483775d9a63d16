/*
 * Checks whether any loaded PowerPoint add-in has a file name that starts with ObdeTor and ends in
 * .ppam, ignoring case in both tests; an exception while reading the list is logged and the answer
 * is false.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace ObdeTor.Addin
{
    public sealed partial class Connect
    {
        /// <summary>True when PowerPoint has ObdeTor's macro add-in (ObdeTor*.ppam) loaded.</summary>
        private static bool MacroAddinLoaded()
        {
            try
            {
                AddIns addIns = App.AddIns;
                // PowerPoint's AddIns collection is indexed from 1, so the loop runs from 1 up to
                // Count inclusive.
                for (int i = 1; i <= addIns.Count; i++)
                {
                    AddIn a = addIns[i];
                    // A null name becomes empty, so it fails both tests instead of throwing.
                    string name = a.Name ?? "";
                    if (name.StartsWith("ObdeTor", StringComparison.OrdinalIgnoreCase)
                        && name.EndsWith(".ppam", StringComparison.OrdinalIgnoreCase)
                        && a.Loaded == MsoTriState.msoTrue)
                        return true;
                }
            }
            catch (Exception e) { Log.Error("MacroAddinLoaded", e); }
            return false;
        }
    }
}
