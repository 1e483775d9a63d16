/*
 * Picks built-in Office imageMso icon names for ribbon buttons and groups from three fixed tables,
 * each compared ordinally and so case-sensitively. For tries the button id first, then its
 * category, and otherwise returns "TextBoxInsert", so it never returns an empty name. ForGroup
 * returns "" for a group label that has no entry. IsLarge returns false for every id.
 */
using System;
using System.Collections.Generic;

namespace ObdeTor.Addin.Ribbon
{
    internal static class RibbonIcons
    {
        /// <summary>The icon for a whole group, '' if it has none of its own.</summary>
        public static string ForGroup(string label)
        {
            string icon;
            // A null label is looked up as "", which has no entry and so yields "". Example:
            // "Deck" gives "SlideNew", but "deck" gives "" because the comparison is
            // case-sensitive.
            return ByGroup.TryGetValue(label ?? "", out icon) ? icon : "";
        }

        /// <summary>For a button: its own icon, else its category's, else a generic fill.</summary>
        public static bool IsLargeDummy => false;

        /// <summary>For a button: its own icon, else its category's, else a generic fill.</summary>
        public static string For(string id, string category)
        {
            string icon;
            // The id is used as a dictionary key directly, so a null id makes TryGetValue throw
            // ArgumentNullException. The category is guarded with ?? "".
            if (ById.TryGetValue(id, out icon)) return icon;
            // Example: id "my-new" with category "Tables" has no id entry, so it gives
            // "TableInsertGallery". An unknown or null category falls through to "TextBoxInsert".
            if (ByCategory.TryGetValue(category ?? "", out icon)) return icon;
            return "TextBoxInsert";
        }

        /// <summary>Whether a button is drawn large: none are.</summary>
        public static bool IsLarge(string id)
        {
            // The id is not consulted; every button is small.
            return false;
        }

