/*
 * Tool kinds, Web or Local; ToolConfiguration.ToolType reads 2 as Local.
 */
namespace Meltavex.Common.Configuration
{
    public enum ToolType : int
    {
        Web = 0,
        Local = 1
    }
}
