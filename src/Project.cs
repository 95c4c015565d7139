/*
 * Declares enumerations for a project's kind and a server's access level.
 */
using System.Text.Json.Serialization;

namespace Hub;

internal enum ProjectKind
{
    Flash,
    Web,
    Installed,
}

internal enum ServerAccess
{
    Unknown,
    Open,
    TesterTechnical,
    Technical,
    Closed,
}
