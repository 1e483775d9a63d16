// Stand-in for PowerPoint's object model: the Office (Microsoft.Office.Core) enumerations the add-in uses,
// with the values of the Office type library.
namespace Microsoft.Office.Core
{
    public enum MsoAlignCmd
    {
        msoAlignLefts = 0,
        msoAlignCenters = 1,
        msoAlignRights = 2,
        msoAlignTops = 3,
        msoAlignMiddles = 4,
        msoAlignBottoms = 5
    }

    public enum MsoDistributeCmd
    {
        msoDistributeHorizontally = 0,
        msoDistributeVertically = 1
    }

    public enum MsoZOrderCmd
    {
        msoBringToFront = 0,
        msoSendToBack = 1,
        msoBringForward = 2,
        msoSendBackward = 3
    }

    /// <summary>
    /// Only these shape types are named here, unlike Office's MsoShapeType, which also has members
    /// for charts, freeforms, media and other kinds.
    /// </summary>
    public enum MsoShapeType
    {
        msoShapeTypeMixed = -2,
        msoAutoShape = 1,
        msoGroup = 6,
        msoLine = 9,
        msoPicture = 13,
        msoPlaceholder = 14,
        msoTextBox = 17,
        msoTable = 19
    }

    /// <summary>
    /// Office's MsoAutoShapeType names well over a hundred shapes; only five, plus Mixed, are named
    /// here.
    /// </summary>
    public enum MsoAutoShapeType
    {
        msoShapeMixed = -2,
        msoShapeRectangle = 1,
        msoShapeRoundedRectangle = 5,
        msoShapeOval = 9,
        msoShapeNotPrimitive = 138,
        msoShapePie = 142
    }

    public enum MsoArrowheadStyle
    {
        msoArrowheadStyleMixed = -2,
        msoArrowheadNone = 1,
        msoArrowheadTriangle = 2,
        msoArrowheadOpen = 3,
        msoArrowheadStealth = 4,
        msoArrowheadDiamond = 5,
        msoArrowheadOval = 6
    }

    public enum MsoLineDashStyle
    {
        msoLineDashStyleMixed = -2,
        msoLineSolid = 1,
        msoLineSquareDot = 2,
        msoLineRoundDot = 3,
        msoLineDash = 4,
        msoLineDashDot = 5,
        msoLineDashDotDot = 6,
        msoLineLongDash = 7
    }

    public enum MsoConnectorType
    {
        msoConnectorTypeMixed = -2,
        msoConnectorStraight = 1,
        msoConnectorElbow = 2,
        msoConnectorCurve = 3
    }

    public enum MsoFontLanguageIndex
    {
        msoThemeLatin = 1,
        msoThemeComplexScript = 2,
        msoThemeEastAsian = 3
    }

    public enum MsoTextOrientation
    {
        msoTextOrientationMixed = -2,
        msoTextOrientationHorizontal = 1,
        msoTextOrientationUpward = 2,
        msoTextOrientationDownward = 3,
        msoTextOrientationVerticalFarEast = 4,
        msoTextOrientationVertical = 5
    }

    public enum MsoThemeColorSchemeIndex
    {
        msoThemeDark1 = 1,
        msoThemeLight1 = 2,
        msoThemeDark2 = 3,
        msoThemeLight2 = 4,
        msoThemeAccent1 = 5,
        msoThemeAccent2 = 6,
        msoThemeAccent3 = 7,
        msoThemeAccent4 = 8,
        msoThemeAccent5 = 9,
        msoThemeAccent6 = 10,
        msoThemeHyperlink = 11,
        msoThemeFollowedHyperlink = 12
    }

    public enum MsoVerticalAnchor
    {
        msoVerticalAnchorMixed = -2,
        msoAnchorTop = 1,
        msoAnchorTopBaseline = 2,
        msoAnchorMiddle = 3,
        msoAnchorBottom = 4,
        msoAnchorBottomBaseLine = 5
    }
}
