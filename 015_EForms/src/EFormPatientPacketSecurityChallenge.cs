using Newtonsoft.Json;
using Meltavex.Json.Nodes.Interfaces;
