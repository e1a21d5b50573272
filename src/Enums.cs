/*
 * Enumerations shared across the program: angles in multiples of 90, layout modes, and pages of a
 * stepped flow.
 */
namespace EyefinityPro
{
    public enum Angle
    {
        L = 0,
        P = 90,
        LF = 180,
        PF = 270
    }

    public enum LayoutMode
    {
        Fill = 0,
        Fit = 1,
        Expand = 2
    }

    public enum EyefinityPage
    {
        Error = 0,
        Step1 = 1,
        Step2 = 2,
        Result = 3,
    }
}
