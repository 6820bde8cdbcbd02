namespace Meltavex.Json.Nodes.Interfaces
{
    /// <summary>
    /// Security part of a limited-use parameters structure.
    /// </summary>
    public interface ISecurityNode
    {
        string EncryptedGUID { get; set; }

        string Type { get; set; }
    }
}
