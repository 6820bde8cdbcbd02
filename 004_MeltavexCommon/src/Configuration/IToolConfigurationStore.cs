/*
 * Reads, updates and removes ToolConfiguration records, each scoped by product name, with lookup
 * and removal also by tool name.
 */
namespace Meltavex.Common.Configuration
{
    public interface IToolConfigurationStore
    {
        ToolConfiguration[] GetToolConfigurations(string productName);

        ToolConfiguration[] GetToolConfigurationsByName(string producName, string name);

        void UpdateToolConfigurations(ToolConfiguration tool, string productName);
        
        void RemoveToolConfiguration(string productName, string name);

    }
}
