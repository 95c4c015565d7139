/*
 * Lists the results a transfer can end with; its default value is Credited.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hub;

internal enum TransferOutcome
{
    Credited,
    Pending,
    Returned,
    Insufficient,
    Unauthorized,
    Rejected,
    Failed,
}
