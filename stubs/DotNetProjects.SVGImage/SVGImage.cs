// Stand-in for DotNetProjects.SVGImage (not served): an element that takes the place of the SVG
// control in the views and draws nothing, since no renderer is rebuilt here.
namespace SVGImage.SVG
{
    public class SVGImage : System.Windows.FrameworkElement
    {
    }
}
