// Stand-in for PowerPoint's object model: the PowerPoint enumerations the add-in uses, with the values of
// PowerPoint's type library.
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAutoSize
    {
        ppAutoSizeMixed = -2,
        ppAutoSizeNone = 0,
        ppAutoSizeShapeToFitText = 1
    }

    public enum PpChangeCase
    {
        ppCaseSentence = 1,
        ppCaseLower = 2,
        ppCaseUpper = 3,
        ppCaseTitle = 4,
        ppCaseToggle = 5
    }

    public enum PpDirection
    {
        ppDirectionMixed = -2,
        ppDirectionLeftToRight = 1,
        ppDirectionRightToLeft = 2
    }

    public enum PpFixedFormatIntent
    {
        ppFixedFormatIntentScreen = 1,
        ppFixedFormatIntentPrint = 2
    }

    public enum PpFixedFormatType
    {
        ppFixedFormatTypeXPS = 1,
        ppFixedFormatTypePDF = 2
    }

    public enum PpParagraphAlignment
    {
        ppAlignmentMixed = -2,
        ppAlignLeft = 1,
        ppAlignCenter = 2,
        ppAlignRight = 3,
        ppAlignJustify = 4
    }

    public enum PpPlaceholderType
    {
        ppPlaceholderMixed = -2,
        ppPlaceholderTitle = 1,
        ppPlaceholderBody = 2,
        ppPlaceholderCenterTitle = 3,
        ppPlaceholderSubtitle = 4,
        ppPlaceholderVerticalTitle = 5,
        ppPlaceholderVerticalBody = 6,
        ppPlaceholderObject = 7,
        ppPlaceholderSlideNumber = 13,
        ppPlaceholderFooter = 15,
        ppPlaceholderDate = 16,
        ppPlaceholderVerticalObject = 17
    }

    public enum PpPrintColorType
    {
        ppPrintColor = 1,
        ppPrintBlackAndWhite = 2,
        ppPrintPureBlackAndWhite = 3
    }

    public enum PpPrintHandoutOrder
    {
        ppPrintHandoutVerticalFirst = 1,
        ppPrintHandoutHorizontalFirst = 2
    }

    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1,
        ppPrintOutputTwoSlideHandouts = 2,
        ppPrintOutputThreeSlideHandouts = 3,
        ppPrintOutputSixSlideHandouts = 4,
        ppPrintOutputNotesPages = 5,
        ppPrintOutputOutline = 6,
        ppPrintOutputFourSlideHandouts = 8
    }

    public enum PpPrintRangeType
    {
        ppPrintAll = 1,
        ppPrintSelection = 2,
        ppPrintCurrent = 3,
        ppPrintSlideRange = 4
    }

    /// <summary>
    /// PowerPoint's type library names many more save formats than these four.
    /// </summary>
    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1,
        ppSaveAsDefault = 11,
        ppSaveAsOpenXMLPresentation = 24,
        ppSaveAsPDF = 32
    }

    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3
    }

    /// <summary>Slide layouts; Slides.Add gives each its master layout's placeholders.</summary>
    public enum PpSlideLayout
    {
        ppLayoutTitle = 1,
        ppLayoutText = 2,
        ppLayoutTitleOnly = 11,
        ppLayoutBlank = 12,
        ppLayoutObject = 16
    }

    public enum PpTextStyleType
    {
        ppDefaultStyle = 1,
        ppTitleStyle = 2,
        ppBodyStyle = 3
    }

    /// <summary>
    /// The missing numbers belong to PowerPoint's master, print-preview and thumbnail views, which
    /// this stub does not name.
    /// </summary>
    public enum PpViewType
    {
        ppViewSlide = 1,
        ppViewNotesPage = 3,
        ppViewOutline = 6,
        ppViewSlideSorter = 7,
        ppViewNormal = 9
    }
}
