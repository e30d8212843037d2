/*
 * Selects the reasoning effort to request; Auto is the zero default.
 */
using System.Net.Http;

namespace Skipper.Agent.Core
{
    public enum ReasoningProfile
    {
        Auto = 0,
        Fast = 1,
        Balanced = 2,
        High = 3
    }
}
