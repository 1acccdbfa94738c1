/*
 * Settings holder whose only value is the third-party tool timeout in minutes, defaulting to 10.
 */
using PME.Core.Configuration;

namespace PME.Core.ThirdParty
{
    public class ThirdPartyPatchConfiguration
    {
        public int QueryTimeoutInMinutes { get; set; } = 10;        
    }
}
