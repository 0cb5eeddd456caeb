// Part of the Certes stand-in (see AcmeContext.cs): the ACME resources that IisCertManager.Core reads.
namespace Certes.Acme.Resource;

public enum AuthorizationStatus
{
    Pending,
    Valid,
    Invalid,
    Deactivated,
    Expired,
    Revoked
}

public enum ChallengeStatus
{
    Pending,
    Processing,
    Valid,
    Invalid
}

public sealed class Identifier
{
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public sealed class Authorization
{
    public Identifier Identifier { get; set; } = new();
    public AuthorizationStatus Status { get; set; }
    public IList<Challenge> Challenges { get; set; } = [];
}

public sealed class Challenge
{
    public string Type { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public ChallengeStatus Status { get; set; }
    public AcmeError? Error { get; set; }
}

public sealed class AcmeError
{
    public string Type { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}