        // Built-in imageMso names by button id.
        private static readonly Dictionary<string, string> ById = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "align-left", "ObjectsAlignLeftSmart" },
            { "align-center", "ObjectsAlignCenterHorizontalSmart" },
            { "align-right", "ObjectsAlignRightSmart" },
            { "align-top", "ObjectsAlignTopSmart" },
            { "align-middle", "ObjectsAlignMiddleVerticalSmart" },
            { "align-bottom", "ObjectsAlignBottomSmart" },
            { "align-anchor-toggle", "ObjectsAlignRelativeToContainerSmart" },
            { "align-and-group", "ObjectsGroup" },
            { "distribute-horizontally", "AlignDistributeHorizontally" },
            { "distribute-vertically", "AlignDistributeVertically" },
            { "close-gaps", "SnapToGrid" },
            { "set-gap", "ViewGridlinesPowerPoint" },
            { "make-same-size", "SizeToFit" },
            { "make-same-width", "SizeToWidest" },
            { "make-same-height", "SizeToTallest" },
            { "stretch-to-fill", "SizeToControlWidth" },
            { "resize-to-fit-text", "SizeToControlHeight" },
            { "do-not-resize", "SizeToNarrowest" },
            { "bring-forward", "ObjectBringForward" },
            { "send-backward", "ObjectSendBackward" },
            { "bring-to-front", "ObjectBringToFront" },
            { "send-to-back", "ObjectSendToBack" },
            { "swap-objects", "ObjectFlipHorizontal" },
            { "group-rows", "ObjectsGroup" },
            { "group-columns", "ObjectsRegroup" },
            { "select-similar", "SelectObjects" },
            { "navigate-left", "ObjectsAlignLeftSmart" },
            { "navigate-right", "ObjectsAlignRightSmart" },
            { "navigate-up", "ObjectsAlignTopSmart" },
            { "navigate-down", "ObjectsAlignBottomSmart" },
            { "word-wrap", "TextWrappingMenu" },
            { "no-word-wrap", "ParagraphMarks" },
            { "change-font-size", "FontSize" },
            { "cycle-case", "ChangeCase" },
            { "paragraph-options", "ParagraphDialog" },
            { "default-text-format", "ClearFormatting" },
            { "split-join-textboxes", "TextBoxInsertMenu" },
            { "convert-to-dots", "BulletsGallery" },
            { "toggle-fill", "ShapeFillColorPicker" },
            { "shape-to-text-box", "TextBoxInsert" },
            { "text-to-autoshape", "ShapeChangeShapeGallery" },
            { "cycle-accent-colors", "ThemeColorsGallery" },
            { "pickup-style", "FormatPainter" },
            { "apply-style", "ShapeStylesGallery" },
            { "straighten-lines", "ShapeStraightConnector" },
            { "copy-position", "Copy" },
            { "paste-position", "Paste" },
            { "paste-size", "PasteSpecialDialog" },
            { "paste-unformatted-text", "PasteTextOnly" },
            { "paste-from-excel", "ImportExcel" },
            { "insert-textbox", "TextBoxInsert" },
            { "insert-sticker", "ShapeRectangle" },
            { "insert-yellow-sticky", "ReviewNewComment" },
            { "insert-source-footer", "FootnoteInsert" },
            { "insert-legend", "ChartLegend" },
            { "insert-flag", "FlagMessage" },
            { "cycle-harvey-ball", "ChartInsert" },
            { "table-text-toggle", "TableInsertDialog" },
            { "even-table-columns", "TableColumnsDistribute" },
            { "harvey-balls-in-cells", "TableDrawTable" },
            { "insert-new-slide", "SlideNew" },
            { "reset-fixed-elements", "SlideReset" },
            { "normal-view", "ViewNormalViewPowerPoint" },
            { "slide-sorter-view", "ViewSlideSorterView" },
            { "fit-to-window", "ZoomFitToWindow" },
            { "new-window", "WindowNew" },
            { "green-print", "FilePrint" },
            { "green-print-2", "FilePrintPreview" },
            { "green-print-4", "FilePrintQuick" },
            { "stamp-cycle", "TextHighlightColorPicker" },
            { "stamp-labels", "FileProperties" },
            { "remove-all-notes", "ViewNotesPageView" },
            { "remove-all-comments", "ReviewDeleteAllCommentsInDocument" },
            { "scrub-deck", "ClearAll" },
            { "deep-scrub", "FileDocumentInspect" },
            { "preflight-check", "SpellingAndGrammar" },
            { "fix-theme-fonts", "ThemeFontsGallery" },
        };

        /// <summary>
        /// Keys are single category names as passed to For. Group labels in ByGroup use combined
        /// names such as "Space and Size", so a category key and a group label do not match each
        /// other.
        /// </summary>
        private static readonly Dictionary<string, string> ByCategory = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Align", "ObjectsAlignLeftSmart" },
            { "Space", "AlignDistributeHorizontally" },
            { "Size", "SizeToFit" },
            { "Arrange", "ObjectBringToFront" },
            { "Select", "SelectObjects" },
            { "Text", "FontSize" },
            { "Format", "FormatPainter" },
            { "Clipboard", "Paste" },
            { "Insert", "TextBoxInsert" },
            { "Tables", "TableInsertGallery" },
            { "Slides", "SlideNew" },
            { "View", "ViewNormalViewPowerPoint" },
            { "Print", "FilePrint" },
            { "Clean-up", "ClearAll" },
        };

        // Group-level icons by group label, from the same built-in catalogue.
        private static readonly Dictionary<string, string> ByGroup = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Align", "ObjectsAlignLeftSmart" },
            { "Space and Size", "AlignDistributeHorizontally" },
            { "Arrange and Select", "ObjectBringToFront" },
            { "Text", "FontSize" },
            { "Format", "FormatPainter" },
            { "Clipboard", "Paste" },
            { "Insert", "TextBoxInsert" },
            { "Tables", "TableInsertGallery" },
            { "Deck", "SlideNew" },
            { "Clean-up", "ClearAll" },
        };
    }
}
