/*
 * Enumerates claim outcomes, from Ok to the reasons a claim is refused. Ok is first, so it has the
 * value 0 and is what an unset ClaimError holds.
 */
namespace LanvoTec.Common.ServiceInfo
{
    public enum ClaimError
    {
        Ok,
        InstallationClaimAlredyExists,
        ServiceTypeNotRecognized,
        ResourceTypeNotRecognized,
        ClaimTypeNotRecognized,
        ClaimTypeCanNotBeClaimedOnServiceLevel,
        DuplicateServiceClaim,
        ServiceAndConfigCanNotBeIncluded,
        ServiceAndConfigCanNotBeExcluded,
        NotPossibleToClaimAccordingToClaimRules,
        ConfigCanNotBeSpecifiedTwice
    }
}
