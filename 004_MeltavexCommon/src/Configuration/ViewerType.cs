/*
 * Two viewer kinds: the study browser and the study viewer.
 */
namespace Meltavex.Common.Configuration
{
    public enum ViewerType : int
    {
        StudyBrowser = 0,                 
        StudyViewer = 1
    }
}
