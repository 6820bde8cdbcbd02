namespace Meltavex.Json.Nodes.Interfaces
{
    /// <summary>
    /// Non-security part of a limited-use parameters structure: what the token gives access to.
    /// </summary>
    public interface INonSecurityNode
    {
        string PatientID { get; set; }

        string PatientGroup { get; set; }

        string Url { get; set; }
    }
}
