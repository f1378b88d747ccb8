/*
 * Immutable records pair an enrollment request with the returned agent identity, secret and policy
 * revision.
 */
using System;

namespace Privedor.Guard.Datacenter.Contracts;

public sealed record EnrollRequest(string EnrollmentCode, string HostName, string Os, string GuardVersion);
public sealed record EnrollmentResponse(Guid AgentId, string AgentSecret, int PolicyRevision);
